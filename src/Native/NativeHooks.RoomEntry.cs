/*
 * While a local session is bound, native game methods are wrapped or rewritten through Harmony so
 * that room entry, startup health, trigger subscriptions, coroutines, pause resume and PlayMaker
 * machine runs follow the session's rules for extra players. The install methods register
 * prefixes, finalizers and transpilers. Each transpiler swaps specific native call sites for
 * static wrappers here and throws if the count of matched sites differs from what it expects.
 * Prefixes read LocalSession.Active and hand a context lease or stack snapshot through Harmony's
 * __state to the finalizer, which releases or restores it even when the native method throws.
 * currentPulse, TrackerSubscriptions and ReportedFsmFaults are shared static state that these
 * hooks read and update.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using TeamCherry.NestedFadeGroup;
using Math = System.Math;

namespace Cyrorix.Silksong.Native
{
    internal sealed partial class NativeHooks : IDisposable
    {
        /// <summary>
        /// Redirects the single direct call to CurrencyManager.GetCurrencyAmount(CurrencyType) to
        /// the method Callback resolves for SpendAvailableCurrency. Only plain Call opcodes are
        /// matched, not Callvirt.
        /// </summary>
        private static IEnumerable<CodeInstruction> SpendCurrencyTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getter = typeof(CurrencyManager).GetMethod("GetCurrencyAmount", new[] { typeof(CurrencyType) });
            int count = 0;
            foreach (CodeInstruction source in instructions)
            {
                // The copy keeps the source instruction's labels and exception blocks, so branches
                // that target this instruction still land on it after the operand changes.
                CodeInstruction code = new CodeInstruction(source);
                if (code.opcode == OpCodes.Call && Equals(code.operand, getter))
                { code.operand = Callback(nameof(SpendAvailableCurrency)); count++; }
                yield return code;
            }
            // This check runs only after every instruction has been yielded, so it fails while
            // Harmony consumes the sequence. Zero matches or more than one both reject the patch
            // instead of leaving an unknown set of calls rewritten.
            if (count != 1) throw new InvalidOperationException("Native resource affordability read changed: " + count);
        }

        /// <summary>
        /// Hooks the stages of room entry in order: entry waits, audio snapshot waits, the reveal
        /// iterator, EnterHero's gate call, the fade-in, and the hero's positioned and
        /// finished-entering steps. The finishing steps run inside a context scope opened by
        /// ScopePrefix and closed by ScopeFinalizer.
        /// </summary>
        private void InstallRoomArrival()
        {
            Named(typeof(WaitForHeroInPosition), "OnEnter", nameof(ScenePositionWaitPrefix));
            Named(typeof(WaitForHeroInPosition), "OnExit", nameof(ScenePositionWaitExit));
            Named(typeof(WaitForSceneAudioSnapshotsApplied), "OnEnter", nameof(WakeAudioWaitPrefix));
            Patch(SceneAudioArrival.ActorSnapshotCallback, nameof(SceneActorSnapshotPrefix));
            // The reveal iterator's MoveNext gets a prefix that may open a primary-player lease
            // and a finalizer that releases it, so every resumed step of the iterator runs in that
            // scope.
            Patch(SceneRevealIterator.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                nameof(SceneRevealStepPrefix), finalizer: nameof(ScopeFinalizer));
            MethodInfo enterHero = typeof(GameManager).GetMethod("EnterHero", BindingFlags.Instance | BindingFlags.NonPublic);
            Patch(enterHero, transpiler: nameof(EnterHeroTranspiler));
            Named(typeof(GameManager), "FadeSceneIn", nameof(RoomRevealPrefix));
            // SendHeroInPosition is both wrapped in a scope and rewritten, so the camera reset
            // inside it can be skipped for a starting guest.
            MethodInfo send = typeof(HeroController).GetMethod("SendHeroInPosition", BindingFlags.Instance | BindingFlags.NonPublic);
            Patch(send, nameof(ScopePrefix), nameof(RoomPositionedPostfix), nameof(ScopeFinalizer),
                transpiler: nameof(GuestEntryPositionTranspiler));
            MethodInfo finish = typeof(HeroController).GetMethod("FinishedEnteringScene", BindingFlags.Instance | BindingFlags.NonPublic);
            // Arguments are positional here: prefix, no postfix, finalizer, then the transpiler
            // that guards shared entry side effects.
            Patch(finish, nameof(ScopePrefix), null, nameof(ScopeFinalizer), nameof(GuestEntryFinishTranspiler));
        }

        /// <summary>
        /// Returning false skips the native OnEnter. That happens only when the session's
        /// EntryWaits captures this wait. With no session or no EntryWaits, the native wait runs
        /// unchanged.
        /// </summary>
        private static bool ScenePositionWaitPrefix(WaitForHeroInPosition __instance)
        {
            LocalSession s = LocalSession.Active;
            return s == null || !(s.EntryWaits?.Capture(__instance) ?? false);
        }

        private static void ScenePositionWaitExit(WaitForHeroInPosition __instance)
        {
            LocalSession.Active?.EntryWaits?.Exit(__instance);
        }

        /// <summary>
        /// The same capture rule applies to the audio snapshot wait, using
        /// MemoryWake.CaptureWakeAudio instead of EntryWaits.
        /// </summary>
        private static bool WakeAudioWaitPrefix(WaitForSceneAudioSnapshotsApplied __instance)
        {
            LocalSession s = LocalSession.Active;
            return s == null || !(s.MemoryWake?.CaptureWakeAudio(__instance) ?? false);
        }

        private static bool SceneActorSnapshotPrefix(object __instance)
        {
            LocalSession s = LocalSession.Active;
            // Native behaviour is kept when there is no session, it is not bound, it refuses new
            // work, or its Manager tests false under Unity's object check. Only a live, bound
            // session that accepts work asks AllowActorSnapshot whether the snapshot may proceed.
            return s == null || !s.Bound || !s.AcceptsNewWork || !s.Manager ||
                SceneAudioArrival.AllowActorSnapshot(s, __instance);
        }

        /// <summary>
        /// The lease is entered for the primary player only when the primary is current. In every
        /// other case __state is the default lease, which the finalizer receives unchanged.
        /// </summary>
        private static void SceneRevealStepPrefix(out NativeContext.Lease __state)
        {
            LocalSession s = LocalSession.Active;
            __state = s != null && s.Bound && s.IsCurrent(s.Primary)
                ? s.Context.Enter(s.Primary, false)
                : default(NativeContext.Lease);
        }

        /// <summary>
        /// This has no yield, so it is not itself an iterator. The two notifications run
        /// immediately when EnterHero makes the call, and the native EnterScene coroutine is then
        /// returned unchanged. A failure in either notification is reported against the primary
        /// player and does not stop entry.
        /// </summary>
        private static IEnumerator PrepareNativeEntry(HeroController hero, TransitionPoint gate, float delay,
            bool customFade, Action end, bool skip)
        {
            LocalSession s = NativeSession();
            if (s?.MemoryWake != null)
                try { s.MemoryWake.Entering(hero, gate); } catch (Exception e) { s.ReportArrivalError(s.Primary, "despertar del recuerdo", e); }
            if (s?.Arrival != null)
                try { s.Arrival.Expect(hero, gate, customFade, skip); } catch (Exception e) { s.ReportArrivalError(s.Primary, "entrada nativa", e); }
            return hero.EnterScene(gate, delay, customFade, end, skip);
        }

        /// <summary>
        /// __runOriginal is false when ScopePrefix skipped SendHeroInPosition, and then no arrival
        /// signal is sent. EntryWaits hears about every hero that is positioned, but
        /// Arrival.Positioned runs only for the primary player's hero.
        /// </summary>
        private static void RoomPositionedPostfix(HeroController __instance, bool __runOriginal)
        {
            LocalSession s = NativeSession();
            if (!__runOriginal || s == null) return;
            try { s.EntryWaits?.Positioned(__instance); } catch (Exception e) { s.ReportArrivalError(s.Primary, "señal de llegada", e); }
            if (s.Arrival == null || !ReferenceEquals(__instance, s.Primary.Hero)) return;
            try { s.Arrival.Positioned(__instance); } catch (Exception e) { s.ReportArrivalError(s.Primary, "posición nativa", e); }
        }

        /// <summary>
        /// Being void, this never blocks the native fade. BeforeReveal runs only for this session's
        /// own GameManager, and only when no player is current or the current one is the primary at
        /// index 0.
        /// </summary>
        private static void RoomRevealPrefix(GameManager __instance)
        {
            LocalSession s = NativeSession();
            PlayerSlot player = s?.Context.Current;
            if (s?.Arrival == null || !ReferenceEquals(__instance, s.Manager) || player != null && player.Index > 0) return;
            try { s.Arrival.BeforeReveal(); } catch (Exception e) { s.ReportArrivalError(s.Primary, "fundido nativo", e); }
        }

        /// <summary>
        /// EnterHero holds exactly two calls to the five-argument EnterScene overload. Only the
        /// first, counted by ++found == 1, is redirected to PrepareNativeEntry. The second is
        /// passed through untouched.
        /// </summary>
        private static IEnumerable<CodeInstruction> EnterHeroTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int found = 0;
            MethodInfo target = typeof(HeroController).GetMethod("EnterScene",
                new[] { typeof(TransitionPoint), typeof(float), typeof(bool), typeof(Action), typeof(bool) });
            // The static replacement takes the hero as its first parameter, so the receiver
            // already on the stack becomes that argument without any extra instructions.
            foreach (CodeInstruction code in instructions)
                if (CodeInstructionExtensions.Calls(code, target) && ++found == 1)
                    yield return ChangedCall(code, nameof(PrepareNativeEntry));
                else
                    yield return code;
            if (found != 2) throw new InvalidOperationException("Native EnterHero gate calls changed: " + found);
        }

        /// <summary>
        /// Handles a failed actor initialisation. The failure counts only when it belongs to the
        /// current guest (index above 0), whose hero is this instance and whose context identity is
        /// still current. A startup that was requested and is still initialising is marked failed,
        /// and Arrival is told in either case.
        /// </summary>
        private static Exception RoomActorInitFinalizer(HeroController __instance, Exception __exception, NativeContext.Lease __state)
        {
            try
            {
                LocalSession s = LocalSession.Active;
                PlayerSlot p = s?.Context.Current;
                if (__exception != null && p != null && p.Index > 0 && ReferenceEquals(__instance, p.Hero) &&
                    s.Context.CurrentIdentity)
                {
                    if (p.Initializing && p.Requested) s.MarkStartupFailed(p, __exception);
                    s.Arrival?.InitializationFailed(p, __exception);
                }
            }
            finally { ScopeFinalizer(__exception, __state); }
            return __exception;
        }

        /// <summary>
        /// True only while a guest is still initialising outside target selection and Arrival is
        /// holding that guest. The four entry wrappers below use this to skip effects on shared
        /// state: the camera start timer, the interaction delay and the hazard respawn point.
        /// </summary>
        private static bool StartingArrival()
        {
            LocalSession s = NativeSession();
            PlayerSlot p = s?.Context.Current;
            return p != null && p.Index > 0 && p.Initializing && !s.Context.IsTargetSelection && (s.Arrival?.Holds(p) ?? false);
        }

        /// <summary>
        /// Keeps a starting player's health, blue health and previous health across a refresh that
        /// may rewrite them, clamping only to the new maximum. For example, a saved health of 5
        /// becomes 4 if the refresh lowers CurrentMaxHealth to 4, and stays 5 if the maximum
        /// becomes 7.
        /// </summary>
        internal static void PreserveStartupHealth(PlayerData data, Action refresh, Func<bool> stillCurrent)
        {
            int max = data.health;
            int blue = data.healthBlue;
            int previous = data.prevHealth;
            try { refresh(); }
            finally
            {
                // Restoring happens in finally, so it also runs when refresh throws, and the
                // exception still propagates afterwards. If stillCurrent reports the actor is no
                // longer current, the values refresh wrote are left in place.
                if (stillCurrent())
                {
                    data.health = Math.Min(max, data.CurrentMaxHealth);
                    data.healthBlue = blue;
                    data.prevHealth = previous;
                }
            }
        }

        private static void RefreshStartupEquipment(HeroController hero)
        {
            LocalSession s = NativeSession();
            PlayerSlot p = s?.Context.Current;
            // Anything other than a starting guest whose own hero is refreshed, with a loaded
            // profile or a carried knockout, gets the plain native CharmUpdate.
            if (p == null || p.Index <= 0 || !p.Initializing || !ReferenceEquals(hero, p.Hero) ||
                !p.ProfileLoaded && p.CarriedKnockout == null)
            { hero.CharmUpdate(); return; }
            // The identity is captured before the refresh, so the restore applies only if the same
            // session and actor preparation are still current once CharmUpdate returns.
            ActorPreparation identity = new ActorPreparation(s, p);
            PreserveStartupHealth(p.Data, hero.CharmUpdate, () => ReferenceEquals(LocalSession.Active, s) && identity.Current);
        }

        /// <summary>
        /// Swaps the one CharmUpdate call for RefreshStartupEquipment, which has the same stack
        /// shape: the hero as its only argument.
        /// </summary>
        internal static IEnumerable<CodeInstruction> GuestStartupHealthTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo native = typeof(HeroController).GetMethod("CharmUpdate");
            int count = 0;
            foreach (CodeInstruction code in instructions)
                if (CodeInstructionExtensions.Calls(code, native))
                { count++; yield return ChangedCall(code, nameof(RefreshStartupEquipment)); }
                else yield return code;
            if (count != 1) throw new InvalidOperationException("The native startup health refresh changed: " + count);
        }

        /// <summary>
        /// Each wrapper takes the receiver or target as its first parameter, in the same order as
        /// the native call, and drops the call only while StartingArrival holds.
        /// </summary>
        private static void ResetEntryCameraTimer(CameraController camera)
        { if (!StartingArrival()) camera.ResetStartTimer(); }
        private static void DelaySharedEntryInteraction(float delay)
        { if (!StartingArrival()) InteractManager.SetEnabledDelay(delay); }
        private static void SetEntryHazardPoint(PlayerData data, Vector3 point, bool facing)
        { if (!StartingArrival()) data.SetHazardRespawn(point, facing); }
        private static void SetEntryHazardMarker(PlayerData data, HazardRespawnMarker marker)
        { if (!StartingArrival()) data.SetHazardRespawn(marker); }

        private static IEnumerable<CodeInstruction> GuestEntryPositionTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int found = 0;
            MethodInfo reset = typeof(CameraController).GetMethod("ResetStartTimer");
            foreach (CodeInstruction code in instructions)
                if (CodeInstructionExtensions.Calls(code, reset)) { found++; yield return ChangedCall(code, nameof(ResetEntryCameraTimer)); }
                else yield return code;
            if (found != 1) throw new InvalidOperationException("Native entry camera reset changed: " + found);
        }

        /// <summary>
        /// All three native calls must appear exactly once. The two SetHazardRespawn overloads are
        /// told apart by their parameter types, so each is routed to the wrapper with the matching
        /// signature.
        /// </summary>
        private static IEnumerable<CodeInstruction> GuestEntryFinishTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int delay = 0, point = 0, marker = 0;
            MethodInfo nativeDelay = typeof(InteractManager).GetMethod("SetEnabledDelay");
            MethodInfo hazardPoint = typeof(PlayerData).GetMethod("SetHazardRespawn", new[] { typeof(Vector3), typeof(bool) });
            MethodInfo hazardMarker = typeof(PlayerData).GetMethod("SetHazardRespawn", new[] { typeof(HazardRespawnMarker) });
            foreach (CodeInstruction code in instructions)
            {
                if (CodeInstructionExtensions.Calls(code, nativeDelay)) { delay++; yield return ChangedCall(code, nameof(DelaySharedEntryInteraction)); }
                else if (CodeInstructionExtensions.Calls(code, hazardPoint)) { point++; yield return ChangedCall(code, nameof(SetEntryHazardPoint)); }
                else if (CodeInstructionExtensions.Calls(code, hazardMarker)) { marker++; yield return ChangedCall(code, nameof(SetEntryHazardMarker)); }
                else yield return code;
            }
            if (delay != 1 || point != 1 || marker != 1) throw new InvalidOperationException("Native entry finish calls changed.");
        }

        /// <summary>
        /// The opcode is forced to Call because every replacement is static. This works even where
        /// the native site used Callvirt, since the receiver is already on the stack as the first
        /// argument.
        /// </summary>
        private static CodeInstruction ChangedCall(CodeInstruction code, string replacement)
        { return new CodeInstruction(code) { opcode = OpCodes.Call, operand = Callback(replacement) }; }

        /// <summary>
        /// Hooks that guard runtime objects against bound-session lifetimes: tracker enable,
        /// disable and hero-in-position; PlayMaker update and disable; DistanceFly; FSM stack
        /// unwinding; named coroutine starts; application focus; and the pause toggle's resume
        /// step.
        /// </summary>
        private void InstallRuntimeLifetimes()
        {
            foreach (string name in new[] { "OnEnable", "OnDisable" })
                Patch(typeof(TrackTriggerObjects).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
                    nameof(CameraLockOwnerPrefix), finalizer: nameof(ScopeFinalizer), transpiler: nameof(TrackerSubscriptionTranspiler));
            Named(typeof(TrackTriggerObjects), "OnHeroInPosition", nameof(LiveTrackerPrefix), finalizer: nameof(ScopeFinalizer));
            Named(typeof(PlayMakerFSM), "Update", nameof(InitializedFsmUpdate));
            Named(typeof(PlayMakerFSM), "OnDisable", nameof(InitializedFsmDisable));
            Named(typeof(DistanceFly), "DoBuzz", nameof(DistanceFlyPrefix));
            foreach (string name in new[] { "StopAndReset", "OnControllerColliderHit", "OnJointBreak",
                "OnJointBreak2D", "OnAnimatorMove", "OnAnimatorIK" })
                Named(typeof(Fsm), name, nameof(FsmStackPrefix), finalizer: nameof(FsmStackFinalizer));
            Patch(typeof(MonoBehaviour).GetMethod("StartCoroutine", new[] { typeof(string), typeof(object) }),
                nameof(StartNamedCoroutinePrefix));
            Named(typeof(UIManager), "OnApplicationFocus", nameof(FocusHasEventSystem));
            // The pause toggle runs as a nested iterator type, found by its name prefix. Single
            // throws if there is no match or more than one, so installation fails instead of
            // patching an unknown type.
            Type pauseUsing = typeof(GameManager).GetNestedTypes(BindingFlags.NonPublic)
                .Single(t => t.Name.StartsWith("<PauseGameToggle>", StringComparison.Ordinal));
            Patch(pauseUsing.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic),
                transpiler: nameof(PauseResumeUiTranspiler));
        }

        /// <summary>
        /// Replaces the one SetState call in the pause toggle's resume step. Without a bound
        /// session, or for any state other than PLAYING, it behaves exactly like the native call.
        /// </summary>
        private static void FinishNativePauseUi(UIManager ui, GlobalEnums.UIState state)
        {
            LocalSession s = LocalSession.Active;
            if (s == null || !s.Bound || state != GlobalEnums.UIState.PLAYING)
            { ui.SetState(state); return; }
            // A UIManager destroyed during resume is skipped silently rather than touched.
            if (!ui || !(bool)ui) return;
            // Only a NullReferenceException from SetState is absorbed. In that case the state is
            // forced to PLAYING and the pause dimmer is made transparent and non-blocking, so
            // input is not left captured behind an invisible pause screen. Any other exception
            // still propagates.
            try { ui.SetState(state); }
            catch (NullReferenceException e)
            {
                ui.uiState = GlobalEnums.UIState.PLAYING;
                CanvasGroup dimmer = PauseDimmer.Get(ui);
                if (dimmer) { dimmer.alpha = 0f; dimmer.interactable = false; dimmer.blocksRaycasts = false; }
                s.ReportFlow("input", "native pause UI unavailable during resume: " + e.GetBaseException().Message, 1);
            }
        }

        private static IEnumerable<CodeInstruction> PauseResumeUiTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            CodeInstruction[] rows = instructions.ToArray();
            int resumes = 0;
            for (int i = 0; i < rows.Length; i++)
            {
                CodeInstruction source = rows[i];
                // The match needs a UIManager.SetState operand directly after an ldc.i4.4, which
                // picks out the single resume call among the other SetState calls in the same
                // MoveNext.
                if (i > 0 && rows[i - 1].opcode == OpCodes.Ldc_I4_4 &&
                    source.operand is MethodInfo method && method.DeclaringType == typeof(UIManager) && method.Name == "SetState")
                { resumes++; yield return new CodeInstruction(source) { opcode = OpCodes.Call, operand = Callback(nameof(FinishNativePauseUi)) }; continue; }
                yield return source;
            }
            if (resumes != 1) throw new InvalidOperationException("The native pause resume UI edge changed.");
        }

        /// <summary>
        /// Returning false skips UIManager.OnApplicationFocus whenever EventSystem.current is
        /// missing or destroyed.
        /// </summary>
        private static bool FocusHasEventSystem() { return EventSystem.current; }

        /// <summary>
        /// In a bound session, Update is skipped for a destroyed PlayMakerFSM and for one whose
        /// ComponentFsm.Get read yields null.
        /// </summary>
        private static bool InitializedFsmUpdate(PlayMakerFSM __instance)
        { return LocalSession.Active?.Bound != true || (__instance && ComponentFsm.Get(__instance) != null); }

        /// <summary>
        /// DoBuzz runs only if both the DistanceFlyOwner read and the DistanceFlyTarget value test
        /// true. A null target read counts as false.
        /// </summary>
        private static bool DistanceFlyPrefix(DistanceFly __instance)
        {
            return LocalSession.Active?.Bound != true || (DistanceFlyOwner.Get(__instance) &&
                DistanceFlyTarget.Get(__instance)?.Value);
        }

        /// <summary>
        /// Instead of running the native OnDisable on such a component, the component is only
        /// dropped from the ActiveFsmComponents collection.
        /// </summary>
        private static bool InitializedFsmDisable(PlayMakerFSM __instance)
        {
            if (LocalSession.Active?.Bound != true || ComponentFsm.Get(__instance) != null) return true;
            ActiveFsmComponents.Get().Remove(__instance);
            return false;
        }

        /// <summary>
        /// True only when the host's GameObject is inactive in the hierarchy and carries an
        /// ActorMarker that is a body owned by a guest slot (index above 0). Primary bodies and
        /// unmarked objects are never blocked.
        /// </summary>
        private static bool InactiveGuestCoroutine(MonoBehaviour host, LocalSession s)
        {
            if (!s.Bound || !host) return false;
            GameObject gameObject = host.gameObject;
            if (gameObject.activeInHierarchy) return false;
            ActorMarker marker = gameObject.GetComponent<ActorMarker>();
            if (marker && marker.IsBody) { PlayerSlot owner = marker.Slot; return owner != null && owner.Index > 0; }
            return false;
        }

        /// <summary>
        /// Unity refuses to start coroutines on inactive GameObjects. For inactive guest bodies,
        /// the start is skipped and a null Coroutine is returned instead, so callers must tolerate
        /// null.
        /// </summary>
        private static bool StartNamedCoroutinePrefix(MonoBehaviour __instance, ref Coroutine __result)
        {
            LocalSession s = LocalSession.Active;
            if (s == null || !InactiveGuestCoroutine(__instance, s)) return true;
            __result = null;
            return false;
        }

        /// <summary>
        /// With no bound session, the native method runs with a default lease. A live tracker runs
        /// inside the camera-lock owner scope.
        /// </summary>
        private static bool LiveTrackerPrefix(TrackTriggerObjects __instance, bool forceDirect, out NativeContext.Lease __state)
        {
            __state = default(NativeContext.Lease);
            if (LocalSession.Active?.Bound != true) return true;
            if (__instance) { CameraLockOwnerPrefix(__instance, out __state); return true; }
            // A tracker that Unity reports as destroyed, but which is still a real reference, is
            // detached from the event and its callback is skipped. The delegate is rebuilt from
            // the same target and method, so delegate equality lets removal find the subscribed
            // copy.
            if (!ReferenceEquals(__instance, null))
            {
                MethodInfo method = typeof(TrackTriggerObjects).GetMethod("OnHeroInPosition",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                HeroController.HeroInPosition callback = (HeroController.HeroInPosition)
                    Delegate.CreateDelegate(typeof(HeroController.HeroInPosition), __instance, method);
                // SilentInstance is only a fallback. UnsubscribeTracker prefers the hero recorded
                // when the tracker subscribed.
                UnsubscribeTracker(HeroController.SilentInstance, callback);
            }
            return false;
        }

        /// <summary>
        /// While bound, each tracker's subscription is recorded with its hero. A tracker already
        /// subscribed to another hero is removed from that hero's event first, so it listens on at
        /// most one hero at a time.
        /// </summary>
        private static void SubscribeTracker(HeroController hero, HeroController.HeroInPosition callback)
        {
            if (callback.Target is TrackTriggerObjects tracker && LocalSession.Active?.Bound == true)
            {
                TrackerSubscription old;
                if (TrackerSubscriptions.TryGetValue(tracker, out old)) old.Hero.heroInPosition -= callback;
                // Remove precedes Add so the tracker's entry is replaced, not added a second time.
                TrackerSubscriptions.Remove(tracker);
                TrackerSubscriptions.Add(tracker, new TrackerSubscription(hero));
            }
            hero.heroInPosition += callback;
        }

        /// <summary>
        /// The recorded hero overrides the one passed in, so the callback is removed from the hero
        /// it was actually added to, even if the native caller now reaches a different
        /// HeroController. A null hero with no record is skipped.
        /// </summary>
        private static void UnsubscribeTracker(HeroController hero, HeroController.HeroInPosition callback)
        {
            TrackTriggerObjects tracker = callback.Target as TrackTriggerObjects;
            if (!ReferenceEquals(tracker, null) && TrackerSubscriptions.TryGetValue(tracker, out TrackerSubscription owner))
            {
                TrackerSubscriptions.Remove(tracker);
                hero = owner.Hero;
            }
            if (!ReferenceEquals(hero, null)) hero.heroInPosition -= callback;
        }

        /// <summary>
        /// Each patched method (OnEnable or OnDisable) must hold exactly one add or remove of
        /// heroInPosition. The add is routed to SubscribeTracker and the remove to
        /// UnsubscribeTracker; both take the hero and then the callback, matching the instance
        /// call's stack.
        /// </summary>
        private static IEnumerable<CodeInstruction> TrackerSubscriptionTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int count = 0;
            foreach (CodeInstruction source in instructions)
            {
                MethodInfo method = source.operand as MethodInfo;
                bool event_ = method != null && method.DeclaringType == typeof(HeroController) &&
                    (method.Name == "add_heroInPosition" || method.Name == "remove_heroInPosition");
                if (event_)
                {
                    count++;
                    yield return new CodeInstruction(source)
                    {
                        opcode = OpCodes.Call,
                        operand = Callback(method.Name.StartsWith("add_", StringComparison.Ordinal)
                            ? nameof(SubscribeTracker) : nameof(UnsubscribeTracker))
                    };
                }
                else yield return source;
            }
            if (count != 1) throw new InvalidOperationException("The native trigger subscription changed.");
        }

        private static void SetUiNavigation(EventSystem events, bool value)
        { if (events) events.sendNavigationEvents = value; }
        private static void SetUiMouse(UIManager manager, bool value)
        { if (manager && manager.inputModule) manager.inputModule.allowMouseInput = value; }

        /// <summary>
        /// Replaces the navigation setter with a null-guarded call, and rewrites the mouse toggle
        /// so a missing inputModule is not dereferenced.
        /// </summary>
        private static IEnumerable<CodeInstruction> SafeUiInputTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int navigation = 0, mouse = 0;
            CodeInstruction[] rows = instructions.ToArray();
            for (int i = 0; i < rows.Length; i++)
            {
                CodeInstruction source = rows[i];
                if (source.operand is MethodInfo method && method.DeclaringType == typeof(EventSystem) &&
                    method.Name == "set_sendNavigationEvents")
                { navigation++; yield return new CodeInstruction(source) { opcode = OpCodes.Call, operand = Callback(nameof(SetUiNavigation)) }; continue; }
                // The pattern expects three rows: ldfld inputModule, one instruction that pushes
                // the value, then stfld allowMouseInput. A value needing more than one instruction
                // does not match, and the count check then rejects the patch.
                if (source.operand is FieldInfo input && input.DeclaringType == typeof(UIManager) && input.Name == "inputModule" &&
                    i + 2 < rows.Length && rows[i + 2].opcode == OpCodes.Stfld &&
                    rows[i + 2].operand is FieldInfo mouseField && mouseField.Name == "allowMouseInput")
                {
                    // Stack trace: the UIManager is on the stack before ldfld. The nop leaves it
                    // there and keeps the row's labels, the value row pushes the bool, and the
                    // call consumes both as SetUiMouse(manager, value).
                    yield return new CodeInstruction(source) { opcode = OpCodes.Nop, operand = null };
                    yield return rows[++i];
                    yield return new CodeInstruction(rows[++i]) { opcode = OpCodes.Call, operand = Callback(nameof(SetUiMouse)) };
                    mouse++;
                    continue;
                }
                yield return source;
            }
            if (navigation != 1 || mouse != 1) throw new InvalidOperationException("The native UI input toggle changed.");
        }

        /// <summary>
        /// Prepares the pulse state for the finalizer. A depth of -1 means no stack restore is
        /// needed. The session is stored only when the machine runs, and currentPulse is saved as
        /// Previous before it is replaced.
        /// </summary>
        private static bool FsmPulsePrefix(Fsm __instance, MethodBase __originalMethod, out FsmPulse __state)
        {
            LocalSession s = LocalSession.Active;
            __state = new FsmPulse(default(NativeContext.Lease), -1, null, null, null);
            if (s == null || !s.Bound) return true;
            int depth = FsmExecutionStack.StackCount;
            __state = new FsmPulse(default(NativeContext.Lease), depth, null, null, null);
            // A machine whose owner is a destroyed MonoBehaviour is skipped. Its state keeps a
            // null session, so the finalizer leaves currentPulse alone.
            if (__instance.Owner is MonoBehaviour owner && !owner) return false;
            bool run = ScopePrefix(__instance, __originalMethod, out NativeContext.Lease lease);
            // Only ScopePrefix decides whether the machine runs. The active state is captured
            // before the pulse so observers can compare it with the state afterwards.
            __state = new FsmPulse(lease, depth, run ? s : null, __instance.ActiveState, currentPulse);
            if (run) currentPulse = __instance;
            return run;
        }

        /// <summary>
        /// Returns true when interaction routing owns fault cancellation for this player, or when
        /// the failing pulse is the machine FsmOrigins reports as executing and
        /// SequenceControlRecovery allows deferring. Any exception while deciding yields false.
        /// </summary>
        private static bool DeferGuestPulseError(LocalSession session, PlayerSlot player, Exception failure)
        {
            try
            {
                if (session.InteractionRouting.OwnsFaultCancellation(player)) return true;
                Fsm machine = currentPulse;
                return machine != null && ReferenceEquals(FsmOrigins.ExecutingMachine, machine) &&
                    SequenceControlRecovery.CanDeferGuestError(session, player, machine, failure);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Pops the executing FSM stack back to the depth captured before the pulse. For example, a
        /// capture of 3 with 5 left after a failure pops twice. A negative depth means nothing was
        /// captured and nothing is popped.
        /// </summary>
        internal static void RestoreFsmStack(int previousDepth)
        {
            if (previousDepth < 0) return;
            while (FsmExecutionStack.StackCount > previousDepth) FsmExecutionStack.PopFsm();
        }

        private static void FsmStackPrefix(out FsmStackBoundary __state) { __state = FsmStackBoundary.Capture(); }
        /// <summary>
        /// The boundary restores the stack only when an exception occurred. The exception is
        /// returned so Harmony rethrows it.
        /// </summary>
        private static Exception FsmStackFinalizer(Exception __exception, FsmStackBoundary __state)
        {
            __state.RestoreOnFailure(__exception); return __exception;
        }

        /// <summary>
        /// Pairs a stack snapshot with a context lease so that one finalizer can undo both.
        /// </summary>
        private static bool FsmCallbackPrefix(Fsm __instance, MethodBase __originalMethod, out FsmDispatchScope __state)
        {
            __state = new FsmDispatchScope { Stack = FsmStackBoundary.Capture() };
            return ScopePrefix(__instance, __originalMethod, out __state.Lease);
        }
        private static bool FsmDirectedEventPrefix(Fsm __instance, MethodBase __originalMethod,
                                                   object[] __args, out FsmDispatchScope __state)
        {
            __state = new FsmDispatchScope { Stack = FsmStackBoundary.Capture() };
            return FsmEventPrefix(__instance, __originalMethod, __args, out __state.Lease);
        }
        /// <summary>
        /// The stack is restored before the lease is released, so the release sees the stack as it
        /// was before dispatch.
        /// </summary>
        private static Exception FsmDispatchFinalizer(Exception __exception, FsmDispatchScope __state)
        {
            __state.Stack.RestoreOnFailure(__exception); return ScopeFinalizer(__exception, __state.Lease);
        }

        /// <summary>
        /// Pulses that were skipped are not observed.
        /// </summary>
        private static void FsmPulsePostfix(Fsm __instance, MethodBase __originalMethod, FsmPulse __state, bool __runOriginal)
        { if (__runOriginal) ObserveFsmPulse(__instance, __originalMethod, __state, null); }

        private static void ObserveFsmPulse(Fsm machine, MethodBase phase, FsmPulse pulse, Exception failure)
        {
            LocalSession s = pulse.Session;
            // Observation happens only if the session captured at the pulse is still the active,
            // bound one. Errors from the observer are swallowed so they cannot replace the
            // machine's own outcome.
            if (s == null || !s.Bound || !ReferenceEquals(LocalSession.Active, s)) return;
            try { SequenceControlRecovery.ObservePulse(s, machine, pulse.State, phase, failure, pulse.Room); }
            catch (Exception) { }
        }

        /// <summary>
        /// On failure, in this order: trace the fault, unwind the FSM stack to the captured depth,
        /// let recovery observe the failure, record a rate-limited trace, then report once per
        /// machine and state. Whatever happens, currentPulse and the lease are restored in finally,
        /// and the original exception is returned for rethrow.
        /// </summary>
        private static Exception FsmPulseFinalizer(Fsm __instance, MethodBase __originalMethod,
                                                   Exception __exception, FsmPulse __state)
        {
            try
            {
                if (__exception != null)
                {
                    LocalSession tracedSession = __state.Session;
                    if (tracedSession != null && ReferenceEquals(tracedSession, LocalSession.Active))
                    {
                        try { tracedSession.Trace?.NeedolinFault(tracedSession, __instance, __state.State, __exception); }
                        catch (Exception) { }
                    }

                    // Unwinding happens before observation, so recovery sees the stack as it was
                    // when the pulse began.
                    RestoreFsmStack(__state.StackDepth);
                    ObserveFsmPulse(__instance, __originalMethod, __state, __exception);

                    LocalSession session = LocalSession.Active;
                    // Slots are recorded one-based, so the primary at index 0 appears as 1, and 0
                    // means no current player.
                    session?.Trace?.RecordLimited("fsm-failure", session.Context.Current == null
                            ? 0 : session.Context.Current.Index + 1, __instance.Name ?? "unknown",
                        (__instance.Name ?? "unknown") + " / " + __instance.ActiveStateName + " " + __exception);
                    if (session != null && session.Bound && __state.StackDepth >= 0)
                    {
                        try
                        {
                            string state = __instance.ActiveStateName ?? "";
                            // Add returns false for a state already reported on this machine. For
                            // example, a second failure of the same machine in state A reports
                            // nothing, while a failure in state B reports again.
                            if (ReportedFsmFaults.GetOrCreateValue(__instance).Add(state))
                                session.TryReportFlow("fsm", __instance.GameObjectName + " / " + __instance.Name +
                                    " / " + state + " " + __exception.GetBaseException().Message, 0);
                        }
                        catch (Exception) { }
                    }
                }
            }
            finally
            {
                // currentPulse is restored only when the prefix set it, which is exactly when
                // Session is non-null, so nested pulses unwind in order.
                if (__state.Session != null) currentPulse = __state.Previous;
                __state.Lease.Dispose();
            }
            return __exception;
        }
    }
}
