/*
 * Tracks, per session and player slot, the control lock a scripted sequence took, and releases it
 * once the sequence ends or its machine is gone. Acquired records a Hold when control is
 * relinquished. Dialogue-end, release-attempt and locomotion checks mark the Hold Ended, and Tick
 * then removes the sequence's lock states and calls RegainControl inside the player's native
 * context. ObservePulse builds FaultEvidence from repeated identical errors, which Tick uses to
 * ask interaction routing to cancel the dialogue. A Hold is dropped once the player's control
 * version moves on.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    internal static class SequenceControlRecovery
    {
        /// <summary>
        /// One eight-slot array per session, indexed by PlayerSlot.Index; the weak table drops it
        /// along with the session.
        /// </summary>
        private static readonly ConditionalWeakTable<LocalSession, Hold[]> Holds = new ConditionalWeakTable<LocalSession, Hold[]>();
        private static readonly WeakRecoveryBackend Controls = new WeakRecoveryBackend();

        /// <summary>
        /// Only these exception types count toward a fault streak or a deferred guest error.
        /// </summary>
        private static bool Watchable(Exception failure)
        {
            return failure is NullReferenceException || failure is MissingReferenceException
                || failure is InvalidOperationException;
        }

        /// <summary>
        /// Deferral needs all of the following: no recorded error on the player, a watchable
        /// failure, and a live hold that covers machine and matches the hero's control version.
        /// Interaction routing makes the final call.
        /// </summary>
        internal static bool CanDeferGuestError(LocalSession session, PlayerSlot player, Fsm machine, Exception error)
        {
            if (player.Error.Length != 0 || !Watchable(error.GetBaseException())
                || !Holds.TryGetValue(session, out Hold[] held))
                return false;
            Hold hold = held[player.Index];
            if (hold == null || hold.Ended || !SequenceNativeLocks.Within(machine, hold.Source) || !hold.Actor.Current
                || HeroController.ControlVersion != hold.Version || !session.GameplayAllowed
                || session.Sequences.BlocksHazardRecoveryClock) return false;
            return session.InteractionRouting.CanAbortFaultedDialogue(player, hold.Source, session.InteractionRouting.ActivationSerial, hold.Version);
        }

        internal static void ObservePulse(LocalSession session, Fsm source, FsmState entered, MethodBase phase, Exception failure, int room)
        {
            if (!Holds.TryGetValue(session, out Hold[] held)) return;
            foreach (Hold hold in held)
            {
                if (hold == null || hold.Ended || !ReferenceEquals(hold.Source, source) || !hold.Actor.Current) continue;
                // With no failure and no earlier evidence, nothing is allocated.
                if (failure == null && hold.Fault == null) continue;
                // A different room, blocked gameplay or a shared cinematic resets the streak
                // instead of extending it.
                if (room != session.RoomHandle || !session.GameplayAllowed || session.Sequences.SharedCinematic)
                    hold.Fault?.ClearStreak();
                else
                    (hold.Fault ?? (hold.Fault = new FaultEvidence())).Observe(
                        entered, source.ActiveState, phase, failure?.GetBaseException(), session.InteractionRouting.ActivationSerial,
                        Time.unscaledTimeAsDouble, Time.frameCount);
            }
        }

        /// <summary>
        /// A new hold starts when control was free, or when the same source relinquished again and
        /// the version rose by exactly one (for example, before 5 and after 6).
        /// </summary>
        internal static bool Acquired(bool wasFree, bool sameSource, int before, int after)
        {
            return wasFree || sameSource && after == before + 1;
        }

        internal static void Acquired(LocalSession session, PlayerSlot player, Fsm source, bool wasFree, int before, int after)
        {
            // Holds are tracked only with at least two registered players.
            if (session.Registry.Count < 2) return;
            Hold[] holds = Holds.GetValue(session, _ => new Hold[8]);
            Hold current = holds[player.Index];
            bool sameSource = current != null && !current.Ended && current.Actor.Current
                && current.Version == before && ReferenceEquals(current.Source, source);
            if (Acquired(wasFree, sameSource, before, after))
                holds[player.Index] = new Hold(session, player, source, after) { Fault = sameSource ? current.Fault : null };
        }

        /// <summary>
        /// Captures the holds tied to a control-returning EndDialogue while its state is active, so
        /// Completed can end them later; returns null when none match.
        /// </summary>
        internal static DialogueEnd PrepareDialogueEnd(LocalSession session, EndDialogue action)
        {
            if (action.ReturnControl?.Value != true) return null;
            Fsm source = action.Fsm;
            FsmState state = action.State;
            if (source == null || state == null || source.ActiveState != state
                || !Holds.TryGetValue(session, out Hold[] held)) return null;
            Hold[] captured = Array.FindAll(held, hold => hold != null && ReferenceEquals(hold.Source, source) && hold.Actor.Current);
            return captured.Length == 0 ? null : new DialogueEnd(session, source, state, Array.ConvertAll(captured, hold => hold));
        }

        internal sealed class DialogueEnd
        {
            private readonly LocalSession session;
            private readonly Fsm source;
            private readonly FsmState state;
            private readonly Hold[] captured;
            internal DialogueEnd(LocalSession session, Fsm source, FsmState state, Hold[] captured)
            { this.session = session; this.source = source; this.state = state; this.captured = captured; }
            /// <summary>
            /// True while the same session is active and the captured state is still the machine's
            /// active state.
            /// </summary>
            internal bool IsActive(EndDialogue action)
            {
                return LocalSession.Active == session && action.Fsm == source && action.State == state
                    && source.ActiveState == state;
            }

            /// <summary>
            /// Ends a captured hold only if it still occupies its player's slot, so a hold that was
            /// replaced meanwhile stays untouched.
            /// </summary>
            internal void Completed()
            {
                if (LocalSession.Active != session || !Holds.TryGetValue(session, out Hold[] current)) return;
                foreach (Hold hold in captured)
                    if (hold.Actor.Current && current[hold.Player.Index] == hold) hold.Ended = true;
            }
        }

        /// <summary>
        /// Only an EndDialogue running in the active state counts; every hold on that machine is
        /// then marked ended, whatever its actor state.
        /// </summary>
        internal static void ObserveDialogueEnd(LocalSession session, FsmStateAction action)
        {
            if (!(action is EndDialogue) || action.Fsm == null || !ReferenceEquals(action.Fsm.ActiveState, action.State)) return;
            Fsm source = action.Fsm;
            DialogueHandoff.EndConversation(session, source);
            if (!Holds.TryGetValue(session, out Hold[] holds)) return;
            foreach (Hold hold in holds) if (hold != null && ReferenceEquals(hold.Source, source)) hold.Ended = true;
        }

        /// <summary>
        /// If a release attempt inside the hold's source left the version unchanged and equal to
        /// the hold's, the hold is marked ended for Tick to finish.
        /// </summary>
        internal static void ObserveReleaseAttempt(LocalSession session, PlayerSlot player, Fsm source, int before, int after)
        {
            if (before == after && Holds.TryGetValue(session, out Hold[] holds)
                && holds[player.Index] is Hold hold && hold.Actor.Current
                && hold.Version == before && SequenceNativeLocks.Within(source, hold.Source)) hold.Ended = true;
        }

        /// <summary>
        /// Release needs an end signal, a matching version, and at least 0.2 seconds of accumulated
        /// end time.
        /// </summary>
        internal static bool Ready(bool ended, bool deadSource, bool versionMatches, double stableTime)
        {
            return (ended || deadSource) && versionMatches && stableTime >= 0.2;
        }

        /// <summary>
        /// One recorded control lock: the player and source machine that took it, and the control
        /// version it was taken at.
        /// </summary>
        internal sealed class Hold
        {
            internal readonly ActorPreparation Actor;
            internal readonly PlayerSlot Player;
            internal readonly Fsm Source;
            internal readonly int Version;
            internal readonly bool AcquiredSpikeWound;
            internal bool Ended, ReportedFailure;
            /// <summary>
            /// Seconds the hold has looked finished; Tick resets this whenever the end condition
            /// lapses.
            /// </summary>
            internal double EndedFor;
            internal FaultEvidence Fault;

            internal Hold(LocalSession session, PlayerSlot player, Fsm source, int version)
            {
                Actor = new ActorPreparation(session, player);
                Player = player;
                this.Source = source;
                Version = version;
                // Set only when the hold is acquired in that exact machine and state;
                // SpikeWoundEnded reads it.
                AcquiredSpikeWound = source.Name == "Roar and Wound States"
                    && source.ActiveState?.Name == "Multihit Hazard Weak";
            }
        }

        /// <summary>
        /// Such a hold ends when its machine is back in Idle and still owned by the same player.
        /// </summary>
        internal static bool SpikeWoundEnded(LocalSession session, Hold hold)
        {
            return hold.AcquiredSpikeWound && hold.Actor.Current && hold.Source.ActiveState?.Name == "Idle"
                && ActorFsmOwnership.TryOwner(session, hold.Source, out PlayerSlot owner)
                && ReferenceEquals(owner, hold.Player);
        }

        /// <summary>
        /// Streak of identical errors from one state and update phase within one activation;
        /// TryClaim permits a single recovery per instance.
        /// </summary>
        internal sealed class FaultEvidence
        {
            private const double MaxGap = 0.5;
            private const double MinimumSpan = 2;
            private FsmState state;
            private MethodBase phase;
            private Type errorType;
            private string message;
            private double first, last;
            private int frame, frames;
            private bool attempted;
            internal long Activation { get; private set; }

            internal void Observe(FsmState entered, FsmState current, MethodBase update, Exception failure, long activation, double now, int renderedFrame)
            {
                // A different state or activation discards the old streak before this pulse is
                // judged.
                if (!ReferenceEquals(state, current) || Activation != activation) ClearStreak();
                // Pulses for any state other than the current one are ignored.
                if (entered == null || !ReferenceEquals(entered, current)) return;
                if (phase != null && !ReferenceEquals(phase, update)) return;
                // A null or non-watchable failure, such as a clean pulse, breaks the streak.
                if (!Watchable(failure)) { ClearStreak(); return; }
                // A fresh streak starts after a reset, a backwards clock, a gap over MaxGap, or a
                // different error type or message; frames then becomes 1 below.
                if (phase == null || now < last || now - last > MaxGap
                    || errorType != failure.GetType() || message != failure.Message)
                { first = now; frames = 0; }
                // Counts rendered frames rather than pulses, so several errors in one frame count
                // once.
                if (frames == 0 || frame != renderedFrame) frames++;
                state = current;
                phase = update;
                errorType = failure.GetType();
                message = failure.Message;
                Activation = activation;
                last = now;
                frame = renderedFrame;
            }

            /// <summary>
            /// Succeeds once only, needing at least 8 frames spanning 2 seconds with the last one
            /// within 0.5 seconds of now. Example: an error every frame at 60 fps for 2.1 s gives
            /// about 126 frames over a 2.1 s span, so the claim succeeds.
            /// </summary>
            internal bool TryClaim(FsmState current, long activation, double now)
            {
                if (attempted || !ReferenceEquals(state, current) || Activation != activation || frames < 8
                    || last - first < MinimumSpan || now < last || now - last > MaxGap) return false;
                attempted = true;
                return true;
            }

            internal void ClearStreak()
            {
                state = null;
                phase = null;
                errorType = null;
                message = null;
                frames = 0;
            }
        }

        /// <summary>
        /// Drops every hold and native lock recorded for the session.
        /// </summary>
        internal static void Clear(LocalSession session)
        {
            Holds.Remove(session);
            SequenceNativeLocks.Clear(session);
        }

        /// <summary>
        /// Performs at most one release or recovery per call and returns true when it does; returns
        /// false for no holds or a non-finite or non-positive delta.
        /// </summary>
        internal static bool Tick(LocalSession session, double delta)
        {
            if (!Holds.TryGetValue(session, out Hold[] holds) || !Cyrorix.Silksong.Core.PartyMath.Finite(delta)
                || delta <= 0) return false;
            for (int index = 0; index < holds.Length; index++)
            {
                Hold hold = holds[index];
                if (hold == null) continue;
                PlayerSlot p = hold.Player;
                // Discards holds whose actor changed, whose backend is unavailable, whose hero is
                // no longer relinquished, or whose control version moved.
                if (!hold.Actor.Current || !Controls.Available(p) || !p.Hero.controlReqlinquished || p.ControlVersion != hold.Version)
                { holds[index] = null; continue; }
                Fsm source = hold.Source;
                // Dead also covers a destroyed or disabled owning MonoBehaviour.
                bool dead = source.Finished || (source.Owner is MonoBehaviour owner && (!owner || !owner.isActiveAndEnabled));
                bool done = hold.Ended || NativeLocomotion.Finished(session, p, source, hold.Version)
                    || SpikeWoundEnded(session, hold);
                if (done || dead)
                {
                    // Delta is capped at 0.1, so one long frame cannot satisfy the 0.2-second
                    // wait; at least two ticks are needed.
                    hold.EndedFor += Math.Min(0.1, delta);
                    if (Ready(done, dead, true, hold.EndedFor))
                    {
                        // Removes only lock states that this sequence owns and that are still
                        // pending on the hero.
                        GlobalEnums.HeroLockStates selected = SequenceNativeLocks.Owned(session, p, source) & SequenceNativeLocks.Pending(p.Hero);
                        // If the runtime cannot restore them, EndedFor is kept and the release is
                        // retried on a later tick.
                        if (!WeakRecoveryBackend.RuntimeCanRestore(p, selected)) continue;
                        // The lease is disposed in finally, which also runs on the continue
                        // inside.
                        NativeContext.Lease lease = session.Context.Enter(p, false);
                        try
                        {
                            // Rechecked inside the player's context against the static control
                            // version and the slot's current hold.
                            if (!hold.Actor.Current || HeroController.ControlVersion != hold.Version || !ReferenceEquals(holds[index], hold)) continue;
                            hold.EndedFor = 0;
                            try
                            {
                                HeroController hero = p.Hero;
                                if (selected != 0) hero.RemoveLockStates(selected);
                                if (hold.Actor.Current && LocalSession.Active == session && session.Context.CurrentIdentity
                                    && HeroController.ControlVersion == hold.Version && hero.controlReqlinquished)
                                    hero.RegainControl();
                                // The slot is freed only once the hero actually has control again.
                                if (hold.Actor.Current && ReferenceEquals(holds[index], hold) && !p.Hero.controlReqlinquished)
                                {
                                    holds[index] = null;
                                    if (session.TestTools?.Probe.Recording == true)
                                        session.TestTools.Probe.Observe("sequence-release", p, session.Context.Current, "fsm=" + source.Name
                                            + " version=" + hold.Version.ToString());
                                    session.TryReportFlow("sequence", "released completed control lock; fsm=" + source.Name
                                        + " version=" + hold.Version.ToString(), index + 1);
                                }
                            }
                            catch (Exception failure)
                            {
                                // A failed release is reported once per hold, yet still counts as
                                // this tick's action.
                                if (!hold.ReportedFailure)
                                    session.TryReportFlow("sequence", "native release failed: " + failure.GetBaseException().Message, index + 1);
                                hold.ReportedFailure = true;
                            }
                            return true;
                        }
                        finally { lease.Dispose(); }
                    }
                    continue;
                }
                // Not finished yet, so the end timer restarts and the fault streak is checked
                // instead.
                hold.EndedFor = 0;
                if (hold.Fault == null || session.Sequences.BlocksHazardRecoveryClock
                    || !hold.Fault.TryClaim(source.ActiveState, session.InteractionRouting.ActivationSerial, Time.unscaledTimeAsDouble)) continue;
                string detail = "fsm=" + source.Name + " state=" + source.ActiveStateName + " control=" + hold.Version.ToString();
                try
                {
                    // The callback ends the hold only if the session and hold are still current
                    // when it runs.
                    if (session.InteractionRouting.TryAbortFaultedDialogue(p, source, hold.Fault.Activation, hold.Version, () =>
                    {
                        if (LocalSession.Active == session && hold.Actor.Current && holds[p.Index] == hold) hold.Ended = true;
                    }))
                    {
                        session.TryReportFlow("softlock", "native dialogue cancellation attempted; " + detail, index + 1);
                        return true;
                    }
                    // TryClaim has already set attempted, so this evidence will not claim again.
                    session.TryReportFlow("softlock", "repeated error with no verified cancellation; " + detail, index + 1);
                }
                catch (Exception failure)
                {
                    session.TryReportFlow("softlock", "dialogue recovery failed: " + failure.GetBaseException().Message + "; " + detail, index + 1);
                    return true;
                }
            }
            return false;
        }
    }
}
