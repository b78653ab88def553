/*
 * Harmony prefixes, finalizers and transpilers that make native dialogue, door,
 * interaction-blocker, hero-action and PlayMaker state code run for one resolved player. Most
 * prefixes find the player through the active bound LocalSession: interaction routing, dialogue
 * handoff, ownership tables or context fallbacks. They then enter a NativeContext lease and hand
 * it back through __state; the matching finalizer disposes it and joins cleanup failures into the
 * exception it passes on. Transpilers redirect specific native calls to static callbacks in this
 * class. They throw when the IL no longer has the expected count or layout, and they move labels
 * and exception-block markers so the rewritten code keeps the same branch targets and try
 * boundaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Cyrorix.Silksong.Diagnostics;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal sealed partial class NativeHooks : IDisposable {
    /// <summary>
    /// Guards the native dialogue footer at three points with NpcDialogueFooterAllowed, each
    /// jumping to the final ret when it returns false. The guards go at the start, before
    /// `npc.IsRunningDialogue = false` and before the `npc.IsTemporary` check that follows
    /// EnableInteraction. Any change to the expected IL layout throws instead of patching.
    /// </summary>
    internal static IEnumerable<CodeInstruction>
    DialogueFooterTranspiler(
        IEnumerable<CodeInstruction> instructions,
        ILGenerator generator) {
        var rows = new List<CodeInstruction>(instructions);
        var setter = typeof(PlayMakerNPC).GetProperty(
            "IsRunningDialogue",
            BindingFlags.Instance | BindingFlags.NonPublic
            | BindingFlags.Public).GetSetMethod(true);
        // The setter must be called exactly once, preceded by `ldarg.0; ldfld <PlayMakerNPC
        // field>; ldc.i4.0`. The method must end in ret, which becomes the bypass target.
        int native = rows.FindIndex(row => row.Calls(setter));
        if (native < 3
            || rows.FindLastIndex(row => row.Calls(setter)) != native
            || rows[native - 3].opcode != OpCodes.Ldarg_0
            || rows[native - 2].opcode != OpCodes.Ldfld
            || rows[native - 2].operand is not FieldInfo npcField
            || npcField.FieldType != typeof(PlayMakerNPC)
            || rows[native - 1].opcode != OpCodes.Ldc_I4_0
            || rows[^1].opcode != OpCodes.Ret) {
            throw new NotSupportedException(
                "Changed native NPC dialogue footer.");
        }
        var enable = typeof(InteractableBase).GetMethod(
            "EnableInteraction",
            BindingFlags.Instance | BindingFlags.NonPublic
            | BindingFlags.Public);
        var temporary = typeof(PlayMakerNPC).GetProperty(
            "IsTemporary",
            BindingFlags.Instance | BindingFlags.NonPublic
            | BindingFlags.Public).GetGetMethod(true);
        int enableAt = rows.FindIndex(row => row.Calls(enable));
        int temporaryAt = rows.FindIndex(row => row.Calls(temporary));
        // Fixed layout: the setter at row 10, an Action.Invoke at row 6, EnableInteraction three
        // rows after the setter and the IsTemporary getter three rows after that, each called
        // once.
        if (native != 10
            || !rows[6].Calls(typeof(Action).GetMethod("Invoke"))
            || enableAt != native + 3
            || temporaryAt != enableAt + 3
            || rows.FindLastIndex(row => row.Calls(enable)) != enableAt
            || rows.FindLastIndex(row => row.Calls(temporary))
                != temporaryAt) {
            throw new NotSupportedException(
                "Changed native NPC dialogue footer continuation.");
        }
        // Both later insertion points must start by loading the same NPC field and carry no
        // exception-block markers, so code placed before them stays inside the same try scope.
        foreach (int scope in new[] { native - 3, enableAt + 1 }) {
            if (rows[scope].opcode != OpCodes.Ldarg_0
                || rows[scope + 1].opcode != OpCodes.Ldfld
                || !Equals(rows[scope + 1].operand, npcField)
                || rows[scope].blocks.Count != 0)
                throw new NotSupportedException(
                    "Changed native NPC dialogue footer exception scope or receiver.");
        }
        // The guard's brfalse jumps here, to the final ret, skipping every native step after it.
        var bypass = generator.DefineLabel();
        rows[^1].labels.Add(bypass);
        // Insertions go from the highest index down so earlier indices stay valid. With the setter
        // at 10 and EnableInteraction at 13, the guards land at 14, then 7, then 0.
        foreach (int insertAt in new[] { enableAt + 1, native - 3, 0 }) {
            var argument = new CodeInstruction(OpCodes.Ldarg_0);
            // The original instruction's labels move onto the new ldarg.0, so any branch into this
            // point runs the guard first.
            argument.labels.AddRange(rows[insertAt].labels);
            rows[insertAt].labels.Clear();
            rows.InsertRange(insertAt, new[] {
                argument,
                new CodeInstruction(OpCodes.Ldfld, npcField),
                new CodeInstruction(OpCodes.Call,
                    Callback(nameof(NpcDialogueFooterAllowed))),
                new CodeInstruction(OpCodes.Brfalse, bypass)
            });
        }
        return rows;
    }
    /// <summary>
    /// Short-circuit: DialogueCloseRoutines is asked only when NpcEndActionEvent allows the footer.
    /// </summary>
    static bool NpcDialogueFooterAllowed(PlayMakerNPC npc)
        => NpcEndActionEvent(npc)
           && DialogueCloseRoutines.NativeFooterAllowed(npc);
    /// <summary>
    /// Runs only for a bound session and a single PlayMakerNPC argument. If routing links this
    /// FSM's dialogue to the NPC, the NPC's routed player scopes the call. Otherwise the
    /// conversation claim runs first, then the handoff links this FSM to the NPC. A default lease
    /// means there is nothing to dispose.
    /// </summary>
    static void DialogueNpcPrefix(
        RunDialogueBase __instance,
        object[] __args,
        out NativeContext.Lease __state) {
        __state = default;
        var session = LocalSession.Active;
        if (session is not { Bound: true } || __args.Length != 1
            || __args[0] is not PlayMakerNPC npc)
            return;
        if (session.InteractionRouting.LinkDialogue(
            __instance.Fsm, npc)) {
            __state = session.Context.Enter(
                session.InteractionRouting.For(npc), false);
            return;
        }
        DialogueStandalonePrefix(__instance, out __state);
        DialogueHandoff.LinkConversation(session, __instance.Fsm, npc);
    }
    /// <summary>
    /// Enters a context only when the handoff returns a claimed player for this FSM; otherwise the
    /// native code runs unscoped.
    /// </summary>
    static void DialogueStandalonePrefix(
        RunDialogueBase __instance,
        out NativeContext.Lease __state) {
        __state = default;
        var session = LocalSession.Active;
        if (session is not { Bound: true }) return;
        var player = DialogueHandoff.ClaimConversation(
            session, __instance.Fsm);
        if (player != null)
            __state = session.Context.Enter(player, false);
    }
    /// <summary>
    /// After the native call returns an NPC for the given PlayMakerFSM, it links the dialogue. The
    /// handoff records the link only when routing declines it. No context is entered here.
    /// </summary>
    static void DialogueTempPostfix(
        object[] __args,
        PlayMakerNPC __result) {
        var session = LocalSession.Active;
        if (session is not { Bound: true } || __args.Length != 1
            || __args[0] is not PlayMakerFSM fsm || __result == null)
            return;
        if (!session.InteractionRouting.LinkDialogue(
            fsm.Fsm, __result))
            DialogueHandoff.LinkConversation(session, fsm.Fsm, __result);
    }
    static void InteractionDialoguePrefix(
        object[] __args,
        out NativeContext.Lease __state) {
        __state = default;
        if (LocalSession.Active is not { Bound: true } session)
            return;
        // Called for every bound session before the arguments are checked, so routing hears of
        // each native dialogue start.
        session.InteractionRouting.NativeDialogueStarting();
        if (__args.Length < 2
            || __args[1] is not NPCControlBase control)
            return;
        // A routing binding for the control wins; the handoff's conversation actor is the
        // fallback.
        var player = session.InteractionRouting.BindDialogue(control)
                     ?? DialogueHandoff.ConversationActor(session, control);
        if (player != null)
            __state = session.Context.Enter(player, false);
    }
    /// <summary>
    /// Scopes dialogue-box input to the box's player, found through routing first and the handoff
    /// second. A box that routing has bound, but that resolves to no player, gets its input
    /// suppressed. A resolved player whose menu input is refused is also skipped. A box with
    /// neither a player nor a binding falls back to the generic ScopePrefix.
    /// </summary>
    static bool DialogueInputPrefix(
        DialogueBox __instance,
        MethodBase __originalMethod,
        out NativeContext.Lease __state) {
        __state = default;
        var session = LocalSession.Active;
        var player = session?.InteractionRouting.For(__instance)
                     ?? (session == null
                         ? null
                         : DialogueHandoff.ConversationActor(
                               session, __instance));
        if (player == null && session != null
            && session.InteractionRouting.HasBinding(__instance))
            return false;
        if (player != null) {
            // When MenuInput is null the comparison is false, so input is allowed.
            if (session?.MenuInput?.Allows(player) == false)
                return false;
            __state = session.Context.Enter(player, false);
            return true;
        }
        return ScopePrefix(__instance, __originalMethod, out __state);
    }
    /// <summary>
    /// Picks the player a hero action runs for and points the action's hero fields at that player's
    /// hero. Returning false skips the native action. Order matters: an FSM whose owner is known to
    /// be nobody, one bound in routing with no routed player, or one whose control owner is known
    /// to be nobody all skip before any fallback is tried.
    /// </summary>
    static bool HeroActionPrefix(
        HeroControllerMethods __instance,
        out HeroActionScope __state) {
        __state = default;
        var session = LocalSession.Active;
        if (session is not { Bound: true }) return true;
        var fsm = __instance.Fsm;
        // Scene hero discovery runs first, because it can register the FSM's owner before TryOwner
        // looks it up.
        bool sceneBoot = SceneHeroBindings.Discover(session, fsm);
        bool known = ActorFsmOwnership.TryOwner(
            session, fsm, out var owner);
        if (known && owner == null)
            return false;
        var routed = session.InteractionRouting.For(fsm);
        if (owner == null
            && routed == null
            && fsm != null
            && session.InteractionRouting.HasBinding(fsm))
            return false;
        // Special owners, in priority order: a caught actor, a flea-game scope owner, a bench
        // owner, then a transport departure menu owner.
        var benchActor = fsm == null
            ? null
            : GrandMotherSilk.CaughtActor(session, fsm)
              ?? session.FleaGames?.ScopeOwner(fsm)
              ?? session.Benches?.BenchOwner(fsm)
              ?? session.Transports?.Menus.Departure.Owner(fsm);
        if (!known && benchActor == null
            && NativeControlOwners.TryOwner(
                session, fsm, out var control)
            && control == null)
            return false;
        // Resolution priority: explicit owner, special owner, the session resolver, then the
        // routed player.
        var player = owner
                     ?? benchActor
                     ?? session.Resolve(fsm)
                     ?? routed;
        // While native state is not current, an unowned action runs without a scope (returns
        // true). An owned action runs only if native identity is current; otherwise it is skipped.
        if (!session.NativeStateCurrent
            && (player == null || !session.NativeIdentityCurrent))
            return player == null;
        bool unowned = player == null;
        // Unowned fallback: the primary player at scene boot during target selection, otherwise
        // the current context player, and the primary player if that is null.
        player ??= sceneBoot && session.Context.IsTargetSelection
            ? session.Primary
            : session.Context.Current;
        player ??= session.Primary;
        // The lease's second flag is true only for an unowned, non-boot action during target
        // selection.
        var lease = session.Context.Enter(player,
            unowned && !sceneBoot
            && session.Context.IsTargetSelection);
        __state = new HeroActionScope(__instance, lease);
        try {
            ActionHero.Set(__instance, player.Hero);
            ActionHasHero.Set(__instance, true);
        } catch { __state.Dispose(); __state = default; throw; }
        return true;
    }
    /// <summary>
    /// The finally block disposes the hero scope even if ScopeFinalizer throws.
    /// </summary>
    static Exception HeroActionFinalizer(
        Exception __exception,
        HeroActionScope __state) {
        try {
            return ScopeFinalizer(__exception, default);
        } finally {
            __state.Dispose();
        }
    }
    /// <summary>
    /// Replaces RegainControl's `BlockingInteractable = null`. It does nothing during weak-event
    /// repair. With a bound session, the blocker is cleared only when routing lets this hero
    /// release it.
    /// </summary>
    static void InteractionRelease(HeroController hero) {
        if (WeakEventRecovery.Repairing) return;
        var session = LocalSession.Active;
        if (session is not { Bound: true }
            || session.InteractionRouting.CanReleaseBlocker(
                hero, InteractManager.BlockingInteractable))
            InteractManager.BlockingInteractable = null;
    }
    /// <summary>
    /// Returns the native blocker, except when routing reports it as foreign for this hero; then
    /// the hero's movement queue sees no blocker.
    /// </summary>
    static InteractableBase MovementQueueBlocker(
        HeroController hero) {
        var blocker = InteractManager.BlockingInteractable;
        var session = LocalSession.Active;
        return session is not { Bound: true }
               || !session.InteractionRouting.ForeignQueueBlocker(
                   hero, blocker)
               ? blocker
               : null;
    }
    /// <summary>
    /// Replaces the single BlockingInteractable getter call with `ldarg.0; call
    /// MovementQueueBlocker`, passing the method's instance as the hero.
    /// </summary>
    internal static IEnumerable<CodeInstruction>
    InteractionQueueTranspiler(
        IEnumerable<CodeInstruction> instructions) {
        var getter = typeof(InteractManager)
            .GetProperty("BlockingInteractable")
            .GetMethod;
        var rows = new List<CodeInstruction>(instructions);
        int keyAt = rows.FindIndex(row => row.Calls(getter));
        if (keyAt < 0
            || rows.FindLastIndex(row => row.Calls(getter)) != keyAt)
            throw new NotSupportedException(
                "Changed native movement-queue interaction check.");
        // The ldarg.0 copy keeps the getter's labels and opening block markers, and end-of-block
        // markers move to the new call. Together the two instructions take the getter's place
        // inside the same try region.
        var source = new CodeInstruction(rows[keyAt]) {
            opcode = OpCodes.Ldarg_0,
            operand = null
        };
        source.blocks.RemoveAll(block =>
            block.blockType == ExceptionBlockType.EndExceptionBlock);
        var blocker = new CodeInstruction(
            OpCodes.Call,
            Callback(nameof(MovementQueueBlocker)));
        blocker.blocks.AddRange(
            rows[keyAt].blocks.FindAll(block =>
                block.blockType == ExceptionBlockType.EndExceptionBlock));
        rows[keyAt] = source;
        rows.Insert(keyAt + 1, blocker);
        return rows;
    }
    /// <summary>
    /// Every BlockingInteractable setter call must be preceded by ldnull. That pair becomes
    /// `ldarg.0; call InteractionRelease`. Exactly one such pair must exist, and the result then
    /// passes through TestAbilityTranspiler.
    /// </summary>
    internal static IEnumerable<CodeInstruction>
    InteractionRegainTranspiler(
        IEnumerable<CodeInstruction> instructions) {
        var rows = new List<CodeInstruction>(instructions);
        var setter = typeof(InteractManager).GetProperty(
            "BlockingInteractable").SetMethod;
        int native = 0;
        for (int row = 1; row < rows.Count; row++) {
            if (!rows[row].Calls(setter))
                continue;
            if (rows[row - 1].opcode != OpCodes.Ldnull)
                throw new InvalidOperationException(
                    "RegainControl interaction-release argument changed.");
            // The copy constructor keeps the original's labels and blocks, so only the opcode and
            // operand change.
            rows[row - 1] = new CodeInstruction(rows[row - 1]) {
                opcode = OpCodes.Ldarg_0
            };
            rows[row] = new CodeInstruction(rows[row]) {
                opcode = OpCodes.Call,
                operand = Callback(nameof(InteractionRelease))
            };
            native++;
        }
        if (native != 1)
            throw new InvalidOperationException(
                "RegainControl interaction-release contract changed: "
                + native);
        return TestAbilityTranspiler(rows);
    }
    /// <summary>
    /// Hooks EndDialogue.OnEnter with a prefix that prepares the control-recovery ticket and a
    /// transpiler that routes its Finish and CloseDialogueBox calls here.
    /// </summary>
    private void InstallDialogueFinish() => Patch(
        typeof(EndDialogue).GetMethod("OnEnter"),
        nameof(DialogueFinishPrefix), null, null,
        nameof(DialogueFinishTranspiler));
    static void DialogueFinishPrefix(EndDialogue __instance) {
        // Any ticket left from an earlier entry is dropped first, so a re-entered action never
        // completes an old ticket.
        DialogueEnds.Remove(__instance);
        var session = LocalSession.Active;
        if (session is not { Bound: true }) return;
        var ticket = SequenceControlRecovery.PrepareDialogueEnd(
            session, __instance);
        if (ticket != null) DialogueEnds.Add(__instance, ticket);
    }
    /// <summary>
    /// Replaces EndDialogue's `Finish()` calls. IsActive is sampled before Finish runs. The ticket
    /// completes only if it was active then, the action really finished, and the same ticket is
    /// still registered.
    /// </summary>
    static void FinishDialogueAction(FsmStateAction action) {
        if (action is not EndDialogue dialogue
            || !DialogueEnds.TryGetValue(dialogue, out var ticket)) {
            action.Finish();
            return;
        }
        bool owned = ticket.IsActive(dialogue);
        action.Finish();
        if (owned
            && action.Finished
            && DialogueEnds.TryGetValue(dialogue, out var current)
            && ReferenceEquals(current, ticket))
            ticket.Completed();
    }
    /// <summary>
    /// Replaces `npc.CloseDialogueBox(returnControl, returnHud, completed)`, with the EndDialogue
    /// action as an extra argument. When control returns and a ticket exists, the native callback
    /// is wrapped. The wrapper drops it entirely if the ticket was replaced or is inactive.
    /// Otherwise it invokes the callback and completes the ticket once the action has finished.
    /// </summary>
    static void CloseDialogueForAction(
        PlayMakerNPC npc, bool returnControl, bool returnHud,
        Action completed, EndDialogue action) {
        if (returnControl
            && DialogueEnds.TryGetValue(action, out var ticket)) {
            var native = completed;
            completed = () => {
                if (!DialogueEnds.TryGetValue(action, out var current)
                    || !ReferenceEquals(current, ticket)
                    || !ticket.IsActive(action))
                    return;
                native.Invoke();
                if (action.Finished
                    && DialogueEnds.TryGetValue(action, out var done)
                    && ReferenceEquals(done, ticket))
                    ticket.Completed();
            };
        }
        npc.CloseDialogueBox(returnControl, returnHud, completed);
    }
    /// <summary>
    /// Streams the IL, sending Finish calls to FinishDialogueAction; the receiver already on the
    /// stack becomes its argument. CloseDialogueBox calls get `ldarg.0` plus a static call. The
    /// 4-finish and 2-close count check runs only after Harmony has enumerated every row.
    /// </summary>
    static IEnumerable<CodeInstruction> DialogueFinishTranspiler(
        IEnumerable<CodeInstruction> instructions) {
        var finish = typeof(FsmStateAction).GetMethod(nameof(
            FsmStateAction.Finish));
        var close = typeof(PlayMakerNPC).GetMethod(nameof(
            PlayMakerNPC.CloseDialogueBox),
            new[] { typeof(bool), typeof(bool), typeof(Action) });
        int completes = 0, closes = 0;
        foreach (var row in instructions) {
            if (row.Calls(finish)) {
                completes++;
                yield return new CodeInstruction(row) {
                    opcode = OpCodes.Call,
                    operand = Callback(nameof(FinishDialogueAction))
                };
                continue;
            }
            if (row.Calls(close)) {
                closes++;
                var npc = new CodeInstruction(row) {
                    opcode = OpCodes.Ldarg_0,
                    operand = null
                };
                // Opening block markers stay on the ldarg.0 and closing markers go on the call, so
                // both sit inside the original try region.
                npc.blocks.Clear();
                var call = new CodeInstruction(
                    OpCodes.Call,
                    Callback(nameof(CloseDialogueForAction)));
                foreach (var block in row.blocks) {
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                        call.blocks.Add(block);
                    else
                        npc.blocks.Add(block);
                }
                yield return npc;
                yield return call;
                continue;
            }
            yield return row;
        }
        if (completes != 4 || closes != 2)
            throw new InvalidOperationException(
                "The native dialogue completion changed.");
    }
    /// <summary>
    /// InspectDoor.Interact and its nested &lt;Interact&gt;b__5_0 share one scope prefix and
    /// finalizer and one transpiler. The transpiler expects a DisableInteraction call only in
    /// Interact itself.
    /// </summary>
    private void InstallDoorInspections() {
        Patch(typeof(InspectDoor).GetMethod("Interact"),
            nameof(ScopePrefix), null,
            nameof(ScopeFinalizer), nameof(InspectDoorTranspiler));
        Patch(typeof(InspectDoor).GetMethod(
                  "<Interact>b__5_0", BindingFlags.NonPublic
                  | BindingFlags.Instance)!,
              nameof(ScopePrefix), null,
              nameof(ScopeFinalizer), nameof(InspectDoorTranspiler));
    }
    /// <summary>
    /// Replaces `DisableInteraction()`. With any active session, bound or not, an InspectDoor is
    /// disabled through Transitions; other sources use the native disable path.
    /// </summary>
    static void InspectDoorDisable(InteractableBase source) {
        var session = LocalSession.Active;
        if (session != null && source is InspectDoor door)
            session.Transitions.DisableInspection(door);
        else NativeInspectDisable(source);
    }
    /// <summary>
    /// The parameter order matches the stack: the target is already loaded when the inserted
    /// ldarg.0 pushes the door.
    /// </summary>
    static void InspectDoorTarget(
        InteractableBase target, InspectDoor source) {
        var session = LocalSession.Active;
        if (session == null)
            target.Interact();
        else
            session.Transitions.InspectedDoor(source, target);
    }
    /// <summary>
    /// Counts redirected calls per method. For Interact it expects 1 DisableInteraction and 1
    /// Interact call; for the nested method, 0 and 1.
    /// </summary>
    internal static IEnumerable<CodeInstruction> InspectDoorTranspiler(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod) {
        var rows = new List<CodeInstruction>();
        int taken = 0, handoff = 0;
        foreach (var source in instructions) {
            var row = new CodeInstruction(source);
            if (row.operand is MethodInfo toggle
                && toggle.DeclaringType == typeof(InteractableBase)
                && toggle.Name == "DisableInteraction") {
                row.opcode = OpCodes.Call;
                row.operand = Callback(nameof(InspectDoorDisable));
                taken++;
                rows.Add(row);
                continue;
            }
            if (row.operand is MethodInfo target
                && target.DeclaringType == typeof(InteractableBase)
                && target.Name == nameof(InteractableBase.Interact)) {
                var original = new CodeInstruction(row) {
                    opcode = OpCodes.Ldarg_0,
                    operand = null
                };
                original.blocks.Clear();
                row.opcode = OpCodes.Call;
                row.operand = Callback(nameof(InspectDoorTarget));
                // Clears the call's labels. The ldarg.0 copy already holds them, so branches to
                // this point still push the door before the call.
                typeof(CodeInstruction).GetField("labels").GetValue(row)
                    .GetType().GetMethod("Clear")!.Invoke(
                        typeof(CodeInstruction).GetField("labels")
                            .GetValue(row),
                        Array.Empty<object>());
                // Opening block markers move to the ldarg.0 and only end markers stay on the call.
                foreach (var block in source.blocks)
                    if (block.blockType != ExceptionBlockType.EndExceptionBlock)
                        original.blocks.Add(block);
                row.blocks.RemoveAll(
                    block => block.blockType != ExceptionBlockType.EndExceptionBlock);
                rows.Add(original);
                rows.Add(row);
                handoff++;
                continue;
            }
            rows.Add(row);
        }
        // For example, the nested method gets expected = 0, so finding one DisableInteraction
        // there throws.
        int expected = __originalMethod.Name
                       == nameof(InspectDoor.Interact) ? 1 : 0;
        if (handoff != 1 || taken != expected)
            throw new InvalidOperationException(
                "Changed InspectDoor native handoff: "
                + __originalMethod + " take=" + taken
                + " handoff=" + handoff);
        return rows;
    }
    /// <summary>
    /// Scopes a hero loop method and, for a bound session, opens a shared weak-body view. Both
    /// travel in one state so the finalizer can close them. If building the view fails, the lease
    /// is disposed before rethrowing. FixedUpdate also logs diagnostics before running or when the
    /// scope rejects it.
    /// </summary>
    static bool WeakHeroLoopPrefix(
        HeroController __instance,
        MethodBase __originalMethod,
        out WeakHeroLoopScope __state) {
        __state = default;
        if (!ScopePrefix(__instance, __originalMethod, out var lease)) {
            if (__originalMethod.Name == "FixedUpdate"
                && RuntimeDiagnostics.Active)
                RuntimeDiagnostics.Physics(__instance, "scope-rejected");
            return false;
        }
        try {
            var session = LocalSession.Active;
            var view = session is not { Bound: true }
                       ? default
                       : SharedWeakness.BodyView(session, __instance);
            __state = new WeakHeroLoopScope(lease, view);
            if (__originalMethod.Name == "FixedUpdate"
                && RuntimeDiagnostics.Active)
                RuntimeDiagnostics.Physics(__instance, "before");
            return true;
        } catch {
            lease.Dispose();
            throw;
        }
    }
    /// <summary>
    /// __runOriginal is false when a prefix skipped the native method, which is logged as
    /// "original-skipped".
    /// </summary>
    static void HeroLoopProbePostfix(
        HeroController __instance,
        bool __runOriginal) {
        if (RuntimeDiagnostics.Active)
            RuntimeDiagnostics.Physics(
                __instance,
                __runOriginal ? "after" : "original-skipped");
    }
    /// <summary>
    /// After scoping, when the second argument is true and the current player's hero is this
    /// instance, the first argument is scaled by the silk finale motion factor. For example, 8 with
    /// a factor of 0.5 becomes 4; with no finale the factor is 1.
    /// </summary>
    static bool SilkFinaleMove(
        HeroController __instance,
        MethodBase __originalMethod,
        ref float __0,
        bool __1,
        out NativeContext.Lease __state) {
        if (!ScopePrefix(
                __instance, __originalMethod, out __state))
            return false;
        var session = LocalSession.Active;
        if (__1 && session is { Bound: true }) {
            var player = session.Context.Current;
            if (player != null && ReferenceEquals(player.Hero, __instance))
                __0 *= session.SilkFinale?.Motion(player) ?? 1f;
        }
        return true;
    }
    /// <summary>
    /// A view-disposal failure becomes the exception, or is joined to an existing one. The lease is
    /// then finalized through ScopeFinalizer.
    /// </summary>
    static Exception WeakHeroLoopFinalizer(
        Exception __exception,
        WeakHeroLoopScope __state) {
        try {
            __state.View.Dispose();
        } catch (Exception failure) {
            __exception = __exception == null
                ? failure
                : RoutineErrors.Join(
                    "Native hero loop and weak view cleanup failed.",
                    __exception, failure);
        }
        return ScopeFinalizer(__exception, __state.Context);
    }
    /// <summary>
    /// Scopes FsmState OnEnter and OnExit. OnExit always retires animation callbacks first. Unless
    /// the scope rejects the call, the travel-menu exit hook runs on OnExit whether or not a
    /// session is bound.
    /// </summary>
    static bool EffectStatePrefix(
        FsmState __instance,
        MethodBase __originalMethod,
        out EffectScope __state) {
        __state = default;
        if (__originalMethod.Name == "OnExit")
            AnimationCallbacks.RetireState(__instance);
        var session = LocalSession.Active;
        if (session is not { Bound: true }) {
            if (__originalMethod.Name == "OnExit")
                TravelMenuStateExitPrefix(__instance);
            return true;
        }
        if (__instance.Fsm is not { } fsm) {
            if (__originalMethod.Name == "OnExit")
                TravelMenuStateExitPrefix(__instance);
            return true;
        }
        if (!ScopePrefix(fsm, __originalMethod, out var lease))
            return false;
        // A failure here, before the EffectScope exists, disposes only the lease.
        try {
            if (__originalMethod.Name == "OnEnter")
                ObserveSteamState(session, __instance);
        } catch {
            lease.Dispose();
            throw;
        }
        __state = new EffectScope(lease, __instance, null,
            __originalMethod.Name);
        // A failure in any state hook marks the act-three weakness as failed and disposes the
        // whole effect scope before rethrowing.
        try {
            if (__originalMethod.Name == "OnEnter") {
                ActThreeWeakness.StateEntered(session, __instance);
                SharedWeakness.StateEntered(session, __instance);
                GrandGateControl.StateEntered(session, __instance);
                GrandMotherSilk.StateEntered(session, __instance);
                session.TestTools?.PrepareActThree(__instance);
                UnderworksLift.StateEntered(session, __instance);
                session.Benches?.TrapBenchState(__instance, true);
            }
            if (__originalMethod.Name == nameof(FsmState.OnExit)) {
                TravelMenuStateExitPrefix(__instance);
                session.Benches?.TrapBenchState(__instance, false);
            }
        } catch {
            ActThreeWeakness.Failed(session, fsm);
            __state.Dispose();
            __state = default;
            throw;
        }
        return true;
    }
    /// <summary>
    /// Menu listener actions, matched by their exact type name, are skipped when MenuWindows
    /// refuses this FSM. Every other action just goes through ScopePrefix.
    /// </summary>
    static bool EffectActionPrefix(
        FsmStateAction __instance,
        MethodBase __originalMethod,
        out EffectScope __state) {
        __state = default;
        var session = LocalSession.Active;
        if (session is not { Bound: true }
            || __instance.Fsm is not { } fsm)
            return true;
        if (__instance.GetType().Name
                is nameof(ListenForMenuActions)
                or nameof(ListenForMenuActionsV2)
                or nameof(ListenForMenuActionsContinuous)
                or nameof(ListenForMenuButton)
                or nameof(ListenForMenuCancel)
                or nameof(ListenForMenuSubmit)
            && !MenuWindows.Allows(session, fsm))
            return false;
        if (!ScopePrefix(fsm, __originalMethod, out var lease))
            return false;
        __state = new EffectScope(lease, null, __instance,
            __originalMethod.Name);
        return true;
    }
    /// <summary>
    /// On failure it notifies act-three weakness (only when a session exists), then the walk graph,
    /// then shared weakness. Walk-graph errors are swallowed and shared-weakness errors are joined
    /// into the exception. The finally block disposes the effect scope either way.
    /// </summary>
    static Exception EffectFinalizer(
        Exception __exception,
        EffectScope __state) {
        try {
            if (__exception != null) {
                var session = LocalSession.Active;
                if (session != null)
                    ActThreeWeakness.Failed(
                        session, FsmOrigins.ExecutingMachine);
                try {
                    WeakWalkGraph.ReportFailure(
                        session, FsmOrigins.ExecutingMachine, __exception);
                } catch { }
                try {
                    SharedWeakness.Failed(
                        session,
                        FsmOrigins.Action?.Fsm
                        ?? FsmOrigins.State?.Fsm);
                } catch (Exception failure) {
                    __exception = RoutineErrors.Join(
                        "Native effect and shared event cleanup failed.",
                        __exception, failure);
                }
            }
            return ScopeFinalizer(__exception, default);
        } finally {
            __state.Dispose();
        }
    }
    /// <summary>
    /// Replaces the `child.Host = host` setter. The stack already holds the child, then the host.
    /// With any active session, the child also inherits the host's actor ownership.
    /// </summary>
    static void SubFsmAssign(Fsm child, Fsm host) {
        NativeFsmHost.Set(child, host);
        if (LocalSession.Active is { } session)
            ActorFsmOwnership.Inherit(session, child, host);
    }
    /// <summary>
    /// NoInlining keeps the JIT from inlining this wrapper, so each rewritten caller keeps a real
    /// call to it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Fsm CreateOwnedSubFsm(
        Fsm parent,
        FsmTemplateControl template) => parent.CreateSubFsm(template);
    /// <summary>
    /// Redirects Fsm.Host setter calls to SubFsmAssign.
    /// </summary>
    static IEnumerable<CodeInstruction> SubFsmCreationTranspiler(
        IEnumerable<CodeInstruction> instructions) => SubFsmCallRewrite(
            instructions,
            typeof(Fsm).GetProperty(nameof(Fsm.Host)).SetMethod,
            nameof(SubFsmAssign));
    /// <summary>
    /// Redirects Fsm.CreateSubFsm calls to CreateOwnedSubFsm.
    /// </summary>
    static IEnumerable<CodeInstruction> SubFsmCallerTranspiler(
        IEnumerable<CodeInstruction> instructions) => SubFsmCallRewrite(
            instructions,
            typeof(Fsm).GetMethod(nameof(Fsm.CreateSubFsm)),
            nameof(CreateOwnedSubFsm));

}
