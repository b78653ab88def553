/*
 * Registers the plugin's Harmony hooks on game, PlayMaker and Unity methods. It finds each target
 * by reflection: by exact name and signature, by the name of a nested type, or by scanning whole
 * assemblies and type lists. Each registration passes the target plus the names of handler methods
 * on this class, taken with nameof, in positional order prefix, postfix, finalizer, transpiler.
 * Named takes a type and a member name instead of a MethodInfo. Most prefixes that open a scope
 * are paired with ScopeFinalizer or a dedicated finalizer, which Harmony runs on every exit of the
 * original, a throw included. Coroutine methods usually get a postfix on the call and a transpiler
 * on their iterator's MoveNext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cyrorix.Silksong.Core;
using BepInEx;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Newtonsoft.Json;
using TeamCherry.Localization;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Small Harmony bodies and a few particle-scale repairs. Complete systems live
/// under Native instead of being appended to this composition root.
/// </summary>
internal sealed partial class NativeHooks : IDisposable
{
    /// <summary>
    /// Runs every registration in one fixed order: the partial-class installers first, then direct
    /// registrations, type scans and further installers interleaved. Handler names come from nameof
    /// and so track renames at compile time. Targets named by string literals, such as
    /// "OnTriggerStay2D" or "&lt;PaneEnd&gt;b__26_0", are resolved only when this method runs.
    /// </summary>
    internal void Install()
    {
        // The partial-class installers run first, ahead of every direct registration in this
        // method.
        InstallPartyControllers();
        InstallRescueTaunt();
        InstallSilkStrand();
        InstallUpdraftAcceleration();
        InstallRuntimeLifetimes();
        InstallMaggotRoutes();
        InstallFrostRoutes();
        InstallFleaGames();
        InstallToolEffects();
        // SetParticleScale gets only a prefix on OnEnable and OnUpdate, so no handler from this
        // call runs after either original.
        Named(typeof(SetParticleScale), nameof(SetParticleScale.OnEnable), nameof(ParticleScaleEnabled));
        Named(typeof(SetParticleScale), nameof(SetParticleScale.OnUpdate), nameof(ParticleScaleUpdate));

        // Wind and mobile surfaces publish one owner per hero while slide state runs.
        foreach (string name in new[] { "OnTriggerEnter2D", "OnTriggerStay2D", "OnTriggerExit2D" })
        {
            // Each of the three trigger callbacks is found as a non-public instance method and
            // gets SlideContactPrefix with ScopeFinalizer. Only OnTriggerStay2D also gets
            // SlideAcquireTranspiler, so Enter and Exit keep their native bodies.
            Patch(typeof(SlideSurface).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic),
                nameof(SlideContactPrefix), finalizer: nameof(ScopeFinalizer),
                transpiler: name == "OnTriggerStay2D" ? nameof(SlideAcquireTranspiler) : null);
        }
        // All ten lifecycle and control methods share SlideOwnerPrefix and ScopeFinalizer, so
        // every one of these surface callbacks runs between the same prefix and finalizer pair.
        foreach (string name in new[]
        {
            "Update", "FixedUpdate", "OnHeroInterrupted", "OnAnimationCompleted",
            "Cancel", "Detach", "JumpOff", "OnEnable", "OnDisable", "OnDestroy"
        })
        {
            // The nested conditionals add extras per name. Traced: "OnDestroy" gets
            // SlideDestroyedPostfix and no transpiler; "Cancel" gets SlideCancelTranspiler;
            // "JumpOff" reuses SlideAcquireTranspiler, the same rewrite given to OnTriggerStay2D
            // above; the other seven names get neither.
            Patch(typeof(SlideSurface).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic),
                nameof(SlideOwnerPrefix), name == "OnDestroy"
                    ? nameof(SlideDestroyedPostfix) : null,
                nameof(ScopeFinalizer),
                name == "Cancel"
                    ? nameof(SlideCancelTranspiler)
                    : (name == "JumpOff"
                        ? nameof(SlideAcquireTranspiler)
                        : null));
        }
        // The three query properties are static, so the lookup asks for Static with both
        // visibilities rather than Instance.
        foreach (string name in new[] { "IsHeroInside", "IsHeroSliding", "IsInJumpGracePeriod" })
        {
            // Only the getter is patched, with a prefix and nothing after it, so each read of
            // IsHeroInside, IsHeroSliding or IsInJumpGracePeriod reaches SlideQueryPrefix before
            // the native getter.
            Patch(typeof(SlideSurface).GetProperty(name,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .GetMethod, nameof(SlideQueryPrefix));
        }

        // Every object can ask the global vignette; only a profile's hero can publish it.
        foreach (string name in new[] { "AddStatus", "RemoveStatus", "AddTempStatus", "SetManualVignetteAmount" })
        {
            // All four vignette writers share one prefix: adding, removing, timed adding and
            // manual amount setting all pass the same check before their native body.
            Named(typeof(StatusVignette), name, nameof(PersonalScreenStatusPrefix));
        }
        // Save implementations intentionally swallow several structured-data
        // faults after recording their own report. Those reports alone leave a
        // failed player or companion save unreachable and may let Steam finish
        // cleanup of the current batch. Exceptions thrown before entry, after
        // exit, or by unrelated scene/global methods keep their own report.
        Patch(typeof(SaveGameData).GetConstructor(new[] { typeof(PlayerData), typeof(SceneData) }),
            nameof(SaveDataPrefix), finalizer: nameof(ScopeFinalizer));

        // A postfix on the CurrentMaxHealth getter runs after the native computation on every
        // read, so TestHealthCapacity sees the value the getter produced.
        Patch(typeof(PlayerData).GetProperty(nameof(PlayerData.CurrentMaxHealth)).GetMethod,
            postfix: nameof(TestHealthCapacity));
        // Same shape for CurrentSilkMax: the native getter always runs first, then
        // TestSilkCapacity.
        Patch(typeof(PlayerData).GetProperty(nameof(PlayerData.CurrentSilkMax)).GetMethod,
            postfix: nameof(TestSilkCapacity));

        // The original save itself is untouched. Only skin/cursor IDs are redirected for assets.
        Named(typeof(GameManager), nameof(GameManager.PreparePlayerDataForSave),
            nameof(PrimaryPrefix), null, nameof(ScopeFinalizer));

        // Map-zone entry and loading from the menu share one prefix, postfix and finalizer trio,
        // with MemoryFinalizer taking the place of ScopeFinalizer.
        foreach (string name in new[] { "EnteredNewMapZone", "LoadedFromMenu" })
        {
            // The postfix runs only after a normal return, while MemoryFinalizer also runs when
            // either method throws.
            Named(typeof(GameManager), name, nameof(MemoryPrefix),
                nameof(MemoryPostfix), nameof(MemoryFinalizer));
        }
        // PlayMaker's menu heal action otherwise replaces all party life drops with companions.
        Named(typeof(QueueMemoryFullHeal), nameof(QueueMemoryFullHeal.OnEnter),
            null, nameof(MemoryHealPostfix));
        // Companions often remain inside the respawn couloir. Abyss resume and
        // check are separate entries; the latter also excludes terminal-danger state.
        Named(typeof(AbyssWater), nameof(AbyssWater.OnHeroEnteredWater),
            nameof(AbyssEnterPrefix), null, nameof(ScopeFinalizer));
        // Exit mirrors entry with its own prefix, and both use ScopeFinalizer, so a throw inside
        // either still reaches the finalizer.
        Named(typeof(AbyssWater), nameof(AbyssWater.OnHeroExitedWater),
            nameof(AbyssExitPrefix), null, nameof(ScopeFinalizer));
        // EffectFollowHero gets only a postfix, so its native body always runs and
        // AbyssRoutinePostfix sees the finished call.
        Named(typeof(AbyssWater), nameof(AbyssWater.EffectFollowHero),
            null, nameof(AbyssRoutinePostfix));
        // The MoveNext of the type held in AbyssIterator is rewritten by AbyssReadTranspiler. Both
        // Public and NonPublic are requested, so the lookup does not depend on MoveNext's
        // visibility.
        Patch(AbyssIterator.GetMethod(
                "MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            transpiler: nameof(AbyssReadTranspiler));

        // Normal companions and separate owners share the canonical max; a retired slash is exact.
        Named(typeof(PlayerData), nameof(PlayerData.AddHealth), nameof(BindHealthPrefix), nameof(BindHealthPostfix));
        // CancelCancellables gets only a prefix and is not part of the BindHealth handlers
        // registered around it.
        Named(typeof(HeroUtility), nameof(HeroUtility.CancelCancellables), nameof(CancelCancellablesPrefix));
        // IntAdd has its own prefix, BindHealthIntPrefix, but shares BindHealthPostfix with
        // AddHealth, so both health-writing paths end in the same postfix.
        Named(typeof(PlayerData), nameof(PlayerData.IntAdd), nameof(BindHealthIntPrefix), nameof(BindHealthPostfix));
        // The PlayMaker int-read action gets only a postfix, so BindFullHealthRead runs after the
        // native OnEnter returns.
        Named(typeof(GetPlayerDataInt), nameof(GetPlayerDataInt.OnEnter), null, nameof(BindFullHealthRead));

        // Chapel/impact story unlocks may grant several crests. The native Wanderer
        // condition only guarantees their unlocks, so make the equip assignment atomic.
        Patch(typeof(ToolItemManager).GetMethod(
                nameof(ToolItemManager.AutoEquip), new[] { typeof(ToolCrest), typeof(bool), typeof(bool) }),
            nameof(StoryCrestPrefix), finalizer: nameof(StoryCrestFinalizer));

        // Co-op is route based. Only the scene's first entrant becomes its leader,
        // and the global Tubelets maintain a replicated single-leader relation.
        Named(typeof(GameManager), nameof(GameManager.FinishedEnteringScene), nameof(LeaderOnly));

        // Companion damage bounds make their health change un-overlappable. Acquire
        // ownership for the native Begin call and release it with all early-return
        // and coroutine paths. Platform.Destroy remains a local safety creation
        // sink for override/clupps lifetime.
        Named(typeof(GameManager), nameof(GameManager.BeginSceneTransition),
            nameof(BeginTransitionPrefix), finalizer: nameof(BeginTransitionFinalizer));
        // Both death entry points share one trio, with DeathFinalizer in place of ScopeFinalizer.
        foreach (string name in new[] { "PlayerDead", "PlayerDeadFromHazard" })
        {
            // ManagerDeathPostfix runs only on a normal return, while DeathFinalizer runs whether
            // PlayerDead or PlayerDeadFromHazard returns or throws.
            Named(typeof(GameManager), name, nameof(ManagerDeathPrefix),
                nameof(ManagerDeathPostfix), nameof(DeathFinalizer));
        }
        // Story cocoons can break locally or through Tubelet RPC. Own only their
        // fixed source span, whose three outbound writes are otherwise mirrored.
        Patch(typeof(HeroController).GetMethod(
                nameof(HeroController.CocoonBroken), new[] { typeof(bool), typeof(bool) }),
            nameof(CocoonBrokenPrefix), nameof(CocoonBrokenPostfix), nameof(CocoonBrokenFinalizer));
        // Postfix only: ToolShardNoticePostfix runs after ReportBoundAttackToolUsed has returned
        // normally and is skipped if it throws.
        Named(typeof(ToolItemManager), nameof(ToolItemManager.ReportBoundAttackToolUsed),
            null, nameof(ToolShardNoticePostfix));
        // Accepted harazard recovery needs no original scene restart, so forward
        // the explicit manager entry before the original method body. A nullified
        // hazard still consumes any arming already composed by herd commands,
        // preventing a reversed sequence from disturbing the unplanned next room.
        Named(typeof(GameManager), nameof(GameManager.HazardRespawn), nameof(ManagerHazardPrefix));

        // These four installers run after the hazard and death hooks and before the
        // transition-point hooks.
        InstallRoomArrival();
        InstallCinematicEmitters();
        InstallTransitionLifetimes();
        InstallCanvasMessages();

        // Ownership and semantics are independent axes; the original network gate remains.
        Named(typeof(TransitionPoint), nameof(TransitionPoint.TryDoTransition), nameof(TransitionPrefix), null, nameof(ContactTransitionFinalizer));
        // Door interaction uses DoorPrefix with the general ScopeFinalizer, whereas
        // TryDoTransition just above ends in ContactTransitionFinalizer.
        Named(typeof(TransitionPoint), nameof(TransitionPoint.Interact), nameof(DoorPrefix), null, nameof(ScopeFinalizer));
        // Presentation-only leaf: companions only need the ordinary destroy callback.
        // Any companion-safe snapshot must be able to name a terminating scene, so
        // scene-change coroutines and fade cleanup must not suppress this signal.
        var unload = typeof(GameManager).GetEvent(nameof(GameManager.UnloadingLevel));
        // Patching the event's add accessor means UnloadAddPrefix sees every handler subscribed to
        // UnloadingLevel before it joins the invocation list.
        Patch(unload.AddMethod, nameof(UnloadAddPrefix));
        // The remove accessor is patched the same way, so every unsubscription passes
        // UnloadRemovePrefix.
        Patch(unload.RemoveMethod, nameof(UnloadRemovePrefix));
        // The four inside-tracking methods, local and non-local variants alike, share one hook
        // that is only a prefix.
        foreach (string name in new[]
        {
            nameof(InteractableBase.AddInside), nameof(InteractableBase.LocalAddInside),
            nameof(InteractableBase.RemoveInside), nameof(InteractableBase.LocalRemoveInside)
        })
        {
            // No finalizer is registered here, so InteractContactPrefix has nothing paired with it
            // after the original. These four names are also excluded from the InteractableBase
            // scan below, so they get no ScopePrefix.
            Named(typeof(InteractableBase), name, nameof(InteractContactPrefix));
        }
        // OnDisable is in the skip list of the InteractableBase scan below, so this prefix and
        // ScopeFinalizer are its only handlers from that type.
        Named(typeof(InteractableBase), "OnDisable", nameof(InteractDisabledPrefix), null, nameof(ScopeFinalizer));
        // The manager-level interruption is hooked separately from the per-interactable methods,
        // with its own prefix and ScopeFinalizer.
        Named(typeof(InteractManager), nameof(InteractManager.OnHeroInterrupted),
            nameof(InteractionInterruptedPrefix), null, nameof(ScopeFinalizer));
        // QueueInteraction gets a full trio: the prefix before the body, InteractionQueuedPostfix
        // after a normal return, and InteractionRequestFinalizer on every exit. It is excluded
        // from the scan below, so ScopePrefix is not added on top.
        Named(typeof(InteractableBase), nameof(InteractableBase.QueueInteraction),
            nameof(InteractionRequestPrefix), nameof(InteractionQueuedPostfix),
            nameof(InteractionRequestFinalizer));
        // Direct action deliberately stops at its bool result. Queue/delayed/timer owners
        // also allocate the request container and delay handle, so the transaction must
        // release only that newly allocated edge; an ordinary null result is not a failure.
        Patch(typeof(InteractableBase).GetMethod(
                "EnableInteraction", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            nameof(InteractionEnablePrefix), nameof(InteractionCompletePostfix), nameof(InteractionEnableFinalizer), nameof(InteractionEnableTranspiler));

        // Continuous shovel and package station interactions cannot represent one
        // simulated local release on a second peer. Acquire only immediately around
        // their native End call and release after it returns or a sentinel throws.
        // Their respective state machines gate the substantive repair/delivery.
        Patch(typeof(NPCControlBase).GetMethod(
                "EndDialogue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            nameof(NpcDialogueEndPrefix), finalizer: nameof(NpcDialogueEndFinalizer),
            transpiler: nameof(NpcDialogueEndTranspiler));
        // CallEndAction has the same shape as EndDialogue: a prefix, a dedicated finalizer and a
        // transpiler, with no postfix.
        Patch(typeof(NPCControlBase).GetMethod(
                "CallEndAction", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            nameof(NpcEndActionPrefix), finalizer: nameof(NpcEndActionFinalizer),
            transpiler: nameof(NpcEndActionTranspiler));
        // The nested type is fetched by exact name. The null-forgiving ! does no runtime check, so
        // if the type is absent the GetMethod call that follows throws and Install stops there.
        var endCallback = typeof(NPCControlBase).GetNestedType(
            "<>c__DisplayClass90_0", BindingFlags.NonPublic)!;
        // Only the callback method on that nested type is rewritten, with no prefix or finalizer.
        // The end-action flow is therefore covered both inside CallEndAction and inside this
        // callback.
        Patch(endCallback.GetMethod(
                "<CallEndAction>g__OnAnimEnded|0",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            transpiler: nameof(NpcEndCallbackTranspiler));

        // Dialogue and script-arrival actions are peer-local shadows of replicated
        // controller state. They may drive only their local hero/camera projection;
        // publishing their completion calls again re-enters the original action.
        Named(typeof(NPCControlBase), nameof(NPCControlBase.MovePlayer),
            nameof(ScopePrefix), nameof(NpcMovePostfix), nameof(ScopeFinalizer));
        // StartDialogue gets NpcArrivePrefix and ScopeFinalizer and no postfix.
        Named(typeof(NPCControlBase), nameof(NPCControlBase.StartDialogue),
            nameof(NpcArrivePrefix), finalizer: nameof(ScopeFinalizer));
        // PlayMakerNPC callbacks, dialogue termination and speech coroutines.
        Patch(typeof(PlayMakerNPC).GetMethod(
                "OnStartDialogue", BindingFlags.Instance | BindingFlags.NonPublic),
            nameof(ScopePrefix), finalizer: nameof(ScopeFinalizer),
            transpiler: nameof(CaptureNpcDialogueControl));
        // GetMethod with only a name finds public members only, and it throws
        // AmbiguousMatchException if ForceEndDialogue is overloaded. NpcCancelPrefix and
        // NpcCancelFinalizer are shared with CancelHeroMove below.
        Patch(typeof(PlayMakerNPC).GetMethod(nameof(PlayMakerNPC.ForceEndDialogue)),
            nameof(NpcCancelPrefix), finalizer: nameof(NpcCancelFinalizer),
            transpiler: nameof(GateForcedDialogueClose));
        // This is the same exact-name nested-type lookup as for CallEndAction: a missing type
        // makes the next GetMethod call throw.
        var footerCallback = typeof(PlayMakerNPC).GetNestedType(
            "<>c__DisplayClass33_0", BindingFlags.NonPublic)!;
        // The close-box callback gets only DialogueFooterTranspiler, with no prefix or finalizer
        // around it.
        Patch(footerCallback.GetMethod(
                "<CloseDialogueBox>b__1",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            transpiler: nameof(DialogueFooterTranspiler));
        // CancelHeroMove shares the cancel prefix and finalizer with ForceEndDialogue but has its
        // own rewrite, NpcCancelTranspiler.
        Patch(typeof(NPCControlBase).GetMethod(
                "CancelHeroMove", BindingFlags.Instance | BindingFlags.NonPublic),
            nameof(NpcCancelPrefix), finalizer: nameof(NpcCancelFinalizer),
            transpiler: nameof(NpcCancelTranspiler));
        // A stopped MovePlayer coroutine may remain referenced while the object is
        // inactive. Dispose it with the actor and forward this lifetime into world
        // relinquishment, leaving active route cancellation on the normal path.
        Patch(NpcMoveIterator.GetMethod(
                "MoveNext", BindingFlags.Instance | BindingFlags.NonPublic),
            postfix: nameof(NpcMoveStepPostfix),
            transpiler: nameof(NpcMoveTranspiler));
        // NPCControlBase.OnDisable is registered again in the NPC loop further down, with
        // ScopePrefix and ScopeFinalizer, so this method is the target of both registrations.
        Patch(typeof(NPCControlBase).GetMethod(
                "OnDisable", BindingFlags.Instance | BindingFlags.NonPublic),
            nameof(NpcDisablePrefix), finalizer: nameof(ScopeFinalizer),
            transpiler: nameof(NpcDisableTranspiler));

        // These installers run before the InteractableBase scan, so their targets are patched
        // before the scan runs.
        InstallDoorInspections();
        InstallReceptacles();
        InstallQuestBoardMenu();

        // Toolmasters, item interactions, mystery objects, spawners, and instances.
        // A concrete type may override a stricter message owner than its base.
        foreach (Type type in typeof(InteractableBase).Assembly.GetTypes()
            .Where(t => t.Namespace == null && t.IsClass && !t.IsNested && typeof(InteractableBase).IsAssignableFrom(t)))
        {
            // DeclaredOnly limits each type to the methods it declares itself, so a method is
            // patched once on its declaring class rather than once per subclass.
            foreach (MethodInfo method in type.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.DeclaredOnly))
            {
                // The scan skips accessors and other special names, abstract and bodyless methods
                // (which have no IL to patch), open generic methods, and the seven names given
                // dedicated hooks above. The name test applies to every scanned type, so an
                // override named EnableInteraction on any subclass is skipped as well.
                if (method.IsSpecialName || method.IsAbstract
                    || method.ContainsGenericParameters || method.GetMethodBody() == null
                    || method.Name is nameof(InteractableBase.QueueInteraction)
                        or nameof(InteractableBase.AddInside)
                        or nameof(InteractableBase.OnDisable)
                        or nameof(InteractableBase.LocalAddInside)
                        or nameof(InteractableBase.RemoveInside)
                        or nameof(InteractableBase.LocalRemoveInside)
                        or nameof(InteractableBase.EnableInteraction))
                {
                    // Skipped methods get no generic scope hooks from this scan.
                    continue;
                }
                // Every remaining method gets ScopePrefix and ScopeFinalizer. A method whose
                // return type is IEnumerator, or assignable to it, also gets RoutinePostfix.
                // Traced: an IEnumerator method declared on a subclass gets ScopePrefix,
                // RoutinePostfix and ScopeFinalizer; a void method with the same name gets the
                // same pair without the postfix.
                Patch(method, nameof(ScopePrefix),
                    typeof(IEnumerator).IsAssignableFrom(method.ReturnType)
                        ? nameof(RoutinePostfix) : null, nameof(ScopeFinalizer));
            }
        }

        // Both NPC types get ScopePrefix and ScopeFinalizer on OnDisable. For NPCControlBase these
        // are added to the NpcDisablePrefix registration made earlier on the same method.
        foreach (Type type in new[] { typeof(NPCControlBase), typeof(PlayMakerNPC) })
            Named(type, "OnDisable", nameof(ScopePrefix), finalizer: nameof(ScopeFinalizer));

        // Dialogue and yes/no boxes run inside the scope of their caller.
        foreach (Type type in new[] { typeof(DialogueBox), typeof(YesNoBox), typeof(DialogueYesNoBox),
            typeof(QuestYesNoBox) })
        {
            // The four box types are scanned over their own declared methods only.
            foreach (MethodInfo method in type.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.DeclaredOnly))
            {
                // Accessors, abstract methods and methods without a body are skipped; every other
                // declared method on these four types is wrapped.
                if (method.IsSpecialName || method.IsAbstract || method.GetMethodBody() == null)
                    continue;
                // The is ... or ... pattern binds to method.Name alone, and the whole test sits
                // under the type check. So the four exclusions apply only to YesNoBox, and
                // DialogueYesNoBox and QuestYesNoBox keep any methods with those names.
                if (type == typeof(YesNoBox) && method.Name is "InternalOpen" or "DoOpen" or "DoEnd" or "<Awake>b__13_0")
                    continue;
                // DialogueBox.Update is the one method whose ScopePrefix is swapped for
                // DialogueInputPrefix; it still gets ScopeFinalizer below.
                string prefix = type == typeof(DialogueBox) && method.Name == nameof(DialogueBox.Update)
                    ? nameof(DialogueInputPrefix) : nameof(ScopePrefix);
                // The && expression is evaluated first as the condition. Traced: DialogueBox.Close
                // or CloseAndEnd gets DialogueClosePostfix; any other method returning an
                // IEnumerator gets RoutinePostfix; every remaining method gets no postfix.
                Patch(method, prefix, type == typeof(DialogueBox)
                    && method.Name is nameof(DialogueBox.CloseAndEnd) or nameof(DialogueBox.Close)
                        ? nameof(DialogueClosePostfix)
                        : (typeof(IEnumerator).IsAssignableFrom(method.ReturnType)
                            ? nameof(RoutinePostfix) : null), nameof(ScopeFinalizer));
            }
        }
        // If StartConversation is declared on DialogueBox, the scan above has already registered
        // ScopePrefix and ScopeFinalizer on it, and this call adds InteractionDialoguePrefix to
        // that method.
        Named(typeof(DialogueBox), nameof(DialogueBox.StartConversation),
            nameof(InteractionDialoguePrefix), finalizer: nameof(ScopeFinalizer));
        // DoAction and DoActionNoComponent get different prefixes but share ScopeFinalizer.
        Named(typeof(RunDialogueBase), nameof(RunDialogueBase.DoAction), nameof(DialogueNpcPrefix), finalizer: nameof(ScopeFinalizer));
        Named(typeof(RunDialogueBase), nameof(RunDialogueBase.DoActionNoComponent),
            nameof(DialogueStandalonePrefix), finalizer: nameof(ScopeFinalizer));
        // Postfix only, so DialogueTempPostfix sees GetNewTemp after it has returned.
        Named(typeof(PlayMakerNPC), nameof(PlayMakerNPC.GetNewTemp), null, nameof(DialogueTempPostfix));
        // These six installers run after every dialogue registration and before the inventory
        // hooks.
        InstallDialogueFinish();
        InstallMenuWindows();
        InstallUiMessages();
        InstallBenchTargets();
        InstallNailArts();
        InstallSequenceLocks();
        // Both PlayMaker inventory listeners get the same prefix and ScopeFinalizer on OnUpdate,
        // which PlayMaker calls each frame while their state is active.
        foreach (Type type in new[] { typeof(ListenForInventory), typeof(ListenForInventoryShortcut) })
            Named(type, nameof(FsmStateAction.OnUpdate), nameof(InventoryListenPrefix), finalizer: nameof(ScopeFinalizer));
        // Closing and pane start share InventoryScopePrefix and ScopeFinalizer but end in
        // different postfixes.
        Named(typeof(InventoryPaneList), nameof(InventoryPaneList.OnClosingInventory), nameof(InventoryScopePrefix), nameof(InventoryClosingPostfix), nameof(ScopeFinalizer));
        // BeginPane's postfix runs only after a normal return, while ScopeFinalizer also runs if
        // the pane start throws.
        Named(typeof(InventoryPaneList), nameof(InventoryPaneList.BeginPane), nameof(InventoryScopePrefix), nameof(InventoryPaneBeganPostfix), nameof(ScopeFinalizer));
        // Opening or closing the inventory through GameManager has its own trio, separate from the
        // pane-level hooks above.
        Named(typeof(GameManager), nameof(GameManager.SetIsInventoryOpen),
            nameof(InventoryOpenPrefix), nameof(InventoryOpenPostfix), nameof(InventoryOpenFinalizer));
        // SetPausedState is non-public and is only rewritten, with no prefix or finalizer around
        // it.
        Patch(typeof(GameManager).GetMethod("SetPausedState", BindingFlags.Instance | BindingFlags.NonPublic), transpiler: nameof(InventoryTimeTranspiler));
        // Pause toggling and the game timer each get only a prefix, with nothing registered after
        // the original.
        Named(typeof(GameManager), nameof(GameManager.PauseGameToggle), nameof(InventoryPausePrefix));
        Named(typeof(GameManager), nameof(GameManager.IncreaseGameTimer), nameof(InventoryTimerPrefix));
        // The three-parameter GetMenuAction overload is chosen by exact parameter types; any other
        // overload stays unpatched.
        Patch(typeof(Platform).GetMethod(nameof(Platform.GetMenuAction), new[] { typeof(HeroActions), typeof(bool), typeof(bool) }), nameof(InventoryActionPrefix));
        // Type.EmptyTypes selects the parameterless CanChangeEquips. It reuses the inventory scope
        // prefix and finalizer with its own InventoryBenchPostfix.
        Patch(typeof(InventoryItemToolManager).GetMethod(nameof(InventoryItemToolManager.CanChangeEquips), Type.EmptyTypes), nameof(InventoryScopePrefix), nameof(InventoryBenchPostfix), nameof(ScopeFinalizer));
        // The footer callback is named by its exact method name and gets TravelPaneFooterPrefix
        // with a matching dedicated finalizer.
        Named(typeof(InventoryPaneStandalone), "<PaneEnd>b__26_0", nameof(TravelPaneFooterPrefix), finalizer: nameof(TravelPaneFooterFinalizer));
        // Every type in the game's assembly is visited here, not only types near
        // InventoryPaneList.
        foreach (Type type in typeof(InventoryPaneList).Assembly.GetTypes())
        {
            // The name test is ordinal and case-sensitive. A MonoBehaviour such as
            // InventoryPaneList qualifies, a type whose name has only a lowercase "inventory" does
            // not, and non-MonoBehaviour types are ignored whatever their name.
            if (type.Name.IndexOf("Inventory", StringComparison.Ordinal) >= 0
                && typeof(MonoBehaviour).IsAssignableFrom(type))
                ScanInventoryType(type);
        }

        // Inventory quantities remain stored dimensions. Pull eligibility/badges follow
        // the peer displaying the currency badge. Native adds from a locally valid pickup
        // or catalogue purchase are gated once all fixed observers have evaluated them;
        // a second caller scope makes take/equip withdrawals full no-ops.
        Named(typeof(CurrencyObjectBase), nameof(CurrencyObjectBase.HandleHeroEnter),
            nameof(PickupContactPrefix), finalizer: nameof(ScopeFinalizer));
        // The three-argument ChangeCurrency overload gets ShardCurrencyPrefix and
        // CurrencyDebitWriteTranspiler, with no finalizer.
        Patch(typeof(CurrencyManager).GetMethod(nameof(CurrencyManager.ChangeCurrency),
                new[] { typeof(int), typeof(CurrencyType), typeof(bool) }),
            nameof(ShardCurrencyPrefix), transpiler: nameof(CurrencyDebitWriteTranspiler));
        // ToZero is looked up as static in either visibility and is only rewritten.
        Patch(typeof(CurrencyManager).GetMethod(nameof(CurrencyManager.ToZero),
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic),
            transpiler: nameof(CurrencyDebitResetTranspiler));
        // LateUpdate is a non-public instance method here, and this rewrite is its only hook.
        Patch(typeof(CurrencyManager).GetMethod(nameof(CurrencyManager.LateUpdate),
                BindingFlags.Instance | BindingFlags.NonPublic),
            transpiler: nameof(CurrencyQueueDrainTranspiler));
        // A queued delta is a checked observation, not a terminal spend. Let the
        // native queue decide eligibility while badge ownership is current, but
        // scope only its completing write and adjacent refresh.
        Patch(typeof(CurrencyManager).GetMethod(nameof(CurrencyManager.ProcessTakeCurrency),
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(int), typeof(CurrencyType), typeof(bool) }, null),
            transpiler: nameof(CurrencyTakeRefreshTranspiler));
        // Add uses the same queue and refresh shape. The scope is entered only by
        // the authorized write, never by adjacent animation progress.
        Patch(typeof(CurrencyManager).GetMethod(nameof(CurrencyManager.ProcessAddCurrency),
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(int), typeof(CurrencyType), typeof(bool) }, null),
            transpiler: nameof(CurrencyAddRefreshTranspiler));
        // DoPickupInstant pairs AutomaticPickupPrefix with ScopeFinalizer.
        Named(typeof(CollectableItemPickup), nameof(CollectableItemPickup.DoPickupInstant),
            nameof(AutomaticPickupPrefix), null, nameof(ScopeFinalizer));
        // Update and OnDisable of the pickup get only prefixes, with no finalizer.
        Named(typeof(CollectableItemPickup), nameof(CollectableItemPickup.Update), nameof(PickupUpdatePrefix));
        // OnDisable is named by string and gets PickupDisabledPrefix alone.
        Named(typeof(CollectableItemPickup), "OnDisable", nameof(PickupDisabledPrefix));
        // Without DeclaredOnly, GetMethods also returns inherited instance methods, so every
        // DoDamage overload visible on DamageEnemies is considered.
        foreach (MethodInfo method in typeof(DamageEnemies).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // Each overload gets AttackProducerPrefix and ScopeFinalizer; only one whose first
            // parameter is a GameObject also gets BreakableHitFilterTranspiler. The first
            // parameter is read without a check, so each DoDamage overload must take at least one
            // argument.
            if (method.Name == "DoDamage")
                Patch(method, nameof(AttackProducerPrefix), finalizer: nameof(ScopeFinalizer),
                    transpiler: method.GetParameters()[0].ParameterType == typeof(GameObject)
                        ? nameof(BreakableHitFilterTranspiler) : null);
        }
        // Hazard colliders have no instigator. The buffer-sourced body resolves it to the
        // matching local victim or exits through the native queue-clearing path.
        Patch(typeof(DamageEnemies).GetMethod("ProcessDamageBuffer",
                BindingFlags.Instance | BindingFlags.NonPublic),
            transpiler: nameof(BufferedHitOwnershipTranspiler));
        // Own only companion-sourced queues; hero/neutral slashes remain native.
        Named(typeof(HitTaker), nameof(HitTaker.Hit), nameof(HitSourcePrefix), finalizer: nameof(ScopeFinalizer));
        // HealthFlyer.Hit and TinkEffect.Hit share HitSourcePrefix with HitTaker.Hit, so all three
        // hit entry points start with the same prefix.
        Named(typeof(HealthFlyer), nameof(HealthFlyer.Hit), nameof(HitSourcePrefix), finalizer: nameof(ScopeFinalizer));
        Named(typeof(TinkEffect), nameof(TinkEffect.Hit), nameof(HitSourcePrefix), finalizer: nameof(ScopeFinalizer));
        // TryDoTinkReaction uses AttackArgumentPrefix instead of HitSourcePrefix, with the same
        // ScopeFinalizer.
        Named(typeof(TinkEffect), nameof(TinkEffect.TryDoTinkReaction), nameof(AttackArgumentPrefix), finalizer: nameof(ScopeFinalizer));
        // The parry installer runs after the hit and tink hooks.
        InstallParryContact();

        // A harvest on any peer starts the one host-only Silkcatcher award. The
        // guard sits after native regrowth and conclusion and cannot disturb it.
        Named(typeof(SilkcatcherPlant), nameof(SilkcatcherPlant.Hit),
            nameof(HarvestHitPrefix), finalizer: nameof(HarvestHitFinalizer));
        // DeclaredOnly restricts the lookup to the Hit declared on Breakable itself. It shares
        // HarvestHitPrefix and HarvestHitFinalizer with SilkcatcherPlant.Hit and adds
        // HarvestAwardTranspiler.
        Patch(typeof(Breakable).GetMethod("Hit", BindingFlags.Instance | BindingFlags.NonPublic
            | BindingFlags.Public | BindingFlags.DeclaredOnly),
            nameof(HarvestHitPrefix), finalizer: nameof(HarvestHitFinalizer),
            transpiler: nameof(HarvestAwardTranspiler));
        // SilkcatcherPlant.Destroy gets the same HarvestAwardTranspiler as Breakable.Hit, with no
        // prefix or finalizer.
        Patch(typeof(SilkcatcherPlant).GetMethod("Destroy", BindingFlags.Instance
            | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly),
            transpiler: nameof(HarvestAwardTranspiler));
        // ThreadSpinner.Hit shares the harvest prefix and finalizer but is rewritten by
        // HarvestThreadTranspiler.
        Patch(typeof(ThreadSpinner).GetMethod("Hit", BindingFlags.Instance
            | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly),
            nameof(HarvestHitPrefix), finalizer: nameof(HarvestHitFinalizer),
            transpiler: nameof(HarvestThreadTranspiler));

        // Non-world notch sources. Nail mesh and explicit nullptr sparks are omitted;
        // physical slashes are covered by HitTaker, and social horns by NailSlashRecoil.
        Named(typeof(TinkEffect), nameof(TinkEffect.TryDoTinkReactionNoDamager),
            nameof(TinkSourcePrefix), finalizer: nameof(ScopeFinalizer));
        // NailSlashRecoil.HitResponse gets AlliedRecoilPrefix with ScopeFinalizer.
        Named(typeof(NailSlashRecoil), nameof(NailSlashRecoil.HitResponse),
            nameof(AlliedRecoilPrefix), finalizer: nameof(ScopeFinalizer));
        // GrassCut.ShouldCut reuses PickupContactPrefix, the prefix used for currency contact.
        // GrassCut's own trigger and collision methods are also covered by the world-collider scan
        // near the end.
        Named(typeof(GrassCut), nameof(GrassCut.ShouldCut), nameof(PickupContactPrefix), finalizer: nameof(ScopeFinalizer));
        // Both bounce types get the same Hit and OnDestroy registrations, looked up by string
        // name.
        foreach (Type type in new[] { typeof(BouncePod), typeof(BounceBalloon) })
        {
            // Hit pairs BounceHitPrefix with ScopeFinalizer on both types.
            Named(type, "Hit", nameof(BounceHitPrefix), finalizer: nameof(ScopeFinalizer));
            // OnDestroy pairs BounceOwnerPrefix with BounceDestroyedPostfix, the only bounce
            // registration here with a postfix.
            Named(type, "OnDestroy", nameof(BounceOwnerPrefix), nameof(BounceDestroyedPostfix),
                nameof(ScopeFinalizer));
        }
        // WillRespond is hooked on BouncePod only, with its own prefix.
        Named(typeof(BouncePod), nameof(BouncePod.WillRespond), nameof(BounceRespondPrefix), finalizer: nameof(ScopeFinalizer));
        // BounceOwnerPrefix is used here for OnDisable and again for CancelBouncePull and for
        // BounceBalloon's Update and CancelBounce, each paired with ScopeFinalizer.
        Named(typeof(BouncePod), "OnDisable", nameof(BounceOwnerPrefix),
            finalizer: nameof(ScopeFinalizer));
        Named(typeof(BouncePod), nameof(BouncePod.CancelBouncePull),
            nameof(BounceOwnerPrefix), finalizer: nameof(ScopeFinalizer));
        // Balloon has a local sprite coroutine but its body/recoil/pop/potion sink is
        // this owner-attributed method. Bound that method rather than every frame.
        Named(typeof(BounceBalloon), "Update", nameof(BounceOwnerPrefix),
            finalizer: nameof(ScopeFinalizer));
        // CancelBounce is BounceBalloon's registration matching BouncePod.CancelBouncePull, with
        // the same owner prefix.
        Named(typeof(BounceBalloon), nameof(BounceBalloon.CancelBounce),
            nameof(BounceOwnerPrefix), finalizer: nameof(ScopeFinalizer));
        // BouncePod frame validity reads local geometry. Its two final sink shapes
        // acquire only after that native gate and release through rebound scalar locals.
        Patch(typeof(BouncePod).GetMethod(
                nameof(BouncePod.LateUpdate), BindingFlags.Instance | BindingFlags.NonPublic),
            nameof(BounceLatePrefix), transpiler: nameof(BounceQueueTranspiler));

        // Swing INPUT remains local; the bound native method performs the one write.
        foreach (string name in new[] { nameof(HeroPlatformStick.OnEnable), nameof(HeroPlatformStick.Refresh) })
            Named(typeof(HeroPlatformStick), name, nameof(PlatformRefreshPrefix));
        // None of the HeroPlatformStick hooks register a postfix or finalizer; OnDisable gets
        // PlatformDisablePrefix alone.
        Named(typeof(HeroPlatformStick), nameof(HeroPlatformStick.OnDisable), nameof(PlatformDisablePrefix));
        // Owner participants own all resident, fragment and parent-reposition writes.
        foreach (string name in new[] { nameof(HeroPlatformStick.OnCollisionEnter2D),
            nameof(HeroPlatformStick.OnCollisionExit2D) })
            Named(typeof(HeroPlatformStick), name, nameof(PlatformContactPrefix));
        // Start on the collision split uses PrimaryPrefix, PlatformSplitPostfix and
        // ScopeFinalizer.
        Named(typeof(HeroPlatformCollisionSplit), nameof(HeroPlatformCollisionSplit.Start),
            nameof(PrimaryPrefix), nameof(PlatformSplitPostfix), nameof(ScopeFinalizer));
        // The detector callback is named by string and gets only a prefix.
        Named(typeof(HeroPlatformCollisionSplit), "OnOthersEnterDetectorEntered",
            nameof(PlatformSplitContactPrefix));

        // Detector validity is evaluated before these native handlers, so inactive
        // and disabled surfaces retain their local bound-filter behavior. Companion
        // events return before delay, pressed, active and cache publication.
        foreach (string name in new[] { nameof(TriggerEnterEvent.OnTriggerEnter2D),
            nameof(TriggerEnterEvent.OnTriggerExit2D) })
        {
            // The Collider2D overloads of enter and exit are selected by signature. Both get
            // TriggerContactPrefix, TriggerContactFinalizer and the same TriggerStartTranspiler.
            Patch(typeof(TriggerEnterEvent).GetMethod(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(Collider2D) }, null),
                nameof(TriggerContactPrefix), finalizer: nameof(TriggerContactFinalizer),
                transpiler: nameof(TriggerStartTranspiler));
        }
        // CallOnTriggerStay2D shares the contact prefix and finalizer but is not rewritten.
        Named(typeof(TriggerEnterEvent), nameof(TriggerEnterEvent.CallOnTriggerStay2D),
            nameof(TriggerContactPrefix), finalizer: nameof(TriggerContactFinalizer));
        // Enable the native countdown on replicas, then gate only its completing
        // branch. Non-delayed Stay/Exit sinks and exit-aware behaviour repair remain first.
        Patch(typeof(TriggerEnterEvent).GetProperty(
            nameof(TriggerEnterEvent.ShouldDelay), BindingFlags.Instance | BindingFlags.NonPublic).GetMethod,
            nameof(TriggerDelayPrefix));
        // Dormant frames before the replicated edge, PlayMaker auto activation,
        // post-pressed and duplicate overlap guards are operation-owned.
        Named(typeof(TriggerEnterEvent), nameof(TriggerEnterEvent.ProcessList), nameof(TriggerListPrefix));
        // OnDisable gets TriggerDisabledPrefix and no finalizer.
        Named(typeof(TriggerEnterEvent), "OnDisable", nameof(TriggerDisabledPrefix));
        // A completing delayed edge records the hero once, before this release
        // can make Stay eligible. Exit and later stays stop at `!pressed`.
        Patch(typeof(TriggerEnterEvent).GetMethod(nameof(TriggerEnterEvent.Activate),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null), transpiler: nameof(TriggerActivateTranspiler));
        // A replica-local `WaitForNotDelayed` continuation may run after the
        // host's one completing activation. Arm that creation site before its
        // PlayMaker filter/event/`pressed` capability suffix, while still
        // forwarding `shouldDelay = false`. Companions already consume this
        // compiler-generated continuation's MoveNext; only its creation span is
        // new, so Native/core ordering remains otherwise unchanged.
        var delayedContinuation = typeof(TriggerEnterEvent).GetNestedTypes(BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<WaitForNotDelayed>", StringComparison.Ordinal));
        // Single throws if no nested type, or more than one, starts with "<WaitForNotDelayed>", so
        // Install stops rather than rewriting an arbitrary MoveNext.
        Patch(delayedContinuation.GetMethod(
                "MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            transpiler: nameof(TriggerWaitTranspiler));

        // HeroOnRing and HeroOffRing share one prefix and one transpiler.
        foreach (string name in new[] { nameof(HarpoonRingSlider.HeroOnRing),
            nameof(HarpoonRingSlider.HeroOffRing) })
        {
            // Each ring event gets HarpoonContactPrefix and HarpoonSliderContactTranspiler, with
            // no finalizer.
            Patch(typeof(HarpoonRingSlider).GetMethod(
                    name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                nameof(HarpoonContactPrefix), transpiler: nameof(HarpoonSliderContactTranspiler));
        }
        // Stopped gets the same contact transpiler but not the contact prefix.
        Patch(typeof(HarpoonRingSlider).GetMethod(nameof(HarpoonRingSlider.Stopped),
            BindingFlags.Instance | BindingFlags.NonPublic), transpiler: nameof(HarpoonSliderContactTranspiler));
        // MoveRoutine gets a prefix on the call; the body of its iterator is rewritten separately
        // below.
        Named(typeof(HarpoonRingSlider), "MoveRoutine", nameof(HarpoonRoutinePrefix));
        foreach (string name in new[] { nameof(HarpoonRingSlider.StartMoveUp),
            nameof(HarpoonRingSlider.StartMoveDown) })
        {
            // StartMoveUp and StartMoveDown are non-public and share HarpoonSliderStartTranspiler.
            Patch(typeof(HarpoonRingSlider).GetMethod(
                    name, BindingFlags.Instance | BindingFlags.NonPublic),
                transpiler: nameof(HarpoonSliderStartTranspiler));
        }
        foreach (string name in new[] { "<StartMoveUp>b__22_0", "<StartMoveDown>b__25_0" })
        {
            // These two callbacks are methods of HarpoonRingSlider itself, found by exact name,
            // and they share HarpoonSliderEndTranspiler.
            Patch(typeof(HarpoonRingSlider).GetMethod(
                    name, BindingFlags.Instance | BindingFlags.NonPublic),
                transpiler: nameof(HarpoonSliderEndTranspiler));
        }
        // Exactly one nested type of HarpoonRingSlider may start with "<MoveRoutine>", or Single
        // throws.
        Type gateRoutine = typeof(HarpoonRingSlider).GetNestedTypes(BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<MoveRoutine>", StringComparison.Ordinal));
        // That iterator's MoveNext gets HarpoonSliderIteratorTranspiler.
        Patch(gateRoutine.GetMethod(
                "MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            transpiler: nameof(HarpoonSliderIteratorTranspiler));

        foreach (string name in new[] { nameof(HarpoonRingSlideLock.HeroOnRing),
            nameof(HarpoonRingSlideLock.HeroOffRing) })
        {
            // HarpoonRingSlideLock reuses HarpoonContactPrefix for its ring events, without the
            // slider's transpiler.
            Named(typeof(HarpoonRingSlideLock), name, nameof(HarpoonContactPrefix));
        }
        // DropSequence gets a postfix on the call, and its iterator's MoveNext is rewritten next.
        Named(typeof(HarpoonRingSlideLock), nameof(HarpoonRingSlideLock.DropSequence),
            null, nameof(HarpoonDropPostfix));
        // Single throws unless exactly one nested type starts with "<DropSequence>".
        Type guardRoutine = typeof(HarpoonRingSlideLock).GetNestedTypes(BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<DropSequence>", StringComparison.Ordinal));
        Patch(guardRoutine.GetMethod(
                "MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            transpiler: nameof(HarpoonDropTranspiler));

        // BeginTransport starts with WeaverChargePrefix, and ChargeUp further down ends with
        // WeaverChargePostfix.
        Named(typeof(WeaverLift), nameof(WeaverLift.BeginTransport), nameof(WeaverChargePrefix));
        // Teleport pairs WeaverTeleportPrefix with ScopeFinalizer.
        Named(typeof(WeaverLift), nameof(WeaverLift.Teleport), nameof(WeaverTeleportPrefix), finalizer: nameof(ScopeFinalizer));
        // TeleportRoutine gets a postfix on the call; its iterator's MoveNext gets
        // WeaverCameraTranspiler below.
        Named(typeof(WeaverLift), nameof(WeaverLift.TeleportRoutine), null, nameof(WeaverRoutinePostfix));
        // Exactly one nested type may start with "<TeleportRoutine>", or Single throws.
        Type transport = typeof(WeaverLift).GetNestedTypes(BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<TeleportRoutine>", StringComparison.Ordinal));
        Patch(transport.GetMethod(
                "MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            transpiler: nameof(WeaverCameraTranspiler));
        // ChargeUp gets only a postfix, so the native charge runs before WeaverChargePostfix.
        Named(typeof(WeaverLift), nameof(WeaverLift.ChargeUp), null, nameof(WeaverChargePostfix));
        // Mutually detected lifts keep aggregate lookup and component enumeration local;
        // the bound collision method performs the one hero/body arrive-depart write.
        foreach (string name in new[] { nameof(ManualLift.Awake), nameof(ManualLift.SetStartPos) })
            Named(typeof(ManualLift), name, nameof(PrimaryPrefix), finalizer: nameof(ScopeFinalizer));
        // Its RevealTimer defaults to FadeInCanvasGroup.VisibleMs. Unlocking or
        // focus arrival converts any native reveal into an instant observable mutation.
        Named(typeof(BellBench), nameof(BellBench.Start), nameof(PrimaryPrefix), finalizer: nameof(ScopeFinalizer));

        // Travel overlay targets may be overridden in inherited FSM classes.
        ScanInventoryType(typeof(InventoryPaneInput));
        // UISelectionList is scanned explicitly because its name lacks "Inventory", so the
        // name-based scan earlier does not reach it.
        ScanInventoryType(typeof(UISelectionList));
        foreach (string name in new[] { nameof(UISelectionListItem.Submit),
            nameof(UISelectionListItem.Cancel) })
        {
            // Submit and Cancel on list items both get TravelItemPrefix and ScopeFinalizer.
            Named(typeof(UISelectionListItem), name, nameof(TravelItemPrefix),
                finalizer: nameof(ScopeFinalizer));
        }
        // Contacts replicate triggers; movement remains the scripted local response.
        // A host prevalidates capacity for equal-cost origin/destination reversal.
        Named(typeof(LiftControl), nameof(LiftControl.MoveRoutine), null, nameof(LiftRoutinePostfix));
        // The final MoveInteractor can start a second routine only from its
        // cancellation branch. Guard that edge, but clear the outer ownership
        // once its coroutine has reached normal/cancelled completion.
        Named(typeof(CameraController), "SetMode", null, finalizer: nameof(CameraModeFinalizer));
        // Exactly one nested type of LiftControl may start with "<MoveRoutine>". This search is
        // separate from HarpoonRingSlider's, since it looks only inside LiftControl.
        Type liftRoutine = typeof(LiftControl).GetNestedTypes(BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<MoveRoutine>", StringComparison.Ordinal));
        // LiftCameraTranspiler rewrites that iterator's MoveNext.
        Patch(liftRoutine.GetMethod(
                "MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            transpiler: nameof(LiftCameraTranspiler));
        // ManualLift.Start gets PrimaryPrefix, ScopeFinalizer and WorldSubscriptionTranspiler; its
        // nested callbacks below get the unsubscription counterpart.
        Patch(typeof(ManualLift).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic),
            nameof(PrimaryPrefix), finalizer: nameof(ScopeFinalizer), transpiler: nameof(WorldSubscriptionTranspiler));
        // GetNestedTypes returns only directly nested types, public and non-public; types nested
        // deeper are not visited.
        foreach (Type candidate in typeof(ManualLift).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
        {
            // DeclaredOnly keeps members inherited from object out of the candidates.
            foreach (MethodInfo method in candidate.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Only methods whose names start with "<Start>" are taken. These get
                // PrimaryPrefix, ScopeFinalizer and WorldUnsubscriptionTranspiler; other nested
                // methods are left alone.
                if (method.Name.StartsWith("<Start>", StringComparison.Ordinal))
                    Patch(method, nameof(PrimaryPrefix), finalizer: nameof(ScopeFinalizer),
                        transpiler: nameof(WorldUnsubscriptionTranspiler));
            }
        }
        // SpawnStagMenu.Start gets the same subscription wiring as ManualLift.Start.
        Patch(typeof(SpawnStagMenu).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic),
            nameof(PrimaryPrefix), finalizer: nameof(ScopeFinalizer), transpiler: nameof(WorldSubscriptionTranspiler));
        // The same direct-nested-type walk runs over SpawnStagMenu.
        foreach (Type candidate in typeof(SpawnStagMenu).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
        {
            // Only methods declared on each nested type are considered.
            foreach (MethodInfo method in candidate.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Methods starting with "<Start>" get the unsubscription transpiler, as for
                // ManualLift.
                if (method.Name.StartsWith("<Start>", StringComparison.Ordinal))
                    Patch(method, nameof(PrimaryPrefix), finalizer: nameof(ScopeFinalizer),
                        transpiler: nameof(WorldUnsubscriptionTranspiler));
            }
        }
        // A wandering agent can override the local aggregate menu position after
        // creating/opening its menu. Four directional sinks sample the result and
        // publish the shared one. The stag-menu start gate defensively suppresses
        // its initiation during FSM construction. Separately Native-scope local
        // presentation blockers, independent of any future Native behavior change.
        Named(typeof(SpawnStagMenu), nameof(SpawnStagMenu.SendEvent),
            nameof(PrimaryPrefix), finalizer: nameof(ScopeFinalizer));

        // Fast travel cutscenes are tracked from their creation.
        Named(typeof(FastTravelCutscene), nameof(FastTravelCutscene.Start), null,
            nameof(TravelCutsceneCreatedPostfix));
        // Skippability remains a local input choice. Abnormal creation-cutscene
        // teardown restores the leader Eyes-closed composite and the original
        // travel-scoped fader even when its host-facing end-state handler cannot.
        // Host-published attenuation/restoration is scoped inside native yields.
        Patch(TravelStartIterator.GetMethod(
                "MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            nameof(TravelCutsceneStepPrefix), nameof(TravelCutsceneStepPostfix),
            nameof(TravelCutsceneStepFinalizer), nameof(TravelCutsceneAddTranspiler));
        // OnDisable and OnDestroy share TravelCutsceneDisabledPrefix but get different
        // transpilers.
        Patch(typeof(FastTravelCutscene).GetMethod(
                "OnDisable", BindingFlags.Instance | BindingFlags.NonPublic),
            nameof(TravelCutsceneDisabledPrefix), transpiler: nameof(TravelCutsceneRemoveTranspiler));
        // OnDestroy uses TravelDestroyTranspiler rather than the remove transpiler used for
        // OnDisable.
        Patch(typeof(FastTravelCutscene).GetMethod(
                "OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic),
            nameof(TravelCutsceneDisabledPrefix), transpiler: nameof(TravelDestroyTranspiler));
        // SpawnStagMenu.OnDestroy gets ArrivalDestroyedPrefix with ScopeFinalizer.
        Named(typeof(SpawnStagMenu), nameof(SpawnStagMenu.OnDestroy), nameof(ArrivalDestroyedPrefix), finalizer: nameof(ScopeFinalizer));
        // The stag menu's generic Awake path still queues a runtime node animation to later
        // tubes, while fast travel already knows the exact small fixed table. Let the joiner
        // receive the host's exact speaker/active witness, then return normally. Campfire
        // travel uses every fixed menu node; the native condition and empty vector remain.
        foreach (Type type in new[] { typeof(OpenFastTravelUI), typeof(OpenTubeTravelMap) })
        {
            // Public with DeclaredOnly limits the lookup to the OnEnter each action class declares
            // itself. Both classes get the same prefix, finalizer and
            // TravelMenuSubscriptionsTranspiler.
            Patch(type.GetMethod(
                    nameof(FsmStateAction.OnEnter), BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly),
                nameof(TravelMenuEnterPrefix), finalizer: nameof(TravelMenuEnterFinalizer),
                transpiler: nameof(TravelMenuSubscriptionsTranspiler));
        }

        // Chained effect + every native effect state action. No extra patch on
        // custom action classes, preventing one mutation from being measured
        // nested inside an unbounded derived-type set.
        Named(typeof(FsmState), nameof(FsmState.OnExit), nameof(EffectStatePrefix), finalizer: nameof(EffectFinalizer));

        // Completing crushing/proximity traps, directional drops, and resettable terminal targets.
        // Ordinary pressure plates expose the native sink above every delegate; support-only
        // surfaces default-deny and rely on explicit hero-source scopes. Auto-resetting fixed
        // trigger bodies are native gates; shot timers and reset coroutines stay local.
        foreach (string name in new[] { nameof(PressurePlateBase.OnCollisionEnter2D),
            nameof(PressurePlateBase.OnCollisionExit2D) })
        {
            // Enter and exit collisions on pressure plates share PlateCollisionPrefix and
            // PlateCollisionFinalizer.
            Named(typeof(PressurePlateBase), name, nameof(PlateCollisionPrefix),
                finalizer: nameof(PlateCollisionFinalizer));
        }
        // A post-pressed plate is a compact hidden-but-active Touch decoy. Mute it only when
        // inert for the hero relation: its Hidden/Collision wrappers keep the original touch
        // bits, while act already defaults every capability-blocked Touch. Otherwise (owning
        // hero, and every empty/companion/different actor), allow the untouched delegate.
        Named(typeof(PressurePlateBase), nameof(PressurePlateBase.OnTouchStart),
            nameof(PlateTouchPrefix));
        // OnTouchEnd reuses PlateTouchPrefix from OnTouchStart; neither touch hook has a
        // finalizer.
        Named(typeof(PressurePlateBase), nameof(PressurePlateBase.OnTouchEnd),
            nameof(PlateTouchPrefix));
        // SimpleButton's two trigger callbacks share ButtonTouchPrefix, which is only a prefix.
        foreach (string name in new[] { nameof(SimpleButton.OnTriggerEntered),
            nameof(SimpleButton.OnTriggerExited) })
            Named(typeof(SimpleButton), name, nameof(ButtonTouchPrefix));
        // The three collision callbacks of CollisionEnterEvent share ShroomContactPrefix and
        // ScopeFinalizer.
        foreach (string name in new[] { nameof(CollisionEnterEvent.OnCollisionEnter2D),
            nameof(CollisionEnterEvent.OnCollisionStay2D), nameof(CollisionEnterEvent.OnCollisionExit2D) })
            Named(typeof(CollisionEnterEvent), name, nameof(ShroomContactPrefix), finalizer: nameof(ScopeFinalizer));

        // Generic retained coroutine coverage for featureless remote pages without
        // replacing source behavior with bespoke implementations. A bound/owned
        // retain has no retained source, so preserve its inert null handle.
        Patch(typeof(MonoBehaviour).GetMethod(
                nameof(MonoBehaviour.StartCoroutine), new[] { typeof(IEnumerator) }),
            nameof(StartRoutinePrefix), nameof(StartRoutinePostfix), nameof(StartRoutineFinalizer));
        // These are MonoBehaviour methods, so the hooks apply to calls from every component.
        // StopCoroutine(IEnumerator) has its own prefix and shares StopRoutinePostfix with the
        // handle overload below.
        Patch(typeof(MonoBehaviour).GetMethod(
                nameof(MonoBehaviour.StopCoroutine), new[] { typeof(IEnumerator) }),
            nameof(StopRoutinePrefix), nameof(StopRoutinePostfix));
        // The Coroutine-handle overload uses StopRoutineHandlePrefix but ends in the same postfix.
        Patch(typeof(MonoBehaviour).GetMethod(
                nameof(MonoBehaviour.StopCoroutine), new[] { typeof(Coroutine) }),
            nameof(StopRoutineHandlePrefix), nameof(StopRoutinePostfix));
        // The string-named StartCoroutine overload gets its own trio, separate from the
        // IEnumerator overload patched above.
        Patch(typeof(MonoBehaviour).GetMethod(
                nameof(MonoBehaviour.StartCoroutine), new[] { typeof(string), typeof(object) }),
            nameof(StartNamedCutscenePrefix), nameof(StartNamedCutscenePostfix),
            nameof(StartNamedCutsceneFinalizer));
        // Stopping by name pairs StopNamedCutscenePrefix with StopCutsceneRoutinePostfix, not the
        // StopRoutinePostfix used by the other two Stop overloads.
        Patch(typeof(MonoBehaviour).GetMethod(
                nameof(MonoBehaviour.StopCoroutine), new[] { typeof(string) }),
            nameof(StopNamedCutscenePrefix), nameof(StopCutsceneRoutinePostfix));
        // LocatedPlatform native crumble waits locally, then host-only GameObject.SetActive.
        // GameManager/HeroController still expect a hero finale frame before all-stop and
        // superdash lock reset. Let that natural barrier drain the fixed set; Stop remains
        // local so replicas neither arm an exit nor erase mirrored handoff locks themselves.
        var stopAll = typeof(MonoBehaviour).GetMethod(
            nameof(MonoBehaviour.StopAllCoroutines), Type.EmptyTypes);
        // GetMethodBody returns null for a method with no IL, such as an engine internal call. In
        // that case StopAllCoroutines is left unpatched and Install continues.
        if (stopAll!.GetMethodBody() != null)
            Patch(stopAll, nameof(StopWorldHostPrefix), finalizer: nameof(StopWorldHostFinalizer));
        // A reloaded respawn can inherit the boss LoadedFromMenu slow-motion request. Its
        // fixed plugin-management mutation belongs only to leader-emitted normal respawns.
        Patch(typeof(GameManager).GetMethod(nameof(GameManager.FreezeMoment),
                new[] { typeof(float), typeof(float), typeof(float), typeof(float), typeof(Action) }),
            nameof(FreezePrefix), nameof(FreezePostfix));

        // Vibration is ambient presentation. The producer/mixer both perform allocating
        // Resources lookups (the new producer antecedent is before that load), and the
        // mixer additionally performs local GameManager fade/tag queries. Read the
        // leader's fixed continuous fields instead. Stop is term or cancelled global;
        // tag targets leader's replicated hashed HapticObjects descendants.
        Named(typeof(VibrationManager), nameof(VibrationManager.GetMixer),
            nameof(VibrationMixerPrefix));
        // The vibration helper's update is named by string and gets only a prefix.
        Named(typeof(PlatformVibrationHelper), "UpdateVibration", nameof(VibrationUpdatePrefix));
        // Both vibration stop methods get only postfixes, so the native stop always runs first.
        Named(typeof(VibrationManager), nameof(VibrationManager.StopAllVibration), null,
            nameof(StopVibrationPostfix));
        // The tagged variant has its own postfix, StopVibrationTagPostfix.
        Named(typeof(VibrationManager), nameof(VibrationManager.StopAllVibrationsWithTag), null,
            nameof(StopVibrationTagPostfix));
        // Animator-driven vibration cues run in the scope of the animator's owner.
        foreach (string name in new[] { nameof(AnimatorStateVibration.OnStateEnter),
            nameof(AnimatorStateVibration.OnStateExit), nameof(AnimatorStateVibration.OnStateUpdate) })
        {
            // State enter, exit and update of the vibration behaviour share AnimatorOwnerPrefix
            // and ScopeFinalizer.
            Named(typeof(AnimatorStateVibration), name, nameof(AnimatorOwnerPrefix),
                finalizer: nameof(ScopeFinalizer));
        }

        // Terrain templates can own helper/effect-like jobs spawned by respawn, needle
        // destruction, and old map-zone cleanup. The class is inherited; the concrete
        // override's typed hero/enemy/tool collision methods all begin with zone work.
        Patch(typeof(ObjectPool).GetMethod(nameof(ObjectPool.Spawn),
                new[] { typeof(GameObject), typeof(Transform), typeof(Vector3), typeof(Quaternion), typeof(bool) }),
            nameof(SpawnPrefix), nameof(SpawnPostfix), nameof(SpawnFinalizer),
            nameof(CombatPoolTranspiler));
        // RecycleProcess gets only a prefix, unlike Spawn, which has all four handlers.
        Named(typeof(ObjectPool), nameof(ObjectPool.RecycleProcess), nameof(RecyclePrefix));

        // EventRegister.ReceiveEvent pairs ReceivePrefix with ScopeFinalizer.
        Named(typeof(EventRegister), nameof(EventRegister.ReceiveEvent),
            nameof(ReceivePrefix), finalizer: nameof(ScopeFinalizer));

        // Companion entry is deliberately proximal: pulse triggers, PlayMaker pulses, and
        // message-named Update/collision methods, plus event dispatch and state changes.
        foreach (MethodInfo method in typeof(Fsm).GetMethods(
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
            // A method is kept only if it has a body, is neither special nor abstract, and its
            // name is in Messages or is one of the five dispatch names listed.
            if (method.IsSpecialName || method.IsAbstract || method.GetMethodBody() == null
                || !(Messages.Contains(method.Name)
                    || method.Name is nameof(Fsm.Event) or nameof(Fsm.EnterState) or nameof(Fsm.ChangeState)
                        or "UpdateDelayedEvents" or "UpdateStateChanges"))
            {
                // Every other Fsm method is left unpatched by this loop.
                continue;
            }
            // The nameof on PlayMakerFSM only supplies strings; the test compares them with the
            // names of Fsm's own methods.
            bool pulse = method.Name is nameof(PlayMakerFSM.Update) or nameof(PlayMakerFSM.FixedUpdate)
                or nameof(PlayMakerFSM.LateUpdate);
            // Only the three 2D trigger names count as triggers here; the 3D OnTriggerEnter,
            // OnTriggerStay and OnTriggerExit are handled after the loop.
            bool trigger = method.Name is nameof(PlayMakerFSM.OnTriggerEnter2D)
                or nameof(PlayMakerFSM.OnTriggerStay2D) or nameof(PlayMakerFSM.OnTriggerExit2D);
            var parameters = method.GetParameters();
            // Only Event(FsmEventTarget, FsmEvent) counts as directed; every other Event overload
            // falls through to the last branch.
            bool directedEvent = method.Name == nameof(Fsm.Event) && parameters is { Length: 2 }
                && parameters[0].ParameterType == typeof(FsmEventTarget)
                && parameters[1].ParameterType == typeof(FsmEvent);
            // Start, particle collision and the three 2D collision names take the callback branch.
            bool add = method.Name is nameof(PlayMakerFSM.Start) or nameof(PlayMakerFSM.OnParticleCollision)
                || method.Name is nameof(PlayMakerFSM.OnCollisionEnter2D)
                or nameof(PlayMakerFSM.OnCollisionStay2D) or nameof(PlayMakerFSM.OnCollisionExit2D);
            // The branches are tested in order, and only the first match applies. Traced: Update
            // gets the FsmPulse trio; OnTriggerStay2D gets the SteamContact pair; Event(target,
            // event) gets FsmDirectedEventPrefix and FsmDispatchFinalizer; OnCollisionExit2D gets
            // FsmCallbackPrefix and FsmDispatchFinalizer; another Event overload gets
            // FsmEventPrefix and ScopeFinalizer; ChangeState gets ScopePrefix, FsmTracePostfix and
            // ScopeFinalizer; UpdateStateChanges gets ScopePrefix and ScopeFinalizer.
            if (pulse)
                Patch(method, nameof(FsmPulsePrefix), nameof(FsmPulsePostfix), nameof(FsmPulseFinalizer));
            else if (trigger)
                Patch(method, nameof(SteamContactPrefix), finalizer: nameof(SteamContactFinalizer));
            else if (directedEvent)
                // FsmEvent.IsGlobal is false, so Global and Others are native no-ops.
                // BroadcastEvent's separate HierarchyUp branch remains broadcast-owned.
                Patch(method, nameof(FsmDirectedEventPrefix), finalizer: nameof(FsmDispatchFinalizer));
            else if (add)
                Patch(method, nameof(FsmCallbackPrefix), finalizer: nameof(FsmDispatchFinalizer));
            else
                Patch(method, method.Name == nameof(Fsm.Event) ? nameof(FsmEventPrefix) : nameof(ScopePrefix),
                    method.Name is nameof(Fsm.EnterState) or nameof(Fsm.ChangeState) ? nameof(FsmTracePostfix) : null,
                    nameof(ScopeFinalizer));
        }
        // The six 3D names are hooked one by one through Named.
        foreach (string name in new[] { nameof(Fsm.OnTriggerEnter), nameof(Fsm.OnTriggerStay),
            nameof(Fsm.OnTriggerExit), nameof(Fsm.OnCollisionEnter), nameof(Fsm.OnCollisionStay),
            nameof(Fsm.OnCollisionExit) })
        {
            // Each gets FsmStackPrefix with FsmStackFinalizer, distinct from the 2D trigger
            // handlers in the loop above.
            Named(typeof(Fsm), name, nameof(FsmStackPrefix), finalizer: nameof(FsmStackFinalizer));
        }

        // During a focus-switch loading sequence, native update suspends; repeat
        // only the focus intent through PartPool's presentation-only cancel gap.
        // A joined host/companion mirror is restored within milliseconds.
        Named(typeof(CameraController), nameof(CameraController.LateUpdate),
            nameof(CameraPrefix), nameof(CameraPostfix));
        // LoadingCanvas.Update gets only a postfix, so the native update runs before
        // PartyLoadingCanvasPostfix.
        Named(typeof(LoadingCanvas), nameof(LoadingCanvas.Update), null, nameof(PartyLoadingCanvasPostfix));
        // The getter is named by its accessor name, get_DisplayDelay; the postfix sees the value
        // the native getter returned.
        Named(typeof(LoadingSpinner), "get_DisplayDelay", null, nameof(PartyLoadingDelayPostfix));
        foreach (string name in new[] { "SnapTo", "SnapToY", nameof(CameraController.PositionToHero),
            nameof(CameraController.PositionToHeroInstant) })
        {
            // The four snap and position methods share CameraPositioningPrefix;
            // DoPositionToHeroInstant next has its own prefix and finalizer.
            Named(typeof(CameraController), name, nameof(CameraPositioningPrefix));
        }
        // CameraInstantFinalizer runs on every exit of DoPositionToHeroInstant, a throw included.
        Named(typeof(CameraController), nameof(CameraController.DoPositionToHeroInstant),
            nameof(CameraInstantPrefix), finalizer: nameof(CameraInstantFinalizer));
        // The MoveNext of the type held in CameraPositionIterator is rewritten by
        // CameraPositionTranspiler.
        Patch(CameraPositionIterator.GetMethod(
                "MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            transpiler: nameof(CameraPositionTranspiler));

        // Native numeric fields are membership facts, not replicated authority.
        // Observe the accepted entry delta; do not store a companion's volume in
        // numEnvironmentsOn or route its exact mutation through host events.
        Patch(typeof(TrackTriggerObjects).GetMethod(nameof(TrackTriggerObjects.OnTriggerEnter2D),
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly,
                null, new[] { typeof(Collider2D) }, null), nameof(CameraLockContactPrefix),
            transpiler: nameof(FrostAcceptedEntryTranspiler));
        // Existing CurrentArea release is already idempotent. Leave sticky exit on its
        // original immediate path; a delayed HoldAreaLock exit can schedule a dead
        // timer and see a replacement volume that this actor never entered.
        Named(typeof(TrackTriggerObjects), nameof(TrackTriggerObjects.OnTriggerExit2D), nameof(CameraLockContactPrefix));

        // Companion acceptance mutates view state later; authoritative geometry stays native.
        foreach (string name in new[] { nameof(CameraOffsetArea.OnTriggerEnter2D), nameof(CameraOffsetArea.OnTriggerExit2D) })
            Named(typeof(CameraOffsetArea), name, nameof(CameraOffsetContactPrefix));

        // Scripted battles: entry contact, start routine, lock-in and boss music.
        Named(typeof(BattleScene), nameof(BattleScene.OnTriggerEnter2D), nameof(BattleContactPrefix),
            finalizer: nameof(BattleContactFinalizer));
        // DoStartBattle gets only a postfix.
        Named(typeof(BattleScene), nameof(BattleScene.DoStartBattle), null, nameof(BattleRoutinePostfix));
        // LockInBattle has a prefix and a postfix but no finalizer, so BattleLockedPostfix runs
        // only after a normal return.
        Named(typeof(BattleScene), nameof(BattleScene.LockInBattle), nameof(BattleLockingPrefix), nameof(BattleLockedPostfix));
        // SendEventByName.OnEnter gets only a prefix.
        Named(typeof(SendEventByName), nameof(SendEventByName.OnEnter), nameof(SendEventByNamePrefix));
        // Every Fsm.DoTransition passes BossGatePrefix and BossTransitionPostfix, whichever FSM it
        // belongs to.
        Named(typeof(Fsm), nameof(Fsm.DoTransition), nameof(BossGatePrefix), nameof(BossTransitionPostfix));
        // Only the four-parameter ApplyMusicCue overload is patched, with a postfix.
        Patch(typeof(AudioManager).GetMethod(nameof(AudioManager.ApplyMusicCue),
                new[] { typeof(MusicCue), typeof(float), typeof(float), typeof(bool) }), postfix: nameof(BossMusicPostfix));
        // CameraLockOwnerPrefix and ScopeFinalizer also wrap
        // TrackTriggerObjects.GetOverlappedColliders next.
        Named(typeof(CameraLockArea), nameof(CameraLockArea.OnInsideStateChanged),
            nameof(CameraLockOwnerPrefix), finalizer: nameof(ScopeFinalizer));
        // GetOverlappedColliders adds CameraLockQueryTranspiler to that pair.
        Patch(typeof(TrackTriggerObjects).GetMethod(
                "GetOverlappedColliders", BindingFlags.Instance | BindingFlags.NonPublic),
            nameof(CameraLockOwnerPrefix), finalizer: nameof(ScopeFinalizer),
            transpiler: nameof(CameraLockQueryTranspiler));

        // Presentation frames and normal combat schedules. Anticipation is rendered
        // activity; spawn exposes no gate, and companions/hit-waves remain normal.
        Patch(typeof(FsmGameObject).GetProperty(nameof(FsmGameObject.Value)).GetMethod, postfix: nameof(GameObjectPostfix));
        // The FsmObject.Value getter postfix runs on every read of that property, like the
        // FsmGameObject getter hook before it.
        Patch(typeof(FsmObject).GetProperty(nameof(FsmObject.Value)).GetMethod, postfix: nameof(ObjectPostfix));
        // FindGameObject.Find gets only a prefix.
        Named(typeof(FindGameObject), nameof(FindGameObject.Find), nameof(FindPrefix));
        // TakeDamage(HitInstance) is the only combat entry point here with all four handlers.
        Patch(typeof(HealthManager).GetMethod(nameof(HealthManager.TakeDamage),
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(HitInstance) }, null),
            nameof(CombatHitPrefix), nameof(BossDamagePostfix), nameof(CombatHitFinalizer),
            nameof(DamageNormalTranspiler));
        // ApplyExtraDamage shares the prefix and finalizer with TakeDamage but has no postfix and
        // its own transpiler.
        Patch(typeof(HealthManager).GetMethod(nameof(HealthManager.ApplyExtraDamage),
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(HitInstance) }, null),
            nameof(CombatHitPrefix), null, nameof(CombatHitFinalizer),
            nameof(DamageExtraTranspiler));
        // GetMethod by name alone finds only a public AddDamageTagToStack and throws
        // AmbiguousMatchException if it is overloaded. It gets its own trio plus
        // DamageTagRefreshTranspiler.
        Patch(typeof(TagDamageTaker).GetMethod(nameof(TagDamageTaker.AddDamageTagToStack)),
            nameof(DamageTagAddPrefix), nameof(DamageTagAddPostfix), nameof(DamageTagAddFinalizer),
            nameof(DamageTagRefreshTranspiler));
        // DamageTag.OnHit is also found by name alone and is only rewritten.
        Patch(typeof(DamageTag).GetMethod(nameof(DamageTag.OnHit)), transpiler: nameof(DamageTagTickTranspiler));
        // The tag-iteration installer runs between the tag tick rewrite and the rewrite of the
        // terminal tag damage.
        InstallTagIteration();
        // ApplyTagDamage is only rewritten.
        Patch(typeof(HealthManager).GetMethod(nameof(HealthManager.ApplyTagDamage)),
            transpiler: nameof(DamageTagTerminalTranspiler));
        // Nail imbuement damage gets ScopePrefix, ScopeFinalizer and DamageImbueTranspiler.
        Patch(typeof(DamageEnemies).GetMethod("DoEnemyDamageNailImbuement",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            nameof(ScopePrefix), finalizer: nameof(ScopeFinalizer), transpiler: nameof(DamageImbueTranspiler));
        // TagDamager contact uses the same scope pair with DamageContactTagTranspiler.
        Patch(typeof(TagDamager).GetMethod(nameof(TagDamager.OnTriggerEnter2D),
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            nameof(ScopePrefix), finalizer: nameof(ScopeFinalizer), transpiler: nameof(DamageContactTagTranspiler));
        // The ticker's Update is only rewritten.
        Patch(typeof(DamageEffectTicker).GetMethod(nameof(DamageEffectTicker.Update),
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            transpiler: nameof(DamageTickerTranspiler));
        // SpellFluke.DoDamage is only rewritten.
        Patch(typeof(SpellFluke).GetMethod(nameof(SpellFluke.DoDamage),
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            transpiler: nameof(DamageFlukeTranspiler));
        // HealthManager.Hit reuses CombatHitPrefix and CombatHitFinalizer from TakeDamage and
        // ApplyExtraDamage.
        Named(typeof(HealthManager), nameof(HealthManager.Hit), nameof(CombatHitPrefix), finalizer: nameof(CombatHitFinalizer));
        // FixedUpdate and UpdateLineOfSight both end in EnemyFinalizer; only the line-of-sight
        // update adds AlertPostfix.
        Named(typeof(AlertRange), nameof(AlertRange.FixedUpdate), nameof(AlertPrefix), finalizer: nameof(EnemyFinalizer));
        Named(typeof(AlertRange), "UpdateLineOfSight", nameof(AlertSightPrefix), nameof(AlertPostfix), nameof(EnemyFinalizer));
        // IsHeroInRange gets AlertQueryPrefix alone.
        Named(typeof(AlertRange), nameof(AlertRange.IsHeroInRange), nameof(AlertQueryPrefix));
        // Direct detector method. Read sensing remains local; aggro/hunt sinks return.
        Named(typeof(LineOfSightDetector), "Update", nameof(EnemyPrefix), finalizer: nameof(EnemyFinalizer));
        // Walker and WalkerV2 Start share PrimaryPrefix and ScopeFinalizer.
        foreach (Type type in new[] { typeof(Walker), typeof(WalkerV2) })
            Named(type, "Start", nameof(PrimaryPrefix), finalizer: nameof(ScopeFinalizer));
        // Walker's Update and its two update steps use EnemyPrefix with EnemyFinalizer.
        foreach (string name in new[] { "Update", nameof(Walker.UpdateWaitingForConditions), nameof(Walker.UpdateWalking) })
            Named(typeof(Walker), name, nameof(EnemyPrefix), finalizer: nameof(EnemyFinalizer));
        // WalkerV2.StartWalking uses the same enemy pair.
        Named(typeof(WalkerV2), nameof(WalkerV2.StartWalking), nameof(EnemyPrefix),
            finalizer: nameof(EnemyFinalizer));
        // WalkerIterator is passed as a type to Named, so its MoveNext gets EnemyIteratorPrefix
        // and EnemyFinalizer rather than a transpiler.
        Named(WalkerIterator, "MoveNext", nameof(EnemyIteratorPrefix), finalizer: nameof(EnemyFinalizer));

        // Local region liveness is projected from the leader's bound cast state; no filter.
        Named(typeof(HeroPerformanceRegion), nameof(HeroPerformanceRegion.Start),
            nameof(ScopePrefix), finalizer: nameof(ScopeFinalizer));
        // OnDestroy gets PerformanceDestroyPrefix only.
        Named(typeof(HeroPerformanceRegion), "OnDestroy", nameof(PerformanceDestroyPrefix));
        // SetIsPerforming is found in either visibility and gets the scope pair plus
        // PerformanceStateTranspiler.
        Patch(typeof(HeroPerformanceRegion).GetMethod(
                "SetIsPerforming", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
            nameof(ScopePrefix), finalizer: nameof(ScopeFinalizer),
            transpiler: nameof(PerformanceStateTranspiler));
        // The IsPerforming getter and the three query methods that follow each get only a prefix.
        Patch(typeof(HeroPerformanceRegion).GetProperty(nameof(HeroPerformanceRegion.IsPerforming)).GetMethod,
            nameof(PerformancePlayingPrefix));
        // GetAffectedState and its radius variant have separate prefixes.
        Named(typeof(HeroPerformanceRegion), nameof(HeroPerformanceRegion.GetAffectedState),
            nameof(PerformanceAffectedPrefix));
        Named(typeof(HeroPerformanceRegion), nameof(HeroPerformanceRegion.GetAffectedStateWithRadius),
            nameof(PerformanceRadiusPrefix));
        Named(typeof(HeroPerformanceRegion), nameof(HeroPerformanceRegion.IsPlayingInRange),
            nameof(PerformanceRangePrefix));
        // D4/D5 represent public presentation, not the leader's local avatar lock.
        Named(typeof(tk2dSpriteAnimator), "Play", null, nameof(AppearanceAnimationPostfix));
        // The animation-callback installer runs after the sprite animator's Play hook.
        InstallAnimationCallbacks();

        // Discards a weak event until the receiver is alive; delegate creation and
        // construction cannot mutate world state.
        Named(typeof(SendEventToRegister), nameof(SendEventToRegister.OnEnter),
            nameof(WeakSignalPrefix), nameof(WeakSignalPostfix));

        // Stock/counter may run on Start; display/question objects are created lazily.
        Named(typeof(GetShopObject), nameof(GetShopObject.DoAction), nameof(ShopObjectPrefix), nameof(ShopObjectPostfix));
        // GetGetMethod() without arguments returns only a public getter. The ShopObject getter
        // gets ShopGetterPrefix and ShopGetterPostfix.
        Patch(typeof(ShopOwnerBase).GetProperty(nameof(ShopOwnerBase.ShopObject)).GetGetMethod(),
            nameof(ShopGetterPrefix), nameof(ShopGetterPostfix));
        // The ordinary-shop installer runs between the shop getter hook and the stock postfix.
        InstallOrdinaryShop();
        // SetStock gets only a postfix.
        Named(typeof(SimpleShopMenu), nameof(SimpleShopMenu.SetStock), null, nameof(SimpleShopStockPostfix));

        // Spawned/audible/animated effect layer + relinquish/stun control aggregator.
        Patch(typeof(GetHero).GetMethod(nameof(GetHero.OnEnter)),
            nameof(EffectActionPrefix), finalizer: nameof(EffectFinalizer),
            transpiler: nameof(SceneHeroOutputTranspiler));
        // CreateObjectV2.OnEnter uses the effect action pair, like GetHero.OnEnter above but
        // without a transpiler.
        Named(typeof(CreateObjectV2), nameof(CreateObjectV2.OnEnter), nameof(EffectActionPrefix), finalizer: nameof(EffectFinalizer));
        // The three HeroControllerMethods entry points share HeroActionPrefix and
        // HeroActionFinalizer.
        foreach (string name in new[] { nameof(HeroControllerMethods.OnEnter), nameof(HeroControllerMethods.OnUpdate), nameof(HeroControllerMethods.SendMethod) })
            Named(typeof(HeroControllerMethods), name, nameof(HeroActionPrefix), finalizer: nameof(HeroActionFinalizer));

        // Every FsmState phase method shares EffectStatePrefix and EffectFinalizer. OnExit was
        // already registered with the same pair earlier, so it is the target of both
        // registrations.
        foreach (string name in new[] { nameof(FsmState.OnEnter), nameof(FsmState.OnUpdate), nameof(FsmState.OnFixedUpdate),
            nameof(FsmState.OnLateUpdate), nameof(FsmState.OnExit) })
        {
            Named(typeof(FsmState), name, nameof(EffectStatePrefix), finalizer: nameof(EffectFinalizer));
        }
        // Host/leader inheritance belongs to the immutable child object. Once Bind
        // observes the remote owner, withhold its single entry delta; every later
        // ordinary observer remains mirrored unchanged.
        Patch(typeof(Fsm).GetProperty(nameof(Fsm.Host)).SetMethod, postfix: nameof(SubFsmBoundPostfix));
        // CreateSubFsm is only rewritten.
        Patch(typeof(Fsm).GetMethod(nameof(Fsm.CreateSubFsm)), transpiler: nameof(SubFsmCreationTranspiler));
        // Awake owns nested graphs/templates. RunMainFsm is native receive-only; each
        // fixed caller stores inheritance after template initialization and before
        // Fsm.Start. ForEach is a separate main-FSM runner.
        foreach (Type caller in new[] { typeof(RunFSM), typeof(ArrayForEach) })
            Patch(caller.GetMethod(nameof(FsmStateAction.Awake),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly), transpiler: nameof(SubFsmCallerTranspiler));
        // Enter, update and exit of HeroRelinquishControlDynamic use EffectActionPrefix and
        // EffectFinalizer.
        foreach (string name in new[] { nameof(HeroRelinquishControlDynamic.OnEnter), nameof(HeroRelinquishControlDynamic.OnUpdate),
            nameof(HeroRelinquishControlDynamic.OnExit) })
        {
            Named(typeof(HeroRelinquishControlDynamic), name, nameof(EffectActionPrefix), finalizer: nameof(EffectFinalizer));
        }
        // Attack/cast stun and hit/interact pauses are authoritative hero input
        // withdrawals. Field cutscenes remain outside their public acquire surface.
        foreach (string name in new[] { nameof(SetHeroStunned.OnEnter), nameof(SetHeroStunned.OnExit) })
            Named(typeof(SetHeroStunned), name, nameof(EffectActionPrefix), finalizer: nameof(EffectFinalizer));
        // Adding and removing an input blocker both go through the effect action pair on OnEnter.
        foreach (Type type in new[] { typeof(AddHeroInputBlocker), typeof(RemoveHeroInputBlocker) })
            Named(type, nameof(FsmStateAction.OnEnter), nameof(EffectActionPrefix), finalizer: nameof(EffectFinalizer));

        // Native side-effects distinguish automatic rest equip from manual bench
        // changes without a PlayMaker FSM State.IsEntering breadcrumb. The one
        // fixed SendMessage shape follows its template call and transition call.
        Named(typeof(ToolItemManager), nameof(ToolItemManager.SendEquippedChangedEvent), nameof(EquippedPrefix));

        // Volatile hurt-only invulnerability remains local: a replica may use an
        // opaque capability, while the host's wrapped collision bit publishes only
        // the underlying Invincible capability with its original single entry event.
        Patch(typeof(HeroInvincibilitySource).GetProperty(nameof(HeroInvincibilitySource.IsActive)).GetMethod,
            nameof(InvulPrefix));
        // The invincibility-source installer runs after the IsActive getter hook.
        InstallInvincibilitySources();

        // Native visible/using/regen/refill recognizer set. RefreshSilk is the
        // barrier to the serialized event-composed current proxies.
        foreach (string name in new[] { nameof(SilkSpool.RefreshSilk), nameof(SilkSpool.ChangeSilk),
            nameof(SilkSpool.DrawSpool), nameof(SilkSpool.SetRegen), nameof(SilkSpool.SetMossState) })
        {
            // Five spool methods share SpoolPrefix, which is only a prefix.
            Named(typeof(SilkSpool), name, nameof(SpoolPrefix));
        }
        // AddUsing and RemoveUsing use SpoolUsingPrefix instead.
        foreach (string name in new[] { nameof(SilkSpool.AddUsing), nameof(SilkSpool.RemoveUsing) })
            Named(typeof(SilkSpool), name, nameof(SpoolUsingPrefix));

        // Owner publications may carry local popup/completion/sound consequences.
        Patch(typeof(ToolItem).GetMethod(nameof(ToolItem.Unlock), new[] { typeof(Action), typeof(ToolItem.PopupFlags) }),
            nameof(ToolUnlockPrefix), finalizer: nameof(ToolUnlockFinalizer), transpiler: nameof(ToolUnlockTranspiler));
        // SetUnlockedTestsComplete pairs PrimaryPrefix with ScopeFinalizer.
        Named(typeof(ToolItem), nameof(ToolItem.SetUnlockedTestsComplete),
            nameof(PrimaryPrefix), finalizer: nameof(ScopeFinalizer));
        // ToolCrest.Unlock adds CrestUnlockedPostfix to that pair; the postfix runs only after a
        // normal return.
        Named(typeof(ToolCrest), nameof(ToolCrest.Unlock), nameof(PrimaryPrefix), nameof(CrestUnlockedPostfix),
            nameof(ScopeFinalizer));

        // Shrine, centipede, tendril and hit-flash installers run after the tool unlock hooks.
        InstallShrineSkills();

        InstallCentipedes();

        InstallAbyssTendrils();
        InstallHitFlashRepair();

        // HeroController's terminal sinks are medium-neutral. Direct steam bosscells
        // and toxic ability caches intentionally stay in their pre-clamp extra paths.
        foreach (Type type in new[] { typeof(DamageHeroDirectly), typeof(DamageHeroDirectlyV2) })
            Patch(type.GetMethod(nameof(FsmStateAction.OnEnter)), nameof(SteamDamagePrefix),
                finalizer: nameof(SteamDamageFinalizer), transpiler: nameof(DirectDamageTranspiler));
        // AddTempStatusVignette.OnEnter reuses DirectDamageTranspiler from the direct-damage
        // actions, with CoalStatusPrefix and no finalizer.
        Patch(typeof(AddTempStatusVignette).GetMethod(nameof(FsmStateAction.OnEnter)),
            nameof(CoalStatusPrefix), transpiler: nameof(DirectDamageTranspiler));

        // Adhesive pollen has native root/trigger entry. Only world-contact damage gets this
        // slow same-place cadence; supporting captured Activator support and its child become
        // inert on a replica, while its local pull action, shooter and electric trap are absent.
        InstallPollenContacts();
        // Compound cog trap and its child rotor hazard; continuous movement stays ordinary.
        InstallCogHazards();
        // The delayed-spike installer runs before the particle damage hooks.
        InstallDelayedSpikes();

        // The parent has neither gate; mirror its native Started branch without
        // evaluating emitter.isPlaying(). Hero damage enter/end are replica-absent.
        Named(typeof(ParticleDamageHero), nameof(ParticleDamageHero.Start),
            null, nameof(ParticleDamageStarted));
        // OnParticleTrigger gets ParticleDamageTrigger as its only handler, a prefix.
        Named(typeof(ParticleDamageHero), nameof(ParticleDamageHero.OnParticleTrigger),
            nameof(ParticleDamageTrigger));

        // Friendly fire is module-checked, but its native lock/flash/default condition
        // fetches must stop on a replica. Apply only the computed final ordinary amount.
        // Replicate the existing buffered hit after its local skip gate; `donblock` stays
        // on its original factory path. Dead/Complete/active arbitration remains native.
        Patch(typeof(HeroBox).GetMethod(nameof(HeroBox.TakeDamageFromDamager),
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly),
            nameof(FriendlyFirePrefix), transpiler: nameof(ContactCooldownTranspiler));
        // ApplyBufferedHit pairs BufferedHitPrefix with ScopeFinalizer.
        Named(typeof(HeroBox), nameof(HeroBox.ApplyBufferedHit), nameof(BufferedHitPrefix),
            finalizer: nameof(ScopeFinalizer));

        // ContinueBounceTrigger gets PogoOwnerPrefix, ScopeFinalizer and BounceCooldownTranspiler,
        // the same rewrite later applied to BouncePod.DoBounce.
        Patch(typeof(HeroDownAttack).GetMethod(nameof(HeroDownAttack.ContinueBounceTrigger),
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly),
            nameof(PogoOwnerPrefix), finalizer: nameof(ScopeFinalizer),
            transpiler: nameof(BounceCooldownTranspiler));
        foreach (string name in new[] { nameof(HeroDownAttack.OnTriggerEnter2D),
            nameof(HeroDownAttack.OnAttackStarting), nameof(HeroDownAttack.OnHitResponded),
            nameof(HeroDownAttack.OnEndedDamage) })
        {
            // The four HeroDownAttack callbacks use PogoOwnerPrefix and ScopeFinalizer without a
            // transpiler.
            Named(typeof(HeroDownAttack), name, nameof(PogoOwnerPrefix), finalizer: nameof(ScopeFinalizer));
        }
        foreach (string name in new[] { nameof(NailSlash.QueueBounce), nameof(NailSlash.DownBounce),
            nameof(NailSlash.DoDownspikeBounce) })
        {
            // NailSlash's three bounce methods share the same pogo pair.
            Named(typeof(NailSlash), name, nameof(PogoOwnerPrefix), finalizer: nameof(ScopeFinalizer));
        }
        foreach (string name in new[] { nameof(Downspike.QueueBounce), nameof(Downspike.TryDownBounce),
            nameof(Downspike.OnAnimationEventTriggered) })
        {
            // Downspike's three methods share the pogo pair as well.
            Named(typeof(Downspike), name, nameof(PogoOwnerPrefix), finalizer: nameof(ScopeFinalizer));
        }
        // Pod offers the bounce, while BalloonHeart's two bound type guards keep its
        // damaging spikes independent. Nontriggers/support and preraised loops stop first.
        Patch(typeof(BouncePod).GetMethod(nameof(BouncePod.DoBounce),
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly),
            transpiler: nameof(BounceCooldownTranspiler));

        // Ordinary world-authority sinks. Death/respawn, initiated knockback, camera
        // zone writes, bubble pop/pickup, vibration, autosave, and animations remain
        // native. Ordinary plants stay non-resending; existing guards cover the rest.
        // Only side effects whose native gate fetch is already eligible are skipped.
        foreach (Type type in new[]
        {
            typeof(ConveyorSpeedZone), typeof(EnemyUpdraftRegion), typeof(GrassBehaviour),
            typeof(GrassCut), typeof(BreakableObject), typeof(BreakableInfectedVine),
            typeof(InfectedBurstLarge), typeof(InfectedBurstSmall), typeof(HeroBouncer),
            typeof(ObjectBounce), typeof(StalactiteControl), typeof(ThunkTarget), typeof(RestBench),
            typeof(LiftPlatform), typeof(KillOnContact)
        })
        {
            // DeclaredOnly limits each listed type to its own methods, so an inherited collider
            // callback is patched only if its declaring type is in the list.
            foreach (MethodInfo method in type.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Names are matched by ordinal prefix, so OnTriggerEnter2D, OnCollisionExit2D and
                // any other method starting with OnTrigger or OnCollision qualify. Methods without
                // a body are skipped. Each match gets WorldColliderPrefix and ScopeFinalizer.
                if ((method.Name.StartsWith("OnTrigger", StringComparison.Ordinal)
                        || method.Name.StartsWith("OnCollision", StringComparison.Ordinal))
                    && method.GetMethodBody() != null)
                    Patch(method, nameof(WorldColliderPrefix), finalizer: nameof(ScopeFinalizer));
            }
        }
        // Enter and stay both use WalkEnter, so a continuing overlap reaches the same prefix as
        // the first contact.
        Named(typeof(WalkArea), nameof(WalkArea.OnTriggerEnter2D), nameof(WalkEnter));
        Named(typeof(WalkArea), nameof(WalkArea.OnTriggerStay2D), nameof(WalkEnter));
        // Exit and disable each have their own prefix, and no WalkArea hook has a finalizer.
        Named(typeof(WalkArea), nameof(WalkArea.OnTriggerExit2D), nameof(WalkExit));
        Named(typeof(WalkArea), "OnDisable", nameof(WalkDisable));
        // HazardRespawnTrigger entry gets only a prefix.
        Named(typeof(HazardRespawnTrigger), nameof(HazardRespawnTrigger.OnTriggerEnter2D), nameof(HazardPrefix));
        // Waterfall enter, exit and FixedUpdate each get their own prefix.
        Named(typeof(WaterfallRegion), nameof(WaterfallRegion.OnTriggerEnter2D), nameof(WaterfallEnter));
        Named(typeof(WaterfallRegion), nameof(WaterfallRegion.OnTriggerExit2D), nameof(WaterfallExit));
        Named(typeof(WaterfallRegion), nameof(WaterfallRegion.FixedUpdate), nameof(WaterfallTick));
        // Conveyor enter, exit and disable get prefixes.
        Named(typeof(ConveyorZone), nameof(ConveyorZone.OnTriggerEnter2D), nameof(ConveyorEnter));
        Named(typeof(ConveyorZone), nameof(ConveyorZone.OnTriggerExit2D), nameof(ConveyorExit));
        Named(typeof(ConveyorZone), nameof(ConveyorZone.OnDisable), nameof(ConveyorDisable));
        // SetSpeed gets only a postfix, so ConveyorChanged runs after the native speed change
        // returns.
        Named(typeof(ConveyorZone), nameof(ConveyorZone.SetSpeed), null, nameof(ConveyorChanged));

        // Body/sash/detail children draw from separate SpriteRenderers but all call
        // this inherited override after local animation/texture/color selection.
        // Plain overrides are already canonical (null old → null new); timer, water,
        // instant and stall shapes remain unrepresented adapters.
        foreach (Type type in typeof(tk2dBaseSprite).Assembly.GetTypes()
            .Where(t => typeof(tk2dBaseSprite).IsAssignableFrom(t)))
        {
            // Each sprite class is checked only for its own declared UpdateMaterial.
            foreach (MethodInfo method in type.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Abstract and bodyless declarations are skipped, so only concrete UpdateMaterial
                // bodies are patched.
                if (method.Name != nameof(tk2dBaseSprite.UpdateMaterial) || method.IsAbstract
                    || method.GetMethodBody() == null)
                    continue;
                // Traced: if a class derived from tk2dBaseSprite overrides UpdateMaterial, that
                // override gets AppearanceSpritePostfix. A further subclass without its own
                // override is not patched again, but calls still run through the patched override.
                Patch(method, postfix: nameof(AppearanceSpritePostfix));
            }
        }

        // Water enter, exit, disable and reentry each get only a prefix.
        Named(typeof(SurfaceWaterRegion), nameof(SurfaceWaterRegion.OnTriggerEnter2D), nameof(WaterEnter));
        Named(typeof(SurfaceWaterRegion), nameof(SurfaceWaterRegion.OnTriggerExit2D), nameof(WaterExit));
        Named(typeof(SurfaceWaterRegion), nameof(SurfaceWaterRegion.OnDisable), nameof(WaterDisable));
        Named(typeof(SurfaceWaterRegion), nameof(SurfaceWaterRegion.TryReentry), nameof(WaterReentry));
        // The surface-effects installer runs before the InsideCount getter hook.
        InstallSurfaceEffects();
        // The InsideCount getter gets WaterCount as a prefix.
        Patch(typeof(SurfaceWaterRegion).GetProperty(nameof(SurfaceWaterRegion.InsideCount)).GetMethod,
            nameof(WaterCount));

        // Local camera preferences must not override the joined host's motion target.
        foreach (string name in new[] { nameof(CameraTarget.SetUpdraft), nameof(CameraTarget.SetSliding),
            nameof(CameraTarget.SetSprint), nameof(CameraTarget.SetWallSprint), nameof(CameraTarget.ShorterDetach) })
        {
            // Five CameraTarget setters share PrimaryCameraTarget as their prefix.
            Named(typeof(CameraTarget), name, nameof(PrimaryCameraTarget));
        }
        // SendMethod pairs CameraTargetMethodPrefix with ScopeFinalizer.
        Named(typeof(CameraTargetMethods), nameof(CameraTargetMethods.SendMethod),
            nameof(CameraTargetMethodPrefix), finalizer: nameof(ScopeFinalizer));

        // Delivery persistence is editor-generated; gating the bound timer startup
        // owns installation, rebuild, and completion. Cancel/dispose remain native.
        // Its synchronous bound-state entry says one bark has been protected. Deny
        // the entry by clearedByHazard = barking before native launch synthesizes it.
        Named(typeof(DeliveryQuestItem), "BreakTimedNoEffects", nameof(InitializingGuard));
        // Setup, tick and timer reads of delivery items on HeroController each get only a prefix.
        Named(typeof(HeroController), nameof(HeroController.SetupDeliveryItems),
            nameof(DeliverySetupPrefix));
        Named(typeof(HeroController), nameof(HeroController.TickDeliveryItems),
            nameof(DeliveryTickPrefix));
        Named(typeof(HeroController), nameof(HeroController.GetDeliveryTimers),
            nameof(DeliveryTimersPrefix));
        // Suppression is independent of Activator, friendly fire and native pickup.
        // Exact completion plus native pickup stay bound. A local damage effect returns,
        // so bind only its value-producing source and rewrite failure to native zero.
        Named(typeof(DeliveryQuestItem), nameof(DeliveryQuestItem.OnCollected),
            nameof(DeliveryCollectedPrefix));
        // OnTaken gets only a postfix, which runs after a normal return.
        Named(typeof(DeliveryQuestItem), nameof(DeliveryQuestItem.OnTaken), null, nameof(DeliveryTakenPostfix));
        // BindingFlags here include Static but not Instance, so only a static TakeHit taking one
        // int, public or not, matches. It gets DeliveryHitPrefix alone.
        Patch(typeof(DeliveryQuestItem).GetMethod(nameof(DeliveryQuestItem.TakeHit),
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(int) }, null),
            nameof(DeliveryHitPrefix));
    }
}
