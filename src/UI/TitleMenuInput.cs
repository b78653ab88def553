/*
 * Holds the UI event target's input off while the party menu is open on the title screen, and
 * gives it back after the menu closes and input has settled. Tick runs once per frame. While open,
 * it captures the backend's current target, remembers whether it was enabled, and disables it.
 * After close, it keeps the target disabled until the window is focused, input is neutral, and the
 * frame is past releaseFrame. Dispose restores the remembered state and ends the hold.
 */
namespace Cyrorix.Silksong.UI;

using System;
using UnityEngine;
using UnityEngine.EventSystems;
using InControl;
/// <summary>
/// Lets Tick work against a target source other than the UI event system.
/// </summary>
abstract class TitleInputBackend
{
    internal abstract object? Current { get; }
    internal abstract bool Enabled(object? target);
    internal abstract void Set(object? target, bool value);
}
sealed class TitleMenuInput : IDisposable
{
    readonly TitleInputBackend backend;
    object? held;
    /// <summary>
    /// The enabled state the held target had before it was captured; Dispose writes it back.
    /// </summary>
    bool previous;
    bool waiting;
    int releaseFrame;
    internal bool Held => held != null;
    internal TitleMenuInput(TitleInputBackend? backend = null) => this.backend = backend ?? new NativeBackend();
    internal void Tick(bool open, bool title, bool focused, bool neutral, int frame)
    {
        // Leaving the title screen ends any hold at once, even while still waiting for release.
        if (!title)
        {
            Dispose();
            return;
        }
        object? active = backend.Current;
        if (open)
        {
            // When the target changes while open, the old one is restored before the new one is
            // captured, so each target gets back its own previous state.
            if (active != null && active != held)
            {
                Dispose();
                held = active;
                previous = backend.Enabled(active);
            }
            if (held != null)
                backend.Set(held, false);
            waiting = true;
            releaseFrame = frame + 1;
            return;
        }
        if (!waiting)
            return;
        // If the last open frame was 100, releaseFrame is 101, so release happens at frame 102 at
        // the earliest, and only when the window is focused and input is neutral.
        if (!focused || !neutral || frame <= releaseFrame)
        {
            if (held != null)
                backend.Set(held, false);
            return;
        }
        Dispose();
    }
    public void Dispose()
    {
        // Held is cleared before the restore, so Held already reads false when Set runs.
        object? target = held;
        held = null;
        waiting = false;
        if (target != null)
            backend.Set(target, previous);
    }
    sealed class NativeBackend : TitleInputBackend
    {
        /// <summary>
        /// Uses the current event system as the target and always reports it as enabled.
        /// </summary>
        internal override object? Current => EventSystem.current;
        internal override bool Enabled(object? target) => true;
        internal override void Set(object? target, bool value) { }
    }
}
