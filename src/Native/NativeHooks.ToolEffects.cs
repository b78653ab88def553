/*
 * Installs Harmony patches that run tool, bottle-refill and poison effects under the local player
 * who caused them, and decides whether each patched call may run at all. Prefixes resolve an owner
 * and open a NativeContext lease for that player. They check the context again after entering and
 * pass the lease through __state so the finalizer can close it; a lease that fails the second
 * check is disposed at once. Returning false from a prefix skips the game's method. Transpilers
 * splice callbacks into the game's code and throw when the expected call pattern is not found
 * exactly.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using TeamCherry.Cinematics;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Cyrorix.Silksong.Native {
  internal sealed partial class NativeHooks : IDisposable {
    /// <summary>
    /// Matches ability checks by declaring type and exact name; HeroWaterController contributes
    /// only its own CanDash, so a same-named method on another type never matches.
    /// </summary>
    static bool TestAbilityReader(MethodInfo method) =>
        (method.DeclaringType == typeof(HeroController) &&
         method.Name is nameof(HeroController.GetCanAirDashCancel) or
         nameof(HeroController.CanDash) or nameof(HeroController.CanDoubleJump) or
         nameof(HeroController.HasHarpoonDash) or nameof(HeroController.CanSuperJump) or
         nameof(HeroController.TryQueueWallJumpInterrupt) or
         nameof(HeroController.IsFacingNearSlideableWall) or
         nameof(HeroController.CanFloat) or nameof(HeroController.CanWallJump) or
         nameof(HeroController.CanWallScramble)) ||
        (method.DeclaringType == typeof(HeroWaterController) &&
         method.Name is nameof(HeroWaterController.CanDash));
    /// <summary>
    /// Each TestX reads one ability flag through PartyTestTools for the given PlayerData; they
    /// differ only in the TestAbility value passed.
    /// </summary>
    static bool TestDash(PlayerData p) => PartyTestTools.Read(p, TestAbility.Dash);
    static bool TestWallJump(PlayerData p) =>
        PartyTestTools.Read(p, TestAbility.WallJump);
    static bool TestDoubleJump(PlayerData p) =>
        PartyTestTools.Read(p, TestAbility.DoubleJump);
    static bool TestHarpoon(PlayerData p) =>
        PartyTestTools.Read(p, TestAbility.Harpoon);
    static bool TestSuperJump(PlayerData p) =>
        PartyTestTools.Read(p, TestAbility.SuperJump);
    static bool TestGlide(PlayerData p) =>
        PartyTestTools.Read(p, TestAbility.Glide);

    /// <summary>
    /// Patch takes the target, then the prefix, postfix, finalizer and transpiler names, with null
    /// meaning none; Named takes a type and method name followed by prefix, postfix and finalizer.
    /// The five bottle and replenish patches are installed only when ToolRuntime reports bottle
    /// context support, while CanReload and the effect sources are patched regardless.
    /// </summary>
    void InstallToolEffects() {
      if (ToolRuntime.SupportsBottleContext) {
        Patch(AccessTools.Method(typeof(ToolItemStatesLiquid), "RefillRefills",
            new[] { typeof(bool) }), null, null, null,
            nameof(LiquidRefillTranspiler));
        Patch(typeof(ToolItemStatesLiquidReportBottleBroken).GetMethod("OnEnter",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            nameof(BottleReportPrefix), null, nameof(ScopeFinalizer), null);
        Patch(typeof(ToolItemStatesLiquidRefillRefills).GetMethod("OnEnter",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            nameof(BottleRefillPrefix), null, nameof(ScopeFinalizer), null);
        Patch(typeof(TryReplenishTools).GetProperty("IsTrue",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .GetMethod, nameof(ReplenishToolsPrefix), null,
            nameof(ScopeFinalizer), null);
        // TryReplenishTools gets its own scratch prefix and finalizer plus the same currency
        // transpiler that CanReload uses.
        Patch(typeof(ToolItemManager).GetMethod(nameof(ToolItemManager.TryReplenishTools),
            new[]{typeof(bool),typeof(ToolItemManager.ReplenishMethod)}),
            nameof(ReplenishScratchPrefix), null,
            nameof(ReplenishScratchFinalizer),
            nameof(SpendCurrencyTranspiler));
      }
      Patch(typeof(ToolItem).GetMethod("CanReload", BindingFlags.Public |
          BindingFlags.Instance | BindingFlags.NonPublic), null,
          null, null,nameof(SpendCurrencyTranspiler));
      foreach (var type in new[]{ typeof(ToolPin), typeof(ToolRing),
          typeof(ToolBoomerang), typeof(ClockworkHatchlingDummy) })
        Named(type, "CheckPoison", nameof(ToolEffectPrefix), null, nameof(ScopeFinalizer));
      var clockwork = typeof(ClockworkHatchling);
      foreach (var name in new[] { "RecordPoisonStatus", "CheckPoison",
          "OnEquippedStateChanged" })
        Named(clockwork, name, nameof(ToolEffectPrefix), null, nameof(ScopeFinalizer));
      foreach (var source in new[]{typeof(SimpleProjectile),
          typeof(PoisonPouchEventCaller)})
        Named(source, "OnEnable", nameof(ToolEffectPrefix), null, nameof(ScopeFinalizer));
      Patch(typeof(PoisonTintBase).GetMethod("UpdatePoison",
          BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
          null, Type.EmptyTypes, null), nameof(ToolEffectPrefix), null,
          nameof(ScopeFinalizer), null);
      Patch(typeof(DamageEnemies).GetProperty(nameof(
          DamageEnemies.PoisonDamageTicks),
          BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
          .GetMethod, nameof(ToolEffectPrefix), null, nameof(ScopeFinalizer), null);
      // The imbuement members are wrapped by name; ToolEffectPrefix flags HeroNailImbuement as
      // body-bound, so these calls use the resolved owner rather than the current context player.
      foreach (var name in new[] { "<Awake>b__11_0", "SetElement", "Update" })
        Named(typeof(HeroNailImbuement), name, nameof(ToolEffectPrefix), null,
            nameof(ScopeFinalizer));
      foreach (var type in new[]{ typeof(ScreenFlashLifeblood),
          typeof(CheckIfToolEquipped)}) {
        // ScreenFlashLifeblood is hooked at state entry and CheckIfToolEquipped at its IsTrue
        // condition getter; both share the effect prefix and finalizer.
        var method = type == typeof(ScreenFlashLifeblood)
            ? type.GetMethod("OnEnter", BindingFlags.Instance |
                BindingFlags.Public | BindingFlags.NonPublic) :
              type.GetProperty("IsTrue", BindingFlags.Instance |
                BindingFlags.Public | BindingFlags.NonPublic).GetMethod;
        Patch(method, nameof(EffectActionPrefix), null, nameof(EffectFinalizer),
            null);
      }
    }

    static bool BottleReportPrefix(ToolItemStatesLiquidReportBottleBroken __instance,
        out NativeContext.Lease __state) =>
      BottleActionScope(__instance, out __state);

    static bool BottleRefillPrefix(ToolItemStatesLiquidRefillRefills __instance,
        out NativeContext.Lease __state) =>
      BottleActionScope(__instance, out __state);

    /// <summary>
    /// finishRejected is false because IsTrue is a condition read, not a state entry; when
    /// rejected, the getter is skipped and the condition reports false.
    /// </summary>
    static bool ReplenishToolsPrefix(TryReplenishTools __instance,
        ref bool __result, out NativeContext.Lease __state) {
      if (BottleActionScope(__instance, out __state, finishRejected: false)) return true;
      __result = false;
      return false;
    }

    /// <summary>
    /// Returns true to let the action run untouched when there is no bound session or the FSM has
    /// no player owner. Refuses outright when the owner is null, the session stops accepting work,
    /// the call is off the owner thread, or a context without identity is already current.
    /// </summary>
    static bool BottleActionScope(FsmStateAction action,
        out NativeContext.Lease state, bool finishRejected = true) {
      state=default; var session=LocalSession.Active; var action_fsm=action.Fsm;
      if (session?.Bound!=true ||
          !ActorFsmOwnership.TryOwner(session,action_fsm,out var owner)) return true;
      if (owner==null || !session.AcceptsNewWork || !session.Context.IsOwnerThread ||
          (session.Context.Current!=null && !session.Context.CurrentIdentity))
        return false;
      // Entering can change session state, so every condition is checked again afterwards; only an
      // admitted lease leaves through state, otherwise finally disposes it.
      var lease=session.Context.Enter(owner,false);
      bool admitted=false;
      try {
        admitted=session.AcceptsNewWork && ReferenceEquals(LocalSession.Active,session) &&
          ReferenceEquals(session.Context.Current,owner) &&
          session.Context.CurrentIdentity &&
          !session.Context.IsTargetSelection &&
          session.Context.OwnerPointersMatch(owner);
        if (admitted) { state=lease; return true; }
        // For a refused entry the action is finished only if it is still the active action of the
        // FSM's active state, entered and not yet finished, so the skipped OnEnter does not leave
        // that state waiting on it.
        var state_value=action.State; PlayerSlot checked_owner;
        if (finishRejected && session.AcceptsNewWork && ReferenceEquals(LocalSession.Active,session) &&
            ReferenceEquals(session.Context.Current,owner) &&
            session.Context.CurrentIdentity && !session.Context.IsTargetSelection &&
            ActorFsmOwnership.TryOwner(session,action_fsm,out checked_owner) &&
            ReferenceEquals(checked_owner,owner) && state_value!=null &&
            state_value.Active && ReferenceEquals(state_value.Fsm,action_fsm) &&
            ReferenceEquals(action_fsm.ActiveState,state_value) &&
            ReferenceEquals(state_value.ActiveAction,action) &&
            action.Entered && action.Active && !action.Finished)
          action.Finish();
        return false;
      } finally { if (!admitted) lease.Dispose(); }
    }

    /// <summary>
    /// Inserts a call to LiquidRefillCommitted with the item right after the single LiquidSavedData
    /// store. That store must come before the full-refill message and must not sit on an
    /// exception-block boundary; any other shape throws, so the patch fails instead of misplacing
    /// the call.
    /// </summary>
    internal static IEnumerable<CodeInstruction> LiquidRefillTranspiler(
        IEnumerable<CodeInstruction> instructions) {
      var rows=instructions.ToList();
      var saves=Enumerable.Range(0,rows.Count).Where(i=>
          rows[i].opcode==OpCodes.Call && rows[i].operand is MethodInfo method &&
          method.DeclaringType==typeof(ToolItemStatesLiquid) &&
          method.Name=="set_LiquidSavedData").ToArray();
      var shows=Enumerable.Range(0,rows.Count).Where(i=>
          rows[i].operand is MethodInfo method && method.Name=="ShowRefillMsgFull").ToArray();
      if (saves.Length!=1 || shows.Length!=1 || saves[0]>=shows[0] ||
          rows[saves[0]].blocks.Count!=0)
        throw new InvalidOperationException("Changed native liquid refill contract.");
      rows.InsertRange(saves[0]+1,new[]{
        new CodeInstruction(OpCodes.Ldarg_0),
        new CodeInstruction(OpCodes.Call,Callback(nameof(LiquidRefillCommitted)))});
      return rows;
    }

    /// <summary>
    /// Cancels the item's pending bottle only on the owner thread with current native state,
    /// outside target selection, and when SharedWeakness reports a party request; otherwise the
    /// refill commits without that step.
    /// </summary>
    static void LiquidRefillCommitted(ToolItemStatesLiquid item) {
      var session=LocalSession.Active;
      if (session?.Bound!=true || !session.Context.IsOwnerThread ||
          !session.NativeStateCurrent || session.Context.IsTargetSelection ||
          !SharedWeakness.RequestedParty(session)) return;
      ToolRuntime.CancelPendingBottle(item);
    }

    /// <summary>
    /// spawning above zero marks the resolution as an activation; when no owner is found the
    /// original still runs unless the component's GameObject is a retired source.
    /// </summary>
    static bool ToolEffectPrefix(Component __instance,
        out NativeContext.Lease __state) {
      __state = default;
      var session = NativeSession();
      if (session == null || !__instance) return true;
      var owner=ToolEffectOwner(spawning>0,session.Context.IsTargetSelection,
          session.Context.Current,session.Resolve(__instance),
          __instance is HeroNailImbuement);
      if (owner == null)
        return !session.RetiredSource(__instance.gameObject);
      return TryToolEffectScope(session,owner,out __state);
    }

    /// <summary>
    /// Same enter-then-recheck pattern as BottleActionScope but without finishing anything: a false
    /// result skips the patched method and leaves state default.
    /// </summary>
    internal static bool TryToolEffectScope(LocalSession s,PlayerSlot owner,
        out NativeContext.Lease state) {
      state=default;
      if (!s.Context.IsOwnerThread || !ReferenceEquals(LocalSession.Active,s) ||
          !s.IsCurrent(owner) || s.Context.Current != null &&
          !s.Context.CurrentIdentity)
        return false;
      var lease=s.Context.Enter(owner,false);
      var admitted=false;
      try {
        admitted=ReferenceEquals(LocalSession.Active,s) && s.IsCurrent(owner) &&
            ReferenceEquals(s.Context.Current,owner) &&
            s.Context.CurrentIdentity &&
            !s.Context.IsTargetSelection &&
            s.Context.OwnerPointersMatch(owner);
        if (admitted) state=lease;
        return admitted;
      } finally { if (!admitted) lease.Dispose(); }
    }

    /// <summary>
    /// During activation outside target selection the current context player wins over the resolved
    /// one, falling back to it when null. Example: activating with source P2 and resolved P1 yields
    /// P2, source null yields P1, and a body-bound imbuement always yields P1.
    /// </summary>
    internal static PlayerSlot ToolEffectOwner(bool activating,
        bool targetSelection,PlayerSlot source,PlayerSlot owner,
        bool bodyBound=false) =>
      !activating || targetSelection || bodyBound ? owner : source ?? owner;
  }
}
