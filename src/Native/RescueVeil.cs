/*
 * Abstract hooks for the look of a rescue: a veil that hides and restores, a visual moved each
 * frame that names its source and may react on arrival, and a reveal shown at an opacity.
 */
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal abstract class RescueVeil
{
    internal abstract void Hide();
    internal abstract void Restore();
}

internal abstract class RescueVisual : System.IDisposable
{
    internal abstract void Move(Vector3 at, float delta, bool paused);
    internal abstract string Source { get; }
    internal virtual void Arrived(Vector3 at) { }
    public abstract void Dispose();
}

internal abstract class RescueReveal : System.IDisposable
{
    internal abstract void Show(float opacity);
    public abstract void Dispose();
}
