/*
 * Records when a native locomotion state machine (sprint, harpoon dash, umbrella float, mantle or
 * superjump) takes movement control from a player's hero, and later checks whether that record
 * still holds. Observe is given the calling Fsm and the relinquish method name. It stamps the
 * player's LocomotionControl with its handle and the global HeroController.ControlVersion only
 * when the caller is the hero's own instance of that machine, in an expected state. Finished and
 * the two Tracking overloads compare that stamp with a version and with the hero's state flags.
 * RestingState decides when a machine counts as back at rest.
 */
using System;
using HutongGames.PlayMaker;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native {
    /// <summary>Observes native locomotion FSMs and leaves movement setup untouched.</summary>
    internal static class NativeLocomotion {
        /// <summary>
        /// Each field is read by name from HeroController and gives that hero's own PlayMakerFSM
        /// for one move. Observe and ActiveHarpoon use it to confirm that an Fsm belongs to the
        /// hero being checked.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HeroController, PlayMakerFSM> Sprint =
            FieldAccess.Instance<HeroController, PlayMakerFSM>("sprintFSM");
        private static readonly FieldAccess.InstanceField<HeroController, PlayMakerFSM> Harpoon =
            FieldAccess.Instance<HeroController, PlayMakerFSM>("harpoonDashFSM");
        private static readonly FieldAccess.InstanceField<HeroController, PlayMakerFSM> Umbrella =
            FieldAccess.Instance<HeroController, PlayMakerFSM>("umbrellaFSM");
        private static readonly FieldAccess.InstanceField<HeroController, PlayMakerFSM> Mantle =
            FieldAccess.Instance<HeroController, PlayMakerFSM>("mantleFSM");
        private static readonly FieldAccess.InstanceField<HeroController, PlayMakerFSM> SilkSoar =
            FieldAccess.Instance<HeroController, PlayMakerFSM>("superJumpFSM");

        /// <summary>
        /// True from the dash or sprint state flags alone, or from the sprint FSM's "Is Sprinting"
        /// bool; a hero with no sprint FSM falls back to the flags.
        /// </summary>
        internal static bool SprintDeparture(HeroController hero) {
            PlayMakerFSM fsm = Sprint.Get(hero);
            return hero.cState.dashing || hero.cState.isSprinting ||
                (fsm && fsm.GetFsmBoolIfExists("Is Sprinting"));
        }

        internal static void ResumeEntranceSprint(HeroController hero) {
            PlayMakerFSM fsm = Sprint.Get(hero);
            if (fsm) fsm.SendEvent("ENTER SPRINTING");
        }

        internal static bool UmbrellaControlState(string state) {
            return state == "Take Control" || state == "Start Updraft Control";
        }

        /// <summary>
        /// The stamp is cleared whenever the hero holds control and on every relinquish call, so a
        /// relinquish only leaves a stamp when it matches one of the cases below. Example: the
        /// Mantle machine in "Take Control" calls RelinquishControl; field becomes Mantle, and if
        /// the hero's mantleFSM.Fsm is source, the stamp becomes (p.Handle, ControlVersion).
        /// </summary>
        internal static void Observe(PlayerSlot p, global::HutongGames.PlayMaker.Fsm source, string method) {
            if (!p.Hero.controlReqlinquished ||
                (method == "RelinquishControl" || method == "RelinquishControlNotVelocity")) {
                p.LocomotionControl = default(System.ValueTuple<ActorHandle, int>);
            }
            // Other calls made while control is already relinquished keep whatever stamp is
            // present.
            if (!p.Hero.controlReqlinquished || source == null) return;
            FieldAccess.InstanceField<HeroController, PlayMakerFSM> field;
            string machine = source.Name, state = source.ActiveStateName;
            // Each machine accepts only the listed state and method pairs. Any other pair, or an
            // unknown machine, leaves field null, so no stamp is set.
            switch (machine) {
                case "Sprint":
                    if (state == "Start Sprint" && method == "RelinquishControlNotVelocity") field = Sprint;
                    else field = null;
                    break;
                case "Harpoon Dash":
                    if ((state == "Take Control" || state == "Dash") &&
                        method == "RelinquishControlNotVelocity") field = Harpoon;
                    else field = null;
                    break;
                case "Umbrella Float":
                    field = method == "RelinquishControlNotVelocity" && UmbrellaControlState(state)
                        ? Umbrella : null;
                    break;
                case "Mantle":
                    field = state == "Take Control" && method == "RelinquishControl" ? Mantle : null;
                    break;
                case "Superjump":
                    field = state == "Relinquish Control" && method == "RelinquishControl"
                        ? SilkSoar : null;
                    break;
                default:
                    field = null;
                    break;
            }
            // The Unity bool test on same also rejects a destroyed component.
            PlayMakerFSM same = field == null ? null : field.Get(p.Hero);
            if (same && same.Fsm == source) p.LocomotionControl =
                new System.ValueTuple<ActorHandle, int>(p.Handle, HeroController.ControlVersion);
        }

        /// <summary>
        /// Superjump rests in "Idle" or "Inactive"; the other four rest only in "Idle"; any other
        /// machine never counts as resting.
        /// </summary>
        internal static bool RestingState(string machine, string state) {
            return machine == "Superjump"
                ? state == "Idle" || state == "Inactive"
                : state == "Idle" && (machine == "Sprint" || machine == "Harpoon Dash" ||
                    machine == "Umbrella Float" || machine == "Mantle");
        }

        /// <summary>
        /// Needs the player's stamp at the given version, a resting source, and the session
        /// resolving the source's owner to this same player. A source with no active state gives a
        /// null name, which RestingState rejects.
        /// </summary>
        internal static bool Finished(LocalSession session, PlayerSlot player,
            global::HutongGames.PlayMaker.Fsm source, int version) {
            PlayerSlot owner;
            return player.LocomotionControl.Item1 == player.Handle &&
                player.LocomotionControl.Item2 == version &&
                RestingState(source.Name, source.ActiveState?.Name) &&
                ActorFsmOwnership.TryOwner(session, source, out owner) && owner == player;
        }

        /// <summary>
        /// The player that is the current context (or the primary player when there is none) is
        /// compared against the global control version; any other player is compared against its
        /// own ControlVersion.
        /// </summary>
        internal static bool Tracking(LocalSession s, PlayerSlot p) {
            if (!p.Hero.controlReqlinquished || !s.IsCurrent(p)) return false;
            int version = ReferenceEquals(s.Context.Current ?? s.Primary, p)
                ? HeroController.ControlVersion : p.ControlVersion;
            return Tracking(p, version);
        }

        /// <summary>
        /// Returns the harpoon Fsm only while control is relinquished, the player is current, and
        /// the component is active and enabled; otherwise it returns null.
        /// </summary>
        internal static global::HutongGames.PlayMaker.Fsm ActiveHarpoon(
            LocalSession s, PlayerSlot p) {
            if (!p.Hero.controlReqlinquished || !s.IsCurrent(p)) return null;
            PlayMakerFSM fsm = Harpoon.Get(p.Hero);
            return fsm && fsm.isActiveAndEnabled ? fsm.Fsm : null;
        }

        /// <summary>
        /// Besides the stamp, any death, hazard, room transition, cutscene movement or transition
        /// lock ends tracking.
        /// </summary>
        internal static bool Tracking(PlayerSlot p, int version) {
            HeroController hero = p.Hero;
            HeroControllerStates states = hero.cState;
            return p.LocomotionControl.Item1 == p.Handle &&
                p.LocomotionControl.Item2 == version && hero.controlReqlinquished &&
                states != null && !states.dead && !states.hazardDeath &&
                !states.hazardRespawning && !states.transitioning &&
                !states.isInCutsceneMovement &&
                !hero.IsBlocked(GlobalEnums.HeroLockStates.Transition);
        }
    }
}
