/*
 * Gathers reflection handles into non-public game members and weak side tables for the NativeHooks
 * partial class to share. Every member is static readonly, so everything is resolved once, in
 * textual order, when the class is first touched. There are three kinds of handle. The first is
 * typed field accessors and delegates for private fields and methods. The second is nested
 * iterator types found by name prefix, with their fields, which let a running coroutine be traced
 * back to its owner or resume point. The third is ConditionalWeakTable maps that attach per-player
 * state to game objects, FSMs, iterators and coroutine handles without keeping those objects
 * alive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using GlobalEnums;
using HarmonyLib;
using HutongGames.PlayMaker;
using InControl;
using Cyrorix.Silksong.Core;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

namespace Cyrorix.Silksong.Native
{
    internal sealed partial class NativeHooks : IDisposable
    {
        /// <summary>
        /// Typed accessors for the trigger component's private sendEvent name and allowLayers mask,
        /// looked up once by field name.
        /// </summary>
        private static readonly FieldAccess.InstanceField<SendEventToRegisterOnTriggerEnter, string> ContactSignal =
            FieldAccess.Instance<SendEventToRegisterOnTriggerEnter, string>("sendEvent");
        private static readonly FieldAccess.InstanceField<SendEventToRegisterOnTriggerEnter, LayerMask> ContactLayers =
            FieldAccess.Instance<SendEventToRegisterOnTriggerEnter, LayerMask>("allowLayers");
        /// <summary>
        /// Finds the hidden nested class that backs the DoStartBattle coroutine. The ordinal prefix
        /// match accepts any suffix after the bracketed name. Single throws if zero or several
        /// nested types match, so the whole class then fails its static initialization instead of a
        /// hook failing later.
        /// </summary>
        private static readonly Type BattleStartIterator = typeof(BattleScene).GetNestedTypes(BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<DoStartBattle>", StringComparison.Ordinal));
        /// <summary>
        /// The iterator's &lt;&gt;4__this field holds the BattleScene that started the routine.
        /// Static initializers run top to bottom, so this line must stay below BattleStartIterator,
        /// or it would read a null type.
        /// </summary>
        private static readonly FieldInfo BattleStartHost = FieldAccess.Field(BattleStartIterator, "<>4__this");
        /// <summary>
        /// The GameManager's private skippables list, read and changed in place through the
        /// accessor.
        /// </summary>
        private static readonly FieldAccess.InstanceField<GameManager, List<GameManager.ISkippable>>
            RegisteredSkips = FieldAccess.Instance<GameManager, List<GameManager.ISkippable>>("skippables");
        /// <summary>
        /// The per-hit list of responders on DamageEnemies and its isNailAttack flag, both exposed
        /// as typed accessors.
        /// </summary>
        private static readonly FieldAccess.InstanceField<DamageEnemies, List<IHitResponder>> CurrentHitResponders =
            FieldAccess.Instance<DamageEnemies, List<IHitResponder>>("tempHitsResponded");
        private static readonly FieldAccess.InstanceField<DamageEnemies, bool> NeedleAttack =
            FieldAccess.Instance<DamageEnemies, bool>("isNailAttack");
        private static readonly FieldAccess.InstanceField<RangeAttacker, string> RangeDamageEvent =
            FieldAccess.Instance<RangeAttacker, string>("customDamageEventRegister");
        private static readonly FieldAccess.InstanceField<RangeAttackGroup, string> GroupDamageEvent =
            FieldAccess.Instance<RangeAttackGroup, string>("customDamageEventRegister");
        /// <summary>
        /// Static dictionary on EventRegister keyed by int, shared by every register instance. It
        /// is paired with each register's targetFsm so registered listeners can be mapped back to
        /// their PlayMakerFSM.
        /// </summary>
        private static readonly FieldAccess.StaticField<Dictionary<int, List<EventRegister>>> DamageRegisters =
            FieldAccess.Static<Dictionary<int, List<EventRegister>>>(typeof(EventRegister), "_eventRegister");
        private static readonly FieldAccess.InstanceField<EventRegister, PlayMakerFSM> DamageTarget =
            FieldAccess.Instance<EventRegister, PlayMakerFSM>("targetFsm");
        /// <summary>
        /// Game time, as a double, before which the cog may deal damage again.
        /// </summary>
        private static readonly FieldAccess.InstanceField<CogMultiHitter, double> CogDamageTime =
            FieldAccess.Instance<CogMultiHitter, double>("canDamageTime");
        /// <summary>
        /// Open delegate to the private DamageHeroDirectly. Its first argument supplies the
        /// CogMultiHitter instance and its second is the method's HeroController parameter, so one
        /// delegate serves every cog.
        /// </summary>
        private static readonly Action<CogMultiHitter, HeroController> CogNativeHit =
            FieldAccess.OpenMethod<Action<CogMultiHitter, HeroController>>(
                typeof(CogMultiHitter), "DamageHeroDirectly", typeof(HeroController));
        /// <summary>
        /// One GrinderHit per Fsm. Keys are held weakly and compared by reference, so an entry
        /// disappears once its Fsm is collected, and two distinct Fsm objects never share state.
        /// </summary>
        private static readonly ConditionalWeakTable<Fsm, GrinderHit> GrinderHits =
            new ConditionalWeakTable<Fsm, GrinderHit>();
        /// <summary>
        /// Kept as a raw MethodInfo for the private static ActivateSpawningObject; no delegate is
        /// built from it here.
        /// </summary>
        private static readonly MethodInfo NativePoolActivation =
            typeof(ObjectPool).GetMethod("ActivateSpawningObject", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// State attached to individual coroutine iterators. A value may reference its own key
        /// without keeping that iterator alive, because the table holds keys weakly.
        /// </summary>
        private static readonly ConditionalWeakTable<IEnumerator, OwnedRoutine> RoutineMap =
            new ConditionalWeakTable<IEnumerator, OwnedRoutine>();
        private static readonly ConditionalWeakTable<IEnumerator, WorldRoutine> SharedRoutineMap =
            new ConditionalWeakTable<IEnumerator, WorldRoutine>();
        /// <summary>
        /// Parallel maps keyed by the Coroutine handle that StartCoroutine returns rather than by
        /// the iterator. A routine can therefore be looked up from either object, for example when
        /// only the handle is later passed to StopCoroutine.
        /// </summary>
        private static readonly ConditionalWeakTable<Coroutine, WorldRoutine> WorldRoutineHandles =
            new ConditionalWeakTable<Coroutine, WorldRoutine>();
        private static readonly ConditionalWeakTable<Coroutine, OwnedRoutine> OwnedRoutineHandles =
            new ConditionalWeakTable<Coroutine, OwnedRoutine>();
        /// <summary>
        /// Handle-keyed entries whose values only need disposal, stored under the general
        /// IDisposable type.
        /// </summary>
        private static readonly ConditionalWeakTable<Coroutine, IDisposable> TransportRoutineHandles =
            new ConditionalWeakTable<Coroutine, IDisposable>();
        /// <summary>
        /// Nested iterator behind FastTravelCutscene's Start coroutine, found with the same prefix
        /// rule, plus its owning-instance field.
        /// </summary>
        private static readonly Type TravelStartIterator = typeof(FastTravelCutscene).GetNestedTypes(
            BindingFlags.NonPublic).Single(t => t.Name.StartsWith("<Start>", StringComparison.Ordinal));
        private static readonly FieldInfo TravelStartHost = FieldAccess.Field(TravelStartIterator, "<>4__this");
        /// <summary>
        /// Iterator behind AbyssWater's EffectFollowHero coroutine. AbyssTarget below reads its
        /// saved heroTrans local, so the exact stored field name, suffix included, must match.
        /// </summary>
        private static readonly Type AbyssIterator = typeof(AbyssWater).GetNestedTypes(BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<EffectFollowHero>", StringComparison.Ordinal));
        /// <summary>
        /// Only the nested type is kept for SpriteFlash's FlashRoutine iterator; no field of it is
        /// resolved here.
        /// </summary>
        private static readonly Type SpriteFlashIterator = typeof(SpriteFlash).GetNestedTypes(BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<FlashRoutine>", StringComparison.Ordinal));
        /// <summary>
        /// Untyped FieldInfo for AbyssWater's insideHero, read or written through reflection calls
        /// rather than a typed accessor.
        /// </summary>
        private static readonly FieldInfo AbyssInside = FieldAccess.Field(typeof(AbyssWater), "insideHero");
        private static readonly FieldInfo AbyssTarget = FieldAccess.Field(AbyssIterator, "<heroTrans>5__5");
        /// <summary>
        /// Per-run cutscene input state for fast travel, reachable both from the iterator and from
        /// its Coroutine handle.
        /// </summary>
        private static readonly ConditionalWeakTable<IEnumerator, TravelCutsceneInputs.Run> TravelCutsceneRuns =
            new ConditionalWeakTable<IEnumerator, TravelCutsceneInputs.Run>();
        private static readonly ConditionalWeakTable<Coroutine, TravelCutsceneInputs.Run> TravelCutsceneHandles =
            new ConditionalWeakTable<Coroutine, TravelCutsceneInputs.Run>();
        /// <summary>
        /// Iterator behind CameraController's DoPositionToHero, with the field holding the camera
        /// that started it.
        /// </summary>
        private static readonly Type CameraPositionIterator = typeof(CameraController)
            .GetNestedTypes(BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<DoPositionToHero>", StringComparison.Ordinal));
        private static readonly FieldInfo CameraPositionHost = FieldAccess.Field(CameraPositionIterator, "<>4__this");
        /// <summary>
        /// Storage behind the static IsPositioningCamera property, so it can be written directly
        /// without going through the property's accessor.
        /// </summary>
        private static readonly FieldAccess.StaticField<bool> CameraPositionFlag =
            FieldAccess.Static<bool>(typeof(CameraController), "<IsPositioningCamera>k__BackingField");
        /// <summary>
        /// The camera's stored positionToHeroCoroutine handle, and the hero_ctrl held by
        /// CameraTarget.
        /// </summary>
        private static readonly FieldAccess.InstanceField<CameraController, Coroutine> CameraPositionHandle =
            FieldAccess.Instance<CameraController, Coroutine>("positionToHeroCoroutine");
        private static readonly FieldAccess.InstanceField<CameraTarget, HeroController> CameraTargetHero =
            FieldAccess.Instance<CameraTarget, HeroController>("hero_ctrl");
        /// <summary>
        /// One CameraQuery per trigger tracker, held weakly.
        /// </summary>
        private static readonly ConditionalWeakTable<TrackTriggerObjects, CameraQuery> CameraQueries =
            new ConditionalWeakTable<TrackTriggerObjects, CameraQuery>();
        /// <summary>
        /// The _tempResults array is static, so a single buffer is shared by all
        /// TrackTriggerObjects instances.
        /// </summary>
        private static readonly FieldAccess.StaticField<Collider2D[]> NativeTriggerBuffer =
            FieldAccess.Static<Collider2D[]>(typeof(TrackTriggerObjects), "_tempResults");
        /// <summary>
        /// Method names compared ordinally, which means case-sensitive: "update" does not match
        /// "Update". Membership is exact, with no prefix or partial match.
        /// </summary>
        private static readonly HashSet<string> Messages = new HashSet<string>(StringComparer.Ordinal)
        {
            "Awake", "OnEnable", "Start", "Update", "FixedUpdate", "LateUpdate", "LateFixedUpdate",
            "OnDisable", "OnDestroy", "OnTriggerEnter2D", "OnTriggerStay2D", "OnTriggerExit2D",
            "OnCollisionEnter2D", "OnCollisionStay2D", "OnCollisionExit2D", "OnParticleCollision",
            "OnLevelUnload", "ReceiveEvent"
        };
        /// <summary>
        /// Event names matched exactly and case-sensitively. "HERO DAMAGED" and "HERO DAMAGED
        /// EXTRA" are separate entries, so a name that only begins with a listed event does not
        /// count. A duplicate entry would have no effect on a HashSet.
        /// </summary>
        private static readonly HashSet<string> PersonalEvents = new HashSet<string>(StringComparer.Ordinal)
        {
            "FSM CANCEL", "HERO DEATH", "HERO HAZARD DEATH", "HERO HEALED", "HERO HEALED TO MAX",
            "HEALTH UPDATE", "HERO DAMAGED", "HERO DAMAGED EXTRA", "TOOL EQUIPS CHANGED",
            "POST TOOL EQUIPS CHANGED", "MAGIC USE", "CHARM INDICATOR CHECK", "FROST HEALTH UPDATE",
            "LAVA BELL UPDATE", "WARRIOR UPDATE", "SILK REFRESHED", "SILK SPOOL BROKEN",
            "SILK SPOOL REPAIRED", "CLEAR EFFECTS", "HAZARD RESET", "HERO SURFACE", "BIND FAILED",
            "EXTRACT CANCEL", "MAGGOT CHECK", "HERO SURFACE ENTER", "HERO SURFACE EXIT",
            "START EXTRACT M", "START EXTRACT SWAMP", "START EXTRACT BLUEBLOOD", "START EXTRACT B",
            "LAVA BELL RECHARGING", "LAVA BELL USED", "LAVA BELL RESET", "FROST UPDATE HEALTH",
            "REMINDER BIND", "WARRIOR RAGE ENDED", "WARRIOR RAGE STARTED", "REGENERATED SILK CHUNK",
            "SILK CURSED UPDATE", "HAZARD RESPAWN RESET", "SPOOL UNBROKEN", "CLEAR EFFECTS INSTANT",
            "UPDATE BLUE HEALTH", "ADD BLUE HEALTH", "ADD QUEUED BLUE HEALTH", "COG DAMAGE",
            "BIND FAILED NOT ENOUGH", "FLINT SLATE EXPIRE", "TOOL PIN THUNKED"
        };
        /// <summary>
        /// HeroControllerMethods actions keep a HeroController together with a hasHero flag. Both
        /// fields are exposed so they can be read or set as a pair.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HutongGames.PlayMaker.Actions.HeroControllerMethods,
            HeroController> ActionHero = FieldAccess.Instance<HutongGames.PlayMaker.Actions.HeroControllerMethods,
            HeroController>("heroController");
        private static readonly FieldAccess.InstanceField<HutongGames.PlayMaker.Actions.HeroControllerMethods,
            bool> ActionHasHero = FieldAccess.Instance<HutongGames.PlayMaker.Actions.HeroControllerMethods,
            bool>("hasHero");
        /// <summary>
        /// AlertRange keeps the same hero and hasHero pair.
        /// </summary>
        private static readonly FieldAccess.InstanceField<AlertRange, HeroController> AlertHero =
            FieldAccess.Instance<AlertRange, HeroController>("hero");
        private static readonly FieldAccess.InstanceField<AlertRange, bool> AlertHasHero =
            FieldAccess.Instance<AlertRange, bool>("hasHero");
        /// <summary>
        /// The Walker's line-of-sight detector. NativeSight below calls that detector's own Update
        /// for whichever detector is passed in.
        /// </summary>
        private static readonly FieldAccess.InstanceField<Walker, LineOfSightDetector> WalkerSight =
            FieldAccess.Instance<Walker, LineOfSightDetector>("lineOfSightDetector");
        private static readonly Action<LineOfSightDetector> NativeSight =
            FieldAccess.OpenMethod<Action<LineOfSightDetector>>(typeof(LineOfSightDetector), "Update");
        /// <summary>
        /// Open delegate to AlertRange.UpdateLineOfSight; the argument supplies the instance.
        /// </summary>
        private static readonly Action<AlertRange> NativeAlertSight =
            FieldAccess.OpenMethod<Action<AlertRange>>(typeof(AlertRange), "UpdateLineOfSight");
        /// <summary>
        /// Iterator behind WalkerV2's Walking coroutine. This is a different type from Walker
        /// above.
        /// </summary>
        private static readonly Type WalkerIterator = typeof(WalkerV2).GetNestedTypes(BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<Walking>", StringComparison.Ordinal));
        private static readonly FieldInfo WalkerIteratorHost = FieldAccess.Field(WalkerIterator, "<>4__this");
        /// <summary>
        /// The manager's queueEquipsChanged flag, and the static OnEquippedStateChanged delegate.
        /// That delegate field is null when nothing is subscribed, and otherwise holds the full
        /// invocation list.
        /// </summary>
        private static readonly FieldAccess.InstanceField<ToolItemManager, bool> QueueEquips =
            FieldAccess.Instance<ToolItemManager, bool>("queueEquipsChanged");
        private static readonly FieldAccess.StaticField<Action> EquippedCallbacks =
            FieldAccess.Static<Action>(typeof(ToolItemManager), "OnEquippedStateChanged");
        /// <summary>
        /// Two static sets of invincibility sources, split by key type: UnityEngine.Object sources
        /// in one set and plain managed objects in the other.
        /// </summary>
        private static readonly FieldAccess.StaticField<HashSet<Object>> UnityInvul =
            FieldAccess.Static<HashSet<Object>>(typeof(HeroInvincibilitySource), "UNITY_SOURCES");
        private static readonly FieldAccess.StaticField<HashSet<object>> ManagedInvul =
            FieldAccess.Static<HashSet<object>>(typeof(HeroInvincibilitySource), "MANAGED_SOURCES");
        /// <summary>
        /// UISelectionList isActive flag.
        /// </summary>
        private static readonly FieldAccess.InstanceField<UISelectionList, bool> UiListActive =
            FieldAccess.Instance<UISelectionList, bool>("isActive");
        /// <summary>
        /// HarpoonRingSlider's running move routine handle and its in-delay flag.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HarpoonRingSlider, Coroutine> SliderRoutine =
            FieldAccess.Instance<HarpoonRingSlider, Coroutine>("moveRoutine");
        private static readonly FieldAccess.InstanceField<HarpoonRingSlider, bool> SliderDelay =
            FieldAccess.Instance<HarpoonRingSlider, bool>("isInDelay");
        /// <summary>
        /// The pending delay coroutine on TriggerEnterEvent.
        /// </summary>
        private static readonly FieldAccess.InstanceField<TriggerEnterEvent, Coroutine> TriggerDelayHandle =
            FieldAccess.Instance<TriggerEnterEvent, Coroutine>("delayRoutine");
        /// <summary>
        /// Keyed by any reference object. A boxed value type would be a new key on each boxing, so
        /// callers must reuse the same object to find an entry again.
        /// </summary>
        private static readonly ConditionalWeakTable<object, RosaryDebitState> RosaryDebits =
            new ConditionalWeakTable<object, RosaryDebitState>();
        /// <summary>
        /// Looks up the private static ProcessCurrency overload by its exact parameter list (int,
        /// CurrencyType, bool) and binds a direct delegate, so calls avoid MethodInfo.Invoke. If no
        /// such overload exists, GetMethod returns null and CreateDelegate throws while the class
        /// initializes.
        /// </summary>
        private static readonly Action<int, CurrencyType, bool> NativeDrainProcess =
            (Action<int, CurrencyType, bool>)typeof(CurrencyManager).GetMethod(
                    "ProcessCurrency",
                    BindingFlags.NonPublic | BindingFlags.Static,
                    null,
                    new[] { typeof(int), typeof(CurrencyType), typeof(bool) },
                    null)
                .CreateDelegate(typeof(Action<int, CurrencyType, bool>));
        /// <summary>
        /// Method group conversion bound to the public static RefreshStartCount at build time.
        /// </summary>
        private static readonly Action<CurrencyType> NativeCounterRefresh = CurrencyCounter.RefreshStartCount;
        /// <summary>
        /// One cooldown record per DamageHero, living only as long as that component.
        /// </summary>
        private static readonly ConditionalWeakTable<DamageHero, ActorDamageCooldown> BounceCooldowns =
            new ConditionalWeakTable<DamageHero, ActorDamageCooldown>();
        /// <summary>
        /// Three separate weakly keyed tables on the same Fsm key. Each holds its own piece of
        /// spike state, and their entries are created independently.
        /// </summary>
        private static readonly ConditionalWeakTable<Fsm, DelayedSpikeGraph> SpikeGraphs =
            new ConditionalWeakTable<Fsm, DelayedSpikeGraph>();
        private static readonly ConditionalWeakTable<Fsm, DelayedSpikeContact> SpikeContacts =
            new ConditionalWeakTable<Fsm, DelayedSpikeContact>();
        private static readonly ConditionalWeakTable<Fsm, PhysicalImpactGate> SpikeImpacts =
            new ConditionalWeakTable<Fsm, PhysicalImpactGate>();
        /// <summary>
        /// Keyed by the EndDialogue action instance, not by its Fsm, so two EndDialogue actions in
        /// one machine get separate records.
        /// </summary>
        private static readonly ConditionalWeakTable<HutongGames.PlayMaker.Actions.EndDialogue,
            SequenceControlRecovery.DialogueEnd> DialogueEnds =
            new ConditionalWeakTable<HutongGames.PlayMaker.Actions.EndDialogue,
                SequenceControlRecovery.DialogueEnd>();
        /// <summary>
        /// Open delegate to InteractableBase.DisableInteraction, called on any interactable passed
        /// as the argument.
        /// </summary>
        private static readonly Action<InteractableBase> NativeInspectDisable =
            FieldAccess.OpenMethod<Action<InteractableBase>>(
                typeof(InteractableBase), "DisableInteraction");
        /// <summary>
        /// The Fsm stored in another Fsm's host field, and the state queued in switchToState before
        /// the machine switches to it.
        /// </summary>
        private static readonly FieldAccess.InstanceField<Fsm, Fsm> NativeFsmHost =
            FieldAccess.Instance<Fsm, Fsm>("host");
        private static readonly FieldAccess.InstanceField<Fsm, FsmState> QueuedFleaState =
            FieldAccess.Instance<Fsm, FsmState>("switchToState");
        /// <summary>
        /// SpriteFlash's singleFlashRoutine handle, with a per-SpriteFlash HitFlash record in the
        /// weak table that follows.
        /// </summary>
        private static readonly FieldAccess.InstanceField<SpriteFlash, Coroutine> SingleFlashRoutine =
            FieldAccess.Instance<SpriteFlash, Coroutine>("singleFlashRoutine");
        private static readonly ConditionalWeakTable<SpriteFlash, HitFlash> HitFlashes =
            new ConditionalWeakTable<SpriteFlash, HitFlash>();
        /// <summary>
        /// One HitWindows record per PlayerSlot.
        /// </summary>
        private static readonly ConditionalWeakTable<PlayerSlot, HitWindows> HitWindowOwners =
            new ConditionalWeakTable<PlayerSlot, HitWindows>();
        /// <summary>
        /// Hero fields covering damage aftermath: the hazard invulnerability and recoil coroutine
        /// handles, the recoil timer, the invulnerable pulse and INVUL_TIME. INVUL_TIME is read
        /// through an instance accessor, so it is a per-hero value.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HeroController, Coroutine> HazardInvulnerability =
            FieldAccess.Instance<HeroController, Coroutine>("hazardInvulnRoutine");
        private static readonly FieldAccess.InstanceField<HeroController, Coroutine> DamageRecoil =
            FieldAccess.Instance<HeroController, Coroutine>("recoilRoutine");
        private static readonly FieldAccess.InstanceField<HeroController, float> DamageRecoilTimer =
            FieldAccess.Instance<HeroController, float>("recoilTimer");
        private static readonly FieldAccess.InstanceField<HeroController, InvulnerablePulse> DamagePulse =
            FieldAccess.Instance<HeroController, InvulnerablePulse>("invPulse");
        private static readonly FieldAccess.InstanceField<HeroController, float> NativeDamageGrace =
            FieldAccess.Instance<HeroController, float>("INVUL_TIME");
        /// <summary>
        /// The HeroController a HeroBox reports hits to.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HeroBox, HeroController> BoxReceiver =
            FieldAccess.Instance<HeroBox, HeroController>("heroCtrl");
        /// <summary>
        /// The hero's takeNoDamage flag.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HeroController, bool> IgnoreDamage =
            FieldAccess.Instance<HeroController, bool>("takeNoDamage");
        /// <summary>
        /// Keyed by UnityEngine.Object, compared by reference and held weakly.
        /// </summary>
        private static readonly ConditionalWeakTable<Object, InvincibilityOwner> InvincibilityOwners =
            new ConditionalWeakTable<Object, InvincibilityOwner>();
        /// <summary>
        /// The chain from a quest board interactable to its QuestItemBoard, and from that board to
        /// its standalone inventory pane.
        /// </summary>
        private static readonly FieldAccess.InstanceField<QuestBoardInteractable, QuestItemBoard> QuestBoardView =
            FieldAccess.Instance<QuestBoardInteractable, QuestItemBoard>("questBoard");
        private static readonly FieldAccess.InstanceField<QuestItemBoard, InventoryPaneStandalone> QuestBoardPane =
            FieldAccess.Instance<QuestItemBoard, InventoryPaneStandalone>("pane");
        /// <summary>
        /// The PlayerData that MapMarkerMenu holds in its pd field.
        /// </summary>
        private static readonly FieldAccess.InstanceField<MapMarkerMenu, PlayerData> MarkerData =
            FieldAccess.Instance<MapMarkerMenu, PlayerData>("pd");
        /// <summary>
        /// QuestManager's sequenceEndEvent register.
        /// </summary>
        private static readonly FieldAccess.InstanceField<QuestManager, EventRegister> QuestPopupEvent =
            FieldAccess.Instance<QuestManager, EventRegister>("sequenceEndEvent");
        /// <summary>
        /// GetField without binding flags finds only public fields, so Attack must stay public.
        /// IsAttackHeld is the getter of IsPressed, so invoking it on the Attack control reads the
        /// same value as the property.
        /// </summary>
        private static readonly FieldInfo AttackField = typeof(HeroActions).GetField("Attack");
        private static readonly MethodInfo IsAttackHeld = typeof(OneAxisInputControl)
            .GetProperty(nameof(OneAxisInputControl.IsPressed)).GetMethod;
        /// <summary>
        /// Searches both public and non-public instance methods, so CanNailCharge is found whatever
        /// its visibility. A static method of that name would not be found.
        /// </summary>
        private static readonly MethodInfo CanCharge = typeof(HeroController).GetMethod("CanNailCharge",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Picks the public GetOwnerDefaultTarget overload whose only parameter is an
        /// FsmOwnerDefault.
        /// </summary>
        private static readonly MethodInfo GetActionTarget = typeof(Fsm).GetMethod(
            "GetOwnerDefaultTarget", new[] { typeof(FsmOwnerDefault) });
        private static readonly Action<InteractableBase> DisableNpcInteraction =
            FieldAccess.OpenMethod<Action<InteractableBase>>(
                typeof(InteractableBase), "DisableInteraction");
        /// <summary>
        /// Iterator behind NPCControlBase's MovePlayer, with its owner field and its
        /// &lt;&gt;1__state resume-position field.
        /// </summary>
        private static readonly Type NpcMoveIterator = typeof(NPCControlBase).GetNestedTypes(
                BindingFlags.NonPublic)
            .Single(type => type.Name.StartsWith("<MovePlayer>", StringComparison.Ordinal));
        private static readonly FieldInfo NpcMoveOwner = FieldAccess.Field(NpcMoveIterator, "<>4__this");
        private static readonly FieldInfo NpcMovePhase = FieldAccess.Field(NpcMoveIterator, "<>1__state");
        /// <summary>
        /// Iterator behind DamageHero's NailClash. The clash routine handle and the cancelAttack
        /// flag are kept beside it.
        /// </summary>
        private static readonly Type ClashIterator = typeof(DamageHero).GetNestedTypes(
                BindingFlags.NonPublic)
            .Single(type => type.Name.StartsWith("<NailClash>", StringComparison.Ordinal));
        private static readonly FieldInfo ClashIterationState = FieldAccess.Field(ClashIterator, "<>1__state");
        private static readonly FieldAccess.InstanceField<DamageHero, Coroutine> ClashRoutine =
            FieldAccess.Instance<DamageHero, Coroutine>("nailClashRoutine");
        private static readonly FieldAccess.InstanceField<DamageHero, bool> ClashCancel =
            FieldAccess.Instance<DamageHero, bool>("cancelAttack");
        /// <summary>
        /// The same ClashContact type is stored under two keys, the DamageHero and the clash
        /// iterator, so a contact can be reached from either.
        /// </summary>
        private static readonly ConditionalWeakTable<DamageHero, ClashContact> ClashHosts =
            new ConditionalWeakTable<DamageHero, ClashContact>();
        private static readonly ConditionalWeakTable<IEnumerator, ClashContact> ClashRoutines =
            new ConditionalWeakTable<IEnumerator, ClashContact>();
        /// <summary>
        /// The LoadingCanvas's default spinner, plus one PartySpinner per spinner instance.
        /// </summary>
        private static readonly FieldAccess.InstanceField<LoadingCanvas, LoadingSpinner> DefaultLoadingSpinner =
            FieldAccess.Instance<LoadingCanvas, LoadingSpinner>("defaultLoadingSpinner");
        private static readonly ConditionalWeakTable<LoadingSpinner, PartySpinner> PartySpinners =
            new ConditionalWeakTable<LoadingSpinner, PartySpinner>();
        /// <summary>
        /// Each attack component stores its hero under its own field name, hc or heroCtrl, so each
        /// type needs a separate accessor.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HeroDownAttack, HeroController> PogoHero =
            FieldAccess.Instance<HeroDownAttack, HeroController>("hc");
        private static readonly FieldAccess.InstanceField<NailAttackBase, HeroController> PogoAttackHero =
            FieldAccess.Instance<NailAttackBase, HeroController>("hc");
        private static readonly FieldAccess.InstanceField<Downspike, HeroController> PogoDownspikeHero =
            FieldAccess.Instance<Downspike, HeroController>("heroCtrl");
        private static readonly FieldAccess.InstanceField<NailSlashRecoil, HeroController> PogoRecoilHero =
            FieldAccess.Instance<NailSlashRecoil, HeroController>("heroCtrl");
        /// <summary>
        /// Game time, as a double, after which the hero may recoil again.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HeroController, double> PogoRecoilAllowedAt =
            FieldAccess.Instance<HeroController, double>("recoilAllowTime");
        private static readonly ConditionalWeakTable<Transform, PollenPulse> pollenPulses =
            new ConditionalWeakTable<Transform, PollenPulse>();
        /// <summary>
        /// Also matched on the "&lt;Start&gt;" prefix, but only RequestFadeSceneIn's nested types
        /// are searched, so it cannot collide with the fast-travel iterator.
        /// </summary>
        private static readonly Type SceneRevealIterator = typeof(RequestFadeSceneIn).GetNestedTypes(
                BindingFlags.NonPublic)
            .Single(type => type.Name.StartsWith("<Start>", StringComparison.Ordinal));
        private static readonly ConditionalWeakTable<TrackTriggerObjects, TrackerSubscription>
            TrackerSubscriptions = new ConditionalWeakTable<TrackTriggerObjects, TrackerSubscription>();
        /// <summary>
        /// One set of strings per Fsm. Each string is recorded at most once per machine, and the
        /// set goes away with the Fsm.
        /// </summary>
        private static readonly ConditionalWeakTable<Fsm, HashSet<string>> ReportedFsmFaults =
            new ConditionalWeakTable<Fsm, HashSet<string>>();
        /// <summary>
        /// The Fsm behind a PlayMakerFSM component, and the static fsmList of components that
        /// PlayMakerFSM keeps for all instances.
        /// </summary>
        private static readonly FieldAccess.InstanceField<PlayMakerFSM, Fsm> ComponentFsm =
            FieldAccess.Instance<PlayMakerFSM, Fsm>("fsm");
        private static readonly FieldAccess.StaticField<List<PlayMakerFSM>> ActiveFsmComponents =
            FieldAccess.Static<List<PlayMakerFSM>>(typeof(PlayMakerFSM), "fsmList");
        /// <summary>
        /// DistanceFly's self owner object and its target FsmGameObject.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HutongGames.PlayMaker.Actions.DistanceFly, GameObject>
            DistanceFlyOwner = FieldAccess.Instance<HutongGames.PlayMaker.Actions.DistanceFly,
                GameObject>("self");
        private static readonly FieldAccess.InstanceField<HutongGames.PlayMaker.Actions.DistanceFly, FsmGameObject>
            DistanceFlyTarget = FieldAccess.Instance<HutongGames.PlayMaker.Actions.DistanceFly,
                FsmGameObject>("target");
        /// <summary>
        /// The CanvasGroup that UIManager stores as modalDimmer.
        /// </summary>
        private static readonly FieldAccess.InstanceField<UIManager, CanvasGroup>
            PauseDimmer = FieldAccess.Instance<UIManager, CanvasGroup>("modalDimmer");
        /// <summary>
        /// Shop state: the purchased index, the static _spawnedShop stock shared across every
        /// ShopOwnerBase, and that stock's availableStock list.
        /// </summary>
        private static readonly FieldAccess.InstanceField<SimpleShopMenu, int> ShopPurchasedIndex =
            FieldAccess.Instance<SimpleShopMenu, int>("purchasedIndex");
        private static readonly FieldAccess.StaticField<ShopMenuStock> ExistingShop =
            FieldAccess.Static<ShopMenuStock>(typeof(ShopOwnerBase), "_spawnedShop");
        private static readonly FieldAccess.InstanceField<ShopMenuStock, List<ShopItemStats>> AvailableStock =
            FieldAccess.Instance<ShopMenuStock, List<ShopItemStats>>("availableStock");
        /// <summary>
        /// Sub-item selection's item list FSM and its close timer.
        /// </summary>
        private static readonly FieldAccess.InstanceField<ShopSubItemSelection, PlayMakerFSM> StockList =
            FieldAccess.Instance<ShopSubItemSelection, PlayMakerFSM>("itemListFsm");
        private static readonly FieldAccess.InstanceField<ShopSubItemSelection, float> StockCloseTimer =
            FieldAccess.Instance<ShopSubItemSelection, float>("endTimer");
        /// <summary>
        /// Steam tables: claims per Fsm, one claim per PlayerSlot, the hero's HeroBox, and one
        /// impact gate per LocalSession.
        /// </summary>
        private static readonly ConditionalWeakTable<Fsm, SteamClaims> SteamOwners =
            new ConditionalWeakTable<Fsm, SteamClaims>();
        private static readonly ConditionalWeakTable<PlayerSlot, SteamClaim> SteamBodyOwners =
            new ConditionalWeakTable<PlayerSlot, SteamClaim>();
        private static readonly FieldAccess.InstanceField<HeroController, HeroBox> SteamHeroBox =
            FieldAccess.Instance<HeroController, HeroBox>("heroBox");
        private static readonly ConditionalWeakTable<LocalSession, PhysicalImpactGate> SteamImpacts =
            new ConditionalWeakTable<LocalSession, PhysicalImpactGate>();
        private static readonly ConditionalWeakTable<TagDamageTaker, TagTickVisit> TagVisits =
            new ConditionalWeakTable<TagDamageTaker, TagTickVisit>();
        /// <summary>
        /// CameraFade's current screen overlay colour.
        /// </summary>
        private static readonly FieldAccess.InstanceField<CameraFade, Color> CameraOverlay =
            FieldAccess.Instance<CameraFade, Color>("currentScreenOverlayColor");
        private static readonly ConditionalWeakTable<Fsm, UpdraftProfile> UpdraftProfiles =
            new ConditionalWeakTable<Fsm, UpdraftProfile>();
        /// <summary>
        /// Wind handles: the hero's and the AccelerateToY action's Rigidbody2D, the umbrella
        /// control FSM with its Fsm, and the integer count of updrafts entered.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HeroController, Rigidbody2D> WindHeroBody =
            FieldAccess.Instance<HeroController, Rigidbody2D>("rb2d");
        private static readonly FieldAccess.InstanceField<HutongGames.PlayMaker.Actions.AccelerateToY, Rigidbody2D>
            WindActionBody = FieldAccess.Instance<HutongGames.PlayMaker.Actions.AccelerateToY, Rigidbody2D>("rb2d");
        private static readonly FieldAccess.InstanceField<HeroController, PlayMakerFSM> WindMachine =
            FieldAccess.Instance<HeroController, PlayMakerFSM>("fsm_brollyControl");
        private static readonly FieldAccess.InstanceField<PlayMakerFSM, Fsm> WindFsm =
            FieldAccess.Instance<PlayMakerFSM, Fsm>("fsm");
        private static readonly FieldAccess.InstanceField<HeroController, int> WindCount =
            FieldAccess.Instance<HeroController, int>("updraftsEntered");
        private static readonly ConditionalWeakTable<HeroController, WindDiagnostic> WindDiagnostics =
            new ConditionalWeakTable<HeroController, WindDiagnostic>();
        /// <summary>
        /// Open delegate to the action's private DoAccelerate; the argument supplies the action
        /// instance.
        /// </summary>
        private static readonly Action<HutongGames.PlayMaker.Actions.AccelerateToY> NativeAccelerate =
            FieldAccess.OpenMethod<Action<HutongGames.PlayMaker.Actions.AccelerateToY>>(
                typeof(HutongGames.PlayMaker.Actions.AccelerateToY), "DoAccelerate");
        /// <summary>
        /// One WindRoom per local session, dropped when the session object is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<LocalSession, WindRoom> Winds =
            new ConditionalWeakTable<LocalSession, WindRoom>();
        /// <summary>
        /// FsmVar's useVariable flag and variableName. They show whether the value comes from a
        /// named FSM variable and, if so, which one.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HutongGames.PlayMaker.FsmVar, bool> WindUsesVariable =
            FieldAccess.Instance<HutongGames.PlayMaker.FsmVar, bool>("useVariable");
        private static readonly FieldAccess.InstanceField<HutongGames.PlayMaker.FsmVar, string> WindVariableName =
            FieldAccess.Instance<HutongGames.PlayMaker.FsmVar, string>("variableName");
    }
}
