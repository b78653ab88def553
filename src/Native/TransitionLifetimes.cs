/*
 * Tracks each door trip as an Activation, with the latest activation for each gate kept in a
 * static table that every session shares. Begin creates the activation, and Wrap and WrapAnimation
 * wrap the door's coroutines in GateRoutine. Each step of those coroutines runs inside a Scope
 * that sets the thread-static executing activation. While that activation is set, the static hooks
 * (Relinquish, Pause, SceneFade, Deactivate and the others) check it through Require, make the
 * change through the backend and record ownership and prior values. When the routine ends, is
 * disposed, goes stale in Tick or is retired, Finish undoes the recorded changes in a fixed order:
 * animations, source, controls, fade. BeginWorld marks the activation as handed off to scene
 * loading, and after that most restores are skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native {
    /// <summary>
    /// Holds one session's open activations in active and readers, while gates, worlds, fades and
    /// sourceVersions are static and shared across instances.
    /// </summary>
    internal sealed class TransitionLifetimes {
        /// <summary>
        /// Reads the door animation's gate, so the animation hooks can find that gate's activation.
        /// </summary>
        private static readonly FieldAccess.InstanceField<TransitionPointDoorAnim, TransitionPoint> AnimationGate =
            FieldAccess.Instance<TransitionPointDoorAnim, TransitionPoint>("transitionPoint");

        /// <summary>
        /// Maps a gate to its latest activation. Begin replaces the entry, which makes every older
        /// activation for that gate fail Latest. Weak keys let a destroyed gate drop its entry.
        /// </summary>
        private static readonly ConditionalWeakTable<TransitionPoint, Activation> gates = new ConditionalWeakTable<TransitionPoint, Activation>();
        /// <summary>
        /// For each GameManager, holds the activation that started the current scene load and a
        /// version that each accepted BeginWorld raises. A DoorFade stores the version current when
        /// it was made, so a later load makes that fade stale.
        /// </summary>
        private static readonly ConditionalWeakTable<GameManager, WorldState> worlds = new ConditionalWeakTable<GameManager, WorldState>();
        /// <summary>
        /// This field and Activated are reset to false at the end of FinishControls, but only when
        /// the trip was not handed off.
        /// </summary>
        private static readonly FieldAccess.InstanceField<TransitionPoint, bool> Ignored = FieldAccess.Instance<TransitionPoint, bool>("ignoredInput");
        private static readonly FieldAccess.InstanceField<TransitionPoint, bool> Activated = FieldAccess.Instance<TransitionPoint, bool>("activated");
        /// <summary>
        /// Claim and FinishControls set this field and Expected to the activation's control
        /// version.
        /// </summary>
        private static readonly FieldAccess.InstanceField<InteractableBase, bool> CheckVersion = FieldAccess.Instance<InteractableBase, bool>("checkControlVersion");
        private static readonly FieldAccess.InstanceField<InteractableBase, int> Expected = FieldAccess.Instance<InteractableBase, int>("expectedControlVersion");
        /// <summary>
        /// Claim reads this on the first claim to learn whether the hero held control before the
        /// door took it.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HeroController, bool> Accepting = FieldAccess.Instance<HeroController, bool>("acceptingInput");
        /// <summary>
        /// For each fader FSM, the last fade direction seen and the DoorFade whose fade-out it is
        /// showing, if any.
        /// </summary>
        private static readonly ConditionalWeakTable<Fsm, FadeState> fades = new ConditionalWeakTable<Fsm, FadeState>();
        /// <summary>
        /// Change counters for door sources. Entries are created only by Deactivate, so
        /// SourceChanged ignores sources that were never deactivated under a door.
        /// </summary>
        private static readonly ConditionalWeakTable<InteractableBase, SourceVersion> sourceVersions =
            new ConditionalWeakTable<InteractableBase, SourceVersion>();
        /// <summary>
        /// Backing field of the IsDisabled auto-property; FinishSource writes it directly to
        /// restore the earlier value.
        /// </summary>
        private static readonly FieldAccess.InstanceField<InteractableBase, bool> SourceDisabled =
            FieldAccess.Instance<InteractableBase, bool>("<IsDisabled>k__BackingField");
        private static readonly FieldAccess.InstanceField<InteractableBase, bool> SourceQueueing =
            FieldAccess.Instance<InteractableBase, bool>("isQueueing");
        /// <summary>
        /// Set only while InvokeEnterEvent runs a door's enter callback, so CinematicOrigin can
        /// credit cinematics started from it to that door.
        /// </summary>
        [ThreadStatic] private static Activation eventOrigin;
        private readonly LocalSession s;
        private readonly TransitionControlBackend engine;
        /// <summary>
        /// FSMs that Send delivered an event to under an activation, mapped to that activation.
        /// For, KnownReader, TerminalReader and CinematicOrigin read it.
        /// </summary>
        private readonly ConditionalWeakTable<Fsm, Activation> readers = new ConditionalWeakTable<Fsm, Activation>();
        /// <summary>
        /// Activations this instance has not closed through Close, FinishContact or Retire. Tick
        /// scans it. Stop and Begin's replacement leave entries here, and Tick removes them later
        /// as stale.
        /// </summary>
        private readonly HashSet<Activation> active = new HashSet<Activation>();
        /// <summary>
        /// Activation of the innermost open Scope on this thread. When it is null, every hook falls
        /// back to the game's own call.
        /// </summary>
        [ThreadStatic] private static Activation executing;
        /// <summary>
        /// The DoorFade that SceneFade is sending at this moment, so ObserveFade can claim the
        /// fade-out it causes.
        /// </summary>
        [ThreadStatic] private static DoorFade sendingFade;

        /// <summary>
        /// If the gate has no activation, the scope sets executing to null for its duration, so
        /// hooks inside it run natively.
        /// </summary>
        internal static Scope EnterAnimation(TransitionPointDoorAnim source) {
            return Enter(AnimationGate.Get(source));
        }

        /// <summary>
        /// An untracked gate gets its native routine back unchanged. A stale activation gets
        /// PartyDeath.Empty() in its place, so the native animation is not returned to the caller.
        /// Otherwise the animation becomes a non-root GateRoutine registered in Animations, so
        /// FinishAnimations can dispose it.
        /// </summary>
        internal static IEnumerator WrapAnimation(TransitionPointDoorAnim source, IEnumerator native) {
            TransitionPoint gate = AnimationGate.Get(source);
            Activation a;
            if (!gates.TryGetValue(gate, out a)) {
                return native;
            }
            if (!Current(a)) {
                return PartyDeath.Empty();
            }
            // Throws Interrupted if the initiator, its control version or exit ownership changed
            // before the animation starts.
            Require(a, a.Player.Hero);
            GateRoutine child = new GateRoutine(a, native, false);
            a.Animations.Add(child);
            return child;
        }

        /// <summary>
        /// Iterates a copy, because disposing a child runs Release, which removes that child from
        /// Animations. Each failure is collected, so one failing child does not keep the rest from
        /// being disposed.
        /// </summary>
        private void FinishAnimations(Activation a) {
            RoutineErrors errors = new RoutineErrors();
            foreach (GateRoutine child in a.Animations.ToArray()) {
                try {
                    child.Dispose();
                } catch (Exception e) {
                    errors.Add(e);
                }
            }
            errors.Throw("Door animation cleanup failed.");
        }

        /// <summary>
        /// The door whose enter event is running comes first. Otherwise the result is the door that
        /// last sent an event to the FSM executing now, provided that activation is still current.
        /// </summary>
        internal static Activation CinematicOrigin() {
            if (eventOrigin != null && Current(eventOrigin)) {
                return eventOrigin;
            }
            LocalSession current = LocalSession.Active;
            if (current == null) {
                return null;
            }
            Fsm fsm = FsmExecutionStack.ExecutingFsm;
            Activation door;
            if (current?.Transitions?.Lifetimes.readers != null && fsm != null
                && current.Transitions.Lifetimes.readers.TryGetValue(fsm, out door) && Current(door)) {
                return door;
            }
            return null;
        }

        /// <summary>
        /// True only when the activation belongs to the given session and is still current.
        /// </summary>
        internal static bool CinematicOwnerCurrent(Activation a, LocalSession session) {
            return ReferenceEquals(a.Owner.s, session) && Current(a);
        }

        /// <summary>
        /// Outside a door scope the callback is invoked directly. Inside one, Require runs before
        /// and after, so a callback that replaces the activation or changes control interrupts the
        /// door. The previous eventOrigin is restored, which keeps nested enter events correct.
        /// </summary>
        internal static void InvokeEnterEvent(UnityEngine.Events.UnityEvent callback) {
            Activation a = executing;
            if (a == null) {
                callback.Invoke();
                return;
            }
            Require(a, a.Player.Hero);
            Activation previous = eventOrigin;
            eventOrigin = a;
            try {
                a.Owner.engine.InvokeEnter(callback);
            } finally {
                eventOrigin = previous;
            }
            Require(a, a.Player.Hero);
        }

        /// <summary>
        /// Cleans up a trip that ended during contact, before any coroutine or scene load took
        /// over. If a routine or a handoff exists, cleanup belongs to Release or to the load, so
        /// the error is passed through untouched.
        /// </summary>
        internal Exception FinishContact(Activation a, Exception error) {
            if (a.Handoff || a.Routine != null) {
                return error;
            }
            a.Closed = true;
            active.Remove(a);
            try {
                Finish(a);
            } catch (Exception e) {
                // A cleanup failure is joined with the original error, so neither is lost.
                return error == null ? e : RoutineErrors.Join("Contact exit cleanup failed.", error, e);
            }
            // An interruption counts as a normal end here: it is reported to the flow log and
            // swallowed by returning null. Any other error is passed back to the caller.
            if (error is Interrupted) {
                s.ReportFlow("exit", "contact interrupted at " + a.Gate.targetScene + "/" + a.Gate.entryPoint
                    + " reason=" + error.Message, a.Player.Index + 1);
                return null;
            }
            return error;
        }

        /// <summary>
        /// With no backend given, a new TransitionControlBackend is created.
        /// </summary>
        internal TransitionLifetimes(LocalSession s, TransitionControlBackend engine = null) {
            this.s = s;
            this.engine = engine ?? new TransitionControlBackend();
        }

        /// <summary>
        /// The player's prepared identity must still be current and the owning session must still
        /// be the active one.
        /// </summary>
        private static bool IdentityCurrent(Activation a) {
            return a.Identity.Current && ReferenceEquals(LocalSession.Active, a.Owner.s);
        }

        /// <summary>
        /// False once a later Begin has replaced this activation for the same gate.
        /// </summary>
        private static bool Latest(Activation a) {
            Activation current;
            return gates.TryGetValue(a.Gate, out current) && ReferenceEquals(a, current);
        }

        /// <summary>
        /// Live means the identity is current, the activation is the gate's latest and it has not
        /// been closed.
        /// </summary>
        private static bool Current(Activation a) {
            return IdentityCurrent(a) && Latest(a) && !a.Closed;
        }

        /// <summary>
        /// True for an activation that handed off and is still the recorded load for its manager.
        /// This can stay true after Closed is set.
        /// </summary>
        private static bool WorldCurrent(Activation a) {
            WorldState world;
            return a.Handoff && worlds.TryGetValue(a.Owner.s.Manager, out world) && ReferenceEquals(world.Current, a);
        }

        /// <summary>
        /// Returns null while targets are being selected, or when the player is not current, not
        /// requested or not ready.
        /// </summary>
        internal Activation Begin(TransitionPoint gate, PlayerSlot player, bool watch = false) {
            if (s.Context.IsTargetSelection || !s.IsCurrent(player) || !player.Requested || !player.Ready) {
                return null;
            }
            // A second Begin by the same player on this instance, while the trip is still live,
            // returns the existing activation instead of starting another.
            Activation current;
            if (gates.TryGetValue(gate, out current) && ReferenceEquals(current.Owner, this)
                && Current(current) && ReferenceEquals(current.Player, player)) {
                return current;
            }
            // The activation is built while the session context is entered for the player, so its
            // constructor runs in that player's context.
            using (s.Context.Enter(player)) {
                Activation activation = new Activation(this, gate, player, watch);
                // Remove comes before Add because ConditionalWeakTable.Add throws when the key is
                // already present. The replaced activation stays in active until Tick finds it no
                // longer Latest.
                gates.Remove(gate);
                gates.Add(gate, activation);
                active.Add(activation);
                return activation;
            }
        }

        internal static bool Known(TransitionPoint gate) {
            Activation a;
            return gates.TryGetValue(gate, out a);
        }

        /// <summary>
        /// Unlike Current, this ignores Closed. A finished trip can still release the hero as long
        /// as no other control change happened after the door's last claim.
        /// </summary>
        internal static bool MayRelease(HeroController hero, TransitionPoint gate) {
            Activation a;
            return gates.TryGetValue(gate, out a) && IdentityCurrent(a) && Latest(a)
                && ReferenceEquals(hero, a.Player.Hero) && HeroController.ControlVersion == a.ControlVersion;
        }

        internal bool KnownReader(object target) {
            Fsm fsm = target as Fsm;
            Activation activation;
            return fsm != null && readers.TryGetValue(fsm, out activation);
        }

        /// <summary>
        /// True only for an FSM reached by this instance's door whose activation has handed off and
        /// is still the load recorded for its manager.
        /// </summary>
        internal bool TerminalReader(object target) {
            Fsm fsm = target as Fsm;
            Activation activation;
            return fsm != null && readers.TryGetValue(fsm, out activation) && ReferenceEquals(activation.Owner, this)
                && IdentityCurrent(activation) && Latest(activation) && WorldCurrent(activation);
        }

        /// <summary>
        /// Resolves a gate or a reader FSM to the player who started the trip. A closed activation
        /// still resolves while it is the current world handoff, so callbacks from the scene load
        /// keep their initiator.
        /// </summary>
        internal PlayerSlot For(object target) {
            Activation a = null;
            TransitionPoint gate = target as TransitionPoint;
            if (gate != null) {
                gates.TryGetValue(gate, out a);
            } else {
                Fsm fsm = target as Fsm;
                if (fsm != null) {
                    readers.TryGetValue(fsm, out a);
                }
            }
            if (a == null || !ReferenceEquals(a.Owner, this) || !IdentityCurrent(a) || !Latest(a)
                || (a.Closed && !WorldCurrent(a))) {
                return null;
            }
            return a.Player;
        }

        /// <summary>
        /// A disabling scope closes and finishes the activation when it is disposed. An untracked
        /// gate gets a scope with no actor.
        /// </summary>
        internal static Scope Enter(TransitionPoint gate, bool disabling = false) {
            Activation a;
            gates.TryGetValue(gate, out a);
            return new Scope(a, disabling);
        }

        /// <summary>
        /// An untracked gate uses the global hero. For a tracked gate, null tells the caller to
        /// skip hero cleanup whenever the trip is stale, handed off or loading, the initiator is
        /// down, dead or transitioning, or control changed after the door's claim.
        /// </summary>
        internal static HeroController CleanupHero(TransitionPoint gate) {
            Activation a;
            if (!gates.TryGetValue(gate, out a)) {
                return HeroController.instance;
            }
            if (!Current(a) || a.Handoff || a.Owner.s.Manager.IsInSceneTransition || a.Player.Down
                || a.Player.Hero.cState.dead || a.Player.Hero.cState.hazardDeath || a.Player.Hero.cState.transitioning
                || HeroController.ControlVersion != a.ControlVersion) {
                return null;
            }
            return a.Player.Hero;
        }

        internal static void IgnoredInput(HeroController hero) {
            Activation a = executing;
            if (a == null) {
                hero.IgnoreInput();
                return;
            }
            Require(a, hero);
            a.Owner.engine.Ignore(hero);
            Require(a, hero);
        }

        /// <summary>
        /// Each failure throws Interrupted. GateRoutine.MoveNext catches it, reports it and ends
        /// the routine quietly. The exit-ownership check is skipped after handoff, so once loading
        /// has begun other sequences can no longer cancel the trip.
        /// </summary>
        private static void Require(Activation a, HeroController hero) {
            if (!Current(a) || !ReferenceEquals(hero, a.Player.Hero)) {
                throw new Interrupted("initiator changed");
            }
            if (HeroController.ControlVersion != a.ControlVersion) {
                throw new Interrupted("initiator control changed");
            }
            if (!a.Handoff && a.Owner.s.Sequences?.OthersBlockExit(a.Player, a) == true) {
                throw new Interrupted("another sequence owns travel");
            }
        }

        /// <summary>
        /// Runs an operation that changes hero control and expects it to raise ControlVersion by
        /// exactly one. For example, with version 7 and the hero accepting input, the operation
        /// brings it to 8: ControlOwned becomes true, ControlVersion becomes 8 and the gate expects
        /// 8.
        /// </summary>
        private static void Claim(Activation a, Action operation) {
            Require(a, a.Player.Hero);
            int expected = a.ControlVersion + 1;
            // The first claim reads from the hero whether control was held before. Later claims
            // keep that first answer through ControlOwned.
            bool was = a.ControlOwned || !a.ControlTracked && !a.Player.Hero.controlReqlinquished && Accepting.Get(a.Player.Hero);
            try {
                operation();
            } finally {
                if (IdentityCurrent(a) && Latest(a) && HeroController.ControlVersion == expected) {
                    a.ControlTracked = true;
                    a.ControlOwned = was;
                    a.ControlVersion = expected;
                    // The gate's expected version is written only while the trip is still open.
                    if (Current(a)) {
                        CheckVersion.Set(a.Gate, true);
                        Expected.Set(a.Gate, expected);
                    }
                }
            }
            Require(a, a.Player.Hero);
        }

        /// <summary>
        /// Outside a door scope a new backend disables the source. Inside one, only the door's own
        /// gate may be disabled, and the change goes through Claim so the control bump is tracked.
        /// </summary>
        internal static void Disable(InteractableBase source) {
            Activation a = executing;
            if (a == null) {
                new TransitionControlBackend().Disable(source);
                return;
            }
            if (!ReferenceEquals(source, a.Gate)) {
                throw new Interrupted("callback target changed");
            }
            Claim(a, () => a.Owner.engine.Disable(source));
        }

        internal static void Relinquish(HeroController hero) {
            Activation a = executing;
            if (a == null) {
                hero.RelinquishControl();
                return;
            }
            Require(a, hero);
            Claim(a, () => a.Owner.engine.Relinquish(hero));
        }

        /// <summary>
        /// Records animation ownership. Ownership is taken if animation control was active before
        /// this call, or kept if the door already owned it and no one changed the version since.
        /// The version is assumed to rise by one, so with 3 before, AnimationVersion becomes 4.
        /// </summary>
        internal static void StopAnimation(HeroController hero) {
            Activation a = executing;
            if (a == null) {
                hero.StopAnimationControl();
                return;
            }
            Require(a, hero);
            int before = hero.AnimationControlVersion;
            bool was = a.Owner.engine.Animated(hero);
            a.Owner.engine.Stop(hero);
            a.AnimationOwned = was || a.AnimationOwned && a.AnimationVersion == before;
            a.AnimationVersion = before + 1;
            Require(a, hero);
        }

        /// <summary>
        /// Restarts animation control only if the door took it and the version still matches;
        /// otherwise the call is dropped.
        /// </summary>
        internal static void StartAnimation(HeroController hero) {
            Activation a = executing;
            if (a == null) {
                hero.StartAnimationControl();
                return;
            }
            Require(a, hero);
            if (a.AnimationOwned && hero.AnimationControlVersion == a.AnimationVersion) {
                a.Owner.engine.Start(hero, a.AnimationVersion);
            }
        }

        /// <summary>
        /// Only the first call saves the prior walking-sound value, so the restore gets back the
        /// value from before the door, not an intermediate one.
        /// </summary>
        internal static void Walking(HeroController hero, bool value) {
            Activation a = executing;
            if (a == null) {
                hero.ForceWalkingSound = value;
                return;
            }
            Require(a, hero);
            if (!a.WalkingOwned) {
                a.OldWalking = a.Owner.engine.Walking(hero);
                a.WalkingOwned = true;
            }
            a.Owner.engine.Walk(hero, value);
        }

        /// <summary>
        /// The flag must belong to the initiator's data. The first write saves the old value for
        /// FinishControls.
        /// </summary>
        internal static void Pause(PlayerData data, bool value) {
            Activation a = executing;
            if (a == null) {
                data.disablePause = value;
                return;
            }
            Require(a, a.Player.Hero);
            if (!ReferenceEquals(data, a.Player.Data)) {
                throw new Interrupted("callback target changed");
            }
            if (!a.PauseOwned) {
                a.OldPause = data.disablePause;
                a.PauseOwned = true;
            }
            data.disablePause = value;
        }

        /// <summary>
        /// Same first-write capture as Pause, for invincibility.
        /// </summary>
        internal static void Invincible(PlayerData data, bool value) {
            Activation a = executing;
            if (a == null) {
                data.isInvincible = value;
                return;
            }
            Require(a, a.Player.Hero);
            if (!ReferenceEquals(data, a.Player.Data)) {
                throw new Interrupted("callback target changed");
            }
            if (!a.InvincibleOwned) {
                a.OldInvincible = data.isInvincible;
                a.InvincibleOwned = true;
            }
            data.isInvincible = value;
        }

        /// <summary>
        /// Skipped when the trip already ran this step, is stale, or has handed off and is still
        /// open; then only the blocker may be released. The rest runs at most once per activation.
        /// </summary>
        private void FinishControls(Activation a) {
            if (a.FlagsFinished || !IdentityCurrent(a) || !Latest(a) || (a.Handoff && !a.Closed)) {
                ReleaseBlocker(a);
                return;
            }
            a.FlagsFinished = true;
            HeroController hero = a.Player.Hero;
            // Hero-side restores happen only if the door claimed control and no one changed
            // control since.
            bool validControl = a.ControlTracked && HeroController.ControlVersion == a.ControlVersion;
            RoutineErrors errors = new RoutineErrors();
            if (validControl && !engine.Locked(hero)) {
                // Flags are restored only if they are still set. If other code already cleared
                // them, they are left alone.
                if (a.PauseOwned && a.Player.Data.disablePause) {
                    a.Player.Data.disablePause = a.OldPause;
                }
                if (a.InvincibleOwned && a.Player.Data.isInvincible) {
                    a.Player.Data.isInvincible = a.OldInvincible;
                }
                // Animation, walking and control are restored only for a hero that can act and
                // whose trip did not hand off.
                if (!a.Handoff && !a.Player.Down && !hero.cState.dead && !hero.cState.hazardDeath && !hero.cState.transitioning) {
                    if (a.AnimationOwned && hero.AnimationControlVersion == a.AnimationVersion) {
                        try {
                            engine.Start(hero, a.AnimationVersion);
                        } catch (Exception e) {
                            errors.Add(e);
                        }
                    }
                    // Walking is restored only if animation control was not taken over by
                    // something else in the meantime.
                    if (a.WalkingOwned && (!a.AnimationOwned || hero.AnimationControlVersion == a.AnimationVersion)) {
                        try {
                            engine.Walk(hero, a.OldWalking);
                        } catch (Exception e) {
                            errors.Add(e);
                        }
                    }
                    // Before re-enabling the gate, the gate is marked to expect the door's control
                    // version.
                    if (a.ControlOwned && IdentityCurrent(a) && Latest(a)
                        && HeroController.ControlVersion == a.ControlVersion && !engine.Locked(hero)) {
                        try {
                            CheckVersion.Set(a.Gate, true);
                            Expected.Set(a.Gate, a.ControlVersion);
                            engine.Enable(a.Gate);
                            // The conditions are checked again after Enable, and control is
                            // regained only if no blocker is set and the scene is not departing.
                            if (hero.controlReqlinquished && IdentityCurrent(a) && Latest(a)
                                && HeroController.ControlVersion == a.ControlVersion
                                && !a.Handoff && !a.Player.Down && !hero.cState.dead && !hero.cState.hazardDeath
                                && !hero.cState.transitioning && !engine.Departing(s.Manager) && !engine.Locked(hero)
                                && engine.Blocker() == null) {
                                engine.Regain(hero);
                            }
                        } catch (Exception e) {
                            errors.Add(e);
                        }
                    }
                }
            }
            // The blocker is cleared only if it is this gate. Activated and Ignored are reset only
            // when no handoff happened, since a loading scene still relies on them.
            if (IdentityCurrent(a) && Latest(a)) {
                if (ReferenceEquals(engine.Blocker(), a.Gate)) {
                    try {
                        engine.SetBlocker(null);
                    } catch (Exception e) {
                        errors.Add(e);
                    }
                }
                if (!a.Handoff) {
                    Activated.Set(a.Gate, false);
                    Ignored.Set(a.Gate, false);
                }
            }
            errors.Throw("Door control cleanup failed.");
        }

        /// <summary>
        /// Runs the four restores in order, each isolated, so one failure does not skip the others.
        /// All failures are raised together at the end.
        /// </summary>
        private void Finish(Activation a) {
            RoutineErrors errors = new RoutineErrors();
            try {
                FinishAnimations(a);
            } catch (Exception e) {
                errors.Add(e);
            }
            try {
                FinishSource(a);
            } catch (Exception e) {
                errors.Add(e);
            }
            try {
                FinishControls(a);
            } catch (Exception e) {
                errors.Add(e);
            }
            try {
                FinishFade(a);
            } catch (Exception e) {
                errors.Add(e);
            }
            errors.Throw("Door activation cleanup failed.");
        }

        /// <summary>
        /// Clears the blocker only when this session is still active, the activation is the gate's
        /// latest, the trip is closed or the identity is lost, and the blocker is this gate.
        /// </summary>
        private void ReleaseBlocker(Activation a) {
            if (ReferenceEquals(LocalSession.Active, s) && Latest(a) && (a.Closed || !a.Identity.Current)
                && ReferenceEquals(engine.Blocker(), a.Gate)) {
                engine.SetBlocker(null);
            }
        }

        /// <summary>
        /// Returns false to refuse a scene load started from a door scope for this manager when the
        /// activation is stale, control changed or another sequence owns the exit. Otherwise the
        /// version rises (for example 4 to 5) and the executing live activation, or null, becomes
        /// the load's owner and is marked as handed off.
        /// </summary>
        internal static bool BeginWorld(GameManager manager) {
            WorldState world = worlds.GetValue(manager, delegate { return new WorldState(); });
            Activation current = executing;
            if (current != null && ReferenceEquals(current.Owner.s.Manager, manager)
                && (!Current(current) || HeroController.ControlVersion != current.ControlVersion
                    || current.Owner.s.Sequences?.OthersBlockExit(current.Player, current) == true)) {
                return false;
            }
            world.Version++;
            world.Current = current != null && Current(current) && ReferenceEquals(current.Owner.s.Manager, manager)
                ? current : null;
            if (world.Current != null) {
                world.Current.Handoff = true;
            }
            return true;
        }

        /// <summary>
        /// Undoes a handoff for a watched door whose load never began departing. The world owner is
        /// cleared, and a fade made just before the version bump is moved forward, so FinishFade
        /// still counts it: a fade made at 4, after BeginWorld moved the version to 5, becomes 5.
        /// </summary>
        internal static void RejectUnstartedWorld(GameManager manager) {
            Activation a = executing;
            if (a == null || !a.Watch || !ReferenceEquals(a.Owner.s.Manager, manager)
                || !WorldCurrent(a) || a.Owner.engine.Departing(manager)) {
                return;
            }
            WorldState world = worlds.GetValue(manager, delegate { return new WorldState(); });
            a.Handoff = false;
            world.Current = null;
            DoorFade fade = a.Fade;
            if (fade != null && fade.WorldVersion == world.Version - 1L) {
                fade.WorldVersion = world.Version;
            }
        }

        /// <summary>
        /// Outside a door scope the callback is returned unchanged. Inside one, the wrapper runs
        /// the callback at most once, only while the trip is live (or is the world handoff once
        /// handed off), and inside a scope for that activation.
        /// </summary>
        internal static Action Completion(Action callback) {
            Activation a = executing;
            if (a == null) {
                return callback;
            }
            bool invoked = false;
            return delegate {
                if (invoked || !(a.Handoff ? WorldCurrent(a) : Current(a))) {
                    return;
                }
                invoked = true;
                using (new Scope(a)) {
                    callback();
                }
            };
        }

        /// <summary>
        /// For a watched door the wrapped callback is also stored, so GuardSceneReadiness can force
        /// completion after a stall.
        /// </summary>
        internal static void Subscribe(EventBase source, Action callback) {
            Action completed = Completion(callback);
            source.ReceivedEvent += completed;
            Activation a = executing;
            if (a != null && a.Watch) {
                a.CompleteScene = completed;
            }
        }

        /// <summary>
        /// Wraps a readiness check with a stall timer for watched doors that have a stored
        /// completion. Time counts once per frame and only for finite positive deltas. It resets
        /// when cutscene state flips, or when door playback moves on by more than 0.001 or a new
        /// run begins. At 60 fps, about 1500 idle frames outside a cutscene reach the 25 s limit.
        /// </summary>
        internal static Func<bool> GuardSceneReadiness(Func<bool> ready) {
            Activation a = executing;
            Action complete;
            if (a == null || !a.Watch || (complete = a.CompleteScene) == null) {
                return ready;
            }
            float elapsed = 0;
            bool retried = false;
            bool wasCutscene = false;
            int lastFrame = int.MinValue;
            NativeCinematics.Run playbackRun = null;
            float playback = -1;
            return delegate {
                if (ready()) {
                    return true;
                }
                if (retried || !WorldCurrent(a) || !ReferenceEquals(LocalSession.Active, a.Owner.s)) {
                    return false;
                }
                TransitionControlBackend backend = a.Owner.engine;
                int frame = backend.ReadinessFrame();
                if (frame == lastFrame) {
                    return false;
                }
                lastFrame = frame;
                float delta = backend.ReadinessDelta();
                if (!PartyMath.Finite(delta) || delta <= 0) {
                    return false;
                }
                bool cutscene = backend.ReadinessCutscene(a.Owner.s.Manager);
                if (cutscene != wasCutscene) {
                    elapsed = 0;
                    wasCutscene = cutscene;
                }
                NativeCinematics.Run run;
                float position;
                if (CinematicRestoration.TryDoorPlayback(a, out run, out position)) {
                    if (!ReferenceEquals(run, playbackRun) || position > playback + 0.001f) {
                        playbackRun = run;
                        playback = position;
                        elapsed = 0;
                        return false;
                    }
                }
                elapsed += delta;
                if (elapsed < (cutscene ? 60f : 25f)) {
                    return false;
                }
                // Forces completion only once. After this, the check just returns the wrapped
                // result.
                retried = true;
                a.Owner.s.ReportFlow("exit", "door completion timed out "
                    + "destination=" + a.Gate.targetScene + "/" + a.Gate.entryPoint
                    + " idleSeconds=" + elapsed
                    + " cutscene=" + cutscene, a.Player.Index + 1);
                complete();
                return ready();
            };
        }

        /// <summary>
        /// Outside a door scope the reset always runs. Inside one, it runs only for the initiator's
        /// hero while the trip is live or is the world handoff and control has not changed.
        /// </summary>
        internal static void ResetExited(HeroController hero) {
            Activation a = executing;
            if (a == null || (IdentityCurrent(a) && Latest(a) && (Current(a) || WorldCurrent(a))
                && ReferenceEquals(hero, a.Player.Hero) && HeroController.ControlVersion == a.ControlVersion)) {
                hero.ResetSceneExitedStates();
            }
        }

        /// <summary>
        /// While the trip is live, every FSM that will receive the event is recorded as this
        /// activation's reader before sending, replacing earlier entries. This lets later events
        /// from those FSMs be traced back to the door.
        /// </summary>
        internal static void Send(GameObject target, string name, bool children) {
            Activation a = executing;
            if (a != null && Current(a)) {
                foreach (Fsm reader in a.Owner.engine.Readers(target, children)) {
                    a.Owner.readers.Remove(reader);
                    a.Owner.readers.Add(reader, a);
                }
            }
            if (a != null) {
                a.Owner.engine.Send(target, name, children);
            } else {
                FSMUtility.SendEventToGameObject(target, name, children);
            }
        }

        /// <summary>
        /// A gate with no activation keeps its native routine. A stale activation or one owned by
        /// another instance gets PartyDeath.Empty() instead. Otherwise the routine becomes the root
        /// GateRoutine, whose release finishes the whole trip.
        /// </summary>
        internal IEnumerator Wrap(TransitionPoint gate, IEnumerator native) {
            Activation a;
            if (!gates.TryGetValue(gate, out a)) {
                return native;
            }
            if (!ReferenceEquals(a.Owner, this) || !Current(a)) {
                return PartyDeath.Empty();
            }
            GateRoutine child = new GateRoutine(a, native);
            a.Routine = child;
            return child;
        }

        /// <summary>
        /// Closes every activation of the player on this instance. If disposal happens mid-step,
        /// Release is deferred, and Finish is left to it rather than run twice.
        /// </summary>
        internal void Retire(PlayerSlot player) {
            RoutineErrors errors = new RoutineErrors();
            foreach (Activation a in active.Where(x => ReferenceEquals(x.Player, player)).ToArray()) {
                a.Closed = true;
                active.Remove(a);
                try {
                    using (new Scope(a)) {
                        a.Routine?.Dispose();
                        if (a.Routine == null || a.Routine.Released) {
                            Finish(a);
                        }
                    }
                } catch (Exception e) {
                    errors.Add(e);
                }
            }
            errors.Throw("Door activation retirement failed.");
        }

        /// <summary>
        /// Retires each slot in turn, so one failing player does not stop the others.
        /// </summary>
        internal void Clear() {
            RoutineErrors errors = new RoutineErrors();
            foreach (PlayerSlot player in s.Slots) {
                try {
                    Retire(player);
                } catch (Exception e) {
                    errors.Add(e);
                }
            }
            errors.Throw("Door activations cleanup failed.");
        }

        /// <summary>
        /// Does nothing for null, for a trip that already handed off, or for one replaced by a
        /// later Begin.
        /// </summary>
        internal void AbortUnstarted(Activation a) {
            if (a == null || a.Handoff || !Latest(a)) {
                return;
            }
            Close(a);
        }

        /// <summary>
        /// When the routine is still stepping, Released stays false and the routine's own Release
        /// performs Finish.
        /// </summary>
        private void Close(Activation a) {
            a.Closed = true;
            active.Remove(a);
            using (new Scope(a)) {
                a.Routine?.Dispose();
                if (a.Routine == null || a.Routine.Released) {
                    Finish(a);
                }
            }
        }

        /// <summary>
        /// Closes activations that are stale, or whose initiator is down, in a hazard death or
        /// blocked by another sequence. A watched door that has not handed off collects delta time
        /// while the scene is not departing, and after 15 s it is closed and reported as a failed
        /// exit: ticks of 0.5 s reach that after 30 calls.
        /// </summary>
        internal void Tick(float delta = 0f) {
            if (active.Count == 0) {
                return;
            }
            RoutineErrors errors = new RoutineErrors();
            foreach (Activation a in active.ToArray()) {
                bool stale = a.Closed || !IdentityCurrent(a) || !Latest(a) || a.Player.Down
                    || a.Player.Hero.cState.hazardDeath
                    || (!a.Handoff && s.Sequences?.OthersBlockExit(a.Player, a) == true);
                bool expired = false;
                if (!stale && a.Watch && !a.Handoff && delta > 0 && PartyMath.Finite(delta) && !engine.Departing(s.Manager)) {
                    a.WaitingToStart += delta;
                    expired = a.WaitingToStart >= 15f;
                }
                if (stale || expired) {
                    try {
                        Close(a);
                    } catch (Exception e) {
                        errors.Add(e);
                    }
                    if (expired) {
                        s.Transitions.ExitFailed("door never handed off to the scene loader "
                            + "destination=" + a.Gate.targetScene + "/" + a.Gate.entryPoint);
                    }
                }
            }
            errors.Throw("Door activation tick cleanup failed.");
        }

        /// <summary>
        /// Closes and finishes the gate's latest activation without removing it from active; Tick
        /// drops it later because it is closed.
        /// </summary>
        internal static void Stop(TransitionPoint gate) {
            Activation a;
            if (!gates.TryGetValue(gate, out a) || !Latest(a)) {
                return;
            }
            using (new Scope(a)) {
                a.Closed = true;
                a.Routine?.Dispose();
                if (a.Routine == null || a.Routine.Released) {
                    a.Owner.Finish(a);
                }
            }
        }

        /// <summary>
        /// One door trip. The Owned flags mark changes the door itself made, and the Old values
        /// hold what each flag was before, for the restore.
        /// </summary>
        internal sealed class Activation {
            internal readonly TransitionLifetimes Owner;
            internal readonly TransitionPoint Gate;
            internal readonly PlayerSlot Player;
            internal readonly SharedWeakness.Run WeakEvent;
            internal readonly ActorPreparation Identity;
            internal bool Closed, Handoff, ControlTracked, ControlOwned, AnimationOwned, WalkingOwned,
                OldWalking, PauseOwned, InvincibleOwned, OldPause, OldInvincible, FlagsFinished;
            internal readonly bool Watch;
            internal float WaitingToStart;
            internal Action CompleteScene;
            /// <summary>
            /// Control starts at the global version when the trip is created, and Claim raises it
            /// for each control change the door makes.
            /// </summary>
            internal int ControlVersion, AnimationVersion;
            internal GateRoutine Routine;
            internal DoorFade Fade;
            internal SourceRestore Source;
            /// <summary>
            /// Set when a fade-out was requested while the screen was not known to be visible.
            /// PrepareScene turns it into a fade-out for the scene load.
            /// </summary>
            internal bool DeferredFade;
            internal readonly HashSet<GateRoutine> Animations = new HashSet<GateRoutine>();
            internal Activation(TransitionLifetimes owner, TransitionPoint gate, PlayerSlot player, bool watch) {
                Owner = owner;
                Gate = gate;
                Player = player;
                Watch = watch;
                // Without a Transitions object the handoff run falls back to
                // SharedWeakness.Authored.
                WeakEvent = owner.s.Transitions?.WeakHandoff(gate, player) ?? SharedWeakness.Authored(owner.s, player);
                Identity = new ActorPreparation(owner.s, player);
                ControlVersion = HeroController.ControlVersion;
            }
        }

        /// <summary>
        /// The activation that owns the current load for one GameManager, plus that manager's load
        /// counter.
        /// </summary>
        private sealed class WorldState {
            internal Activation Current;
            internal long Version;
        }

        private enum FadeDirection {
            Unknown,
            Visible,
            Hidden
        }

        /// <summary>
        /// Marks an expected end of a trip, as opposed to a fault. MoveNext and FinishContact treat
        /// it as a normal end instead of raising it.
        /// </summary>
        private sealed class Interrupted : Exception {
            internal Interrupted(string reason) : base(reason) {
            }
        }

        /// <summary>
        /// Scopes nest like a stack: each saves the previous executing activation and puts it back
        /// on dispose.
        /// </summary>
        internal sealed class Scope : IDisposable {
            private readonly Activation actor;
            private readonly Activation previous;
            private readonly NativeContext.Lease lease;
            private readonly bool disabling;
            private bool disposed;

            internal Scope(Activation actor, bool disabling = false) {
                this.actor = actor;
                this.disabling = disabling;
                previous = executing;
                executing = actor;
                try {
                    // The player context lease is entered only for an actor whose identity is
                    // still current. If entering throws, executing is restored before the
                    // exception leaves.
                    lease = actor != null && IdentityCurrent(actor) ? actor.Owner.s.Context.Enter(actor.Player) : default(NativeContext.Lease);
                } catch {
                    executing = previous;
                    throw;
                }
            }

            public void Dispose() {
                if (disposed) {
                    return;
                }
                disposed = true;
                try {
                    // A disabling scope closes the latest activation and finishes it, unless a
                    // stepping routine will finish it in its own Release.
                    if (disabling && actor != null && Latest(actor)) {
                        actor.Closed = true;
                        actor.Routine?.Dispose();
                        if (actor.Routine == null || actor.Routine.Released) {
                            actor.Owner.Finish(actor);
                        }
                    }
                } finally {
                    try {
                        lease.Dispose();
                    } finally {
                        executing = previous;
                    }
                }
            }
        }

        /// <summary>
        /// Steps a door coroutine inside its activation's scope and stops as soon as the trip stops
        /// being live. A nested IEnumerator it yields is wrapped as a non-root child, so that
        /// nested routine also runs under these checks. Disposal during a step is deferred through
        /// pending until the step returns.
        /// </summary>
        internal sealed class GateRoutine : ITransportRoutine, IEnumerator, IDisposable {
            private readonly Activation actor;
            private readonly IEnumerator native;
            private readonly ActorPreparation identity;
            private bool disposed, stepping, pending;
            private object current;
            private GateRoutine child;
            private readonly bool root;
            internal bool Released { get; private set; }

            internal GateRoutine(Activation actor, IEnumerator native, bool root = true) {
                this.actor = actor;
                this.native = native;
                this.root = root;
                identity = new ActorPreparation(actor.Owner.s, actor.Player);
            }

            public object Current { get { return current; } }

            public bool MoveNext() {
                if (disposed) {
                    return false;
                }
                // Checked before entering the scope, so a stale trip or a downed or hazard-dead
                // initiator ends the routine without running another native step.
                if (!TransitionLifetimes.Current(actor) || !identity.Current || actor.Player.Down || actor.Player.Hero.cState.hazardDeath) {
                    Dispose();
                    return false;
                }
                using (new Scope(actor)) {
                    stepping = true;
                    Exception stepFailure = null;
                    try {
                        if (actor.ControlTracked) {
                            Require(actor, actor.Player.Hero);
                        }
                        // Someone else took over animation control after the door stopped it.
                        if (actor.AnimationOwned && actor.Player.Hero.AnimationControlVersion != actor.AnimationVersion) {
                            throw new Interrupted("callback target changed");
                        }
                        // A new step means the previous nested routine has completed, so its
                        // wrapper is disposed first.
                        child?.Dispose();
                        child = null;
                        if (!native.MoveNext()) {
                            Dispose();
                            return false;
                        }
                        // Native code may have disposed this routine during its own step.
                        if (disposed) {
                            return false;
                        }
                        current = native.Current;
                        IEnumerator nested = current as IEnumerator;
                        // Routine types from the other transport, ownership and world wrappers are
                        // left as yielded instead of being wrapped again.
                        if (nested != null && !(nested is ITransportRoutine) && !(nested is OwnedRoutine)
                            && !(nested is WorldRoutine)) {
                            current = child = new GateRoutine(actor, nested, false);
                        }
                        return true;
                    } catch (Interrupted e) {
                        actor.Owner.s.ReportFlow("exit", "door routine interrupted "
                            + "destination=" + actor.Gate.targetScene + "/" + actor.Gate.entryPoint
                            + " reason=" + e.Message, actor.Player.Index + 1);
                        actor.Closed = true;
                        Dispose();
                        return false;
                    } catch (Exception e) {
                        stepFailure = e;
                        actor.Closed = true;
                        Dispose();
                        throw;
                    } finally {
                        stepping = false;
                        // Runs a release that was deferred during the step. If the step also
                        // failed, both errors are joined into one.
                        if (pending) {
                            try {
                                Release();
                            } catch (Exception e) {
                                if (stepFailure != null) {
                                    throw RoutineErrors.Join("Door step and cleanup failed.", stepFailure, e);
                                }
                                throw;
                            }
                        }
                    }
                }
            }

            public void Reset() {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Can be called from inside a step, through native code or a hook. Release then waits
            /// for MoveNext's finally block, so cleanup does not run under a step that is still in
            /// progress.
            /// </summary>
            public void Dispose() {
                if (disposed) {
                    return;
                }
                disposed = true;
                pending = true;
                current = null;
                if (!stepping) {
                    Release();
                }
            }

            /// <summary>
            /// A root release disposes every animation and finishes the trip; a child only removes
            /// itself. If the identities are no longer current, a root only closes the trip and
            /// releases its blocker and fade, and leaves hero state alone.
            /// </summary>
            private void Release() {
                if (!pending) {
                    return;
                }
                pending = false;
                Released = true;
                RoutineErrors errors = new RoutineErrors();
                if (root) {
                    try {
                        actor.Owner.FinishAnimations(actor);
                    } catch (Exception e) {
                        errors.Add(e);
                    }
                } else {
                    actor.Animations.Remove(this);
                }
                try {
                    child?.Dispose();
                } catch (Exception e) {
                    errors.Add(e);
                }
                child = null;
                if (identity.Current && IdentityCurrent(actor)) {
                    using (new Scope(actor)) {
                        try {
                            (native as IDisposable)?.Dispose();
                        } catch (Exception e) {
                            errors.Add(e);
                        }
                        if (root) {
                            try {
                                // A handed-off trip stays open here, so FinishControls keeps its
                                // hero state for the load.
                                if (!actor.Handoff) {
                                    actor.Closed = true;
                                }
                                actor.Owner.Finish(actor);
                            } catch (Exception e) {
                                errors.Add(e);
                            }
                        }
                    }
                } else if (root) {
                    try {
                        actor.Closed = true;
                        actor.Owner.ReleaseBlocker(actor);
                        actor.Owner.FinishFade(actor);
                    } catch (Exception e) {
                        errors.Add(e);
                    }
                }
                errors.Throw("Door coroutine cleanup failed.");
            }
        }

        private sealed class FadeState {
            internal FadeDirection Direction;
            internal DoorFade Owner;
        }

        /// <summary>
        /// One fade the door sent. WasVisible records whether the screen was showing before.
        /// Claimed and Seen are set when ObserveFade ties the FSM's fade-out to this fade.
        /// WorldVersion makes the fade stale once another load starts.
        /// </summary>
        internal sealed class DoorFade {
            internal readonly PlayMakerFSM Target;
            internal readonly Fsm Fsm;
            internal long WorldVersion;
            internal readonly bool WasVisible;
            internal bool Claimed, Seen;
            internal DoorFade(Activation a, PlayMakerFSM target, Fsm fsm, bool visible) {
                Target = target;
                Fsm = fsm;
                WasVisible = visible;
                WorldVersion = worlds.GetValue(a.Owner.s.Manager, delegate { return new WorldState(); }).Version;
            }
        }

        internal static bool WaitingFadeSignal(string name) {
            return name == "SCENE FADE OUT" || name == "SCENE FADE OUT INSTANT";
        }

        /// <summary>
        /// The room stays visible only while the session is bound, transitions are idle, the game
        /// is playing and not loading, and no cinematic, transport, death sequence or lift is in
        /// the way.
        /// </summary>
        internal static bool KeepRoomVisible(LocalSession s) {
            if (s == null || !s.Bound) {
                return false;
            }
            PartyTransitions transitions = s.Transitions;
            if (transitions == null || transitions.Starting || s.Manager.GameState != GlobalEnums.GameState.PLAYING
                || s.Manager.IsInSceneTransition || s.Manager.IsLoadingSceneTransition || GameManager.IsWaitingForSceneReady) {
                return false;
            }
            if (s.Sequences?.CinematicActive == true || s.Transports?.Busy == true || s.Death?.Active == true) {
                return false;
            }
            return !UnderworksLift.BlocksTravel(s);
        }

        internal static bool DelayWaitingFade(LocalSession s) {
            return s != null && s.Transitions?.Pending == true && KeepRoomVisible(s);
        }

        /// <summary>
        /// Swallows a fade-out only when it targets the game manager's screen fader or the camera
        /// fade FSM while an exit is pending; other targets are let through.
        /// </summary>
        internal static bool SuppressWaitingFade(LocalSession s, Fsm target, string name) {
            if (!WaitingFadeSignal(name) || !DelayWaitingFade(s)) {
                return false;
            }
            GameManager manager = s.Manager;
            GameCameras cameras = GameCameras.SilentInstance;
            if (!ReferenceEquals(target, manager.screenFader_fsm?.Fsm)
                && (!cameras || !ReferenceEquals(target, cameras.cameraFadeFSM?.Fsm))) {
                return false;
            }
            s.TryReportFlow("exit-fade", "deferred shared fade while the exit ballot is open in " + s.RoomName, 0);
            return true;
        }

        /// <summary>
        /// FINISHED and empty names are ignored. State is created only when a fade event arrives;
        /// any other event marks an already tracked FSM as Unknown.
        /// </summary>
        internal static void ObserveFade(Fsm target, FsmEvent received) {
            string name = received?.Name;
            if (string.IsNullOrEmpty(name) || name == "FINISHED") {
                return;
            }
            bool visible = name == "SCENE FADE IN";
            bool hidden = name == "SCENE FADE OUT" || name == "SCENE FADE OUT INSTANT";
            FadeState state;
            if (!fades.TryGetValue(target, out state)) {
                if (!visible && !hidden) {
                    return;
                }
                state = fades.GetValue(target, delegate { return new FadeState(); });
            }
            state.Direction = visible ? FadeDirection.Visible : hidden ? FadeDirection.Hidden : FadeDirection.Unknown;
            DoorFade current = sendingFade;
            // Ownership goes only to a fade being sent right now, not yet seen, for this FSM, with
            // a plain fade-out. Any other event clears the owner, so a later fade from elsewhere
            // keeps FinishFade from fading back in.
            if (hidden && name == "SCENE FADE OUT" && current != null && !current.Seen && ReferenceEquals(current.Fsm, target)) {
                current.Seen = true;
                current.Claimed = true;
                state.Owner = current;
            } else {
                state.Owner = null;
            }
        }

        internal static void ObserveFadeState(Fsm target) {
            FadeState state;
            if (fades.TryGetValue(target, out state)) {
                state.Owner = null;
                state.Direction = FadeDirection.Unknown;
            }
        }

        /// <summary>
        /// Outside a door scope the event is sent directly. A fade-out when the screen is not known
        /// to be visible is deferred to PrepareScene instead of being sent.
        /// </summary>
        internal static void SceneFade(PlayMakerFSM target, string name) {
            Activation a = executing;
            if (a == null) {
                target.SendEvent(name);
                return;
            }
            Require(a, a.Player.Hero);
            Fsm fsm = a.Owner.engine.FadeTarget(target);
            Require(a, a.Player.Hero);
            bool visible = fades.TryGetValue(fsm, out FadeState state) && state.Direction == FadeDirection.Visible;
            if (name == "SCENE FADE OUT" && !visible) {
                a.DeferredFade = true;
                return;
            }
            // The fade is recorded and marked as sending, so ObserveFade can claim the fade-out it
            // causes. The previous sending fade is restored afterwards, so nested sends are
            // handled.
            DoorFade fade = new DoorFade(a, target, fsm, visible);
            a.Fade = fade;
            DoorFade previous = sendingFade;
            sendingFade = fade;
            try {
                a.Owner.engine.FadeEvent(target, name);
            } finally {
                sendingFade = previous;
            }
            Require(a, a.Player.Hero);
        }

        /// <summary>
        /// Inside a door scope, a deferred fade-out forces the scene load to fade out.
        /// </summary>
        internal static void PrepareScene(ref bool fadeOut) {
            Activation a = executing;
            if (a != null) {
                Require(a, a.Player.Hero);
                if (a.DeferredFade) {
                    fadeOut = true;
                }
            }
        }

        /// <summary>
        /// Takes the fade first, so this runs at most once per trip. It fades back in only for a
        /// claimed fade-out of a screen that was visible, with no handoff, no newer load or
        /// departure, no shared cinematic, the FSM still owned by this fade and its target still
        /// alive.
        /// </summary>
        private void FinishFade(Activation a) {
            DoorFade fade = a.Fade;
            a.Fade = null;
            WorldState world;
            FadeState state;
            if (fade == null || !fade.Claimed || !fade.WasVisible || a.Handoff || !Latest(a)
                || !ReferenceEquals(LocalSession.Active, s) || !worlds.TryGetValue(s.Manager, out world)
                || world.Version != fade.WorldVersion || engine.Departing(s.Manager)
                || s.Sequences?.SharedCinematic == true || !fades.TryGetValue(fade.Fsm, out state)
                || !ReferenceEquals(state.Owner, fade) || !engine.FadeAlive(fade.Target)) {
                return;
            }
            state.Owner = null;
            engine.FadeEvent(fade.Target, "SCENE FADE IN");
        }

        private sealed class SourceVersion {
            internal long Value;
        }

        internal sealed class SourceRestore {
            internal readonly bool Disabled, Queueing;
            internal readonly long Version;
            internal SourceRestore(bool disabled, bool queueing, long version) {
                Disabled = disabled;
                Queueing = queueing;
                Version = version;
            }
        }

        /// <summary>
        /// Raises the counter only for sources Deactivate has tracked.
        /// </summary>
        internal static void SourceChanged(InteractableBase target) {
            SourceVersion version;
            if (sourceVersions.TryGetValue(target, out version)) {
                version.Value++;
            }
        }

        /// <summary>
        /// The deactivation is expected to raise the source's counter by exactly two: from 5, a
        /// restore is recorded only if it ends at 7, the call was not queueing, and the source ends
        /// disabled and not queueing. Any other count means something else also changed the source.
        /// </summary>
        internal static void Deactivate(InteractableBase source, bool queueing) {
            Activation a = executing;
            if (a == null) {
                new TransitionControlBackend().DeactivateSource(source, queueing);
                return;
            }
            Require(a, a.Player.Hero);
            if (!ReferenceEquals(source, a.Gate)) {
                throw new Interrupted("source changed");
            }
            SourceVersion version = sourceVersions.GetValue(source, delegate { return new SourceVersion(); });
            long expected = version.Value + 2L;
            bool was = SourceDisabled.Get(source), wasQueueing = SourceQueueing.Get(source);
            try {
                a.Owner.engine.DeactivateSource(source, queueing);
            } finally {
                if (Latest(a) && version.Value == expected && !queueing && SourceDisabled.Get(source)
                    && !SourceQueueing.Get(source)) {
                    a.Source = new SourceRestore(was, wasQueueing, expected);
                }
            }
            Require(a, a.Player.Hero);
        }

        /// <summary>
        /// Restores the source only when nothing changed it after the door's deactivation and the
        /// door still holds the control it claimed. The counter is then raised, so the restore
        /// itself counts as a change.
        /// </summary>
        private void FinishSource(Activation a) {
            SourceRestore restore = a.Source;
            a.Source = null;
            SourceVersion version;
            if (restore == null || a.Handoff || !IdentityCurrent(a) || !Latest(a) || !a.ControlTracked
                || HeroController.ControlVersion != a.ControlVersion || engine.Locked(a.Player.Hero)
                || engine.Departing(s.Manager) || !sourceVersions.TryGetValue(a.Gate, out version)
                || version.Value != restore.Version || !SourceDisabled.Get(a.Gate) || SourceQueueing.Get(a.Gate)) {
                return;
            }
            SourceDisabled.Set(a.Gate, restore.Disabled);
            SourceQueueing.Set(a.Gate, restore.Queueing);
            version.Value++;
        }
    }
}
