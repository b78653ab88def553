/*
 * Hooks shrine skill equips and screen fades. The AutoEquipTool transpiler routes its AutoEquip
 * call through ShrineAutoEquip, which records a skill together with its action before equipping.
 * The Fade prefix lets the shrine tracker observe each fade colour and holds back opaque
 * transition-point fades while the door fade is delayed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Cyrorix.Silksong.Native {
  internal sealed partial class NativeHooks : IDisposable {
    void InstallShrineSkills() {
      Patch(typeof(AutoEquipTool).GetMethod("OnEnter"), null, null, null,
        nameof(ShrineAutoEquipTranspiler));
      Named(typeof(ScreenFaderUtils), nameof(ScreenFaderUtils.Fade),
        nameof(ShrineFadePrefix), null, null);
    }

    static bool ShrineFadePrefix(Color __1) {
      var session=NativeSession();
      var action=FsmOrigins.ExecutingAction;
      // Alpha of 0.995 and above counts as a full blackout; only those, coming from an FSM on a
      // TransitionPoint object, are skipped.
      if (__1.a>=0.995f && TransitionLifetimes.DelayWaitingFade(session) &&
          action?.Fsm?.GameObject &&
          action.Fsm.GameObject.GetComponent<TransitionPoint>()) {
        session.TryReportFlow("exit-fade",
          "deferred a transition point's screen fade during the exit ballot", 0);
        return false;
      }
      session?.ShrineSkills?.ObserveFade(__1,action);
      return true;
    }

    static void ShrineAutoEquip(ToolItem tool,AutoEquipTool action) {
      if (tool is ToolItemSkill skill) NativeSession()?.ShrineSkills?.Record(skill,action);
      ToolItemManager.AutoEquip(tool);
    }

    static IEnumerable<CodeInstruction> ShrineAutoEquipTranspiler(
        IEnumerable<CodeInstruction> instructions) {
      var target=typeof(ToolItemManager).GetMethod(nameof(ToolItemManager.AutoEquip),
          new[]{typeof(ToolItem)});
      var found=0;
      foreach (var row in instructions) {
        if (!row.Calls(target)) { yield return row; continue; }
        // The tool argument is already on the stack; loading this adds the action as second
        // argument. The copy keeps the labels, try-block ends move to the call and other markers
        // stay on the load, so block boundaries wrap both instructions.
        var arg=new CodeInstruction(row){opcode=OpCodes.Ldarg_0,operand=null};
        arg.blocks.Clear();
        var call=new CodeInstruction(OpCodes.Call,Callback(nameof(ShrineAutoEquip)));
        foreach (var block in row.blocks)
          if (block.blockType==ExceptionBlockType.EndExceptionBlock)
            call.blocks.Add(block); else arg.blocks.Add(block);
        yield return arg; yield return call; found++;
      }
      if (found!=1) throw new InvalidOperationException(
        "Native shrine auto-equip call changed: "+found);
    }
  }
}
