/*
 * Harmony patches that give each local player their own menu windows, quest prompts and
 * sword-technique ("nail art") input and strikes. Prefixes open a MenuWindows scope and hand it to
 * a finalizer through Harmony's __state, and the finalizer reports failures and always disposes
 * it. Transpilers rewrite the native IL so callbacks, attack-action reads, spawned objects and
 * activation targets pass through static helpers that consult LocalSession.Active and
 * MenuWindows.Current. Nail-art input is recorded per player as a press followed by a release
 * within two frames, and a charge is refused without one. Each transpiler throws when its expected
 * call-site count is not met, so the patch fails instead of applying partially.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GlobalEnums;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using InControl;
using Cyrorix.Silksong.Core;
using TeamCherry.NestedFadeGroup;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    /// <summary>
    ///     Binds native handlers before they read input, open a stage, or create targets. These seams retain the
    ///     selected components for exactly Unity's current native edge; zero or multiple components remain fatal.
    /// </summary>
    internal sealed partial class NativeHooks : IDisposable
    {
        private static void QuestionForcePrefix(MethodBase __originalMethod, out MenuWindows.Scope __state)
        {
            // Defaulting first means the finalizer disposes an empty scope when there is no
            // session or no question box for the patched method's declaring type.
            __state = default;
            LocalSession session = LocalSession.Active;
            if (session == null)
                return;
            YesNoBox box = MenuWindows.Question(session, __originalMethod.DeclaringType);
            if (box != null)
                __state = MenuWindows.Enter(session, box);
        }

        /// <summary>
        /// Runs whether or not a session exists. Without a window run the marker menu still gets
        /// PlayerData.instance, so the native code always has data to read.
        /// </summary>
        private static void MarkerOpenPrefix(MapMarkerMenu __instance, out MenuWindows.Scope __state)
        {
            __state = default;
            LocalSession session = LocalSession.Active;
            MenuWindows.Run run = session == null ? null : MenuWindows.Begin(session, __instance);
            if (run != null)
                __state = run.Enter();
            MarkerData.Set(__instance, run?.Player.Data ?? PlayerData.instance);
        }

        private static void MarkerClosePrefix(MapMarkerMenu __instance, out MenuWindows.Scope __state)
        {
            LocalSession session = LocalSession.Active;
            // Re-enters the window bound to this menu instance. Closing is set before the native
            // close runs, and only when a run was found.
            __state = session == null ? default : MenuWindows.Enter(session, __instance);
            if (__state.Run != null)
                __state.Run.Closing = true;
        }

        /// <summary>
        /// Shared by the menu prefixes that store a Scope. It returns the exception unchanged so
        /// Harmony still rethrows it, and the finally block clears Opening and disposes the scope
        /// even when Fail itself throws.
        /// </summary>
        private static Exception MenuWindowFinalizer(Exception __exception, MenuWindows.Scope __state)
        {
            try
            {
                if (__exception != null)
                    __state.Run?.Fail(__exception);
                return __exception;
            }
            finally
            {
                if (__state.Run != null)
                    __state.Run.Opening = false;
                __state.Dispose();
            }
        }

        /// <summary>
        /// Called in place of the callback argument given to EndConversation. With no active run
        /// the callback passes through unchanged.
        /// </summary>
        private static Action QuestionOpenCallback(Action callback) => MenuWindows.Current?.Once(callback) ?? callback;

        /// <summary>
        /// Returning false skips the native method. Party routing gets the first chance: when it
        /// declines the popup, the native call is dropped. The popup flag it receives is true only
        /// when a prompt exists and the manager has a popup event.
        /// </summary>
        private static bool QuestPromptPrefix(QuestManager __instance, GameObject prompt, Action afterPrompt,
            out PartyInteractionRouting.QuestBoardPopup __state)
        {
            __state = null;
            if (afterPrompt != null)
            {
                var session = LocalSession.Active;
                if (session != null && session.Bound && !session.InteractionRouting
                        .PrepareQuestBoardPopup(afterPrompt, prompt, prompt
                            && QuestPopupEvent.Get(__instance), out __state))
                    return false;
            }
            MenuWindows.Run run = MenuWindows.Current;
            // Native code runs unless a window run can hold the prompt, a follow-up action exists,
            // and there is no usable popup (no prompt or no popup event).
            if (run?.CanHoldQuestPrompt != true || afterPrompt == null || prompt && QuestPopupEvent.Get(__instance))
                return true;
            // Without a popup, the run reports the fallback for its player (reported 1-based) and
            // continues the dialogue directly instead of waiting on a popup that would never open.
            run.Session.TryReportFlow("quest", "acceptance popup unavailable; resumed native dialogue",
                run.Player.Index + 1);
            afterPrompt();
            return false;
        }

        /// <summary>
        /// Has an effect only when the native method threw. A popup prepared by the prefix is then
        /// cancelled, and if cancelling also fails, both errors are joined into one.
        /// </summary>
        private static Exception QuestPromptFinalizer(Exception __exception, PartyInteractionRouting.QuestBoardPopup __state)
        {
            if (__exception == null)
                return null;
            try { __state?.Cancel(); }
            catch (Exception failure) { return RoutineErrors.Join("Quest board popup failed to close", __exception, failure); }
            return __exception;
        }

        /// <summary>
        /// Replaces the native "ReceivedEvent += nativeFooter" statement, taking the same two stack
        /// values plus the popup. Party routing may take over the subscription entirely.
        /// </summary>
        private static void SubscribeQuestPrompt(EventBase signal, Action nativeFooter, GameObject popup)
        {
            if (LocalSession.Active?.InteractionRouting?.SubscribeQuestBoardPopup(popup, signal) == true)
                return;
            // The cleanup passed to the wait hides the popup if it is still active.
            QuestPromptWait wait = MenuWindows.Current?.HoldQuestPrompt(nativeFooter, () =>
            {
                if (popup && popup.activeSelf)
                    popup.SetActive(false);
            });
            // With no run holding the prompt, the footer is subscribed exactly as the native code
            // would do it.
            if (wait == null)
            {
                signal.ReceivedEvent += nativeFooter;
                return;
            }
            // The wait completes on the signal, and the same delegate instance is kept so the
            // stored unsubscribe action removes exactly what was added.
            Action completion = wait.Complete;
            wait.SetSubscription(() => signal.ReceivedEvent -= completion);
            signal.ReceivedEvent += completion;
        }

        internal static IEnumerable<CodeInstruction> QuestPromptTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo target = typeof(EventBase).GetEvent("ReceivedEvent")!.AddMethod;
            int sites = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(target))
                {
                    yield return instruction;
                    continue;
                }
                sites++;
                // The copy keeps the original instruction's labels, so jumps to the add call now
                // land on a load of argument slot 2, which supplies the popup.
                var clone = new CodeInstruction(instruction) {opcode = OpCodes.Ldarg_1, operand = null};
                clone.blocks.Clear();
                var subscribe = new CodeInstruction(OpCodes.Call, Callback(nameof(SubscribeQuestPrompt)));
                // Block-begin markers stay on the first new instruction and block-end markers move
                // to the call, so the replacement spans the same position in any try region. The
                // original add call is not emitted.
                foreach (ExceptionBlock block in instruction.blocks)
                {
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                        subscribe.blocks.Add(block);
                    else
                        clone.blocks.Add(block);
                }
                yield return clone;
                yield return subscribe;
            }

            // Exactly one subscription site is expected. Any other count stops the patch.
            if (sites != 1)
                throw new InvalidOperationException(
                    $"Native quest popup completion changed: {sites}");
        }

        internal static IEnumerable<CodeInstruction> QuestionOpenCallbackTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>();
            int sites = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Matches the DialogueBox.EndConversation call. The callback is the last argument
                // pushed, so it is on top of the stack where QuestionOpenCallback can wrap it.
                if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(DialogueBox)
                    && method.Name == "EndConversation")
                {
                    InsertMenuCallback(code, instruction, Callback(nameof(QuestionOpenCallback)));
                    sites++;
                }
                else
                    code.Add(new CodeInstruction(instruction));
            }

            if (sites != 1)
                throw new InvalidOperationException($"Changed native question delayed opener: {sites}");
            return code;
        }

        private static Action<bool> MarkerFadeCallback(Action<bool> callback) =>
            MenuWindows.Current?.Cleanup(callback) ?? callback;

        private static Func<T, CurrencyCounterBase.StateEvents, bool> QuestionCounter<T>(
            Func<T, CurrencyCounterBase.StateEvents, bool> callback) => MenuWindows.Counter(callback);

        internal static IEnumerable<CodeInstruction> QuestionCounterTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>();
            int sites = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Matches the generic handler registration on CurrencyCounterTyped<T>. The wrapper
                // is closed over that T, so the callback type on the stack matches its parameter.
                if (instruction.operand is MethodInfo method && method.Name == "RegisterTempCounterStateChangedHandler"
                    && method.DeclaringType?.IsGenericType == true
                    && method.DeclaringType.GetGenericTypeDefinition() == typeof(CurrencyCounterTyped<>))
                {
                    InsertMenuCallback(code, instruction, Callback(nameof(QuestionCounter)).MakeGenericMethod(method.DeclaringType.GetGenericArguments()[0]));
                    sites++;
                    continue;
                }
                code.Add(new CodeInstruction(instruction));
            }

            // The question code registers its counter handler at two call sites, and both must be
            // wrapped.
            if (sites != 2)
                throw new InvalidOperationException($"Changed native question counter callsites: {sites}");
            return code;
        }

        internal static IEnumerable<CodeInstruction> MarkerFadeTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>();
            int sites = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // The Action<bool> completion passed to NestedFadeGroupBase.FadeTo is the top
                // stack value, and it is swapped for MarkerFadeCallback's result.
                if (instruction.operand is MethodInfo method && method.Name == "FadeTo"
                    && method.DeclaringType == typeof(NestedFadeGroupBase))
                {
                    InsertMenuCallback(code, instruction, Callback(nameof(MarkerFadeCallback)));
                    sites++;
                }
                else
                    code.Add(new CodeInstruction(instruction));
            }

            if (sites != 1)
                throw new InvalidOperationException($"Changed native map close fade callsite: {sites}");
            return code;
        }

        /// <summary>
        /// Emits the wrapper call and then the original instruction. The checkpoint copies the
        /// original's labels, so branches reach the wrapper first. End-of-block markers move to the
        /// route copy, so the original call stays the last instruction of its protected region.
        /// </summary>
        private static void InsertMenuCallback(List<CodeInstruction> result, CodeInstruction original, MethodInfo callback)
        {
            var checkpoint = new CodeInstruction(original) {opcode = OpCodes.Call, operand = callback};
            checkpoint.blocks.Clear();
            var route = new CodeInstruction(original.opcode, original.operand);
            foreach (ExceptionBlock block in original.blocks)
                if (block.blockType == ExceptionBlockType.EndExceptionBlock) route.blocks.Add(block);
                else checkpoint.blocks.Add(block);
            result.Add(checkpoint);
            result.Add(route);
        }

        /// <summary>
        /// Changes the menu button hint only for the current owner whose input is taken by the
        /// inventory, a transport menu, interaction routing or a menu window. Target selection,
        /// another input handler, or no bound session leaves the native result.
        /// </summary>
        private static void MenuBindingHintPostfix(InputHandler __instance, HeroActionButton actionButtonType, ref PlayerAction __result)
        {
            var session = LocalSession.Active;
            PlayerSlot owner = session?.Context.Current;
            if (session?.Bound != true || owner == null || session.Context.IsTargetSelection
                || session.Input != __instance || !session.IsCurrent(owner)
                || (!session.Inventory.InputFor(owner)
                    && session.Transports?.Menus.InputFor(owner) != true
                    && session.InteractionRouting?.InputFor(owner) != true
		    && !MenuWindows.InputFor(session, owner)))
                return;
            HeroActions owned = owner.Actions;
            switch (actionButtonType)
            {
                case HeroActionButton.MENU_SUBMIT: __result = owned.Jump; break;
                // Cancel falls back to Cast when the player's Attack has no bindings at all.
                // Buttons not listed keep the native action.
                case HeroActionButton.MENU_CANCEL: __result = owned.Attack.UnfilteredBindings.Count > 0 ? owned.Attack : owned.Cast; break;
                case HeroActionButton.MENU_EXTRA: __result = owned.Dash; break;
                case HeroActionButton.MENU_SUPER: __result = owned.DreamNail; break;
            }
        }

        private void InstallNailArts()
        {
            // DeclaredOnly picks the method declared on each listed type rather than an inherited
            // one. All four patches share the effect prefix and finalizer.
            foreach (Type action in new[] {typeof(ListenForAttack), typeof(ListenForAttackV2)})
                Patch(action.GetMethod("OnUpdate", BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly), nameof(EffectActionPrefix), finalizer: nameof(EffectFinalizer),
                    transpiler: nameof(AttackListenerTranspiler));
            Patch(
                typeof(CreateObject).GetMethod("OnEnter", BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nameof(EffectActionPrefix), finalizer: nameof(EffectFinalizer),
                transpiler: nameof(NailArtCreationTranspiler));
            Patch(
                typeof(ActivateGameObject).GetMethod("DoActivateGameObject", BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly),
                nameof(EffectActionPrefix), finalizer: nameof(EffectFinalizer),
                transpiler: nameof(NailArtActivationTranspiler));
        }

        /// <summary>
        /// Stands in for the native read of the Attack field. It receives the actions object the
        /// field came from, plus the FSM action as listener. Input is observed only when the chosen
        /// attack is the nail-art owner's own.
        /// </summary>
        private static PlayerAction ListenerAttack(HeroActions original, FsmStateAction listener)
        {
            LocalSession session = LocalSession.Active;
            Fsm machine = listener.Fsm;
            PlayerAction attack = AttackForMachine(original, session, machine);
            if (NailArtOwner(session, machine) is PlayerSlot owner && owner.Actions.Attack == attack)
                ObserveNailInput(session, owner, attack);
            return attack;
        }

        /// <summary>
        /// Precedence: the owner of an enclosing "Nail Arts" machine, then the machine's actor
        /// owner, then the native actions.
        /// </summary>
        internal static PlayerAction AttackForMachine(HeroActions original, LocalSession session, Fsm machine)
        {
            if (NailArtOwner(session, machine)?.Actions is { } owned)
                return owned.Attack;
            if (session != null && machine != null && ActorFsmOwnership.TryOwner(session, machine, out var owner)
                && owner?.Actions != null)
                return owner.Actions.Attack;
            return original.Attack;
        }

        /// <summary>
        /// Used by the charge-hold rewrite. The receiver is the hero whose method was patched. An
        /// unresolved hero keeps the native attack and records no input.
        /// </summary>
        private static PlayerAction OwnerChargeAttack(HeroActions original, HeroController receiver)
        {
            LocalSession session = LocalSession.Active;
            PlayerSlot owner = session?.Resolve(receiver);
            PlayerAction attack = owner?.Actions?.Attack ?? original.Attack;
            if (owner != null)
                ObserveNailInput(session, owner, attack);
            return attack;
        }

        internal static PlayerSlot NailArtOwner(LocalSession session, Fsm machine)
        {
            TryNailArtOwner(session, machine, out PlayerSlot owner);
            return owner;
        }

        /// <summary>
        /// Walks at most eight levels up through Fsm.Host. For example, a sub-machine hosted by a
        /// "Nail Arts" machine is matched at depth 1. Returns false when the session is not bound.
        /// </summary>
        internal static bool TryNailArtOwner(LocalSession session, Fsm machine, out PlayerSlot owner)
        {
            owner = null;
            if (session?.Bound != true || machine == null)
                return false;
            Fsm current = machine;
            for (int depth = 0; depth < 8 && current != null; depth++, current = current.Host)
                if (current.Name == "Nail Arts" && ActorFsmOwnership.TryOwner(session, current, out owner))
                    return true;
            return false;
        }

        /// <summary>
        /// Player index 0, or a player with no device, counts as a keyboard attacker.
        /// </summary>
        private static bool KeyboardAttack(PlayerSlot p) => p.Index == 0 || p.Device == InputDevice.Null;

        /// <summary>
        /// With a shared keyboard, overlap is never treated as ambiguous. Otherwise a keyboard
        /// binding is ambiguous when another active, connected, current keyboard player has an
        /// overlapping attack binding that is held on the keyboard right now.
        /// </summary>
        private static bool AmbiguousKeyboardAttack(LocalSession session, PlayerSlot owner, BindingSource binding)
        {
            if (session.Controls.SharedKeyboard.Value)
                return false;
            foreach (PlayerSlot other in session.Slots)
            {
                if (other == owner || !other.Ready || !other.Connected || other.Suspended || !session.IsCurrent(other)
                    || !KeyboardAttack(other))
                    continue;
                foreach (BindingSource ownerBinding in other.Actions.Attack.UnfilteredBindings)
                    if (LocalControls.Overlaps(binding, ownerBinding)
                        && ownerBinding.GetState(InputDevice.Null))
                        return true;
            }
            return false;
        }

        private static void ObserveNailInput(LocalSession session, PlayerSlot owner, PlayerAction attack)
        {
            // Single-player sessions record nothing, because ownership needs no proof there.
            if (session.Count < 2)
                return;
            // Any paused, unfocused, menu-open, disabled or absent state clears the player's hold
            // and release, so stale input cannot count later.
            if (!Application.isFocused || session.PanelOpen || session.Inventory.Active
                || session.Manager.isPaused || !owner.Actions.Enabled
                || !owner.Connected || owner.Suspended || owner.WaitingForExit)
            {
                owner.ClearNailArtInput();
                return;
            }
            ObserveNailBinding(session, owner, attack, Time.frameCount);
        }

        /// <summary>
        /// The hold is a tuple of owner handle, action, binding, device and frame. It is refreshed
        /// on every pressed frame, so its frame is the last frame the binding was seen down.
        /// </summary>
        internal static void ObserveNailBinding(LocalSession session, PlayerSlot owner, PlayerAction attack, int frame)
        {
            InputDevice device = EquipmentPanelInput.DeviceFor(session, owner);
            bool keyboard = KeyboardAttack(owner);
            var hold = owner.NailArtHold;
            // A keyboard hold (Null device) stays valid only for keyboard players. A device hold
            // stays valid only for the same, still-attached device.
            bool held = hold.Owner == owner.Handle && ReferenceEquals(hold.Action, attack)
                && (ReferenceEquals(hold.Device, InputDevice.Null) ? keyboard
                    : ReferenceEquals(hold.Device, device) && device.IsAttached);
            // The unsigned difference rejects frames before the hold. For example, hold at frame
            // 100: a release at 102 gives 2 and is accepted, 103 gives 3 and is refused, and 99
            // wraps to 4294967295 and is refused. The held binding must also be up again on its
            // device.
            if (attack.WasReleased && held && unchecked((uint)(frame - hold.Frame)) <= 2u
                && attack.UnfilteredBindings.Any(binding => ReferenceEquals(binding, hold.Binding))
                && !hold.Binding.GetState(hold.Device))
            {
                owner.NailArtReleaseOwner = owner.Handle;
                owner.NailArtReleaseFrame = frame;
                owner.NailArtHold = default;
                return;
            }
            if (attack.IsPressed)
                foreach (BindingSource binding in attack.UnfilteredBindings)
                {
                    bool keyboardBinding = binding is KeyBindingSource or MouseBindingSource;
                    // The ternary binds looser than ||, so for device bindings all three tests
                    // apply: a device binding, a non-Null device, and an attached device. Keyboard
                    // or mouse bindings only need a keyboard player.
                    if (keyboardBinding ? !keyboard : !(binding is DeviceBindingSource)
                        || ReferenceEquals(device, InputDevice.Null) || !device.IsAttached)
                        continue;
                    InputDevice attackDevice = keyboardBinding ? InputDevice.Null : device;
                    if (!binding.GetState(attackDevice) || keyboardBinding
                        && AmbiguousKeyboardAttack(session, owner, binding))
                        continue;
                    // The first qualifying binding wins and is stamped with this frame.
                    owner.NailArtHold = (owner.Handle, attack, binding, attackDevice, frame);
                    return;
                }
            // A hold survives only while released and at most two frames old, waiting for
            // WasReleased. It is dropped when pressed with no qualifying binding, or when it grows
            // too old.
            if (!held || attack.IsPressed || unchecked((uint)(frame - hold.Frame)) > 2u)
                owner.NailArtHold = default;
        }

        /// <summary>
        /// Generation 0 rejects a default handle, which is the value stored after a release is
        /// cleared or consumed.
        /// </summary>
        internal static bool HasNailRelease(PlayerSlot owner, int frame) => owner.Handle.Generation != 0
            && owner.NailArtReleaseOwner == owner.Handle
            && unchecked((uint)(frame - owner.NailArtReleaseFrame)) <= 2u;

        /// <summary>
        /// Replaces Instantiate(prefab, position, rotation), with the CreateObject action added as
        /// a fourth argument. A clone with a DamageEnemies component (inactive children included)
        /// and no HealthManager or DamageHero of its own is bound to the nail-art owner.
        /// </summary>
        private static GameObject CreateNailArtVisual(GameObject prefab, Vector3 position, Quaternion rotation,
            CreateObject action)
        {
            LocalSession session = LocalSession.Active;
            PlayerSlot owner = NailArtOwner(session, action.Fsm);
            PooledSpawnSource source = owner != null && session != null
                ? new PooledSpawnSource(session, owner) : default;
            GameObject clone = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (source.Current && clone && clone.GetComponentInChildren<DamageEnemies>(true)
                && !clone.GetComponent<HealthManager>() && !clone.GetComponent<DamageHero>())
            {
                source.Session.BindPooled(clone, source.Player, false, false);
                source.Session.Trace?.Record("nail-art", "bound detached strike " + clone.name,
                    source.Player.Index + 1);
            }
            return clone;
        }

        /// <summary>
        /// Replaces the action's target lookup. Single-player sessions, targets that deal no enemy
        /// damage, and machines without a nail-art owner keep the native target.
        /// </summary>
        private static GameObject NailArtActivationTarget(Fsm fsm, FsmOwnerDefault reference,
            ActivateGameObject action)
        {
            GameObject raw = fsm.GetOwnerDefaultTarget(reference);
            LocalSession session = LocalSession.Active;
            PlayerSlot owner = NailArtOwner(session, fsm);
            if (session == null || owner == null || !raw || session.Count < 2)
                return raw;
            if (!raw.GetComponentInChildren<DamageEnemies>(true))
                return raw;
            // Redirects the target to the owner's counterpart object first. Shaman strikes then
            // get the extra ownership resolution below.
            GameObject owned = ActorReferences.Remap(session, owner, raw) as GameObject;
            bool enabled = action.activate.Value;
            bool temporaryLocator = false;
            if (owned is { } strike && strike && IsShamanStrike(strike.name))
            {
                // The delivering player is the one whose hero contains the strike. Root falls back
                // to the player the strike itself resolves to.
                PlayerSlot delivery = session.Resolve(strike.GetComponentInParent<HeroController>(true));
                PlayerSlot root = delivery ?? session.Resolve(strike);
                // Reuses a personal strike already cached for this owner.
                if (owner.NailStrikes.TryGetValue(strike, out GameObject existing) && existing)
                    owned = existing;
                else if (root != null && root != owner)
                {
                    GameObject counterpart = delivery == null ? null : ActorReferences.Counterpart(strike,
                        delivery.Hero, owner.Hero);
                    // Prefers the same strike on the owner's own hero when it deals damage.
                    // Otherwise, for a strike that is not a hero, enemy or hazard, either uses the
                    // unattached inactive strike just being enabled as a one-time locator, or
                    // obtains a personal copy.
                    if (counterpart && counterpart.GetComponentInChildren<DamageEnemies>(true))
                        owned = counterpart;
                    else if (!strike.GetComponentInChildren<HeroController>(true)
                        && !strike.GetComponentInChildren<HealthManager>(true)
                        && !strike.GetComponentInChildren<DamageHero>(true))
                    {
                        if (enabled && delivery == null && !strike.activeSelf)
                            temporaryLocator = true;
                        else
                            owned = session.PersonalNailStrike(owner, strike, root, enabled);
                    }
                }
            }
            if (owned)
            {
                bool shaman = IsShamanStrike(raw.name);
                PlayerSlot delivery = shaman ? session.Resolve(owned.GetComponentInParent<HeroController>(true)) : null;
                PlayerSlot strikeOwner = delivery ?? session.Resolve(owned);
                // The final target is accepted when it is the temporary locator, belongs to the
                // owner, or belongs to no one and is not a retired source. Enabling then binds
                // damage ownership for unowned or shaman strikes that are not enemies or hazards.
                if (temporaryLocator || strikeOwner == owner
                    || (strikeOwner == null && !session.RetiredSource(owned)))
                {
                    if (enabled && (strikeOwner == null || shaman) && !owned.GetComponentInChildren<HealthManager>(true)
                        && !owned.GetComponentInChildren<DamageHero>(true))
                        session.BindPooled(owned, owner, false, true);
                    if (enabled && shaman)
                        session.Trace?.RecordLimited("nail-art", owner.Index + 1, "shaman-delivered",
                            "Shaman strike enabled with P" + (owner.Index + 1) + " damage ownership");
                    return owned;
                }
            }
            // Any other player's strike is logged and null is returned as the target, so this
            // owner never toggles another body's strike.
            session.Trace?.RecordLimited("nail-art", owner.Index + 1, "foreign-activation",
                "ignored activation of another body's strike: " + raw.name);
            return null;
        }

        internal static bool IsShamanStrike(string name) => name is "Charge Slash Shaman" or "Charge Slash Shaman(Clone)";

        private static IEnumerable<CodeInstruction> NailArtActivationTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int matches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Before the target call, the action (argument 0) is pushed and the call is
                // replaced by NailArtActivationTarget. The original call is not emitted. Block
                // markers are split as in InsertMenuCallback.
                if (!instruction.Calls(GetActionTarget)) { yield return instruction; continue; }
                matches++;
                var checkpoint = new CodeInstruction(instruction) {opcode = OpCodes.Ldarg_0, operand = null};
                checkpoint.blocks.Clear();
                var call = new CodeInstruction(OpCodes.Call, Callback(nameof(NailArtActivationTarget)));
                foreach (ExceptionBlock block in instruction.blocks)
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock) call.blocks.Add(block);
                    else checkpoint.blocks.Add(block);
                yield return checkpoint;
                yield return call;
            }
            if (matches != 1)
                throw new InvalidOperationException($"Native ActivateGameObject target sites changed: {matches}");
        }

        private static IEnumerable<CodeInstruction> NailArtCreationTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int matches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Only the generic Instantiate overload that returns GameObject is replaced, and
                // exactly one such site must exist.
                if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(UnityEngine.Object)
                    && method.Name == "Instantiate" && method.IsGenericMethod && method.ReturnType == typeof(GameObject))
                {
                    matches++;
                    var checkpoint = new CodeInstruction(instruction) {opcode = OpCodes.Ldarg_0, operand = null};
                    checkpoint.blocks.Clear();
                    var call = new CodeInstruction(OpCodes.Call, Callback(nameof(CreateNailArtVisual)));
                    foreach (ExceptionBlock block in instruction.blocks)
                        if (block.blockType == ExceptionBlockType.EndExceptionBlock) call.blocks.Add(block);
                        else checkpoint.blocks.Add(block);
                    yield return checkpoint;
                    yield return call;
                }
                else
                    yield return instruction;
            }
            if (matches != 1)
                throw new InvalidOperationException($"Native CreateObject instantiate sites changed: {matches}");
        }

        /// <summary>
        /// The attack listeners read the Attack field at four sites, and every one is replaced.
        /// </summary>
        private static IEnumerable<CodeInstruction> AttackListenerTranspiler(IEnumerable<CodeInstruction> instructions)
            => ReadOwnedAttack(instructions, nameof(ListenerAttack), 4, chargeOnly: false);

        /// <summary>
        /// Only the single Attack read that feeds the held-attack check and, four instructions
        /// later, the charge check is replaced.
        /// </summary>
        private static IEnumerable<CodeInstruction> NailChargeHoldTranspiler(IEnumerable<CodeInstruction> instructions)
            => ReadOwnedAttack(instructions, nameof(OwnerChargeAttack), 1, chargeOnly: true);

        private static IEnumerable<CodeInstruction> ReadOwnedAttack(IEnumerable<CodeInstruction> instructions,
            string read, int expected, bool chargeOnly)
        {
            var source = instructions.ToList();
            var result = new List<CodeInstruction>(source.Count + expected);
            int replaced = 0;
            for (int i = 0; i < source.Count; i++)
            {
                CodeInstruction instruction = source[i];
                // Detects the pattern where the next instruction calls IsAttackHeld and the
                // instruction four places later calls CanCharge.
                bool chargeCheck = i + 4 < source.Count && source[i + 1].Calls(IsAttackHeld)
                    && source[i + 4].Calls(CanCharge);
                if (!instruction.LoadsField(AttackField) || chargeOnly && !chargeCheck)
                {
                    result.Add(instruction);
                    continue;
                }
                // Replaces the field load, which consumes the actions object, with a push of
                // argument 0 and a call to the reader. The reader therefore receives both the
                // actions and the patched instance. Each replacement adds one instruction, which
                // is why the list is sized at count plus expected.
                var checkpoint = new CodeInstruction(instruction) {opcode = OpCodes.Ldarg_0, operand = null};
                checkpoint.blocks.Clear();
                var call = new CodeInstruction(OpCodes.Call, Callback(read));
                foreach (ExceptionBlock block in instruction.blocks)
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock) call.blocks.Add(block);
                    else checkpoint.blocks.Add(block);
                result.Add(checkpoint);
                result.Add(call);
                replaced++;
            }
            if (replaced != expected)
                throw new InvalidOperationException($"Native attack read changed: {read} sites={replaced}");
            return result;
        }

        /// <summary>
        /// In multiplayer, a nail-art charge succeeds only after the owner's own attack release in
        /// the last two frames. Input is refreshed here first, so a release from this same frame
        /// counts.
        /// </summary>
        private static bool NailArtPrefix(HeroController __instance, MethodBase __originalMethod, ref bool __result,
            out NativeContext.Lease __state)
        {
            __state = default;
            LocalSession session = LocalSession.Active;
            Fsm machine = FsmOrigins.ExecutingMachine;
            PlayerSlot owner = NailArtOwner(session, machine);
            if (session != null && owner != null && session.Count > 1)
            {
                ObserveNailInput(session, owner, owner.Actions.Attack);
                if (!HasNailRelease(owner, Time.frameCount))
                {
                    __result = false;
                    session.Trace?.RecordLimited("nail-art", owner.Index + 1, "missing-release",
                        "charge rejected: no personal attack release, state=" + machine?.ActiveStateName);
                    return false;
                }
            }
            // An owned machine evaluates the predicate on the nail-art owner's hero, falling back
            // to the machine owner, and skips the native body when that hero differs from the
            // instance. An ownership hit with no player refuses the charge. All other cases go
            // through ScopePrefix with a lease in __state.
            if (session != null && machine != null && ActorFsmOwnership.TryOwner(session, machine, out PlayerSlot redirected))
            {
                redirected = owner ?? redirected;
                if (redirected == null) { __result = false; return false; }
                if (!ReferenceEquals(redirected.Hero, __instance))
                {
                    using (session.Context.Enter(redirected))
                    {
                        session.Trace?.Record("nail-art", $"redirected predicate to P{redirected.Index + 1} from P{(session.Resolve(__instance)?.Index ?? -1) + 1} ({machine.Name})", redirected.Index + 1);
                        __result = redirected.Hero.CanNailArt();
                    }
                    return false;
                }
            }
            return ScopePrefix(__instance, __originalMethod, out __state);
        }

        /// <summary>
        /// Acts only when the native check actually ran and allowed the charge.
        /// </summary>
        private static void NailArtPostfix(HeroController __instance, bool __result, bool __runOriginal)
        {
            if (!__runOriginal || !__result)
                return;
            var session = LocalSession.Active;
            PlayerSlot owner = session?.Resolve(__instance);
            if (owner == null)
                return;
            Fsm machine = FsmOrigins.ExecutingMachine;
            // Clearing the release owner consumes the release, so HasNailRelease fails for a
            // second charge within the same two-frame window.
            if (NailArtOwner(session, machine) == owner)
                owner.NailArtReleaseOwner = default;
            session.Trace?.Record("nail-art",
                $"accepted by P{owner.Index + 1} ({machine?.Name ?? "native"}) release={owner.Actions?.Attack.WasReleased == true}",
                owner.Index + 1);
        }
    }
}
