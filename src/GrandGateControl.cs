/*
 * Frees players who are stuck in one room's boss-gate challenge during multiplayer. StateEntered
 * remembers the room's director machine. It also records a Hold when the current player's
 * special-move graph enters the needolin lock while that player's hero has given up control. Tick
 * takes the elapsed time and checks every slot. A hero still without control that shows the lock
 * or a challenge clip builds up stall time. Past the limit, the lock is cancelled and control is
 * handed back inside that player's context, once per hold.
 */
using System;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Native;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong {
    internal static class GrandGateControl {
        private const string Room = "Coral_Judge_Arena";
        /// <summary>
        /// Keyed weakly by session, so an encounter is released along with its session even without
        /// Clear.
        /// </summary>
        private static readonly ConditionalWeakTable<LocalSession, Encounter> Encounters = new();
        private static readonly WeakRecoveryBackend Controls = new();

        private sealed class Encounter {
            internal Fsm Director;
            /// <summary>
            /// Indexed by PlayerSlot.Index, so indices must stay below 8.
            /// </summary>
            internal readonly Hold[] Holds = new Hold[8];
        }

        private sealed class Hold {
            internal readonly ActorPreparation Actor;
            internal readonly Fsm Needolin, Specials;
            internal readonly int RoomHandle, Control;
            internal double StalledFor;
            /// <summary>
            /// Set before the recovery runs. Once it is true, Tick skips the hold until the hold is
            /// replaced.
            /// </summary>
            internal bool Attempted;

            internal Hold(LocalSession session, PlayerSlot player, int control, Fsm needolin = null, Fsm specials = null) {
                Actor = new ActorPreparation(session, player);
                Needolin = needolin;
                Specials = specials;
                RoomHandle = session.RoomHandle;
                Control = control;
            }

            /// <summary>
            /// True only while the needolin graph is unfinished, sits in its lock state, and is
            /// hosted by the special-move graph, which is itself in its sub state.
            /// </summary>
            internal bool HasLock =>
                Needolin is { Finished: false } &&
                Needolin.ActiveStateName == "Needolin Lock" &&
                Needolin.Host == Specials &&
                Specials?.ActiveStateName == "Needolin Sub";
        }

        internal static bool DirectorGraph(string room, string owner, string graph) =>
            room == Room && owner == "Boss Scene" && (graph == "Control" || graph == "Needolin Scene");

        internal static bool Directs(LocalSession s, Fsm machine) {
            if (s.RoomName != Room || !s.Bound || s.Registry.Count < 2) return false;
            // Walks up the host chain at most 64 levels, so a looping chain cannot hang. Any
            // ancestor that is the room's director graph in the bound room scene counts.
            for (int steps = 0; machine != null && steps < 64; machine = machine.Host, steps++)
                if ((machine.Name == "Control" || machine.Name == "Needolin Scene") && machine.Owner &&
                    DirectorGraph(s.RoomName, machine.GameObjectName, machine.Name) &&
                    machine.GameObject.scene.handle == s.RoomHandle) return true;
            return false;
        }

        internal static void StateEntered(LocalSession s, FsmState state) {
            if (s.RoomName != Room || s.Registry.Count < 2 || state.Fsm is not Fsm machine) return;
            if (machine.Name == "Control" && DirectorGraph(s.RoomName, machine.GameObjectName, machine.Name)) {
                Encounters.GetOrCreateValue(s).Director = machine;
                return;
            }
            // Records a hold only when the current player's own special graph enters the lock
            // under that player's identity, outside target selection, and after the hero has
            // relinquished control.
            if (state.Name != "Needolin Lock" || machine.Host is not Fsm specials || specials.Name != "Silk Specials" ||
                s.Resolve(specials) is not PlayerSlot player || s.Context.Current != player ||
                !s.Context.CurrentIdentity || s.Context.IsTargetSelection || !player.Hero.controlReqlinquished) return;
            Encounters.GetOrCreateValue(s).Holds[player.Index] = new Hold(s, player, HeroController.ControlVersion, machine, specials);
        }

        internal static bool ChallengeClip(string clip) =>
            clip == "TurnToChallengeTalk" || clip == "ChallengeTalk";

        /// <summary>
        /// For example, 0.7 s of stall in battle is enough. Outside battle, only a challenge clip
        /// held for 8 s triggers recovery.
        /// </summary>
        internal static bool TimeoutReached(bool battle, bool challengeClip, double stableTime) =>
            (battle && stableTime >= 0.6) || (challengeClip && stableTime >= 8);

        internal static bool Tick(LocalSession s, float delta) {
            // Stall time never grows during cinematics, in another active scene, or when the delta
            // is non-finite or not positive.
            if (s.RoomName != Room || !Encounters.TryGetValue(s, out Encounter encounter) || !PartyMath.Finite(delta) ||
                delta <= 0f || s.Registry.Count < 2 || s.Sequences.CinematicActive || s.Sequences.BlocksHazardRecoveryClock ||
                SceneManager.GetActiveScene().handle != s.RoomHandle || !s.NativeIdentityCurrent) return false;
            Fsm director = encounter.Director;
            if (director == null || !director.Owner || director.GameObject.scene.handle != s.RoomHandle) return false;
            bool battle = director.ActiveStateName == "Battle";

            foreach (PlayerSlot player in s.Slots) {
                // A slot that is not current, cannot be restored, or already has control again
                // loses its hold, and with it the spent attempt.
                if (!s.IsCurrent(player) || !Controls.Available(player) || !player.Hero.controlReqlinquished) {
                    encounter.Holds[player.Index] = null;
                    continue;
                }
                // Player 0 uses the game's global control version, and the others use their own
                // slot version. A change drops the hold.
                int control = player.Index == 0 ? HeroController.ControlVersion : player.ControlVersion;
                Hold hold = encounter.Holds[player.Index];
                if (hold != null && (!hold.Actor.Current || hold.RoomHandle != s.RoomHandle || control != hold.Control)) {
                    encounter.Holds[player.Index] = null;
                    hold = null;
                }
                if (hold?.Attempted == true) continue;

                tk2dSpriteAnimator animator = player.Hero.GetComponent<tk2dSpriteAnimator>();
                bool challengeClip = animator && ChallengeClip(animator.CurrentClip?.name);
                if (hold?.HasLock != true && !challengeClip) {
                    encounter.Holds[player.Index] = null;
                    continue;
                }
                // A hold created here from a clip alone has no machines. HasLock stays false for
                // it, so only the clip path can recover it.
                hold ??= encounter.Holds[player.Index] = new Hold(s, player, control);
                // Stall time restarts from zero whenever restoring is impossible, or when the game
                // is outside battle and no challenge clip shows.
                if ((!battle && !challengeClip) || !Controls.CanRestore(player)) { hold.StalledFor = 0; continue; }
                // Example: at 60 fps each call adds about 0.0167, but a 0.5 s hitch adds only 0.1.
                hold.StalledFor += Math.Min(delta, 0.1f);
                if (!TimeoutReached(battle, challengeClip, hold.StalledFor)) continue;

                // Everything is rechecked inside the player's context. Whether recovery runs or is
                // abandoned, true is returned, so the remaining slots wait for a later tick.
                using (NativeContext.Lease native = s.Context.Enter(player, false)) {
                    if (!StillOwns(s, hold, player) || !ReferenceEquals(encounter.Director, director) ||
                        !Controls.CanRestore(player) || (!hold.HasLock && (!animator || !ChallengeClip(animator.CurrentClip?.name))))
                        return true;
                    hold.Attempted = true;        // one attempt per hold;
                    int animationControl = player.Hero.AnimationControlVersion;
                    try {                          // spent holds stay cold until room or control generation changes
                        // Cancelling the lock lets the graph unwind first. The manual release
                        // below runs only if the lock really cleared.
                        if (hold.HasLock)
                            hold.Specials.Event("FSM CANCEL");
                        if (StillOwns(s, hold, player) && !hold.HasLock) {
                            s.Performances.Cancel(player);
                            if (StillOwns(s, hold, player) && Controls.CanRestore(player)) {
                                // Restarts animation control only if nothing changed the animation
                                // control version during the cancel and the hero is not
                                // control-locked.
                                if (player.Hero.AnimationControlVersion == animationControl && !player.Hero.IsBlocked(GlobalEnums.HeroLockStates.ControlLocked))
                                    player.Hero.StartAnimationControl(animationControl);
                                if (StillOwns(s, hold, player) && player.Hero.controlReqlinquished)
                                    player.Hero.RegainControl();
                            }
                        }
                        // Reports whether the hero ended up with control. The player number is
                        // one-based.
                        s.TryReportFlow("softlock", "Grand Gate challenge recovery; battle=" + battle +
                            " released=" + (hold.Actor.Current && !player.Hero.controlReqlinquished), player.Index + 1);
                    } catch (Exception ex) {
                        s.TryReportFlow("softlock", "Grand Gate native cancellation failed: " + ex.GetBaseException().Message,
                            player.Index + 1);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Requires that this session is still active and bound, in the hold's room scene, with the
        /// same identity and current player, and that the global control version matches the
        /// hold's.
        /// </summary>
        private static bool StillOwns(LocalSession s, Hold hold, PlayerSlot player) =>
            ReferenceEquals(LocalSession.Active, s) && s.Bound && s.RoomHandle == hold.RoomHandle &&
            SceneManager.GetActiveScene().handle == hold.RoomHandle && hold.Actor.Current && s.NativeIdentityCurrent &&
            ReferenceEquals(s.Context.Current, player) && HeroController.ControlVersion == hold.Control;

        internal static void Clear(LocalSession s) => Encounters.Remove(s);
    }
}
