/*
 * Defines how the party bounce coordinator talks to the game's shared bounce state. BounceGlobals
 * is a snapshot of the shared counters and the current pod and balloon. BounceBackend lists the
 * operations used to read, write, inspect, run and cancel queued bounce hits. Any backend can be
 * passed to the coordinator's constructor.
 */
using System.Collections.Generic;

namespace Cyrorix.Silksong.Native;

internal readonly struct BounceGlobals(int pulls, int control, int animation, int lastAttack, BouncePod pod = null, BounceBalloon balloon = null)
{
    internal readonly int Pulls = pulls;
    internal readonly int Control = control;
    internal readonly int Animation = animation;
    internal readonly int LastAttack = lastAttack;
    internal readonly BouncePod Pod = pod;
    internal readonly BounceBalloon Balloon = balloon;
    /// <summary>
    /// Empty sets LastAttack to -1 and leaves the pod and balloon null, which differs from the
    /// all-zero default struct.
    /// </summary>
    internal static BounceGlobals Empty => new(0, 0, 0, -1);
}

internal abstract class BounceBackend
{
    internal abstract BounceGlobals Read();
    internal abstract void Write(BounceGlobals value);
    internal abstract List<(BouncePod Pod, HitInstance Hit)> BounceHits { get; }
    internal abstract List<(BouncePod Pod, HitInstance Hit)> InertHits { get; }
    internal abstract PlayerSlot Owner(HitInstance hit);
    internal abstract bool Stale(HitInstance hit);
    internal abstract bool Available(BouncePod pod);
    internal abstract bool Alive(object target);
    internal abstract bool Busy(object target);
    internal abstract bool IsPod(object target);
    internal abstract void Process(BouncePod host);
    internal abstract void Cancel(object target);
    internal virtual bool CanAdvance => true;
    /// <summary>
    /// By default a queued hit matches a target only when its pod is the same object by reference.
    /// Overrides can match other targets.
    /// </summary>
    internal virtual bool MatchesTarget((BouncePod Pod, HitInstance Hit) hit, object target)
    {
        return ReferenceEquals(hit.Pod, target);
    }
}
