/*
 * Splits the game's shared queues of pending bounce hits by the player who caused each hit, then
 * runs the game's bounce processing once per player inside that player's native context. A hit is
 * routed by its resolved owner, or by a stamp recorded when a pod hit from the same source was
 * first entered. Per-target ownership stops a second player from taking over a pod or balloon that
 * is still mid-bounce. Tick is reentered while the backend processes; each per-player pass lets
 * exactly one nested call through. Hits cleared mid-pass for other players are requeued
 * afterwards, and Retire and Clear drop a player's ownership, stamps and queued hits.
 */
using Cyrorix.Silksong.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal sealed class PartyBounces
{
    private readonly LocalSession s;
    private readonly BounceBackend backend;
    /// <summary>
    /// True for the whole per-player loop in Tick. Reentrant Tick calls and ClearProcessed both
    /// read it.
    /// </summary>
    private bool processing;
    /// <summary>
    /// One-shot permit. It is set before each backend.Process call and consumed by the first
    /// reentrant Tick, so only one nested native pass runs per player.
    /// </summary>
    private bool allowNative;
    /// <summary>
    /// Handle of the player whose pass is running. ClearProcessed skips that player's hits so they
    /// are not requeued to run again.
    /// </summary>
    private ActorHandle active;
    internal string LastError = "";
    /// <summary>
    /// Maps each pod or balloon target, by reference identity, to the player last remembered for
    /// it. Scope, CancelOwned and the hand-off check in EnterHit use it.
    /// </summary>
    private readonly Dictionary<object, ActorHandle> owners = new(ReferenceComparer<object>.Instance);
    /// <summary>
    /// For each hit source, records which player entered a pod hit from it. It also records whether
    /// that player was resolved from the hit (Owned) or defaulted to the primary player. Entries
    /// are dropped once both queues are empty.
    /// </summary>
    private readonly Dictionary<GameObject, SourceStamp> sources = new(ReferenceComparer<GameObject>.Instance);
    /// <summary>
    /// Per-slot buckets indexed by PlayerSlot.Index. The size of 8 matches the 0..7 range that
    /// Current accepts.
    /// </summary>
    private readonly List<(BouncePod, HitInstance)>[] bounce = new List<(BouncePod, HitInstance)>[8];
    private readonly List<(BouncePod, HitInstance)>[] inert = new List<(BouncePod, HitInstance)>[8];
    /// <summary>
    /// Records which player filled each bucket, so Tick can recheck that the slot still holds the
    /// same player.
    /// </summary>
    private readonly ActorHandle[] handles = new ActorHandle[8];
    /// <summary>
    /// Hits belonging to other players that were cleared during one player's pass. They are
    /// appended back to the native queues after the loop.
    /// </summary>
    private readonly List<(BouncePod, HitInstance)> laterBounce = new();
    private readonly List<(BouncePod, HitInstance)> laterInert = new();

    /// <summary>
    /// This constructor binds to the game's static bounce state through NativeBackend.
    /// </summary>
    internal PartyBounces(LocalSession s) : this(s, new NativeBackend(s)) { }
    internal PartyBounces(LocalSession s, BounceBackend backend)
    {
        this.s = s;
        this.backend = backend;
        // Buckets are allocated once and reused every Tick. They are cleared, never replaced.
        for (int a = 0; a < 8; a++)
        {
            bounce[a] = new();
            inert[a] = new();
        }
    }

    /// <summary>
    /// Capture and Apply copy the game's shared bounce globals into the player's slot and back
    /// again. This keeps pull counters and the current pod and balloon separate for each player.
    /// </summary>
    internal void Capture(PlayerSlot p)
    {
        p.Bounce = backend.Read();
    }

    internal void Apply(PlayerSlot p)
    {
        backend.Write(p.Bounce);
    }

    private PlayerSlot Current(ActorHandle handle)
    {
        // Returns the slot only if the index is in 0..7, the slot still holds this exact handle,
        // and the session treats the slot as current. A handle kept from a player whose slot now
        // holds a new handle returns null.
        return handle.Slot is >= 0 and < 8 && s.Slots[handle.Slot].Handle == handle && s.IsCurrent(s.Slots[handle.Slot]) ? s.Slots[handle.Slot] : null;
    }

    private bool Eligible(PlayerSlot p)
    {
        // A player can own and process bounces only when every condition holds: current,
        // requested, ready, connected, not down, not suspended, not waiting for exit, no error,
        // health above 0, not a ghost, and not in hazard or normal death. A null cState does not
        // block.
        return s.IsCurrent(p) && p.Requested && p.Ready && p.Connected && !p.Down && !p.Suspended && !p.WaitingForExit && p.Error.Length == 0 && p.Data.health > 0 && !s.Rescue.IsGhost(p) && p.Hero.cState?.hazardDeath != true && p.Hero.cState?.dead != true;
    }

    private bool Pending(object target)
    {
        // Only pods can be pending. For a pod, this is true while either native queue still holds
        // a hit that matches it.
        if (!backend.IsPod(target)) return false;
        foreach ((BouncePod Pod, HitInstance Hit) hit in backend.BounceHits)
        {
            if (backend.MatchesTarget(hit, target)) return true;
        }
        foreach ((BouncePod Pod, HitInstance Hit) hit in backend.InertHits)
        {
            if (backend.MatchesTarget(hit, target)) return true;
        }
        return false;
    }

    /// <summary>
    /// Decides whether the hit's player may drive target and, if so, enters that player's native
    /// context; the caller owns the returned lease. A hit with no resolvable owner falls back to
    /// the primary player, unless its source has been retired.
    /// </summary>
    internal bool EnterHit(object target, HitInstance hit, bool remember, out NativeContext.Lease context)
    {
        context = default;
        if (!backend.CanAdvance) return false;
        PlayerSlot owner = backend.Owner(hit);
        bool owned = owner != null;
        if (owner == null)
        {
            if (backend.Stale(hit)) return false;
            owner = s.Primary;
        }
        if (!Eligible(owner)) return false;
        // Blocks a hand-off. If another player owns target while it is busy or still has queued
        // hits, this hit is refused. Once the target is idle, any eligible player can take it
        // over.
        if (owners.TryGetValue(target, out ActorHandle existing) && existing != owner.Handle && (backend.Busy(target) || Pending(target))) return false;
        // For pods, every hit from one source must route the same way as the stamped one. For
        // example, if a source was stamped as primary-by-default, a later hit whose owner resolves
        // directly is rejected, even if that owner is the primary.
        if (backend.IsPod(target) && hit.Source is not null && sources.TryGetValue(hit.Source, out SourceStamp stamp) && (stamp.Handle != owner.Handle || stamp.Owned != owned)) return false;
        context = s.Context.Enter(owner);
        // Ownership and the source stamp are written only when remember is set, and only after the
        // context has been entered.
        if (remember)
        {
            owners[target] = owner.Handle;
            if (backend.IsPod(target) && hit.Source is not null) sources[hit.Source] = new(owner.Handle, owned);
        }
        return true;
    }

    /// <summary>
    /// Enters the context of target's remembered owner. An untracked target proceeds with no
    /// context. If the owner is no longer current, the call proceeds without context only when
    /// destroying; otherwise it is refused.
    /// </summary>
    internal bool Scope(object target, bool destroying, out NativeContext.Lease context)
    {
        context = default;
        if (!owners.TryGetValue(target, out ActorHandle handle)) return true;
        PlayerSlot p = Current(handle);
        if (p == null) return destroying;
        context = s.Context.Enter(p);
        return true;
    }

    internal void Forget(object target)
    {
        owners.Remove(target);
    }

    /// <summary>
    /// Chooses the player who runs a queued hit, or returns null to drop it. Unavailable pods and
    /// retired sources are dropped. A stamped source must still be current: an unowned stamp
    /// accepts only the primary when there is no direct owner, and an owned stamp accepts only the
    /// same direct owner. An unstamped hit goes to its direct owner or to the primary.
    /// </summary>
    private PlayerSlot QueuedOwner((BouncePod Pod, HitInstance Hit) hit)
    {
        if (!backend.Available(hit.Pod) || backend.Stale(hit.Hit)) return null;
        PlayerSlot direct = backend.Owner(hit.Hit);
        if (hit.Hit.Source is not null && sources.TryGetValue(hit.Hit.Source, out SourceStamp stamp))
        {
            PlayerSlot source = Current(stamp.Handle);
            if (source == null) return null;
            if (!stamp.Owned) return direct == null && source == s.Primary ? source : null;
            return source == direct ? source : null;
        }
        return direct ?? s.Primary;
    }

    /// <summary>
    /// Moves each routable hit into its owner's bucket and then empties the native queue, so the
    /// game sees no hits until Tick hands one player's hits back. Hits with no eligible owner are
    /// discarded here.
    /// </summary>
    private void Harvest(List<(BouncePod, HitInstance)> list, List<(BouncePod, HitInstance)>[] buckets)
    {
        foreach ((BouncePod Pod, HitInstance Hit) hit in list)
        {
            PlayerSlot owner = QueuedOwner(hit);
            if (owner != null && Eligible(owner))
            {
                handles[owner.Index] = owner.Handle;
                buckets[owner.Index].Add(hit);
            }
        }
        list.Clear();
    }

    /// <summary>
    /// Empties a native queue. During a pass, it first keeps hits that belong to another eligible
    /// player in the deferred lists, so hits queued mid-pass are not lost.
    /// </summary>
    internal void ClearProcessed(List<(BouncePod Pod, HitInstance Hit)> list)
    {
        if (processing)
        {
            // Any list other than the bounce queue is treated as the inert queue.
            List<(BouncePod, HitInstance)> later = ReferenceEquals(list, backend.BounceHits) ? laterBounce : laterInert;
            foreach ((BouncePod Pod, HitInstance Hit) hit in list)
            {
                PlayerSlot owner = QueuedOwner(hit);
                if (owner != null && Eligible(owner) && owner.Handle != active) later.Add(hit);
            }
        }
        list.Clear();
    }

    /// <summary>
    /// The outer call always returns false. Only the single reentrant call that a pass permits
    /// returns true.
    /// </summary>
    internal bool Tick(BouncePod host)
    {
        // A reentrant call returns true once per pass and false after that, so the nested native
        // run happens only once.
        if (processing)
        {
            if (allowNative)
            {
                allowNative = false;
                return true;
            }
            return false;
        }
        if (!backend.CanAdvance) return false;
        // With nothing queued, no stamp can apply, so all source stamps are dropped.
        if (backend.BounceHits.Count == 0 && backend.InertHits.Count == 0)
        {
            sources.Clear();
            return false;
        }
        // Both queues are emptied into buckets before the loop. Each pass then refills them with
        // one player's hits only.
        Harvest(backend.BounceHits, bounce);
        Harvest(backend.InertHits, inert);
        processing = true;
        try
        {
            for (int slot = 0; slot < 8; slot++)
            {
                if (bounce[slot].Count == 0 && inert[slot].Count == 0) continue;
                // Re-resolves the slot through the handle stored at harvest time, and skips it if
                // the player left or became ineligible. Skipped hits are discarded in the finally
                // block.
                PlayerSlot p = Current(handles[slot]);
                if (p == null || !Eligible(p)) continue;
                // An earlier player's pass may have disabled a pod, so availability is rechecked
                // just before the hits are handed back.
                bounce[slot].RemoveAll(h => !backend.Available(h.Item1));
                inert[slot].RemoveAll(h => !backend.Available(h.Item1));
                if (bounce[slot].Count == 0 && inert[slot].Count == 0) continue;
                using NativeContext.Lease scope = s.Context.Enter(p);
                active = p.Handle;
                // The native queues are empty at this point, so Process sees only this player's
                // hits.
                backend.BounceHits.AddRange(bounce[slot]);
                backend.InertHits.AddRange(inert[slot]);
                allowNative = true;
                try
                {
                    backend.Process(host);
                }
                catch (Exception e)
                {
                    // A failing pass records the error and cancels this player's busy targets. The
                    // loop then continues with the next slot.
                    LastError = e.ToString();
                    CancelOwned(p);
                }
                finally
                {
                    allowNative = false;
                    // Whatever is left in the queues after the pass is cleared, while other
                    // players' new hits are kept for later.
                    ClearProcessed(backend.BounceHits);
                    ClearProcessed(backend.InertHits);
                    active = default;
                }
            }
        }
        finally
        {
            // This cleanup runs even if the loop throws, so buckets, handles and flags never carry
            // over into the next Tick.
            processing = allowNative = false;
            active = default;
            for (int slot = 0; slot < 8; slot++)
            {
                bounce[slot].Clear();
                inert[slot].Clear();
                handles[slot] = default;
            }
            // Deferred hits go back into the native queues for the next Tick.
            backend.BounceHits.AddRange(laterBounce);
            backend.InertHits.AddRange(laterInert);
            laterBounce.Clear();
            laterInert.Clear();
            // Stamps are kept only while hits are still queued.
            if (backend.BounceHits.Count == 0 && backend.InertHits.Count == 0) sources.Clear();
        }
        return false;
    }

    private void CancelOwned(PlayerSlot p)
    {
        // Iterates a copy of owners so the dictionary can change during cancellation. Only targets
        // that are alive and busy are cancelled; each failure is appended to LastError and the
        // remaining targets are still cancelled.
        foreach (KeyValuePair<object, ActorHandle> item in owners.ToArray())
        {
            if (item.Value != p.Handle || !backend.Alive(item.Key) || !backend.Busy(item.Key)) continue;
            try { backend.Cancel(item.Key); }
            catch (Exception e) { LastError += "\nCancel: " + e; }
        }
    }

    /// <summary>
    /// Removes a player. Their targets are cancelled inside their context only if the player is
    /// still current. Then their ownership, their stamped queued hits and finally their stamps are
    /// dropped.
    /// </summary>
    internal void Retire(PlayerSlot p)
    {
        if (s.IsCurrent(p))
        {
            using NativeContext.Lease scope = s.Context.Enter(p);
            CancelOwned(p);
        }
        foreach (KeyValuePair<object, ActorHandle> item in owners.ToArray()) if (item.Value == p.Handle) owners.Remove(item.Key);
        // Queued hits are found through the stamps, so these removals must run before the stamps
        // are removed below. This player's unstamped hits stay queued.
        backend.BounceHits.RemoveAll(h => h.Hit.Source is not null && sources.TryGetValue(h.Hit.Source, out SourceStamp stamp) && stamp.Handle == p.Handle);
        backend.InertHits.RemoveAll(h => h.Hit.Source is not null && sources.TryGetValue(h.Hit.Source, out SourceStamp stamp) && stamp.Handle == p.Handle);
        laterBounce.RemoveAll(h => h.Item2.Source is not null && sources.TryGetValue(h.Item2.Source, out SourceStamp stamp) && stamp.Handle == p.Handle);
        laterInert.RemoveAll(h => h.Item2.Source is not null && sources.TryGetValue(h.Item2.Source, out SourceStamp stamp) && stamp.Handle == p.Handle);
        foreach (KeyValuePair<GameObject, SourceStamp> item in sources.ToArray()) if (item.Value.Handle == p.Handle) sources.Remove(item.Key);
    }

    internal void Clear()
    {
        // Retires every slot, then empties all tracking, including entries for handles that no
        // slot holds any more.
        foreach (PlayerSlot p in s.Slots) Retire(p);
        owners.Clear();
        sources.Clear();
        laterBounce.Clear();
        laterInert.Clear();
        for (int slot = 0; slot < 8; slot++)
        {
            bounce[slot].Clear();
            inert[slot].Clear();
            handles[slot] = default;
        }
    }

    internal object Snapshot()
    {
        // Diagnostic summary: queued hit count, tracked target count, whether a pass is running,
        // and the last error.
        return new { pending = backend.BounceHits.Count + backend.InertHits.Count, tracked = owners.Count, processing, error = LastError };
    }

    /// <summary>
    /// Owned is true when the stamping hit's owner came from the hit itself, and false when it
    /// defaulted to the primary player.
    /// </summary>
    private readonly struct SourceStamp(ActorHandle handle, bool owned)
    {
        internal readonly ActorHandle Handle = handle;
        internal readonly bool Owned = owned;
    }

    /// <summary>
    /// Reaches the game's private static fields, instance fields and methods by name. The two
    /// method delegates are built once, when the type initialises.
    /// </summary>
    private sealed class NativeBackend(LocalSession s) : BounceBackend
    {
        private static readonly FieldAccess.StaticField<int> Pulls = FieldAccess.Static<int>(typeof(BounceShared), "pullingCount");
        private static readonly FieldAccess.StaticField<int> Control = FieldAccess.Static<int>(typeof(BounceShared), "controlVersion");
        private static readonly FieldAccess.StaticField<int> Animation = FieldAccess.Static<int>(typeof(BounceShared), "animationVersion");
        private static readonly FieldAccess.StaticField<int> LastAttack = FieldAccess.Static<int>(typeof(BouncePod), "_lastAttackCount");
        private static readonly FieldAccess.StaticField<BouncePod> CurrentPod = FieldAccess.Static<BouncePod>(typeof(BouncePod), "_currentBouncer");
        private static readonly FieldAccess.StaticField<BounceBalloon> CurrentBalloon = FieldAccess.Static<BounceBalloon>(typeof(BounceBalloon), "activeBalloon");
        private static readonly FieldAccess.StaticField<List<(BouncePod Pod, HitInstance Hit)>> QueuedBounce = FieldAccess.Static<List<(BouncePod, HitInstance)>>(typeof(BouncePod), "_queuedBounceHits");
        private static readonly FieldAccess.StaticField<List<(BouncePod Pod, HitInstance Hit)>> QueuedInert = FieldAccess.Static<List<(BouncePod, HitInstance)>>(typeof(BouncePod), "_queuedInertHits");
        private static readonly FieldAccess.InstanceField<BouncePod, bool> PodBusy = FieldAccess.Instance<BouncePod, bool>("doingBouncePull");
        private static readonly FieldAccess.InstanceField<BounceBalloon, bool> BalloonBusy = FieldAccess.Instance<BounceBalloon, bool>("bouncePullStarted");
        private static readonly FieldAccess.InstanceField<BounceBalloon, Action> BalloonEnd = FieldAccess.Instance<BounceBalloon, Action>("onBounceEnd");
        private static readonly FieldAccess.InstanceField<BouncePod, Stack<Coroutine>> PodRoutines = FieldAccess.Instance<BouncePod, Stack<Coroutine>>("bouncePullRoutines");
        private static readonly Action<BouncePod> Late = (Action<BouncePod>)Delegate.CreateDelegate(typeof(Action<BouncePod>), typeof(BouncePod).GetMethod("LateUpdate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic));
        private static readonly Action<BouncePod> CancelPull = (Action<BouncePod>)Delegate.CreateDelegate(typeof(Action<BouncePod>), typeof(BouncePod).GetMethod("CancelBouncePull", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic));
        internal override bool CanAdvance => s.GameplayAllowed;
        /// <summary>
        /// Read and Write copy all six globals, so applying a snapshot also replaces the current
        /// pod and balloon, including with null.
        /// </summary>
        internal override BounceGlobals Read() { return new(Pulls.Get(), Control.Get(), Animation.Get(), LastAttack.Get(), CurrentPod.Get(), CurrentBalloon.Get()); }
        internal override void Write(BounceGlobals v) { Pulls.Set(v.Pulls); Control.Set(v.Control); Animation.Set(v.Animation); LastAttack.Set(v.LastAttack); CurrentPod.Set(v.Pod); CurrentBalloon.Set(v.Balloon); }
        internal override List<(BouncePod Pod, HitInstance Hit)> BounceHits => QueuedBounce.Get();
        internal override List<(BouncePod Pod, HitInstance Hit)> InertHits => QueuedInert.Get();
        internal override PlayerSlot Owner(HitInstance hit) { return s.Resolve(hit.Source); }
        internal override bool Stale(HitInstance hit) { return s.RetiredSource(hit.Source); }
        /// <summary>
        /// Uses Unity's object truth test, so a destroyed pod counts as unavailable, as does an
        /// inactive or disabled one.
        /// </summary>
        internal override bool Available(BouncePod pod) { return pod && pod.isActiveAndEnabled; }
        internal override bool Alive(object target) { return target is UnityEngine.Object o && o; }
        internal override bool IsPod(object target) { return target is BouncePod; }
        /// <summary>
        /// A pod is busy while pulling. A balloon is busy while its pull has started or an end
        /// callback is still set. Any other target is never busy.
        /// </summary>
        internal override bool Busy(object target) { return target is BouncePod p ? PodBusy.Get(p) : target is BounceBalloon b && (BalloonBusy.Get(b) || BalloonEnd.Get(b) != null); }
        internal override void Process(BouncePod host) { Late(host); }
        /// <summary>
        /// For a pod, every pending pull coroutine is stopped and then the private cancel is
        /// called; each failure is collected rather than stopping the rest. The current-pod global
        /// is cleared if it points at this pod, and all errors are then thrown together.
        /// </summary>
        internal override void Cancel(object target) 
        {
            if (target is BounceBalloon balloon)
            {
                balloon.CancelBounce();
                return;
            }
            if (target is not BouncePod pod) return;
            List<Exception> errors = null;
            Stack<Coroutine> routines = PodRoutines.Get(pod);
            while (routines.Count > 0)
            {
                try { pod.StopCoroutine(routines.Pop()); }
                catch (Exception e) { (errors ??= new()).Add(e); }
            }
            try { CancelPull(pod); }
            catch (Exception e) { (errors ??= new()).Add(e); }
            finally { if (ReferenceEquals(CurrentPod.Get(), pod)) CurrentPod.Set(null); }
            if (errors != null) throw new AggregateException("Native pod cancellation", errors);
        }
    }
}
