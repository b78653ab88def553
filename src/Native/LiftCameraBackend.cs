/*
 * Abstract hooks for reading, setting and restoring an integer camera mode. Restores default to
 * SetMode, and Restored does nothing.
 */
namespace Cyrorix.Silksong.Native;

internal abstract class LiftCameraBackend {
    internal abstract int Mode(object camera);
    internal abstract void SetMode(object camera, int mode);
    // Ownership, not equality, decides whether an unwind may write.
    internal abstract bool MayRestore(object camera);
    internal virtual void RestoreMode(object camera, int mode) => SetMode(camera, mode);
    internal virtual void Restored() {}
}
