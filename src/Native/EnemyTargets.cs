/*
 * Chooses which player an enemy should treat as its hero and briefly points the enemy's walker at
 * that player. EnemyTargets.For maps a sensor to its HealthManager root, cached per component,
 * then picks the nearest eligible player by squared distance, or by horizontal distance when a
 * walker waits on a hero x; the choice is remembered per root and frame and kept under hysteresis.
 * NeedsRefresh, Refresh and Refreshed record the player handle each sensor was last refreshed for,
 * guarded by an epoch that Clear raises. EnemyTargetScope swaps the walker's hero field to the
 * chosen player inside that player's context and restores both on Dispose.
 */
using System;
using System.Collections.Generic;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native {
    internal sealed class EnemyTargets {
        internal long Epoch { get { return epoch; } }
        /// <summary>
        /// Works only while the session accepts new work and is the active session or no session is
        /// active.
        /// </summary>
        private bool Open { get { return s.AcceptsNewWork && (LocalSession.Active == null || LocalSession.Active == s); } }
        internal EnemyTargets(LocalSession s)
            : this(s, p => p.Hero ? p.Hero.transform.position : new Vector3(float.NaN, 0f, 0f)) {}
        internal EnemyTargets(LocalSession s, Func<PlayerSlot, Vector3> position) { this.s = s; this.position = position; }
        /// <summary>
        /// Frame lets a root reuse its choice within one frame; Handle detects a slot that has
        /// since been reassigned.
        /// </summary>
        private struct Target { internal PlayerSlot Player; internal ActorHandle Handle; internal int Frame; }
        private readonly LocalSession s;
        private readonly Func<PlayerSlot, Vector3> position;
        /// <summary>
        /// Raised by Clear so that refresh results captured earlier are ignored.
        /// </summary>
        private long epoch;
        // Virtually every sensor is a direct child of its health root, so cache the shared
        // HealthManager result by exact reference while leaving all physical vision intact.
        private readonly Dictionary<UnityEngine.Component, HealthManager> roots =
            new Dictionary<UnityEngine.Component, HealthManager>(ReferenceComparer<UnityEngine.Component>.Instance);
        private readonly Dictionary<object, Target> targets =
            new Dictionary<object, Target>(ReferenceComparer<object>.Instance);
        private static readonly FieldAccess.InstanceField<Walker, bool> WaitForX = FieldAccess.Instance<Walker, bool>("waitForHeroX");
        private static readonly FieldAccess.InstanceField<Walker, float> WaitX = FieldAccess.Instance<Walker, float>("waitHeroX");
        private readonly Dictionary<object, ActorHandle> senses =
            new Dictionary<object, ActorHandle>(ReferenceComparer<object>.Instance);
        internal PlayerSlot For(UnityEngine.Component c, bool waiting = false) {
            // Gives null with fewer than two registered players or a destroyed component.
            if (!Open || s.Registry.Count < 2 || !c) return null;
            HealthManager cachedRoot;
            // The lookup result is cached even when it is null, so each component is searched only
            // once until Clear.
            if (!roots.TryGetValue(c, out cachedRoot)) { cachedRoot = c.GetComponentInParent<HealthManager>(); roots[c] = cachedRoot; }
            // The conditional turns a destroyed HealthManager into a real null so SelectionRoot's
            // fallback applies.
            var root = SelectionRoot(c, cachedRoot ? cachedRoot : null);
            if (root == null) return null;
            var walker = c as Walker;
            if (waiting && walker != null && WaitForX.Get(walker))
                return SelectWaiting(root, WaitX.Get(walker), Time.frameCount);
            return Select(root, ((UnityEngine.Component)root).transform.position, Time.frameCount);
        }
        internal static object SelectionRoot(UnityEngine.Component sensor, object healthRoot) {
            // Without a health root, only AlertRange and LineOfSightDetector sensors act as their
            // own root; other sensors get no target.
            return healthRoot ?? (sensor is AlertRange || sensor is LineOfSightDetector ? sensor : null);
        }
        /// <summary>
        /// Picks the smallest horizontal gap to the waited-for x; ties keep the earlier slot, and
        /// there is no hysteresis or same-frame reuse.
        /// </summary>
        internal PlayerSlot SelectWaiting(object root, float x, int frame) {
            if (!Open) return null;
            PlayerSlot best = null; float bestDistance = float.PositiveInfinity;
            foreach (var p in s.Slots) if (Eligible(p)) {
                float d = Math.Abs(position(p).x - x);
                if (d < bestDistance) { bestDistance = d; best = p; }
            }
            if (best != null) targets[root] = new Target { Player = best, Handle = best.Handle, Frame = frame };
            else targets.Remove(root);
            return best;
        }
        internal bool NeedsRefresh(object sensor, PlayerSlot p) {
            ActorHandle refreshed;
            // A refresh is needed unless the sensor's recorded handle is still the player's
            // current handle.
            return !Open || !Eligible(p) ||
                   !senses.TryGetValue(sensor, out refreshed) || refreshed != p.Handle;
        }

        internal void Refreshed(object sensor, PlayerSlot p, ActorHandle handle, long capturedEpoch) {
            // A differing epoch means Clear ran during the refresh, so the result is discarded.
            if (!Open || capturedEpoch != epoch) return;
            ActorHandle refreshed;
            if (handle == p.Handle && Eligible(p)) senses[sensor] = handle;
            else if (senses.TryGetValue(sensor, out refreshed) && refreshed == handle)
                senses.Remove(sensor);
        }
        internal void Refresh(object sensor, PlayerSlot p, Action refresh) {
            if (!Open || !NeedsRefresh(sensor, p) || !Eligible(p)) return;
            // The handle and epoch are captured before the callback so a slot change or Clear
            // during it invalidates the result.
            var handle = p.Handle; var capturedEpoch = epoch;
            using (s.Context.Enter(p, true)) { refresh(); Refreshed(sensor, p, handle, capturedEpoch); }
        }
        internal PlayerSlot Select(object root, Vector3 point, int frame) {
            if (!Open) return null;
            Target remembered;
            float nearestDistance, rememberedDistance, candidateDistance;
            // A choice already made for this root in this frame is reused while it is still valid
            // and measurable.
            if (targets.TryGetValue(root, out remembered) && remembered.Frame == frame
                && Valid(remembered) && FiniteDistance(remembered.Player, point, out candidateDistance))
                return remembered.Player;
            PlayerSlot best = null; nearestDistance = float.PositiveInfinity;
            foreach (var p in s.Slots) if (Eligible(p) && FiniteDistance(p, point, out candidateDistance) && candidateDistance < nearestDistance) {
                nearestDistance = candidateDistance; best = p;
            }
            // When no target was stored, the default Target has no player and fails Valid. Example
            // with squared distances: nearest 100 gives a limit of 100 * 1.35 + 1 = 136, so a
            // remembered player at 130 is kept and one at 140 is replaced.
            if (best != null && Valid(remembered) && FiniteDistance(remembered.Player, point, out rememberedDistance)
                && rememberedDistance <= nearestDistance * 1.35f + 1f) best = remembered.Player; // hysteresis
            if (best != null) targets[root] = new Target { Player = best, Handle = best.Handle, Frame = frame };
            else targets.Remove(root);
            return best;
        }
        private bool FiniteDistance(PlayerSlot p, Vector3 point, out float distance) {
            // Squared distance; NaN or infinite results exclude the player.
            distance = (position(p) - point).sqrMagnitude;
            return !float.IsNaN(distance) && !float.IsInfinity(distance);
        }
        private bool Eligible(PlayerSlot p) { return PartySwitches.Eligible(s, p); }
        /// <summary>
        /// A remembered target counts only if its slot still holds the same handle and the player
        /// is current and eligible.
        /// </summary>
        private bool Valid(Target t) { return t.Player != null && t.Player.Handle == t.Handle && s.IsCurrent(t.Player) && Eligible(t.Player); }
        /// <summary>
        /// Drops all caches and raises the epoch in one step.
        /// </summary>
        internal void Clear() { epoch++; roots.Clear(); targets.Clear(); senses.Clear(); }
    }
    /// <summary>
    /// Meant for a using block: the constructor enters the player's context and redirects the
    /// walker, Dispose undoes both.
    /// </summary>
    internal readonly struct EnemyTargetScope : IDisposable {
        private readonly UnityEngine.Component host;
        private readonly UnityEngine.Object previous, assigned;
        private readonly NativeContext.Lease context;
        private readonly EnemyTargets sightOwner; private readonly long sightEpoch;
        internal readonly PlayerSlot Player;
        internal readonly ActorHandle Handle;
        internal UnityEngine.Component Host { get { return host; } }
        private static readonly FieldAccess.InstanceField<Walker, HeroController> WalkerHero = FieldAccess.Instance<Walker, HeroController>("hero");
        private static readonly FieldAccess.InstanceField<WalkerV2, Transform> WalkerTransform = FieldAccess.Instance<WalkerV2, Transform>("hero");
        internal EnemyTargetScope(LocalSession s, UnityEngine.Component host, PlayerSlot player) {
            this.host = host; Player = player; Handle = player.Handle;
            // The epoch is captured here so RecordSight is ignored if Clear runs while the scope
            // is open.
            sightOwner = s.Enemies; sightEpoch = sightOwner == null ? 0L : sightOwner.Epoch;
            context = s.Context.Enter(player, true);
            previous = null; assigned = null;
            try {
                var walker = host as Walker;
                // Walker is checked first; a host of neither kind only gets the player context.
                if (walker != null) {
                    previous = WalkerHero.Get(walker);
                    assigned = player.Hero;
                    WalkerHero.Set(walker, player.Hero);
                    return;
                }
                var walkerV2 = host as WalkerV2;
                if (walkerV2 != null) {
                    previous = WalkerTransform.Get(walkerV2);
                    assigned = player.Hero.transform;
                    WalkerTransform.Set(walkerV2, (Transform)assigned);
                }
            } catch { context.Dispose(); throw; }
        }
        internal void RecordSight() {
            // Records that this host was refreshed for the captured handle.
            if ((object)host != null) { var p = Player; if (p != null) sightOwner?.Refreshed(host, p, Handle, sightEpoch); }
        }
        public void Dispose() {
            try {
                var walker = host as Walker;
                // The old value is put back only if the field still holds what this scope
                // assigned, so a reference changed in the meantime is left alone.
                if (walker != null && ReferenceEquals(WalkerHero.Get(walker), assigned))
                    WalkerHero.Set(walker, (HeroController)previous);
                else {
                    var walkerV2 = host as WalkerV2;
                    if (walkerV2 != null && ReferenceEquals(WalkerTransform.Get(walkerV2), assigned))
                        WalkerTransform.Set(walkerV2, (Transform)previous);
                }
            } finally { context.Dispose(); }
        }
    }
}
