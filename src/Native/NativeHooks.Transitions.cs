/*
 * Keeps door transitions and their fades tied to the player that used the door. Door entry,
 * disable, scene-change and animation calls open a TransitionLifetimes scope in a prefix, and
 * DoorScopeFinalizer disposes it. Postfixes wrap the returned coroutines, and transpilers reroute
 * the hero lookup, the fade draw and the sequence's inner steps. Fsm event and state hooks let the
 * session filter or observe events before PlayMaker handles them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;
using Object=UnityEngine.Object;

namespace Cyrorix.Silksong.Native {
  internal sealed partial class NativeHooks {
    /// <summary>
    /// The nested routine and completion types are located by name with Single, so installation
    /// throws if none or several match.
    /// </summary>
    void InstallTransitionLifetimes() {
      Named(typeof(Fsm),nameof(Fsm.ProcessEvent),nameof(DoorFadeEventPrefix),
          null,nameof(FsmDispatchFinalizer));
      Named(typeof(Fsm),nameof(Fsm.SetState),nameof(DoorFadeStatePrefix),null,null);
      Patch(typeof(CameraFade).GetMethod(nameof(CameraFade.DrawGUI)),null,null,null,
          nameof(WaitingCameraFadeTranspiler));
      Named(typeof(Remasker),"OnTriggerEnter2D",nameof(RoomMaskEnterPrefix),
          null,null);
      Named(typeof(Remasker),"OnTriggerExit2D",nameof(RoomMaskExitPrefix),
          null,null);
      Named(typeof(InteractableBase),nameof(InteractableBase.Deactivate),
          nameof(DoorSourcePrefix),null,nameof(ScopeFinalizer));
      const BindingFlags flags=BindingFlags.Instance|BindingFlags.Public|
        BindingFlags.NonPublic;
      Patch(typeof(InteractableBase).GetProperty(nameof(InteractableBase.IsDisabled),
          flags).SetMethod,nameof(DoorSourceChangedPrefix),null,null,null);
      Named(typeof(TransitionPoint),nameof(TransitionPoint.EnterDoorSequence),
          nameof(DoorScopePrefix),nameof(DoorRoutinePostfix),nameof(DoorScopeFinalizer));
      Named(typeof(TransitionPointDoorAnim),nameof(TransitionPointDoorAnim.DoorEnterAnimRoutine),
          nameof(DoorAnimationPrefix),nameof(DoorAnimationPostfix),
          nameof(DoorScopeFinalizer));
      Patch(typeof(TransitionPoint).GetMethod(nameof(TransitionPoint.OnDisable),flags),
          nameof(DoorDisablePrefix),null,nameof(DoorScopeFinalizer),
          nameof(DoorDisableTranspiler));
      Patch(typeof(TransitionPoint).GetMethod(nameof(TransitionPoint.DoSceneTransition),flags),
          nameof(DoorScenePrefix),null,nameof(DoorScopeFinalizer),
          nameof(DoorSceneTranspiler));
      var route=typeof(TransitionPoint).GetNestedTypes(BindingFlags.NonPublic)
        .Single(type=>type.Name.StartsWith("<EnterDoorSequence>",StringComparison.Ordinal));
      Patch(route.GetMethod("MoveNext",flags),null,null,null,nameof(DoorMoveTranspiler));
      var completion=typeof(TransitionPoint).GetNestedTypes(BindingFlags.NonPublic)
        .Single(type=>type.GetMethods(flags).Any(method=>
          method.Name=="<DoSceneTransition>b__1"));
      Patch(completion.GetMethod("<DoSceneTransition>b__1",flags),null,null,null,
          nameof(DoorCompletionTranspiler));
    }

    /// <summary>
    /// Returning false skips the Remasker's own contact handling when AllowContact rejects the
    /// collider; the final argument distinguishes entry from exit.
    /// </summary>
    static bool RoomMaskEnterPrefix(Remasker __instance,Collider2D __0) =>
      PartyRoomMasks.AllowContact(LocalSession.Active,__instance,__0,true);

    static bool RoomMaskExitPrefix(Remasker __instance,Collider2D __0) =>
      PartyRoomMasks.AllowContact(LocalSession.Active,__instance,__0,false);

    /// <summary>
    /// Swaps the single GUI.Label call in CameraFade.DrawGUI for DrawCameraFade, loading this as
    /// the fourth argument after the three already stacked; exception-block ends move to the call
    /// so the try region still covers both instructions.
    /// </summary>
    internal static IEnumerable<CodeInstruction> WaitingCameraFadeTranspiler(
        IEnumerable<CodeInstruction> instructions) {
      var draw=typeof(GUI).GetMethod(nameof(GUI.Label),
          new[]{typeof(Rect),typeof(Texture),typeof(GUIStyle)});
      var found=0;
      foreach (var row in instructions) {
        if (!row.Calls(draw)) { yield return row; continue; }
        var value=new CodeInstruction(row){opcode=OpCodes.Ldarg_0,operand=null};
        value.blocks.Clear();
        var call=new CodeInstruction(OpCodes.Call,Callback(nameof(DrawCameraFade)));
        foreach (var block in row.blocks) {
          if (block.blockType==ExceptionBlockType.EndExceptionBlock)
            call.blocks.Add(block);
          else value.blocks.Add(block);
        }
        yield return value; yield return call; found++;
      }
      if (found!=1) throw new InvalidOperationException(
        "Native camera fade draw changed: "+found);
    }


    /// <summary>
    /// On a failed transition start the unstarted world is rejected; a cleanup failure is joined
    /// with the original error, and the lease is closed in either case.
    /// </summary>
    static Exception BeginTransitionFinalizer(GameManager __instance,
        Exception __exception,NativeContext.Lease __state) {
      try {
        if (__exception!=null) TransitionLifetimes.RejectUnstartedWorld(__instance);
      } catch (Exception cleanup) {
        __exception=RoutineErrors.Join("Door world start cleanup failed.",
          __exception,cleanup);
      }
      return ScopeFinalizer(__exception,__state);
    }

    static void DoorScopePrefix(TransitionPoint __instance,out TransitionLifetimes.Scope __state) {
      __state=TransitionLifetimes.Enter(__instance,false);
    }

    /// <summary>
    /// Only the OnDisable path passes true to Enter.
    /// </summary>
    static void DoorDisablePrefix(TransitionPoint __instance,
        out TransitionLifetimes.Scope __state) {
      __state=TransitionLifetimes.Enter(__instance,true);
    }

    static void DoorScenePrefix(TransitionPoint __instance,ref bool doFade,
        out TransitionLifetimes.Scope __state) {
      __state=TransitionLifetimes.Enter(__instance,false);
      // If PrepareScene throws, the scope just opened is disposed before rethrowing; PrepareScene
      // may change doFade before the original runs.
      try { TransitionLifetimes.PrepareScene(ref doFade); }
      catch { __state.Dispose(); throw; }
    }

    /// <summary>
    /// A null scope is tolerated, and a dispose failure is joined with any exception from the
    /// original rather than replacing it.
    /// </summary>
    static Exception DoorScopeFinalizer(Exception __exception,
        TransitionLifetimes.Scope __state) {
      try { __state?.Dispose(); }
      catch (Exception cleanup) {
        return RoutineErrors.Join("Native door callback cleanup failed.",
            __exception,cleanup);
      }
      return __exception;
    }

    /// <summary>
    /// With an active session, the door routine's enumerator is replaced by the session lifetimes
    /// wrapper around it.
    /// </summary>
    static void DoorRoutinePostfix(TransitionPoint __instance,
        ref IEnumerator __result) {
      var session=LocalSession.Active;
      if (session!=null && __result!=null)
        __result=session.Transitions.Lifetimes.Wrap(__instance,__result);
    }

    static void DoorAnimationPrefix(TransitionPointDoorAnim __instance,
        out TransitionLifetimes.Scope __state) {
      __state=TransitionLifetimes.EnterAnimation(__instance);
    }

    static void DoorAnimationPostfix(TransitionPointDoorAnim __instance,
        ref IEnumerator __result) {
      if (LocalSession.Active!=null && __result!=null)
        __result=TransitionLifetimes.WrapAnimation(__instance,__result);
    }

    static HeroController DoorCleanupHero(TransitionPoint source) =>
      TransitionLifetimes.CleanupHero(source);

    /// <summary>
    /// The dispatch stack is captured first so FsmDispatchFinalizer has it even when the event is
    /// dropped. Checks run in order and each false return drops the event: HORNET CAUGHT when
    /// GrandMotherSilk.Capture refuses, HERO DAMAGED from a disallowed trap bench, ENTER on an FSM
    /// that Coal owns, then waiting fades, steam wounds, foreign trap notices and guest needolin
    /// locks.
    /// </summary>
    static bool DoorFadeEventPrefix(Fsm __instance,FsmEvent fsmEvent,
        FsmEventData eventData,out FsmDispatchScope __state) {
      __state=new FsmDispatchScope{Stack=FsmStackBoundary.Capture()};
      var session = LocalSession.Active;
      var eventName = fsmEvent?.Name;
      if (eventName == "HORNET CAUGHT" && !GrandMotherSilk.Capture(session, __instance))
        return false;
      if (eventName == "HERO DAMAGED" && session?.Benches?.AllowsTrapBenchDamage(__instance) == false)
        return false;
      if (eventName == "ENTER" && session?.Coal?.Owns(__instance) == true)
        return false;
      if (TransitionLifetimes.SuppressWaitingFade(session,__instance,eventName))
        return false;
      TransitionLifetimes.ObserveFade(__instance,fsmEvent);
      if (SuppressCoopSteamWound(session,__instance,eventName)) return false;
      if (ForeignTrapNotification(session,__instance,eventName)) return false;
      if (SuppressGuestGateNeedolinLock(session,__instance,eventName)) return false;
      // Only PollenEvent on the PollenWound FSM is routed; RoutePollenProcess decides whether it
      // runs and may place a lease in the dispatch scope.
      return eventName!=PollenEvent || __instance.Name!=PollenWound ||
        RoutePollenProcess(session,__instance,eventData,out __state.Lease);
    }

    static void DoorFadeStatePrefix(Fsm __instance) =>
      TransitionLifetimes.ObserveFadeState(__instance);

    /// <summary>
    /// SourceChanged is reported first for every interactable. Known transition points run
    /// Deactivate under their recorded owner and skip it when none is recorded; other interactables
    /// use the general ScopePrefix.
    /// </summary>
    static bool DoorSourcePrefix(InteractableBase __instance,
        MethodBase __originalMethod,out NativeContext.Lease __state) {
      TransitionLifetimes.SourceChanged(__instance);
      __state=default;
      if (__instance is TransitionPoint source &&
          TransitionLifetimes.Known(source)) {
        var session=LocalSession.Active;
        var owner=session?.Transitions?.Lifetimes.For(source);
        if (owner==null) return false;
        __state=session.Context.Enter(owner,false);
        return true;
      }
      return ScopePrefix(__instance,__originalMethod,out __state);
    }

    static void DoorSourceChangedPrefix(InteractableBase __instance) =>
      TransitionLifetimes.SourceChanged(__instance);

    /// <summary>
    /// Replaces the single HeroController.instance read in OnDisable with DoorCleanupHero(this),
    /// letting TransitionLifetimes choose the hero; labels stay on the load and all exception
    /// blocks move to the call.
    /// </summary>
    internal static IEnumerable<CodeInstruction> DoorDisableTranspiler(
        IEnumerable<CodeInstruction> instructions) {
      var matches=0;
      foreach (var row in instructions) {
        if (row.Calls(typeof(HeroController).GetProperty(
            nameof(HeroController.instance)).GetMethod)) {
          var source=new CodeInstruction(row){opcode=OpCodes.Ldarg_0,operand=null};
          source.blocks.Clear();
          yield return source;
          var call=new CodeInstruction(OpCodes.Call,Callback(nameof(DoorCleanupHero)));
          call.blocks.AddRange(row.blocks);
          yield return call;
          matches++;
        } else yield return row;
      }
      if (matches!=1) throw new InvalidOperationException(
        "Door OnDisable hero lookup changed.");
    }
  }
}
