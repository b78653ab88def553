/*
 * Keeps the Silk Heart story step centred on the primary player in a shared session and holds
 * other players still while it plays. SilkHeartPickup recognises the "Silk Heart" object's
 * "Control" FSM by a "Take Control" state that sends RelinquishControl. It remaps a companion's
 * targets to the primary's hero and sends the control lock to the primary instead.
 * SilkEndingSpectators works for one room and machine: it pins other grounded, free players in
 * idle, facing the visible sprite. Release, Retire or Dispose then restore their constraints,
 * input blocker and animation control.
 */
using System;
using Cyrorix.Silksong.Core;
using GlobalEnums;
using HutongGames.PlayMaker;
using UnityEngine;
using TeamCherry.Cinematics;

namespace Cyrorix.Silksong.Native
{
    // Story-specific containment for a seated protagonist inside a larger Silk Heart encounter.
    internal static class SilkHeartPickup
    {
        /// <summary>
        /// Only this exact machine, state and command triple matches.
        /// </summary>
        internal static bool AuthoredCommand(string machine, string state, string command)
        { return machine == "Control" && state == "Take Control" && command == "RelinquishControl"; }
        /// <summary>
        /// Walks up through host FSMs, at most 64 levels, looking for a "Control" FSM on "Silk
        /// Heart" whose "Take Control" state holds the authored SendMessage; null state or action
        /// arrays count as empty.
        /// </summary>
        internal static bool Owns(HutongGames.PlayMaker.Fsm fsm)
        { for (int i = 0; fsm != null && i < 64; ++i, fsm = fsm.Host)
              { if (fsm.Name != "Control") continue;
                foreach (FsmState state in fsm.States ?? Array.Empty<FsmState>())
                  { if (state.Name != "Take Control") continue;
                    foreach (FsmStateAction raw in state.Actions ?? Array.Empty<FsmStateAction>())
                      { if (!(raw is HutongGames.PlayMaker.Actions.SendMessage send)) continue;
                        if (AuthoredCommand(fsm.Name, state.Name, send.functionCall?.FunctionName) && fsm.GameObjectName == "Silk Heart") return true; } } }
            return false; }
        internal static HeroController Hero(LocalSession session, HutongGames.PlayMaker.Fsm fsm)
        { return session == null || !session.Bound || session.Registry.Count < 2 || !session.IsCurrent(session.Primary) || !Owns(fsm) ? null : session.Primary.Hero; }
        /// <summary>
        /// A target owned by a non-primary seat is moved to the primary: that seat's hero object
        /// becomes the primary's hero object, and a child object becomes its counterpart under the
        /// primary's hero, or stays the same when none exists. Unowned and primary-owned targets
        /// pass through.
        /// </summary>
        internal static GameObject Target(LocalSession session, HutongGames.PlayMaker.Fsm fsm, GameObject target)
        { HeroController protagonist = Hero(session, fsm);
            // The object cast checks the plain reference and skips Unity's overloaded null test.
            if ((object)protagonist == null || !target) return target;
            PlayerSlot owner = session.Resolve(target); if (owner == null || owner.Index == 0) return target;
            if (ReferenceEquals(target, owner.Hero.gameObject)) return protagonist.gameObject;
            return ActorReferences.Counterpart(target, owner.Hero, protagonist) ?? target; }
        /// <summary>
        /// Returns true for any message other than the authored Silk Heart one, and when the
        /// receiver already is the primary's hero. Otherwise it returns false, and sends
        /// RelinquishControl to the primary's hero itself when that hero is still valid.
        /// </summary>
        internal static bool RouteTakeControl(LocalSession session, HeroController receiver, FsmStateAction action)
        {
            if (session.Registry.Count < 2 || !(action is HutongGames.PlayMaker.Actions.SendMessage send) ||
                send.Fsm == null || send.State == null || !ReferenceEquals(send.Fsm.ActiveState, send.State) ||
                !AuthoredCommand(send.Fsm.Name, send.State.Name, send.functionCall?.FunctionName) || send.Fsm.GameObjectName != "Silk Heart") return true;
            // With no current primary, no hero receives the lock.
            PlayerSlot protagonist = session.Primary; if (!session.IsCurrent(protagonist)) return false;
            ActorPreparation actor = new ActorPreparation(session, protagonist);
            // A downed primary first gets a story revival attempt, only in a ready, unpaused room.
            if (protagonist.Down && session.RoomReady && !session.Manager.isPaused) session.Recovery.TryStoryRevival(protagonist);
            if (!actor.Current || !ReferenceEquals(LocalSession.Active, session) || !protagonist.Alive)
            { session.TryReportFlow("story", "Silk Heart skipped a control lock on an unavailable protagonist", 1); return false; }
            if (ReferenceEquals(receiver, protagonist.Hero)) return true;
            using(NativeContext.Lease ignored = session.Context.Enter(protagonist))
                if (actor.Current && session.Context.CurrentIdentity && ReferenceEquals(send.Fsm.ActiveState, send.State))
                { session.TryReportFlow("story", "Silk Heart control redirected to the protagonist", 1);
                  protagonist.Hero.RelinquishControl(); }
            return false; }
    }

    // Scene-authored spectators while the story cutscene owns a real Silk Heart scenario.
    // They are positioned only until that specific encounter-held player leaves.
    internal sealed class SilkEndingSpectators : IDisposable
    {
        private readonly LocalSession session; private readonly HutongGames.PlayMaker.Fsm machine; private readonly PlayerSlot initiator;
        private readonly ActorPreparation identity; private readonly int room; private readonly Transform visibleHornet;
        /// <summary>
        /// Indexed by seat index, so seat indices must stay below eight.
        /// </summary>
        private readonly Pose[] poses = new Pose[8];
        internal SilkEndingSpectators(LocalSession s, HutongGames.PlayMaker.Fsm fsm, PlayerSlot actor)
        { session = s; machine = fsm; initiator = actor; identity = new ActorPreparation(s, actor); room = s.RoomHandle;
          // The lookup may find nothing; Present then falls back to the initiator's position.
          visibleHornet = fsm.GameObject.transform.Find("Death Silk/Hornet"); }
        /// <summary>
        /// Every condition must hold: the same active session, a current initiator identity, the
        /// same room handle and name, and an enabled machine owner.
        /// </summary>
        internal bool Current { get { return ReferenceEquals(LocalSession.Active, session) && session.AcceptsNewWork && identity.Current && session.RoomHandle == room && session.RoomName == "Cradle_03" && machine.Owner && machine.Owner.isActiveAndEnabled; } }
        /// <summary>
        /// Excludes the initiator and any player who is disconnected, barred from contact, already
        /// without control, moving in a cutscene, transitioning, hazard-respawning, stunned,
        /// movement-locked, or whose body is not simulated.
        /// </summary>
        private bool CanPose(PlayerSlot p)
        { return !ReferenceEquals(p, initiator) && p.Connected && NativeHooks.ContactAllowed(session, p) && !p.Hero.controlReqlinquished && !p.Hero.cState.isInCutsceneMovement && !p.Hero.cState.transitioning &&
              !p.Hero.cState.hazardRespawning && !p.Hero.IsStunned && !p.Hero.IsBlocked(HeroLockStates.Movement) && p.Hero.Body.simulated; }
        internal void Present()
        {
            if (!Current) return;
            // Read the visible presentation before opening any player lease. In Silk Heart's original path
            // this remains the seated host even when co-op has been assigned to another protagonist seat.
            Vector3 watched = visibleHornet && visibleHornet.gameObject.activeInHierarchy ? visibleHornet.position : initiator.Hero.transform.position;
            foreach (PlayerSlot p in session.Slots)
            {
                // Current is rechecked after each leased step, so a change there ends the pass at
                // once.
                if (!Current) return; Pose pose = poses[p.Index];
                // A pose is dropped when its player's identity changed or the player can no longer
                // be posed.
                if (pose != null && (!pose.Identity.Current || !CanPose(p)))
                { Release(p.Index); pose = null; }
                if (!CanPose(p)) continue;
                using (NativeContext.Lease ignored = session.Context.Enter(p))
                {
                if (pose == null)
                {
                    // A new pose starts only for a grounded hero that has an "Idle" clip.
                    if (!p.Hero.cState.onGround) continue; tk2dSpriteAnimator animator = p.Hero.GetComponent<tk2dSpriteAnimator>();
                    tk2dSpriteAnimationClip idle = animator ? animator.GetClipByName("Idle") : null; if (idle == null) continue;
                    // Each step sets its own flag, so Release undoes only the steps that actually
                    // ran.
                    poses[p.Index] = pose = new Pose(session, p); pose.Hero.AddInputBlocker(pose); pose.ControlsHeld = true;
                    if (!Current || !pose.Identity.Current) continue; PartyControllers.ClearOwnInput(p); pose.Hero.ResetVelocity();
                    if (!Current || !pose.Identity.Current) continue; pose.Body.constraints = pose.Frozen; pose.PositionHeld = true;
                    // Stores the expected version: at version 4, Animation becomes 5, and
                    // AnimationHeld is true only if the stop left the version at 5.
                    pose.Animation = pose.Hero.AnimationControlVersion + 1; pose.Hero.StopAnimationControlVersioned();
                    pose.AnimationHeld = pose.Hero.AnimationControlVersion == pose.Animation;
                    if (Current && pose.Identity.Current && pose.AnimationHeld)
                        animator.Play(idle);
                }
                // Facing is updated only while this pose still owns that animation version.
                if (!Current || !pose.Identity.Current || !pose.AnimationHeld || pose.Hero.AnimationControlVersion != pose.Animation) continue;
                // A 0.04-unit dead zone prevents flipping when the hero is roughly aligned; a
                // difference of 0.03 changes nothing.
                float direction = watched.x - pose.Hero.transform.position.x;
                if(direction > .04f && !pose.Hero.cState.facingRight) pose.Hero.FaceRight();
                else if(direction < -.04f && pose.Hero.cState.facingRight) pose.Hero.FaceLeft();
                }
            }
        }
        private void Release(int index)
        {
            // The slot is emptied first, and nothing is restored if the seat now has a different
            // hero or handle.
            Pose pose = poses[index]; poses[index] = null; if (pose == null || !pose.SameBody(session)) return;
            using(NativeContext.Lease ignored = session.Context.Enter(pose.Player))
            {
                // Constraints return only if they are still the frozen value, so a change made
                // elsewhere is kept.
                if (pose.PositionHeld && pose.Body.constraints == pose.Frozen) pose.Body.constraints = pose.Original;
                try { if(pose.ControlsHeld) pose.Hero.RemoveInputBlocker(pose); }
                finally { if (pose.AnimationHeld && pose.SameBody(session) && pose.Hero.AnimationControlVersion == pose.Animation && !pose.Hero.IsBlocked(HeroLockStates.Dead)) pose.Hero.StartAnimationControl(pose.Animation); }
            }
        }
        /// <summary>
        /// The initiator leaving ends every pose; any other player releases only its own pose.
        /// </summary>
        internal void Retire(PlayerSlot p) { if (ReferenceEquals(p, initiator)) Dispose(); else Release(p.Index); }
        /// <summary>
        /// Collects exceptions from each slot so one failed release does not skip the rest, then
        /// throws them together.
        /// </summary>
        public void Dispose() { RoutineErrors errors = new RoutineErrors(); for (int i = 0; i < poses.Length; ++i) try { Release(i); } catch(Exception e) { errors.Add(e); } errors.Throw("Silk ending pose cleanup failed."); }
        private sealed class Pose
        {
            internal readonly PlayerSlot Player; internal readonly ActorPreparation Identity; internal readonly ActorHandle Handle; internal readonly HeroController Hero;
            internal readonly Rigidbody2D Body; internal readonly RigidbodyConstraints2D Original; internal readonly RigidbodyConstraints2D Frozen;
            internal int Animation; internal bool ControlsHeld; internal bool AnimationHeld; internal bool PositionHeld;
            internal Pose(LocalSession s, PlayerSlot p) { Player = p; Identity = new ActorPreparation(s, p); Handle = p.Handle; Hero = p.Hero; Body = p.Hero.Body; Original = Body.constraints;
                // Adds X and Y position freezing to whatever constraints the body already had.
                Frozen = Original | RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezePositionY; }
            /// <summary>
            /// A pose matches the body only while the seat keeps the same handle and hero and is
            /// still current.
            /// </summary>
            internal bool SameBody(LocalSession s) { return Player.Handle == Handle && ReferenceEquals(Player.Hero, Hero) && s.IsCurrent(Player); }
        }
    }
}
