/*
 * Cancels one player's running actions in a fixed sequence: four backend phases, then disposal of
 * the player's owned routines, then the crest reset. Each step is skipped once the slot no longer
 * matches the actor captured at the start. Failures from each step are collected and thrown
 * together at the end, so one failing step does not stop the rest. A per-slot set makes a
 * reentrant call for the same slot return at once, while calls for other slots proceed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
    /// <summary>
    /// Separates the ordering logic from the code that performs each phase.
    /// </summary>
    internal abstract class ActionCleanupBackend
    {
        internal abstract void Apply(PlayerSlot player, ActionCleanupPhase phase);
    }

    // A native aggregate cancel cannot prove which actor's fields were restored, so
    // cleanup runs in one fixed order.
    internal sealed class PartyActionCleanup
    {
        private sealed class NativeBackend : ActionCleanupBackend
        {
            private readonly LocalSession session;
            internal NativeBackend(LocalSession session) { this.session = session; }

            internal override void Apply(PlayerSlot player, ActionCleanupPhase phase)
            {
                // Cancel's loop casts the values 0 through 3, so the phase order follows the
                // enum's numbering. Crest is applied separately, after the routines are disposed.
                switch (phase)
                {
                    case ActionCleanupPhase.Performance: session.Performances.Cancel(player); break;
                    case ActionCleanupPhase.Attack: player.Hero.CancelAttack(); break;
                    case ActionCleanupPhase.Recoil: player.Hero.CancelDamageRecoil(); break;
                    // This call takes no player argument, so it acts in whatever context Cancel
                    // entered.
                    case ActionCleanupPhase.Cancellables: HeroUtility.CancelCancellables(); break;
                    case ActionCleanupPhase.Crest: player.Hero.ResetAllCrestState(); break;
                    // An unknown phase throws, and Cancel records that as one more collected
                    // error.
                    default: throw new ArgumentOutOfRangeException(nameof(phase));
                }
            }
        }

        private readonly LocalSession session;
        private readonly ActionCleanupBackend backend;
        // Cancellation is reentrant for the same slot; different slots remain independent.
        private readonly HashSet<PlayerSlot> active = new HashSet<PlayerSlot>(ReferenceComparer<PlayerSlot>.Instance);

        internal PartyActionCleanup(LocalSession session) : this(session, new NativeBackend(session)) { }

        internal PartyActionCleanup(LocalSession session, ActionCleanupBackend backend)
        {
            this.session = session;
            this.backend = backend;
        }

        internal bool IsActive(PlayerSlot player) => active.Contains(player);

        internal void Cancel(PlayerSlot player, bool preserveDamage)
        {
            // A reentrant call for the same slot returns without running a second walk.
            if (!active.Add(player)) return;
            // Collects every failure; the single throw happens after the slot leaves the active
            // set.
            RoutineErrors errors = default;
            try
            {
                // Cancel enters this player's context because Current requires it to be the
                // current one.
                using (session.Context.Enter(player, false))
                {
                    // Identity snapshot; every later step re-checks it through Current.
                    var handle = player.Handle;
                    var hero = player.Hero;
                    var data = player.Data;
                    // Check every native edge; the damage guard cannot leak on return or
                    // on the first exception.
                    var ownedRoutines = player.Routines.ToArray();
                    // The routines were copied before any phase runs, so changes a phase makes to
                    // the list do not affect the disposal loop.
                    var preserveCurrent = Current(player, handle, hero, data);
                    var damageGuard = preserveCurrent ? new ActorDamageState(session, player) : default;
                    try
                    {
                        for (int phase = 0; phase < 4; phase++)
                        {
                            // A failed check skips only this phase and the next one is checked
                            // again, whereas the routine loop stops at the first failed check.
                            if (!Current(player, handle, hero, data)) continue;
                            try
                            {
                                backend.Apply(player, (ActionCleanupPhase)phase);
                            }
                            catch (Exception failure) { errors.Add(failure); }
                        }
                        foreach (var routine in ownedRoutines)
                        {
                            if (!Current(player, handle, hero, data)) break;
                            try { routine.Dispose(); }
                            catch (Exception failure) { errors.Add(failure); }
                        }
                        // Crest resets after other native observers have had their cancel edge.
                        if (Current(player, handle, hero, data))
                        {
                            try { backend.Apply(player, ActionCleanupPhase.Crest); }
                            catch (Exception failure) { errors.Add(failure); }
                        }
                    }
                    finally
                    {
                        // Normal cancels must not inherit a caller's combat-state guard.
                        if (preserveDamage && preserveCurrent)
                        {
                            // The guard was created only when the actor was current at the start,
                            // so Restore never runs on a default guard.
                            try { damageGuard.Restore(); }
                            catch (Exception failure) { errors.Add(failure); }
                        }
                    }
                }
            }
            catch (Exception failure) { errors.Add(failure); }
            finally { active.Remove(player); }
            // Thrown after the active flag is cleared, so an error handler can cancel this slot
            // again.
            errors.Throw("Actor action cleanup failed.");
        }

        /// <summary>
        /// The actor counts as current only while this session is the active one, the slot still
        /// holds the captured handle, hero and data, the context points at this slot outside target
        /// selection, and the session's native state is current.
        /// </summary>
        private bool Current(PlayerSlot player, ActorHandle handle, HeroController hero, PlayerData data) =>
            ReferenceEquals(LocalSession.Active, session) && player.Handle == handle &&
            ReferenceEquals(player.Hero, hero) && ReferenceEquals(player.Data, data) && session.IsCurrent(player) &&
            ReferenceEquals(session.Context.Current, player) && !session.Context.IsTargetSelection && session.NativeStateCurrent;
    }
}
