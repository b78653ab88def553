/*
 * Harmony patch bodies that send native hero, FSM, frost, harvest and hit-flash behaviour to the
 * right party player. Transpilers swap exactly one native call site for a static callback here,
 * and they throw if they find zero or several sites, so patching fails instead of half-rewriting a
 * method. Prefix, postfix and finalizer trios pass state through `__state`: prefixes open actor or
 * native scopes, and finalizers close them. Callbacks read `LocalSession.Active` and fall back to
 * the native behaviour when there is no bound session or no resolved player. The harvest prefix
 * sets the static `harvestContact` for the callbacks that run inside the same native call, and
 * `WatchHitFlash` records entries in `HitFlashes` for `RepairExpiredHitFlash` to use later.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using TeamCherry.NestedFadeGroup;
using UnityEngine;
using UnityEngine.Audio;
using System.Reflection;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
    internal sealed partial class NativeHooks : IDisposable
    {
        /// <summary>
        /// Replaces every call to `target` with a static call to the named callback. The callback
        /// must take the same stack values: the receiver first when `target` is an instance method,
        /// then its arguments. It must also return the same type. The whole list is built before
        /// the count check, so the exception is raised at transpile time.
        /// </summary>
        private static IEnumerable<CodeInstruction> SubFsmCallRewrite(
            IEnumerable<CodeInstruction> instructions, MethodInfo target, string replacement
        )
        {
            var output = new List<CodeInstruction>();
            var sites = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(target))
                {
                    // The copy constructor keeps the call's labels and exception blocks, so
                    // branches into this site still land on it. Turning `callvirt` into a static
                    // `call` makes the receiver already on the stack the callback's first
                    // argument.
                    output.Add(new CodeInstruction(instruction)
                    {
                        opcode = OpCodes.Call,
                        operand = Callback(replacement),
                    });
                    sites++;
                }
                else
                {
                    output.Add(instruction);
                }
            }
            // Exactly one site is required. For example, two matching calls give `sites=2` and
            // abort the patch.
            if (sites != 1)
                throw new InvalidOperationException($"Delegated effect creation changed: {target} sites={sites}");
            return output;
        }

        /// <summary>
        /// Runs after the patched `Fsm` member takes another FSM as `value`. With an active
        /// session, the parent and the child FSM go to `ActorFsmOwnership.Inherit`. Without a
        /// session, nothing happens.
        /// </summary>
        private static void SubFsmBoundPostfix(Fsm __instance, Fsm value)
        {
            LocalSession owner = LocalSession.Active;
            if (owner != null) ActorFsmOwnership.Inherit(owner, __instance, value);
        }

        /// <summary>
        /// Stands in for the `FsmGameObject.Value` setter inside `GetHero`. The stack supplies the
        /// variable and the value, and the transpiler adds the action. A hero from
        /// `MemoryWake.WakeHero`, or else from `SilkHeartPickup.Hero`, overrides the native value.
        /// </summary>
        private static void SceneHeroOutput(FsmGameObject variable, GameObject value, GetHero action)
        {
            LocalSession owner = LocalSession.Active;
            // `owner` may be null here and is still passed to `SilkHeartPickup.Hero`.
            HeroController hero = owner?.MemoryWake?.WakeHero(action.Fsm)
                ?? SilkHeartPickup.Hero(owner, action.Fsm);
            // Unity's `==` treats a destroyed hero as null, so the native value is written. `is
            // null` is false for that hero, so the capture below is skipped.
            variable.Value = hero == null ? value : hero.gameObject;
            if (owner != null && hero is null) SceneHeroBindings.CaptureOutput(owner, action.Fsm, value);
        }

        /// <summary>
        /// Before the setter call, the stack holds the variable and the value. The inserted
        /// `ldarg_0` pushes the `GetHero` action, so `SceneHeroOutput` takes all three in parameter
        /// order.
        /// </summary>
        private static IEnumerable<CodeInstruction> SceneHeroOutputTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo target = typeof(FsmGameObject).GetProperty("Value").SetMethod;
            var output = new List<CodeInstruction>();
            var sites = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(target))
                {
                    // The load inherits the call's labels, so a jump to the old call now runs the
                    // extra push too. Its copied blocks are cleared and shared out below.
                    var value = new CodeInstruction(instruction) { opcode = OpCodes.Ldarg_0, operand = null };
                    value.blocks.Clear();
                    var callback = new CodeInstruction(OpCodes.Call, Callback(nameof(SceneHeroOutput)));
                    // Block starts stay on the first new instruction and block ends move to the
                    // call. Any try region then still covers both instructions and closes after
                    // the callback.
                    foreach (ExceptionBlock block in instruction.blocks)
                    {
                        if (block.blockType == ExceptionBlockType.EndExceptionBlock) callback.blocks.Add(block);
                        else value.blocks.Add(block);
                    }
                    output.Add(value);
                    output.Add(callback);
                    sites++;
                }
                else output.Add(instruction);
            }
            if (sites != 1)
                throw new InvalidOperationException($"Native GetHero output changed: {sites}");
            return output;
        }

        /// <summary>
        /// Only a bound session prepares a recovery action. Otherwise `__state` is null, and the
        /// postfix does nothing.
        /// </summary>
        private static void WeakSignalPrefix(SendEventToRegister __instance, out Action __state)
        {
            LocalSession owner = LocalSession.Active;
            __state = owner != null && owner.Bound ? WeakEventRecovery.BeforeSignal(owner, __instance) : null;
        }

        private static void WeakSignalPostfix(Action __state, bool __runOriginal)
        {
            // `__runOriginal` is false when a prefix skipped the native body, and then the
            // prepared action is not confirmed.
            if (__runOriginal) __state?.Invoke();
        }

        /// <summary>
        /// Opens the native scope first. If `ScopePrefix` declines, the native body is skipped and
        /// the state stays default. The lease and an optional confirm action travel together to the
        /// postfix and finalizer.
        /// </summary>
        private static bool WeakAnimationStopPrefix(
            HeroController __instance, MethodBase __originalMethod, out WeakAnimationStop __state)
        {
            __state = default;
            if (!ScopePrefix(__instance, __originalMethod, out NativeContext.Lease scope)) return false;
            try
            {
                LocalSession owner = LocalSession.Active;
                // If `BeforeAnimationStop` throws, `__state` is still default, so the lease never
                // reaches the finalizer. The catch below disposes it instead.
                __state = new WeakAnimationStop(scope, owner != null && owner.Bound
                    ? WeakEventRecovery.BeforeAnimationStop(owner, __instance, FsmOrigins.ExecutingMachine)
                    : null);
                return true;
            }
            catch
            {
                scope.Dispose();
                throw;
            }
        }

        private static void WeakAnimationStopPostfix(WeakAnimationStop __state, bool __runOriginal)
        {
            if (__runOriginal) __state.Confirm?.Invoke();
        }

        /// <summary>
        /// Closes whatever lease the prefix stored, and returns what `ScopeFinalizer` returns for
        /// the exception.
        /// </summary>
        private static Exception WeakAnimationStopFinalizer(
            Exception __exception, WeakAnimationStop __state)
        {
            return ScopeFinalizer(__exception, __state.Scope);
        }

        /// <summary>
        /// Runs after the native `RelinquishControl*` and `RegainControl` calls. When the hero
        /// belongs to the current player, it reports control changes to recovery, dialogue and
        /// festival tracking. Every call that passes the first checks also reaches the shared tail
        /// at the end.
        /// </summary>
        private static void ControlTracePostfix(
            HeroController __instance, MethodBase __originalMethod,
            ControlTraceState __state, bool __runOriginal)
        {
            LocalSession owner = LocalSession.Active;
            if (owner == null || !owner.Bound || !__runOriginal) return;
            // When the prefix recorded an actor session, the call counts only if that session is
            // still this one, its actor is current, and the context is on its identity outside
            // target selection. The current slot must also drive this hero.
            if (__state.ActorSession != null && (__state.ActorSession != owner || !__state.Actor.Current
                    || !owner.Context.CurrentIdentity || owner.Context.IsTargetSelection
                    || !ReferenceEquals(owner.Context.Current?.Hero, __instance))) return;
            // A current slot whose identity is not current stops the trace even without a recorded
            // actor session.
            if (owner.Context.Current != null && !owner.Context.CurrentIdentity) return;
            string name = __originalMethod.Name;
            Fsm source = FsmOrigins.ExecutingMachine;
            // A `RegainControl` call that left the hero no longer relinquished is treated as the
            // end of a dialogue.
            bool dialogueEnd = name == "RegainControl" && !__instance.controlReqlinquished;
            PlayerSlot current = owner.Context.Current;
            if (current != null && ReferenceEquals(current.Hero, __instance) && owner.IsCurrent(current)
                && !owner.Context.IsTargetSelection)
            {
                NativeLocomotion.Observe(current, source, name);
                // Control counts as acquired only when the same FSM that was executing in the
                // prefix relinquished control and the hero is now relinquished. The prefix must
                // also have captured the control version.
                if (source != null && ReferenceEquals(source, __state.Source)
                    && __instance.controlReqlinquished && name.StartsWith("RelinquishControl", StringComparison.Ordinal)
                    && __state.ControlVersionBefore is int controlBefore)
                {
                    SequenceControlRecovery.Acquired(owner, current, source, __state.SteamWasFree,
                        controlBefore, HeroController.ControlVersion);
                    // The festival's version rule decides whether `MemoryWake` and
                    // `DialogueHandoff` also see this relinquish.
                    if (PartyFleaGames.ControlVersionMatches(name, controlBefore, HeroController.ControlVersion))
                    {
                        owner.MemoryWake?.TookControl(source, current, controlBefore,
                            HeroController.ControlVersion, __state.SteamWasFree);
                        DialogueHandoff.Observe(owner, __instance, name, FsmOrigins.ExecutingAction);
                    }
                }
                // A dialogue end is reported as such. A `RegainControl` that left control held is
                // reported as a release attempt, but only from the recorded FSM and only when the
                // steam flag was false.
                if (dialogueEnd) SequenceControlRecovery.ObserveDialogueEnd(owner, FsmOrigins.ExecutingAction);
                else if (name == "RegainControl" && source != null && ReferenceEquals(source, __state.Source)
                    && !__state.SteamWasFree && __state.ControlVersionBefore is int releaseRestoreBefore)
                {
                    SequenceControlRecovery.ObserveReleaseAttempt(owner, current, source,
                        releaseRestoreBefore, HeroController.ControlVersion);
                }
                // Only the exact name `RelinquishControl` confirms steam control, while the
                // `StartsWith` test above also matches longer variants.
                if (__runOriginal && name == "RelinquishControl" && __state.Actor.Current && owner.Context.CurrentIdentity
                    && ReferenceEquals(source, __state.Source) && __state.ControlVersionBefore is int before)
                    ConfirmSteamControl(owner, current, source, before, __state.SteamWasFree);
                // Re-checks the active session, the identity and the current slot after the calls
                // above. The ticket must belong to the same `PartyFleaGames` object the prefix
                // recorded, which must still be `owner.FleaGames`.
                bool controlRequest = __runOriginal && LocalSession.Active == owner
                    && owner.Context.CurrentIdentity && __state.Actor.Current
                    && ReferenceEquals(owner.FleaGames, __state.Festival)
                    && ReferenceEquals(source, __state.Source)
                    && (__state.Festival?.OwnsControlTicket(__state.Ticket) ?? false)
                    && ReferenceEquals(owner.Context.Current, current) && !owner.Context.IsTargetSelection
                    && __state.ControlVersionBefore is int controlAfter
                    && PartyFleaGames.ControlVersionMatches(name, controlAfter, HeroController.ControlVersion);
                if (controlRequest)
                    __state.Festival.TrackNativeControl(__state.Ticket, source, current, name);
                if (name == "RelinquishControl")
                    owner.Transports?.Menus.Departure.ObserveFade(current, FsmOrigins.ExecutingAction);
                // A tracked release is completed only by a dialogue end that also passed
                // `controlRequest`, with the hero no longer relinquished and the version rule
                // holding again.
                if (dialogueEnd && controlRequest && LocalSession.Active == owner && __state.Actor.Current
                    && owner.Context.Current == current && owner.Context.CurrentIdentity
                    && !owner.Context.IsTargetSelection && !__instance.controlReqlinquished
                    && __state.ControlVersionBefore is int releaseBefore
                    && PartyFleaGames.ControlVersionMatches(name, releaseBefore, HeroController.ControlVersion))
                    __state.Festival.CompleteNativeRelease(__state.Ticket, source, current);
            }
            // This tail runs for any hero that passed the early checks, not only the current
            // player's.
            owner.Trace?.ControlBoundary(owner, __instance, name, "after");
            if (name.StartsWith("RelinquishControl", StringComparison.Ordinal))
                SharedWeakness.ConfirmControl(owner, __instance, source);
            if (dialogueEnd) SharedWeakness.Boundary(owner, __instance, name, source);
            WeakEventRecovery.AfterControl(owner, __instance, name, FsmOrigins.ExecutingAction);
        }

        /// <summary>
        /// Adds a prefix on `Fsm.SwitchState` and rewrites the single `Fsm.Event` call in both
        /// `Trigger2dEventV2` trigger methods.
        /// </summary>
        private void InstallFleaGames()
        {
            Named(typeof(Fsm), nameof(Fsm.SwitchState), nameof(FleaStatePrefix));
            MethodInfo[] methods =
            {
                typeof(Trigger2dEventV2).GetMethod("TriggerEnter2D",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
                typeof(Trigger2dEventV2).GetMethod("TriggerStay2D",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            };
            foreach (MethodInfo method in methods)
                Patch(method, transpiler: nameof(FleaContactTranspiler));
        }

        /// <summary>
        /// `__0` is the target state. Returning true lets the native switch run, and returning
        /// false skips it.
        /// </summary>
        private static bool FleaStatePrefix(Fsm __instance, FsmState __0)
        {
            LocalSession owner = NativeSession();
            if (owner?.FleaGames == null || __0 == null) return true;
            // The ticket is read before `BeforeState`, so recovery addresses the festival state as
            // it was on entry.
            object ticket = owner.FleaGames.RecoveryTicket;
            try
            {
                if (owner.FleaGames.BeforeState(__instance, __0)) return true;
                // A deferred switch clears its queued entry for this FSM, and the native switch is
                // skipped.
                ConsumeDeferredFleaState(__instance, __0);
                return false;
            }
            catch (Exception exception)
            {
                // After a failure, the festival is told to recover and the native switch still
                // runs.
                owner.FleaGames.RecoverNativeState(ticket,
                    "native state adaptation interrupted: " + exception.GetBaseException().Message);
                return true;
            }
        }

        internal static void ConsumeDeferredFleaState(Fsm fsm, FsmState state)
        {
            // Clears the queue only when it holds this exact state object. A different queued
            // state is kept.
            if (ReferenceEquals(QueuedFleaState.Get(fsm), state)) QueuedFleaState.Set(fsm, null);
        }

        /// <summary>
        /// Stands in for `fsm.Event(signal)` in the trigger handlers, with the entering collider
        /// appended. Only the `Bonk Hero` and `Fake Surface Water` FSMs are gated. Every other FSM,
        /// and any call without a festival ticket, forwards the event unchanged.
        /// </summary>
        private static void FleaContactEvent(Fsm fsm, FsmEvent signal, Collider2D collider)
        {
            LocalSession owner = NativeSession();
            if (fsm.Name is "Bonk Hero" or "Fake Surface Water")
            {
                PartyFleaGames festival = owner?.FleaGames;
                object ticket = festival?.RecoveryTicket;
                if (ticket != null)
                {
                    PlayerSlot player = owner.Resolve(collider);
                    // `Resolve` runs session code, so the session and festival are compared again
                    // before the contact is registered. A change or a rejected contact drops the
                    // event.
                    if (!ReferenceEquals(owner, NativeSession())
                        || !ReferenceEquals(festival, owner.FleaGames)
                        || !festival.RegisterContact(ticket, fsm, player))
                        return;
                }
            }
            fsm.Event(signal);
        }

        /// <summary>
        /// The trigger methods are instance methods, so `ldarg_1` is their first declared
        /// parameter, the collider. It is appended after the FSM and event already on the stack.
        /// </summary>
        private static IEnumerable<CodeInstruction> FleaContactTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo target = typeof(Fsm).GetMethod(nameof(Fsm.Event),
                new[] { typeof(FsmEvent) });
            var output = new List<CodeInstruction>();
            var sites = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(target))
                {
                    output.Add(instruction);
                    continue;
                }
                var signal = new CodeInstruction(instruction) { opcode = OpCodes.Ldarg_1, operand = null };
                signal.blocks.Clear();
                var callback = new CodeInstruction(OpCodes.Call, Callback(nameof(FleaContactEvent)));
                foreach (ExceptionBlock block in instruction.blocks)
                {
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock) callback.blocks.Add(block);
                    else signal.blocks.Add(block);
                }
                output.Add(signal);
                output.Add(callback);
                sites++;
            }
            if (sites != 1)
                throw new InvalidOperationException($"Native festival collision event changed: {sites}");
            return output;
        }

        /// <summary>
        /// Rewrites the hero's frost-speed sum, gives `FrostRegion` aggregate, exit and disable
        /// hooks, and wraps the frost fader's enable and disable and
        /// `HeroSlabCapture.ApplyCaptured` in scope prefixes with matching finalizers.
        /// </summary>
        private void InstallFrostRoutes()
        {
            MethodInfo exposure = typeof(HeroController).GetMethod("GetTotalFrostSpeed",
                BindingFlags.Instance | BindingFlags.NonPublic);
            Patch(exposure, transpiler: nameof(FrostExposureTranspiler));
            Named(typeof(FrostRegion), nameof(FrostRegion.OnInsideStateChanged),
                nameof(FrostAggregatePrefix));
            Named(typeof(TrackTriggerObjects), "OnExit", nameof(FrostContactExitPrefix));
            Named(typeof(FrostRegion), nameof(FrostRegion.OnDisable), postfix: nameof(FrostRegionDisabledPostfix));
            foreach (string name in new[] { nameof(FrostEffectFader.OnEnable), nameof(FrostEffectFader.OnDisable) })
                Named(typeof(FrostEffectFader), name,
                    nameof(ScopePrefix), finalizer: nameof(ScopeFinalizer));
            Named(typeof(HeroSlabCapture), nameof(HeroSlabCapture.ApplyCaptured),
                nameof(PrimaryPrefix), finalizer: nameof(ScopeFinalizer));
        }

        /// <summary>
        /// Replaces `tracker.IsInside` inside `GetTotalFrostSpeed`, where `ldarg_0` is the hero. A
        /// frost region answers per hero through `PartyFrost` when the session resolves that hero.
        /// Anything else keeps the native shared flag.
        /// </summary>
        private static bool FrostInsideForHero(TrackTriggerObjects tracker, HeroController hero)
        {
            var region = tracker as FrostRegion;
            if (region is not null && NativeSession()?.Resolve(hero) != null)
                return PartyFrost.Contains(region, hero.gameObject);
            return tracker.IsInside;
        }

        private static IEnumerable<CodeInstruction> FrostExposureTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // Each match leaves the tracker on the stack, and the inserted `ldarg_0` adds the hero
            // as the callback's second argument.
            MethodInfo target = typeof(TrackTriggerObjects).GetProperty("IsInside").GetMethod;
            var output = new List<CodeInstruction>();
            var sites = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(target))
                {
                    output.Add(instruction);
                    continue;
                }
                var load = new CodeInstruction(instruction) { opcode = OpCodes.Ldarg_0, operand = null };
                load.blocks.Clear();
                var callback = new CodeInstruction(OpCodes.Call, Callback(nameof(FrostInsideForHero)));
                foreach (ExceptionBlock block in instruction.blocks)
                {
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock) callback.blocks.Add(block);
                    else load.blocks.Add(block);
                }
                output.Add(load);
                output.Add(callback);
                sites++;
            }
            if (sites != 1)
                throw new InvalidOperationException($"Native frost-region exposure changed: {sites}");
            return output;
        }

        /// <summary>
        /// Requires the exact sequence `this.insideGameObjects.Add(local 0)` as a `callvirt`
        /// outside any exception block, with at least one instruction after it. It then inserts
        /// `FrostAcceptedEntry(this, local 0)` right after the `Add`. A second `Add` call or any
        /// other shape throws, so the callback never runs at an unchecked site.
        /// </summary>
        internal static IEnumerable<CodeInstruction> FrostAcceptedEntryTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var output = new List<CodeInstruction>(instructions);
            MethodInfo target = typeof(List<GameObject>).GetMethod("Add",
                new[] { typeof(GameObject) });
            FieldInfo list = FieldAccess.Field(typeof(TrackTriggerObjects),
                nameof(TrackTriggerObjects.insideGameObjects));
            var sites = new List<int>();
            for (var i = 0; i < output.Count; i++)
            {
                if (!output[i].Calls(target)) continue;
                if (sites.Count > 0 || i < 3 || i + 1 >= output.Count
                    || output[i - 3].opcode != OpCodes.Ldarg_0
                    || output[i - 2].opcode != OpCodes.Ldfld
                    || !Equals(output[i - 2].operand, list)
                    || output[i - 1].opcode != OpCodes.Ldloc_0
                    || output[i].opcode != OpCodes.Callvirt || output[i].blocks.Count != 0)
                    throw new InvalidOperationException("Native frost accepted-entry shape changed.");
                sites.Add(i);
            }
            if (sites.Count != 1)
                throw new InvalidOperationException("Native frost accepted-entry site missing.");
            // Inserting after the call means the body is already in the native list when the
            // callback sees it.
            int insertAt = sites[0] + 1;
            output.InsertRange(insertAt, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldloc_0),
                new CodeInstruction(OpCodes.Call, Callback(nameof(FrostAcceptedEntry))),
            });
            return output;
        }

        private static void FrostAcceptedEntry(TrackTriggerObjects tracker, GameObject body)
        {
            // Unity's bool test also rejects a destroyed region or body.
            if (tracker is not FrostRegion region || !region || !body) return;
            LocalSession owner = LocalSession.Active;
            // Entries are recorded only on the owner thread, and only when the active session is
            // also the native session.
            if (owner == null || !owner.Bound || !owner.Context.IsOwnerThread
                || !ReferenceEquals(NativeSession(), owner)) return;
            PlayerSlot player = owner.Resolve(body);
            if (player != null && owner.Frost != null) owner.Frost.AcceptedEntry(player, region, body);
        }

        /// <summary>
        /// As a void prefix it never stops the native exit. The `is null` test lets a destroyed
        /// object through, so its per-region entry can still be dropped.
        /// </summary>
        private static void FrostContactExitPrefix(TrackTriggerObjects __instance, GameObject __0)
        {
            if (__instance is not FrostRegion region || __0 is null) return;
            LocalSession owner = LocalSession.Active;
            if (owner != null && owner.Bound && owner.Context.IsOwnerThread
                && owner.Frost != null) owner.Frost.ForgetExit(region, __0);
        }

        /// <summary>
        /// Drops all per-player state for a region once it is disabled.
        /// </summary>
        private static void FrostRegionDisabledPostfix(FrostRegion __instance)
        {
            LocalSession owner = LocalSession.Active;
            if (owner != null && owner.Bound && owner.Context.IsOwnerThread
                && owner.Frost != null) owner.Frost.ForgetRegion(__instance);
        }

        /// <summary>
        /// Skips the native aggregate handler while any session exists, and lets it run when there
        /// is none.
        /// </summary>
        private static bool FrostAggregatePrefix() => NativeSession() == null;

        /// <summary>
        /// Opens the native scope, then samples frost for the hero's player when the session
        /// resolves one.
        /// </summary>
        private static bool FrostTickPrefix(
            HeroController __instance, MethodBase __originalMethod, out NativeContext.Lease __state)
        {
            if (!ScopePrefix(__instance, __originalMethod, out __state)) return false;
            try
            {
                LocalSession owner = NativeSession();
                PlayerSlot player = owner?.Resolve(__instance);
                if (player != null) owner.Frost?.Sample(player);
                return true;
            }
            catch
            {
                __state.Dispose();
                // Resetting to default leaves a finalizer nothing to dispose a second time.
                __state = default(NativeContext.Lease);
                throw;
            }
        }

        /// <summary>
        /// A hit whose source is a non-player that the session reports as retired skips the native
        /// body. Otherwise the previous contact is saved, so nested hits restore it. A non-player
        /// hit sets the contact to null, and the award callbacks then take the native path.
        /// </summary>
        private static bool HarvestHitPrefix(
            MonoBehaviour __instance, HitInstance damageInstance, out HarvestScope __state)
        {
            __state = default;
            LocalSession owner = LocalSession.Active;
            if (owner == null || !owner.Bound) return true;
            PlayerSlot player = owner.Resolve(damageInstance.Source);
            if (player == null && owner.RetiredSource(damageInstance.Source)) return false;
            __state.Previous = harvestContact;
            __state.Entered = true;
            harvestContact = player == null ? null : new HarvestContact(__instance, owner, player);
            try
            {
                // The player's context is entered only after the contact is set. If entering
                // throws, the catch restores the saved contact.
                if (player != null) __state.Actor = owner.Context.Enter(player, false);
                return true;
            }
            catch
            {
                harvestContact = __state.Previous;
                __state = default;
                throw;
            }
        }

        private static Exception HarvestHitFinalizer(Exception __exception, HarvestScope __state)
        {
            // `Entered` is false when the prefix returned early, and then the contact is left
            // alone.
            if (__state.Entered) harvestContact = __state.Previous;
            return ScopeFinalizer(__exception, __state.Actor);
        }

        /// <summary>
        /// Stands in for `hero.AddSilk(amount, effect)` in harvest code, with the patched component
        /// appended as `receiver`. When there is no contact, or the contact belongs to another
        /// receiver, the native hero gets the silk. When the contact's actor or the context has
        /// moved off its player, the silk is dropped.
        /// </summary>
        private static void AwardHarvestSilk(
            HeroController native, int amount, bool effect, MonoBehaviour receiver)
        {
            HarvestContact hit = harvestContact;
            if (hit == null || !ReferenceEquals(hit.Receiver, receiver))
            {
                native.AddSilk(amount, effect);
                return;
            }
            if (!hit.Current || !hit.Session.Context.CurrentIdentity
                || !ReferenceEquals(hit.Session.Context.Current, hit.Player)) return;
            PartyInteractionProbe probe = hit.Session.TestTools?.Probe;
            // The before value is read only while the probe records, and is 0 otherwise.
            int before = probe?.Recording == true ? hit.Player.Data.silk : 0;
            hit.Player.Hero.AddSilk(amount, effect);
            if (probe?.Recording == true && hit.Current)
                probe.Observe("harvest", hit.Player, hit.Session.Context.Current,
                    $"source={receiver.GetType().Name} silk={before}->{hit.Player.Data.silk}");
            // Player numbers in the flow report are one-based. For example, slot index 0 is
            // reported as 1.
            hit.Session.TryReportFlow("silk",
                $"harvest source={receiver.GetType().Name} amount={amount.ToString()}", hit.Player.Index + 1);
        }

        /// <summary>
        /// Every harvest method must hold exactly one `AddSilk(int, bool)` call. A `Breakable` must
        /// also hold exactly one `IsInside` read, and both rewrites are chained.
        /// </summary>
        private static IEnumerable<CodeInstruction> HarvestAwardTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            MethodInfo target = typeof(HeroController).GetMethod(nameof(HeroController.AddSilk),
                new[] { typeof(int), typeof(bool) });
            IEnumerable<CodeInstruction> output = HarvestCall(
                instructions, target, nameof(AwardHarvestSilk));
            if (__originalMethod.DeclaringType != typeof(Breakable)) return output;
            MethodInfo rangeInside = typeof(TrackTriggerObjects).GetProperty("IsInside").GetMethod;
            return HarvestCall(output, rangeInside, nameof(BreakableRangeInside));
        }

        /// <summary>
        /// Stands in for `host.StartCoroutine(native)`, with the patched component appended as
        /// `receiver`. When no contact matches, the native routine starts unchanged. A stale
        /// contact returns null and starts nothing. Otherwise the routine runs as the player's
        /// `OwnedRoutine`, stepped by `ThreadSilk`.
        /// </summary>
        private static Coroutine StartThreadSilk(
            MonoBehaviour host, System.Collections.IEnumerator native, MonoBehaviour receiver)
        {
            HarvestContact hit = harvestContact;
            if (hit == null || !ReferenceEquals(hit.Receiver, receiver))
                return host.StartCoroutine(native);
            if (!hit.Current) return null;
            return host.StartCoroutine(new OwnedRoutine(
                hit.Session, hit.Player, ThreadSilk(native, hit), false, false));
        }

        /// <summary>
        /// Steps the native enumerator by hand and passes each yielded value to the enclosing
        /// coroutine. It stops as soon as the contact is no longer current, checked before and
        /// after every step.
        /// </summary>
        internal static System.Collections.IEnumerator ThreadSilk(
            System.Collections.IEnumerator native, HarvestContact hit)
        {
            while (hit.Current)
            {
                PartyInteractionProbe probe = hit.Session.TestTools?.Probe;
                int before = probe?.Recording == true ? hit.Player.Data.silk : 0;
                bool advanced = native.MoveNext();
                if (!hit.Current) yield break;
                // A silk change made during one step is reported as a delayed harvest.
                if (probe?.Recording == true && hit.Player.Data.silk != before)
                    probe.Observe("harvest-delay", hit.Player, hit.Session.Context.Current,
                        $"source=ThreadSpinner silk={before}->{hit.Player.Data.silk}");
                if (!advanced) yield break;
                yield return native.Current;
            }
        }

        private static IEnumerable<CodeInstruction> HarvestThreadTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo target = typeof(MonoBehaviour).GetMethod(nameof(MonoBehaviour.StartCoroutine),
                new[] { typeof(System.Collections.IEnumerator) });
            return HarvestCall(instructions, target, nameof(StartThreadSilk));
        }

        /// <summary>
        /// Appends `ldarg_0`, the patched instance, as the callback's last argument. Labels and
        /// exception blocks are moved the same way as in the other call rewrites.
        /// </summary>
        private static IEnumerable<CodeInstruction> HarvestCall(
            IEnumerable<CodeInstruction> instructions, MethodInfo target, string replacement)
        {
            var output = new List<CodeInstruction>();
            var sites = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(target)) { output.Add(instruction); continue; }
                var load = new CodeInstruction(instruction) { opcode = OpCodes.Ldarg_0, operand = null };
                load.blocks.Clear();
                var callback = new CodeInstruction(OpCodes.Call, Callback(replacement));
                foreach (ExceptionBlock block in instruction.blocks)
                {
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock) callback.blocks.Add(block);
                    else load.blocks.Add(block);
                }
                output.Add(load);
                output.Add(callback);
                sites++;
            }
            if (sites != 1)
                throw new InvalidOperationException(
                    $"Native harvest route changed: {target} sites={sites}");
            return output;
        }

        private void InstallHitFlashRepair()
        {
            // Only the ten-parameter `Flash` overload is watched.
            MethodInfo flash = typeof(SpriteFlash).GetMethod(nameof(SpriteFlash.Flash),
                new[] { typeof(Color), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float), typeof(bool), typeof(int), typeof(int), typeof(bool) });
            Patch(flash, null, postfix: nameof(WatchHitFlash));
            Named(typeof(SpriteFlash), "OnUpdate", postfix: nameof(RepairExpiredHitFlash));
        }

        /// <summary>
        /// Tracks only near-white flashes (each channel at least 0.9) with `__6` false, on the
        /// current player's own hero object, in a session of two or more players. The deadline is
        /// now plus the four durations plus 0.35 s. For example, 0.05 + 0.1 + 0 + 0.05 gives now +
        /// 0.55.
        /// </summary>
        private static void WatchHitFlash(
            SpriteFlash __instance, Color __0, float __2, float __3, float __4, float __5, bool __6)
        {
            if (__6 || __0.r < 0.9f || __0.g < 0.9f || __0.b < 0.9f) return;
            float duration = __2 + __3 + __4 + __5;
            // A non-finite sum, or one outside 0 to 2 seconds, is ignored.
            if (!PartyMath.Finite(duration) || duration < 0f || duration > 2f) return;
            LocalSession owner = LocalSession.Active;
            if (owner == null || !owner.Bound || owner.Count < 2 || owner.Resolve(__instance) is not { } player
                || !owner.IsCurrent(player) || !ReferenceEquals(player.Hero.gameObject, __instance.gameObject)) return;
            Coroutine routine = SingleFlashRoutine.Get(__instance);
            if (routine == null) return;
            // A newer flash on the same sprite replaces the earlier entry.
            HitFlashes.Remove(__instance);
            HitFlashes.Add(__instance, new HitFlash(
                new ActorPreparation(owner, player), routine,
                UnityEngine.Time.timeAsDouble + duration + 0.35));
        }

        /// <summary>
        /// Once the deadline passes, the entry is removed and the flash is cancelled, provided the
        /// actor is still current and no other flash routine has taken over.
        /// </summary>
        private static void RepairExpiredHitFlash(SpriteFlash __instance)
        {
            if (!HitFlashes.TryGetValue(__instance, out HitFlash watched)
                || UnityEngine.Time.timeAsDouble < watched.Until) return;
            HitFlashes.Remove(__instance);
            if (!watched.Identity.Current) return;
            Coroutine current = SingleFlashRoutine.Get(__instance);
            if (current != null && !ReferenceEquals(current, watched.Routine)) return;
            // When no routine is left, the flash is cancelled only if the renderer still shows a
            // near-white flash color with an amount above 0.01.
            if (current == null)
            {
                var renderer = __instance.GetComponent<Renderer>();
                if (!renderer) return;
                renderer.GetPropertyBlock(FlashProperties.Block);
                Color residue = FlashProperties.Block.GetColor(FlashProperties.Color);
                if (residue.r < 0.9f || residue.g < 0.9f || residue.b < 0.9f
                    || FlashProperties.Block.GetFloat(FlashProperties.Amount) <= 0.01f) return;
            }
            __instance.CancelSingleFlash();
        }

        /// <summary>
        /// A hit is blocked only while the recorded window belongs to a still-current actor in the
        /// same room handle and `now` is before its end.
        /// </summary>
        private static bool HitWindowBlocks(LocalSession session, PlayerSlot p, double now)
        {
            return HitWindowOwners.TryGetValue(p, out HitWindows owner)
                && owner.HitActor.Current && owner.HitRoom == session.RoomHandle && now < owner.HitUntil;
        }

        /// <summary>
        /// Opens the window for the hero's native damage grace. For example, now 10.0 with a grace
        /// of 1.3 ends it at 11.3. A non-finite time or a grace that is not positive leaves any
        /// earlier window unchanged.
        /// </summary>
        private static void RememberHitWindow(LocalSession session, PlayerSlot p, double now)
        {
            float duration = NativeDamageGrace.Get(p.Hero);
            if (!PartyMath.Finite(now) || !PartyMath.Finite(duration) || duration <= 0f) return;
            HitWindows owner = HitWindowOwners.GetValue(p, _ => new HitWindows());
            owner.HitActor = new ActorPreparation(session, p);
            owner.HitRoom = session.RoomHandle;
            owner.HitUntil = now + duration;
        }
    }
}
