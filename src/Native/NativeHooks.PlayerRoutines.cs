/*
 * Patches native game routines so that each one runs for a chosen local player rather than the
 * single hero. Most prefixes resolve a `LocalSession` and open a `NativeContext.Lease` with
 * `Context.Enter(player)`, so that `Context.Current` names the acting player while the original
 * runs. Matching finalizers hand that lease to `ScopeFinalizer`, which records any exception and
 * disposes the lease. Postfixes and prefixes that return `false` either rewrite results or skip
 * the original, for health, memories, crests, transitions, doors, interactions, menus, pause
 * timing and harpoon rings. Two transpilers replace exact call patterns and throw unless they find
 * the expected number of matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.UI;
using Cyrorix.Silksong.Diagnostics;

namespace Cyrorix.Silksong.Native;

internal sealed partial class NativeHooks : IDisposable
{
    /// <summary>
    /// Decides whether a personal notification may show. During target selection there is no
    /// current player. With no current player or player 0 as current, only a null target or target
    /// 0 passes. Otherwise the target must be the current player; for example, current 2 allows
    /// target 2 but blocks target 0.
    /// </summary>
    internal static bool PersonalNotificationAllowed(LocalSession session, PlayerSlot target)
    {
        var current = session.Context.IsTargetSelection ? null : session.Context.Current;
        return current == null || current.Index == 0 ? target == null || target.Index == 0 : target == current;
    }
    /// <summary>
    /// Shared by the finalizers: it records the exception, tags the trace with a 1-based player
    /// number (0 when there is no current player), and may store it as the guest's error. It always
    /// disposes the lease and returns the exception unchanged, so Harmony still rethrows it.
    /// </summary>
    private static Exception ScopeFinalizer(Exception __exception, NativeContext.Lease __state)
    {
        var session = LocalSession.Active;
        try
        {
            if (__exception != null)
            {
                if (session != null) session.Trace?.Record("native-exception", __exception.ToString(), (session.Context.Current?.Index ?? -1) + 1);
                var player = session?.Context.Current;
                // A guest error is only stored for a non-leader player in a real identity scope,
                // outside target selection, and only when `DeferGuestPulseError` does not take the
                // exception.
                if (player != null && player.Index != 0 && !session!.Context.IsTargetSelection && session.Context.CurrentIdentity &&
                    !DeferGuestPulseError(session, player, __exception))
                    player.Error = __exception.GetType().Name + ": " + __exception.Message;
            }
        }
        finally { __state.Dispose(); }
        return __exception;
    }

    /// <summary>
    /// Diagnostics only; every exception is swallowed so that tracing can never interrupt the FSM
    /// step it observes.
    /// </summary>
    private static void FsmTracePostfix(Fsm __instance, bool __runOriginal)
    {
        var session = LocalSession.Active;
        if (session == null) return;
        try
        {
            if (RuntimeDiagnostics.Active) RuntimeDiagnostics.FsmState(session, __instance, __runOriginal);
            session.Trace?.FsmState(session, __instance);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns the active session only while `NativeStateCurrent` is true; the hooks that use it do
    /// nothing otherwise.
    /// </summary>
    private static LocalSession NativeSession()
    {
        var session = LocalSession.Active;
        return session?.NativeStateCurrent == true ? session : null;
    }

    /// <summary>
    /// Returning false skips the native cancel, so only the current player's cancellables (or the
    /// primary's) are cancelled instead of the whole game's.
    /// </summary>
    private static bool CancelCancellablesPrefix()
    {
        var session = NativeSession();
        if (session == null || session.Context.IsTargetSelection) return true;
        session.Cancellations.Cancel(session.Context.Current ?? session.Primary);
        return false;
    }

    private static void PrimaryPrefix(out NativeContext.Lease __state)
    {
        var session = NativeSession();
        __state = session == null ? default : session.Context.Enter(session.Primary);
    }

    /// <summary>
    /// The scope is created only when the patched manager is the session's manager; otherwise
    /// `MemoryScope` stays default, and its null `Session` makes the postfix return early.
    /// </summary>
    private static void MemoryPrefix(GameManager __instance, out MemoryScope __state)
    {
        var session = NativeSession();
        __state = ReferenceEquals(session?.Manager, __instance) ? new MemoryScope(session!,
            session!.Context.Enter(session.Primary)) : default;
    }

    private static void MemoryPostfix(MemoryScope __state)
    {
        var session = __state.Session;
        // Skips when the session that opened the scope is no longer the active one.
        if (session == null || !ReferenceEquals(session, LocalSession.Active)) return;
        var body = session.Primary.Data.HasStoredMemoryState;
        // A change from no stored memory state to stored memory state counts as entering a memory.
        if (!__state.Before && body) session.TestTools?.EnteredMemory();
        session.Memories.Observe(__state.Before, body);
    }
    private static Exception MemoryFinalizer(Exception __exception, MemoryScope __state) =>
        ScopeFinalizer(__exception, __state.Lease);

    /// <summary>
    /// Captures a heal made during a bind, so that the postfix can cap health and pass the excess
    /// on. The capture happens only for a positive amount, on the current (or primary) player's own
    /// `PlayerData`, while binding, and when healing counts this player as a donor. Otherwise
    /// `__state` stays null and the postfix does nothing.
    /// </summary>
    private static void BindHealthPrefix(PlayerData __instance, int amount, out BindPayout __state)
    {
        __state = null;
        var session = NativeSession();
        var player = session?.Context.Current ?? session?.Primary;
        if (session == null || player == null || session.Context.IsTargetSelection ||
            !ReferenceEquals(player.Data, __instance) || amount <= 0 || !player.Hero.cState.isBinding ||
            !session.Healing.Donor(player)) return;
        __state = new BindPayout { Session = session, Player = player, Data = player.Data,
            Handle = player.Handle, Before = player.Data.health, Amount = amount };
    }
    /// <summary>
    /// The string-keyed setter is handled only for the "health" key; every other int leaves
    /// `__state` null.
    /// </summary>
    private static void BindHealthIntPrefix(PlayerData __instance, string intName, int amount, out BindPayout __state)
    {
        __state = null;
        if (intName == "health") BindHealthPrefix(__instance, amount, out __state);
    }
    private static void BindHealthPostfix(BindPayout __state)
    {
        // Each check guards against the player having been replaced, rebound to new data, or no
        // longer current between prefix and postfix.
        if (__state == null || !ReferenceEquals(LocalSession.Active, __state.Session) ||
            __state.Player.Handle != __state.Handle || !__state.Session.IsCurrent(__state.Player) ||
            !ReferenceEquals(__state.Player.Data, __state.Data)) return;
        var player = __state.Player;
        // Health is clamped to the maximum; `Overflow` gets the pre-heal health and the heal
        // amount to work out what was over the cap.
        player.Data.health = Math.Min(player.Data.health, player.Data.CurrentMaxHealth);
        __state.Session.Healing.Overflow(player, __state.Before, __state.Amount);
    }
    /// <summary>
    /// When a player at full health has a heal target, the bind FSM reads health as max minus one,
    /// so it still believes a heal is possible. For example, a max of 5 gives 4. Only reads from
    /// this player's `spellControl` FSM are changed, and `Math.Max` keeps the value at 0 or above.
    /// </summary>
    private static void BindFullHealthRead(GetPlayerDataInt __instance)
    {
        var session = NativeSession();
        var player = session?.Context.Current ?? session?.Primary;
        if (session == null || player == null || session.Context.IsTargetSelection ||
            __instance.intName?.Value != "health" || __instance.storeValue == null ||
            player.Data.health < player.Data.CurrentMaxHealth || session.Healing.Select(player) == null) return;
        var bind = player.Hero.spellControl;
        if (bind && ReferenceEquals(__instance.Fsm, bind.Fsm))
            __instance.storeValue.Value = Math.Max(0, player.Data.CurrentMaxHealth - 1);
    }
    private static void MemoryHealPostfix() => NativeSession()?.Memories.QueueFullHeal();

    /// <summary>
    /// The primary is entered only during target selection, because no current player exists then.
    /// A guest that is still initializing gets a scope with a null change, so nothing is recorded
    /// for it.
    /// </summary>
    private static void StoryCrestPrefix(ToolCrest crest, bool markTemp, bool removeTools, out StoryScope __state)
    {
        __state = default;
        var session = NativeSession();
        if (session == null) return;
        var lease = session.Context.IsTargetSelection ? session.Context.Enter(session.Primary) : default;
        __state = new StoryScope(lease, null);
        var player = session.Context.Current ?? session.Primary;
        if (player.Index > 0 && player.Initializing) return;
        // Both a null reference and a destroyed Unity object (falsy under Unity's bool conversion)
        // give an empty name.
        var name = crest == null ? "" : crest ? crest.name : "";
        __state = new StoryScope(lease, session.StoryEquipment.Before(player, name, markTemp, removeTools));
    }
    /// <summary>
    /// `Completed` runs only after a successful original. Its own errors are kept in `LastError`
    /// instead of thrown, and the lease is still released through `ScopeFinalizer`.
    /// </summary>
    private static Exception StoryCrestFinalizer(Exception __exception, StoryScope __state)
    {
        try
        {
            if (__exception == null) NativeSession()?.StoryEquipment.Completed(__state.Change);
        }
        catch (Exception e)
        {
            var session = LocalSession.Active;
            if (session != null) session.StoryEquipment.LastError = e.ToString();
        }
        return ScopeFinalizer(__exception, __state.Lease);
    }
    private static void CrestUnlockedPostfix(ToolCrest __instance) { var session = NativeSession(); if (session != null) CrestVersions.Unlocked(session, __instance); }

    /// <summary>
    /// Returning false when `BeginWorld` refuses skips the native transition. Otherwise the
    /// transition runs under the primary player and cancels every pending per-player transition.
    /// Departure menus are told only when this is the session's manager.
    /// </summary>
    private static bool BeginTransitionPrefix(GameManager __instance, out NativeContext.Lease __state)
    {
        __state = default;
        if (!TransitionLifetimes.BeginWorld(__instance)) return false;
        var session = LocalSession.Active;
        if (session != null)
        {
            __state = session.Context.Enter(session.Primary);
            if (ReferenceEquals(session.Manager, __instance)) session.Transports?.Menus.Departure.WorldStarted();
            session.Transitions.CancelAll();
        }
        return true;
    }
    /// <summary>
    /// Contact transitions are skipped during target selection or when `Gate` refuses them. If the
    /// collider resolves to no player, the original runs without a lease or activation.
    /// </summary>
    private static bool TransitionPrefix(TransitionPoint __instance, Collider2D heroCollider,
        out ContactTransitionScope __state)
    {
        __state = default; var session = LocalSession.Active; if (session == null) return true;
        if (session.Context.IsTargetSelection) return false;
        if (!session.Transitions.Gate(__instance, heroCollider)) return false;
        var player = session.Resolve(heroCollider);
        if (player != null)
        {
            __state.Lease = session.Context.Enter(player);
            __state.Activation = session.Transitions.Lifetimes.Begin(__instance, player, false);
        }
        return true;
    }
    /// <summary>
    /// `FinishContact` may swap the exception. The `finally` makes sure the lease is released even
    /// if `FinishContact` itself throws.
    /// </summary>
    private static Exception ContactTransitionFinalizer(Exception __exception, ContactTransitionScope __state)
    {
        try
        {
            if (__state.Activation != null) __exception = __state.Activation.Owner.FinishContact(__state.Activation,
                __exception);
        }
        finally { __exception = ScopeFinalizer(__exception, __state.Lease); }
        return __exception;
    }
    /// <summary>
    /// Doors act for the current player, or the primary when there is none; `Door` can veto the
    /// native entry.
    /// </summary>
    private static bool DoorPrefix(TransitionPoint __instance, out NativeContext.Lease __state)
    {
        __state = default; var session = LocalSession.Active; if (session == null) return true;
        if (session.Context.IsTargetSelection) return false;
        var player = session.Context.Current ?? session.Primary;
        if (!session.Transitions.Door(__instance, player)) return false;
        __state = session.Context.Enter(player);
        session.Transitions.Lifetimes.Begin(__instance, player, false);
        return true;
    }
    /// <summary>
    /// Replaces the subscribed callback with what `UnloadCallbacks.Add` returns, tied to the
    /// current player. Only subscriptions to the session's manager with a non-null value are
    /// touched.
    /// </summary>
    private static void UnloadAddPrefix(GameManager __instance, ref Action value)
    { var session = LocalSession.Active; if (ReferenceEquals(__instance, session?.Manager) && value != null)
        value = session.UnloadCallbacks.Add(session.Context.Current, value, session.Context.IsTargetSelection); }
    /// <summary>
    /// Removal goes through `UnloadCallbacks` too, so the value handed to the native remove is the
    /// one `UnloadCallbacks.Remove` returns for the current player.
    /// </summary>
    private static void UnloadRemovePrefix(GameManager __instance, ref Action value)
    { var session = LocalSession.Active; if (ReferenceEquals(__instance, session?.Manager) && value != null)
        value = session.UnloadCallbacks.Remove(session.Context.Current, value); }

    /// <summary>
    /// Routes trigger contacts by method name: a name starting with "Local" marks a contact raised
    /// by this layer, and is left out of the trace. A name ending in "AddInside" is flagged
    /// separately. Without a session the original always runs.
    /// </summary>
    private static bool InteractContactPrefix(InteractableBase __instance, Collider2D col, MethodBase __originalMethod)
    {
        var native = __originalMethod.Name;
        var session = LocalSession.Active;
        if (session?.Trace?.Enabled == true && !native.StartsWith("Local", StringComparison.Ordinal))
        {
            var player = session.Resolve(col);
            if (player != null) session.Trace.Record("interaction", __instance.GetType().Name + "/" +
                __instance.name + " " + native, player.Index + 1);
        }
        return session == null || session.Interactions.Contact(__instance, col,
            native.EndsWith("AddInside", StringComparison.Ordinal), native.StartsWith("Local", StringComparison.Ordinal));
    }
    /// <summary>
    /// If another player owns the blocking interactable, the interruption is skipped; otherwise it
    /// runs under the owner.
    /// </summary>
    private static bool InteractionInterruptedPrefix(out NativeContext.Lease __state)
    {
        __state = default; var session = LocalSession.Active; if (session == null) return true;
        var owner = session.InteractionRouting.For(InteractManager.BlockingInteractable);
        if (owner == null) return true;
        if (!ReferenceEquals(session.Context.Current ?? session.Primary, owner)) return false;
        __state = session.Context.Enter(owner);
        return true;
    }

    /// <summary>
    /// Rejected requests skip the original. An accepted request runs under the routed owner, with a
    /// token that the finalizer can report on failure.
    /// </summary>
    private static bool InteractionRequestPrefix(InteractableBase __instance,
        out InteractionRequestScope __state)
    {
        __state = default;
        var session = LocalSession.Active;
        if (session == null) { __state = new InteractionRequestScope(default, null, null); return true; }
        if (!session.InteractionRouting.Begin(__instance)) return false;
        var request = session.InteractionRouting.Token(__instance);
        __state = new InteractionRequestScope(default, session, request);
        __state = new InteractionRequestScope(session.Context.Enter(session.InteractionRouting.For(__instance)),
            session, request);
        return true;
    }
    /// <summary>
    /// Queues only requests the prefix accepted.
    /// </summary>
    private static void InteractionQueuedPostfix(InteractableBase __instance,
        InteractionRequestScope __state)
    { if (__state.Accepted) InteractionQueued(__instance); }
    private static Exception InteractionRequestFinalizer(Exception __exception, InteractionRequestScope __state)
    {
        try
        {
            if (__exception != null && ReferenceEquals(LocalSession.Active, __state.Session))
                __state.Session?.InteractionRouting.Failed(__state.Request, __exception);
        }
        finally { ScopeFinalizer(__exception, __state.Lease); }
        return __exception;
    }
    /// <summary>
    /// Only the owner of the interactable, when it is the current (or primary) player, can mark it
    /// queued.
    /// </summary>
    private static void InteractionQueued(InteractableBase source)
    { var session = LocalSession.Active; if (session != null && ReferenceEquals(session.InteractionRouting.For(source),
        session.Context.Current ?? session.Primary)) session.InteractionRouting.Queued(source); }
    /// <summary>
    /// Reads the innermost enable frame; with no frame open, enabling is allowed.
    /// </summary>
    private static bool InteractionEnableFooter(InteractableBase source) => interactionEnable?.Allows(source) ?? true;
    /// <summary>
    /// Pushes a new `interactionEnable` frame and keeps the previous one in `__state`, so nested
    /// enables form a stack. `Entered` is set only after the push, so the finalizer restores the
    /// frame only when one was pushed.
    /// </summary>
    private static bool InteractionEnablePrefix(InteractableBase __instance, MethodBase __originalMethod,
        out InteractionEnableScope __state)
    {
        __state = default;
        var session = LocalSession.Active;
        __state.Session = session;
        __state.Request = session?.InteractionRouting.CompletionToken(__instance);
        if (!ScopePrefix(__instance, __originalMethod, out __state.Lease)) return false;
        __state.Previous = interactionEnable;
        interactionEnable = new InteractionEnableFrame(__instance, session, __state.Request);
        __state.Entered = true;
        return true;
    }
    private static void InteractionCompletePostfix(InteractableBase __instance, bool __runOriginal,
        InteractionEnableScope __state)
    {
        // Completion is reported only when the original actually ran and the session has not
        // changed.
        if (__runOriginal && ReferenceEquals(LocalSession.Active, __state.Session))
            __state.Session?.InteractionRouting.CompleteActivation(__instance, __state.Request);
    }
    private static Exception InteractionEnableFinalizer(Exception __exception, InteractionEnableScope __state)
    {
        try { return ScopeFinalizer(__exception, __state.Lease); }
        finally { if (__state.Entered) interactionEnable = __state.Previous; }
    }
    private static void InteractionQuestionPrefix() => LocalSession.Active?.InteractionRouting.BindQuestion();
    /// <summary>
    /// Runs the disable under the interactable's owner, then clears the interactable's state in
    /// contacts, receptacle unlocks and routing.
    /// </summary>
    private static void InteractDisabledPrefix(InteractableBase __instance, out NativeContext.Lease __state)
    {
        var session = LocalSession.Active;
        __state = session == null ? default : session.Context.Enter(session.InteractionRouting.For(__instance));
        session?.Interactions.Disable(__instance);
        if (session != null) ReceptacleUnlocks.Disable(session, __instance);
        session?.InteractionRouting.Disabled(__instance);
    }

    /// <summary>
    /// Only the native inventory listener is affected. A suppressed listener or a shortcut that was
    /// handled skips it. Otherwise it listens on behalf of the player that `Listen` picks.
    /// </summary>
    private static bool InventoryListenPrefix(FsmStateAction __instance, out NativeContext.Lease __state)
    {
        __state = default; var session = LocalSession.Active; if (session == null) return true;
        if (!session.Inventory.NativeListener(__instance.Fsm)) return true;
        if (session.Inventory.SuppressListener || session.Inventory.TrySeatedPrimaryShortcut() ||
            session.Inventory.TryDirectShortcut()) return false;
        __state = session.Context.Enter(session.Inventory.Listen(__instance.Fsm));
        return true;
    }

    /// <summary>
    /// While the inventory is active but has no owner, all native UI reads are blocked. Otherwise
    /// the inventory owner, or the menu input owner, must be allowed.
    /// </summary>
    private static bool NativeUiReadPrefix()
    {
        var menus = LocalSession.Active?.MenuInput;
        if (menus == null) return true;
        if (LocalSession.Active!.Inventory.Active && LocalSession.Active.Inventory.Owner == null) return false;
        var player = LocalSession.Active.Inventory.Owner ?? menus.Owner(LocalSession.Active.Input.inputActions);
        return menus.Allows(player);
    }

    /// <summary>
    /// Gates menu input, in this order. Transport input comes first. Next, the menu window must
    /// allow it; when no window owns it, interaction routing must not forbid it. Inactive selection
    /// lists are blocked. Finally the owner must be published. The owner candidate is picked from
    /// transport, then window, routing, inventory owner, then menu input owner.
    /// </summary>
    private static bool InventoryInputScopePrefix(Component __instance, out NativeContext.Lease __state)
    {
        __state = default; var ownsInput = LocalSession.Active;
        var transport = ownsInput?.Transports?.Menus.Input(__instance);
        var windowOwned = transport == null && ownsInput != null && MenuWindows.TryOwner(ownsInput,
            __instance, out _);
        if (transport == null && ownsInput != null && (!MenuWindows.Allows(ownsInput, __instance) ||
            !windowOwned && ownsInput.InteractionRouting?.MenuInputAllowed(__instance) == false)) return false;
        if (__instance is UISelectionList list && !UiListActive.Get(list)) return false;
        var ownerCandidate = transport?.Initiator ?? (ownsInput == null ? null : MenuWindows.For(ownsInput,
                __instance)?.Player ?? ownsInput.InteractionRouting?.For(__instance) ?? ownsInput.Inventory.Owner ??
            ownsInput.MenuInput?.Owner(ownsInput.Input.inputActions));
        bool ownerActive = (transport == null || transport.InputAllowed) &&
            (!(ownsInput?.Inventory.Active ?? false) || ownsInput?.Inventory.Owner != null);
        bool published = ownerActive && (ownsInput?.MenuInput?.Allows(ownerCandidate) ?? true);
        if (!published)
        {
            // A pane whose input is not published still reports the read with `false`, so menu
            // input can track it.
            if (__instance is InventoryPaneInput foreign && ownsInput != null)
                ownsInput.MenuInput?.BeforeRead(foreign, ownerCandidate, false);
            return false;
        }
        if (!InventoryScopePrefix(__instance, out __state)) return false;
        // The lease from `InventoryScopePrefix` is disposed on every path that does not run the
        // original, including exceptions, so no scope is left open.
        try
        {
            if (__instance is InventoryPaneInput owned &&
                ownsInput?.MenuInput?.BeforeRead(owned, ownerCandidate, true) == false)
            {
                __state.Dispose(); __state = default; return false;
            }
            return true;
        }
        catch { __state.Dispose(); __state = default; throw; }
    }
    private static bool InventoryInputLifecyclePrefix(InventoryPaneInput __instance, MethodBase __originalMethod,
        out NativeContext.Lease __state)
    {
        // Enabling or disabling a pane resets its menu input state, with `true` only for
        // `OnEnable`.
        if (!InventoryScopePrefix(__instance, out __state)) return false;
        try { LocalSession.Active?.MenuInput?.Reset(__instance, __originalMethod.Name == "OnEnable"); return true; }
        catch { __state.Dispose(); __state = default; throw; }
    }
    /// <summary>
    /// Picks the player a menu component runs under. A transport comes first, falling back to the
    /// primary when the transport's input is not allowed. A window owner comes next; a window with
    /// a null owner blocks. Stale menus are blocked. Otherwise routing's owner is used, or the
    /// inventory's.
    /// </summary>
    private static bool InventoryScopePrefix(Component __instance, out NativeContext.Lease __state)
    {
        var session = LocalSession.Active; __state = default; if (session == null) return true;
        var access = session.Transports?.Menus.Input(__instance);
        if (access != null)
        {
            __state = session.Context.Enter(access.InputAllowed ? access.Initiator : session.Primary);
            return true;
        }
        if (MenuWindows.TryOwner(session, __instance, out var windowOwner))
        {
            if (windowOwner == null) return false;
            __state = session.Context.Enter(windowOwner); return true;
        }
        if (session.InteractionRouting?.StaleMenu(__instance) == true) return false;
        __state = session.Context.Enter(session.InteractionRouting?.For(__instance) ?? session.Inventory.For(__instance));
        return true;
    }
    private static void InventoryClosingPostfix(InventoryPaneList __instance)
    { LocalSession.Active?.Inventory.ClosingNotification(__instance); }
    private static void InventoryPaneBeganPostfix(InventoryPaneList __instance, InventoryPane pane, InventoryPane __result)
    { if (__result) LocalSession.Active?.Inventory.PaneBegan(__instance, pane, __result, Time.frameCount); }
    /// <summary>
    /// Only the session's manager is intercepted. Opening is refused while the listener is
    /// suppressed or the open arrives late for this frame. Otherwise the claim is recorded, and a
    /// native call scope is opened for the finalizer to dispose.
    /// </summary>
    private static bool InventoryOpenPrefix(GameManager __instance, bool value, out PartyInventory.NativeCall __state)
    {
        __state = default;
        var session = LocalSession.Active;
        if (session == null || !ReferenceEquals(session.Manager, __instance)) return true;
        if (value && (session.Inventory.SuppressListener || session.Inventory.RejectLateOpen(Time.frameCount))) return false;
        session.Inventory.ClaimNativeOpen(value);
        __state = session.Inventory.BeginNativeCall();
        return true;
    }
    /// <summary>
    /// There is no player lease here (default); the native call scope is disposed even if
    /// `ScopeFinalizer` throws.
    /// </summary>
    private static Exception InventoryOpenFinalizer(Exception __exception, PartyInventory.NativeCall __state)
    { try { return ScopeFinalizer(__exception, default); } finally { __state.Dispose(); } }
    private static void InventoryOpenPostfix(GameManager __instance, bool value, bool __runOriginal)
    {
        var session = LocalSession.Active;
        if (__runOriginal && session != null && ReferenceEquals(session.Manager, __instance))
            session.Inventory.Observe(value, Time.frameCount);
    }

    /// <summary>
    /// Replaces every `GameManager.SetTimeScale(float)` call with a static call to `InventoryTime`.
    /// The stack holds the manager and the float in both cases, so no other change is needed.
    /// Exactly two replacements are required; any other count throws and stops the patch.
    /// </summary>
    internal static IEnumerable<CodeInstruction> InventoryTimeTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var native = typeof(GameManager).GetMethod("SetTimeScale", new[] { typeof(float) });
        var replacement = typeof(NativeHooks).GetMethod("InventoryTime", BindingFlags.NonPublic | BindingFlags.Static);
        var code = new List<CodeInstruction>();
        var rewritten = 0;
        foreach (var original in instructions)
        {
            var instruction = new CodeInstruction(original);
            if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                Equals(instruction.operand, native)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; rewritten++; }
            code.Add(instruction);
        }
        if (rewritten != 2) throw new NotSupportedException("GameManager.SetPausedState: se esperaban dos llamadas nativas de tiempo; otro mod o versión ha cambiado ese contrato (" + rewritten + ").");
        return code;
    }
    /// <summary>
    /// During a native pause for this session's manager, the scale goes to the inventory's pause
    /// instead of global time; otherwise the native setter runs.
    /// </summary>
    private static void InventoryTime(GameManager manager, float scale)
    {
        var session = LocalSession.Active;
        if (session != null && ReferenceEquals(session.Manager, manager) && session.Inventory.ApplyingNativePause)
        { session.Inventory.ApplyPause(scale); return; }
        manager.SetTimeScale(scale);
    }
    /// <summary>
    /// Can only turn false into true: when the inventory owner is current, having the party near a
    /// bench counts as being at a bench.
    /// </summary>
    private static void InventoryBenchPostfix(ref bool __result)
    {
        var session = LocalSession.Active;
        var player = session?.Inventory.Owner;
        if (session != null && player != null && ReferenceEquals(session.Context.Current, player) && !__result)
            __result = session.Benches.PartyNear();
    }

    /// <summary>
    /// When menu input supplies actions, they replace the native result and the original is
    /// skipped.
    /// </summary>
    private static bool InventoryActionPrefix(HeroActions ia, bool ignoreAttack, bool isContinuous, ref Platform.MenuActions __result)
    { var menus = LocalSession.Active?.MenuInput; if (menus == null || !menus.TryAction(ia, ignoreAttack, isContinuous, out var actions)) return true; __result = actions; return false; }
    private static System.Collections.IEnumerator NoPause() { yield break; }
    /// <summary>
    /// While the inventory is active, the pause coroutine is swapped for one that ends at once.
    /// </summary>
    private static bool InventoryPausePrefix(ref System.Collections.IEnumerator __result)
    { if (LocalSession.Active?.Inventory.Active != true) return true; __result = NoPause(); return false; }
    /// <summary>
    /// The native timer is frozen while the inventory is open or the panel pause is held;
    /// `InventoryPausedPostfix` reports paused in the same states.
    /// </summary>
    private static bool InventoryTimerPrefix()
    { var session = LocalSession.Active; return session == null || (!session.Inventory.Opened && !session.PanelPause.Held); }
    private static void InventoryPausedPostfix(ref bool __result)
    { var session = LocalSession.Active; if (session != null && (session.Inventory.Opened || session.PanelPause.Held)) __result = true; }

    /// <summary>
    /// A blocking sequence forces false for the current player unless the inventory is already
    /// open. Otherwise the result only goes from false to true, and only when gameplay is allowed
    /// and the player is free: not dead, recoiling, transitioning, in a hazard, in a cutscene,
    /// input-blocked, or behind a message.
    /// </summary>
    private static void InventoryCanOpenPostfix(ref bool __result)
    {
        var session = LocalSession.Active; var player = session?.Context.Current;
        if (session?.Sequences?.BlocksInventory == true && player != null && !session.Context.IsTargetSelection &&
            !session.Inventory.Opened) { __result = false; return; }
        if (__result || session == null || player == null || session.Context.IsTargetSelection ||
            session.Inventory.Opened || !session.GameplayAllowed) return;
        var states = player.Hero.cState;
        if (session.Manager.RespawningHero || player.Data.disableInventory || states.dead ||
            states.recoiling || states.transitioning || states.hazardDeath || states.hazardRespawning ||
            states.isInCutsceneMovement || player.Hero.IsInputBlocked() || GenericMessageCanvas.IsActive) return;
        var blocker = InteractManager.BlockingInteractable;
        // Allowed either when the session owns the rest blocker (and pause is enabled or the
        // player is at a bench), or when nothing blocks and a guest can use a bench.
        if ((session.Benches.OwnsRestBlocker(blocker) && (!player.Data.disablePause || player.Data.atBench)) ||
            (blocker == null && player.Index != 0 && session.Benches.CanUse(player))) __result = true;
    }

    /// <summary>
    /// Forces "waiting for input" for the resolved player while panels or the inventory are open,
    /// or while that player is blocked, down, suspended, exiting, transported, a ghost, or out of
    /// or preparing a flea game.
    /// </summary>
    private static void WaitingInputPostfix(HeroController __instance, ref bool __result)
    {
        var session = LocalSession.Active;
        if (session == null) return;
        var player = session.Resolve(__instance);
        if (session.PanelOpen || session.Inventory.Opened || (player != null && (session.PanelInput.Blocked(player.Index, player.Actions) ||
            player.Down || player.Suspended || player.WaitingForExit || (session.Transports?.Has(player) ?? false) ||
            session.Rescue.IsGhost(player) || (session.FleaGames?.Eliminated(player) ?? false) ||
            (session.FleaGames?.Preparing(player) ?? false)))) __result = true;
    }

    /// <summary>
    /// True when there is no current player or the leader is current.
    /// </summary>
    private static bool LeaderOnly()
    { var player = LocalSession.Active?.Context.Current; return player == null || player.Index == 0; }

    /// <summary>
    /// Leaving a ring the native code owns passes through unchanged. During target selection the
    /// original is skipped. Otherwise `Harpoons.Touch` decides for the current or primary player.
    /// </summary>
    private static bool HarpoonContactPrefix(Component __instance, MethodBase __originalMethod)
    {
        var session = LocalSession.Active; if (session == null) return true;
        if (__originalMethod.Name == "HeroOffRing" && session.Transports.Harpoons.NativeFor(__instance)) return true;
        var player = session.Context.IsTargetSelection ? null : session.Context.Current ?? session.Primary;
        if (player == null) return false; session.Transports.Track(__instance);
        return session.Transports.Harpoons.Touch(__instance, player, __originalMethod.Name == "HeroOnRing");
    }
    /// <summary>
    /// The start is captured before `Track` runs; `onEnd` is wrapped only if the session is still
    /// active and the captured check reports completion.
    /// </summary>
    private static void HarpoonRoutinePrefix(HarpoonRingSlider __instance, ref Action onEnd)
    {
        var session = LocalSession.Active; if (session == null) return;
        var completes = session.Transports.Harpoons.CaptureStart(__instance);
        session.Transports.Track(__instance);
        if (ReferenceEquals(LocalSession.Active, session) && completes())
            onEnd = session.Transports.Harpoons.Completion(__instance, onEnd);
    }
    /// <summary>
    /// Called in place of the native impact event. With no session it falls back to the original
    /// send to the hero, unless a completion is registered for the ring; with a session the party
    /// completion handles it.
    /// </summary>
    private static void HarpoonSliderImpact(HarpoonRingSlider ring)
    {
        var session = LocalSession.Active;
        if (session == null) { if (!PartyHarpoons.HasCompletion(ring))
            FSMUtility.SendEventToGameObject(HeroController.instance.gameObject, "RING DROP IMPACT", false); return; }
        session.Transports.Harpoons.CompletionImpact(ring);
    }
    /// <summary>
    /// Rewrites the slider's completion lambda. The sequence `HeroController.instance`,
    /// `.gameObject`, "RING DROP IMPACT", `false`, `SendEventToGameObject` becomes `ldarg_0`
    /// followed by a call to `HarpoonSliderImpact` and three `nop`s. Copying each instruction keeps
    /// its labels and exception blocks, and the instruction count stays the same. Exactly one match
    /// is required.
    /// </summary>
    internal static IEnumerable<CodeInstruction> HarpoonSliderTranspiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var code = instructions.ToArray(); int changes = 0;
        // Only this compiler-generated lambda on `HarpoonRingSlider` is accepted, since `ldarg_0`
        // must be the slider itself.
        if (__originalMethod.DeclaringType != typeof(HarpoonRingSlider) ||
            __originalMethod.Name != "<StartMoveUp>b__22_0")
            throw new InvalidOperationException("Unexpected harpoon slider completion target.");
        for (int i = 0; i < code.Length; i++)
        {
            if (i + 4 < code.Length && code[i].opcode == OpCodes.Call &&
                code[i].operand is MethodInfo getter &&
                getter.DeclaringType == typeof(HeroController) && getter.Name == "get_instance" &&
                code[i + 1].opcode == OpCodes.Callvirt && code[i + 1].operand is MethodInfo get &&
                get.Name == "get_gameObject" && code[i + 2].opcode == OpCodes.Ldstr &&
                Equals(code[i + 2].operand, "RING DROP IMPACT") && code[i + 3].opcode == OpCodes.Ldc_I4_0 &&
                code[i + 4].opcode == OpCodes.Call && code[i + 4].operand is MethodInfo send &&
                send.DeclaringType == typeof(FSMUtility) && send.Name == "SendEventToGameObject")
            {
                yield return new CodeInstruction(code[i]) { opcode = OpCodes.Ldarg_0, operand = null };
                yield return new CodeInstruction(code[i + 1]) { opcode = OpCodes.Call,
                    operand = Callback(nameof(HarpoonSliderImpact)) };
                for (int j = 2; j <= 4; j++) yield return new CodeInstruction(code[i + j]) { opcode = OpCodes.Nop, operand = null };
                i += 4; changes++; continue;
            }
            yield return new CodeInstruction(code[i]);
        }
        // This check runs when the enumeration ends, so a missing or repeated pattern fails the
        // patch.
        if (changes != 1) throw new InvalidOperationException("HarpoonRingSlider changed its personal impact contract (" + changes + ").");
    }
}
