/*
 * Rewrites game methods at runtime, mostly by Harmony transpilers that swap one native call or
 * field read for a static callback in this class, so each affected action is tied to a player in
 * the active LocalSession. Most transpilers count their matches and throw when the count differs,
 * so a changed game method fails at patch time instead of being partly rewritten. When a replaced
 * call sits on an exception block edge, opening markers stay on the first emitted instruction and
 * the end marker moves to the last. Most callbacks fall back to the native behaviour when no
 * session is bound; otherwise they hand work to session components or run the native code inside a
 * per-player context.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using InControl;
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections;

namespace Cyrorix.Silksong.Native
{
    internal sealed partial class NativeHooks : IDisposable
    {
        /// <summary>
        /// Stands in for the Transform.localPosition setter inside the patched SetPosition action.
        /// The IL already has the transform and vector on the stack, and the transpiler pushes the
        /// action as a third argument, so the write is the same as before and is then reported.
        /// </summary>
        private static void BenchLocalPlacement(Transform target, Vector3 position,
            SetPosition action)
        {
            target.localPosition = position;
            // The write comes first, so whatever RecordBenchPlacement passes the transform to sees
            // it already moved.
            RecordBenchPlacement(action, target);
        }

        private static void RecordBenchPlacement(SetPosition action,
            Transform target)
        {
            // Reports only when the action has an x or vector input set. Placements driven by
            // other inputs alone, with x and vector both None, are not passed on.
            if (!action.x.IsNone || !action.vector.IsNone)
            {
                // Both calls are null-conditional, so with no active session, or a session without
                // these components, the report is dropped without error.
                LocalSession.Active?.Benches?.ObserveBenchPlacement(
                    action.Fsm, target);
                LocalSession.Active?.FleaGames?.ObservePlacement(
                    action.Fsm, target);
            }
        }

        /// <summary>
        /// Replaces every position or localPosition setter call with a push of the action (ldarg_0)
        /// followed by a call to the matching callback. The stack then holds transform, vector and
        /// action, which is the callback's parameter list.
        /// </summary>
        private static IEnumerable<CodeInstruction> BenchPositionTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var world = typeof(Transform).GetProperty("position").SetMethod;
            var local = typeof(Transform).GetProperty("localPosition").SetMethod;
            var count = 0;
            // Works on the output of BenchLookupTranspiler, so one pass applies both rewrites and
            // both count checks.
            foreach (var instruction in BenchLookupTranspiler(instructions))
            {
                var replacement = instruction.Calls(world) ? "BenchWorldPlacement"
                    : instruction.Calls(local) ? "BenchLocalPlacement" : null;
                if (replacement == null)
                {
                    yield return instruction;
                    continue;
                }

                // Copying the setter instruction keeps its labels, so branches that targeted the
                // setter call now land on the pushed action instead of skipping it.
                var load = new CodeInstruction(instruction) {
                    opcode = OpCodes.Ldarg_0,
                    operand = null
                };
                // The copied markers are cleared and then split. Opening markers go on the load
                // and the end marker goes on the call, so a protected region that ended at the
                // setter still ends after the replacement.
                load.blocks.Clear();
                var call = new CodeInstruction(OpCodes.Call,
                    Callback(replacement));
                foreach (var block in instruction.blocks)
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                        call.blocks.Add(block);
                    else
                        load.blocks.Add(block);
                yield return load;
                yield return call;
                count++;
            }

            // Exactly two setter calls in total must be rewritten; any other count means the
            // native method no longer has the expected shape.
            if (count != 2)
                throw new InvalidOperationException(
                    $"The native bench placement writes changed: {count}");
        }

        private static IEnumerable<CodeInstruction> BenchLookupTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // Only the overload that takes an FsmOwnerDefault is matched.
            var lookup = typeof(Fsm).GetMethod("GetOwnerDefaultTarget",
                new[] { typeof(FsmOwnerDefault) });
            var count = 0;
            foreach (var instruction in instructions)
            {
                if (!instruction.Calls(lookup))
                {
                    yield return instruction;
                    continue;
                }
                count++;
                // Switching the opcode to a static call keeps the stack arguments, the Fsm
                // receiver and the FsmOwnerDefault, as the inputs to BenchLookup. The copy keeps
                // labels and block markers, so control flow is unchanged.
                yield return new CodeInstruction(instruction) {
                    opcode = OpCodes.Call,
                    operand = Callback(nameof(BenchLookup))
                };
            }
            if (count != 1)
                throw new InvalidOperationException(
                    $"The native bench target lookup changed: {count}");
        }

        /// <summary>
        /// Caps the silk regeneration target at the current silk maximum while a session is bound.
        /// For example, regen max 9 and silk max 6 gives 6. With no bound session, or once
        /// UnlockSilkFinalCutscene is set, the native 9 is returned unchanged.
        /// </summary>
        private static int BoundedSilkRegenTarget(PlayerData data)
        {
            var target = data.CurrentSilkRegenMax;
            if (LocalSession.Active?.Bound != true
                || data.UnlockSilkFinalCutscene)
                return target;
            return Math.Min(target, data.CurrentSilkMax);
        }

        /// <summary>
        /// Swaps each CurrentSilkRegenMax getter call for BoundedSilkRegenTarget. The PlayerData
        /// receiver already on the stack becomes the callback's only argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> BoundedSilkRegenTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var original = typeof(PlayerData)
                .GetProperty(nameof(PlayerData.CurrentSilkRegenMax)).GetMethod;
            var changed = 0;
            foreach (var instruction in instructions)
            {
                if (!instruction.Calls(original))
                {
                    yield return instruction;
                    continue;
                }
                changed++;
                yield return new CodeInstruction(instruction) {
                    opcode = OpCodes.Call,
                    operand = Callback(nameof(BoundedSilkRegenTarget))
                };
            }
            // Both one and two getter sites are accepted; any other count aborts the patch.
            if (changed != 1 && changed != 2)
                throw new InvalidOperationException(
                    "The native silk regeneration limits changed.");
        }

        /// <summary>
        /// Returns the player behind a harvest contact only if the contact is current and aimed at
        /// this breakable. The session must be bound with death handling enabled and its context
        /// must hold a current identity outside target selection. The contact's player must be the
        /// context's current slot, and that player must not be down, suspended or waiting to exit.
        /// Any failed check gives null.
        /// </summary>
        internal static PlayerSlot BreakableRangeAttacker(
            Breakable target, HarvestContact hit)
        {
            if (hit == null || !ReferenceEquals(hit.Receiver, target) || !hit.Current)
                return null;
            var session = hit.Session;
            var slot = hit.Player;
            if (!session.Bound || !(session.Death?.Enabled ?? false)
                || !session.Context.CurrentIdentity || session.Context.IsTargetSelection
                || !ReferenceEquals(session.Context.Current, slot)
                || slot.Down || slot.Suspended || slot.WaitingForExit)
                return null;
            return slot;
        }

        private static bool BreakableRangeInside(TrackTriggerObjects range,
            Breakable target)
        {
            // The native result wins whenever the range already counts something inside; the extra
            // check only runs to turn a false into a true.
            if (range.IsInside) return true;
            // The shared harvest contact is read once so that the attacker check and the later
            // report use the same contact.
            var contact = harvestContact;
            var slot = BreakableRangeAttacker(target, contact);
            // A dead attacker, or one whose hero has trigger events paused, is not counted.
            if (slot == null || !slot.Alive || slot.Hero.cState.isTriggerEventsPaused)
                return false;
            // The hero's body collider is read through a field accessor. A missing or inactive
            // body cannot overlap anything, so the check ends here.
            var body = BreakableRangeFields.Body.Get(slot.Hero);
            if (body == null || !body.isActiveAndEnabled) return false;
            var holder = body.gameObject;
            // Mirrors the range's own filtering for the body's object. Its layer bit must be in
            // the range's mask: layer 9 needs bit 512 set. The object must not be ignored and must
            // be countable by the range.
            if ((BreakableRangeFields.Layers.Get(range) & (1 << holder.layer)) == 0
                || BreakableRangeFields.Ignored.Invoke(range, holder)
                || !BreakableRangeFields.Counted.Invoke(range, holder)) return false;
            // A null or empty include list admits any tag; a non-empty list requires the object to
            // carry at least one listed tag.
            var include = BreakableRangeFields.Include.Get(range);
            if (include != null && include.Count != 0
                && !include.Exists(holder.CompareTag)) return false;
            var exclude = BreakableRangeFields.Exclude.Get(range);
            if (exclude != null && exclude.Exists(holder.CompareTag)) return false;
            // Looks for one trigger collider on the range object that really overlaps the body.
            // Checking collider distance directly avoids waiting for a trigger callback.
            foreach (var trigger in range.GetComponents<Collider2D>())
            {
                // Skips colliders that could not report a contact: inactive colliders, solid
                // colliders, the body itself, and layer or collider pairs that physics is set to
                // ignore.
                if (trigger == null || !trigger.isActiveAndEnabled || !trigger.isTrigger
                    || ReferenceEquals(trigger, body)
                    || Physics2D.GetIgnoreLayerCollision(
                        trigger.gameObject.layer, holder.layer)
                    || Physics2D.GetIgnoreCollision(trigger, body)) continue;
                // Distance must be valid and overlapped. A valid result with a positive gap counts
                // as outside.
                var distance = trigger.Distance(body);
                if (distance.isValid && distance.isOverlapped)
                {
                    contact.Session.TryReportFlow(
                        "breakable", "accepted current range contact on " + target.gameObject.name,
                        slot.Index + 1);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches a name containing any of the four substrings, ignoring case. A name containing
        /// "cage" in any casing matches.
        /// </summary>
        internal static bool JailBarrierName(string name)
        {
            if (name.IndexOf("Grindle", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return name.IndexOf("Jail", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("Prison", StringComparison.OrdinalIgnoreCase) >= 0
                   || name.IndexOf("Cage", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool JailBarrier(GameObject hit)
        {
            // Only objects in the scene with this exact ordinal name qualify; anything else, or a
            // null object, returns false before the hierarchy is walked.
            if (hit == null || !string.Equals(hit.scene.name, "Bone_12",
                StringComparison.Ordinal)) return false;
            // Walks from the hit object up through every ancestor, so a matching parent name marks
            // all of its children.
            for (var node = hit.transform; node != null; node = node.parent)
                if (JailBarrierName(node.name)) return true;
            return false;
        }

        /// <summary>
        /// Replaces the native onlyDamageEnemies flag for one contact. The flag is cleared only
        /// when every check passes: it is set, the session is bound with death handling, the attack
        /// is a needle attack, and the current identity owns the attack outside target selection.
        /// The target must also sit under a matching barrier. Otherwise the native value passes
        /// through.
        /// </summary>
        private static bool EnemyOnlyForContact(bool onlyEnemies, DamageEnemies attack,
            GameObject target)
        {
            var session = LocalSession.Active;
            if (!onlyEnemies || session?.Bound != true || session.Death?.Enabled != true
                || !NeedleAttack.Get(attack) || !session.Context.CurrentIdentity
                || session.Context.IsTargetSelection
                || !ReferenceEquals(session.Context.Current, session.Resolve(attack))
                || !JailBarrier(target)) return onlyEnemies;
            // The flag is cleared only if one of the attack's current hit responders is a
            // breakable, breakable holder or chain interaction. Other responders on the same
            // object leave the enemy-only filter in force.
            foreach (var responder in CurrentHitResponders.Get(attack))
                if (responder is Breakable || responder is BreakableHolder
                    || responder is ChainInteraction)
                {
                    session.TryReportFlow("breakable", "admitted needle contact with " + target.name,
                        session.Context.Current.Index + 1);
                    return false;
                }
            return onlyEnemies;
        }

        /// <summary>
        /// At the single read of onlyDamageEnemies, the loaded bool is kept on the stack. Then the
        /// DamageEnemies instance (ldarg_0) and the patched method's first argument (ldarg_1) are
        /// pushed. EnemyOnlyForContact takes those three values and leaves the bool the native code
        /// tests.
        /// </summary>
        internal static IEnumerable<CodeInstruction> BreakableHitFilterTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var filter = FieldAccess.Field(typeof(DamageEnemies), "onlyDamageEnemies");
            var sites = 0;
            foreach (var instruction in instructions)
            {
                if (!instruction.LoadsField(filter))
                {
                    yield return instruction;
                    continue;
                }

                // The read keeps its labels and opening markers, but any end marker moves to the
                // call, so a protected region closing at the read still covers the whole inserted
                // sequence.
                var read = new CodeInstruction(instruction);
                read.blocks.RemoveAll(block =>
                    block.blockType == ExceptionBlockType.EndExceptionBlock);
                var filterBlock = new CodeInstruction(OpCodes.Call,
                    Callback(nameof(EnemyOnlyForContact)));
                foreach (var block in instruction.blocks)
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                        filterBlock.blocks.Add(block);
                yield return read;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldarg_1);
                yield return filterBlock;
                sites++;
            }
            if (sites != 1)
                throw new InvalidOperationException(
                    "Native scenery hit filter changed: " + sites);
        }

        /// <summary>
        /// Stands in for the single IHitResponder.Hit interface call. The responder and hit are
        /// already on the stack. With no bound session, or with death handling off, it is a plain
        /// pass-through.
        /// </summary>
        private static IHitResponder.HitResponse ApplyBufferedHit(IHitResponder responder,
            HitInstance hit)
        {
            var session = LocalSession.Active;
            if (session?.Bound != true || session.Death?.Enabled != true)
                return responder.Hit(hit);
            var slot = session.Resolve(hit.Source);
            // A hit whose source maps to no player is dropped with a default response when the
            // session lists that source as retired. Otherwise it reaches the responder as native.
            if (slot == null)
                return session.RetiredSource(hit.Source)
                    ? default(IHitResponder.HitResponse) : responder.Hit(hit);
            // The hit runs inside the owner's context, and the using block restores the previous
            // context even if the responder throws.
            using (session.Context.Enter(slot, false))
            {
                var result = responder.Hit(hit);
                // Reports only breakable-type responders in the one named scene. The component
                // null checks use Unity's overloaded comparison, which also treats destroyed
                // objects as null.
                if (responder is Component component && component != null
                    && (responder is Breakable || responder is BreakableHolder
                        || responder is ChainInteraction || responder is HitResponse)
                    && component != null && component.gameObject.scene.name == "Bone_12")
                    session.TryReportFlow("breakable",
                        $"hit {component.name} via {responder.GetType().Name} first={hit.IsFirstHit} result={(IHitResponder.Response)result}",
                        slot.Index + 1);
                return result;
            }
        }

        internal static IEnumerable<CodeInstruction> BufferedHitOwnershipTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var target = typeof(IHitResponder).GetMethod(nameof(IHitResponder.Hit));
            var sites = 0;
            foreach (var instruction in instructions)
            {
                if (!instruction.Calls(target))
                {
                    yield return instruction;
                    continue;
                }
                sites++;
                // The interface callvirt becomes a static call. The receiver on the stack becomes
                // the callback's first argument.
                yield return new CodeInstruction(instruction) {
                    opcode = OpCodes.Call,
                    operand = Callback(nameof(ApplyBufferedHit))
                };
            }
            if (sites != 1)
                throw new InvalidOperationException(
                    "Native buffered damage route changed: " + sites);
        }


        /// <summary>
        /// Installs every patch the message canvas flow needs. These cover showing, clicking,
        /// hiding and destroying the canvas, UI input start and stop, EventSystem selection
        /// changes, and every input-module read, so a message can be tied to one player's controls.
        /// </summary>
        private void InstallCanvasMessages()
        {
            Patch(typeof(GenericMessageCanvas).GetMethod("ShowInternal",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic),
                nameof(CanvasShowPrefix), null, nameof(CanvasShowFinalizer),
                nameof(CanvasShowTranspiler));
            Named(typeof(GenericMessageCanvas), nameof(GenericMessageCanvas.OkButtonClicked),
                nameof(CanvasClickPrefix));
            Named(typeof(GenericMessageCanvas), nameof(GenericMessageCanvas.Hide),
                nameof(CanvasHidePrefix));
            Named(typeof(GenericMessageCanvas), "OnDestroy", nameof(CanvasDestroyedPrefix));
            // StartUIInput and StopUIInput share one prefix. It reads the patched method's name to
            // tell which of the two fired.
            foreach (var methodName in new[] { "StartUIInput", "StopUIInput" })
                Patch(typeof(InputHandler).GetMethod(methodName, BindingFlags.Public
                        | BindingFlags.Instance | BindingFlags.NonPublic),
                    nameof(CanvasInputChanging), null, null,
                    nameof(SafeUiInputTranspiler));
            // Patches all declared SetSelectedGameObject overloads and the sendNavigationEvents
            // setter. Methods without a method body cannot be patched and are skipped.
            foreach (var method in typeof(EventSystem).GetMethods(
                BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.NonPublic))
                if ((method.Name == nameof(EventSystem.SetSelectedGameObject)
                     || method.Name == "set_sendNavigationEvents")
                    && method.GetMethodBody() != null)
                    Patch(method, nameof(CanvasUiChanging));
            // Every ordinary method of the input module runs inside a module scope and has its
            // action reads rewritten. Property accessors are excluded by IsSpecialName and get
            // postfixes below instead.
            foreach (var method in typeof(HollowKnightInputModule).GetMethods(
                BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.NonPublic))
                if (!method.IsSpecialName && method.GetMethodBody() != null)
                    Patch(method, nameof(CanvasModulePrefix), null,
                        nameof(CanvasModuleFinalizer), nameof(CanvasModuleReadTranspiler));
            // Each action getter gets the same postfix, which tells the properties apart by the
            // patched method's name.
            foreach (var property in new[] { nameof(HollowKnightInputModule.SubmitAction),
                nameof(HollowKnightInputModule.CancelAction),
                nameof(HollowKnightInputModule.JumpAction),
                nameof(HollowKnightInputModule.CastAction),
                nameof(HollowKnightInputModule.AttackAction) })
                Patch(typeof(HollowKnightInputModule).GetProperty(property).GetMethod,
                    null, nameof(CanvasActionPostfix));
            Patch(typeof(HollowKnightInputModule)
                .GetProperty(nameof(HollowKnightInputModule.MoveAction)).GetMethod,
                null, nameof(CanvasMovePostfix));
        }

        /// <summary>
        /// Decides who owns a message show. Without a bound session or a current native identity,
        /// the show is recorded as unowned and runs natively. Otherwise CanvasMessages.Begin opens
        /// a run, and a null run skips the native show. The run is passed to the finalizer through
        /// __state.
        /// </summary>
        private static bool CanvasShowPrefix(GenericMessageCanvas __instance,
            Action onOk, out CanvasMessages.Scope __state)
        {
            // __state is set first so the finalizer always gets a defined scope, including when
            // the prefix returns early or skips the original.
            __state = default(CanvasMessages.Scope);
            var session = LocalSession.Active;
            if (session?.Bound != true || !session.NativeIdentityCurrent)
            {
                CanvasMessages.UnownedShow(__instance);
                return true;
            }
            var run = CanvasMessages.Begin(session, __instance, onOk);
            if (run == null) return false;
            __state = new CanvasMessages.Scope(run);
            return true;
        }

        /// <summary>
        /// Runs whether ShowInternal finished, threw or was skipped. If it threw, the run is
        /// closed. Each cleanup step has its own try so one failure cannot skip the next. Failures
        /// are joined with the original exception.
        /// </summary>
        private static Exception CanvasShowFinalizer(Exception __exception,
            CanvasMessages.Scope __state)
        {
            try
            {
                if (__exception != null) __state.Run?.Close(true);
            }
            catch (Exception cleanup)
            {
                __exception = RoutineErrors.Join(
                    "Native message show and cleanup failed.", __exception, cleanup);
            }
            try { __state.Dispose(); }
            catch (Exception inner)
            {
                __exception = RoutineErrors.Join(
                    "Native message context restoration failed.", __exception, inner);
            }
            // Returning the exception rethrows it, while returning null ends the call normally. A
            // clean show with successful cleanup returns null.
            return __exception;
        }

        /// <summary>
        /// CanvasMessages decides whether the native OK handling runs; returning false skips it.
        /// </summary>
        private static bool CanvasClickPrefix(GenericMessageCanvas __instance)
        {
            return CanvasMessages.Click(__instance);
        }

        /// <summary>
        /// Returning false from CanvasMessages keeps the native Hide from running.
        /// </summary>
        private static bool CanvasHidePrefix(GenericMessageCanvas __instance)
        {
            return CanvasMessages.Hiding(__instance);
        }

        private static void CanvasDestroyedPrefix(GenericMessageCanvas __instance)
        {
            CanvasMessages.Disabled(__instance);
        }

        private static void CanvasInputChanging(MethodBase __originalMethod)
        {
            CanvasMessages.InputChanged(LocalSession.Active, __originalMethod.Name);
        }

        private static void CanvasUiChanging()
        {
            CanvasMessages.UiChanged(LocalSession.Active);
        }

        /// <summary>
        /// Opens a module scope around every patched module method; the finalizer disposes it even
        /// when the method throws.
        /// </summary>
        private static void CanvasModulePrefix(HollowKnightInputModule __instance,
            out CanvasMessages.Scope __state)
        {
            __state = CanvasMessages.EnterModule(LocalSession.Active, __instance);
        }

        private static Exception CanvasModuleFinalizer(Exception __exception,
            CanvasMessages.Scope __state)
        {
            // The exception is passed back unchanged, so module errors surface exactly as before.
            __state.Dispose();
            return __exception;
        }

        /// <summary>
        /// When CanvasMessages ties this module to a player, each action getter returns that
        /// player's matching action instead of the module's. Unknown getter names and an unowned
        /// module keep the native result.
        /// </summary>
        private static void CanvasActionPostfix(HollowKnightInputModule __instance,
            MethodBase __originalMethod, ref PlayerAction __result)
        {
            var slot = CanvasMessages.ForModule(LocalSession.Active, __instance);
            if (slot == null) return;
            var actions = slot.Actions;
            __result = __originalMethod.Name switch {
                "get_SubmitAction" => actions.MenuSubmit,
                "get_CancelAction" => actions.MenuCancel,
                "get_JumpAction" => actions.Jump,
                "get_CastAction" => actions.Cast,
                "get_AttackAction" => actions.Attack,
                _ => __result
            };
        }

        private static void CanvasMovePostfix(HollowKnightInputModule __instance,
            ref PlayerTwoAxisAction __result)
        {
            var slot = CanvasMessages.ForModule(LocalSession.Active, __instance);
            if (slot != null) __result = slot.Actions.MoveVector;
        }

        /// <summary>
        /// Reads an action by numeric kind for rewritten module code: 0 submit, 1 cancel, 2 jump, 3
        /// cast, 4 attack. The numbering must match CanvasModuleReadTranspiler. An unowned module
        /// falls back to its own getters, and any other kind throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PlayerAction CanvasReadAction(HollowKnightInputModule module,
            int kind)
        {
            var slot = CanvasMessages.ForModule(LocalSession.Active, module);
            if (slot == null)
                return kind == 0 ? module.SubmitAction : kind == 1 ? module.CancelAction
                    : kind == 2 ? module.JumpAction : kind == 3 ? module.CastAction
                    : kind == 4 ? module.AttackAction : throw new ArgumentOutOfRangeException(
                        nameof(kind));
            var actions = slot.Actions;
            return kind == 0 ? actions.MenuSubmit : kind == 1 ? actions.MenuCancel
                : kind == 2 ? actions.Jump : kind == 3 ? actions.Cast
                : kind == 4 ? actions.Attack : throw new ArgumentOutOfRangeException(
                    nameof(kind));
        }

        /// <summary>
        /// Returns the owning player's move vector, or the module's own MoveAction when no player
        /// owns the module.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PlayerTwoAxisAction CanvasReadMove(HollowKnightInputModule module)
        {
            return CanvasMessages.ForModule(LocalSession.Active, module)?.Actions.MoveVector
                   ?? module.MoveAction;
        }

        /// <summary>
        /// Rewrites calls to the module's own getters inside module methods. A MoveAction getter
        /// call becomes a CanvasReadMove call using the module already on the stack. A getter for
        /// one of the five button actions becomes a push of its kind number followed by a
        /// CanvasReadAction call. No count is checked, because many methods pass through here and
        /// most have no reads.
        /// </summary>
        private static IEnumerable<CodeInstruction> CanvasModuleReadTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var output = new List<CodeInstruction>();
            foreach (var instruction in instructions)
            {
                // Only call or callvirt instructions targeting a method declared on the module
                // qualify; field loads and calls to other types pass through.
                if (!(instruction.operand is MethodInfo method)
                    || method.DeclaringType != typeof(HollowKnightInputModule)
                    || (instruction.opcode != OpCodes.Call
                        && instruction.opcode != OpCodes.Callvirt))
                {
                    output.Add(instruction);
                    continue;
                }
                if (method.Name == "get_MoveAction")
                {
                    output.Add(new CodeInstruction(instruction) {
                        opcode = OpCodes.Call,
                        operand = Callback(nameof(CanvasReadMove))
                    });
                    continue;
                }
                // Other module methods map to -1 and are left unchanged. For example,
                // get_CastAction becomes ldc.i4 3 followed by the call.
                var kind = method.Name == "get_SubmitAction" ? 0
                    : method.Name == "get_CancelAction" ? 1
                    : method.Name == "get_JumpAction" ? 2
                    : method.Name == "get_CastAction" ? 3
                    : method.Name == "get_AttackAction" ? 4 : -1;
                if (kind < 0)
                {
                    output.Add(instruction);
                    continue;
                }
                // The pushed kind takes over the getter's labels and opening markers, and the call
                // takes the end marker, so jumps and protected regions keep their span.
                var load = new CodeInstruction(instruction) {
                    opcode = OpCodes.Ldc_I4, operand = kind
                }; load.blocks.Clear();
                var call = new CodeInstruction(OpCodes.Call,
                    Callback(nameof(CanvasReadAction)));
                foreach (var block in instruction.blocks)
                {
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                        call.blocks.Add(block);
                    else load.blocks.Add(block);
                }
                output.Add(load); output.Add(call);
            }
            return output;
        }

        private static void CanvasAcquireBlocker(HeroController hero, object token)
        {
            CanvasMessages.AcquireBlocker(hero, token);
        }

        private static Action CanvasBind(Action native, GenericMessageCanvas source)
        {
            return CanvasMessages.Bind(native, source);
        }

        /// <summary>
        /// Rewrites ShowInternal in two places. The single HeroController.AddInputBlocker call goes
        /// through CanvasAcquireBlocker with the same stack arguments. The Action built over the
        /// method named &lt;ShowInternal&gt;b__0 is passed with the canvas to CanvasBind, and its
        /// result takes the place of the native delegate.
        /// </summary>
        private static IEnumerable<CodeInstruction> CanvasShowTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var output = new List<CodeInstruction>();
            // Remembers the last ldftn target, since the delegate constructor alone does not say
            // which method the new Action wraps.
            MethodInfo lastCallback = null;
            var actions = 0;
            var blockers = 0;
            foreach (var instruction in instructions)
            {
                if ((instruction.opcode == OpCodes.Call
                         || instruction.opcode == OpCodes.Callvirt)
                    && instruction.operand is MethodInfo method
                    && method.DeclaringType == typeof(HeroController)
                    && method.Name == "AddInputBlocker")
                {
                    output.Add(new CodeInstruction(instruction) {
                        opcode = OpCodes.Call,
                        operand = Callback(nameof(CanvasAcquireBlocker))
                    });
                    blockers++;
                    continue;
                }
                if (instruction.opcode == OpCodes.Ldftn)
                    lastCallback = instruction.operand as MethodInfo;
                output.Add(instruction);
                // Only the Action construction that follows the tracked ldftn gets wrapped; other
                // delegates and constructors pass through.
                if (instruction.opcode != OpCodes.Newobj
                    || !(instruction.operand is ConstructorInfo constructor)
                    || constructor.DeclaringType != typeof(Action)
                    || lastCallback?.Name != "<ShowInternal>b__0") continue;
                // The constructor is replaced by a copy without its end marker. Then the canvas
                // (ldarg_0) is pushed and CanvasBind is called with that end marker, so the stack
                // goes from Action to Action.
                var load = new CodeInstruction(instruction);
                load.blocks.RemoveAll(block =>
                    block.blockType == ExceptionBlockType.EndExceptionBlock);
                output[output.Count - 1] = load;
                output.Add(new CodeInstruction(OpCodes.Ldarg_0));
                var bind = new CodeInstruction(OpCodes.Call,
                    Callback(nameof(CanvasBind)));
                foreach (var block in instruction.blocks)
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                        bind.blocks.Add(block);
                output.Add(bind);
                actions++;
            }
            // Exactly one delegate site and one blocker site must be found, or the patch fails and
            // reports both counts.
            if (actions != 1 || blockers != 1)
                throw new InvalidOperationException(
                    "Native error-message callback/blocker registration changed: " +
                    actions + "/" + blockers);
            return output;
        }


        /// <summary>
        /// Both range attacker types get the same pattern: a prefix that may drop or scope a
        /// contact, ScopeFinalizer after the method, and a transpiler on its damage event.
        /// </summary>
        private void InstallCentipedes()
        {
            var contacts = new[] {
                (typeof(RangeAttacker), nameof(CentipedeContactPrefix)),
                (typeof(RangeAttackGroup), nameof(CentipedeGroupContactPrefix))
            };
            foreach (var item in contacts)
                Patch(item.Item1.GetMethod("OnCustomDamageTriggerEntered",
                        BindingFlags.Instance | BindingFlags.NonPublic), item.Item2, null,
                    nameof(ScopeFinalizer), nameof(CentipedeContactTranspiler));
        }

        /// <summary>
        /// Accepts the exact damager name or that name followed by a space and an opening
        /// parenthesis, as in a numbered copy. A null name fails the prefix test through ?? false.
        /// </summary>
        internal static bool CentipedeDamageSource(string name)
        {
            return name == CentipedeDamager
                   || (name?.StartsWith(CentipedeDamager + " (",
                       StringComparison.Ordinal) ?? false);
        }

        private static bool CentipedeContactPrefix(RangeAttacker __instance,
            Collider2D __0, out NativeContext.Lease __state)
        {
            return CentipedeContact(RangeDamageEvent.Get(__instance),
                __0, out __state);
        }

        private static bool CentipedeGroupContactPrefix(RangeAttackGroup __instance,
            Collider2D __0, out NativeContext.Lease __state)
        {
            return CentipedeContact(GroupDamageEvent.Get(__instance),
                __0, out __state);
        }

        /// <summary>
        /// Handles the named damage event only in bound sessions with at least two players, for
        /// colliders on layer 20. Everything else runs natively with no scope. If the owner cannot
        /// be resolved, is not eligible, or does not own the hero above the collider, the contact
        /// is dropped by skipping the original.
        /// </summary>
        private static bool CentipedeContact(string signal, Collider2D collider,
            out NativeContext.Lease scope)
        {
            scope = default(NativeContext.Lease);
            var session = LocalSession.Active;
            if (session?.Bound != true || session.Count < 2
                || signal != CentipedeEvent
                || collider == null || collider.gameObject.layer != 20)
                return true;
            var owner = session.Resolve(collider);
            if (owner == null || !PartySwitches.Eligible(session, owner)
                || collider.GetComponentInParent<HeroController>() != owner.Hero)
                return false;
            // The entered context is returned through __state so the finalizer can close it after
            // the native handler.
            scope = session.Context.Enter(owner, false);
            return true;
        }

        /// <summary>
        /// Replaces the single EventRegister.SendEvent(string, GameObject) call with
        /// DispatchRangeDamage. That call gets the same stack arguments plus the collider, which
        /// ldarg_1 pushes because the collider is the patched method's first parameter. The load
        /// takes the original labels and opening markers, and the call takes the end marker.
        /// </summary>
        private static IEnumerable<CodeInstruction> CentipedeContactTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var target = typeof(EventRegister).GetMethod(nameof(EventRegister.SendEvent),
                new[] { typeof(string), typeof(GameObject) });
            var found = 0;
            foreach (var instruction in instructions)
            {
                if (!instruction.Calls(target)) { yield return instruction; continue; }
                var load = new CodeInstruction(instruction) {
                    opcode = OpCodes.Ldarg_1, operand = null
                };
                load.blocks.Clear();
                var send = new CodeInstruction(OpCodes.Call,
                    Callback(nameof(DispatchRangeDamage)));
                foreach (var block in instruction.blocks)
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                        send.blocks.Add(block);
                    else load.blocks.Add(block);
                yield return load; yield return send; found++;
            }
            if (found != 1) throw new InvalidOperationException(
                $"Native range attacker damage event changed: {found}");
        }

        /// <summary>
        /// Finds the one enabled DamageHeroDirectly action in any state named "Hazard Hit" that has
        /// sinkHazard set and spikeHazard clear. Null state or action arrays count as empty.
        /// </summary>
        internal static DamageHeroDirectly CentipedeHitAction(Fsm machine)
        {
            DamageHeroDirectly found = null;
            foreach (var state in machine.States ?? Array.Empty<FsmState>())
                if (state.Name == "Hazard Hit")
                    foreach (var item in state.Actions ?? Array.Empty<FsmStateAction>())
                        if (item is DamageHeroDirectly damage && damage.sinkHazard
                            && !damage.spikeHazard && item.Enabled)
                        {
                            // A second match makes the result ambiguous, so null is returned
                            // instead of either action.
                            if (found != null) return null;
                            found = damage;
                        }
            return found;
        }

    }
}
