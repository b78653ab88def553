/*
 * Holds the game-side queries and actions that room arrival relies on. It reads scene and load
 * state, decides when guests may follow the leader or when a downed leader can be finished, and
 * classifies entry gates. It also measures entry offsets and release points and places, orients
 * and releases guest heroes. Private game fields and the private SetState method are bound once
 * through static FieldAccess accessors. Members are virtual and mostly delegate to LocalSession
 * subsystems such as Landing, Context and body preparation.
 */
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

using Cyrorix.Silksong.Core;
namespace Cyrorix.Silksong.Native {
	internal class RoomArrivalWorld {
		/// <summary>
		/// Reads the leader's scene entry gate, which AtGate compares against.
		/// </summary>
		private static readonly FieldAccess.InstanceField<HeroController, TransitionPoint> EntryGate =
			FieldAccess.Instance<HeroController, TransitionPoint>("<sceneEntryGate>k__BackingField");
		private static readonly FieldAccess.InstanceField<HeroController, HeroAnimationController> Animation =
			FieldAccess.Instance<HeroController, HeroAnimationController>("animCtrl");
		private static readonly FieldAccess.InstanceField<TransitionPoint, PlayMakerFSM> CustomEntry =
			FieldAccess.Instance<TransitionPoint, PlayMakerFSM>("customEntryFSM");
		/// <summary>
		/// These three hero flags mark special room exits or input-less entry, and any of them
		/// blocks following in CanFollow.
		/// </summary>
		private static readonly FieldAccess.InstanceField<HeroController, bool> SuperJump =
			FieldAccess.Instance<HeroController, bool>("exitedSuperDashing");
		private static readonly FieldAccess.InstanceField<HeroController, bool> Quake =
			FieldAccess.Instance<HeroController, bool>("exitedQuake");
		private static readonly FieldAccess.InstanceField<HeroController, bool> SkipInput =
			FieldAccess.Instance<HeroController, bool>("enterWithoutInput");
		/// <summary>
		/// Open delegate that invokes the hero's private SetState on whichever hero is passed in.
		/// </summary>
		private static readonly Action<HeroController, GlobalEnums.ActorStates> SetState =
			FieldAccess.OpenMethod<Action<HeroController, GlobalEnums.ActorStates>>(
				typeof(HeroController), "SetState", typeof(GlobalEnums.ActorStates)
			);
		private readonly LocalSession s;
		internal RoomArrivalWorld(LocalSession session) {
			s = session;
		}
		internal virtual (int number, string name) Scene {
			get {
				Scene scene = SceneManager.GetActiveScene();
				return (scene.handle, scene.name);
			}
		}
		internal virtual SceneLoad Load {
			get { return s.Manager.LastSceneLoad; }
		}
		internal virtual bool Loading {
			get { return s.Manager.IsInSceneTransition; }
		}
		/// <summary>
		/// True only once entry has finished, the scene is gameplay, no transition runs and the
		/// game state is PLAYING.
		/// </summary>
		internal virtual bool Ready {
			get {
				GameManager manager = s.Manager;
				return manager.HasFinishedEnteringScene &&
					manager.IsGameplayScene() &&
					!manager.IsInSceneTransition &&
					manager.GameState == GlobalEnums.GameState.PLAYING;
			}
		}
		/// <summary>
		/// The session's own panel counts as paused, just like the game pause.
		/// </summary>
		internal virtual bool Paused {
			get {
				GameManager manager = s.Manager;
				return manager.isPaused || s.PanelOpen;
			}
		}
		/// <summary>
		/// Every condition must hold, so a single set flag blocks following; a null MemoryWake
		/// counts as not holding guests because the test is != true.
		/// </summary>
		internal virtual bool CanFollow {
			get {
				GameManager manager = s.Manager;
				PlayerSlot player = s.Primary;
				HeroController hero = player.Hero;
				return s.MemoryWake?.HoldingGuests != true &&
					manager.IsGameplayScene() &&
					manager.GameState is GlobalEnums.GameState.ENTERING_LEVEL or GlobalEnums.GameState.PLAYING &&
					!manager.RespawningHero &&
					!GameManager.SuppressRegainControl &&
					!s.Death.Active &&
					!s.Recovery.Active(player) &&
					!s.Rescue.IsGhost(player) &&
					!s.Transports.Busy &&
					!player.Down &&
					!hero.cState.dead &&
					!hero.cState.hazardDeath &&
					!hero.cState.hazardRespawning &&
					!hero.cState.isInCutsceneMovement &&
					!player.Data.atBench &&
					!player.Data.isInventoryOpen &&
					!SuperJump.Get(hero) &&
					!Quake.Get(hero) &&
					!SkipInput.Get(hero) &&
					!SharedWeakness.Active(s) &&
					!NativeCinematics.Any(s) &&
					!CinematicRestoration.AnyActive(s) &&
					(!GameCameras.SilentInstance || !GameCameras.SilentInstance.IsInCinematic);
			}
		}
		/// <summary>
		/// Unlike CanFollow, this requires the leader's recovery to be fatal and the room to be
		/// fully ready, while sharing most of the same blockers.
		/// </summary>
		internal virtual bool CanFinishDowned {
			get {
				return Ready &&
					s.RoomReady &&
					s.Recovery.Fatal(s.Primary) &&
					!s.Death.Active &&
					!s.Manager.RespawningHero &&
					!GameManager.SuppressRegainControl &&
					!s.Transports.Busy &&
					!SharedWeakness.Active(s) &&
					s.MemoryWake?.HoldingGuests != true &&
					!NativeCinematics.Any(s) &&
					!CinematicRestoration.AnyActive(s) &&
					(!GameCameras.SilentInstance || !GameCameras.SilentInstance.IsInCinematic);
			}
		}

		/// <summary>
		/// Accepts only a live gate in the active scene without a custom fade or custom entry FSM
		/// whose position is door, left, right, top or bottom.
		/// </summary>
		internal virtual bool StandardGate(TransitionPoint gate) {
			return gate &&
				gate.gameObject.scene == SceneManager.GetActiveScene() &&
				!gate.customFade &&
				!CustomEntry.Get(gate) &&
				gate.GetGatePosition() is
					GlobalEnums.GatePosition.door or
					GlobalEnums.GatePosition.left or
					GlobalEnums.GatePosition.right or
					GlobalEnums.GatePosition.top or
					GlobalEnums.GatePosition.bottom;
		}
		/// <summary>
		/// A null gate gives false; otherwise the gate must be the leader's recorded entry gate.
		/// </summary>
		internal virtual bool AtGate(TransitionPoint gate) {
			return gate && EntryGate.Get(s.Primary.Hero) == gate;
		}
		/// <summary>
		/// Doors give 0; a left gate gives 1 (guests move right into the room), a right gate gives
		/// -1, and top or bottom give 0.
		/// </summary>
		internal virtual int EntryDirection(TransitionPoint gate) {
			return gate.isADoor
				? 0
				: gate.GetGatePosition() switch {
					GlobalEnums.GatePosition.left => 1,
					GlobalEnums.GatePosition.right => -1,
					_ => 0,
				};
		}
		/// <summary>
		/// Returns a zeroed motion when the hero, its body or its state is missing.
		/// </summary>
		internal virtual DepartureMotion Departure(PlayerSlot player) {
			HeroController hero = player.Hero;
			if (!hero || !hero.Body || hero.cState == null) {
				return default;
			}
			return new DepartureMotion(
				hero.Body.linearVelocity.x,
				NativeLocomotion.SprintDeparture(hero)
			);
		}
		/// <summary>
		/// Assumes the leader hero and body exist, as nothing here checks them.
		/// </summary>
		internal virtual RoomEntryPose LeaderPose() {
			HeroController hero = s.Primary.Hero;
			return new RoomEntryPose(
				hero.transform.position,
				hero.Body.linearVelocity,
				hero.cState.onGround,
				hero.cState.facingRight,
				false
			);
		}
		internal virtual bool Exists(GameObject body) { return body; }
		internal virtual GameObject Prepare() { return s.PrepareBody(); }
		internal virtual void Destroy(GameObject body) { UnityEngine.Object.Destroy(body); }
		internal virtual void Activate(PlayerSlot p, GameObject stage, Vector3 point) {
			s.ActivateBody(p, stage, point, true);
		}
		internal virtual void Retire(PlayerSlot p) { s.RetireBody(p); }
		internal virtual void Error(PlayerSlot p, string phase, Exception e) {
			s.ReportArrivalError(p, phase, e);
		}
		/// <summary>
		/// Alternates guests to either side in widening steps; with width w, Index 1 gives
		/// +(w+0.1), Index 2 gives -(w+0.1), Index 3 gives +2(w+0.1), and Index 0 gives 0.
		/// </summary>
		internal virtual float Offset(PlayerSlot p, RoomEntryPose pose) {
			s.Landing.Shape(p, out Vector2 size, out Vector2 _);
			float magnitude = (size.x + 0.1f) * ((p.Index + 1) / 2) *
				(p.Index % 2 == 0 ? -1 : 1);
			var requested = new Vector3(pose.Position.x + magnitude, pose.Position.y, pose.Position.z);
			// The offset is kept only if the spot is clear and the path from the leader is free;
			// otherwise 0 leaves the guest on the leader's x.
			return s.Landing.Clear(requested, p, false, 0f, true) &&
				Space(p, pose.Position, requested)
				? magnitude
				: 0f;
		}
		internal virtual bool Space(PlayerSlot p, Vector3 from, Vector3 point) {
			return s.Landing.Flight(from, point, p);
		}
		/// <summary>
		/// Compares the gate's and hero's collider bounds with a 0.04 tolerance, and returns false
		/// when either collider is missing.
		/// </summary>
		internal virtual bool InPassage(PlayerSlot p, TransitionPoint gate) {
			if (!gate || !p.Hero) {
				return false;
			}
			Collider2D area = gate.GetComponent<Collider2D>();
			Collider2D hero = p.Hero.GetComponent<Collider2D>();
			if (!area || !hero) {
				return false;
			}
			Bounds a = area.bounds;
			Bounds b = hero.bounds;
			return LandingSpace.Overlaps(
				a.center.x, a.center.y, a.size.x, a.size.y,
				b.center.x, b.center.y, b.size.x, b.size.y,
				0.04
			);
		}
		internal virtual bool SafeToRelease(PlayerSlot p, Vector3 point) {
			return s.Landing.Clear(point, p, true, 0f, true);
		}
		internal virtual bool GroundRelease(PlayerSlot p, out Vector3 point) {
			return s.Landing.JoinPoint(p, out point);
		}
		/// <summary>
		/// Accepts a hazard floor only within 6 units of the anchor, since 36 is the squared
		/// distance.
		/// </summary>
		internal virtual bool DownedRelease(PlayerSlot p, Vector3 anchor, out Vector3 point) {
			return s.Landing.EmergencyHazardFloor(
				p, anchor, out point,
				landing => ((Vector2)(landing - anchor)).sqrMagnitude <= 36f
			);
		}
		/// <summary>
		/// With direction 0 no point is searched; otherwise the pose point is tried, then six steps
		/// of 0.25 into the room, up to 1.5 units, and the first clear one wins.
		/// </summary>
		internal virtual bool EntrySpace(PlayerSlot player, RoomEntryPose pose, int direction, out Vector3 point) {
			point = pose.Position;
			if (direction == 0) return false;
			if (SafeToRelease(player, point)) return true;
			for (int distance = 1; distance <= 6; distance++) {
				Vector3 candidate = pose.Position + Vector3.right * (direction * distance * 0.25f);
				if (SafeToRelease(player, candidate)) {
					point = candidate;
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// The hero's own z is kept, and falling is set only when airborne and not rising.
		/// </summary>
		internal virtual void Align(PlayerSlot p, RoomEntryPose pose, Vector3 point, bool animate) {
			HeroController hero = p.Hero;
			point.z = hero.transform.position.z;
			hero.transform.position = point;
			hero.cState.onGround = pose.Grounded;
			hero.cState.falling = !pose.Grounded && pose.Velocity.y <= 0f;
			bool turn = hero.cState.facingRight != pose.FacingRight;
			// Returns before entering the player context when there is nothing to turn or animate.
			if (!turn && !animate) return;
			using var context = s.Context.Enter(p, false);
			if (turn) {
				if (pose.FacingRight) hero.FaceRight();
				else hero.FaceLeft();
			}
			if (!animate) return;
			SetState(hero, pose.Grounded
				? GlobalEnums.ActorStates.grounded
				: GlobalEnums.ActorStates.airborne);
			Animation.Get(hero).PlayClip(pose.Grounded ? "Idle" : "Airborne");
		}
		internal virtual void Release(
			PlayerSlot p,
			RoomEntryPose pose,
			Vector3 point,
			TransitionPoint gate
		) {
			// Sets state, gravity, simulation and velocity inside a context entered for p.
			using var context = s.Context.Enter(p, false);
			HeroController hero = p.Hero;
			// Grounded needs both a grounded pose and real standing ground at the release point.
			bool grounded = pose.Grounded && s.Landing.Standing(point, p);
			hero.cState.onGround = grounded;
			hero.cState.falling = !grounded && pose.Velocity.y <= 0f;
			SetState(hero, grounded
				? GlobalEnums.ActorStates.grounded
				: GlobalEnums.ActorStates.airborne);
			hero.AffectedByGravity(true);
			hero.Body.simulated = true;
			hero.Body.linearVelocity = pose.Velocity;
			s.IgnorePartyCollisions(p);
			// The entrance sprint resumes only on the ground.
			if (grounded && pose.Sprinting) NativeLocomotion.ResumeEntranceSprint(hero);
			// On the ground the current position becomes the safe point and hazard respawn. In the
			// air the gate's respawn marker is used instead, but only for hazard gates whose
			// marker is in the active scene, so gate must be non-null here.
			if (grounded) {
				p.SafePoint = hero.transform.position;
				p.HasSafePoint = true;
				hero.SetHazardRespawn(p.SafePoint, pose.FacingRight);
			} else if (
				!gate.nonHazardGate &&
				gate.respawnMarker &&
				gate.respawnMarker.gameObject.scene == SceneManager.GetActiveScene()
			) {
				p.Data.SetHazardRespawn(gate.respawnMarker);
			}
		}
	}
}
