/*
 * Shows a tool unlock tutorial to the player who bought the tool. The unlock prefix records the
 * buyer in the static toolUnlockOrigin and runs the unlock under the primary player. The
 * transpiler sends the tutorial spawn through DispatchToolTutorial, and the finalizer restores the
 * previous origin so nested unlocks unwind in order.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
namespace Cyrorix.Silksong.Native {
  internal sealed partial class NativeHooks {
    static void ToolUnlockPrefix(ref Action afterTutorialMsg,
        out ToolUnlockScope __state) {
      var s=NativeSession();
      var buyer=s?.Context.Current;
      // Only a non-primary buyer (Index above 0) outside target selection gets an origin; the
      // primary player, or no session, leaves it null and the tutorial spawns normally.
      var origin=s?.Bound==true && !s.Context.IsTargetSelection &&
          buyer!=null && buyer.Index>0 ? new ToolUnlockOrigin(s,buyer) : null;
      if (origin!=null && afterTutorialMsg!=null)
        afterTutorialMsg=origin.Bind(afterTutorialMsg);
      var previous=toolUnlockOrigin;
      var world=s?.Context.Enter(s.Primary,false)??default;
      __state=new ToolUnlockScope(previous,world);
      toolUnlockOrigin=origin;
    }

    static Exception ToolUnlockFinalizer(Exception __exception,ToolUnlockScope __state) {
      toolUnlockOrigin=__state.Previous;
      return ScopeFinalizer(__exception,__state.World);
    }

    static void ToolTutorialForBuyer(ToolItem tool,Action completion) =>
      DispatchToolTutorial(tool,completion,ToolTutorialMsg.Spawn);

    internal static void DispatchToolTutorial(ToolItem tool,Action completion,
        Action<ToolItem,Action> spawn) {
      var origin=toolUnlockOrigin;
      if (origin==null) { spawn(tool,completion); return; }
      // A stale origin drops the tutorial and its completion entirely.
      if (!origin.Current) return;
      var session=origin.Session;
      using var world=session.Context.Enter(origin.Buyer,false);
      var completed=false;
      // The spawn runs as the buyer, but the completion runs at most once, as the primary player,
      // and is ignored after the origin goes stale.
      spawn(tool,completion==null ? null : (Action)(() => {
        if (completed || !origin.Current) return;
        completed=true;
        using var primary=session.Context.Enter(session.Primary,
          false);
        completion();
      }));
    }

    static IEnumerable<CodeInstruction> ToolUnlockTranspiler(
        IEnumerable<CodeInstruction> instructions) {
      var target=typeof(ToolTutorialMsg).GetMethod(nameof(ToolTutorialMsg.Spawn),
          new[]{typeof(ToolItem),typeof(Action)});
      var rows=new List<CodeInstruction>();
      var found=0;
      foreach (var row in instructions) {
        if (row.Calls(target)) {
          rows.Add(new CodeInstruction(row){
            opcode=OpCodes.Call,operand=Callback(nameof(ToolTutorialForBuyer))});
          found++;
        }
        else rows.Add(row);
      }
      if (found!=1) throw new InvalidOperationException(
        "Native tool tutorial call changed: "+found);
      return rows;
    }
  }
}
