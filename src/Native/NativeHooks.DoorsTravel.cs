/*
 * Harmony patches and helpers that route the game's door transitions, travel-menu input,
 * message-box flags and updraft wind calls to the right player. Transpilers swap specific native
 * calls for static redirects and throw when an expected call count differs, so a reshaped game
 * method fails to patch instead of being half rewritten. Prefixes pass a NativeContext.Lease
 * through Harmony's __state so the matching finalizer or postfix sees the same scope, and the
 * travel prefixes dispose a lease they took before rethrowing. Updraft handling centres on the
 * shared updraftContact: the prefix, scope and target helpers act on it only when the running FSM
 * action is that contact's own EnterUpdraft or ExitUpdraft call. Per-hero WindDiagnostic records
 * kept in WindDiagnostics let the postfix and the acceleration path report each rise once, and
 * again after a change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
	internal sealed partial class NativeHooks : IDisposable
	{
		/// <summary>
		/// Rewrites a door method's IL. The ReceivedEvent subscription becomes
		/// TransitionLifetimes.Subscribe, the three-argument SendEventToGameObject call becomes
		/// TransitionLifetimes.Send, and the CanActivateFunc store is routed through
		/// GuardSceneReadiness. In each swap the receiver and arguments already on the stack become
		/// the static method's arguments. Copying the instruction keeps its labels and exception
		/// blocks, so branches still land on it. Because this is an iterator, the final count check
		/// throws only once Harmony has read every instruction, which fails the patch.
		/// </summary>
		internal static IEnumerable<CodeInstruction> DoorSceneTranspiler(
			IEnumerable<CodeInstruction> instructions)
		{
			// Only the subscription and the readiness store are counted; Send calls may appear any
			// number of times, including none.
			int count = 0, readiness = 0;
			foreach (CodeInstruction instruction in instructions)
			{
				if (instruction.Calls(
						typeof(EventBase).GetEvent("ReceivedEvent").AddMethod))
				{
					yield return new CodeInstruction(instruction)
					{
						opcode = OpCodes.Call,
						operand = typeof(TransitionLifetimes).GetMethod(
							"Subscribe", BindingFlags.NonPublic | BindingFlags.Static)
					};
					count++;
					continue;
				}
				if (instruction.Calls(typeof(FSMUtility).GetMethod(
						"SendEventToGameObject",
						new[] { typeof(GameObject), typeof(string), typeof(bool) })))
				{
					yield return new CodeInstruction(instruction)
					{
						opcode = OpCodes.Call,
						operand = typeof(TransitionLifetimes).GetMethod(
							"Send", BindingFlags.NonPublic | BindingFlags.Static)
					}; continue;
				}
				// Preserve the game's Func assignment; only gate its readiness.
				if (instruction.opcode == OpCodes.Stfld &&
						instruction.operand is FieldInfo field &&
						field.Name == "CanActivateFunc" &&
						field.DeclaringType?.DeclaringType == typeof(TransitionPoint) &&
						field.FieldType == typeof(Func<bool>))
				{
					// The Func on the stack passes through GuardSceneReadiness, and its return
					// value is what the re-emitted stfld stores, so the game's assignment is kept
					// but wrapped. The call takes over the original labels, so the fresh stfld
					// below has none.
					yield return new CodeInstruction(instruction)
					{
						opcode = OpCodes.Call,
						operand = typeof(TransitionLifetimes).GetMethod(
							"GuardSceneReadiness", BindingFlags.NonPublic | BindingFlags.Static)
					};
					yield return new CodeInstruction(OpCodes.Stfld, field);
					readiness++;
					continue;
				}
				yield return instruction;
			}
			// Exactly one of each is required; zero or two means the game method's shape changed.
			if (count != 1 || readiness != 1)
				throw new InvalidOperationException(
					"Door completion registration or readiness changed.");
		}
		/// <summary>
		/// Swaps the single ResetSceneExitedStates() call for TransitionLifetimes.ResetExited, with
		/// the hero receiver becoming its argument; any other count throws once enumeration ends.
		/// </summary>
		internal static IEnumerable<CodeInstruction> DoorCompletionTranspiler(
			IEnumerable<CodeInstruction> instructions)
		{
			int count = 0;
			foreach (CodeInstruction instruction in instructions)
			{
				if (instruction.Calls(typeof(HeroController).GetMethod(
						"ResetSceneExitedStates", new Type[0])))
				{
					yield return new CodeInstruction(instruction)
					{
						opcode = OpCodes.Call,
						operand = typeof(TransitionLifetimes).GetMethod(
							"ResetExited", BindingFlags.NonPublic | BindingFlags.Static)
					};
					count++;
				}
				else yield return instruction;
			}
			if (count != 1)
				throw new InvalidOperationException("Door completion hero reset changed.");
		}
		/// <summary>
		/// Returning false skips the original when InventoryScopePrefix refuses the scope.
		/// Otherwise the lease and the footer entered for this pane travel together in __state to
		/// TravelPaneFooterFinalizer. Without an active session or transports, the footer is the
		/// default value.
		/// </summary>
		private static bool TravelPaneFooterPrefix(
			InventoryPaneStandalone __instance, out TravelPaneScope __state)
		{
			// Set first so the finalizer sees an empty scope when the prefix refuses or throws.
			__state = default(TravelPaneScope);
			NativeContext.Lease fence;
			if (!InventoryScopePrefix(__instance, out fence))
				return false;
			try
			{
				__state = new TravelPaneScope(fence,
					LocalSession.Active?.Transports?.Menus.EnterPaneFooter(__instance)
					?? default(TravelMenus.PaneFooter));
				return true;
			}
			catch
			{
				// The lease is not yet in __state, so it is released here before rethrowing.
				fence.Dispose();
				throw;
			}
		}
		/// <summary>
		/// Finishes the footer before ScopeFinalizer releases the lease. A cleanup error is
		/// returned alone when the original succeeded, or joined with the original's exception, so
		/// neither is lost.
		/// </summary>
		private static Exception TravelPaneFooterFinalizer(Exception __exception,
			TravelPaneScope __state)
		{
			try { __state.Footer.Finish(); }
			catch (Exception error)
			{
				__exception = __exception == null ? error :
					RoutineErrors.Join("Travel pane footer cleanup failed.",
						__exception, error);
			}
			return ScopeFinalizer(__exception, __state.Lease);
		}
		/// <summary>
		/// Decides whether a travel list item's original method runs. Items with no activation fall
		/// to the shared inventory scope, unless they are known readers, which are suppressed. An
		/// item with a pending activation runs only under its initiator's context, and that lease
		/// is left in __state only when the original will run.
		/// </summary>
		private static bool TravelItemPrefix(UISelectionListItem __instance,
			System.Reflection.MethodBase __originalMethod,
			out NativeContext.Lease __state)
		{
			__state = default(NativeContext.Lease);
			LocalSession s = LocalSession.Active;
			if (s?.Transports == null) return true;
			TravelMenus.Activation action = s.Transports.Menus.Input(__instance);
			if (action == null)
			{
				if (s.Transports.Menus.KnownItemReader(__instance)) return false;
				return InventoryScopePrefix(__instance, out __state);
			}
			// The original's name tells Submit apart from the other routed methods.
			if (!s.NativeStateCurrent ||
					!action.SelectionAllowed(__originalMethod.Name == "Submit",
						__instance)) return false;
			__state = s.Context.Enter(action.Initiator, false);
			try
			{
				// Entering the context can change state, so session identity, native state and the
				// selection are checked again after it.
				if (ReferenceEquals(LocalSession.Active, s) &&
						s.NativeStateCurrent && action.SelectionCurrent(__instance))
					return true;
			}
			catch { __state.Dispose(); __state = default(NativeContext.Lease); throw; }
			// A failed recheck releases the lease and clears __state so no later hook sees it.
			__state.Dispose(); __state = default(NativeContext.Lease);
			return false;
		}
		/// <summary>
		/// Patches the message proxy's SetIsInMsg and the static setters of
		/// CollectableItemPickup.IsPickupPaused and InventoryPaneInput.IsInputBlocked;
		/// GetSetMethod(true) finds the setter even when it is not public.
		/// </summary>
		private void InstallUiMessages()
		{
			Patch(typeof(UIMsgProxy).GetMethod("SetIsInMsg",
				BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
				"UiMessageStatePrefix");
			foreach (Type type in new[] { typeof(CollectableItemPickup), typeof(InventoryPaneInput) })
			{
				Patch(type.GetProperty(
					type == typeof(CollectableItemPickup) ? "IsPickupPaused" : "IsInputBlocked",
					BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
						.GetSetMethod(true), "UiMessageFlagPrefix");
			}
		}
		private static bool UiMessageStatePrefix(UIMsgProxy __instance, bool value)
		{
			// UiMessages.State's result decides whether the game's own SetIsInMsg runs.
			return UiMessages.State(__instance, value);
		}
		/// <summary>
		/// Because value is passed by ref, ForeignFlag can change the bool before the setter stores
		/// it; the flag passed tells the pickup setter from the input one.
		/// </summary>
		private static void UiMessageFlagPrefix(MethodBase __originalMethod,
			ref bool value)
		{
			UiMessages.ForeignFlag(LocalSession.Active,
				__originalMethod.DeclaringType == typeof(CollectableItemPickup), ref value);
		}
		private static void BlockerTracePostfix(HeroController __instance, object blocker,
			MethodBase __originalMethod, bool __runOriginal, BlockerScope __state)
		{
			// Skipped when a prefix suppressed the original, so Confirm and the record happen only
			// for a blocker change that actually ran; the method name marks an add versus a
			// removal.
			if (__runOriginal)
			{
				__state.Confirm?.Invoke();
				UiMessages.Blocker(__instance, blocker,
					__originalMethod.Name == "AddInputBlocker");
			}
		}

		/// <summary>
		/// True only for a player who is not down, suspended or waiting to exit, has an empty Error
		/// and has health above zero.
		/// </summary>
		internal static bool UpdraftMovementAvailable(PlayerSlot p)
		{
			return !p.Down && !p.Suspended && !p.WaitingForExit && p.Error.Length == 0 &&
				p.Data.health > 0;
		}
		/// <summary>
		/// Finds the hero updraft call an FSM action makes, in three forms: CallMethodProper aimed
		/// at HeroController, SendMessage's function name, or HeroControllerMethods' enum value.
		/// Returns EnterUpdraft or ExitUpdraft, or null for any other action or method.
		/// </summary>
		internal static string UpdraftMethod(FsmStateAction action)
		{
			string method;
			switch (action)
			{
			case CallMethodProper proper when proper.behaviour?.Value == "HeroController":
				method = proper.methodName?.Value;
				break;
			case SendMessage send:
				method = send.functionCall?.FunctionName;
				break;
			case HeroControllerMethods heroMethod:
				method = heroMethod.method.ToString();
				break;
			default:
				method = null;
				break;
			}
			return method == "EnterUpdraft" || method == "ExitUpdraft" ? method : null;
		}
		/// <summary>
		/// Reports whether any action in any state of the FSM calls EnterUpdraft (exit false) or
		/// ExitUpdraft (exit true). One pass finds both answers, but the result is cached in
		/// UpdraftProfiles only once the FSM is initialized, so an early scan is repeated later.
		/// </summary>
		internal static bool UpdraftAuthored(Fsm source, bool exit)
		{
			if (!UpdraftProfiles.TryGetValue(source, out UpdraftProfile profile))
			{
				bool enter = false, exited = false;
				foreach (FsmState state in source.States ?? Array.Empty<FsmState>())
				foreach (FsmStateAction action in state.Actions ?? Array.Empty<FsmStateAction>())
				{
					string name = UpdraftMethod(action);
					enter |= name == "EnterUpdraft";
					exited |= name == "ExitUpdraft";
				}
				profile = new UpdraftProfile(enter, exited);
				if (source.Initialized) UpdraftProfiles.Add(source, profile);
			}
			return exit ? profile.Exit : profile.Enter;
		}
		/// <summary>
		/// Three outcomes. A retired actor's body is rejected. A collider that is not a player
		/// body, or has no player, passes through as Ordinary. A player body is routed only if the
		/// session accepts work and the player is ready, requested, current and permitted. For
		/// example, a current, ready player whose permitted flag is false gets Reject, not
		/// Ordinary.
		/// </summary>
		internal static UpdraftAdmission ClassifyUpdraftBody(LocalSession s, PlayerSlot p,
			bool body, bool retiredBody, bool permitted)
		{
			if (retiredBody) return UpdraftAdmission.Reject;
			if (!body || p == null) return UpdraftAdmission.Ordinary;
			bool route = s.AcceptsNewWork && p.Ready && p.Requested && s.IsCurrent(p) &&
				permitted;
			return route ? UpdraftAdmission.Route : UpdraftAdmission.Reject;
		}
		/// <summary>
		/// Builds the pending contact for an updraft trigger. When rejected is set, the caller
		/// blocks the contact; a null return without rejection means the game handles it normally.
		/// </summary>
		private static UpdraftContact FindUpdraftContact(LocalSession s, Fsm source,
			object[] args, bool exit, out bool rejected)
		{
			rejected = false;
			// Leaves ordinary handling in these cases: a session that is not bound or has fewer
			// than two players, a missing or destroyed collider argument, an FSM that does not
			// author this direction, a destroyed owner, or an FSM owned by an actor or by a
			// player.
			if (s?.Bound != true || s.Count < 2 || args.Length == 0 ||
					!(args[0] is Collider2D collider) || !collider ||
					!UpdraftAuthored(source, exit) || !source.Owner ||
					ActorFsmOwnership.TryOwner(s, source, out _) ||
					s.Resolve(source.Owner) != null)
				return null;
			PlayerSlot player = s.Resolve(collider);
			bool body = player != null && SteamBodyCollider(player, collider);
			ActorMarker marker = collider.GetComponent<ActorMarker>();
			// A body or HeroBox collider that no longer resolves to a player but comes from a
			// retired source is rejected rather than passed through.
			bool retired = player == null &&
				((marker && marker.IsBody) || collider.GetComponent<HeroBox>()) &&
				s.RetiredSource(collider.gameObject);
			// Exits skip ContactAllowed, so leaving is not gated on contact permission.
			bool permitted = body && player != null && s.AcceptsNewWork &&
				player.Ready && player.Requested && s.IsCurrent(player) &&
				(exit || ContactAllowed(s, player));
			UpdraftAdmission admission = ClassifyUpdraftBody(s, player, body,
				retired, permitted);
			rejected = admission == UpdraftAdmission.Reject;
			if (admission != UpdraftAdmission.Route) return null;
			return new UpdraftContact(s, player, source, exit, collider);
		}
		/// <summary>
		/// Returns false when there is no pending contact or the instance is not its source FSM,
		/// leaving the caller to its own path. Otherwise returns true. allowed is set only when a
		/// lease for the contact's player was entered and the context now names that player; a
		/// stale contact returns true with allowed false and an empty lease.
		/// </summary>
		private static bool TryUpdraftScope(LocalSession s,
			object instance, out bool allowed,
			out NativeContext.Lease lease)
		{
			allowed = false;
			lease = default(NativeContext.Lease);
			UpdraftContact contact = updraftContact;
			if (contact == null || !(instance is Fsm machine) ||
				!ReferenceEquals(contact.Source, machine)) return false;
			if (s != null && contact.Current(s, machine) && s.AcceptsNewWork)
			{
				lease = s.Context.Enter(contact.Player);
				allowed = s.Context.CurrentIdentity && !s.Context.IsTargetSelection &&
					ReferenceEquals(s.Context.Current, contact.Player);
			}
			return true;
		}
		/// <summary>
		/// Uses the same split as TryUpdraftScope: false means this is not the contact's updraft
		/// action. True with a null target means the call is claimed but blocked. The player's hero
		/// object is given only when every check holds, including that the trigger collider is
		/// still the contact's.
		/// </summary>
		private static bool TryUpdraftTarget(Fsm fsm, out GameObject target)
		{
			target = null;
			LocalSession s = LocalSession.Active;
			UpdraftContact contact = updraftContact;
			if (contact == null || !ReferenceEquals(contact.Source, fsm)) return false;
			FsmStateAction action = FsmOrigins.ExecutingAction;
			if (!ReferenceEquals(action?.Fsm, fsm) ||
					UpdraftMethod(action) != (contact.Exit ?
						"ExitUpdraft" : "EnterUpdraft")) return false;
			if (s != null && contact.Matches(s, fsm, action) &&
					(contact.Exit || ContactAllowed(s, contact.Player)) &&
					ReferenceEquals(contact.Collider, fsm.TriggerCollider2D) &&
					s.AcceptsNewWork && s.Context.CurrentIdentity &&
					!s.Context.IsTargetSelection &&
					ReferenceEquals(s.Context.Current, contact.Player))
				target = contact.Player.Hero.gameObject;
			return true;
		}
		/// <summary>
		/// RouteAuthoredWind may consume the call first. Otherwise, when the running FSM action is
		/// the contact's own matching updraft call, a stale contact or an exit with nothing to
		/// leave skips the original. A call aimed at the wrong hero is repeated on the contact's
		/// hero under its context, and the original is skipped. Everything else goes to
		/// ScopePrefix.
		/// </summary>
		private static bool UpdraftNativePrefix(HeroController __instance,
			MethodBase __originalMethod, object[] __args,
			out NativeContext.Lease __state)
		{
			__state = default(NativeContext.Lease);
			LocalSession s = LocalSession.Active;
			UpdraftContact contact = updraftContact;
			if (s?.Bound == true && RouteAuthoredWind(s, contact,
					__originalMethod.Name, __args))
				return false;
			if (contact != null && FsmOrigins.ExecutingAction is FsmStateAction action &&
					ReferenceEquals(action.Fsm, contact.Source) &&
					UpdraftMethod(action) == __originalMethod.Name &&
					__originalMethod.Name == (contact.Exit ?
						"ExitUpdraft" : "EnterUpdraft"))
			{
				if (s == null || !contact.Current(s, contact.Source) ||
					!contact.Exit && !ContactAllowed(s, contact.Player) ||
					!ReferenceEquals(contact.Collider, contact.Source.TriggerCollider2D) ||
					!s.AcceptsNewWork) return false;
				// Example: WindCount 0 and inUpdraft false mean the hero is in no wind, so the
				// exit is dropped.
				if (contact.Exit && !UpdraftExitNeeded(
						WindCount.Get(contact.Player.Hero),
						contact.Player.Hero.cState.inUpdraft)) return false;
				if (!ReferenceEquals(__instance, contact.Player.Hero))
				{
					using (NativeContext.Lease _ = s.Context.Enter(contact.Player))
					{
						if (!s.Context.CurrentIdentity || s.Context.IsTargetSelection ||
							!ReferenceEquals(s.Context.Current, contact.Player)) return false;
						if (contact.Exit) contact.Player.Hero.ExitUpdraft();
						else contact.Player.Hero.EnterUpdraft(
							(float)__args[0]);
						// Tracing is best effort; its failure must not undo the redirected call.
						try
						{
							s.Trace?.RecordLimited("updraft", contact.Player.Index + 1,
								contact.Source.Name,
								"corrected native " + __originalMethod.Name + " receiver");
						}
						catch (Exception) { }
						return false;
					}
				}
			}
			return ScopePrefix(__instance, __originalMethod, out __state);
		}

		/// <summary>
		/// Transpiles both AccelerateToY methods declared on the type so their DoAccelerate call
		/// goes through UpdraftAccelerate.
		/// </summary>
		private void InstallUpdraftAcceleration()
		{
			foreach (string method in new[] { "OnEnter", "OnFixedUpdate" })
			{
				MethodInfo source =
					typeof(AccelerateToY).GetMethod(method,
						BindingFlags.Public | BindingFlags.Instance |
						BindingFlags.DeclaredOnly);
				Patch(source, null, null, null, "UpdraftAccelerationTranspiler");
			}
		}
		/// <summary>
		/// Matches only the umbrella float FSM's Updraft Rise action whose target speed is the
		/// variable named Target Updraft Speed.
		/// </summary>
		internal static bool UpdraftAccelerationAction(AccelerateToY action)
		{
			return action.Fsm?.Name == "Umbrella Float" &&
				action.State?.Name == "Updraft Rise" &&
				action.targetSpeed?.UseVariable == true &&
				action.targetSpeed.Name == "Target Updraft Speed";
		}
		/// <summary>
		/// The return value says whether to continue; player says under whom. True with a null
		/// player means run the game's step as is, because the action is not the updraft rise or
		/// the FSM has no actor owner. False means skip it. Before a player is returned, the
		/// action's cached body and target speed are pointed back at the owner's hero body and the
		/// FSM's variable, and repaired records whether either had to change.
		/// </summary>
		internal static bool PrepareUpdraftAcceleration(LocalSession s, AccelerateToY action,
			out PlayerSlot player, out bool repaired)
		{
			player = null;
			repaired = false;
			if (!UpdraftAccelerationAction(action)) return true;
			Fsm source = action.Fsm;
			if (!ActorFsmOwnership.TryOwner(s, source, out PlayerSlot owner)) return true;
			if (owner == null || !PogoReboundAllowed(s, owner) ||
					!ReferenceEquals(source.ActiveState, action.State)) return false;
			PlayMakerFSM streamer = WindMachine.Get(owner.Hero);
			if (streamer is null || !ReferenceEquals(WindFsm.Get(streamer), source))
				return false;
			Rigidbody2D body = WindHeroBody.Get(owner.Hero);
			if (body is null) return false;
			// Exactly one float named Target Updraft Speed must exist; a second match or none
			// aborts rather than guessing.
			FsmFloat target = null;
			foreach (FsmFloat variable in source.Variables?.FloatVariables ?? Array.Empty<FsmFloat>())
			{
				if (variable.Name != "Target Updraft Speed") continue;
				if (target != null) return false;
				target = variable;
			}
			if (target == null) return false;
			if (!ReferenceEquals(WindActionBody.Get(action), body))
			{
				WindActionBody.Set(action, body);
				repaired = true;
			}
			if (!ReferenceEquals(action.targetSpeed, target))
			{
				action.targetSpeed = target;
				repaired = true;
			}
			player = owner; return true;
		}
		/// <summary>
		/// Replaces the DoAccelerate call in OnEnter and OnFixedUpdate. Outside a bound session of
		/// two or more players, or for other actions, the native step runs unchanged. For the rise
		/// action it runs only under the owner's context, and only while the hero is inside a wind
		/// with a valid speed.
		/// </summary>
		private static void UpdraftAccelerate(AccelerateToY action)
		{
			LocalSession s = LocalSession.Active;
			if (s?.Bound != true || s.Count < 2 || !UpdraftAccelerationAction(action))
			{
				NativeAccelerate(action);
				return;
			}
			if (!PrepareUpdraftAcceleration(s, action, out PlayerSlot p, out bool repaired))
				return;
			if (p == null) { NativeAccelerate(action); return; }
			using (NativeContext.Lease _ = s.Context.Enter(p))
			{
				if (!s.Context.CurrentIdentity || s.Context.IsTargetSelection ||
						!ReferenceEquals(s.Context.Current, p) || !s.NativeIdentityCurrent)
					return;
				if (!WindCanAccelerate(WindCount.Get(p.Hero), p.Hero.cState.inUpdraft,
						action.targetSpeed.Value)) return;
				ExecuteUpdraftAcceleration(s, p, action, repaired, NativeAccelerate);
			}
		}
		/// <summary>
		/// Example: count 1, inside true and speed 0 give false, since a zero speed is invalid.
		/// </summary>
		internal static bool WindCanAccelerate(int count, bool inside, float speed)
		{
			return count > 0 && inside && WindSpeedValid(speed);
		}
		internal static void ExecuteUpdraftAcceleration(LocalSession s, PlayerSlot p,
			AccelerateToY action, bool repaired, Action<AccelerateToY> native)
		{
			// Captured before the native step, so a change to the actor during that step
			// suppresses the report.
			var preparation = new ActorPreparation(s, p);
			native(action);
			if (!preparation.Current || !ReferenceEquals(LocalSession.Active, s) ||
				!s.AcceptsNewWork) return;
			try
			{
				WindDiagnostic d = WindDiagnostics.GetValue(p.Hero,
					_ => new WindDiagnostic());
				// Reports the first rise after each inside/outside change (the postfix clears
				// RiseReported), and again on any rise that needed a repair.
				if (!d.RiseReported || repaired)
				{
					d.RiseReported = true;
					s.TryReportFlow("updraft",
						(repaired ? "repaired cached Updraft Rise body/speed; " :
							"Updraft Rise; ") + "targetSpeed=" + action.targetSpeed.Value +
						" count=" + WindCount.Get(p.Hero), p.Index + 1);
				}
			}
			catch (Exception) { }
		}
		/// <summary>
		/// Builds a full list, so a changed call count throws as soon as the transpiler is called.
		/// The DoAccelerate receiver left on the stack becomes the static callback's argument.
		/// </summary>
		internal static IEnumerable<CodeInstruction> UpdraftAccelerationTranspiler(
			IEnumerable<CodeInstruction> instructions)
		{
			MethodInfo native = typeof(AccelerateToY).GetMethod("DoAccelerate",
				BindingFlags.NonPublic | BindingFlags.Instance);
			List<CodeInstruction> result = new List<CodeInstruction>();
			int count = 0;
			foreach (CodeInstruction instruction in instructions)
			{
				if (instruction.Calls(native))
				{
					result.Add(new CodeInstruction(instruction)
					{
						opcode = OpCodes.Call,
						operand = Callback("UpdraftAccelerate")
					});
					count++; continue;
				}
				result.Add(instruction);
			}
			if (count != 1) throw new InvalidOperationException(
				"Native updraft acceleration call changed: " + count);
			return result;
		}

		/// <summary>
		/// Example: count 0 with inside true gives true; only count 0 with inside false skips the
		/// exit.
		/// </summary>
		internal static bool UpdraftExitNeeded(int count, bool inside)
		{
			return count > 0 || inside;
		}

		/// <summary>
		/// Runs only after the original ran on the hero of the current context player. It clears
		/// NativeSource when the hero has left the wind. On an FSM-driven EnterUpdraft it records
		/// that FSM as the source, unless the session's wind room is syncing. The first call, or
		/// any change in inside state, is reported and re-arms the rise report.
		/// </summary>
		private static void UpdraftNativePostfix(HeroController __instance,
			MethodBase __originalMethod, bool __runOriginal)
		{
			if (!__runOriginal) return;
			LocalSession s = LocalSession.Active;
			PlayerSlot p = s?.Context.Current;
			if (p == null || !ReferenceEquals(p.Hero, __instance) || s?.Bound != true) return;
			try
			{
				bool inside = __instance.cState.inUpdraft;
				WindDiagnostic d = WindDiagnostics.GetValue(__instance,
					_ => new WindDiagnostic());
				if (!inside) d.NativeSource = null;
				else if (__originalMethod.Name == "EnterUpdraft" &&
					FsmOrigins.ExecutingAction is FsmStateAction action &&
					UpdraftMethod(action) == "EnterUpdraft")
				{
					if (!Winds.TryGetValue(s, out WindRoom room) || !room.Syncing)
						d.NativeSource = action.Fsm;
				}
				if (!d.Seen || d.Inside != inside)
				{
					d.Seen = true; d.Inside = inside; d.RiseReported = false;
					s.ReportFlow("updraft", __originalMethod.Name + " inUpdraft=" + inside +
						" count=" + WindCount.Get(__instance) + " fsm=" +
						(FsmOrigins.ExecutingMachine?.Name ?? "native"), p.Index + 1);
				}
				if (s.Trace?.Enabled == true)
					s.Trace.RecordLimited("updraft", p.Index + 1, __originalMethod.Name,
						__originalMethod.Name + " inUpdraft=" + inside);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// A cheap bounds test runs before Distance. The sensor must exist, be active and enabled,
		/// and be a trigger, and the result needs a valid distance that overlaps.
		/// </summary>
		private static bool WindOverlap(Collider2D sensor, Collider2D body)
		{
			if (!sensor || !sensor.isActiveAndEnabled || !sensor.isTrigger ||
				!WindBoundsOverlap(sensor.bounds, body.bounds)) return false;
			ColliderDistance2D distance = sensor.Distance(body);
			return distance.isValid && distance.isOverlapped;
		}

		/// <summary>
		/// The test is inclusive: a.max.x 2 and b.min.x 2 count as overlapping on x.
		/// </summary>
		internal static bool WindBoundsOverlap(Bounds a, Bounds b)
		{
			return a.min.x <= b.max.x && b.min.x <= a.max.x &&
				a.min.y <= b.max.y && b.min.y <= a.max.y;
		}

		/// <summary>
		/// Treats a null or empty name and the listed setup and transition states as not active;
		/// any other state name counts as an active wind.
		/// </summary>
		internal static bool TrackedWindActive(string state)
		{
			bool allowed = state == null || state == "" || state == "Init" ||
				state == "Inactive" || state == "Force Exit" || state == "Activate" ||
				state == "Deactivate";
			return !allowed;
		}

		/// <summary>
		/// Rejects zero, negatives and any value PartyMath.Finite refuses.
		/// </summary>
		internal static bool WindSpeedValid(float speed)
		{
			return PartyMath.Finite(speed) && speed > 0f;
		}

		/// <summary>
		/// A literal parameter gives its own value. A variable parameter is looked up by its stored
		/// name in the FSM, then through NamedVar, and gives 0 when neither resolves, which
		/// WindSpeedValid later rejects.
		/// </summary>
		private static float ReadWindSpeed(Fsm fsm, FsmVar parameter)
		{
			if (!WindUsesVariable.Get(parameter)) return parameter.floatValue;
			string name = WindVariableName.Get(parameter);
			FsmFloat variable = string.IsNullOrEmpty(name) ? null :
				fsm.Variables?.FindFsmFloat(name);
			return variable != null ? variable.Value :
				(parameter.NamedVar as FsmFloat)?.Value ?? 0f;
		}

		/// <summary>
		/// Returns the GameObject variable named Enter Region from the first enabled
		/// CheckTrackTriggerCount that specifies one, or null.
		/// </summary>
		internal static FsmGameObject TrackedWindRegion(Fsm fsm)
		{
			foreach (FsmState state in fsm.States ?? Array.Empty<FsmState>())
			foreach (FsmStateAction action in state.Actions ?? Array.Empty<FsmStateAction>())
			{
				if (!(action is CheckTrackTriggerCount trigger) || !action.Enabled) continue;
				FsmOwnerDefault owner = trigger.target;
				FsmGameObject gameObject;
				if (owner != null && owner.OwnerOption == OwnerDefaultOption.SpecifyGameObject &&
					(gameObject = owner.GameObject) != null &&
					gameObject.Name == "Enter Region") return gameObject;
			}
			return null;
		}

		/// <summary>
		/// Takes the largest valid speed over enabled EnterUpdraft actions. Only two forms count:
		/// CallMethodProper with a single float parameter, and SendMessage with a Float argument;
		/// other forms, such as HeroControllerMethods, are skipped. Example: speeds 8, NaN and 12
		/// give 12; no valid speed gives 0.
		/// </summary>
		internal static float SerializedWindSpeed(Fsm fsm)
		{
			float largest = 0f;
			foreach (FsmState state in fsm.States ?? Array.Empty<FsmState>())
			foreach (FsmStateAction action in state.Actions ?? Array.Empty<FsmStateAction>())
			{
				if (!action.Enabled || UpdraftMethod(action) != "EnterUpdraft") continue;
				float current;
				switch (action)
				{
				case CallMethodProper method when method.parameters != null &&
					method.parameters.Length == 1 &&
					method.parameters[0] is FsmVar parameter &&
					parameter.Type == VariableType.Float:
					current = ReadWindSpeed(fsm, parameter);
					break;
				case SendMessage message when message.functionCall is FunctionCall call &&
					call.ParameterType == "Float" &&
					call.FloatParameter is FsmFloat parameter:
					current = parameter.Value;
					break;
				default:
					continue;
				}
				if (WindSpeedValid(current)) largest = Math.Max(largest, current);
			}
			return largest;
		}

		/// <summary>
		/// Scans at most once every 2 seconds of unscaled time, so pauses and time scale do not
		/// change the rate: a call at 10 sets NextScan to 12, and a call at 11 returns. A
		/// PlayMakerFSM is registered only if it is active in the session's room, not yet in
		/// Volumes, authors both entering and leaving an updraft, and has a valid serialized speed.
		/// </summary>
		private static void DiscoverWind(LocalSession session, WindRoom room)
		{
			float now = Time.unscaledTime;
			if (now < room.NextScan) return;
			room.NextScan = now + 2f;
			foreach (PlayMakerFSM streamer in UnityEngine.Object.FindObjectsByType<PlayMakerFSM>(
				FindObjectsInactive.Exclude, FindObjectsSortMode.None))
			{
				if (streamer == null || !streamer.isActiveAndEnabled ||
					streamer.gameObject.scene.handle != session.RoomHandle) continue;
				Fsm fsm = streamer.Fsm;
				if (fsm == null || room.Volumes.ContainsKey(fsm) ||
					!UpdraftAuthored(fsm, false) || !UpdraftAuthored(fsm, true)) continue;
				float speed = SerializedWindSpeed(fsm);
				if (!WindSpeedValid(speed)) continue;
				RegisterWind(session, room, streamer, speed, null);
			}
		}
	}
}
