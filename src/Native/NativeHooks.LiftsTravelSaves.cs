/*
 * Harmony patches and IL rewrites that send the game's own lifts, fast-travel maps and cutscenes,
 * hero-position subscriptions, delivery timers, saves and deaths through the active LocalSession.
 * When no session exists, each hook lets the native code run unchanged. Transpilers swap one exact
 * native call for a static callback in this class and throw when that call is not found exactly as
 * often as expected. Prefixes take a NativeContext lease for the player who owns the work and hand
 * it on through Harmony state. Finalizers release that lease and merge errors. The static
 * registeringMenu field records which travel menu is registering its map callbacks, so
 * subscriptions made during that action are routed to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using TeamCherry.NestedFadeGroup;
using UnityEngine;
using Component = UnityEngine.Component;

namespace Cyrorix.Silksong.Native
{
    internal sealed partial class NativeHooks : IDisposable
    {
        /// <summary>
        /// Replaces the five-instruction call that sends "RING DROP IMPACT" to the global hero with
        /// a call to HarpoonDropImpact, passing the HarpoonRingSlideLock taken from the
        /// "&lt;&gt;4__this" field of the routine's declaring type. Each replacement is a copy of
        /// the instruction it stands for, so labels and blocks on those instructions stay in place.
        /// Two Nops pad the slot, so the method keeps its instruction count.
        /// </summary>
        internal static IEnumerable<CodeInstruction> HarpoonDropTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = instructions.ToArray();
            int changes = 0;
            var host = FieldAccess.Field(__originalMethod.DeclaringType, "<>4__this");
            for (int i = 0; i < code.Length; i++)
            {
                // The i + 4 bound keeps the five-instruction window inside the array before any
                // operand is inspected.
                if (i + 4 < code.Length &&
                    code[i].opcode == OpCodes.Call && code[i].operand is MethodInfo instance &&
                    instance.DeclaringType == typeof(HeroController) && instance.Name == "get_instance" &&
                    code[i + 1].opcode == OpCodes.Callvirt && code[i + 1].operand is MethodInfo component &&
                    component.Name == "get_gameObject" &&
                    code[i + 2].opcode == OpCodes.Ldstr && Equals(code[i + 2].operand, "RING DROP IMPACT") &&
                    code[i + 3].opcode == OpCodes.Ldc_I4_0 &&
                    code[i + 4].opcode == OpCodes.Call && code[i + 4].operand is MethodInfo send &&
                    send.DeclaringType == typeof(FSMUtility) && send.Name == "SendEventToGameObject")
                {
                    // ldarg_0 loads the routine object and ldfld reads its host field, which
                    // leaves only the lock on the stack for the static callback.
                    yield return new CodeInstruction(code[i]) { opcode = OpCodes.Ldarg_0, operand = null };
                    yield return new CodeInstruction(code[i + 1]) { opcode = OpCodes.Ldfld, operand = host };
                    yield return new CodeInstruction(code[i + 2]) { opcode = OpCodes.Call, operand = Callback("HarpoonDropImpact") };
                    yield return new CodeInstruction(code[i + 3]) { opcode = OpCodes.Nop, operand = null };
                    yield return new CodeInstruction(code[i + 4]) { opcode = OpCodes.Nop, operand = null };
                    // Skips the four instructions that were just replaced; together with the loop
                    // increment, this resumes after the matched window.
                    i += 4;
                    changes++;
                    continue;
                }
                yield return new CodeInstruction(code[i]);
            }
            // This check runs only after the whole body has been enumerated. Harmony therefore
            // fails the patch if the pattern matched zero or several times, or if the host field
            // is not a HarpoonRingSlideLock.
            if (changes != 1 || host.FieldType != typeof(HarpoonRingSlideLock))
            {
                throw new InvalidOperationException("HarpoonRingSlideLock changed its personal impact contract (" + changes + ").");
            }
        }

        /// <summary>
        /// While a target is being selected the charge is left untracked. Otherwise the lift is
        /// charged to the current player, or to the primary when no player is current.
        /// </summary>
        private static void WeaverChargePrefix(WeaverLift __instance)
        {
            LocalSession session = LocalSession.Active;
            if (session == null || session.Context.IsTargetSelection)
            {
                return;
            }

            session.Transports.Track(__instance);
            session.Transports.Charge(__instance, session.Context.Current ?? session.Primary);
        }

        /// <summary>
        /// Returning false skips the native teleport, and CancelTransport is then called so the
        /// lift does not stay charged. When the teleport is allowed, the pilot's context lease is
        /// handed on through __state. With no session the state stays default and nothing is
        /// entered.
        /// </summary>
        private static bool WeaverTeleportPrefix(WeaverLift __instance, out NativeContext.Lease __state)
        {
            __state = default;
            LocalSession session = LocalSession.Active;
            if (session == null)
            {
                return true;
            }
            PlayerSlot pilot = session.Transports.Pilot(__instance);
            if (pilot == null || session.Transports.Busy || !session.GameplayAllowed || session.Inventory.Active || session.Death.Active)
            {
                __instance.CancelTransport();
                return false;
            }
            // A pilot alone is not enough: CanDepart must also allow the whole group to leave.
            // When it does not, the player sees a status message, and the lift is cancelled as
            // above.
            if (!session.Transports.CanDepart())
            {
                session.Status = "Termina las interacciones del grupo antes de usar el ascensor.";
                __instance.CancelTransport();
                return false;
            }
            __state = session.Context.Enter(pilot, false);
            return true;
        }

        /// <summary>
        /// Both lifts are tracked before wrapping, so the transport wrapper can find the
        /// destination as well as the source.
        /// </summary>
        private static void WeaverRoutinePostfix(WeaverLift __instance, WeaverLift target, NestedFadeGroupBase shaftGlows, ref IEnumerator __result)
        {
            LocalSession session = LocalSession.Active;
            if (session != null)
            {
                session.Transports.Track(__instance);
                session.Transports.Track(target);
                __result = session.Transports.Wrap(__instance, target, __result, shaftGlows);
            }
        }

        /// <summary>
        /// The is-WorldRoutine test keeps a routine from being wrapped twice. When the session
        /// accepts no new work, the charge routine is replaced by PartyDeath.Empty(), so the native
        /// charge never runs.
        /// </summary>
        private static void WeaverChargePostfix(WeaverLift __instance, ref IEnumerator __result)
        {
            LocalSession session = LocalSession.Active;
            if (session != null && !(__result is WorldRoutine))
            {
                __result = session.AcceptsNewWork ? (IEnumerator)new WorldRoutine(session, __result, true) { Host = __instance } : PartyDeath.Empty();
            }
        }

        /// <summary>
        /// The prefix decides who opened the map and whether the opening is allowed. It then takes
        /// a primary context lease and records the menu activation in registeringMenu, so that map
        /// callbacks subscribed during this action reach the activation. The previous
        /// registeringMenu value is stored in TravelMenuScope, which lets TravelMenuEnterFinalizer
        /// restore it.
        /// </summary>
        private static bool TravelMenuEnterPrefix(FsmStateAction __instance, out TravelMenuScope __state)
        {
            __state = default;
            LocalSession session = NativeSession();
            bool busy = false;
            // OpeningSource also reports through busy whether the menu system is already occupied.
            // busy stays false when there is no session.
            PlayerSlot source = session?.Transports.Menus.OpeningSource(__instance, out busy);
            if (session != null && Cyrorix.Silksong.Diagnostics.RuntimeDiagnostics.Active)
            {
                Cyrorix.Silksong.Diagnostics.RuntimeDiagnostics.TravelOpening(session, __instance, source, busy);
            }
            PrimaryPrefix(out NativeContext.Lease lease);
            try
            {
                // A rejected opening calls Finish, so the FSM state does not wait forever on an
                // action that never ran. The scope still carries the lease, so it can be released
                // later.
                if (busy || session?.AcceptsNewWork == false)
                {
                    session?.TryReportFlow("travel", "native map opening rejected; fsm=" + __instance.Fsm?.Name, (source?.Index ?? -1) + 1);
                    __state = new TravelMenuScope(lease, null, registeringMenu);
                    __instance.Finish();
                    return false;
                }
                // When Prepare refuses a bell map, the action is skipped without Finish. From
                // there on the opening is left to whatever Prepare arranged.
                if (session != null && __instance is OpenFastTravelUI bell && !BellwayMapOpening.Prepare(session, bell, source))
                {
                    __state = new TravelMenuScope(lease, null, registeringMenu);
                    return false;
                }
                TravelMenus.Activation menu = session?.Transports.Menus.Begin(__instance, source);
                __state = new TravelMenuScope(lease, menu, registeringMenu);
                registeringMenu = menu;
                return true;
            }
            catch
            {
                lease.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The finalizer keeps an activation only when no exception occurred and a map pane was
        /// bound; then Opened is called. Otherwise the activation is disposed. Cleanup failures are
        /// folded into one AggregateException together with any original exception, and the result
        /// goes through ScopeFinalizer. The outer finally still releases the lease and restores
        /// registeringMenu when the code before it throws.
        /// </summary>
        private static Exception TravelMenuEnterFinalizer(Exception __exception, TravelMenuScope __state)
        {
            try
            {
                // An activation without a Map means the native action subscribed no pane. This is
                // reported but not treated as an error.
                if (__exception == null && __state.Entry != null && __state.Entry.Map == null)
                {
                    LocalSession.Active?.TryReportFlow("travel", "native map action ended without binding a pane", __state.Entry.Initiator.Index + 1);
                }
                try
                {
                    if (__exception != null || __state.Entry?.Map == null)
                    {
                        __state.Entry?.Dispose();
                    }
                    else
                    {
                        __state.Entry.Opened();
                    }
                }
                catch (Exception cleanup)
                {
                    // A failed Opened or Dispose triggers one more Dispose attempt. If that
                    // attempt fails too, both errors are kept.
                    try { __state.Entry?.Dispose(); }
                    catch (Exception disposeError) { cleanup = new AggregateException("Travel menu cleanup failed.", cleanup, disposeError); }
                    __exception = __exception == null ? cleanup : new AggregateException("Travel menu cleanup failed.", __exception, cleanup);
                }
                return ScopeFinalizer(__exception, __state.Lease);
            }
            finally
            {
                try
                {
                    __state.Lease.Dispose();
                }
                finally
                {
                    // Restoring Previous rather than null lets nested openings unwind like a
                    // stack.
                    registeringMenu = __state.Previous;
                }
            }
        }

        private static void TravelMenuStateExitPrefix(FsmState __instance)
        {
            LocalSession.Active?.Transports?.Menus.EndState(__instance);
        }

        /// <summary>
        /// Stands in for map.LocationConfirmed += callback. The callback goes to the activation
        /// being registered only when that activation owns the delegate's target. Any other
        /// subscriber is added to the native event as before.
        /// </summary>
        private static void TravelLocationSubscribe<T>(FastTravelMapBase<T> map, Action<T> callback)
            where T : struct, Enum
        {
            TravelMenus.Activation menu = registeringMenu;
            if (menu?.Owns(callback.Target) == true) { menu.SubscribeLocation(map, callback); return; }
            map.LocationConfirmed += callback;
        }

        private static void TravelCloseSubscribe<T>(FastTravelMapBase<T> map, Action callback)
            where T : struct, Enum
        {
            TravelMenus.Activation menu = registeringMenu;
            if (menu?.Owns(callback.Target) == true) { menu.SubscribeClose(map, callback); return; }
            map.PaneClosed += callback;
        }

        /// <summary>
        /// Rewrites the add_LocationConfirmed and add_PaneClosed calls on any
        /// FastTravelMapBase&lt;T&gt; into static calls of the generic callbacks, closed over the
        /// same T. The instance call already has the map and the delegate on the stack, which
        /// matches the static (map, callback) signature. Callvirt becomes Call for the same reason.
        /// </summary>
        private static IEnumerable<CodeInstruction> TravelMenuSubscriptionsTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int locations = 0, closes = 0;
            foreach (CodeInstruction source in instructions)
            {
                CodeInstruction instruction = new CodeInstruction(source);
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && instruction.operand is MethodInfo method)
                {
                    Type declaring = method.DeclaringType;
                    if (declaring != null && declaring.IsGenericType && declaring.GetGenericTypeDefinition() == typeof(FastTravelMapBase<>))
                    {
                        string callback = null;
                        if (method.Name == "add_LocationConfirmed") { callback = "TravelLocationSubscribe"; locations++; }
                        if (method.Name == "add_PaneClosed") { callback = "TravelCloseSubscribe"; closes++; }
                        if (callback != null)
                        {
                            instruction.opcode = OpCodes.Call;
                            instruction.operand = Callback(callback).MakeGenericMethod(declaring.GetGenericArguments());
                        }
                    }
                }
                yield return instruction;
            }
            // Exactly one of each subscription must be found, otherwise patching fails.
            if (locations != 1 || closes != 1)
            {
                throw new InvalidOperationException("Travel map changed its subscription contract: " + locations + " location, " + closes + " close.");
            }
        }

        /// <summary>
        /// Stands in for hero.heroInPosition += callback. When the delegate belongs to a ManualLift
        /// or SpawnStagMenu, the subscription goes to session.Transports keyed by that owner.
        /// Otherwise it is added natively.
        /// </summary>
        private static void WorldSubscribe(HeroController hero, HeroController.HeroInPosition callback)
        {
            LocalSession session = NativeSession();
            MonoBehaviour owner = callback.Target is ManualLift || callback.Target is SpawnStagMenu ? callback.Target as MonoBehaviour : null;
            // Nested native callbacks are compiler-generated; Unity disables the
            // real owner, not necessarily the capsule that received heroInPosition.
            if (owner == null && callback.Target != null)
            {
                // Public and non-public instance fields are searched. The first field typed as
                // either mechanism and holding a MonoBehaviour becomes the owner.
                foreach (FieldInfo field in callback.Target.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (typeof(ManualLift).IsAssignableFrom(field.FieldType) || typeof(SpawnStagMenu).IsAssignableFrom(field.FieldType))
                    {
                        if (field.GetValue(callback.Target) is MonoBehaviour candidate) { owner = candidate; break; }
                    }
                }
            }
            if (session != null && owner != null)
            {
                session.Transports.Subscribe(owner, hero, callback);
            }
            else
            {
                hero.heroInPosition += callback;
            }
        }

        /// <summary>
        /// Drops every session subscription of a stag menu that is being destroyed, under a primary
        /// lease. The lease is released at once if Unsubscribe throws.
        /// </summary>
        private static void ArrivalDestroyedPrefix(SpawnStagMenu __instance, out NativeContext.Lease __state)
        {
            PrimaryPrefix(out __state);
            try { LocalSession.Active?.Transports.Unsubscribe(__instance); }
            catch { __state.Dispose(); throw; }
        }

        /// <summary>
        /// Removal takes the session path whenever a session exists, even for delegates that were
        /// added natively.
        /// </summary>
        private static void WorldUnsubscribe(HeroController hero, HeroController.HeroInPosition callback)
        {
            LocalSession session = LocalSession.Active;
            if (session != null) { session.Transports.RemoveSubscription(hero, callback); return; }
            hero.heroInPosition -= callback;
        }

        /// <summary>
        /// The finally block releases the cutscene's input blockers even when
        /// NamedTravelStarts.Disable throws.
        /// </summary>
        private static void TravelCutsceneDisabledPrefix(FastTravelCutscene __instance)
        {
            try { NamedTravelStarts.Disable(__instance); }
            finally { TravelCutsceneInputs.Release(__instance); }
        }

        /// <summary>
        /// Only iterators of the TravelStartIterator type are captured, and only while
        /// NamedTravelStarts is capturing for this cutscene.
        /// </summary>
        private static void TravelCutsceneCreatedPostfix(FastTravelCutscene __instance, IEnumerator __result)
        {
            if (__result?.GetType() == TravelStartIterator && NamedTravelStarts.Capturing(__instance)) NamedTravelStarts.Capture(TravelCutsceneRun(__result));
        }

        /// <summary>
        /// Runs before each step of the travel-start iterator. A StagTravel host reports to the
        /// departure tracker that its cutscene has started. The step scope from run.Enter is then
        /// handed to TravelCutsceneStepFinalizer.
        /// </summary>
        private static void TravelCutsceneStepPrefix(IEnumerator __instance, out TravelCutsceneInputs.Step __state)
        {
            __state = default;
            var run = TravelCutsceneRun(__instance);
            if (run.Host is StagTravel stag) LocalSession.Active?.Transports?.Menus.Departure.CutsceneStarted(stag);
            __state = run.Enter();
        }

        /// <summary>
        /// Creates one Run per iterator on first use, with the FastTravelCutscene read through
        /// TravelStartHost, and caches it in TravelCutsceneRuns. Later steps of the same iterator
        /// reuse that Run.
        /// </summary>
        private static TravelCutsceneInputs.Run TravelCutsceneRun(IEnumerator routine)
        {
            if (!TravelCutsceneRuns.TryGetValue(routine, out TravelCutsceneInputs.Run run))
            {
                run = new TravelCutsceneInputs.Run((FastTravelCutscene)TravelStartHost.GetValue(routine));
                TravelCutsceneRuns.Add(routine, run);
            }
            return run;
        }

        /// <summary>
        /// A step that ran and returned false means the iterator has ended, so the run is
        /// completed. Skipped steps and iterators never seen before are ignored.
        /// </summary>
        private static void TravelCutsceneStepPostfix(IEnumerator __instance, bool __result, bool __runOriginal)
        {
            if (__runOriginal && !__result && TravelCutsceneRuns.TryGetValue(__instance, out TravelCutsceneInputs.Run run)) run.Complete();
        }

        /// <summary>
        /// Finish receives any step exception and decides what is rethrown.
        /// </summary>
        private static Exception TravelCutsceneStepFinalizer(Exception __exception, TravelCutsceneInputs.Step __state)
        {
            return __state.Finish(__exception);
        }

        /// <summary>
        /// Replaces hero.AddInputBlocker(token) inside the travel cinematic, so the blocker is
        /// recorded per cutscene through TravelCutsceneInputs.
        /// </summary>
        private static void TravelCutsceneAdd(HeroController hero, object token)
        {
            TravelCutsceneInputs.Add(hero, token);
        }

        private static void TravelCutsceneRemove(HeroController hero, object token)
        {
            TravelCutsceneInputs.NativeRemove(hero, token);
        }

        private static IEnumerable<CodeInstruction> TravelCutsceneAddTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceCutsceneBlocker(instructions, "AddInputBlocker", "TravelCutsceneAdd");
        }

        private static IEnumerable<CodeInstruction> TravelCutsceneRemoveTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceCutsceneBlocker(instructions, "RemoveInputBlocker", "TravelCutsceneRemove");
        }

        /// <summary>
        /// Matches only a void HeroController method with this name and a single object parameter,
        /// so overloads with other signatures are left alone. The instance call's (hero, token)
        /// stack fits the static callback. Exactly one match is required.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceCutsceneBlocker(IEnumerable<CodeInstruction> instructions, string native, string callback)
        {
            int count = 0;
            foreach (CodeInstruction source in instructions)
            {
                CodeInstruction instruction = new CodeInstruction(source);
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                    instruction.operand is MethodInfo method && method.DeclaringType == typeof(HeroController) &&
                    method.Name == native && method.ReturnType == typeof(void) && method.GetParameters() is ParameterInfo[] parameters &&
                    parameters.Length == 1 && parameters[0].ParameterType == typeof(object))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = Callback(callback);
                    count++;
                }
                yield return instruction;
            }
            if (count != 1) throw new InvalidOperationException("Travel cinematic changed its input blocker contract: " + native + " (" + count + ").");
        }

        private static IEnumerable<CodeInstruction> WorldSubscriptionTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceSubscription(instructions, "add_heroInPosition", "WorldSubscribe");
        }

        private static IEnumerable<CodeInstruction> WorldUnsubscriptionTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceSubscription(instructions, "remove_heroInPosition", "WorldUnsubscribe");
        }

        /// <summary>
        /// Same one-match rewrite as ReplaceCutsceneBlocker, but it matches on name and declaring
        /// type only, because event accessors have a fixed shape.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceSubscription(IEnumerable<CodeInstruction> instructions, string native, string callback)
        {
            int count = 0;
            foreach (CodeInstruction source in instructions)
            {
                CodeInstruction instruction = new CodeInstruction(source);
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                    instruction.operand is MethodInfo method && method.DeclaringType == typeof(HeroController) && method.Name == native)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = Callback(callback);
                    count++;
                }
                yield return instruction;
            }
            if (count != 1) throw new InvalidOperationException("World mechanism changed its hero-position subscription contract: " + native + " (" + count + ").");
        }

        /// <summary>
        /// Returns false only when the current player is a guest (index above 0) that is still
        /// initializing. With no session, no current player, or the primary current, it returns
        /// true.
        /// </summary>
        private static bool InitializingGuard()
        {
            var current = LocalSession.Active?.Context.Current;
            return current == null || current.Index == 0 || !current.Initializing;
        }

        /// <summary>
        /// A guest that is still initializing skips delivery setup. When session deliveries are
        /// off, the native setup runs. Otherwise setup goes to the owning slot, and the native
        /// setup is skipped even if the session setup fails. In that case the error is kept in
        /// LastError rather than thrown.
        /// </summary>
        private static bool DeliverySetupPrefix(HeroController __instance)
        {
            LocalSession session = NativeSession();
            if (session == null) return true;
            PlayerSlot owner = session.Resolve(__instance);
            if (owner != null && owner.Index > 0 && owner.Initializing) return false;
            try
            {
                if (!session.Deliveries.Enabled) return true;
                session.Deliveries.Setup(owner);
            }
            catch (Exception exception) { session.Deliveries.LastError = exception.ToString(); }
            return false;
        }

        /// <summary>
        /// The native delivery tick runs only when there is no session or session deliveries are
        /// disabled. True means run the original.
        /// </summary>
        private static bool DeliveryTickPrefix()
        {
            return NativeSession()?.Deliveries.Enabled != true;
        }

        /// <summary>
        /// With session deliveries enabled, callers receive the session's timers instead of the
        /// hero's.
        /// </summary>
        private static bool DeliveryTimersPrefix(ref IEnumerable<HeroController.DeliveryTimer> __result)
        {
            LocalSession session = NativeSession();
            if (session?.Deliveries.Enabled != true) return true;
            __result = session.Deliveries.Timers;
            return false;
        }

        /// <summary>
        /// The native collect always runs afterwards. The session credits the item to the primary
        /// during target selection; otherwise to the current player, or the primary when none is
        /// current.
        /// </summary>
        private static void DeliveryCollectedPrefix(DeliveryQuestItem __instance)
        {
            LocalSession session = NativeSession();
            if (session == null) return;
            try { session.Deliveries.Collected(__instance, session.Context.IsTargetSelection ? session.Primary : session.Context.Current ?? session.Primary); }
            catch (Exception exception) { session.Deliveries.LastError = exception.ToString(); }
        }

        private static void DeliveryTakenPostfix(DeliveryQuestItem __instance)
        {
            LocalSession session = NativeSession();
            if (session == null) return;
            try { session.Deliveries.Taken(__instance); }
            catch (Exception exception) { session.Deliveries.LastError = exception.ToString(); }
        }

        /// <summary>
        /// Under session deliveries the native hit handling is always skipped, and the hits are
        /// charged to the player chosen as in DeliveryCollectedPrefix.
        /// </summary>
        private static bool DeliveryHitPrefix(int hits)
        {
            LocalSession session = NativeSession();
            if (session?.Deliveries.Enabled != true) return true;
            try { session.Deliveries.Hit(session.Context.IsTargetSelection ? session.Primary : session.Context.Current ?? session.Primary, hits); }
            catch (Exception exception) { session.Deliveries.LastError = exception.ToString(); }
            return false;
        }

        /// <summary>
        /// Redirects a save of any slot's PlayerData to the primary's data, under a primary lease
        /// stored in __state. When a campaign profile is selected, each requested guest with a
        /// loaded profile is saved as well. The saved object can then be replaced so test-tool
        /// vitals or a recovering primary are stored differently from the live values.
        /// </summary>
        private static void SaveDataPrefix(ref PlayerData playerData, out NativeContext.Lease __state)
        {
            __state = default;
            LocalSession session = LocalSession.Active;
            if (session == null) return;
            PlayerSlot current = session.Context.Current;
            // A guest being current at save time means world progress may sit in its data.
            // CopyWorld reconciles it with the primary's data before the primary is written.
            if (current != null && current.Index != 0) PlayerDataPartition.CopyWorld(current.Data, session.Primary.Data);
            foreach (PlayerSlot slot in session.Slots)
            {
                if (slot.Data != null && ReferenceEquals(playerData, slot.Data))
                {
                    __state = session.Context.Enter(session.Primary, false);
                    playerData = session.Primary.Data;
                    if (session.Profiles?.CampaignSelected ?? false)
                    {
                        foreach (PlayerSlot extra in session.Slots)
                        {
                            if (extra.Index != 0 && extra.Requested && extra.ProfileLoaded) session.Save(extra);
                        }
                    }
                    // SaveVitals may change the two values. The saved object is replaced only when
                    // one of them actually differs from the data.
                    int savedHealth = playerData.health, savedSilk = playerData.silk;
                    session.TestTools?.SaveVitals(session.Primary, ref savedHealth, ref savedSilk);
                    if (savedHealth != playerData.health || savedSilk != playerData.silk) playerData = PlayerDataPartition.VitalsSaveCopy(playerData, savedHealth, savedSilk);
                    // A primary who is recovering with zero health outside a party death is saved
                    // with the given capacity. For example, health 0 and a base capacity of 5
                    // leads to RecoverySaveCopy(playerData, 5).
                    if (session.Recovery.Active(session.Primary) && playerData.health <= 0 && !session.Death.Active)
                    {
                        int capacity = session.TestTools?.BaseCapacity(session.Primary, true) ?? playerData.CurrentMaxHealth;
                        playerData = PlayerDataPartition.RecoverySaveCopy(playerData, capacity);
                    }
                    // Only the first slot whose data matches is handled, so the campaign saves run
                    // at most once.
                    break;
                }
            }
        }

        private static void StartedPostfix(HeroController __instance)
        {
            LocalSession session = LocalSession.Active;
            PlayerSlot owner = session?.Resolve(__instance);
            if (owner != null) session.Started(owner);
        }

        /// <summary>
        /// Decides per hero death whether the native death runs (DeathScope.Native true) or is
        /// replaced by PartyDeath.Empty(). A lease for the dying slot is entered first and travels
        /// in DeathScope for DeathFinalizer. A hero with no slot dies natively unless it belongs to
        /// a retired source; its death is then swallowed.
        /// </summary>
        private static bool DeathPrefix(HeroController __instance, MethodBase __originalMethod, object[] __args, ref IEnumerator __result, out DeathScope __state)
        {
            LocalSession session = LocalSession.Active;
            PlayerSlot owner = session?.Resolve(__instance);
            NativeContext.Lease lease = owner != null ? session.Context.Enter(owner, false) : default;
            __state = new DeathScope(lease, true);
            if (session == null) return true;
            if (owner == null)
            {
                if (!session.RetiredSource(((Component)__instance).gameObject))
                {
                    return true;
                }
                __state = new DeathScope(lease, false);
                __result = PartyDeath.Empty();
                return false;
            }
            session.Transitions.Cancel(owner);
            // Hazard deaths are told apart by method name. Frost is read from the second argument
            // only for non-hazard deaths.
            bool hazard = __originalMethod.Name == "DieFromHazard";
            bool frost = !hazard && __args.Length > 1 && PartyDeath.IsFrostDeath(__args[1]);
            // The native death runs only for the primary, and only when party death is neither
            // enabled nor active. Guests always go through the party rules.
            if (!session.Death.Enabled && !session.Death.Active && owner.Index == 0) return true;
            // A frost death starts the party story. From a guest it is started through
            // StartStoryFromGuest and the guest's own death is swallowed. The primary calls Story
            // and then continues to the checks below.
            if (frost && !session.Death.Active)
            {
                if (owner.Index != 0)
                {
                    session.Death.StartStoryFromGuest();
                    __state = new DeathScope(lease, false);
                    __result = PartyDeath.Empty();
                    return false;
                }
                session.Death.Story();
            }
            // During an active party death, a non-hazard death that AdmitHero accepts runs
            // natively. Every other case falls through and is swallowed.
            if (!hazard && session.Death.Active && session.Death.AdmitHero(owner)) return true;

            __state = new DeathScope(lease, false);
            // A recovery begins only outside a party death. Swallowed deaths during one just yield
            // the empty routine.
            if (!session.Death.Active) session.Recovery.Begin(owner, hazard, false, null);
            __result = PartyDeath.Empty();
            return false;
        }

        /// <summary>
        /// Native routines inside an active party death are wrapped by Death.Guard. All other
        /// results go through RoutinePostfix.
        /// </summary>
        private static void DeathPostfix(ref IEnumerator __result, DeathScope __state)
        {
            LocalSession session = LocalSession.Active;
            if (__state.Native && session != null && session.Death.Active)
            {
                __result = session.Death.Guard(__result, false);
                return;
            }
            RoutinePostfix(ref __result);
        }

        private static Exception DeathFinalizer(Exception __exception, DeathScope __state)
        {
            return ScopeFinalizer(__exception, __state.Lease);
        }

        /// <summary>
        /// Applies the game manager's death entry points to the player who is current, or to the
        /// primary during target selection or when none is current. Only PlayerDead can run
        /// natively while party death is enabled or active, and only when AdmitManager allows it.
        /// </summary>
        private static bool ManagerDeathPrefix(MethodBase __originalMethod, ref IEnumerator __result, out DeathScope __state)
        {
            LocalSession session = LocalSession.Active;
            __state = default;
            if (session == null) return true;
            PlayerSlot owner = session.Context.IsTargetSelection ? session.Primary : session.Context.Current ?? session.Primary;
            NativeContext.Lease lease = session.Context.Enter(owner, false);
            __state = new DeathScope(lease, true);
            if (!session.Death.Enabled && !session.Death.Active) return true;
            if (__originalMethod.Name == "PlayerDead" && session.Death.AdmitManager()) return true;

            __state = new DeathScope(lease, false);
            // A recovery begins for hazard deaths, or for other deaths once that player's health
            // is 0 or less. Otherwise the call is swallowed without starting a recovery.
            if (!session.Death.Active && (__originalMethod.Name == "PlayerDeadFromHazard" || owner.Data.health <= 0))
                session.Recovery.Begin(owner, __originalMethod.Name == "PlayerDeadFromHazard", false, null);
            __result = PartyDeath.Empty();
            return false;
        }

        private static void ManagerDeathPostfix(ref IEnumerator __result, DeathScope __state)
        {
            LocalSession session = LocalSession.Active;
            if (__state.Native && session != null && session.Death.Active) __result = session.Death.Guard(__result, true);
        }

        /// <summary>
        /// With party death enabled, the manager's hazard handling is always skipped. A hazard
        /// recovery begins for the chosen player unless a party death is already active.
        /// </summary>
        private static bool ManagerHazardPrefix()
        {
            LocalSession session = LocalSession.Active;
            if (session == null || !session.Death.Enabled) return true;
            if (!session.Death.Active) session.Recovery.Begin(session.Context.IsTargetSelection ? session.Primary : session.Context.Current ?? session.Primary, true, false, null);
            return false;
        }

        /// <summary>
        /// Wraps a native routine in an OwnedRoutine for the current player. Because &amp;&amp;
        /// binds tighter than ||, the primary is skipped only when party death is not enabled.
        /// Results that are null or already one of the session's routine types are left as they
        /// are, so nothing is wrapped twice.
        /// </summary>
        private static void RoutinePostfix(ref IEnumerator __result)
        {
            LocalSession session = LocalSession.Active;
            PlayerSlot current = session?.Context.Current;
            if (session == null || current == null || current.Index == 0 && session.Death?.Enabled != true || session.Context.IsTargetSelection || __result == null || __result is OwnedRoutine || __result is WorldRoutine || __result is ITransportRoutine || __result is INativeDeathRoutine) return;
            __result = new OwnedRoutine(session, current, __result, false, false);
        }

        /// <summary>
        /// The freeze's completion callback is bound to the current player, or to no player during
        /// target selection.
        /// </summary>
        private static void FreezePrefix(ref Action onFinish)
        {
            LocalSession session = LocalSession.Active;
            if (session != null) onFinish = WorldRoutine.BindCompletion(session, session.Context.IsTargetSelection ? null : session.Context.Current, onFinish);
        }

        /// <summary>
        /// Any non-null freeze routine that is not already a WorldRoutine is wrapped in one.
        /// </summary>
        private static void FreezePostfix(ref IEnumerator __result)
        {
            LocalSession session = LocalSession.Active;
            if (session != null && __result != null && !(__result is WorldRoutine)) __result = new WorldRoutine(session, __result, false, null);
        }
    }
}
