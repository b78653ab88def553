/*
 * Defines what a camera positioning backend must supply: a camera's mode, a positioning flag, the
 * positioner, a per-camera handle and scene, currency and restore checks, and the mode to restore;
 * Restored is an optional hook.
 */
namespace Cyrorix.Silksong.Native;

internal abstract class CameraPositioningBackend {
    internal abstract int Mode(object camera);
    internal abstract void SetMode(object camera, int mode);

    internal abstract bool Positioning { get; set; }

    internal abstract object Positioner { get; }

    internal abstract object Handle(object camera);
    internal abstract void ClearHandle(object camera);

    internal abstract object Scene(object camera);

    internal abstract bool Current(object camera, object scene);

    internal abstract bool MayRestore(object camera, object scene);

    internal abstract int RestoreMode(object camera, int previous);

    internal virtual void Restored() { }
}
