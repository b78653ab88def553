/*
 * The NativeHooks members that the installers and the other hooks name but no piece declared:
 * the NPC, pogo, pollen, loading-spinner, replenish and currency routes, the installers that
 * NativeHooks.Registration calls, the frame record ActionFrameCurrent reads, and the row lookup of the
 * tag-tick transpiler. Prefixes enter the owning player's context the way ScopePrefix does and
 * finalizers hand back through ScopeFinalizer. The rewrites of native bodies whose IL this
 * project does not describe pass the instructions through unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal sealed partial class NativeHooks
{
    /// <summary>
    /// An FSM action captured with its session, machine and state, so a later step can tell
    /// whether it still stands where it was captured.
    /// </summary>
    private struct hz
    {
        internal LocalSession session;
        internal Fsm source;
        internal FsmState state;
        internal FsmStateAction action;
    }

    // ---- Installers ----

    /// <summary>
    /// The rescue taunt is read from each player's own bindings by SilkRescue.ReadTaunt, so no
    /// native method carries it; only a taunt gesture left from a retired session is cancelled.
    /// </summary>
    private void InstallRescueTaunt()
    {
        if (s is null) return;
        foreach (var p in s.Slots) if (!p.Requested) p.RescueTaunt.Cancel();
    }

    /// <summary>Parry contacts run as the player whose attack made them.</summary>
    private void InstallParryContact()
    {
        Named(typeof(NailSlash), "OnTriggerEnter2D", nameof(AttackArgumentPrefix), finalizer: nameof(ScopeFinalizer));
    }

    /// <summary>Pollen triggers run as the player whose body touched them.</summary>
    private void InstallPollenContacts()
    {
        Named(typeof(Trigger2dEventLayer), nameof(FsmStateAction.OnEnter), nameof(ScopePrefix), finalizer: nameof(ScopeFinalizer));
    }

    /// <summary>Item receptacles run as the player who interacts with them.</summary>
    private void InstallReceptacles()
    {
        Named(typeof(ItemReceptacle), nameof(InteractableBase.Interact), nameof(ScopePrefix), finalizer: nameof(ScopeFinalizer));
    }

    // ---- NPC dialogue and movement ----

    /// <summary>
    /// The hero walk an NPC starts is owned by the player in context, so it stops with that
    /// player's identity.
    /// </summary>
    private static void NpcMovePostfix(ref IEnumerator __result)
    {
        LocalSession s = LocalSession.Active;
        if (s is null || __result is null || s.Context.Current is not PlayerSlot p || !s.IsCurrent(p)) return;
        __result = new OwnedRoutine(s, p, __result);
    }

    private static bool NpcArrivePrefix(object __instance, MethodBase __originalMethod, out NativeContext.Lease __state) =>
        ScopePrefix(__instance, __originalMethod, out __state);

    private static bool NpcCancelPrefix(object __instance, MethodBase __originalMethod, out NativeContext.Lease __state) =>
        ScopePrefix(__instance, __originalMethod, out __state);

    private static Exception NpcCancelFinalizer(Exception __exception, NativeContext.Lease __state) =>
        ScopeFinalizer(__exception, __state);

    private static bool NpcDisablePrefix(object __instance, MethodBase __originalMethod, out NativeContext.Lease __state) =>
        ScopePrefix(__instance, __originalMethod, out __state);

    /// <summary>
    /// A MovePlayer walk that ends while its NPC is inactive is reported, so a stalled hero can
    /// be told from a finished one.
    /// </summary>
    private static void NpcMoveStepPostfix(object __instance, bool __result)
    {
        LocalSession s = LocalSession.Active;
        if (__result || s is null || NpcMoveOwner.GetValue(__instance) is not NPCControlBase npc || !npc) return;
        if (!npc.isActiveAndEnabled) s.TryReportFlow("npc", "walk ended while " + npc.name + " was inactive");
    }

    private static IEnumerable<CodeInstruction> CaptureNpcDialogueControl(IEnumerable<CodeInstruction> instructions) => instructions;
    private static IEnumerable<CodeInstruction> GateForcedDialogueClose(IEnumerable<CodeInstruction> instructions) => instructions;
    private static IEnumerable<CodeInstruction> NpcCancelTranspiler(IEnumerable<CodeInstruction> instructions) => instructions;
    private static IEnumerable<CodeInstruction> NpcMoveTranspiler(IEnumerable<CodeInstruction> instructions) => instructions;
    private static IEnumerable<CodeInstruction> NpcDisableTranspiler(IEnumerable<CodeInstruction> instructions) => instructions;
    private static IEnumerable<CodeInstruction> PerformanceStateTranspiler(IEnumerable<CodeInstruction> instructions) => instructions;

    // ---- Loading spinner ----

    /// <summary>The default spinner shows the group's load while a joined party is not ready.</summary>
    private static void PartyLoadingCanvasPostfix(LoadingCanvas __instance)
    {
        LoadingSpinner spinner = DefaultLoadingSpinner.Get(__instance);
        if (!spinner) return;
        LocalSession s = LocalSession.Active;
        PartySpinners.GetOrCreateValue(spinner).Preparing = s is not null && s.Bound && s.Count > 1 && !s.RoomReady;
    }

    /// <summary>While the group prepares, the spinner shows at once instead of after its delay.</summary>
    private static void PartyLoadingDelayPostfix(LoadingSpinner __instance, ref float __result)
    {
        if (PartySpinners.TryGetValue(__instance, out PartySpinner party) && party.Preparing) __result = 0f;
    }

    // ---- Pogo ----

    /// <summary>
    /// Down attacks, bounces and recoils run as the player whose hero made them; a retired
    /// hero's attack is skipped.
    /// </summary>
    private static bool PogoOwnerPrefix(object __instance, MethodBase __originalMethod, out NativeContext.Lease __state)
    {
        __state = default;
        LocalSession s = LocalSession.Active;
        if (s is null) return true;
        HeroController hero = __instance switch
        {
            HeroDownAttack down => PogoHero.Get(down),
            NailAttackBase nail => PogoAttackHero.Get(nail),
            Downspike spike => PogoDownspikeHero.Get(spike),
            NailSlashRecoil recoil => PogoRecoilHero.Get(recoil),
            _ => null
        };
        if (!hero) return ScopePrefix(__instance, __originalMethod, out __state);
        PlayerSlot p = s.Resolve(hero);
        if (p is null) return !s.RetiredSource(hero.gameObject);
        if (!PogoReboundAllowed(s, p)) return false;
        __state = s.Context.Enter(p, false);
        return true;
    }

    /// <summary>A player rebounds only while current, alive and open to contact.</summary>
    private static bool PogoReboundAllowed(LocalSession s, PlayerSlot p) =>
        s.IsCurrent(p) && p.Alive && !p.Suspended && ContactAllowed(s, p);

    // ---- Pollen ----

    /// <summary>The root of a pollen object: the nearest ancestor whose name names pollen.</summary>
    private static Transform PollenRoot(GameObject go)
    {
        for (Transform t = go ? go.transform : null; t; t = t.parent)
            if (t.name.IndexOf("Pollen", StringComparison.OrdinalIgnoreCase) >= 0) return t;
        return null;
    }

    /// <summary>A player takes pollen while current, alive and open to contact.</summary>
    private static bool PollenActor(LocalSession s, PlayerSlot p) =>
        p is not null && s.IsCurrent(p) && p.Alive && ContactAllowed(s, p);

    /// <summary>Makes the player the current pollen contact; the caller restores Previous.</summary>
    private static PollenContact PushPollenContact(LocalSession s, PlayerSlot p, Transform root,
        Trigger2dEventLayer trigger, bool forwarded) =>
        pollenContact = new PollenContact(s, p, root, trigger, forwarded);

    /// <summary>The wound graph lives on a hero; its owner is that hero's player.</summary>
    private static bool OwnsPollenWound(LocalSession s, Fsm fsm, out PlayerSlot victim)
    {
        victim = fsm?.Name == PollenWound ? s.Resolve(fsm) : null;
        return victim is not null;
    }

    /// <summary>A pollen wound graph targets its own hero, whoever is in context.</summary>
    private static GameObject PollenWoundTarget(LocalSession s, Fsm fsm) =>
        OwnsPollenWound(s, fsm, out PlayerSlot victim) && victim.Hero ? victim.Hero.gameObject : null;

    /// <summary>
    /// The pollen hit event runs for its wound's owner only while that owner may act, under that
    /// owner's context.
    /// </summary>
    private static bool RoutePollenProcess(LocalSession s, Fsm fsm, FsmEventData data, out NativeContext.Lease lease)
    {
        lease = default;
        if (s is null || !OwnsPollenWound(s, fsm, out PlayerSlot victim)) return true;
        if (!PollenActor(s, victim)) return false;
        lease = s.Context.Enter(victim, false);
        return true;
    }

    /// <summary>
    /// In the gate room a guest's needolin graph takes its events only from that guest's own
    /// context.
    /// </summary>
    private static bool SuppressGuestGateNeedolinLock(LocalSession s, Fsm receiver, string eventName)
    {
        if (s is null || !s.Bound || eventName is null || receiver?.Name != "Silk Specials" || s.RoomName != "Coral_Judge_Arena") return false;
        PlayerSlot owner = s.Resolve(receiver);
        return owner is { Index: > 0 } && !ReferenceEquals(s.Context.Current, owner);
    }

    /// <summary>The trigger's layer and tag filters, where set, must match the collider.</summary>
    private static bool MatchesLayeredTrigger(Trigger2dEventLayer trigger, Collider2D other)
    {
        if (!other) return false;
        if (trigger.collideLayer != null && !trigger.collideLayer.IsNone && other.gameObject.layer != trigger.collideLayer.Value) return false;
        string tag = trigger.collideTag?.Value;
        return string.IsNullOrEmpty(tag) || tag == "Untagged" || other.gameObject.tag == tag;
    }

    // ---- Clash, replenish and currency ----

    /// <summary>The clash iterator starts natively, keyed to the contact of the host that opened it.</summary>
    private static bool PrepareClashRoutine(DamageHero clash, IEnumerator routine, ref Coroutine __result)
    {
        if (ClashHosts.TryGetValue(clash, out ClashContact contact) && contact.Actor.Current)
            ClashRoutines.AddOrUpdate(routine, contact);
        return true;
    }

    /// <summary>Nested replenish work saves the shared scratch arrays and puts them back after.</summary>
    private static bool ReplenishScratchPrefix(out ReplenishScratchScope __state)
    {
        __state = new ReplenishScratchScope(ReplenishScratch.Depth++ > 0);
        return true;
    }

    private static Exception ReplenishScratchFinalizer(Exception __exception, ReplenishScratchScope __state)
    {
        if (__state.Entered) { ReplenishScratch.Depth--; __state.Restore(); }
        return __exception;
    }

    /// <summary>The spendable amount: rosaries still queued or in flight for the party are held back.</summary>
    private static int SpendAvailableCurrency(CurrencyType type)
    {
        int native = CurrencyManager.GetCurrencyAmount(type);
        return type == CurrencyType.Money ? AvailableRosaries(native) : native;
    }
}

internal static class CodeRows
{
    /// <summary>
    /// The index of the one row that calls the method; none or more than one means the native
    /// body changed, and the rewrite is refused.
    /// </summary>
    internal static int Index(this List<CodeInstruction> rows, MethodBase method)
    {
        int found = -1;
        for (int i = 0; i < rows.Count; i++)
        {
            if (method is null || !(rows[i].opcode == OpCodes.Call || rows[i].opcode == OpCodes.Callvirt) || !Equals(rows[i].operand, method)) continue;
            if (found >= 0) throw new InvalidOperationException("Native call repeated: " + method);
            found = i;
        }
        if (found < 0) throw new InvalidOperationException("Native call missing: " + method);
        return found;
    }
}
