// Stand-in for the game (Assembly-CSharp): only the members the plug-in calls; no rendering, physics or game logic.
#pragma warning disable
public class PlayerData { 
        public global::ToolItemsData.Data GetToolData(string p0) { return default; }
        public void SetHazardRespawn(object p0) { }
        public void CaptureToolAmountsOverride() { }
        public void TakeSilk(int p0) { }
        public void SetHazardRespawn(global::UnityEngine.Vector3 p0, bool p1) { }
        public void ClearToolAmountsOverride() { }
        public int health;
        public bool IsSilkSpoolBroken;
        public bool IsAnyCursed;
        public bool UnlockSilkFinalCutscene;
        public int maxHealth;
        public int silkMax;
        public int CurrentMaxHealth;
        public int CurrentSilkMax;
        public int silk;
        public global::HeroItemsState PreMemoryState;
        public global::UnityEngine.Vector3 hazardRespawnLocation;
        public string CurrentCrestID;
        public bool atBench;
        public bool hasDash;
        public bool hasWalljump;
        public bool hasDoubleJump;
        public bool hasHarpoonDash;
        public bool hasSuperJump;
        public bool hasBrolly;
        public int MaggotCharmHits;
        public bool isInvincible;
        public int prevHealth;
        public bool hasNeedolin;
        public int healthBlue;
        public int ShellShards;
        public global::ToolCrestsData ToolEquips;
        public int SilkSkillCost;
        public bool disablePause;
        public bool isInventoryOpen;
        public static global::PlayerData instance;
        public global::FloatingCrestSlotsData ExtraToolEquips;
        public int geo;
        public bool HasStoredMemoryState;
        public bool disableInventory;
        public int maxHealthBase;
        public string PreviousCrestID;
        public object silkSpoolParts;
        public object silkRegenMax;
        public object silkParts;
        public string nextScene;
        public int TempShellShardStore;
        public global::ToolItemsData Tools;
        public global::ToolItemLiquidsData ToolLiquids;
        public void AddHealth() { }
        public void IntAdd() { }
        public bool IsCurrentCrestTemp;
        public global::ToolItemLiquidsData ToolLiquidsOverride;
        public byte[] HeroCorpseMarkerGuid;
        public string HeroCorpseScene;
        public object HeroDeathScenePos;
        public object HeroDeathSceneSize;
        public object HeroCorpseType;
        public object HeroCorpseMoneyPool;
        public bool understoreLiftBroke;
        public void AddGeo() { }
        public void TakeGeo() { }
        public void AddShards() { }
        public void TakeShards() { }
        public global::HazardRespawnMarker.FacingDirection hazardRespawnFacing;
        public int CurrentSilkRegenMax;
        public bool HasWhiteFlower;
        public bool hasNeedolinMemoryPowerup;
        public bool blackThreadWorld;
}
public class HeroController : global::UnityEngine.MonoBehaviour { 
        public event global::HeroController.HeroInPosition heroInPosition;
        public bool IsBlocked(object p0) { return default; }
        public void StartAnimationControl(int p0) { }
        public void RegainControl() { }
        public void AddToMaggotCharmTimer(float p0) { }
        public void SetSilkRegenBlocked(bool p0) { }
        public void SetIsMaggoted(bool p0) { }
        public void TakeSilk(int p0) { }
        public bool IsInputBlocked() { return default; }
        public void AddHealth(int p0) { }
        public void AddInputBlocker(object p0) { }
        public void RemoveInputBlocker(object p0) { }
        public void StopAnimationControl() { }
        public void RegainControl(bool p0) { }
        public void AddFrost(float p0) { }
        public void SetWalkZone(bool p0) { }
        public void RecoilDown() { }
        public float GetMaxFallVelocity() { return default; }
        public void RemoveLockStates(global::GlobalEnums.HeroLockStates p0) { }
        public void CancelAttack() { }
        public void CancelDamageRecoil() { }
        public void ResetAllCrestState() { }
        public bool CanInteract() { return default; }
        public void MaxHealthKeepBlue() { }
        public void FaceRight() { }
        public void FaceLeft() { }
        public void AffectedByGravity(bool p0) { }
        public void SetHazardRespawn(global::UnityEngine.Vector3 p0, bool p1) { }
        public void RefillSilkToMaxSilent() { }
        public void AddSilk(int p0, bool p1) { }
        public void RefillAll() { }
        public void CharmUpdate() { }
        public void ResetVelocity() { }
        public void RelinquishControl() { }
        public void StopAnimationControlVersioned() { }
        public void SceneInit() { }
        public void ResetState() { }
        public void ResetSceneExitedStates() { }
        public void StartAnimationControl() { }
        public void ResetAirMoves() { }
        public void ResetHardLandingTimer() { }
        public void SetDamageMode(object p0) { }
        public bool IsShamanCrestEquipped() { return default; }
        public void SetHeroParent(global::UnityEngine.Transform p0) { }
        public void TakeDamage(global::UnityEngine.GameObject p0, global::GlobalEnums.CollisionSide p1, int p2, global::GlobalEnums.HazardType p3, object p4, bool p5) { }
        public bool IsLavaBellActive() { return default; }
        public void UseLavaBell() { }
        public bool CanTakeDamage() { return default; }
        public void IgnoreInput() { }
        public void ExitUpdraft() { }
        public void EnterUpdraft(float p0) { }
        public void CriticalDamage() { }
        public bool CanOpenInventory() { return default; }
        public bool CanNailArt() { return default; }
        public global::System.Collections.IEnumerator EnterScene(global::TransitionPoint p0, float p1, bool p2, global::System.Action p3, bool p4) { return default; }
        public void SuppressRefillSound(int p0) { }
        public void ClearEffectsInstant() { }
        public void UpdateBlueHealth() { }
        public void SetConveyorSpeed(object p0) { }
        public void AddLockStates(global::GlobalEnums.HeroLockStates p0) { }
        public void CancelDownspikeInvulnerability() { }
        public void RefreshSilk() { }
        public static global::HeroController UnsafeInstance;
        public bool controlReqlinquished;
        public static int ControlVersion;
        public int AnimationControlVersion;
        public global::HeroControllerStates cState;
        public global::UnityEngine.Rigidbody2D Body;
        public global::GlobalEnums.ActorStates hero_state;
        public bool acceptingInput;
        public bool IsStunned;
        public global::GlobalEnums.DamageMode damageMode;
        public bool HasAnimationControl;
        public bool ForceWalkingSound;
        public global::GlobalEnums.HeroLockStates HeroLockState;
        public global::PlayerData playerData;
        public bool isHeroInPosition;
        public int PoisonHealthCount;
        public void GetCanAirDashCancel() { }
        public void CanDash() { }
        public void CanDoubleJump() { }
        public void HasHarpoonDash() { }
        public void CanSuperJump() { }
        public void TryQueueWallJumpInterrupt() { }
        public void IsFacingNearSlideableWall() { }
        public void CanFloat() { }
        public void CanWallJump() { }
        public void CanWallScramble() { }
        public void TakeQuickDamage() { }
        public bool IsGravityApplied;
        public global::UnityEngine.SpriteRenderer vignette;
        public static global::HeroController instance;
        public global::PlayMakerFSM spellControl;
        public global::HeroLight heroLight;
        public void CocoonBroken() { }
        public void SetupDeliveryItems() { }
        public void TickDeliveryItems() { }
        public void GetDeliveryTimers() { }
        public void SpawnDeliveryItemEffect() { }
        public void RemoveDeliveryItemEffect() { }
        public void currentTimedDeliveries() { }
        public static global::HeroController SilentInstance;
        public delegate void HeroInPosition(bool forceDirect);
        public struct DeliveryTimer { 
        public global::DeliveryQuestItem.ActiveItem Item;
        public float TimeLeft;
}
}
public class WitchBindEffects : global::UnityEngine.Component { }
public class SpriteFlash : global::UnityEngine.MonoBehaviour { 
        public void FlashCoal() { }
        public global::SpriteFlash.FlashHandle Flash(global::UnityEngine.Color p0, float p1, float p2, float p3, float p4, float p5, bool p6, int p7, int p8, bool p9) { return default; }
        public void CancelRepeatingFlash(object p0) { }
        public void CancelSingleFlash() { }
        public class FlashHandle { }
}
public class WalkArea : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D() { }
        public void OnTriggerStay2D() { }
        public void OnTriggerExit2D() { }
}
public class HazardRespawnTrigger : global::UnityEngine.MonoBehaviour { 
        public static bool IsSuppressed;
        public bool respawnMarker;
        public bool fireOnce;
        public void OnTriggerEnter2D() { }
}
public class WaterfallRegion : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D() { }
        public void OnTriggerExit2D() { }
        public void FixedUpdate() { }
}
public class InventoryFloatingToolSlots : global::UnityEngine.MonoBehaviour { }
public static class FlingUtils { 
        public static void SpawnAndFling(object p0, object p1, global::UnityEngine.Vector3 p2, object p3, float p4) { }
        public class Config { }
}
public class ToolCrest : global::UnityEngine.MonoBehaviour { 
        public global::ToolCrest.SlotInfo[] Slots;
        public global::UnityEngine.Sprite CrestSprite;
        public bool IsUnlocked;
        public global::UnityEngine.Sprite CrestSilhouette;
        public object Description;
        public bool IsVisible;
        public void Unlock() { }
        public object DisplayName;
        public class SlotInfo { 
        public global::ToolItemType Type;
        public global::AttackToolBinding AttackBinding;
        public bool IsLocked;
}
        public bool IsEquipped;
}
public class tk2dSpriteAnimation : global::UnityEngine.MonoBehaviour {
        public global::tk2dSpriteAnimationClip[] clips;
}
public class tk2dSpriteAnimator : global::UnityEngine.MonoBehaviour { 
        public event global::System.Action<global::tk2dSpriteAnimator, global::tk2dSpriteAnimationClip> AnimationCompleted;
        public event global::System.Action<global::tk2dSpriteAnimator, global::tk2dSpriteAnimationClip, int> AnimationEventTriggered;
        public global::tk2dSpriteAnimationClip GetClipByName(string p0) { return default; }
        public void Play(object p0) { }
        public global::tk2dSpriteAnimationClip CurrentClip;
        public global::tk2dSpriteAnimation Library;
        public int CurrentFrame;
}
public class tk2dSpriteAnimationClip : global::UnityEngine.MonoBehaviour { 
        public enum WrapMode { Loop, LoopSection, Once }
        public float fps;
        public global::tk2dSpriteAnimationFrame[] frames;
        public global::tk2dSpriteAnimationClip.WrapMode wrapMode;
        public int loopStart;
}
public class HeroAnimationController : global::UnityEngine.MonoBehaviour { 
        public void PlayClip(string p0) { }
        public global::tk2dSpriteAnimationClip GetClip(string p0) { return default; }
        public bool controlEnabled;
}
public class tk2dSprite : tk2dBaseSprite { 
        public void SetSprite(object p0, object p1) { }
        public object FlipX;
        public object color;
        public bool HasKeywordsDefined;
        public object spriteId;
}
public class HeroActions : global::InControl.PlayerActionSet { 
        public string Save() { return default; }
        public void Load(string p0) { }
        public void Destroy() { }
        public global::InControl.PlayerAction Jump;
        public global::InControl.PlayerAction Attack;
        public global::InControl.BindingListenOptions ListenOptions;
        public bool Enabled;
        public global::InControl.PlayerAction Left;
        public global::InControl.PlayerAction Right;
        public global::InControl.PlayerAction Up;
        public global::InControl.PlayerAction Down;
        public global::InControl.PlayerAction Dash;
        public global::InControl.PlayerAction Cast;
        public global::InControl.PlayerAction QuickCast;
        public global::InControl.PlayerAction SuperDash;
        public global::InControl.PlayerAction DreamNail;
        public global::InControl.PlayerAction PaneRight;
        public global::InControl.PlayerAction OpenInventory;
        public global::InControl.PlayerAction OpenInventoryTools;
        public global::InControl.PlayerAction OpenInventoryMap;
        public global::InControl.PlayerAction OpenInventoryJournal;
        public global::InControl.PlayerAction OpenInventoryQuests;
        public global::InControl.PlayerAction PaneLeft;
        public global::InControl.InputDevice ActiveDevice;
        public global::System.Collections.ObjectModel.ReadOnlyCollection<global::InControl.PlayerAction> Actions;
        public global::InControl.PlayerAction RsLeft;
        public global::InControl.PlayerAction RsRight;
        public global::InControl.PlayerAction RsUp;
        public global::InControl.PlayerAction RsDown;
        public global::System.Collections.Generic.List<global::InControl.InputDevice> ExcludeDevices;
        public global::InControl.PlayerAction MenuSubmit;
        public global::InControl.PlayerAction MenuCancel;
        public global::InControl.PlayerAction MenuSuper;
        public global::InControl.PlayerAction MenuExtra;
        public global::InControl.PlayerAction SwipeInventoryTools;
        public global::InControl.PlayerAction Taunt;
        public global::InControl.PlayerTwoAxisAction MoveVector;
        public global::InControl.InputDeviceClass LastDeviceClass;
}
public class HeroAudioController : global::UnityEngine.MonoBehaviour { }
public class ToolItemSkill : ToolItem { 
        public bool IsUnlocked;
}
public class ToolCrestsData : global::SerializableNamedList<global::ToolCrestsData.Data, global::ToolCrestsData.NamedData> { 
        public class SlotData { 
        public string EquippedTool;
        public bool IsUnlocked;
}
        public class Data { 
        public bool IsUnlocked;
        public global::System.Collections.Generic.List<global::ToolCrestsData.SlotData> Slots;
        public bool DisplayNewIndicator;
}
        public class NamedData { }
}
public class SceneLoad : global::UnityEngine.MonoBehaviour { 
        public string TargetSceneName;
        public global::GameManager.SceneLoadInfo SceneLoadInfo;
        public bool WaitForFade;
}
public class ToolItem : global::UnityEngine.MonoBehaviour { 
        public struct UsageOptions {
        public int SilkRequired;
}
        public global::UnityEngine.Sprite HudSpriteModified;
        public global::UnityEngine.Sprite InventorySpriteModified;
        public global::ToolItemType Type;
        public bool IsEmpty;
        public bool UsableWhenEmpty;
        public bool IsUnlockedNotHidden;
        public bool DisplayAmountText;
        public global::ToolItem.UsageOptions Usage;
        public object Description;
        public void Unlock() { }
        public void SetUnlockedTestsComplete() { }
        public object DisplayName;
        [System.Flags] public enum PopupFlags { }
        public bool IsEquipped;
}
public class AbyssWater : global::UnityEngine.MonoBehaviour { 
        public void OnHeroEnteredWater() { }
        public void OnHeroExitedWater() { }
        public void EffectFollowHero() { }
}
public class SurfaceWaterRegion : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D() { }
        public void OnTriggerExit2D() { }
        public void OnDisable() { }
        public void TryReentry() { }
        public void InsideCount() { }
}
public class SetParticleScale : global::UnityEngine.MonoBehaviour { 
        public void OnEnable() { }
        public void OnUpdate() { }
}
public class SetParticleScaleCallbackHooks : global::UnityEngine.MonoBehaviour { 
        public event global::System.Action OnUpdate;
}
public class UISelectionListItem : global::UnityEngine.MonoBehaviour { 
        public void Submit() { }
        public void Cancel() { }
}
public class WeaverLift : global::UnityEngine.MonoBehaviour { 
        public void CancelTransport() { }
        public void BeginTransport() { }
        public void Teleport() { }
        public void TeleportRoutine() { }
        public void ChargeUp() { }
}
public enum ToolItemType { 
        Red,
        Skill,
        Blue,
        Yellow,
}
public class DamageHero : global::UnityEngine.MonoBehaviour { 
        public void SetCooldown(float p0) { }
        public bool CanCauseDamage;
        public global::GlobalEnums.HazardType hazardType;
        public bool InvertCollisionSide;
        public bool OverrideCollisionSide;
        public global::GlobalEnums.CollisionSide CollisionSide;
        public object damagePropertyFlags;
}
public class InteractableBase : global::UnityEngine.MonoBehaviour { 
        public void CanInteract() { }
        public void QueueInteraction() { }
        public virtual void Interact() { }
        public object InteractLabelDisplay;
        public bool IsQueued;
        public bool IsDisabled;
        public global::UnityEngine.Transform PromptMarker;
        public void Deactivate() { }
        public void AddInside() { }
        public void LocalAddInside() { }
        public void RemoveInside() { }
        public void LocalRemoveInside() { }
        public virtual void OnDisable() { }
        public void EnableInteraction() { }
        public bool EnterDetector;
        public bool IsBlocked;
        public global::GlobalEnums.InteractPriority Priority;
}
public class HeroBox : global::UnityEngine.MonoBehaviour { 
        public void CheckForDamage(global::UnityEngine.GameObject p0) { }
        public static bool Inactive;
        public void TakeDamageFromDamager() { }
        public void ApplyBufferedHit() { }
}
public class InteractManager : global::UnityEngine.MonoBehaviour { 
        public static void RemoveInteractible(global::InteractableBase p0) { }
        public static void SetEnabledDelay(float p0) { }
        public static global::InteractableBase BlockingInteractable;
        public static bool CanInteract;
        public static bool IsDisabled;
        public void OnHeroInterrupted() { }
}
public class PromptMarker : global::UnityEngine.MonoBehaviour { 
        public void Show() { }
        public void Hide() { }
        public bool IsVisible;
        public void SetLabel(object p0) { }
        public void SetOwner(global::UnityEngine.GameObject p0) { }
        public void SetFollowing(global::UnityEngine.Transform p0, global::UnityEngine.Vector3 p1) { }
}
public class TagDamageTaker : global::UnityEngine.MonoBehaviour { 
        public void AddDamageTagToStack(global::DamageTag p0, int p1) { }
        public global::System.Collections.Generic.Dictionary<global::DamageTag, global::DamageTagInfo> TaggedDamage;
}
public class DamageTag : global::UnityEngine.MonoBehaviour { 
        public void OnHit(global::ITagDamageTakerOwner p0) { }
        public class DamageTagInstance { }
}
public interface ITagDamageTakerOwner { 
        bool ApplyTagDamage(object p0);
}
public class DamageTagInfo : global::UnityEngine.MonoBehaviour { 
        public void StopLoopEffect() { }
}
public class Platform : global::UnityEngine.MonoBehaviour { 
        public static global::Platform Current;
        public void GetMenuAction() { }
        public enum MenuActions { 
        Submit,
        Cancel,
        Extra,
        Super,
        None,
}
        public enum ResolutionModes { }
        public void RestoreFrameRate() { }
        public global::Platform.ResolutionModes ResolutionMode;
        public void RefreshGraphicsTier() { }
}
public class InventoryPaneInput : global::UnityEngine.Component { 
        public static global::InventoryPaneList.PaneTypes GetInventoryInputPressed(global::HeroActions p0) { return default; }
}
public struct HitInstance { 
        public bool IsManualTrigger;
        public global::UnityEngine.GameObject Source;
        public bool IsHeroDamage;
        public global::AttackTypes AttackType;
        public global::EnemyHitEffectsProfile.EffectsTypes HitEffectsType;
        public int DamageDealt;
        public float Multiplier;
        public bool NonLethal;
        public string IsFirstHit;
}
public class GameManager : global::UnityEngine.MonoBehaviour { 
        public event global::System.Action UnloadingLevel;
        public event global::System.Action<global::GlobalEnums.GameState> GameStateChange;
        public event global::GameManager.EnterSceneEvent OnFinishedEnteringScene;
        public float GetImplicitCinematicVolume() { return default; }
        public void BeginSceneTransition(object p0) { }
        public bool IsGameplayScene() { return default; }
        public void SetState(global::GlobalEnums.GameState p0) { }
        public void FadeSceneIn() { }
        public static string GetFormattedMapZoneStringV2(object p0) { return default; }
        public global::UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<global::UnityEngine.GameObject> LoadHeroPrefab() { return default; }
        public void SetTimeScale(float p0) { }
        public string GetEntryGateName() { return default; }
        public void SetIsInventoryOpen(bool p0) { }
        public void DeregisterSkippable(object p0) { }
        public bool isPaused;
        public static global::GameManager UnsafeInstance;
        public global::InputHandler inputHandler;
        public global::GlobalEnums.GameState GameState;
        public bool IsInSceneTransition;
        public bool HasFinishedEnteringScene;
        public global::PlayMakerFSM screenFader_fsm;
        public string sceneName;
        public global::SceneLoad LastSceneLoad;
        public global::CustomSceneManager sm;
        public static bool IsWaitingForSceneReady;
        public global::PlayerData playerData;
        public bool RespawningHero;
        public static bool SuppressRegainControl;
        public float sceneWidth;
        public float sceneHeight;
        public int profileID;
        public int QueuedBlueHealth;
        public void PreparePlayerDataForSave() { }
        public void FinishedEnteringScene() { }
        public void HazardRespawn() { }
        public void PauseGameToggle() { }
        public void IncreaseGameTimer() { }
        public void FreezeMoment() { }
        public bool IsLoadingSceneTransition;
        public global::PlayMakerFSM inventoryFSM;
        public interface ISkippable { }
        public class SceneLoadInfo { 
        public string SceneName;
        public string EntryGateName;
        public bool PreventCameraFadeOut;
}
        public delegate void EnterSceneEvent();
}
public class HealthManager : global::UnityEngine.MonoBehaviour { 
        public void AddDamageTagToStack(global::DamageTag p0, int p1) { }
        public void ApplyExtraDamage(object p0) { }
        public int hp;
        public void TakeDamage() { }
        public void ApplyTagDamage() { }
        public void Hit() { }
}
public class DamageEnemies : global::UnityEngine.MonoBehaviour { 
        public float GetDirection() { return default; }
        public bool CircleDirection;
        public void PoisonDamageTicks() { }
        public struct HitResponse { public global::UnityEngine.GameObject Target; }
}
public class TagDamager : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D() { }
}
public class CinematicPlayer : global::UnityEngine.MonoBehaviour { 
        public global::CinematicPlayer.VideoType videoType;
        public float Duration;
        public void StartVideo() { }
        public enum VideoType { 
        PureVideo,
        Credits,
        MrMushroom,
}
}
public class TransitionPoint : InteractableBase { 
        public global::GlobalEnums.GatePosition GetGatePosition() { return default; }
        public override void Interact() { }
        public bool customFade;
        public bool isADoor;
        public bool nonHazardGate;
        public global::HazardRespawnMarker respawnMarker;
        public void EnterDoorSequence() { }
        public override void OnDisable() { }
        public void DoSceneTransition() { }
        public static global::System.Collections.Generic.List<global::TransitionPoint> TransitionPoints;
        public string targetScene;
        public string entryPoint;
        public global::UnityEngine.Vector2 entryOffset;
        public void TryDoTransition() { }
        public static bool IsTransitionBlocked;
        public bool isInactive;
}
public class ToolItemStatesLiquidReportBottleBroken : global::HutongGames.PlayMaker.FsmStateAction { }
public class ToolItemStatesLiquidRefillRefills : global::HutongGames.PlayMaker.FsmStateAction { }
public class FloatingCrestSlotsData : global::SerializableNamedList<global::ToolCrestsData.SlotData, global::FloatingCrestSlotsData.NamedData> { 
        public class NamedData { }
}
public class ToolItemStatesLiquid : global::UnityEngine.MonoBehaviour { }
public class ToolItemsData : global::SerializableNamedList<global::ToolItemsData.Data, global::ToolItemsData.NamedData> { 
        public class NamedData { }
        public struct Data {
        public int AmountLeft;
        public bool IsUnlocked;
        public bool IsHidden;
}
}
public class RestBench : global::UnityEngine.MonoBehaviour { }
public class ToolItemLiquidsData : global::SerializableNamedList<global::ToolItemLiquidsData.Data, global::ToolItemLiquidsData.NamedData> { 
        public class NamedData { }
        public struct Data { public int RefillsLeft; }
}
public class PressurePlateBase : global::UnityEngine.MonoBehaviour { 
        public void OnCollisionEnter2D() { }
        public void OnCollisionExit2D() { }
        public void OnTouchStart() { }
        public void OnTouchEnd() { }
}
public class SimpleButton : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEntered() { }
        public void OnTriggerExited() { }
        public bool IsDepressed;
        public global::System.Action<bool> DepressedChange;
}
public class BouncePod : global::UnityEngine.MonoBehaviour { 
        public void WillRespond() { }
        public void CancelBouncePull() { }
        public void LateUpdate() { }
        public void DoBounce() { }
}
public class VibrationMixer : global::UnityEngine.MonoBehaviour { }
public class CameraController : global::UnityEngine.MonoBehaviour { 
        public void SetMode(object p0) { }
        public void ResetStartTimer() { }
        public global::CameraController.CameraMode mode;
        public static bool IsPositioningCamera;
        public object CurrentLockArea;
        public void LateUpdate() { }
        public void PositionToHero() { }
        public void PositionToHeroInstant() { }
        public void PositionToHeroInstant(bool forceDirect) { }
        public void DoPositionToHeroInstant() { }
        public global::CameraTarget camTarget;
        public global::UnityEngine.Camera cam;
        public double xLockMin;
        public double xLockMax;
        public double yLockMin;
        public double yLockMax;
        public enum CameraMode { 
        FOLLOWING,
        INACTIVE,
        LOCKED,
}
}
public class TrackTriggerObjects : global::UnityEngine.MonoBehaviour { 
        public global::UnityEngine.GameObject[] InsideGameObjects;
        public void OnTriggerEnter2D() { }
        public void OnTriggerExit2D() { }
        public bool IsInside;
        public void insideGameObjects() { }
}
public class GamepadVibrationMixer : VibrationMixer { 
        public GamepadVibrationMixer(object p0) { }
        public void Update(float p0) { }
        public void StopAllEmissions() { }
        public void StopAllEmissionsWithTag(string p0) { }
        public enum PlatformAdjustments { NONE }
        public bool IsPaused;
        public global::GamepadVibrationMixer.GamepadVibrationEmission.Values CurrentValues;
        public class GamepadVibrationEmission { 
        public class Values { 
        public float Small;
        public float Large;
}
}
}
public class tk2dSpriteDefinition : global::UnityEngine.MonoBehaviour { 
        public global::UnityEngine.Material materialInst;
        public global::UnityEngine.Material material;
        public global::UnityEngine.Vector3[] positions;
        public global::UnityEngine.Vector2[] uvs;
        public int[] indices;
}
public class PlatformVibrationHelper : global::UnityEngine.MonoBehaviour { 
        public global::VibrationMixer GetMixer() { return default; }
        public void Destroy() { }
}
public class BindOrbHudFrame : global::UnityEngine.MonoBehaviour { }
public class CurrencyCounter : global::CurrencyCounterBase { 
        public static void RefreshStartCount(global::CurrencyType p0) { }
        public static void Add(int p0, object p1) { }
        public static void Take(int p0, object p1) { }
}
public class CurrencyCounterBase : global::UnityEngine.MonoBehaviour { 
        public class StateEvents { }
}
public class CurrencyCounterIcon : global::UnityEngine.MonoBehaviour { }
public class SilkSpool : global::UnityEngine.MonoBehaviour { 
        public void DrawSpool() { }
        public enum SilkUsingFlags { MaggotCharm }
        public static float BindCost;
        public void RefreshSilk() { }
        public void ChangeSilk() { }
        public void SetRegen() { }
        public void SetMossState() { }
        public void AddUsing() { }
        public void RemoveUsing() { }
        public enum SilkAddSource { First }
        public enum SilkTakeSource { First }
        public void AddUsing(global::SilkSpool.SilkUsingFlags p0, int p1) { }
        public void RemoveUsing(global::SilkSpool.SilkUsingFlags p0, int p1) { }
        public void RefreshSilk(global::SilkSpool.SilkAddSource p0, global::SilkSpool.SilkTakeSource p1) { }
}
public class HeroWaterController : global::UnityEngine.MonoBehaviour { 
        public void ExitWaterRegion() { }
        public void CanDash() { }
}
public class ConveyorZone : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D() { }
        public void OnTriggerExit2D() { }
        public void OnDisable() { }
        public void SetSpeed() { }
        public bool vertical;
        public object speed;
}
public class CameraTarget : global::UnityEngine.MonoBehaviour { 
        public void SetUpdraft() { }
        public void SetSliding() { }
        public void SetSprint() { }
        public void SetWallSprint() { }
        public void ShorterDetach() { }
        public enum TargetMode { FREE }
        public global::CameraTarget.TargetMode mode;
        public global::UnityEngine.Vector2 GetCameraOffset() { return default; }
}
public class CameraTargetMethods : global::HutongGames.PlayMaker.FsmStateAction { 
        public void SendMethod() { }
}
public class Remasker : MaskerBase { }
public class TransitionPointDoorAnim : global::UnityEngine.MonoBehaviour { 
        public void DoorEnterAnimRoutine() { }
}
public class ToolItemManager : global::UnityEngine.MonoBehaviour { 
        public static global::ToolCrest GetCrestByName(string p0) { return default; }
        public static global::ToolItem GetToolByName(string p0) { return default; }
        public static void AutoEquip(object p0) { }
        public static int GetToolStorageAmount(global::ToolItem p0) { return default; }
        public static void TryReplenishTools(bool p0, object p1) { }
        public static void SetEquippedCrest(string p0) { }
        public static void SendEquippedChangedEvent(bool p0) { }
        public static void SetEquippedTools(object p0, global::System.Collections.Generic.List<string> p1) { }
        public static global::ToolCrest[] GetAllCrests() { return default; }
        public static global::System.Collections.Generic.List<global::ToolItem> GetUnlockedTools() { return new global::System.Collections.Generic.List<global::ToolItem>(); }
        public static void AutoEquip(global::ToolCrest p0, bool p1, bool p2) { }
        public static void IncrementVersion() { }
        public static void RefreshEquippedState() { }
        public void ReportBoundAttackToolUsed() { }
        public static global::ToolsActiveStates ActiveState;
        public static bool IsCursed;
        public enum ReplenishMethod { 
        Bench,
}
}
public class BattleScene : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D() { }
        public void DoStartBattle() { }
        public void LockInBattle() { }
}
public class Walker : global::UnityEngine.Component { 
        public void UpdateWaitingForConditions() { }
        public void UpdateWalking() { }
}
public class BattleWave : global::UnityEngine.MonoBehaviour { }
public class InventoryPaneList : global::UnityEngine.MonoBehaviour { 
        public enum PaneTypes { None, Tools }
        public object GetPane(object p0) { return default; }
        public void OnClosingInventory() { }
        public void BeginPane() { }
}
public class WalkerV2 : global::UnityEngine.Component { 
        public void StartWalking() { }
}
public class InventoryPane : global::UnityEngine.MonoBehaviour { 
        public void PaneEnd() { }
        public object RootPane;
        public bool IsPaneActive;
}
public class HarpoonRingSlider : global::UnityEngine.MonoBehaviour { 
        public void HeroOnRing() { }
        public void HeroOffRing() { }
        public void Stopped() { }
        public void StartMoveUp() { }
        public void StartMoveDown() { }
}
public class GameCameras : global::UnityEngine.MonoBehaviour { 
        public void SetMainCameraActive(bool p0) { }
        public void OnCinematicBegin() { }
        public void OnCinematicEnd() { }
        public static global::GameCameras SilentInstance;
        public global::SilkSpool silkSpool;
        public bool IsInCinematic;
        public global::CameraController cameraController;
        public global::UnityEngine.Camera hudCamera;
        public global::UnityEngine.Camera mainCamera;
        public global::UnityEngine.GameObject hudCanvasSlideOut;
        public global::PlayMakerFSM cameraFadeFSM;
        public void HUDIn() { }
        public object worldRumbleManager;
        public global::tk2dCamera tk2dCam;
}
public class BounceBalloon : global::UnityEngine.MonoBehaviour { 
        public void CancelBounce() { }
}
public class DialogueBox : global::UnityEngine.MonoBehaviour { 
        public void Update() { }
        public void CloseAndEnd() { }
        public void Close() { }
        public void StartConversation() { }
        public static void HideInstant() { }
}
public class NPCControlBase : InteractableBase { 
        public void EndDialogue() { }
        public void MovePlayer() { }
        public void StartDialogue() { }
}
public class CameraFade : global::UnityEngine.MonoBehaviour { 
        public void DrawGUI() { }
}
public class PlayMakerNPC : NPCControlBase { 
        public void CloseDialogueBox(bool p0, bool p1, global::System.Action p2) { }
        public void ForceEndDialogue() { }
        public bool IsRunningDialogue;
        public global::PlayMakerFSM CustomEventTarget;
        public void GetNewTemp() { }
}
public class RunDialogueBase : global::UnityEngine.MonoBehaviour { 
        public void DoAction() { }
        public void DoActionNoComponent() { }
        public global::HutongGames.PlayMaker.Fsm Fsm;
}
public class TimeManager : global::UnityEngine.MonoBehaviour { 
        public static global::TimeManager.TimeControlInstance CreateTimeControl(float p0, global::TimeManager.TimeControlInstance.Type p1) { return default; }
        public class TimeControlInstance { 
        public object Release() { return default; }
        public enum Type { Full, NoPause }
}
}
public class FastTravelMap : global::FastTravelMapBase<global::GlobalEnums.FastTravelLocations> { }
public class InspectDoor : InteractableBase { 
        public override void Interact() { }
}
public class ParticleDamageHero : global::UnityEngine.MonoBehaviour { 
        public void Start() { }
        public void OnParticleTrigger() { }
}
public class UniqueList<T> { 
        public void Add(T item) { if (!List.Contains(item)) List.Add(item); }
        public void Remove(T item) { List.Remove(item); }
        public global::System.Collections.Generic.List<T> List = new global::System.Collections.Generic.List<T>();
}
public interface ICancellable { 
        void DoCancellation();
}
public class InventoryPaneStandalone : InventoryPaneBase { 
        public override void PaneEnd() { }
}
public class MaggotRegion : global::UnityEngine.MonoBehaviour { }
public class FastTravelMapBase<T> : global::UnityEngine.MonoBehaviour { 
        public event global::System.Action<T> LocationConfirmed;
        public event global::System.Action PaneClosed;
}
public class UnMaggotRegion : global::UnityEngine.MonoBehaviour { }
public class QuestBoardInteractable : global::InteractableBase { }
public class QuestItemBoard : global::InventoryItemManager { 
        public event global::System.Action<global::System.Collections.Generic.List<global::BasicQuestBase>> BoardClosed;
}
public class BasicQuestBase : global::UnityEngine.MonoBehaviour { }
public class HeroPlatformStick : global::UnityEngine.MonoBehaviour { 
        public object SetParent;
        public void OnEnable() { }
        public void Refresh() { }
        public void OnDisable() { }
        public void OnCollisionEnter2D() { }
        public void OnCollisionExit2D() { }
}
public class YesNoBox : global::UnityEngine.Component { }
public class HeroItemsState { 
        public void Apply(global::HeroController p0) { }
        public bool IsRecorded;
        public int Health;
        public int Silk;
        public object Rosaries;
        public int ShellShards;
        public bool DoFullHeal;
}
public class ManualLift : global::UnityEngine.MonoBehaviour { 
        public void Awake() { }
        public void SetStartPos() { }
}
public class HeroPlatformCollisionSplit : global::UnityEngine.MonoBehaviour { 
        public void Start() { }
}
public class FastTravelCutscene : global::UnityEngine.MonoBehaviour { 
        public void Start() { }
}
public class UIMsgProxy : global::UnityEngine.MonoBehaviour { }
public class ItemReceptacle : NPCControlBase { }
public class HeroTalkAnimation : global::UnityEngine.MonoBehaviour { 
        public static void ExitConversation(global::System.Action p0) { }
}
public class CollectableItemHeroReaction : global::UnityEngine.MonoBehaviour { }
public class ControlReminder : global::UnityEngine.MonoBehaviour { 
        public class ConfigBase { }
}
public class DarknessRegion : global::UnityEngine.MonoBehaviour { }
public class HeroChargeEffects : global::UnityEngine.MonoBehaviour { }
public class RandomAudioClipTable : global::UnityEngine.MonoBehaviour { }
public class HeroLight : global::UnityEngine.MonoBehaviour {
        public void Reattach() { }
}
public class CharacterLightDust : global::UnityEngine.MonoBehaviour { }
public enum ToolsActiveStates { 
        Active,
}
public class HarpoonRingSlideLock : global::UnityEngine.MonoBehaviour { 
        public void HeroOnRing() { }
        public void HeroOffRing() { }
        public void DropSequence() { }
}
public class LiftControl : global::UnityEngine.MonoBehaviour { 
        public void MoveRoutine() { }
}
public class StatusVignette : global::UnityEngine.MonoBehaviour { 
        public static void AddStatus(object p0) { }
        public static void RemoveStatus(object p0) { }
        public enum StatusTypes { Maggots }
}
public class EventRegister : global::UnityEngine.MonoBehaviour { 
        public static void SendEvent(object p0, global::UnityEngine.GameObject p1) { }
        public static void SendEvent(object p0) { }
        public string SubscribedEvent;
        public void ReceiveEvent() { }
}
public class MaskerBlackout : global::UnityEngine.MonoBehaviour { }
public class CollectableItemPickup : global::UnityEngine.MonoBehaviour { 
        public void DoPickupInstant() { }
        public void Update() { }
        public global::CollectableItem Item;
}
public class AlertRange : global::UnityEngine.Component { 
        public void FixedUpdate() { }
        public void IsHeroInRange() { }
}
public class MapMarkerMenu : global::UnityEngine.Component { 
        public void Close() { }
}
public class QuestManager : global::UnityEngine.MonoBehaviour { }
public class EventBase : global::UnityEngine.MonoBehaviour { 
        public event global::System.Action ReceivedEvent;
}
public enum HeroActionButton { MENU_SUBMIT, MENU_CANCEL, MENU_EXTRA, MENU_SUPER }
public class TriggerEnterEvent : global::UnityEngine.MonoBehaviour { 
        public bool DelayUpdateGrounded;
        public void OnTriggerEnter2D() { }
        public void OnTriggerExit2D() { }
        public void CallOnTriggerStay2D() { }
        public void ShouldDelay() { }
        public void ProcessList() { }
        public void Activate() { }
}
public class TubeTravelMap : global::FastTravelMapBase<global::GlobalEnums.TubeTravelLocations> { }
public class StagTravel : FastTravelCutscene { }
public class tk2dCamera : global::UnityEngine.MonoBehaviour { 
        public void UpdateCameraMatrix() { }
        public float ZoomFactor;
}
public class DamageEffectTicker : global::UnityEngine.MonoBehaviour { 
        public void Update() { }
}
public class SpellFluke : global::UnityEngine.MonoBehaviour { 
        public void DoDamage() { }
}
public class tk2dSpriteCollectionData : global::UnityEngine.MonoBehaviour {
        public global::tk2dSpriteCollectionData inst;
        public global::tk2dSpriteDefinition[] spriteDefinitions;
}
public class tk2dBaseSprite : global::UnityEngine.MonoBehaviour { 
        public global::tk2dSpriteDefinition GetCurrentSpriteDef() { return default; }
        public void UpdateMaterial() { }
        public global::tk2dSpriteCollectionData Collection;
}
public class UIManager : global::UnityEngine.MonoBehaviour { 
        public void UIGoToControllerMenu() { }
        public void UIGoToKeyboardMenu() { }
        public void HideCutscenePrompt(bool p0, global::System.Action p1) { }
        public void SetState(global::GlobalEnums.UIState p0) { }
        public global::GlobalEnums.UIState uiState;
        public global::GlobalEnums.MainMenuState menuState;
        public bool IsFadingMenu;
        public static global::UIManager instance;
        public global::MenuAudioController uiAudioPlayer;
        public global::InControl.HollowKnightInputModule inputModule;
}
public class MaskerBase : global::UnityEngine.MonoBehaviour { }
public class HeroControllerStates : global::UnityEngine.MonoBehaviour { 
        public bool dead;
        public bool recoiling;
        public bool hazardDeath;
        public bool hazardRespawning;
        public bool transitioning;
        public bool isInCutsceneMovement;
        public bool isBinding;
        public bool superDashing;
        public bool superDashOnWall;
        public bool isBackSprinting;
        public bool invulnerable;
        public bool recoilFrozen;
        public string Invulnerable;
        public object downspikeInvulnerabilitySteps;
        public object evading;
        public bool parrying;
        public bool parryAttack;
        public bool onGround;
        public string fakeHurt;
        public object inWalkZone;
        public bool swimming;
        public string jumping;
        public object downSpikeBouncing;
        public object downSpiking;
        public string floating;
        public bool inUpdraft;
        public bool dashing;
        public bool isSprinting;
        public bool isMaggoted;
        public bool isTriggerEventsPaused;
        public bool facingRight;
        public bool falling;
        public bool inConveyorZone;
        public bool onConveyorV;
}
public class HazardRespawnMarker : global::UnityEngine.MonoBehaviour { 
        public enum FacingDirection { 
        Left,
        Right,
        None,
}
}
public class SlideSurface : global::UnityEngine.MonoBehaviour { }
public class GenericMessageCanvas : global::UnityEngine.MonoBehaviour { 
        public static bool IsActive;
        public void OkButtonClicked() { }
        public void Hide() { }
}
public class HeroLockState : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmState State;
        public global::HutongGames.PlayMaker.Fsm Fsm;
}
public class CollectableItem : global::UnityEngine.MonoBehaviour { 
        public int CollectedAmount;
        public bool CanGetMore() { return default; }
}
public class SimpleShopMenu : global::UnityEngine.MonoBehaviour { 
        public void SetStock() { }
}
public class ShopMenuStock : global::UnityEngine.MonoBehaviour { 
        public global::System.Action HideCurrencyCounters;
}
public class ShopSubItemSelection : global::UnityEngine.MonoBehaviour { }
public class ShopItemStats : global::UnityEngine.MonoBehaviour { }
public class InventoryPaneBase : global::UnityEngine.Component { 
        public virtual void PaneEnd() { }
}
public class DeliveryQuestItem : global::CollectableItem { 
        public void OnCollected() { }
        public void OnTaken() { }
        public void TakeHit() { }
        public void GetActiveItems() { }
        public void GetChunkDuration() { }
        public void TakeHitForItem() { }
        public class ActiveItem { 
        public global::DeliveryQuestItem Item;
        public int CurrentCount;
        public int MaxCount;
}
}
public class CinematicSkipPopup : global::UnityEngine.MonoBehaviour { }
public class UnlockablePropBase : global::UnityEngine.MonoBehaviour { 
        public void Opened() { }
}
public class Breakable : global::UnityEngine.MonoBehaviour { }
public interface IHitResponder { 
        global::IHitResponder.HitResponse Hit(global::HitInstance p0);
        public struct HitResponse { public global::IHitResponder.Response Response; public static implicit operator HitResponse(global::IHitResponder.Response response) => new HitResponse { Response = response }; public static explicit operator global::IHitResponder.Response(HitResponse response) => response.Response; }
        public enum Response { 
        None,
}
}
public class RangeAttacker : global::UnityEngine.MonoBehaviour { }
public class RangeAttackGroup : global::UnityEngine.MonoBehaviour { }
public class HeroPerformanceRegion : global::UnityEngine.MonoBehaviour { 
        public static bool IsPerforming;
        public void Start() { }
        public void GetAffectedState() { }
        public void GetAffectedStateWithRadius() { }
        public void IsPlayingInRange() { }
        public enum AffectedState { 
        ActiveInner,
        ActiveOuter,
        None,
}
}
public class SceneTeleportMap : global::UnityEngine.MonoBehaviour { 
        public static global::System.Collections.Generic.Dictionary<string, global::SceneTeleportMap.SceneInfo> GetTeleportMap() { return default; }
        public class SceneInfo { 
        public global::System.Collections.Generic.List<string> TransitionGates;
        public global::GlobalEnums.MapZone MapZone;
}
}
public class SpawnStagMenu : global::UnityEngine.MonoBehaviour { 
        public void SendEvent() { }
        public void OnDestroy() { }
}
public class CustomSceneManager : global::UnityEngine.MonoBehaviour { 
        public bool IsAudioSnapshotsApplied;
        public int darknessLevel;
}
public class FrostRegion : TrackTriggerObjects { 
        public static global::System.Collections.Generic.IEnumerable<global::FrostRegion> FrostRegions;
        public void OnInsideStateChanged() { }
        public void OnDisable() { }
}
public class TinkEffect : global::UnityEngine.MonoBehaviour { 
        public void Hit() { }
        public void TryDoTinkReaction() { }
        public void TryDoTinkReactionNoDamager() { }
}
public class NailSlashRecoil : global::UnityEngine.MonoBehaviour { 
        public void HitResponse() { }
}
public class CollisionEnterEvent : global::UnityEngine.MonoBehaviour { 
        public void OnCollisionEnter2D() { }
        public void OnCollisionStay2D() { }
        public void OnCollisionExit2D() { }
}
public class SendEventToRegisterOnTriggerEnter : global::UnityEngine.MonoBehaviour { }
public class InventoryItemManager : global::UnityEngine.MonoBehaviour { }
public class MusicCue : global::UnityEngine.MonoBehaviour { 
        public string OriginalMusicEventName;
}
public class CogMultiHitter : global::UnityEngine.MonoBehaviour { }
public class EnemyHitEffectsProfile : global::UnityEngine.MonoBehaviour { 
        public enum EffectsTypes { }
}
public class LineOfSightDetector : global::UnityEngine.Component { }
public class UISelectionList : global::UnityEngine.Component { 
        public void SetActive(bool p0) { }
}
public class InvulnerablePulse : global::UnityEngine.MonoBehaviour { 
        public void StopInvulnerablePulse() { }
}
public class LoadingCanvas : global::UnityEngine.MonoBehaviour { 
        public void Update() { }
}
public class LoadingSpinner : global::UnityEngine.MonoBehaviour { }
public class HeroDownAttack : global::UnityEngine.Component { 
        public void ContinueBounceTrigger() { }
        public void OnTriggerEnter2D() { }
        public void OnAttackStarting() { }
        public void OnHitResponded() { }
        public void OnEndedDamage() { }
}
public class NailAttackBase : global::UnityEngine.MonoBehaviour { 
        public global::DamageEnemies EnemyDamager;
        public bool IsDamagerActive;
}
public class Downspike : global::UnityEngine.MonoBehaviour { 
        public void QueueBounce() { }
        public void TryDownBounce() { }
        public void OnAnimationEventTriggered() { }
}
public interface ISimpleShopItem { 
        int GetCost();
}
public enum AttackToolBinding { Neutral, Up, Down }
public class CurrencyManager : global::UnityEngine.MonoBehaviour { 
        public static void AddGeo(int p0) { }
        public void ChangeCurrency() { }
        public void ToZero() { }
        public void LateUpdate() { }
        public void ProcessTakeCurrency() { }
        public void ProcessAddCurrency() { }
        public static int GetCurrencyAmount(global::CurrencyType p0) { return default; }
}
public class BossSequenceController : global::UnityEngine.MonoBehaviour { 
        public static bool BoundShell;
}
public static class DirectionUtils { 
        public static object GetCardinalDirection(float p0) { return default; }
}
public class ToolTutorialMsg : global::UnityEngine.MonoBehaviour { 
        public static global::System.Action<global::ToolItem, global::System.Action> Spawn;
}
public class SkillGetMsg : global::UnityEngine.MonoBehaviour { }
public class PowerUpGetMsg : global::UnityEngine.MonoBehaviour { }
public class ToolCrestUIMsg : global::UnityEngine.MonoBehaviour { }
public class ExtraToolSlotUIMsg : global::UnityEngine.MonoBehaviour { }
public class UIMsgBase<T> : global::UnityEngine.MonoBehaviour { }
public class WorldRumbleManager : global::UnityEngine.MonoBehaviour { 
        public void AddPreventer(global::UIMsgProxy p0) { }
        public void RemovePreventer(global::UIMsgProxy p0) { }
}
public class FastTravelMapButton : global::FastTravelMapButtonBase<global::GlobalEnums.FastTravelLocations> { }
public class FastTravelMapButtonBase<T> : global::UnityEngine.MonoBehaviour { }
public class TubeTravelMapButton : global::FastTravelMapButtonBase<global::GlobalEnums.TubeTravelLocations> { }
public class ObjectPool : global::UnityEngine.MonoBehaviour { 
        public static void Recycle(global::UnityEngine.GameObject p0) { }
        public void Spawn() { }
        public void RecycleProcess() { }
}
/// <summary>The hero's invincibility sources: invincible while any is held.</summary>
public static class HeroInvincibilitySource {
        static readonly global::System.Collections.Generic.HashSet<object> sources = new global::System.Collections.Generic.HashSet<object>();
        public static bool IsActive => sources.Count > 0;
        public static void Add(object source) { sources.Add(source); }
        public static void Remove(object source) { sources.Remove(source); }
}
public class RequestFadeSceneIn : global::UnityEngine.MonoBehaviour { }
public class ShopOwnerBase : global::UnityEngine.MonoBehaviour { 
        public void ShopObject() { }
}
public class ToolPin : global::UnityEngine.MonoBehaviour { }
public class ToolRing : global::UnityEngine.MonoBehaviour { }
public class ToolBoomerang : global::UnityEngine.MonoBehaviour { }
public class ClockworkHatchlingDummy : global::UnityEngine.MonoBehaviour { }
public class ClockworkHatchling : global::UnityEngine.MonoBehaviour { }
public class SimpleProjectile : global::UnityEngine.MonoBehaviour { }
public class PoisonPouchEventCaller : global::UnityEngine.MonoBehaviour { }
public class PoisonTintBase : global::UnityEngine.MonoBehaviour { }
public class HeroNailImbuement : global::UnityEngine.Component { }
public class ScreenFlashLifeblood : global::UnityEngine.MonoBehaviour { }
public class DialogueYesNoBox : global::UnityEngine.MonoBehaviour { }
public class InteractEvents : InteractableBase { 
        public void EndInteraction() { }
}
public class FastTravelScenes : global::UnityEngine.MonoBehaviour { 
        public static string GetSceneName(global::GlobalEnums.FastTravelLocations p0) { return default; }
}
public class ManagerSingleton<T> : global::UnityEngine.MonoBehaviour { 
        public static T UnsafeInstance;
}
public class CameraLockArea : global::UnityEngine.MonoBehaviour { 
        public void OnInsideStateChanged() { }
}
public class Helper : global::UnityEngine.MonoBehaviour { 
        public static bool IsRayHittingNoTriggers(global::UnityEngine.Vector3 p0, global::UnityEngine.Vector2 p1, float p2, int p3, ref global::UnityEngine.RaycastHit2D p4) { return default; }
}
public static class ScreenFaderUtils { 
        public static object GetColour() { return default; }
        public static void Fade(object p0, global::UnityEngine.Color p1, float p2) { }
}
public static class FSMUtility { 
        public static void SendEventToGameObject(global::UnityEngine.GameObject p0, string p1, bool p2) { }
}
public class AudioManager : global::UnityEngine.MonoBehaviour { 
        public void ApplyMusicCue() { }
}
public class YesNoAction : global::HutongGames.PlayMaker.FsmStateAction { }
public class QuestYesNoBox : global::UnityEngine.Component { }
public static class HeroUtility { 
        public static void CancelCancellables() { }
}
public static class ObjectPoolExtensions { 
        public static void Recycle(global::UnityEngine.GameObject p0) { }
        public static T Spawn<T>(this T prefab) where T : global::UnityEngine.Component => global::UnityEngine.Object.Instantiate(prefab);
}
public class SilkChunk : global::UnityEngine.MonoBehaviour { }
public class PlayParticleEffects : global::UnityEngine.MonoBehaviour { }
public class RadialHudIcon : global::UnityEngine.MonoBehaviour { }
public class ToolHudIcon : global::UnityEngine.MonoBehaviour { }
public class HudCanvas : global::UnityEngine.MonoBehaviour { 
        public static bool IsVisible;
}
public class HudGlobalHide : global::UnityEngine.MonoBehaviour { 
        public static bool IsHidden;
}
public class SaveGameData { }
public class SceneData { }
public class InventoryItemToolManager : global::UnityEngine.MonoBehaviour { 
        public void CanChangeEquips() { }
}
public class CurrencyObjectBase : global::UnityEngine.MonoBehaviour { 
        public void HandleHeroEnter() { }
}
public class HitTaker : global::UnityEngine.MonoBehaviour { 
        public void Hit() { }
}
public class HealthFlyer : global::UnityEngine.MonoBehaviour { 
        public void Hit() { }
}
public class SilkcatcherPlant : global::UnityEngine.MonoBehaviour { 
        public void Hit() { }
}
public class ThreadSpinner : global::UnityEngine.MonoBehaviour { }
public class GrassCut : global::UnityEngine.MonoBehaviour { 
        public void ShouldCut() { }
}
public class BellBench : global::UnityEngine.MonoBehaviour { 
        public void Start() { }
}
public class VibrationManager : global::UnityEngine.MonoBehaviour { 
        public static global::VibrationManager.VibrationSettings VibrationSetting;
        public enum VibrationSettings { NoVibration, Off }
        public void GetMixer() { }
        public void StopAllVibration() { }
        public void StopAllVibrationsWithTag() { }
}
public class AnimatorStateVibration : global::UnityEngine.MonoBehaviour { 
        public void OnStateEnter() { }
        public void OnStateExit() { }
        public void OnStateUpdate() { }
}
public class CameraOffsetArea : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D() { }
        public void OnTriggerExit2D() { }
}
public class NailSlash : global::UnityEngine.MonoBehaviour { 
        public void QueueBounce() { }
        public void DownBounce() { }
        public void DoDownspikeBounce() { }
}
public class ConveyorSpeedZone : global::UnityEngine.MonoBehaviour { }
public class EnemyUpdraftRegion : global::UnityEngine.MonoBehaviour { }
public class GrassBehaviour : global::UnityEngine.MonoBehaviour { }
public class BreakableObject : global::UnityEngine.MonoBehaviour { }
public class BreakableInfectedVine : global::UnityEngine.MonoBehaviour { }
public class InfectedBurstLarge : global::UnityEngine.MonoBehaviour { }
public class InfectedBurstSmall : global::UnityEngine.MonoBehaviour { }
public class HeroBouncer : global::UnityEngine.MonoBehaviour { }
public class ObjectBounce : global::UnityEngine.MonoBehaviour { }
public class StalactiteControl : global::UnityEngine.MonoBehaviour { }
public class ThunkTarget : global::UnityEngine.MonoBehaviour { }
public class LiftPlatform : global::UnityEngine.MonoBehaviour { }
public class KillOnContact : global::UnityEngine.MonoBehaviour { }
public class BlueHealth : global::UnityEngine.MonoBehaviour { }
public class HealthSpecialHealIndicator : global::UnityEngine.MonoBehaviour { }
public class tk2dSpriteAnimationFrame : global::UnityEngine.MonoBehaviour { 
        public global::tk2dSpriteCollectionData spriteCollection;
        public int spriteId;
}
public class BounceShared : global::UnityEngine.MonoBehaviour { }
public class BattleSceneEnemy : global::UnityEngine.MonoBehaviour { }
public class NoWaterInteractionRegion : global::UnityEngine.MonoBehaviour { 
        public static bool HeroInside;
}
public class ConveyorMovementHero : global::UnityEngine.MonoBehaviour { 
        public void StopConveyorMove() { }
        public void StartConveyorMove(float p0, object p1) { }
}
public class EventRegisterEvents : global::UnityEngine.MonoBehaviour { 
        public static string AddQueuedBlueHealth;
        public static object HealthUpdate;
        public static int CinematicSkipped;
}
public class FunctionCall : global::UnityEngine.MonoBehaviour { 
        public string ParameterType;
        public object FloatParameter;
        public string FunctionName;
        public global::HutongGames.PlayMaker.FsmObject ObjectParameter;
}
public class MenuSelectable : global::UnityEngine.MonoBehaviour { }
public class MenuAudioController : global::UnityEngine.MonoBehaviour { 
        public void PlaySelect() { }
        public void PlaySubmit() { }
        public void PlayCancel() { }
        public void PlaySlider() { }
        public void PlayPause() { }
        public void PlayUnpause() { }
}
public class ComponentSingleton<T> : global::UnityEngine.MonoBehaviour { }
public class CollectableItemManager : global::UnityEngine.MonoBehaviour { }
public class OpeningSequence : global::UnityEngine.MonoBehaviour { 
        public void StartAsync() { }
        public void StartSync() { }
}
public class BounceShroom : global::UnityEngine.MonoBehaviour { }
public class TrapPressurePlate : global::UnityEngine.MonoBehaviour { }
public class HitSlidePlatform : global::UnityEngine.MonoBehaviour { }
public class PlayerDataTest : global::UnityEngine.MonoBehaviour { 
        public bool IsFulfilled;
}
public class CurrencyCounterTyped<T> : global::UnityEngine.MonoBehaviour { }
public class ArrayForEnumAttribute : global::UnityEngine.MonoBehaviour { 
        public static int GetArrayLength(global::System.Type p0) { return default; }
}
/// <summary>Named save entries: a data value under each name.</summary>
public class SerializableNamedList<TData, TNamed> {
        readonly global::System.Collections.Generic.Dictionary<string, TData> items = new global::System.Collections.Generic.Dictionary<string, TData>();
        public TData GetData(string name) => name != null && items.TryGetValue(name, out var data) ? data : default;
        public void SetData(string name, TData data) { items[name] = data; }
        public global::System.Collections.Generic.IEnumerable<global::System.Collections.Generic.KeyValuePair<string, TData>> Enumerate() => items;
}
public class SimpleShopItemDisplay : global::UnityEngine.MonoBehaviour { }
public class SimpleShopMenuOwner : global::UnityEngine.MonoBehaviour { }
public class BreakableHolder : global::UnityEngine.MonoBehaviour { }
public class ChainInteraction : global::UnityEngine.MonoBehaviour { }
public class HitResponse : global::UnityEngine.MonoBehaviour { }
public class HeroVibrationController : global::UnityEngine.MonoBehaviour { }
public class VibrationPlayer : global::UnityEngine.MonoBehaviour { }
public class Trigger2dEventV2 : global::UnityEngine.MonoBehaviour { }
public class FrostEffectFader : global::UnityEngine.MonoBehaviour { 
        public void OnEnable() { }
        public void OnDisable() { }
}
public class HeroSlabCapture : global::UnityEngine.MonoBehaviour { 
        public void ApplyCaptured() { }
}
public static class Collision2DUtils { 
        public static global::Collision2DUtils.Collision2DSafeContact GetSafeContact(global::UnityEngine.Collision2D p0) { return default; }
        public struct Collision2DSafeContact { public global::UnityEngine.Vector2 Point; public global::UnityEngine.Vector2 Normal; public bool IsLegitimate; }
}

public enum CurrencyType { Money, Shard }
public enum AttackTypes { }
/// <summary>The screen fader: its sprite's alpha is how far the screen has faded out.</summary>
public class ScreenFaderState : global::UnityEngine.MonoBehaviour {
        private static ScreenFaderState instance;
        private global::UnityEngine.SpriteRenderer spriteRenderer;
        public static float Alpha => instance != null && instance.spriteRenderer != null ? instance.spriteRenderer.color.a : 0f;
}
namespace GlobalSettings {
        public static class Gameplay {
                public static float MaggotCharmEnterWaterAddTime;
                public static global::ToolItem MaggotCharm;
                public static global::ToolCrest SpellCrest;
                public static int[] CurrencyCaps = { int.MaxValue, int.MaxValue };
                public static int GetCurrencyCap(global::CurrencyType type) => CurrencyCaps[(int)type];
        }
}

public class QuestYesNo : global::HutongGames.PlayMaker.FsmStateAction { }
public class QuestYesNoV2 : global::HutongGames.PlayMaker.FsmStateAction { }
public static class Extensions {
        public static void SetLocalPosition2D(this global::UnityEngine.Transform transform, global::UnityEngine.Vector2 position) { var p = transform.localPosition; transform.localPosition = new global::UnityEngine.Vector3(position.x, position.y, p.z); }
}
