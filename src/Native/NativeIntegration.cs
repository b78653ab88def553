/*
 * Coordinates local players with the host game's native scripted moments. A small timer decides
 * when a scene-entry wait may move the camera and then finish, either on the scene's audio cue or
 * on a 2.5-second fallback. An arrival record snapshots the requested remote players once, then
 * admits each matching player a single time and revives any who were defeated. NPC approaches
 * become per-NPC tickets that record control, animation and walking state taken from a hero, time
 * out stalled waits, and hand that state back only while the same actor is still current. Actor
 * coroutines are wrapped so that every step runs in the owning slot's context and is torn down
 * once that slot stops being current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    // A need-line's own music and ambience finish last. Our screen can
    // therefore uncover only after either that cue or its PlayMaker safety
    // timeout. Observe those exact native gates rather than timing a visible
    // carried-party teleport against a mutable audio actor.
    internal sealed class NeedolinWakeAudio
    {
        internal enum Action { None, PositionCamera, Complete, CompleteWithoutAudio }
        /// <summary>
        /// Seconds counted toward the 0.4s camera step and the 2.5s fallback, with each call adding
        /// at most 0.1s.
        /// </summary>
        private float elapsed;
        private bool positioned;
        private bool completed;

        /// <summary>
        /// Returns at most one action per call. For example, at a steady 0.016s per frame with no
        /// audio cue, PositionCamera comes on the first frame at or past 0.4s if the camera is
        /// ready, and CompleteWithoutAudio comes once 2.5s has built up. A 1s hitch adds only 0.1s.
        /// </summary>
        internal Action Advance(float delta, bool audioReady, bool cameraReady)
        {
            // Once Complete or CompleteWithoutAudio has been returned, every later call yields
            // None. Zero, negative and non-finite deltas also leave all state unchanged.
            if (completed || !PartyMath.Finite(delta) || delta <= 0f) return Action.None;
            // The audio cue ends the wait at once, even if the camera step never ran, so callers
            // must not rely on PositionCamera preceding Complete.
            if (audioReady)
            {
                completed = true;
                return Action.Complete;
            }
            // Each step counts at most 100ms, so a single long frame cannot
            // exhaust the 2.5s fallback at once.
            elapsed += Math.Min(delta, 0.1f);
            // PositionCamera is returned at most once. If the camera is still not ready, the timer
            // simply runs on to the fallback. When positioning and the fallback fall due in the
            // same call, positioning wins and completion comes on the next call.
            if (!positioned && cameraReady && elapsed >= 0.4f)
            {
                positioned = true;
                return Action.PositionCamera;
            }
            if (elapsed < 2.5f) return Action.None;
            completed = true;
            return Action.CompleteWithoutAudio;
        }

        /// <summary>
        /// Recognises the native scene-entry wait only in its exact shape: it is the active state
        /// with that name, it has a single transition to "Wait" over an edge
        /// SceneEntryWaits.LocalEdge accepts, and the given action is its only action and is
        /// enabled.
        /// </summary>
        internal static bool Matches(Fsm machine, FsmState state,
            WaitForSceneAudioSnapshotsApplied action)
        {
            if (!object.ReferenceEquals(machine.ActiveState, state) ||
                state.Name != "Wait for hero in position") return false;
            var transitions = state.Transitions;
            if (transitions == null || transitions.Length != 1) return false;
            var transition = transitions[0];
            if (transition == null || transition.ToState != "Wait")
                return false;
            var next = transition.FsmEvent;
            if (next == null || !SceneEntryWaits.LocalEdge(machine, state, next))
                return false;
            // An empty SendEvent is accepted. Any other event object is rejected, even one with
            // the same name, because the check compares references.
            if (!FsmEvent.IsNullOrEmpty(action.SendEvent) &&
                !object.ReferenceEquals(action.SendEvent, next)) return false;
            var actions = state.Actions;
            return actions != null && actions.Length == 1 &&
                object.ReferenceEquals(actions[0], action) && action.Enabled;
        }
    }

    // Remembers which requested remote players arrive defeated. Admitting a
    // still-matching player revives a defeated one at full health.
    internal sealed class NeedolinPartyArrival
    {
        /// <summary>
        /// Snapshot of one slot taken when the arrival record is built. Later admission requires
        /// the same identity, data object and knockout object.
        /// </summary>
        private sealed class Seat
        {
            internal readonly Guid Identity;
            internal readonly PlayerData Data;
            internal readonly PartyRecovery.RoomKnockout Knockout;
            internal readonly bool Defeated;

            internal Seat(PlayerSlot p)
            {
                Identity = p.Identity;
                Data = p.Data;
                Knockout = p.CarriedKnockout;
                // Parsed as knockout present OR (profile loaded AND health at or below zero). A
                // carried knockout alone marks the seat defeated.
                Defeated = Knockout != null || p.ProfileLoaded && p.Data.health <= 0;
            }
        }

        private readonly Seat[] seats;

        /// <summary>
        /// Seats are indexed by slot Index. The host (index 0), unrequested slots and slots without
        /// data get no seat, so Admit always rejects them.
        /// </summary>
        internal NeedolinPartyArrival(PlayerSlot[] slots)
        {
            seats = new Seat[slots.Length];
            foreach (PlayerSlot p in slots)
                if (p.Index != 0 && p.Requested && p.Data != null)
                    seats[p.Index] = new Seat(p);
        }

        /// <summary>
        /// Admits a player only while it is requested, ready and not down, and only if its seat
        /// still matches by identity and by reference for data and knockout. Each seat is used
        /// once, so a second Admit for the same slot returns false.
        /// </summary>
        internal bool Admit(PlayerSlot player, out bool revived)
        {
            revived = false;
            Seat seat;
            if (!player.Requested || !player.Ready || player.Down ||
                (seat = seats[player.Index]) == null ||
                seat.Identity != player.Identity ||
                !ReferenceEquals(seat.Data, player.Data) ||
                !ReferenceEquals(seat.Knockout, player.CarriedKnockout)) return false;
            // The seat is cleared before any revival, so a failure after this point cannot lead to
            // a second revival.
            seats[player.Index] = null;
            if (seat.Defeated)
            {
                player.CarriedKnockout = null;
                player.Recovery.Reset();
                // Health never drops below 1: a CurrentMaxHealth of 5 gives health and prevHealth
                // of 5, while 0 or less gives 1.
                int health = Math.Max(1, player.Data.CurrentMaxHealth);
                player.Data.health = player.Data.prevHealth = health;
                revived = true;
            }
            return true;
        }
    }

    // NPC approach is native input ownership, not ordinary gameplay pause.
    // A lifetime ticket relays only NPC callbacks and movement whose
    // coroutines, MonoBehaviours, and current control generation still belong
    // to that actor. An abandoned body and its moved-on successor therefore
    // cannot suspend, resume, restore, or retry one another.
    internal sealed class NpcApproachBackend
    {
        /// <summary>
        /// NpcApproachLifetime sends every native effect through these delegate fields. Another
        /// backend can be passed to its constructor in place of the default one. Casting to bool
        /// uses Unity's object test, which is false for destroyed objects.
        /// </summary>
        internal Func<UnityEngine.Object, bool> Alive = o => (bool)o;
        /// <summary>
        /// Disable, Show and Cancel are bound by method name with no parameters through
        /// FieldAccess.OpenMethod, when the field is created.
        /// </summary>
        internal Action<InteractableBase> Disable = FieldAccess.OpenMethod<Action<InteractableBase>>(
            typeof(InteractableBase), "DisableInteraction", Array.Empty<Type>());
        internal Func<HeroController, bool> Animated = h => h.HasAnimationControl;
        internal Action<HeroController> Stop = h => h.StopAnimationControl();
        internal Action<HeroController, int> Start = (h, v) => h.StartAnimationControl(v);
        internal Func<HeroController, bool> Walking = h => h.ForceWalkingSound;
        internal Action<HeroController, bool> Walk = (h, b) => h.ForceWalkingSound = b;
        internal Func<HeroController, bool> Locked = h => h.HeroLockState != HeroLockStates.NoLock;
        internal Action<HeroController> Regain = h => h.RegainControl(false);
        internal Func<InteractableBase> Blocker = () => InteractManager.BlockingInteractable;
        internal Action<InteractableBase> SetBlocker = b => InteractManager.BlockingInteractable = b;
        internal Action<InteractableBase> Show = FieldAccess.OpenMethod<Action<InteractableBase>>(
            typeof(InteractableBase), "ShowInteraction", Array.Empty<Type>());
        internal Action<NPCControlBase> Cancel = FieldAccess.OpenMethod<Action<NPCControlBase>>(
            typeof(NPCControlBase), "CancelHeroMove", Array.Empty<Type>());
        /// <summary>
        /// Stops the talk-animation wait on the NPC that started it.
        /// </summary>
        internal Action<NPCControlBase, Coroutine> StopAnimationWait =
            (npc, wait) => npc.StopCoroutine(wait);
    }

    /// <summary>
    /// Holds one ticket per NPC for an approach owned by a local player. Each native callback,
    /// disable, animation stop or walking change is checked against that ticket before it is
    /// relayed, and the ticket is finished by restoring whatever it took from the hero.
    /// </summary>
    internal sealed class NpcApproachLifetime
    {
        /// <summary>
        /// A single approach: the NPC, the owning slot, the routing request object, lifecycle
        /// flags, and which hero states this approach took over, together with the version numbers
        /// seen when it did.
        /// </summary>
        private sealed class Ticket
        {
            internal readonly NpcApproachLifetime Service;
            internal readonly NPCControlBase Npc;
            internal readonly PlayerSlot Player;
            internal readonly ActorPreparation Identity;
            internal readonly object Request;
            /// <summary>
            /// Any of these three stops Complete from running the bound native callback.
            /// </summary>
            internal bool Cancelled, Arrived, Finished;
            internal bool ControlOwned, AnimationOwned, WalkingOwned, PreviousWalking;
            /// <summary>
            /// ControlVersion is the HeroController.ControlVersion that Disable expects after the
            /// native disable, and AnimationVersion the hero's animation version after Stop. Depth
            /// counts open Cancellation scopes.
            /// </summary>
            internal int ControlVersion, AnimationVersion, Depth;
            // Native NPCControlBase either slides actor 0 into a queued talk
            // pose or releases actor 0 and leaves the NPC waiting for actor 0.
            // We merely wrap those two native phases to identify the inclusive
            // native start and terminal moments; their sole final yield remains
            // this participant's active continuation.
            internal IEnumerator Iterator;
            internal Coroutine AnimationWait;
            /// <summary>
            /// Set by ObservePhase. Only phases 3 and 5 can time out in TickWaiting.
            /// </summary>
            internal int Phase;
            /// <summary>
            /// Seconds of recoverable waiting in the current phase. It is reset to zero on each
            /// phase change.
            /// </summary>
            internal double WaitingFor;
            internal bool TimedOut;
            internal Ticket(NpcApproachLifetime service, NPCControlBase npc,
                PlayerSlot player, object request)
            {
                Service = service; Npc = npc; Player = player; Request = request;
                Identity = new ActorPreparation(service.s, player);
            }
        }

        /// <summary>
        /// Scope for cancelling an approach. Creating it enters the player's native context, marks
        /// the ticket cancelled and raises Depth. Disposing it lowers Depth, runs Finish only when
        /// the outermost scope closes, and always releases the context lease.
        /// </summary>
        private sealed class Cancellation : IDisposable
        {
            private readonly Ticket ticket;
            private readonly NativeContext.Lease lease;
            private bool disposed;

            internal Cancellation(Ticket t)
            {
                ticket = t;
                lease = t.Service.s.Context.Enter(t.Player);
                t.Cancelled = true;
                ++t.Depth;
            }
            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                try
                {
                    // With nested cancellations (Depth 2), only the second Dispose reaches zero,
                    // so Finish runs once.
                    if (--ticket.Depth == 0) ticket.Service.Finish(ticket);
                }
                catch (Exception ex)
                {
                    ticket.Service.s.Trace?.Record("native-exception", ex.ToString(),
                        ticket.Player.Index + 1);
                    // Only non-host slots get the error text. The exception is rethrown for every
                    // slot.
                    if (ticket.Player.Index != 0)
                        ticket.Player.Error = ex.GetType().Name + ": " + ex.Message;
                    throw;
                }
                finally { lease.Dispose(); }
            }
        }

        /// <summary>
        /// Weak tables, so an entry goes away with its callback delegate or NPC and holds neither
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Action, Ticket> Completions =
            new ConditionalWeakTable<Action, Ticket>();
        private static readonly ConditionalWeakTable<NPCControlBase, Ticket> LastOwners =
            new ConditionalWeakTable<NPCControlBase, Ticket>();
        /// <summary>
        /// Field accessors bound by name. A non-null Move means the NPC's hero-move routine is
        /// still running.
        /// </summary>
        private static readonly FieldAccess.InstanceField<NPCControlBase, Coroutine>
            Move = FieldAccess.Instance<NPCControlBase, Coroutine>("moveHeroRoutine");
        private static readonly FieldAccess.InstanceField<NPCControlBase, bool>
            Waiting = FieldAccess.Instance<NPCControlBase, bool>("isWaitingToBegin");
        private static readonly FieldAccess.InstanceField<InteractableBase, bool>
            CheckVersion = FieldAccess.Instance<InteractableBase, bool>("checkControlVersion");
        private static readonly FieldAccess.InstanceField<InteractableBase, int>
            Expected = FieldAccess.Instance<InteractableBase, int>("expectedControlVersion");

        private readonly LocalSession s;
        private readonly NpcApproachBackend engine;
        /// <summary>
        /// Keyed by reference with ReferenceComparer, and each NPC holds at most one ticket. A new
        /// Begin for the same NPC replaces the earlier one, which then fails Current.
        /// </summary>
        private readonly Dictionary<NPCControlBase, Ticket>
            active = new Dictionary<NPCControlBase, Ticket>(ReferenceComparer<NPCControlBase>.Instance);
        internal NpcApproachLifetime(LocalSession s, NpcApproachBackend engine = null)
        {
            this.s = s;
            this.engine = engine ?? new NpcApproachBackend();
        }

        /// <summary>
        /// Starts tracking only when routing names both an owner and a request object. Otherwise
        /// the NPC stays untracked, and Disable, Complete and the other entry points fall back to
        /// plain native behaviour.
        /// </summary>
        internal void Begin(NPCControlBase npc, System.Action callback,
            IEnumerator iterator = null)
        {
            PlayerSlot player = s.InteractionRouting.ApproachOwner(npc, out object ticket);
            if (player == null || ticket == null) return;
            var t = new Ticket(this, npc, player, ticket) { Iterator = iterator };
            active[npc] = t;
            // Keep the most recent actor for each NPC. Cancellation may remove
            // the active ticket immediately, but its already-bound final callback
            // must still recognize that this body has been replaced.
            LastOwners.Remove(npc);
            LastOwners.Add(npc, t);
            // Remove comes before Add because ConditionalWeakTable.Add throws on a key that is
            // already present.
            Completions.Remove(callback);
            Completions.Add(callback, t);
        }

        /// <summary>
        /// A ticket is current only if its session is the active one and bound, its actor identity
        /// still holds, routing still accepts the request (cleanup relaxes that check), it is still
        /// the active ticket for its NPC, and both the NPC and the hero are alive.
        /// </summary>
        private bool Current(Ticket t, bool cleanup = false)
        {
            return LocalSession.Active == s && s.Bound && t.Identity.Current &&
                s.InteractionRouting.ApproachCurrent(t.Request, t.Npc, cleanup) &&
                active.TryGetValue(t.Npc, out Ticket current) && ReferenceEquals(current, t) &&
                engine.Alive(t.Npc) && engine.Alive(t.Player.Hero);
        }

        /// <summary>
        /// Returns the first uncancelled, current ticket whose player drives this hero, or null if
        /// there is none.
        /// </summary>
        private Ticket For(HeroController hero)
        {
            return active.Values.FirstOrDefault(t => t.Player.Hero == hero && !t.Cancelled && Current(t));
        }

        /// <summary>
        /// For a tracked, live approach, records whether it now owns hero control. Example: a
        /// global version of 7 before the disable makes the ticket expect 8. expectedControlVersion
        /// is set to 8 if control is owned and to 7 if not, and the version check is turned on.
        /// </summary>
        internal void Disable(InteractableBase source)
        {
            if (!(source is NPCControlBase npc) || !active.TryGetValue(npc, out Ticket ticket) ||
                ticket.Cancelled || !Current(ticket)) { engine.Disable(source); return; }
            var hero = ticket.Player.Hero;
            int before = HeroController.ControlVersion;
            bool wasOwned = ticket.ControlOwned && before == ticket.ControlVersion;
            // Control counts as taken only if the hero still had it and input was accepted.
            // Earlier ownership carries over only while the global version has not moved since the
            // ticket recorded it.
            bool needsControl = !hero.controlReqlinquished && s.Input.acceptingInput;
            engine.Disable(source);
            // The native disable may itself retire the actor, so nothing is recorded if the ticket
            // is no longer current.
            if (!Current(ticket)) return;
            ticket.ControlOwned = needsControl || wasOwned;
            ticket.ControlVersion = before + 1;
            CheckVersion.Set(source, true);
            Expected.Set(source, ticket.ControlOwned ? ticket.ControlVersion : before);
        }

        /// <summary>
        /// Every call stops animation control natively. A ticket claims ownership only when the
        /// stop advanced the version by exactly one: a version of 3 before and 4 after records 4,
        /// owned if the hero was animated or the ticket already owned version 3.
        /// </summary>
        internal void Stop(HeroController hero)
        {
            var t = For(hero);
            bool wasAnimated = engine.Animated(hero);
            int before = hero.AnimationControlVersion;
            engine.Stop(hero);
            if (t != null && Current(t) && hero.AnimationControlVersion == before + 1)
            {
                t.AnimationOwned = wasAnimated || (t.AnimationOwned && t.AnimationVersion == before);
                t.AnimationVersion = hero.AnimationControlVersion;
            }
        }

        /// <summary>
        /// Records the walking-sound flag only on the first forced change for the ticket, so Finish
        /// restores the value from before the approach and not an intermediate one.
        /// </summary>
        internal void Walk(HeroController hero, bool walking)
        {
            var t = For(hero);
            if (t != null && !t.WalkingOwned)
            {
                t.PreviousWalking = engine.Walking(hero);
                t.WalkingOwned = true;
            }
            engine.Walk(hero, walking);
        }

        /// <summary>
        /// Callbacks not bound by Begin run directly. Bound ones run only inside their owner's
        /// context while the ticket is live and has not been cancelled, arrived or finished.
        /// </summary>
        internal static void Complete(System.Action callback)
        {
            if (!Completions.TryGetValue(callback, out Ticket ticket)) { callback(); return; }
            // A cancelled, arrived or finished approach must never run its
            // stale callback in native code.
            if (!ticket.Cancelled && !ticket.Arrived && !ticket.Finished && ticket.Service.Current(ticket))
                using (ticket.Service.s.Context.Enter(ticket.Player)) callback();
        }

        /// <summary>
        /// Marks the ticket arrived and drops it from tracking. After this Current is false, so
        /// Finish and Cancel ignore it, and Complete skips its callback.
        /// </summary>
        internal void Arrive(NPCControlBase npc)
        {
            if (active.TryGetValue(npc, out Ticket ticket))
            {
                ticket.Arrived = true;
                active.Remove(npc);
            }
        }

        /// <summary>
        /// Records the native phase for the ticket's own iterator only. Calls from a replaced
        /// ticket's iterator, and repeats of the same phase, are ignored. Only phase 3 keeps the
        /// animation-wait coroutine for a later stop.
        /// </summary>
        internal void ObservePhase(NPCControlBase npc, IEnumerator iterator,
            int phase, Coroutine animationWait)
        {
            if (!active.TryGetValue(npc, out Ticket ticket) || ticket.Cancelled ||
                !ReferenceEquals(ticket.Iterator, iterator) || !Current(ticket)) return;
            if (ticket.Phase == phase) return;
            ticket.Phase = phase;
            ticket.AnimationWait = phase == 3 ? animationWait : null;
            ticket.WaitingFor = 0;
            if (s.FlowDiagnosticsEnabled)
                try
                {
                    s.TryReportFlow("dialogue", "NPC positioning; npc=" + npc.name +
                        " phase=" + phase + " queued=" + npc.IsQueued + " control=" +
                        ticket.ControlVersion, ticket.Player.Index + 1);
                }
                catch (Exception) { }
        }

        // A moving approach is unquestionably native. Two observable unattended
        // states remain: once at the target, waiting on the talk animation
        // (phase 3), or queued behind another interaction (phase 5). Only those
        // may time out, after eight seconds of recoverable waiting.
        internal bool TickWaiting(float delta)
        {
            // The loop stops at the first allowed ticket to reach eight seconds, so each call
            // cancels at most one approach.
            Ticket longest = null;
            foreach (Ticket t in active.Values)
            {
                bool allowed = !t.TimedOut && !t.Cancelled && t.ControlOwned &&
                    (t.Phase == 3 || t.Phase == 5);
                if (!allowed) continue;
                // Waiting counts as recoverable only while the ticket is current and the player's
                // control version matches it, the NPC is still waiting to begin with its move
                // routine running, the phase's own wait exists (animation wait for 3, queue for
                // 5), the NPC blocks interaction, and routing allows recovery.
                bool recovery = Current(t) &&
                    t.Player.ControlVersion == t.ControlVersion && Waiting.Get(t.Npc) &&
                    Move.Get(t.Npc) != null &&
                    (t.Phase == 3 ? t.AnimationWait != null : t.Npc.IsQueued) &&
                    engine.Blocker() == t.Npc &&
                    s.InteractionRouting.ApproachMayRecover(t.Request);
                t.WaitingFor = PartyInteractionRouting.AdvanceSilentClock(
                    t.WaitingFor, delta, recovery, false);
                if (t.WaitingFor >= 8) { longest = t; break; }
            }
            if (longest == null) return false;
            // Set before the attempt, so a ticket is tried only once, even if the checks below
            // refuse or cancellation throws.
            longest.TimedOut = true;
            try
            {
            using (s.Context.Enter(longest.Player))
            {
                // Re-checked inside the player's context, because entering it can change the
                // current actor and the global control version.
                if (!s.Context.CurrentIdentity || s.Context.Current != longest.Player ||
                    HeroController.ControlVersion != longest.ControlVersion ||
                    engine.Blocker() != longest.Npc) return false;
                // Closing this scope runs Finish if it is the outermost cancellation, which
                // restores hero state and shows the interaction again.
                using (IDisposable cancellation = Cancel(longest.Npc))
                {
                    if (cancellation == null) return false;
                    engine.Cancel(longest.Npc);
                    // Once movement has stopped, also end the wait for the
                    // talk animation.
                    if (Move.Get(longest.Npc) == null)
                    {
                        var anim = longest.AnimationWait;
                        if (anim != null) engine.StopAnimationWait(longest.Npc, anim);
                    }
                }
                if (s.FlowDiagnosticsEnabled)
                    s.TryReportFlow("softlock", "NPC positioning timed out; npc=" +
                        longest.Npc.name + " phase=" + longest.Phase + " returnedControl=" +
                        (longest.Identity.Current && !longest.Player.Hero.controlReqlinquished),
                        longest.Player.Index + 1);
            }
            }
            catch (Exception ex)
            {
                // Cleanup failures are reported instead of thrown, and the method still returns
                // true because the ticket did time out.
                s.TryReportFlow("softlock", "NPC positioning cleanup failed: " +
                    ex.GetBaseException().Message, longest.Player.Index + 1);
            }
            return true;
        }

        /// <summary>
        /// True when the last actor to begin approaching this NPC is no longer current. NPCs with
        /// no recorded approach give false.
        /// </summary>
        internal static bool StaleBody(NPCControlBase npc)
        {
            return LastOwners.TryGetValue(npc, out Ticket t) && !t.Identity.Current;
        }

        // HeroContext.Exit restores the displaced owner's presentation, including
        // actor 0's idle facing. A body left by replacement or retirement must
        // not reassert its old NPC pose after its successor is mounted.
        internal bool MayRestoreFacing(NPCControlBase npc, HeroController hero)
        {
            return !active.TryGetValue(npc, out Ticket ticket) ||
                (Current(ticket, true) && ticket.Player.Hero == hero &&
                    ticket.ControlOwned && HeroController.ControlVersion == ticket.ControlVersion);
        }

        /// <summary>
        /// Returns null when the NPC is untracked or its ticket is no longer current, even by the
        /// cleanup test. Callers must dispose any scope they get back.
        /// </summary>
        internal IDisposable Cancel(NPCControlBase npc)
        {
            return active.TryGetValue(npc, out Ticket ticket) && Current(ticket, true)
                ? new Cancellation(ticket) : null;
        }

        // A prompt owner is native UI, not a scene transition, so cancel the
        // approach before that owner's generation can walk away and strand it.
        internal bool BeforeDisable(NPCControlBase npc)
        {
            // Returns true only when a cancellation scope was opened and the native move was
            // cancelled within it.
            using (IDisposable cancellation = Cancel(npc))
            {
                if (cancellation == null) return false;
                engine.Cancel(npc);
                return true;
            }
        }

        /// <summary>
        /// Finishes a ticket at most once, and only while it is still current and the NPC's move
        /// routine has ended. Each native step catches its own failure so that the later steps
        /// still run.
        /// </summary>
        private void Finish(Ticket t)
        {
            if (t.Finished || !Current(t, true) || Move.Get(t.Npc) != null) return;
            t.Finished = true;
            Waiting.Set(t.Npc, false);
            s.InteractionRouting.ApproachCompleted(t.Request, t.Npc);
            RoutineErrors failures = default(RoutineErrors);
            HeroController player = t.Player.Hero;
            // Actor switching and token reentry must not leave another body
            // frozen or unable to accept native button input. Dialogue-owned
            // locks remain on their owner.
            bool restoreControl = t.ControlOwned && HeroController.ControlVersion == t.ControlVersion &&
                !t.Player.Down && !t.Player.WaitingForExit && !player.cState.dead &&
                !engine.Locked(player);
            InteractableBase blocker = engine.Blocker();
            // The blocking interactable is cleared only when it is this NPC. Restoration runs only
            // if it was this NPC or nothing.
            bool clearedBlocker = ReferenceEquals(blocker, t.Npc);
            if (clearedBlocker)
            {
                try { engine.SetBlocker(null); }
                catch (Exception ex) { failures.Add(ex); }
            }
            if (restoreControl && (clearedBlocker || blocker == null) && Current(t, true))
            {
                // Animation control is restarted only if no one has changed it since this ticket's
                // Stop.
                if (t.AnimationOwned && player.AnimationControlVersion == t.AnimationVersion)
                {
                    try { engine.Start(player, t.AnimationVersion); }
                    catch (Exception ex) { failures.Add(ex); }
                }
                // The pre-approach walking flag is put back only while animation is unchanged or
                // was never owned, and control is still this ticket's.
                if (t.WalkingOwned && (!t.AnimationOwned || player.AnimationControlVersion == t.AnimationVersion) &&
                    Current(t, true) && HeroController.ControlVersion == t.ControlVersion && !engine.Locked(player))
                {
                    try { engine.Walk(player, t.PreviousWalking); }
                    catch (Exception ex) { failures.Add(ex); }
                }
                // RegainControl runs only if the hero actually lacks control, and each native call
                // above can change currency, so the conditions are checked again here.
                if (Current(t, true) && HeroController.ControlVersion == t.ControlVersion && !engine.Locked(player) &&
                    !t.Player.Down && !t.Player.WaitingForExit && !player.cState.dead &&
                    (player.controlReqlinquished || !s.Input.acceptingInput))
                {
                    try { engine.Regain(player); }
                    catch (Exception ex) { failures.Add(ex); }
                }
            }
            if (Current(t, true))
            {
                try { engine.Show(t.Npc); }
                catch (Exception ex) { failures.Add(ex); }
            }
            // Removed only if no newer ticket has replaced this one during cleanup.
            if (active.TryGetValue(t.Npc, out Ticket current) && ReferenceEquals(current, t))
                active.Remove(t.Npc);
            // Collected failures are passed to failures.Throw only after every step has been
            // attempted.
            failures.Throw("NPC approach cancellation cleanup failed.");
        }

        internal void Retire(PlayerSlot p)
        {
            RoutineErrors failures = default(RoutineErrors);
            // Iterates over a copy, because cancelling and finishing remove entries from active.
            foreach (Ticket t in active.Values.ToArray())
                if (t.Player == p)
                {
                    // The finally block drops the ticket even when cancellation throws or Cancel
                    // returns null, so a retired player leaves no tickets behind.
                    try { using (IDisposable cancellation = Cancel(t.Npc)) if (cancellation != null) engine.Cancel(t.Npc); }
                    catch (Exception ex) { failures.Add(ex); }
                    finally { if (active.TryGetValue(t.Npc, out Ticket current) && ReferenceEquals(current, t)) active.Remove(t.Npc); }
                }
            failures.Throw("NPC approach retirement failed.");
        }

        internal void Clear()
        {
            RoutineErrors failures = default(RoutineErrors);
            // Every slot is retired even if an earlier one fails, and the failures are raised
            // together afterwards.
            foreach (PlayerSlot p in s.Slots)
                try { Retire(p); }
                catch (Exception ex) { failures.Add(ex); }
            failures.Throw("NPC approach clear failed.");
        }
    }

    // Each step of an actor's coroutine runs inside that slot's native
    // context. Once the actor retires, the routine and its awaited child are
    // disposed, so no native effect can target a vanished actor.
    internal sealed class OwnedRoutine : IEnumerator, IDisposable
    {
        /// <summary>
        /// The routine whose step is running on this thread. The previous value is restored after
        /// each step, so nested steps stack correctly.
        /// </summary>
        [ThreadStatic] internal static OwnedRoutine Executing;
        private readonly LocalSession session;
        private readonly PlayerSlot player;
        private readonly ActorHandle handle;
        private readonly IEnumerator inner;
        /// <summary>
        /// advancing blocks re-entrant MoveNext calls. stepping defers Release until a step has
        /// unwound, and pendingRelease marks that deferred release.
        /// </summary>
        private bool disposed, advancing, stepping, pendingRelease;
        private object current;
        private OwnedRoutine childToRelease;
        private OwnedRoutine nestedChild;
        private readonly bool menu, terminal;
        private UiMessages.Run message;
        private MenuWindows.Run window;

        internal void BindMessage(UiMessages.Run run)
        {
            // Only the first run from the same session and player is bound. Later or foreign runs
            // are ignored.
            if (message == null && ReferenceEquals(run.Session, session) &&
                ReferenceEquals(run.Player, player)) message = run;
        }

        internal void BindWindow(MenuWindows.Run run)
        {
            if (window == null && ReferenceEquals(run.Session, session) &&
                ReferenceEquals(run.Player, player)) window = run;
        }

        private bool WindowCurrent => window == null || window.PlaybackCurrent;

        internal bool Menu => menu || window != null;

        /// <summary>
        /// Registers itself in the slot's Routines list and captures the slot's current handle, and
        /// Dispose removes it again. A later change of handle retires the routine.
        /// </summary>
        internal OwnedRoutine(LocalSession s, PlayerSlot p, IEnumerator inner,
            bool menu = false, bool terminal = false)
        {
            session = s; player = p; handle = p.Handle; this.inner = inner;
            this.menu = menu; this.terminal = terminal;
            p.Routines.Add(this);
        }
        public object Current => current;
        /// <summary>
        /// Having no active session does not count as foreign, so only a different active session
        /// stops the routine.
        /// </summary>
        private bool ForeignSession => LocalSession.Active != null && !object.ReferenceEquals(LocalSession.Active, session);
        private bool IdentityCurrent => !ForeignSession && handle == player.Handle && session.IsCurrent(player);
        /// <summary>
        /// Disposes the routine when the bound window's playback ends, when the player goes down
        /// (unless the routine is terminal), or when the slot is no longer this routine's identity.
        /// </summary>
        private bool CanContinue()
        {
            if (disposed) return false;
            if (!WindowCurrent || (player.Down && !terminal) || !IdentityCurrent) { Dispose(); return false; }
            return true;
        }
        public bool MoveNext()
        {
            if (disposed) return false;
            // A re-entrant call returns true without stepping, so the outer step keeps its current
            // value.
            if (advancing) return true;
            advancing = true;
            try { return Advance(); }
            finally { advancing = false; }
        }
        private bool Advance()
        {
            if (ForeignSession) { Dispose(); return false; }
            // A modal retires only its exact run. A replacement while paused is
            // terminal. If this callback happens before the message completion
            // coroutine has observed retirement, admit only that completion.
            if (message != null && !message.Available) { Dispose(); return false; }
            if (!CanContinue()) return false;
            // Suspension is for background work. A visible native modal, not
            // only the cursor holder, must still advance independently so
            // neither side waits for the other. Its weighted flush is the sole
            // exception and keeps ownership of the shared scene until closed.
            if (!terminal && (player.Suspended || player.WaitingForExit) &&
                !(Menu && !object.ReferenceEquals(session.Inventory.Owner, player)))
            {
                // Achievement notices remain their owner's cosmetic copies while
                // other players' prompts are active; never suspend all queues.
                current = null; return true;
            }
            using (session.Context.Enter(player))
            {
                // A cosmetic scene may prepare ordinary exact-face copies only
                // while it remains the scene's painted owner. Any displaced or
                // torn-down owner's work still binds to its own proxy.
                MenuWindows.Scope windowScope = window != null ? window.Enter() : default(MenuWindows.Scope);
                try
                {
                    OwnedRoutine previousExecuting = Executing; Executing = this;
                stepping = true;
                Exception fault = null;
                try
                {
                    // The inner step and disposing the child can both retire the player, so
                    // currency is checked again after each call.
                    if (!CanContinue()) return false;
                    // The child yielded by the last step is disposed before the parent steps
                    // again, which releases it inside this player's context.
                    OwnedRoutine disposingChild = nestedChild; nestedChild = null;
                    if (disposingChild != null) disposingChild.Dispose();
                    if (!CanContinue()) return false;
                    bool more = inner.MoveNext();
                    if (!CanContinue()) return false;
                    if (!more) { Dispose(); return false; }
                    object yielded = inner.Current;
                    if (!CanContinue()) return false;
                    current = yielded;
                    // Plain nested enumerators are wrapped, so child coroutines also run in this
                    // player's context and inherit the menu and terminal flags.
                    if (current is IEnumerator routine && !(current is OwnedRoutine) &&
                        !(current is WorldRoutine)) current = new OwnedRoutine(session, player,
                        routine, Menu, terminal);
                    if (current is OwnedRoutine nested && window != null)
                        nested.BindWindow(window);
                    nestedChild = current as OwnedRoutine;
                    return true;
                }
                catch (Exception ex)
                {
                    fault = ex;
                    // The error is recorded only while the slot still belongs to this routine. The
                    // routine is disposed and the exception rethrown.
                    if (IdentityCurrent) player.Error = ex.GetType().Name + ": " + ex.Message;
                    Dispose();
                    throw;
                }
                finally
                {
                    stepping = false; Executing = previousExecuting;
                    // A release deferred during the step runs here. If both the step and cleanup
                    // fail, a joined exception is thrown. If only cleanup fails, its own exception
                    // propagates.
                    if (pendingRelease)
                        try { Release(); }
                        catch (Exception cleanup)
                        {
                            Exception all = RoutineErrors.Join(
                                "Actor coroutine step and cleanup failed.", fault, cleanup);
                            if (IdentityCurrent)
                                player.Error = all.GetType().Name + ": " + all.Message;
                            if (fault != null) throw all;
                            throw;
                        }
                }
                } finally { windowScope.Dispose(); }
            }
        }
        public void Reset() => throw new NotSupportedException();
        /// <summary>
        /// Idempotent. It unregisters the routine and picks the child to release. Release runs now,
        /// or after the current step if called from inside one.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true; pendingRelease = true;
            childToRelease = nestedChild ?? current as OwnedRoutine;
            nestedChild = null; current = null; player.Routines.Remove(this);
            if (!stepping) Release();
        }
        private void Release()
        {
            if (!pendingRelease) return;
            pendingRelease = false;
            OwnedRoutine disposingChild = childToRelease; childToRelease = null;
            // Once the identity or window is no longer current, only the child is disposed and the
            // message is closed. The inner enumerator is not disposed and no context is entered.
            if (!WindowCurrent || !IdentityCurrent)
            {
                try { if (disposingChild != null) disposingChild.Dispose(); }
                finally
                {
                    if (message != null)
                        message.Close(!message.NativeEnded, "routine identity retired");
                }
                return;
            }
            // The child, the inner enumerator and the message are each cleaned up inside the
            // player's context. Failures are collected and raised together at the end.
            using (session.Context.Enter(player))
            {
                RoutineErrors failures = default(RoutineErrors);
                try { if (disposingChild != null) disposingChild.Dispose(); }
                catch (Exception ex) { failures.Add(ex); }
                try { if (WindowCurrent && IdentityCurrent) (inner as IDisposable)?.Dispose(); }
                catch (Exception ex) { failures.Add(ex); }
                try { if (message != null) message.Close(!message.NativeEnded, "routine disposed"); }
                catch (Exception ex) { failures.Add(ex); }
                failures.Throw("Actor coroutine cleanup failed.");
            }
        }
    }
}
