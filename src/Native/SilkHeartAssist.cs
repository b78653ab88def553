/*
 * Three small helpers live here: a stall detector, a reveal state machine and a veil. The stall
 * detector adds up clamped frame time and the time spent on an unchanged frame index. The reveal
 * state machine waits for a steady opaque alpha before asking for up to two fade fallbacks. The
 * veil records renderer and collider enabled flags when it is built, so it can disable them and
 * later write each one back. The two timing helpers cap a frame's delta at 0.1 seconds, so a long
 * hitch advances their timers by no more than that.
 */
using System;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal sealed class SilkHeartRise {
    private int lastFrame = -1;
    private float elapsed, stationary;

    internal void Reset() { elapsed = stationary = 0; lastFrame = -1; }
    /// <summary>
    /// Returns true once total time reaches max(2.5, clipDuration + 0.75) and the frame has not
    /// changed for 1.25 seconds; for example, a 2-second clip needs 2.75 seconds. A negative frame
    /// counts as stationary, and a non-finite or non-positive delta leaves the state untouched.
    /// </summary>
    internal bool Stalled(float delta, int frame, float clipDuration) {
        if (!Core.PartyMath.Finite(delta) || delta <= 0) return false;
        float step = Math.Min(delta, .1f);
        elapsed += step;
        stationary = frame >= 0 && frame != lastFrame ? 0 : stationary + step;
        lastFrame = frame;
        float minimum = Core.PartyMath.Finite(clipDuration) ? Math.Max(2.5f, clipDuration + .75f) : 2.5f;
        return elapsed >= minimum && stationary >= 1.25f;
    }
}

internal sealed class SilkHeartReveal {
    internal enum Action { None, NativeFade, CustomFade, Revealed, Exhausted }
    private float stable, visible;
    private int attempts;

    internal bool Done { get; private set; }
    internal bool Visible { get; private set; }
    /// <summary>
    /// An alpha at or below 0.08 held for 0.2 seconds means revealed. An opaque alpha (0.995 or
    /// more) with known, unchanged states must hold 5 seconds for NativeFade, then 2.5 more for
    /// CustomFade, then 2.5 more for Exhausted.
    /// </summary>
    internal Action Advance(float delta, float alpha, bool stateChanged, bool statesKnown) {
        if (Done || float.IsNaN(delta) || delta <= 0 || float.IsInfinity(delta)
            || float.IsNaN(alpha) || float.IsInfinity(alpha)) return Action.None;
        float step = Math.Min(delta, .1f);
        if (alpha <= .08f) {
            stable = 0;
            visible += step;
            if (visible < .2f) return Action.None;
            Done = Visible = true;
            return Action.Revealed;
        }
        visible = 0;
        if (stateChanged || !statesKnown || alpha < .995f) { stable = 0; return Action.None; }
        stable += step;
        if (stable < (attempts == 0 ? 5 : 2.5f)) return Action.None;
        stable = 0;
        if (attempts++ == 0) return Action.NativeFade;
        if (attempts == 2) return Action.CustomFade;
        Done = true;
        return Action.Exhausted;
    }
}

internal sealed class ActorVeil : RescueVeil {
    private readonly Renderer[] renderers;
    private readonly Collider2D[] colliders;
    private readonly bool[] rendered;
    private readonly bool[] collided;
    /// <summary>
    /// Renderers for which keep returns true are left out and never touched. Build the veil before
    /// hiding, because these flags are what Restore writes back.
    /// </summary>
    internal ActorVeil(GameObject body, Predicate<Renderer> keep = null) {
        Renderer[] all = body.GetComponentsInChildren<Renderer>(true);
        Renderer[] selected = keep == null ? all : Array.FindAll(all, renderer => !keep(renderer));
        renderers = selected;
        colliders = body.GetComponentsInChildren<Collider2D>(true);
        rendered = new bool[renderers.Length];
        collided = new bool[colliders.Length];
        for (int index = 0; index < renderers.Length; index++) rendered[index] = renderers[index].enabled;
        for (int index = 0; index < colliders.Length; index++) collided[index] = colliders[index].enabled;
    }
    internal override void Hide() => Hide(null);
    /// <summary>
    /// When current returns false, hiding stops part way and the remaining components keep their
    /// state.
    /// </summary>
    internal void Hide(Func<bool> current) {
        foreach (Renderer renderer in renderers) {
            if (current != null && !current()) return;
            if (renderer) renderer.enabled = false;
        }
        foreach (Collider2D collider in colliders) {
            if (current != null && !current()) return;
            if (collider) collider.enabled = false;
        }
    }
    internal override void Restore() => Restore(null);
    /// <summary>
    /// Each component gets its own try, so one failure, including one thrown by current, does not
    /// stop the rest. A false from current ends only the loop it is in. Destroyed components are
    /// skipped.
    /// </summary>
    internal void Restore(Func<bool> current) {
        System.Collections.Generic.List<Exception> failures = null;
        for (int index = 0; index < renderers.Length; index++) {
            try {
                if (current != null && !current()) break;
                if (renderers[index]) renderers[index].enabled = rendered[index];
            } catch (Exception error) { (failures ??= new()).Add(error); }
        }
        for (int index = 0; index < colliders.Length; index++) {
            try {
                if (current != null && !current()) break;
                if (colliders[index]) colliders[index].enabled = collided[index];
            } catch (Exception error) { (failures ??= new()).Add(error); }
        }
        if (failures != null) throw new AggregateException("Actor visibility cleanup", failures);
    }
}
