/*
 * Harmony prefixes, finalizers and IL transpilers hand each contact or camera step to
 * LocalSession.Active. When no session exists, and in many hooks also when it is not Bound, a
 * prefix returns true so the native method runs unchanged. Otherwise the session's Switches,
 * Contacts, Surfaces, Camera or AbyssWater object decides, and the prefix usually returns false.
 * Hooks that must run native code for one player open a NativeContext lease on a PlayerSlot and
 * pass it through Harmony's __state. Transpilers count the sites they rewrite and throw when the
 * count or layout differs, so a patch is refused rather than half applied.
 */
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
	internal sealed partial class NativeHooks : IDisposable
	{
		/// <summary>
		/// Rewrites the MoveNext of the nested WaitForNotDelayed iterator. It expects exactly two
		/// ProcessList calls, no exception blocks, and a tail of ldnull; stfld delayRoutine;
		/// ldc.i4.0; ret. After each ProcessList call it asks RoutineCurrent about the captured
		/// row. When that returns false, it jumps to the final ldc.i4.0, so the iteration ends
		/// without nulling delayRoutine. The prepended capture runs on every MoveNext entry, so
		/// routine and waited are read again on each resume.
		/// </summary>
		internal static IEnumerable<CodeInstruction> TriggerWaitTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
		{
			List<CodeInstruction> rows = instructions.ToList();
			MethodInfo process = typeof(TriggerEnterEvent).GetMethod("ProcessList", BindingFlags.NonPublic | BindingFlags.Static);
			int[] sites = rows.Select((instruction, index) => new { instruction, index }).Where(x => x.instruction.Calls(process)).Select(x => x.index).ToArray();
			FieldInfo delay = FieldAccess.Field(typeof(TriggerEnterEvent), "delayRoutine");
			// The tail checks make rows[Count-2] a valid jump target that skips only the
			// delayRoutine clear. sites[1] < Count-4 keeps both ProcessList calls ahead of that
			// tail.
			if (sites.Length != 2 || rows.Count < 5 || rows.Any(r => r.blocks.Count != 0) || !(rows[rows.Count - 1].opcode == OpCodes.Ret && rows[rows.Count - 2].opcode == OpCodes.Ldc_I4_0 && rows[rows.Count - 3].opcode == OpCodes.Stfld && Equals(rows[rows.Count - 3].operand, delay) && rows[rows.Count - 4].opcode == OpCodes.Ldnull && sites[1] < rows.Count - 4)) throw new InvalidOperationException("Changed native trigger wait layout.");
			FieldInfo enumerator = FieldAccess.Field(typeof(TriggerEnterEvent).GetNestedTypes(BindingFlags.NonPublic).Single(t => t.Name.StartsWith("<WaitForNotDelayed>", StringComparison.Ordinal)), "<>4__this");
			// Early finishes are ldc.i4.0 followed by ret before the first ProcessList call. The
			// second one must be reached only by falling through from a callvirt plus brtrue, with
			// no labels. The code inserted before it then cannot be jumped over.
			int[] normalFinishes = Enumerable.Range(0, sites[0]).Where(i => rows[i].opcode == OpCodes.Ldc_I4_0 && i + 1 < sites[0] && rows[i + 1].opcode == OpCodes.Ret).ToArray();
			if (normalFinishes.Length != 2 || normalFinishes[1] < 2 || rows[normalFinishes[1] - 2].opcode != OpCodes.Callvirt || (rows[normalFinishes[1] - 1].opcode != OpCodes.Brtrue && rows[normalFinishes[1] - 1].opcode != OpCodes.Brtrue_S) || rows[normalFinishes[1]].labels.Count != 0) throw new InvalidOperationException("Changed native trigger early finish layout.");
			LocalBuilder routine = generator.DeclareLocal(typeof(PartyTriggers.Row));
			LocalBuilder waited = generator.DeclareLocal(typeof(Coroutine));
			Label success = generator.DefineLabel();
			// Labelling the ldc.i4.0 rather than the ret keeps "return false" on the stack for the
			// branch.
			rows[rows.Count - 2].labels.Add(success);
			// The prologue loads the iterator's <>4__this and stores the CaptureTriggerRoutine
			// result in routine. It also snapshots delayRoutine into waited before the body can
			// change it.
			List<CodeInstruction> result = new List<CodeInstruction>(rows.Count + 20) {
				new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, enumerator), new CodeInstruction(OpCodes.Call, Callback("CaptureTriggerRoutine")), new CodeInstruction(OpCodes.Stloc, routine),
				new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, enumerator), new CodeInstruction(OpCodes.Ldfld, delay), new CodeInstruction(OpCodes.Stloc, waited)
			};
			MethodInfo current = typeof(PartyTriggers).GetMethod("RoutineCurrent", BindingFlags.NonPublic | BindingFlags.Static);
			for (int i = 0; i < rows.Count; i++)
			{
				// Just before the guarded early return, ReleaseFinishedTriggerWait receives the
				// owner, the captured row, the snapshotted coroutine and the iterator itself, in
				// that stack order.
				if (i == normalFinishes[1])
				{
					result.Add(new CodeInstruction(OpCodes.Ldarg_0));
					result.Add(new CodeInstruction(OpCodes.Ldfld, enumerator));
					result.Add(new CodeInstruction(OpCodes.Ldloc, routine));
					result.Add(new CodeInstruction(OpCodes.Ldloc, waited));
					result.Add(new CodeInstruction(OpCodes.Ldarg_0));
					result.Add(new CodeInstruction(OpCodes.Call, Callback("ReleaseFinishedTriggerWait")));
				}
				result.Add(rows[i]);
				if (i == sites[0] || i == sites[1])
				{
					result.Add(new CodeInstruction(OpCodes.Ldloc, routine));
					result.Add(new CodeInstruction(OpCodes.Call, current));
					result.Add(new CodeInstruction(OpCodes.Brfalse, success));
				}
			}
			return result;
		}

		/// <summary>
		/// Same guard as TriggerWaitTranspiler, for the activation method. The second ProcessList
		/// call must sit directly before the final ret, and exactly one isDelayingProcessList write
		/// must lie between the two calls. When RoutineCurrent rejects the captured row after the
		/// first call, the branch goes to ret and skips both that write and the second call.
		/// </summary>
		internal static IEnumerable<CodeInstruction> TriggerActivateTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
		{
			List<CodeInstruction> rows = instructions.ToList();
			MethodInfo process = typeof(TriggerEnterEvent).GetMethod("ProcessList", BindingFlags.NonPublic | BindingFlags.Static);
			int[] sites = rows.Select((instruction, index) => new { instruction, index }).Where(x => x.instruction.Calls(process)).Select(x => x.index).ToArray();
			FieldInfo delay = FieldAccess.Field(typeof(TriggerEnterEvent), "isDelayingProcessList");
			if (sites.Length != 2 || rows.Any(r => r.blocks.Count != 0) || rows[rows.Count - 1].opcode != OpCodes.Ret || sites[1] != rows.Count - 2 || rows.Skip(sites[0] + 1).Take(sites[1] - sites[0] - 1).Count(r => r.opcode == OpCodes.Stfld && Equals(r.operand, delay)) != 1) throw new InvalidOperationException("Changed native trigger activation layout.");
			LocalBuilder routine = generator.DeclareLocal(typeof(PartyTriggers.Row)); Label success = generator.DefineLabel(); rows[rows.Count - 1].labels.Add(success);
			MethodInfo current = typeof(PartyTriggers).GetMethod("RoutineCurrent", BindingFlags.NonPublic | BindingFlags.Static);
			List<CodeInstruction> result = new List<CodeInstruction>(rows.Count + 6) { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, Callback("CaptureTriggerRoutine")), new CodeInstruction(OpCodes.Stloc, routine) };
			for (int i = 0; i < rows.Count; i++) { result.Add(rows[i]);
				if (i == sites[0]) { result.Add(new CodeInstruction(OpCodes.Ldloc, routine)); result.Add(new CodeInstruction(OpCodes.Call, current)); result.Add(new CodeInstruction(OpCodes.Brfalse, success)); } }
			return result;
		}

		/// <summary>
		/// The colliding collider enters ContactOrigin before WorldColliderPrefix runs, and both
		/// leases travel together in __state. If WorldColliderPrefix throws, whatever scope it
		/// produced and the contact are disposed here, because no state reaches the finalizer.
		/// </summary>
		private static bool PlateCollisionPrefix(object __instance, MethodBase __originalMethod, object[] __args, Collision2D collision, out PlateCollisionLease __state)
		{
			var contact = ContactOrigin.Enter(collision.collider); NativeContext.Lease scope = default(NativeContext.Lease);
			try { bool result = WorldColliderPrefix(__instance, __originalMethod, __args, out scope); __state = new PlateCollisionLease(scope, contact); return result; }
			catch { scope.Dispose(); contact.Dispose(); throw; }
		}
		/// <summary>
		/// ScopeFinalizer gets a default lease because the real scope lives inside __state. The
		/// finally disposes it even if ScopeFinalizer throws.
		/// </summary>
		private static Exception PlateCollisionFinalizer(Exception __exception, PlateCollisionLease __state) { try { return ScopeFinalizer(__exception, default(NativeContext.Lease)); } finally { __state.Dispose(); } }
		private static bool PlateTouchPrefix(PressurePlateBase __instance, GameObject touchingPlayer, MethodBase __originalMethod)
		{
			LocalSession s = LocalSession.Active; if (s == null || !s.Bound) return true;
			// An enter press that Switches.ConsumePress accepts goes to the native handler. Exits
			// never reach ConsumePress.
			bool exit = __originalMethod.Name == "OnTouchEnd"; if (!exit && s.Switches.ConsumePress(__instance)) return true;
			// The current contact origin is forwarded only when it is a live Collider2D on
			// touchingPlayer itself. Otherwise the player object is passed as the source.
			s.Switches.Touch(__instance, touchingPlayer, ContactOrigin.Current is Collider2D necessary && necessary && necessary.gameObject == touchingPlayer ? (object)necessary : touchingPlayer, exit);
			return false;
		}
		private static bool ButtonTouchPrefix(SimpleButton __instance, Collider2D other, MethodBase __originalMethod)
		{
			// When bound, the native handler is always skipped. A destroyed or null collider is
			// dropped without notifying Switches.
			LocalSession s = LocalSession.Active; if (s == null || !s.Bound) return true; if (other) s.Switches.Touch(__instance, other.gameObject, other, __originalMethod.Name == "OnTriggerExited"); return false;
		}
		/// <summary>
		/// Replaces List.Clear inside the bounce queue. With no session, the list is cleared
		/// normally. With a session, ClearProcessed decides what is removed.
		/// </summary>
		private static void BounceQueueClear(List<(BouncePod, HitInstance)> list)
		{ LocalSession s = LocalSession.Active; if (s == null) list.Clear(); else s.Bounces.ClearProcessed(list); }
		internal static IEnumerable<CodeInstruction> BounceQueueTranspiler(IEnumerable<CodeInstruction> instructions)
		{
			MethodInfo clear = typeof(List<(BouncePod, HitInstance)>).GetMethod("Clear", Type.EmptyTypes), replacement = Callback("BounceQueueClear"); List<CodeInstruction> output = new List<CodeInstruction>(); int replaced = 0;
			// Copying the row keeps its labels and block markers. The static call consumes the
			// same list reference that callvirt Clear did. Exactly two Clear calls must be
			// replaced.
			foreach (CodeInstruction row in instructions) if (row.Calls(clear)) { output.Add(new CodeInstruction(row) { opcode = OpCodes.Call, operand = replacement }); replaced++; } else output.Add(row);
			if (replaced != 2) throw new InvalidOperationException("BouncePod.LateUpdate queue contract changed."); return output;
		}
		private static void CameraInstantPrefix(CameraController __instance, out CameraInstantScope __state)
		{ __state=default(CameraInstantScope); LocalSession s=NativeSession(); if(s==null||!s.Bound||s.CameraPositions==null)return; CameraPositioningPrefix(__instance); NativeContext.Lease lease=s.Context.Enter(s.Primary,false); try{__state=new CameraInstantScope(lease,s.CameraPositions.Instant(__instance));}catch{lease.Dispose();throw;} }
		/// <summary>
		/// Each cleanup step runs even if the one before failed. The patched exception, any Finish
		/// error and any dispose error are merged by Result. The null check on Request covers the
		/// default state left when the prefix returned early.
		/// </summary>
		private static Exception CameraInstantFinalizer(Exception __exception, CameraInstantScope __state) { RoutineErrors errors=default(RoutineErrors); if(__exception!=null)errors.Add(__exception);try{__state.Request?.Finish(__exception);}catch(Exception e){errors.Add(e);}try{__state.Context.Dispose();}catch(Exception e){errors.Add(e);} return errors.Result("Instant camera positioning and cleanup failed."); }
		/// <summary>
		/// These three helpers stand in for native writes. CameraPositioning may take the write for
		/// the iterator. When it returns false, the original SetMode, flag setter or field store is
		/// performed.
		/// </summary>
		private static void CameraPositionMode(CameraController camera, CameraController.CameraMode mode, object iterator) { if (!CameraPositioning.Mode(camera, (int)mode, iterator)) camera.SetMode(mode); }
		private static void CameraPositionFlagWrite(bool value, object iterator) { if (!CameraPositioning.Flag(value, iterator)) CameraPositionFlag.Set(value); }
		private static void CameraPositionHandleWrite(CameraController camera, Coroutine value, object iterator) { if (!CameraPositioning.Handle(camera, value, iterator)) CameraPositionHandle.Set(camera, value); }
		internal static IEnumerable<CodeInstruction> CameraPositionTranspiler(IEnumerable<CodeInstruction> instructions) {
			List<CodeInstruction> result = new List<CodeInstruction>(); int modes = 0, flags = 0, handles = 0;
			// Matches CameraController.SetMode, the IsPositioningCamera setter and stores to
			// positionToHeroCoroutine. Other CameraController calls pass through.
			foreach (CodeInstruction row in instructions) { string helper = null; MethodInfo called = row.operand as MethodInfo; if (called != null && called.DeclaringType == typeof(CameraController)) { if (called.Name == "SetMode") { helper = "CameraPositionMode"; modes++; } else if (called.Name == "set_IsPositioningCamera") { helper = "CameraPositionFlagWrite"; flags++; } } else if (row.opcode == OpCodes.Stfld && Equals(row.operand, FieldAccess.Field(typeof(CameraController), "positionToHeroCoroutine"))) { helper = "CameraPositionHandleWrite"; handles++; }
				// ldarg_0 pushes the iterator as the helper's extra last argument. It inherits the
				// row's labels and opening block markers, so jumps and try starts land before the
				// pushed argument. End-of-block markers move to the call so the protected region
				// still covers it.
				if (helper == null) { result.Add(row); continue; } CodeInstruction copy = new CodeInstruction(row) { opcode = OpCodes.Ldarg_0, operand = null }; copy.blocks.Clear(); CodeInstruction call = new CodeInstruction(OpCodes.Call, typeof(NativeHooks).GetMethod(helper, BindingFlags.NonPublic | BindingFlags.Static)); foreach (ExceptionBlock block in row.blocks) if (block.blockType == ExceptionBlockType.EndExceptionBlock) call.blocks.Add(block); else copy.blocks.Add(block); result.Add(copy); result.Add(call);
			} if (modes != 5 || flags != 1 || handles != 1) throw new InvalidOperationException("Native camera positioning contract changed: " + modes + "/" + flags + "/" + handles); return result;
		}

		private static void CameraPositioningPrefix(CameraController __instance)
		{ LocalSession.Active?.Camera.NativePositioning(__instance); }
		private static void CameraPrefix(CameraController __instance)
		{ LocalSession.Active?.Camera.Prepare(__instance); }
		private static void CameraPostfix(CameraController __instance)
		{ LocalSession.Active?.Camera.Apply(__instance); }
		/// <summary>
		/// Only CameraLockArea instances are filtered. If the collider is gone, RetiredSource
		/// receives null.
		/// </summary>
		private static bool CameraLockContactPrefix(TrackTriggerObjects __instance, Collider2D collision)
		{ LocalSession s=LocalSession.Active; if(!(__instance is CameraLockArea)||s == null || !s.Bound) return true; var source=s.Resolve(collision); return s.Camera.AllowNativeLockContact(source,s.RetiredSource(collision?collision.gameObject:null)); }
		private static bool CameraOffsetContactPrefix(Collider2D collision)
		{ LocalSession s=LocalSession.Active; if(s==null||!s.Bound)return true; var source=s.Resolve(collision); return s.Camera.AllowNativeLockContact(source,s.RetiredSource(collision?collision.gameObject:null)); }
		/// <summary>
		/// Lock areas run with the primary player as the native context. Other areas, or an unbound
		/// session, get a default lease.
		/// </summary>
		private static void CameraLockOwnerPrefix(TrackTriggerObjects __instance, out NativeContext.Lease __state)
		{ LocalSession s=LocalSession.Active; __state=__instance is CameraLockArea&&s != null && s.Bound?s.Context.Enter(s.Primary,false):default(NativeContext.Lease); }
		/// <summary>
		/// Each CameraLockArea gets its own overlap buffer from CameraQueries. Other areas use
		/// NativeTriggerBuffer.Get instead of the shared _tempResults field.
		/// </summary>
		internal static Collider2D[] CameraLockQueryBuffer(TrackTriggerObjects area) { return area is CameraLockArea ? CameraQueries.GetValue(area, _ => new CameraQuery()).Buffer : NativeTriggerBuffer.Get(); }
		/// <summary>
		/// Every read of the static _tempResults is replaced by ldarg_0 plus a
		/// CameraLockQueryBuffer call, keeping labels and block boundaries as in
		/// CameraPositionTranspiler. This method yields lazily, so the zero-replacement throw fires
		/// only when enumeration reaches the end.
		/// </summary>
		internal static IEnumerable<CodeInstruction> CameraLockQueryTranspiler(IEnumerable<CodeInstruction> instructions) { int replaced = 0; foreach (var row in instructions) { if (row.opcode == OpCodes.Ldsfld) { var field = row.operand as FieldInfo; if (field != null && field.DeclaringType == typeof(TrackTriggerObjects) && field.Name == "_tempResults") { var instance = new CodeInstruction(row) { opcode = OpCodes.Ldarg_0, operand = null }; instance.blocks.Clear(); var call = new CodeInstruction(OpCodes.Call, typeof(NativeHooks).GetMethod("CameraLockQueryBuffer", BindingFlags.NonPublic | BindingFlags.Static)); foreach (var block in row.blocks) if (block.blockType == ExceptionBlockType.EndExceptionBlock) call.blocks.Add(block); else instance.blocks.Add(block); yield return instance; yield return call; replaced++; continue; } } yield return row; } if (replaced == 0) throw new InvalidOperationException("Native camera overlap buffer contract changed."); }
		/// <summary>
		/// For walk, hazard and waterfall hooks, a null session makes the ?? fall back to true. The
		/// native method then runs.
		/// </summary>
		private static bool WalkEnter(WalkArea __instance, Collider2D otherCollider)
		{ return LocalSession.Active?.Contacts.Walk(__instance, otherCollider, false)??true; }
		private static bool WalkExit(WalkArea __instance, Collider2D otherCollider)
		{ return LocalSession.Active?.Contacts.Walk(__instance, otherCollider, true)??true; }
		private static void WalkDisable(WalkArea __instance)
		{ LocalSession.Active?.Contacts.DisableWalk(__instance); }
		private static bool HazardPrefix(HazardRespawnTrigger __instance, Collider2D otherCollider)
		{ return LocalSession.Active?.Contacts.Hazard(__instance, otherCollider)??true; }
		private static bool WaterfallEnter(WaterfallRegion __instance, Collider2D other)
		{ return LocalSession.Active?.Contacts.Waterfall(__instance, other, false)??true; }
		private static bool WaterfallExit(WaterfallRegion __instance, Collider2D other)
		{ return LocalSession.Active?.Contacts.Waterfall(__instance, other, true)??true; }
		private static bool WaterfallTick(WaterfallRegion __instance)
		{ return LocalSession.Active?.Contacts.WaterfallTick(__instance)??true; }
		private static bool WaterEnter(SurfaceWaterRegion __instance, Collider2D collision)
		{ return LocalSession.Active?.Surfaces.WaterContact(__instance, collision, false)??true; }
		private static bool WaterExit(SurfaceWaterRegion __instance, Collider2D collision)
		{ return LocalSession.Active?.Surfaces.WaterContact(__instance, collision, true)??true; }
		/// <summary>
		/// The nested finally blocks make sure surface, abyss and maggot cleanup are all tried even
		/// if an earlier call throws. The abyss and maggot steps are skipped when those objects are
		/// null.
		/// </summary>
		private static void WaterDisable(SurfaceWaterRegion __instance)
		{ LocalSession s=LocalSession.Active; if(s==null)return; try{s.Surfaces.DisableWater(__instance);}finally{try{s.AbyssWater?.DisableSurface(__instance);}finally{s.Maggots?.DisableSurface(__instance);}} }
		private static bool WaterReentry(HeroWaterController waterControl, HeroController hero)
		{ return LocalSession.Active?.Surfaces.Reentry(waterControl, hero)??true; }
		/// <summary>
		/// Counts only for the player whose native context is open, falling back to the primary
		/// player, and replaces the native result.
		/// </summary>
		private static bool WaterCount(ref int __result)
		{ LocalSession s=LocalSession.Active;if(s==null)return true; __result=s.Surfaces.InsideCount(s.Context.Current??s.Primary);return false; }
		/// <summary>
		/// A hero without a player slot is skipped if retired. Otherwise it runs natively under the
		/// primary player with the second Enter argument set to true. For a slot's hero, a rejected
		/// Contact skips the native method, and an accepted one runs it under that slot's context.
		/// </summary>
		private static bool AbyssContact(AbyssWater water, HeroController hero, bool exit, out NativeContext.Lease state)
		{ state=default(NativeContext.Lease);LocalSession s=NativeSession(); PartyAbyssWater party=s?.AbyssWater; if(party==null)return true; PlayerSlot slot=party.Player(hero); if(slot==null){if(party.Retired(hero))return false;state=s.Context.Enter(s.Primary,true);return true;} if(!party.Contact(water,slot,exit))return false;state=s.Context.Enter(slot,false);return true; }
		private static bool AbyssEnterPrefix(AbyssWater __instance, HeroController hc, out NativeContext.Lease __state)
		{ return AbyssContact(__instance,hc,false,out __state); }
		private static bool AbyssExitPrefix(AbyssWater __instance, HeroController hc, out NativeContext.Lease __state)
		{ return AbyssContact(__instance,hc,true,out __state); }
		private static void AbyssRoutinePostfix(AbyssWater __instance, ref IEnumerator __result)
		{ PartyAbyssWater party=NativeSession()?.AbyssWater; if(party!=null)__result=party.Wrap(__instance,__result); }
		/// <summary>
		/// Without an abyss party, returns the native AbyssInside field value unchanged.
		/// </summary>
		private static HeroController AbyssHeroRead(AbyssWater host, object routine, Transform target)
		{ PartyAbyssWater party=LocalSession.Active?.AbyssWater; return party==null?(HeroController)AbyssInside.GetValue(host):party.Read(host,routine,target); }
		/// <summary>
		/// Each AbyssInside load finds the host already on the stack. The rewrite pushes the
		/// iterator and its AbyssTarget value, then calls AbyssHeroRead(host, routine, target).
		/// Exactly two loads must be replaced.
		/// </summary>
		internal static IEnumerable<CodeInstruction> AbyssReadTranspiler(IEnumerable<CodeInstruction> instructions)
		{int replaced=0;List<CodeInstruction> result=new List<CodeInstruction>();foreach(var row in instructions){if(row.opcode==OpCodes.Ldfld && Equals(row.operand,AbyssInside)){CodeInstruction instance=new CodeInstruction(row){opcode=OpCodes.Ldarg_0,operand=null};instance.blocks.Clear();var call=new CodeInstruction(OpCodes.Call,Callback("AbyssHeroRead"));foreach(var block in row.blocks)if(block.blockType==ExceptionBlockType.EndExceptionBlock)call.blocks.Add(block);else instance.blocks.Add(block);result.Add(instance);result.Add(new CodeInstruction(OpCodes.Ldarg_0));result.Add(new CodeInstruction(OpCodes.Ldfld,AbyssTarget));result.Add(call);replaced++;}else result.Add(row);} if(replaced!=2)throw new InvalidOperationException("AbyssWater native effect reader contract changed."); return result;}
		private static bool ConveyorEnter(ConveyorZone __instance, Collider2D collision)
		{ return LocalSession.Active?.Surfaces.ConveyorContact(__instance,collision,false)??true; }
		private static bool ConveyorExit(ConveyorZone __instance, Collider2D collision)
		{ return LocalSession.Active?.Surfaces.ConveyorContact(__instance,collision,true)??true; }
		private static void ConveyorDisable(ConveyorZone __instance)
		{ LocalSession.Active?.Surfaces.DisableConveyor(__instance); }
		private static void ConveyorChanged(ConveyorZone __instance)
		{ LocalSession.Active?.Surfaces.ConveyorSpeedChanged(__instance); }
		private static bool PrimaryCameraTarget(CameraTarget __instance)
		{
			// Skips the native method only when a non-primary context (Index 1 or more) is current
			// and this target follows the primary hero. For example, with slot 1 active and the
			// target on the primary hero, the result is false.
			LocalSession s = LocalSession.Active; var current = s?.Context.Current; return s==null || !s.Bound || current == null || current.Index == 0 || !ReferenceEquals(CameraTargetHero.Get(__instance), s.Primary.Hero);
		}
		/// <summary>
		/// Returns false when the source is retired or belongs to a player other than the current
		/// one. A null body opens the primary player's context.
		/// </summary>
		internal static bool CameraTargetMethodScope(LocalSession s, PlayerSlot body, bool retired, out NativeContext.Lease scope)
		{ scope = default(NativeContext.Lease); if (retired || body != null && !s.IsCurrent(body)) return false; scope = s.Context.Enter(body ?? s.Primary, false); return true; }
		private static bool CameraTargetMethodPrefix(CameraTargetMethods __instance, out NativeContext.Lease __state)
		{
			LocalSession s = NativeSession(); __state = default(NativeContext.Lease); if (s == null || !s.Bound) return true;
			// An owner that is null leaves retired false. A destroyed owner, caught by Unity's
			// overloaded bool check, or a retired source marks it retired.
			Fsm fsm = ((FsmStateAction)__instance).Fsm; MonoBehaviour owner = fsm == null ? null : fsm.Owner; bool retired = (object)owner != null && (!owner || s.RetiredSource(owner.gameObject));
			return CameraTargetMethodScope(s, s.Resolve(fsm), retired, out __state);
		}
	}
}
