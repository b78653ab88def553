/*
 * Lets room-reveal masks open and close based on every present player instead of only the native
 * hero. Tick walks the game's masker list, measures which players overlap each Remasker in the
 * current room as a bitmask, and fires the mask's private Entered or Exited when the combined
 * result differs from its state. AllowContact filters the native trigger contacts so a single
 * player leaving cannot close a mask others still occupy.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

using Cyrorix.Silksong.Core;
namespace Cyrorix.Silksong.Native {
	internal static class PartyRoomMasks {
		/// <summary>
		/// Colliders are gathered once per mask and cached weakly in Shapes.
		/// </summary>
		private sealed class Shape {
			internal readonly Collider2D[] Colliders;
			internal Shape(Remasker mask) {
				Colliders = mask.GetComponents<Collider2D>();
			}
		}

		private static readonly FieldAccess.StaticField<List<MaskerBase>> Masks =
			FieldAccess.Static<List<MaskerBase>>(typeof(MaskerBase), "_maskerList");
		private static readonly FieldAccess.InstanceField<Remasker, bool> Inside =
			FieldAccess.Instance<Remasker, bool>("isInside");
		private static readonly FieldAccess.InstanceField<Remasker, bool> HazardDisabled =
			FieldAccess.Instance<Remasker, bool>("hazardDisabled");
		private static readonly FieldAccess.InstanceField<Remasker, bool> HazardEndInside =
			FieldAccess.Instance<Remasker, bool>("hazardEndIsInside");
		private static readonly FieldAccess.InstanceField<Remasker, HeroController> NativeHero =
			FieldAccess.Instance<Remasker, HeroController>("hc");
		private static readonly Action<Remasker> Entered =
			FieldAccess.OpenMethod<Action<Remasker>>(typeof(Remasker), "Entered");
		private static readonly Action<Remasker, bool> Exited =
			FieldAccess.OpenMethod<Action<Remasker, bool>>(typeof(Remasker), "Exited", typeof(bool));
		private static readonly ConditionalWeakTable<Remasker, Shape> Shapes = new();

		/// <summary>
		/// Active only in a ready, visible room outside cinematics, with at least one guest (Index
		/// above 0) requested and ready.
		/// </summary>
		private static bool Sharing(LocalSession s) {
			if (!s.RoomReady || !TransitionLifetimes.KeepRoomVisible(s) ||
				GameCameras.SilentInstance && GameCameras.SilentInstance.IsInCinematic
			) {
				return false;
			}
			foreach (PlayerSlot p in s.Slots) {
				if (p.Index > 0 && p.Requested && p.Ready) {
					return true;
				}
			}
			return false;
		}
		private static bool Present(LocalSession s, PlayerSlot p) {
			return p.Requested &&
				p.Alive &&
				!p.WaitingForExit &&
				!s.Rescue.IsGhost(p) &&
				s.IsCurrent(p) &&
				!p.Hero.cState.hazardDeath &&
				!p.Hero.cState.hazardRespawning;
		}
		/// <summary>
		/// An ignored layer pair never overlaps. A disabled collider or unsimulated body falls back
		/// to a point test at the collider's centre; otherwise the bounds are pre-checked and
		/// Distance must be zero or less.
		/// </summary>
		private static bool Overlaps(Collider2D trigger, PlayerSlot p) {
			Collider2D hero = p.Hero.GetComponent<Collider2D>();
			if (!hero ||
				Physics2D.GetIgnoreLayerCollision(
					trigger.gameObject.layer,
					hero.gameObject.layer
				)
			) {
				return false;
			}
			if (!hero.enabled || !p.Hero.Body.simulated) {
				return trigger.OverlapPoint(hero.transform.TransformPoint(hero.offset));
			}
			// Allocation-free AABB rejection skips the distance query for pairs that cannot touch.
			Bounds boundsA = trigger.bounds, boundsB = hero.bounds;
			if (boundsA.min.x > boundsB.max.x || boundsA.max.x < boundsB.min.x ||
				boundsA.min.y > boundsB.max.y || boundsA.max.y < boundsB.min.y
			) {
				return false;
			}
			ColliderDistance2D distance = trigger.Distance(hero);
			return distance.isValid && distance.distance <= 0f;
		}
		/// <summary>
		/// Sets bit Index per overlapping present player, so players 0 and 2 give 0x05; returns
		/// false when the mask has no enabled trigger.
		/// </summary>
		private static bool Measure(LocalSession s, Remasker mask, out int occupants) {
			occupants = 0;
			bool any = false;
			foreach (Collider2D trigger in Shapes.GetValue(mask, m => new Shape(m)).Colliders) {
				if (!trigger || !trigger.isTrigger || !trigger.enabled) continue;
				any = true;
				foreach (PlayerSlot p in s.Slots) {
					if (Present(s, p) && Overlaps(trigger, p)) {
						occupants |= 1 << p.Index;
					}
				}
			}
			return any;
		}
		/// <summary>
		/// Non-player contacts and unbound sessions pass, and retired bodies are refused. In a
		/// shared room, entering needs a present player, and exiting passes only when no player
		/// remains inside.
		/// </summary>
		internal static bool AllowContact(LocalSession s, Remasker mask, Collider2D other, bool entering) {
			if (s is not { Bound: true } || !other || !other.CompareTag("Player")) {
				return true;
			}
			if (s.RetiredSource(other.gameObject)) {
				return false;
			}
			PlayerSlot p;
			if (mask.gameObject.scene.handle == s.RoomHandle && Sharing(s) &&
				(p = s.Resolve(other)) != null
			) {
				return entering ? Present(s, p) : !Measure(s, mask, out int occupants) || occupants == 0;
			}
			return true;
		}
		internal static void Tick(LocalSession s) {
			if (!Sharing(s)) {
				return;
			}
			// Walked backward over the live masker list.
			List<MaskerBase> masks = Masks.Get();
			for (int i = masks.Count - 1; i >= 0; i--) {
				if (masks[i] is not Remasker mask ||
					!mask ||
					!mask.isActiveAndEnabled ||
					mask.gameObject.scene.handle != s.RoomHandle
				) {
					continue;
				}
				if (!Measure(s, mask, out int occupied)) continue;
				bool inside = occupied != 0;
				// While hazard-disabled, only the end state is recorded for later.
				if (HazardDisabled.Get(mask)) {
					HazardEndInside.Set(mask, inside);
					continue;
				}
				if (inside == Inside.Get(mask)) continue;
				HeroController hero = NativeHero.Get(mask);
				// Skips masks whose hero is missing or in hazard death.
				if (!hero || hero.cState.hazardDeath) {
					continue;
				}
				if (inside) Entered(mask);
				else Exited(mask, false);
				if (s.FlowDiagnosticsEnabled) {
					s.TryReportFlow(
						"room-mask",
						$"room={s.RoomName} mask={mask.name} occupants=0x{occupied:X2}"
					);
				}
			}
		}
	}
}
