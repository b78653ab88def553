// Stand-in for the game (Assembly-CSharp): only the members the plug-in calls; no rendering, physics or game logic.
#pragma warning disable
// The plug-in is built against this stand-in as against a publicized game assembly: members the
// game keeps non-public are internal here, visible to the plug-in by name and non-public to reflection.
[assembly: global::System.Runtime.CompilerServices.InternalsVisibleTo("Cyrorix.Silksong")]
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
        public int CurrentMaxHealth { get; set; }
        public int CurrentSilkMax { get; set; }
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
        public void AddHealth(int amount) { }
        public void IntAdd(string intName, int amount) { }
        public bool IsCurrentCrestTemp;
        public global::ToolItemLiquidsData ToolLiquidsOverride;
        public byte[] HeroCorpseMarkerGuid;
        public string HeroCorpseScene;
        public object HeroDeathScenePos;
        public object HeroDeathSceneSize;
        public object HeroCorpseType;
        public object HeroCorpseMoneyPool;
        public bool understoreLiftBroke;
        public void AddGeo(int amount) { geo += amount; }
        public void TakeGeo(int amount) { geo -= amount; }
        public void AddShards(int amount) { ShellShards += amount; }
        public void TakeShards(int amount) { ShellShards -= amount; }
        public global::HazardRespawnMarker.FacingDirection hazardRespawnFacing;
        public int CurrentSilkRegenMax { get; set; }
        public bool HasWhiteFlower;
        public bool hasNeedolinMemoryPowerup;
        public bool blackThreadWorld;
        private static global::PlayerData _instance;
        public virtual void SetHazardRespawn(global::HazardRespawnMarker p0) { }
        private object toolAmountsOverride;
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
        public void AddInputBlocker(object blocker) { }
        public void RemoveInputBlocker(object blocker) { }
        public void StopAnimationControl() { }
        public void RegainControl(bool p0) { global::InteractManager.BlockingInteractable = null; acceptingInput = true; }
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
        public void TakeDamage(global::UnityEngine.GameObject go, global::GlobalEnums.CollisionSide p1, int damageAmount, global::GlobalEnums.HazardType hazardType, object p4, bool p5) { if (!CanTakeDamage() || global::HeroInvincibilitySource.IsActive) return; playerData.health -= damageAmount; }
        public bool IsLavaBellActive() { return default; }
        public void UseLavaBell() { }
        public bool CanTakeDamage() { return playerData != null && playerData.health > 0; }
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
        
        public int AnimationControlVersion;
        public global::HeroControllerStates cState = new global::HeroControllerStates();
        public global::UnityEngine.Rigidbody2D Body;
        public global::GlobalEnums.ActorStates hero_state;
        public bool acceptingInput;
        public bool IsStunned;
        public global::GlobalEnums.DamageMode damageMode;
        public bool HasAnimationControl;
        public bool ForceWalkingSound { get; set; }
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
        public static global::HeroController instance { get; set; }
        public global::PlayMakerFSM spellControl;
        public global::HeroLight heroLight;
        public void CocoonBroken() { }
        public void SetupDeliveryItems() { }
        public void TickDeliveryItems() { }
        public global::System.Collections.Generic.IEnumerable<global::HeroController.DeliveryTimer> GetDeliveryTimers() { return global::System.Linq.Enumerable.Empty<global::HeroController.DeliveryTimer>(); }
        public void SpawnDeliveryItemEffect() { }
        public void RemoveDeliveryItemEffect() { }
        public global::System.Collections.Generic.List<global::HeroController.DeliveryTimer> currentTimedDeliveries = new global::System.Collections.Generic.List<global::HeroController.DeliveryTimer>();
        public static global::HeroController SilentInstance;
        public delegate void HeroInPosition(bool forceDirect);
        public struct DeliveryTimer { 
        public global::DeliveryQuestItem.ActiveItem Item;
        public float TimeLeft;
}
        private bool isSilkRegenBlocked;
        private global::System.Collections.Generic.HashSet<object> inputBlockers;
        private global::HeroBox heroBox;
        private global::UnityEngine.Coroutine hazardInvulnRoutine;
        private global::UnityEngine.Coroutine recoilRoutine;
        private float recoilTimer;
        private global::InvulnerablePulse invPulse;
        private float INVUL_TIME;
        private bool takeNoDamage;
        public virtual void CanNailCharge() { }
        private double recoilAllowTime;
        private global::UnityEngine.Rigidbody2D rb2d;
        private global::PlayMakerFSM fsm_brollyControl;
        private int updraftsEntered;
        public global::TransitionPoint sceneEntryGate { get; set; }
        private float frostAmount;
        public virtual void CocoonBroken(bool p0, bool p1) { }
        private global::HeroAnimationController animCtrl;
        private bool exitedSuperDashing;
        private bool exitedQuake;
        private bool enterWithoutInput;
        public virtual void SetState(global::GlobalEnums.ActorStates newState) { }
        private global::GlobalEnums.HeroLockStates unlockRequests;
        private object hasSilkSpoolAppeared;
        private static global::HeroController _instance;
        public static int ControlVersion { get; set; }
        public virtual void ResetSilkRegen() { }
        private global::PlayMakerFSM vignetteFSM;
        private global::PlayMakerFSM sprintFSM;
        private global::PlayMakerFSM harpoonDashFSM;
        private global::PlayMakerFSM umbrellaFSM;
        private global::PlayMakerFSM mantleFSM;
        private global::PlayMakerFSM superJumpFSM;
        private enum DeathTypes { Normal, Frost }
        private global::UnityEngine.GameObject heroDeathPrefab, heroDeathCursedPrefab, heroDeathNonLethalPrefab, heroDeathMemoryPrefab, heroDeathFrostPrefab, spikeDeathPrefab, acidDeathPrefab, lavaDeathPrefab, coalDeathPrefab, zapDeathPrefab, sinkDeathPrefab, steamDeathPrefab, coalSpikeDeathPrefab;
        private global::System.Collections.IEnumerator Die(bool nonLethal, DeathTypes deathType) { playerData.health = 0; yield return null; }
        private global::UnityEngine.Collider2D col2d;
        private void SendHeroInPosition() { global::GameCameras.SilentInstance.cameraController.ResetStartTimer(); heroInPosition?.Invoke(false); }
        private void FinishedEnteringScene() { global::InteractManager.SetEnabledDelay(0.5f); if (sceneEntryGate != null && sceneEntryGate.respawnMarker != null) playerData.SetHazardRespawn(sceneEntryGate.respawnMarker); else playerData.SetHazardRespawn(transform.position, true); }

        public virtual bool CheckTouchingGround(bool p0) { return default; }
        public virtual void BackOnGround(bool p0) { }
        public virtual void ResetMotion(bool p0) { }
        public virtual void SpawnDeliveryItemEffect(global::DeliveryQuestItem p0) { }
        public virtual void RemoveDeliveryItemEffect(global::DeliveryQuestItem p0) { }
        private float GetTotalFrostSpeed() { float total = 0f; foreach (var region in global::FrostRegion.FrostRegions) if (region.IsInside) total += 1f; return total; }
        private float FIND_GROUND_POINT_DISTANCE_EXT;
        private int jump_steps;
        private int jumped_steps;
        private int JUMP_STEPS;
        private int downspike_rebound_steps;
        public void SetLockStates(global::GlobalEnums.HeroLockStates p0) { }
}
public class WitchBindEffects : global::UnityEngine.Component { 
        private global::HeroController heroController;
        private global::SpriteFlash heroSpriteFlash;
}
public class SpriteFlash : global::UnityEngine.MonoBehaviour { 
        public void FlashCoal() { }
        public global::SpriteFlash.FlashHandle Flash(global::UnityEngine.Color p0, float p1, float p2, float p3, float p4, float p5, bool p6, int p7, int p8, bool p9) { return default; }
        public void CancelRepeatingFlash(object p0) { }
        public void CancelSingleFlash() { }
        public class FlashHandle { }
        private global::UnityEngine.Coroutine singleFlashRoutine;
        private global::System.Collections.Generic.List<global::SpriteFlash> children;
        public virtual void OnUpdate() { }
        private global::System.Collections.IEnumerator FlashRoutine() { yield return this; }
}
public class WalkArea : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D(global::UnityEngine.Collider2D otherCollider) { }
        public void OnTriggerStay2D(global::UnityEngine.Collider2D otherCollider) { }
        public void OnTriggerExit2D(global::UnityEngine.Collider2D otherCollider) { }
        public virtual void OnDisable() { }
        private bool activated;
}
public class HazardRespawnTrigger : global::UnityEngine.MonoBehaviour { 
        public static bool IsSuppressed;
        public bool respawnMarker;
        public bool fireOnce;
        public void OnTriggerEnter2D(global::UnityEngine.Collider2D otherCollider) { }
        private bool inactive;
}
public class WaterfallRegion : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D(global::UnityEngine.Collider2D other) { }
        public void OnTriggerExit2D(global::UnityEngine.Collider2D other) { }
        public void FixedUpdate() { }
        private float downVelocity;
        private float heroDropletFlingDelay;
        private global::FlingUtils.Config heroDropletFling;
        private global::UnityEngine.Vector3 heroDropletFlingOffset;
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
        private global::ToolCrest previousVersion;
        private global::ToolCrest upgradedVersion;
}
public class tk2dSpriteAnimation : global::UnityEngine.MonoBehaviour {
        public global::tk2dSpriteAnimationClip[] clips;
}
public class tk2dSpriteAnimator : global::UnityEngine.MonoBehaviour { 
        public event global::System.Action<global::tk2dSpriteAnimator, global::tk2dSpriteAnimationClip> AnimationCompleted;
        public event global::System.Action<global::tk2dSpriteAnimator, global::tk2dSpriteAnimationClip, int> AnimationEventTriggered;
        /// <summary>
        /// In 2D Toolkit this looks the name up in the animator's Library and returns that clip.
        /// This stub always returns null.
        /// </summary>
        public global::tk2dSpriteAnimationClip GetClipByName(string p0) { return default; }
        /// <summary>
        /// In 2D Toolkit this finds the named clip in Library and starts playing it. Here the body
        /// is empty, so CurrentClip and CurrentFrame do not change.
        /// </summary>
        public void Play(string name) { }
        public global::tk2dSpriteAnimationClip CurrentClip;
        public global::tk2dSpriteAnimation Library;
        public int CurrentFrame;
        /// <summary>
        /// In 2D Toolkit this starts the given clip and updates the current clip and frame. Here it
        /// does nothing.
        /// </summary>
        public virtual void Play(global::tk2dSpriteAnimationClip clip) { }
}
/// <summary>
/// Unlike 2D Toolkit, where an animation clip is a plain serializable class made with new and kept
/// in a library's clips array, this stub makes the clip a MonoBehaviour.
/// </summary>
public class tk2dSpriteAnimationClip : global::UnityEngine.MonoBehaviour { 
        /// <summary>
        /// In 2D Toolkit this enum also has PingPong, RandomFrame, RandomLoop and Single after
        /// Once. This stub stops at Once, so the three values it keeps have the same numbers as in
        /// 2D Toolkit.
        /// </summary>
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
        private global::tk2dSpriteAnimator animator;
}
public class tk2dSprite : tk2dBaseSprite { 
        /// <summary>
        /// In 2D Toolkit, SetSprite changes which sprite of a collection is drawn and rebuilds the
        /// mesh. In this stub both arguments are ignored and nothing changes.
        /// </summary>
        public void SetSprite(object p0, object p1) { }
        public object FlipX;
        public object color;
        public bool HasKeywordsDefined;
        public object spriteId;
        private global::System.Collections.Generic.List<string> materialKeywords;
}
public class HeroActions : global::InControl.PlayerActionSet { 
        /// <summary>Every action's bindings on one line: "Name=Kind:Control,…" per action, separated by ';'.</summary>
        public string Save() => string.Join(";", global::System.Linq.Enumerable.Select(Actions, action =>
                action.Name + "=" + string.Join(",", global::System.Linq.Enumerable.Select(action.UnfilteredBindings, binding => binding.Saved))));
        /// <summary>Replaces every action's bindings with those of a string <see cref="Save"/> wrote; a malformed one throws.</summary>
        public void Load(string saved) {
                // The string here is the plain-text form that Save writes above. InControl's
                // PlayerActionSet.Save instead writes base64 of binary data, so a string saved by
                // InControl is not read back as bindings by this Load.
                foreach (var action in Actions) action.ClearBindings();
                foreach (string entry in saved.Split(';', global::System.StringSplitOptions.RemoveEmptyEntries)) {
                        int equals = entry.IndexOf('=');
                        if (equals < 0) throw new global::System.FormatException("Not a saved action: " + entry);
                        var action = global::System.Linq.Enumerable.FirstOrDefault(Actions, a => (string)a.Name == entry.Substring(0, equals));
                        foreach (string binding in entry.Substring(equals + 1).Split(',', global::System.StringSplitOptions.RemoveEmptyEntries))
                                action?.AddBinding(global::InControl.BindingSource.Parse(binding));
                }
        }
        public void Destroy() { }
        public global::InControl.PlayerAction Jump;
        public global::InControl.PlayerAction Attack;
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
        /// <summary>As the game's action set does, makes one action for each of its action fields, owned by this set.</summary>
        public HeroActions() {
                var made = new global::System.Collections.Generic.List<global::InControl.PlayerAction>();
                foreach (var field in typeof(HeroActions).GetFields(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public))
                        if (field.FieldType == typeof(global::InControl.PlayerAction)) { var action = new global::InControl.PlayerAction { Name = field.Name, Owner = this }; field.SetValue(this, action); made.Add(action); }
                Actions = made.AsReadOnly();
        }
        public global::InControl.PlayerAction RsLeft;
        public global::InControl.PlayerAction RsRight;
        public global::InControl.PlayerAction RsUp;
        public global::InControl.PlayerAction RsDown;
        public global::System.Collections.Generic.List<global::InControl.InputDevice> ExcludeDevices = new global::System.Collections.Generic.List<global::InControl.InputDevice>();
        public global::InControl.PlayerAction MenuSubmit;
        public global::InControl.PlayerAction MenuCancel;
        public global::InControl.PlayerAction MenuSuper;
        public global::InControl.PlayerAction MenuExtra;
        public global::InControl.PlayerAction SwipeInventoryTools;
        public global::InControl.PlayerAction Taunt;
        public global::InControl.PlayerTwoAxisAction MoveVector;
        public global::InControl.InputDeviceClass LastDeviceClass;
}
public class HeroAudioController : global::UnityEngine.MonoBehaviour { 
        private global::UnityEngine.AudioSource dashSilk;
}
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
        private global::System.Collections.Generic.Dictionary<string, global::ToolCrestsData.Data> RuntimeData;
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
        public virtual void CanReload() { canReload = global::CurrencyManager.GetCurrencyAmount(global::CurrencyType.Shard) >= reloadCost; }
        private bool canReload;
        private int reloadCost;
        public virtual void Unlock(global::System.Action afterTutorialMsg, global::ToolItem.PopupFlags p1) { global::ToolTutorialMsg.Spawn(this, afterTutorialMsg); }
}
public class AbyssWater : global::UnityEngine.MonoBehaviour { 
        public void OnHeroEnteredWater(global::HeroController hc) { }
        public void OnHeroExitedWater(global::HeroController hc) { }
        public global::System.Collections.IEnumerator EffectFollowHero() { var water = this; var effect = gameObject; var elapsed = 0f; global::UnityEngine.Transform heroTrans = transform; yield return heroTrans; elapsed += global::UnityEngine.Time.deltaTime; yield return water ? effect : null; while (insideHero != null && elapsed >= 0f) { effect.transform.position = heroTrans.position; yield return insideHero; } }
        private global::HeroController insideHero;
        private global::UnityEngine.GameObject effectPrefab;
        private global::SurfaceWaterRegion surfaceWater;
}
public class SurfaceWaterRegion : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D(global::UnityEngine.Collider2D collision) { }
        public void OnTriggerExit2D(global::UnityEngine.Collider2D collision) { }
        public void OnDisable() { }
        public void TryReentry(global::HeroWaterController waterControl, global::HeroController hero) { }
        public int InsideCount { get; set; }
        private global::UnityEngine.Collider2D heroColliderInside;
        private bool isHeroInside;
        private static global::UniqueList<global::SurfaceWaterRegion> _insideRegions;
        public virtual void DoTriggerEnterFinishedEnterScene(global::HeroController p0) { }
        private void DoSplashHeroOut(global::HeroController hero) { DoSplashOut(hero.transform, global::UnityEngine.Vector2.zero, true); }
        private bool TryReentryInternal(global::HeroWaterController water, global::HeroController hero) { return false; }
        public virtual void SetSpawnedGameObjectColorsTemp(global::System.Collections.Generic.List<global::UnityEngine.GameObject> p0) { }
        public virtual void DoHeroExit() { var water = global::HeroController.instance.GetComponent<global::HeroWaterController>(); water.ExitWaterRegion(); isHeroInside = false; }
        public virtual void DoSplashOut(global::UnityEngine.Transform p0, global::UnityEngine.Vector2 p1, bool p2) { }
}
public class SetParticleScale : global::UnityEngine.MonoBehaviour { 
        public void OnEnable() { }
        public void OnUpdate() { }
        private global::UnityEngine.Transform parent;
        private global::UnityEngine.Rigidbody2D parentBody;
        private bool hasParent;
        private bool hasParentBody;
        private bool started;
        private bool unparented;
        private bool grandParent;
        private bool greatGrandParent;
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
        public global::System.Collections.IEnumerator TeleportRoutine(global::WeaverLift target, global::TeamCherry.NestedFadeGroup.NestedFadeGroupBase shaftGlows) { var camera = global::GameCameras.SilentInstance.cameraController; camera.SetMode(global::CameraController.CameraMode.LOCKED); yield return null; camera.SetMode(global::CameraController.CameraMode.FOLLOWING); teleportRoutine = null; }
        public global::System.Collections.IEnumerator ChargeUp() { return default; }
        private void ChargeUpStopped() { }
        private float teleportWait;
        private float teleportDuration;
        private float arriveWait;
        private global::UnityEngine.GameObject heroTeleportObject;
        private global::UnityEngine.GameObject preTeleportActivate;
        private global::UnityEngine.GameObject chargeActivate;
        private static global::WeaverLift _isTeleportingLift;
        private global::UnityEngine.Coroutine teleportRoutine;
}
public enum ToolItemType { 
        Red,
        Skill,
        Blue,
        Yellow,
}
public class DamageHero : global::UnityEngine.MonoBehaviour { 
        public void SetCooldown(float p0) { cooldownUntil = global::UnityEngine.Time.timeAsDouble + p0; }
        public int damageDealt = 1;
        private double cooldownUntil;
        public bool CanCauseDamage { get; set; }
        public global::GlobalEnums.HazardType hazardType;
        public bool InvertCollisionSide;
        public bool OverrideCollisionSide;
        public global::GlobalEnums.CollisionSide CollisionSide;
        public object damagePropertyFlags;
        private global::UnityEngine.Coroutine nailClashRoutine;
        private bool cancelAttack;
        private global::System.Collections.IEnumerator NailClash() { yield return this; }
}
public class InteractableBase : global::UnityEngine.MonoBehaviour { 
        public void CanInteract() { }
        public void QueueInteraction() { }
        public virtual void Interact() { }
        public object InteractLabelDisplay;
        
        
        public global::UnityEngine.Transform PromptMarker;
        public void AddInside(global::UnityEngine.Collider2D col) { }
        public void LocalAddInside(global::UnityEngine.Collider2D col) { }
        public void RemoveInside(global::UnityEngine.Collider2D col) { }
        public void LocalRemoveInside(global::UnityEngine.Collider2D col) { }
        public virtual void OnDisable() { }
        public void EnableInteraction() { var hero = global::HeroController.instance; if (hero != null) hero.RegainControl(false); checkControlVersion = false; ShowInteraction(); }
        public bool EnterDetector;
        public bool IsBlocked;
        public global::GlobalEnums.InteractPriority Priority;
        public bool IsQueued { get; set; }
        protected void DisableInteraction() { }
        public virtual void ShowInteraction() { }
        private bool checkControlVersion;
        private int expectedControlVersion;
        private bool isQueueing;
        public virtual void Deactivate(bool p0) { }
        public bool IsDisabled { get; set; }
}
public class HeroBox : global::UnityEngine.MonoBehaviour { 
        public void CheckForDamage(global::UnityEngine.GameObject p0) { }
        public static bool Inactive;
        public void TakeDamageFromDamager(global::DamageHero damageHero, global::UnityEngine.GameObject damagingObject) { if (!damageHero.CanCauseDamage) return; heroCtrl.TakeDamage(damagingObject, damageHero.CollisionSide, damageHero.damageDealt, damageHero.hazardType, damageHero.damagePropertyFlags, false); }
        public void ApplyBufferedHit() { }
        private global::HeroController heroCtrl;
}
public class InteractManager : global::UnityEngine.MonoBehaviour { 
        public static void RemoveInteractible(global::InteractableBase p0) { }
        public static void SetEnabledDelay(float p0) { }
        public static global::InteractableBase BlockingInteractable { get; set; }
        public static bool CanInteract;
        public static bool IsDisabled;
        public void OnHeroInterrupted() { }
        private object player;
        private object inputHandler;
        private object currentInteractable;
        private object allInteractables;
        private global::PromptMarker interactPromptPrefab;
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
        public void AddDamageTagToStack(global::DamageTag damageTag, int hitAmount) { if (!taggedDamage.TryGetValue(damageTag, out var info)) { info = new global::DamageTagInfo(); taggedDamage.Add(damageTag, info); } damageTag.OnHit(owner); info.hitsLeft += hitAmount; }
        public global::System.Collections.Generic.Dictionary<global::DamageTag, global::DamageTagInfo> TaggedDamage;
        private global::ITagDamageTakerOwner owner;
        public virtual void Tick() { bool hit = false; foreach (var pair in taggedDamage) { pair.Key.OnHit(owner); hit = true; } if (hit) taggedDamageRemove.Clear(); }
        public virtual void ClearTagDamage() { }
        private global::System.Collections.Generic.Dictionary<global::DamageTag, global::DamageTagInfo> taggedDamage;
        private global::System.Collections.Generic.Queue<global::DamageTag> taggedDamageRemove;
}
public class DamageTag : global::UnityEngine.MonoBehaviour { 
        public void OnHit(global::ITagDamageTakerOwner owner) { if (owner != null) owner.ApplyTagDamage(new DamageTagInstance { amount = damageAmount }); }
        public int damageAmount = 1;
        public class DamageTagInstance { public int amount; }
}
public interface ITagDamageTakerOwner { 
        bool ApplyTagDamage(global::DamageTag.DamageTagInstance damageTagInstance);
}
public class DamageTagInfo : global::UnityEngine.MonoBehaviour { 
        public void StopLoopEffect() { }
        public int hitsLeft;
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
        public virtual global::Platform.MenuActions GetMenuAction(global::HeroActions ia, bool ignoreAttack, bool isContinuous) { return default; }
}
public class InventoryPaneInput : global::UnityEngine.Component { 
        public static global::InventoryPaneList.PaneTypes GetInventoryInputPressed(global::HeroActions p0) { return default; }
        private global::InputHandler ih;
        private bool wasSubmitPressed;
        private bool wasExtraPressed;
        private bool isRepeatingSubmit;
        private bool isRepeatingDirection;
        public static bool IsInputBlocked { get; set; }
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
        /// <summary>Loads the requested scene through the scene manager.</summary>
        public void BeginSceneTransition(global::GameManager.SceneLoadInfo info) { global::UnityEngine.SceneManagement.SceneManager.LoadScene(info.SceneName); }
        // A gameplay scene is any loaded scene the manager plays or pauses in; menus and cutscenes are not.
        public bool IsGameplayScene() { return GameState == global::GlobalEnums.GameState.PLAYING || GameState == global::GlobalEnums.GameState.PAUSED; }
        public void SetState(global::GlobalEnums.GameState p0) { }
        public void FadeSceneIn() { }
        public static string GetFormattedMapZoneStringV2(object p0) { return default; }
        public global::UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<global::UnityEngine.GameObject> LoadHeroPrefab() { return default; }
        public void SetTimeScale(float p0) { }
        public string GetEntryGateName() { return default; }
        public void SetIsInventoryOpen(bool value) { }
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
        public global::System.Collections.IEnumerator PauseGameToggle() { yield return null; global::UIManager.instance.SetState(global::GlobalEnums.UIState.PLAYING); }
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
        private global::System.Collections.Generic.List<global::GameManager.ISkippable> skippables;
        private void SetPausedState() { if (isPausedState) SetTimeScale(0f); else SetTimeScale(1f); }
        private bool isPausedState;
        public virtual global::System.Collections.IEnumerator FreezeMoment(float p0, float p1, float p2, float p3, global::System.Action onFinish) { return default; }
        public static global::GameManager instance { get; set; }
        public virtual void DoQueuedSaveGame() { }
        public global::HeroController hero_ctrl { get; set; }
        private int queuedBlueHealth;
        private static object _inventoryInputBlocker;
        private void EnterHero() { var hero = global::HeroController.instance; var gate = entryGate; if (gate == null) { StartCoroutine(hero.EnterScene(null, 0f, false, null, false)); return; } StartCoroutine(hero.EnterScene(gate, entryDelay, gate.customFade, null, true)); }
        private global::TransitionPoint entryGate;
        private float entryDelay;
        public static global::TransitionPoint FindTransitionPoint(string p0, global::UnityEngine.SceneManagement.Scene p1, bool p2) { return default; }
        public virtual void DeregisterSkippable(global::GameManager.ISkippable p0) { }
        public void EnteredNewMapZone() { }
        public void LoadedFromMenu() { }
        public global::System.Collections.IEnumerator PlayerDead() { return default; }
        public global::System.Collections.IEnumerator PlayerDeadFromHazard() { return default; }
}
public class HealthManager : global::UnityEngine.MonoBehaviour { 
        public void AddDamageTagToStack(global::DamageTag p0, int p1) { }
        public void ApplyExtraDamage(object p0) { }
        public int hp;
        public void TakeDamage() { }
        public void ApplyTagDamage() { var hit = new global::HitInstance { DamageDealt = 1, Multiplier = 1f }; ApplyExtraDamage(hit); }
        public void Hit(global::HitInstance hitInstance) { }
        public virtual void ApplyExtraDamage(int p0) { }
        public virtual void ApplyExtraDamage(global::HitInstance hitInstance) { hp -= hitInstance.DamageDealt; }
        public virtual void TakeDamage(global::HitInstance hitInstance) { int damage = global::UnityEngine.Mathf.RoundToInt((float)hitInstance.DamageDealt * hitInstance.Multiplier); hp -= damage; var taker = tagDamageTaker; if (taker != null) { if (hitTag != null) taker.AddDamageTagToStack(hitTag, 1); if (hitInstance.NonLethal) taker.AddDamageTagToStack(lethalTag, 1); } }
        private global::DamageTag hitTag;
        private global::DamageTag lethalTag;
        private global::HealthManager sendDamageTo;
        private bool invincible;
        private bool isDead;
        private bool damageOverride;
        private float evasionByHitRemaining;
        private global::TagDamageTaker tagDamageTaker;
        private bool immuneToNailAttacks, immuneToExplosions, immuneToBeams, immuneToHunterWeapon, immuneToCoal, immuneToTraps, immuneToWater, immuneToSpikes, immuneToLava;
}
public class DamageEnemies : global::UnityEngine.MonoBehaviour { 
        public float GetDirection() { return default; }
        public bool CircleDirection;
        public object PoisonDamageTicks { get; set; }
        public struct HitResponse { public global::UnityEngine.GameObject Target; }
        private global::System.Collections.Generic.List<global::IHitResponder> tempHitsResponded;
        private bool isNailAttack;
        private void ProcessDamageBuffer() { foreach (var (responder, hit) in damageBuffer) responder.Hit(hit); damageBuffer.Clear(); }
        private readonly global::System.Collections.Generic.List<(global::IHitResponder, global::HitInstance)> damageBuffer = new global::System.Collections.Generic.List<(global::IHitResponder, global::HitInstance)>();
        public virtual void DoEnemyDamageNailImbuement(global::HealthManager healthManager, global::HitInstance hitInstance) { if (healthManager != null && imbuementTag != null) healthManager.AddDamageTagToStack(imbuementTag, 1); }
        private global::DamageTag imbuementTag;
        private object onlyDamageEnemies;
}
public class TagDamager : global::UnityEngine.MonoBehaviour { 
        public global::DamageTag damageTag;
        public int hitAmount = 1;
        public void OnTriggerEnter2D(global::UnityEngine.Collider2D collision) { var taker = collision.GetComponent<global::TagDamageTaker>(); if (taker != null) taker.AddDamageTagToStack(damageTag, hitAmount); }
}
public class CinematicPlayer : global::UnityEngine.MonoBehaviour {
        // The game's compiler names the routines and local functions below by their positions among
        // the members (67, 71, 77, 78), and the plug-in finds them by those names.
        private byte _member0, _member1, _member2, _member3, _member4, _member5, _member6, _member7, _member8, _member9, _member10, _member11, _member12, _member13, _member14, _member15, _member16, _member17, _member18, _member19, _member20, _member21, _member22, _member23, _member24, _member25, _member26, _member27, _member28, _member29, _member30, _member31, _member32, _member33, _member34, _member35, _member36, _member37, _member38, _member39, _member40, _member41, _member42, _member43, _member44, _member45, _member46, _member47, _member48, _member49, _member50, _member51, _member52, _member53, _member54, _member55, _member56, _member57, _member58, _member59, _member60, _member61, _member62, _member63, _member64, _member65, _member66;
        public global::System.Collections.IEnumerator Skip() { yield return this; }
        private byte _member67, _member68, _member69;
        public global::System.Collections.IEnumerator StartVideo() { global::UnityEngine.Video.VideoPlayer unityVideo = GetComponent<global::UnityEngine.Video.VideoPlayer>(); bool wasSendingEvent = unityVideo != null && unityVideo.sendFrameReadyEvents; if (unityVideo != null) { unityVideo.sendFrameReadyEvents = true; unityVideo.frameReady += UnityVideoOnframeReady; } global::GameCameras.SilentInstance.OnCinematicBegin(); gm.SetState(global::GlobalEnums.GameState.CUTSCENE); yield return null; global::GameCameras.SilentInstance.OnCinematicBegin(); if (unityVideo != null && !wasSendingEvent) unityVideo.sendFrameReadyEvents = false; void UnityVideoOnframeReady(global::UnityEngine.Video.VideoPlayer source, long frameIdx) { unityVideo.frameReady -= UnityVideoOnframeReady; unityVideo.sendFrameReadyEvents = wasSendingEvent; } }
        private byte _member70, _member71, _member72, _member73, _member74;
        private void FinishVideo() { global::GameCameras.SilentInstance.OnCinematicEnd(); if (loadingLevel) { global::System.Action end = End; global::UIManager.instance.HideCutscenePrompt(false, end); } else End(); void End() { enabled = false; } }
        private global::System.Collections.IEnumerator FinishInGameVideo() { gm.SetState(global::GlobalEnums.GameState.PLAYING); gm.inputHandler.StartAcceptingInput(); global::EventRegister.SendEvent(0, null); RestoreScreen(); global::UIManager.instance.HideCutscenePrompt(true, null); gm.inputHandler.SetSkipMode(global::GlobalEnums.SkipPromptMode.NOT_SKIPPABLE); global::GameCameras.SilentInstance.SetMainCameraActive(true); masterSnapshot.TransitionTo(0f); yield return null; gm.SetState(global::GlobalEnums.GameState.PLAYING); global::GameCameras.SilentInstance.OnCinematicEnd(); }
 
        public global::CinematicPlayer.VideoType videoType;
        public float Duration;
        public enum VideoType { 
        PureVideo,
        Credits,
        MrMushroom,
}
        private global::TeamCherry.Cinematics.CinematicVideoPlayer cinematicVideoPlayer;
        private bool videoTriggered;
        private bool isSkipped;
        private bool isWaitingToPlay;
        private bool videoIsPlaying;
        private global::UnityEngine.Coroutine finishRoutine;
        private bool loadingLevel;
        private global::GameManager gm;
        private global::PlayerData pd;
        public virtual bool IsInGameVideo() { return default; }
        private global::Platform.ResolutionModes previousResMode;
        private bool appliedVsync;
        public virtual void TriggerStartVideo() { }
        public virtual void Update() { }
        public virtual void OnVideoBecameNull() { }
        private void TestFinish() { StartCoroutine(FinishInGameVideo()); }
        private void OnDestroy() { if (appliedVsync) RestoreVsync(); }
        private int playTrigger;
        public virtual void RestoreScreen() { }
        public virtual void RestoreVsync() { }
        private global::UnityEngine.Audio.AudioMixerSnapshot masterSnapshot;
}
public class TransitionPoint : InteractableBase { 
        public global::GlobalEnums.GatePosition GetGatePosition() { return default; }
        public override void Interact() { }
        public bool customFade;
        public bool isADoor;
        public bool nonHazardGate;
        public global::HazardRespawnMarker respawnMarker;
        public global::System.Collections.IEnumerator EnterDoorSequence() { var hero = global::HeroController.instance; var data = global::PlayerData.instance; DisableInteraction(); hero.RelinquishControl(); hero.IgnoreInput(); hero.StopAnimationControl(); hero.ForceWalkingSound = true; data.disablePause = true; data.isInvincible = true; enterEvent.Invoke(); doorFsm.SendEvent("DOOR ENTER"); Deactivate(false); yield return null; hero.StartAnimationControl(); hero.ForceWalkingSound = false; }
        public override void OnDisable() { var hero = global::HeroController.instance; if (hero != null) hero.RemoveInputBlocker(this); }
        public void DoSceneTransition(bool doFade) { bool started = false; global::System.Action begin = () => started = doFade; global::System.Action complete = () => { started = !started; global::HeroController.instance.ResetSceneExitedStates(); }; var signal = GetComponent<global::EventBase>(); if (signal != null) signal.ReceivedEvent += complete; loadInfo = new LoadInfo { CanActivateFunc = () => started }; global::FSMUtility.SendEventToGameObject(gameObject, "DOOR", false); begin(); }
        public static global::System.Collections.Generic.List<global::TransitionPoint> TransitionPoints;
        public string targetScene;
        public string entryPoint;
        public global::UnityEngine.Vector2 entryOffset;
        internal void TryDoTransition(global::UnityEngine.Collider2D heroCollider) { }
        public global::UnityEngine.Events.UnityEvent enterEvent = new global::UnityEngine.Events.UnityEvent();
        private global::PlayMakerFSM doorFsm;
        private LoadInfo loadInfo;
        public class LoadInfo { public global::System.Func<bool> CanActivateFunc; }
        public static bool IsTransitionBlocked;
        public bool isInactive;
        private global::PlayMakerFSM customEntryFSM;
        private bool activated;
        private bool ignoredInput;
        private global::UnityEngine.Collider2D collider;
}
public class ToolItemStatesLiquidReportBottleBroken : global::HutongGames.PlayMaker.FsmStateAction { }
public class ToolItemStatesLiquidRefillRefills : global::HutongGames.PlayMaker.FsmStateAction { }
public class FloatingCrestSlotsData : global::SerializableNamedList<global::ToolCrestsData.SlotData, global::FloatingCrestSlotsData.NamedData> { 
        public class NamedData { }
        private global::System.Collections.Generic.Dictionary<string, global::ToolCrestsData.SlotData> RuntimeData;
}
public class ToolItemStatesLiquid : global::UnityEngine.MonoBehaviour { 
        public virtual void RefillRefills(bool p0) { }
        private static global::ToolItemStatesLiquid _waitingForBottleBreak;
}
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
        public void OnCollisionEnter2D(global::UnityEngine.Collision2D collision) { }
        public void OnCollisionExit2D(global::UnityEngine.Collision2D collision) { }
        internal void OnTouchStart(global::UnityEngine.GameObject touchingPlayer) { }
        public void OnTouchEnd(global::UnityEngine.GameObject touchingPlayer) { }
        private global::UnityEngine.GameObject player;
}
public class SimpleButton : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEntered(global::UnityEngine.Collider2D other) { }
        public void OnTriggerExited(global::UnityEngine.Collider2D other) { }
        public bool IsDepressed;
        public global::System.Action<bool> DepressedChange;
        private void SetDepressed(bool value) { isDepressed = IsDepressed = value; DepressedChange?.Invoke(value); }
        private global::TriggerEnterEvent trigger;
        private bool isDepressed;
        private bool isLocked;
        private global::UnityEngine.Coroutine animatePosRoutine;
        private global::UnityEngine.Transform art;
        private global::UnityEngine.Vector2 initialArtPos;
        private global::UnityEngine.Vector2 artOffset;
}
public class BouncePod : global::UnityEngine.MonoBehaviour { 
        public bool WillRespond(global::HitInstance damageInstance) { return default; }
        internal void CancelBouncePull() { }
        internal void LateUpdate() { _queuedBounceHits.Clear(); _queuedInertHits.Clear(); }
        public void DoBounce() { if (damager != null) damager.SetCooldown(0.25f); }
        private global::DamageHero damager;
        public virtual void OnDisable() { }
        private static int _lastAttackCount;
        private static global::BouncePod _currentBouncer;
        private static global::System.Collections.Generic.List<(global::BouncePod, global::HitInstance)> _queuedBounceHits = new global::System.Collections.Generic.List<(global::BouncePod, global::HitInstance)>();
        private static global::System.Collections.Generic.List<(global::BouncePod, global::HitInstance)> _queuedInertHits = new global::System.Collections.Generic.List<(global::BouncePod, global::HitInstance)>();
        private bool doingBouncePull;
        private global::System.Collections.Generic.Stack<global::UnityEngine.Coroutine> bouncePullRoutines;
        public global::IHitResponder.HitResponse Hit(global::HitInstance damageInstance) { return default; }
        public void OnDestroy() { }
}
public class VibrationMixer : global::UnityEngine.MonoBehaviour { }
public class CameraController : global::UnityEngine.MonoBehaviour { 
        public void SetMode(object p0) { }
        public void ResetStartTimer() { }
        public global::CameraController.CameraMode mode;
        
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
        public static bool IsPositioningCamera { get; set; }
        private static global::CameraController lastPositioner;
        private global::UnityEngine.Coroutine positionToHeroCoroutine;
        private global::HeroController hero_ctrl;
        private global::System.Action PositionedAtHero;
        public virtual void SetMode(global::CameraController.CameraMode p0) { }
        private global::System.Collections.IEnumerator DoPositionToHero() { IsPositioningCamera = true; SetMode(CameraMode.FOLLOWING); SetMode(CameraMode.LOCKED); yield return null; SetMode(CameraMode.FOLLOWING); SetMode(CameraMode.INACTIVE); SetMode(mode); positionToHeroCoroutine = null; }
        public void SnapTo() { }
        public void SnapToY() { }
}
public class TrackTriggerObjects : global::UnityEngine.MonoBehaviour { 
        public global::UnityEngine.GameObject[] InsideGameObjects;
        public void OnTriggerEnter2D(global::UnityEngine.Collider2D collision) { var go = collision.gameObject; if (IsIgnored(go) || insideGameObjects.Contains(go)) return; insideGameObjects.Add(go); IsInside = true; }
        public void OnTriggerExit2D(global::UnityEngine.Collider2D collision) { insideGameObjects.Remove(collision.gameObject); IsInside = insideGameObjects.Count > 0; }
        public bool IsInside { get; set; }
        public global::System.Collections.Generic.List<global::UnityEngine.GameObject> insideGameObjects = new global::System.Collections.Generic.List<global::UnityEngine.GameObject>();
        private static global::UnityEngine.Collider2D[] _tempResults;
        private void GetOverlappedColliders() { if (_tempResults == null) _tempResults = new global::UnityEngine.Collider2D[10]; insideGameObjects.Clear(); foreach (var found in _tempResults) if (found != null) insideGameObjects.Add(found.gameObject); }
        private int layerMask;
        private global::System.Collections.Generic.List<string> tagIncludeList;
        private global::System.Collections.Generic.List<string> tagExcludeList;
        public virtual bool IsIgnored(global::UnityEngine.GameObject p0) { return default; }
        public virtual bool IsCounted(global::UnityEngine.GameObject p0) { return default; }
        private void OnHeroInPosition(bool forceDirect) { }
        public virtual void OnExit(global::UnityEngine.GameObject p0) { }
        private void OnEnable() { global::HeroController.instance.heroInPosition += OnHeroInPosition; }
        public void OnDisable() { global::HeroController.instance.heroInPosition -= OnHeroInPosition; }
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
/// <summary>
/// Unlike 2D Toolkit, where a sprite definition is a plain serializable class held in a
/// collection's spriteDefinitions array, this stub makes it a MonoBehaviour. It also keeps only the
/// material, vertex, UV and index fields.
/// </summary>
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
        public virtual void UpdateVibration() { }
}
public class BindOrbHudFrame : global::UnityEngine.MonoBehaviour { 
        private global::BindOrbHudFrame.MeterAnims[] warriorMeterAnims;
        public class MeterAnims { public global::UnityEngine.GameObject[] IncreaseEffects; }
        private global::UnityEngine.GameObject changeParticle;
        private global::UnityEngine.GameObject hunterV2Bar;
        private global::UnityEngine.GameObject hunterV3BarA;
        private global::UnityEngine.GameObject hunterV3BarB;
        private global::UnityEngine.GameObject hunterV3ExtraHitEffect;
        private global::UnityEngine.GameObject reaperModeEffect;
}
public class CurrencyCounter : global::CurrencyCounterBase { 
        public static void RefreshStartCount(global::CurrencyType p0) { }
        public static void Add(int p0, object p1) { }
        public static void Take(int p0, object p1) { }
        private global::CurrencyType currencyType;
}
public class CurrencyCounterBase : global::UnityEngine.MonoBehaviour { 
        public class StateEvents { }
        private global::CurrencyCounterIcon icon;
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
        public bool AddUsing() { return default; }
        public bool RemoveUsing() { return default; }
        public enum SilkAddSource { First }
        public enum SilkTakeSource { First }
        public bool AddUsing(global::SilkSpool.SilkUsingFlags p0, int p1) { return default; }
        public bool RemoveUsing(global::SilkSpool.SilkUsingFlags p0, int p1) { return default; }
        public void RefreshSilk(global::SilkSpool.SilkAddSource p0, global::SilkSpool.SilkTakeSource p1) { }
        private object spoolParent;
        private object bindOrb;
        private object activeParent;
        private object brokenParent;
        private object cursedParent;
        private object hasDrawnSpool;
        private object silkChunks;
        private global::UnityEngine.GameObject bindNotch;
        private global::UnityEngine.GameObject silkFailedAnimator;
        private global::UnityEngine.GameObject silkFinalCutsceneBurst;
        private global::UnityEngine.GameObject act3EndingParent;
}
public class HeroWaterController : global::UnityEngine.MonoBehaviour { 
        public void ExitWaterRegion() { }
        public void CanDash() { }
}
public class ConveyorZone : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D(global::UnityEngine.Collider2D collision) { }
        public void OnTriggerExit2D(global::UnityEngine.Collider2D collision) { }
        public void OnDisable() { }
        public void SetSpeed() { }
        public bool vertical;
        public object speed;
        private bool activated;
        private bool hasEntered;
        private global::HeroController hc;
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
        private global::HeroController hero_ctrl;
}
public class CameraTargetMethods : global::HutongGames.PlayMaker.FsmStateAction { 
        public void SendMethod() { }
}
public class Remasker : MaskerBase { 
        public virtual void OnTriggerEnter2D(global::UnityEngine.Collider2D p0) { }
        public virtual void OnTriggerExit2D(global::UnityEngine.Collider2D p0) { }
        private bool isInside;
        private bool hazardDisabled;
        private bool hazardEndIsInside;
        private global::HeroController hc;
        public virtual void Entered() { }
        public virtual void Exited(bool p0) { }
}
public class TransitionPointDoorAnim : global::UnityEngine.MonoBehaviour { 
        public global::System.Collections.IEnumerator DoorEnterAnimRoutine() { return default; }
        private global::TransitionPoint transitionPoint;
}
public class ToolItemManager : global::UnityEngine.MonoBehaviour { 
        public static global::ToolCrest GetCrestByName(string p0) { return default; }
        public static global::ToolItem GetToolByName(string p0) { return default; }
        public static void AutoEquip(global::ToolCrest crest, bool markTemp, bool removeTools) { }
        public static int GetToolStorageAmount(global::ToolItem p0) { return default; }
        public static void TryReplenishTools(bool p0, object p1) { }
        public static void SetEquippedCrest(string p0) { }
        public static void SendEquippedChangedEvent(bool force) { }
        public static void SetEquippedTools(object p0, global::System.Collections.Generic.List<string> p1) { }
        public static global::ToolCrest[] GetAllCrests() { return global::System.Array.Empty<global::ToolCrest>(); }
        public static global::System.Collections.Generic.List<global::ToolItem> GetUnlockedTools() { return new global::System.Collections.Generic.List<global::ToolItem>(); }
        public static void IncrementVersion() { }
        public static void RefreshEquippedState() { }
        public void ReportBoundAttackToolUsed() { }
        public static global::ToolsActiveStates ActiveState;
        
        public enum ReplenishMethod { 
        Bench,
}
        public virtual void TryReplenishTools(bool p0, global::ToolItemManager.ReplenishMethod p1) { }
        private bool queueEquipsChanged;
        private static global::System.Action OnEquippedStateChanged;
        private static float[] _startingCurrencyAmounts;
        private static float[] _endingCurrencyAmounts;
        private static global::System.Collections.Generic.Dictionary<global::ToolItemStatesLiquid, int> _liquidCostsTemp;
        private global::ToolItem[] boundAttackTools;
        private bool queueAttackToolsChanged;
        private string previousEquippedCrest;
        private global::ToolItem customToolOverride;
        private global::ToolItem lastEquippedAttackTool;
        private int customToolAmount;
        private global::ControlReminder.ConfigBase queuedReminder;
        public static bool IsCursed { get; set; }
        private static int _activeState;
        private static void ClearToolCache() { }
        public static void AutoEquip(global::ToolItem p0) { }
}
public class BattleScene : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D(global::UnityEngine.Collider2D collision) { }
        public global::System.Collections.IEnumerator DoStartBattle() { yield return this; }
        public void LockInBattle() { }
        private global::UnityEngine.BoxCollider2D boxCollider2D;
        private global::UnityEngine.PolygonCollider2D polygonCollider2D;
        private global::UnityEngine.GameObject camLocks;
        private global::UnityEngine.GameObject gates;
        private global::System.Collections.Generic.List<global::BattleWave> waves;
        private bool started;
        private bool completed;
}
public class Walker : global::UnityEngine.Component { 
        public void UpdateWaitingForConditions() { }
        public void UpdateWalking() { }
        private global::LineOfSightDetector lineOfSightDetector;
        private bool waitForHeroX;
        private float waitHeroX;
        private global::HeroController hero;
        public void Update() { }
        public void Start() { }
}
public class BattleWave : global::UnityEngine.MonoBehaviour { }
public class InventoryPaneList : global::UnityEngine.MonoBehaviour { 
        public enum PaneTypes { None, Tools }
        public object GetPane(object p0) { return default; }
        public void OnClosingInventory() { }
        public global::InventoryPane BeginPane(global::InventoryPane pane) { return default; }
        private static global::InventoryPaneList _instance;
}
public class WalkerV2 : global::UnityEngine.Component { 
        public void StartWalking() { }
        private global::UnityEngine.Transform hero;
        private global::System.Collections.IEnumerator Walking() { yield return this; }
        public void Start() { }
}
public class InventoryPane : global::UnityEngine.MonoBehaviour { 
        public void PaneEnd() { }
        public object RootPane;
        public bool IsPaneActive;
}
public class HarpoonRingSlider : global::UnityEngine.MonoBehaviour {
        // The game's compiler names the lambdas below by their methods' positions (22, 25).
        private byte _member0, _member1, _member2, _member3, _member4, _member5, _member6, _member7, _member8, _member9, _member10, _member11, _member12, _member13, _member14, _member15, _member16, _member17, _member18, _member19, _member20, _member21;
        internal void StartMoveUp() { ringTop.SetActive(true); ringBottom.SetActive(false); moveRoutine = StartCoroutine(MoveRoutine(() => { global::FSMUtility.SendEventToGameObject(global::HeroController.instance.gameObject, "RING DROP IMPACT", false); Stopped(); isOnRing = false; })); }
        private byte _member22, _member23;
        internal void StartMoveDown() { ringTop.SetActive(false); ringBottom.SetActive(true); moveRoutine = StartCoroutine(MoveRoutine(() => { Stopped(); isOnRing = false; })); }
 
        public void HeroOnRing() { camLockOnRing.SetActive(true); if (moveRoutine != null) { StopCoroutine(moveRoutine); moveRoutine = null; } isOnRing = true; }
        public void HeroOffRing() { camLockOnRing.SetActive(false); if (moveRoutine != null) { StopCoroutine(moveRoutine); moveRoutine = null; } isOnRing = false; }
        internal void Stopped() { camLockOnRing.SetActive(false); gameObject.SetActive(true); }
        private global::UnityEngine.Coroutine moveRoutine;
        private bool isInDelay;
        private global::System.Collections.IEnumerator MoveRoutine(global::System.Action onEnd) { yield return null; onEnd(); moveRoutine = null; }
        private bool isOnRing;
        private bool isRingActivated;
        private global::UnityEngine.GameObject camLockOnRing;
        private global::UnityEngine.GameObject ringTop;
        private global::UnityEngine.GameObject ringBottom;
}
public class GameCameras : global::UnityEngine.MonoBehaviour { 
        public void SetMainCameraActive(bool p0) { }
        public void OnCinematicBegin() { }
        public void OnCinematicEnd() { }
        public static global::GameCameras SilentInstance;
        public global::SilkSpool silkSpool;
        public bool IsInCinematic { get; set; }
        public global::CameraController cameraController;
        public global::UnityEngine.Camera hudCamera;
        public global::UnityEngine.Camera mainCamera;
        public global::UnityEngine.GameObject hudCanvasSlideOut;
        public global::PlayMakerFSM cameraFadeFSM;
        public void HUDIn() { }
        public object worldRumbleManager;
        public global::tk2dCamera tk2dCam;
        public virtual void OnDestroy() { }
        private static global::GameCameras _instance;
}
public class BounceBalloon : global::UnityEngine.MonoBehaviour { 
        public void CancelBounce() { }
        public virtual void Update() { }
        private static global::BounceBalloon activeBalloon;
        private bool bouncePullStarted;
        private global::System.Action onBounceEnd;
        public global::IHitResponder.HitResponse Hit(global::HitInstance damageInstance) { return default; }
        private void OnDestroy() { }
}
public class DialogueBox : global::UnityEngine.MonoBehaviour { 
        public void Update() { }
        public global::System.Collections.IEnumerator CloseAndEnd(global::System.Action onBoxHidden) { yield return this; onBoxHidden?.Invoke(); }
        public global::System.Collections.IEnumerator Close() { return default; }
        public void StartConversation() { }
        public static void HideInstant() { }
        public static void EndConversation(bool returnHud, global::System.Action onEnd) { onEnd?.Invoke(); }
        private global::NPCControlBase instigator;
        private static global::DialogueBox _instance;
        private bool isDialogueRunning;
        private bool isBoxOpen;
        private bool conversationEnded;
}
public class NPCControlBase : InteractableBase {
        // The game's compiler names this method's generated types by its position among the members.
        private byte _member0, _member1, _member2, _member3, _member4, _member5, _member6, _member7, _member8, _member9, _member10, _member11, _member12, _member13, _member14, _member15, _member16, _member17, _member18, _member19, _member20, _member21, _member22, _member23, _member24, _member25, _member26, _member27, _member28, _member29, _member30, _member31, _member32, _member33, _member34, _member35, _member36, _member37, _member38, _member39, _member40, _member41, _member42, _member43, _member44, _member45, _member46, _member47, _member48, _member49, _member50, _member51, _member52, _member53, _member54, _member55, _member56, _member57, _member58, _member59, _member60, _member61, _member62, _member63, _member64, _member65, _member66, _member67, _member68, _member69, _member70, _member71, _member72, _member73, _member74, _member75, _member76, _member77, _member78, _member79, _member80, _member81, _member82, _member83, _member84, _member85, _member86, _member87, _member88, _member89;
        public void CallEndAction(global::System.Action onEnd) { global::HeroTalkAnimation.ExitConversation(OnAnimEnded); void OnAnimEnded() { onEnd?.Invoke(); EndedDialogue?.Invoke(); global::GameManager.instance.DoQueuedSaveGame(); } }
 
        public void EndDialogue() { CancelHeroMove(); global::HeroTalkAnimation.SetTalking(false, false); EndingDialogue?.Invoke(); if (AutoCallEndAction) { CallEndAction(OnEndDialogue); return; } OnEndDialogue(); }
        public global::System.Collections.IEnumerator MovePlayer() { yield return this; }
        public void StartDialogue() { }
        private bool isWaitingToBegin;
        private void CancelHeroMove() { }
        private global::UnityEngine.Coroutine moveHeroRoutine;
        private global::System.Action EndedDialogue;
        internal void OnDisable() { }
        public global::System.Action EndingDialogue;
        protected bool AutoCallEndAction { get; set; }
        protected virtual void OnEndDialogue() { }
}
public class CameraFade : global::UnityEngine.MonoBehaviour { 
        public void DrawGUI() { if (currentScreenOverlayColor.a > 0f) global::UnityEngine.GUI.Label(new global::UnityEngine.Rect(0f, 0f, global::UnityEngine.Screen.width, global::UnityEngine.Screen.height), fadeTexture, global::UnityEngine.GUIStyle.none); }
        private global::UnityEngine.Color currentScreenOverlayColor;
        private global::UnityEngine.Texture fadeTexture;
}
public class PlayMakerNPC : NPCControlBase {
        // The game's compiler names this method's generated types by its position among the members.
        private byte _member0, _member1, _member2, _member3, _member4, _member5, _member6, _member7, _member8, _member9, _member10, _member11, _member12, _member13, _member14, _member15, _member16, _member17, _member18, _member19, _member20, _member21, _member22, _member23, _member24, _member25, _member26, _member27, _member28, _member29, _member30, _member31, _member32;
        public void CloseDialogueBox(bool p0, bool p1, global::System.Action p2) { bool closed = false; global::System.Action hide = () => closed = true; global::System.Action end = () => { p2?.Invoke(); IsRunningDialogue = false; EnableInteraction(); if (IsTemporary) closed = !closed; }; hide(); end(); }
 
        public void ForceEndDialogue() { }
        public bool IsRunningDialogue { get; set; }
        public global::PlayMakerFSM CustomEventTarget;
        public global::PlayMakerNPC GetNewTemp() { return default; }
        private global::PlayMakerFSM dialogueFsm;
        private void OnStartDialogue() { }
        public bool IsTemporary { get; set; }
        public void OnDisable() { }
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
        // The game's compiler names this method's generated types by its position among the members.
        private byte _member0, _member1, _member2, _member3, _member4;
        public override void Interact() { DisableInteraction(); door.Interact(); global::System.Action open = () => { door.Interact(); enabled = true; }; open(); }
 
        private global::InteractableBase door;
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
        // The game's compiler names this method's generated types by its position among the members.
        private byte _member0, _member1, _member2, _member3, _member4, _member5, _member6, _member7, _member8, _member9, _member10, _member11, _member12, _member13, _member14, _member15, _member16, _member17, _member18, _member19, _member20, _member21, _member22, _member23, _member24, _member25;
        public override void PaneEnd() { global::System.Action footer = () => name = name; footer(); }
 
        private global::InventoryPaneInput paneInput;
        public virtual void StopOpenAnim() { }
        public virtual void StopCloseAnim() { }
}
public class MaggotRegion : global::UnityEngine.MonoBehaviour { 
        private global::SurfaceWaterRegion surfaceWater;
        public bool IsActive { get; set; }
        public virtual void OnHeroEnteredWater(global::HeroController p0) { }
        public virtual void OnHeroExitedWater(global::HeroController p0) { }
        public virtual void OnDisable() { }
        public static bool IsInsideAny { get; set; }
}
public class FastTravelMapBase<T> : global::UnityEngine.MonoBehaviour { 
        public event global::System.Action<T> LocationConfirmed;
        public event global::System.Action PaneClosed;
        private global::InventoryPaneStandalone pane;
        private global::UISelectionList list;
}
public class UnMaggotRegion : global::UnityEngine.MonoBehaviour { 
        private global::SurfaceWaterRegion surfaceWater;
        private global::MaggotRegion maggotRegion;
        private global::AlertRange alertRange;
        public virtual void OnHeroEnteredWater(global::HeroController p0) { }
        public virtual void OnHeroExitedWater(global::HeroController p0) { }
        public virtual void Entered() { }
        public virtual void Exited() { }
}
public class QuestBoardInteractable : global::InteractableBase { 
        private global::QuestItemBoard questBoard;
        private void OpenBoard() { questBoard.BoardClosed += OnBoardClosed; questBoard.gameObject.SetActive(true); }
        private void OnBoardClosed(global::System.Collections.Generic.List<global::BasicQuestBase> quests) { questBoard.BoardClosed -= OnBoardClosed; }
}
public class QuestItemBoard : global::InventoryItemManager { 
        public event global::System.Action<global::System.Collections.Generic.List<global::BasicQuestBase>> BoardClosed;
        private bool isPromptOverTop;
        private global::InventoryPaneStandalone pane;
}
public class BasicQuestBase : global::UnityEngine.MonoBehaviour { }
public class HeroPlatformStick : global::UnityEngine.MonoBehaviour { 
        public object SetParent;
        public void OnEnable() { }
        public void Refresh() { }
        public void OnDisable() { }
        public void OnCollisionEnter2D(global::UnityEngine.Collision2D collision) { }
        public void OnCollisionExit2D(global::UnityEngine.Collision2D collision) { }
        private global::TrackTriggerObjects insideTracker;
        private bool isInactive;
        private bool isForcedTouching;
        private bool wasInside;
}
public class YesNoBox : global::UnityEngine.Component {
        // The game's compiler names this method's generated types by its position among the members.
        private byte _member0, _member1, _member2, _member3, _member4, _member5, _member6, _member7, _member8, _member9, _member10, _member11, _member12;
        private void Awake() { global::System.Action close = () => name = name; close(); }
 
        private void InternalOpen(global::System.Action yes, global::System.Action no) { global::DialogueBox.EndConversation(false, DoOpen); }
        public virtual void DoOpen() { }
        public virtual void DoEnd() { }
        private bool selectedState;
        public virtual void Clear() { }
        private object pane;
}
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
        private global::System.Collections.IEnumerator Start() { global::HeroController.HeroInPosition handler = null; handler = forceDirect => { global::HeroController.instance.heroInPosition -= handler; SetStartPos(); }; global::HeroController.instance.heroInPosition += handler; return null; }
        private global::SimpleButton buttonLeft;
        private global::SimpleButton buttonRight;
}
public class HeroPlatformCollisionSplit : global::UnityEngine.MonoBehaviour { 
        public void Start() { }
        public virtual void OnOthersEnterDetectorEntered(global::UnityEngine.Collider2D collider) { }
        private global::UnityEngine.Collider2D othersPlatform;
}
public class FastTravelCutscene : global::UnityEngine.MonoBehaviour, global::GameManager.ISkippable { 
        public global::System.Collections.IEnumerator Start() { global::HeroController.instance.AddInputBlocker(this); yield return null; hasStartedTransition = true; }
        private void OnDisable() { global::HeroController.instance.RemoveInputBlocker(this); }
        private void OnDestroy() { global::GameManager.instance.DeregisterSkippable(this); }
        private bool hasStartedTransition;
}
public class UIMsgProxy : global::UnityEngine.MonoBehaviour { 
        public virtual void SetIsInMsg(bool value) { }
        private bool wasDisablePause;
}
public class ItemReceptacle : NPCControlBase { 
        private bool yesNoOpened;
        private bool skipInspectOnUse;
        private global::CollectableItem requiredItem;
        private int requiredItemCount;
        private bool isActivated;
        private global::System.Collections.IEnumerator UnlockSequence() { yield return this; }
        public void Interact() { }
}
public class HeroTalkAnimation : global::UnityEngine.MonoBehaviour { 
        public static void ExitConversation(global::System.Action p0) { }
        public static void SetTalking(bool p0, bool p1) { }
        private global::NPCControlBase sourceAnimNpc;
        private bool hasControl;
        private static global::HeroTalkAnimation _instance;
        private static global::RandomAudioClipTable overrideTalkAudioTable;
        private static int talkOverrideID;
}
public class CollectableItemHeroReaction : global::UnityEngine.MonoBehaviour { 
        private static global::CollectableItemHeroReaction _instance;
        public static global::UnityEngine.Vector2 NextEffectOffset { get; set; }
}
public class ControlReminder : global::UnityEngine.MonoBehaviour { 
        public class ConfigBase { }
}
public class DarknessRegion : global::UnityEngine.MonoBehaviour { 
        private int darknessLevel;
        private int priority;
}
public class HeroChargeEffects : global::UnityEngine.MonoBehaviour { }
public class RandomAudioClipTable : global::UnityEngine.MonoBehaviour { }
public class HeroLight : global::UnityEngine.MonoBehaviour {
        public void Reattach() { }
        private global::UnityEngine.Transform vignette;
        private global::UnityEngine.SpriteRenderer heroLightDonut;
        private global::UnityEngine.SpriteRenderer spriteRenderer;
}
public class CharacterLightDust : global::UnityEngine.MonoBehaviour { 
        private global::UnityEngine.SpriteRenderer fgSprite;
        private global::UnityEngine.SpriteRenderer bgSprite;
}
public enum ToolsActiveStates { 
        Active,
}
public class HarpoonRingSlideLock : global::UnityEngine.MonoBehaviour { 
        public void HeroOnRing() { }
        public void HeroOffRing() { }
        public global::System.Collections.IEnumerator DropSequence() { isComplete = false; yield return null; global::FSMUtility.SendEventToGameObject(global::HeroController.instance.gameObject, "RING DROP IMPACT", false); isComplete = true; }
        private global::UnityEngine.Coroutine dropRoutine;
        private bool isComplete;
        private global::UnityEngine.Transform ring;
        private global::UnityEngine.Vector3 initialRingPos;
        private global::UnityEngine.Vector2 dropOffset;
        private global::UnlockablePropBase[] unlockables;
}
public class LiftControl : global::UnityEngine.MonoBehaviour { 
        public global::System.Collections.IEnumerator MoveRoutine() { var camera = global::GameCameras.SilentInstance.cameraController; camera.SetMode(global::CameraController.CameraMode.LOCKED); yield return null; camera.SetMode(global::CameraController.CameraMode.FOLLOWING); enabled = true; }
}
public class StatusVignette : global::UnityEngine.MonoBehaviour { 
        public static void AddStatus(object p0) { }
        public static void RemoveStatus(object p0) { }
        public enum StatusTypes { Maggots }
        public static global::StatusVignette GetInstance() { return default; }
        private global::UnityEngine.Animator[] vignettes;
        private global::UnityEngine.GameObject[] inkLevels;
        public void AddTempStatus() { }
        public void SetManualVignetteAmount() { }
}
public class EventRegister : global::UnityEngine.MonoBehaviour { 
        public static void SendEvent(object p0, global::UnityEngine.GameObject p1) { }
        public static void SendEvent(object p0) { }
        public string SubscribedEvent;
        public void ReceiveEvent() { }
        private static global::System.Collections.Generic.Dictionary<int, global::System.Collections.Generic.List<global::EventRegister>> _eventRegister;
        private global::PlayMakerFSM targetFsm;
        public static void SendEvent(string p0, global::UnityEngine.GameObject p1) { }
        public static void SendEvent(int p0, global::UnityEngine.GameObject p1) { }
}
public class MaskerBlackout : global::UnityEngine.MonoBehaviour { 
        private static global::System.Collections.Generic.HashSet<global::MaskerBlackout> _activeBlackouts;
        private global::UnityEngine.SpriteRenderer spriteRenderer;
}
public class CollectableItemPickup : global::UnityEngine.MonoBehaviour { 
        public void DoPickupInstant() { }
        public void Update() { }
        public global::CollectableItem Item;
        public virtual void OnDisable() { }
        private global::TrackTriggerObjects pickupTrigger;
        private bool wasInsidePickupTrigger;
        private bool activatedRead;
        public static bool IsPickupPaused { get; set; }
}
public class AlertRange : global::UnityEngine.Component { 
        public void FixedUpdate() { }
        public void IsHeroInRange() { }
        private global::HeroController hero;
        private bool hasHero;
        public virtual void UpdateLineOfSight() { }
}
public class MapMarkerMenu : global::UnityEngine.Component { 
        private global::TeamCherry.NestedFadeGroup.NestedFadeGroupBase fadeGroup;
        public void Close() { fadeGroup.FadeTo(0f, 0.2f, null, true, finished => gameObject.SetActive(false)); }
        private global::PlayerData pd;
        public virtual void Open() { }
}
public class QuestManager : global::UnityEngine.MonoBehaviour { 
        private global::EventRegister sequenceEndEvent;
        private void ShowQuestPromptInternal(global::UnityEngine.GameObject prompt, global::System.Action afterPrompt) { var signal = prompt.GetComponent<global::EventBase>(); signal.ReceivedEvent += afterPrompt; prompt.SetActive(true); }
        public static int Version { get; set; }
}
public class EventBase : global::UnityEngine.MonoBehaviour { 
        public event global::System.Action ReceivedEvent;
}
public enum HeroActionButton { MENU_SUBMIT, MENU_CANCEL, MENU_EXTRA, MENU_SUPER }
public class TriggerEnterEvent : global::UnityEngine.MonoBehaviour { 
        public bool DelayUpdateGrounded;
        public void OnTriggerEnter2D(global::UnityEngine.Collider2D other) { if (ShouldDelay) { enteredWhileInactive.Add(other); if (delayRoutine == null) delayRoutine = StartCoroutine(WaitForNotDelayed()); return; } CallOnTriggerStay2D(other); }
        public void OnTriggerExit2D(global::UnityEngine.Collider2D other) { if (ShouldDelay) { exitedWhileDelayed.Add(other); if (delayRoutine == null) delayRoutine = StartCoroutine(WaitForNotDelayed()); return; } active = false; }
        public void CallOnTriggerStay2D(global::UnityEngine.Collider2D other) { }
        internal bool ShouldDelay { get; set; }
        internal static void ProcessList(global::System.Collections.Generic.List<global::UnityEngine.Collider2D> list, global::System.Action<global::UnityEngine.Collider2D> action) { foreach (var item in list) action(item); list.Clear(); }
        public void Activate() { ProcessList(enteredWhileInactive, OnTriggerEnter2D); isDelayingProcessList = false; ProcessList(exitedWhileDelayed, OnTriggerExit2D); }
        private global::UnityEngine.Coroutine delayRoutine;
        private bool isDelayingProcessList;
        public virtual void OnDisable() { }
        private global::System.Collections.IEnumerator WaitForNotDelayed() { if (!gameObject.activeInHierarchy) yield break; while (ShouldDelay) yield return null; ProcessList(enteredWhileInactive, OnTriggerEnter2D); ProcessList(exitedWhileDelayed, OnTriggerExit2D); delayRoutine = null; }
        private global::System.Collections.Generic.List<global::UnityEngine.Collider2D> enteredWhileInactive;
        private global::System.Collections.Generic.List<global::UnityEngine.Collider2D> exitedWhileDelayed;
        private bool active;
        private global::HeroController hc;
}
public class TubeTravelMap : global::FastTravelMapBase<global::GlobalEnums.TubeTravelLocations> { }
public class StagTravel : FastTravelCutscene { }
public class tk2dCamera : global::UnityEngine.MonoBehaviour { 
        public void UpdateCameraMatrix() { }
        public float ZoomFactor;
}
public class DamageEffectTicker : global::UnityEngine.MonoBehaviour { 
        public int damageAmount = 1;
        private global::HealthManager target;
        public void Update() { if (target != null) target.ApplyExtraDamage(damageAmount); }
}
public class SpellFluke : global::UnityEngine.MonoBehaviour { 
        public void DoDamage() { var hm = target; if (hm == null) return; hm.hp -= damage; }
        private int damage;
        private global::HealthManager target;
}
public class tk2dSpriteCollectionData : global::UnityEngine.MonoBehaviour {
        /// <summary>
        /// In 2D Toolkit, inst is a property that returns the collection to use on the current
        /// platform, which is often the collection itself. Here it is a plain field and stays null
        /// unless something assigns it.
        /// </summary>
        public global::tk2dSpriteCollectionData inst;
        public global::tk2dSpriteDefinition[] spriteDefinitions;
}
public class tk2dBaseSprite : global::UnityEngine.MonoBehaviour { 
        /// <summary>
        /// In 2D Toolkit this returns the definition at the sprite's current id in Collection. This
        /// stub always returns null.
        /// </summary>
        public global::tk2dSpriteDefinition GetCurrentSpriteDef() { return default; }
        /// <summary>
        /// In 2D Toolkit this applies the current definition's material to the renderer. Here it
        /// has an empty body.
        /// </summary>
        public void UpdateMaterial() { }
        public global::tk2dSpriteCollectionData Collection;
}
public class UIManager : global::UnityEngine.MonoBehaviour { 
        public void UIGoToControllerMenu() { menuState = global::GlobalEnums.MainMenuState.CONTROLLER_MENU; }
        public void UIGoToKeyboardMenu() { menuState = global::GlobalEnums.MainMenuState.KEYBOARD_MENU; }
        public void HideCutscenePrompt(bool p0, global::System.Action p1) { }
        public void SetState(global::GlobalEnums.UIState p0) { }
        public global::GlobalEnums.UIState uiState;
        public global::GlobalEnums.MainMenuState menuState;
        public bool IsFadingMenu;
        public static global::UIManager instance { get => _instance; set => _instance = value; }
        public global::MenuAudioController uiAudioPlayer;
        public global::InControl.HollowKnightInputModule inputModule;
        private global::UnityEngine.CanvasGroup modalDimmer;
        public virtual void OnApplicationFocus() { }
        private static global::UIManager _instance;
        private global::CinematicSkipPopup cinematicSkipPopup;
}
public class MaskerBase : global::UnityEngine.MonoBehaviour { 
        private static global::System.Collections.Generic.List<global::MaskerBase> _maskerList;
}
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
public class SlideSurface : global::UnityEngine.MonoBehaviour { 
        private global::HeroController hc;
        private bool isHeroAttached;
        private bool isHeroInside;
        private float jumpGraceTimeLeft;
        private static global::System.Collections.Generic.List<global::SlideSurface> _slideSurfaces = new global::System.Collections.Generic.List<global::SlideSurface>();
        internal void Cancel() { hc.RegainControl(); hc.StartAnimationControl(); hc.AffectedByGravity(true); slideCollider.enabled = true; isHeroAttached = false; }
        private global::UnityEngine.Behaviour slideCollider;
        public virtual void HeroNotInside() { }
        internal void OnTriggerEnter2D(global::UnityEngine.Collider2D collision) { }
        internal void OnTriggerStay2D(global::UnityEngine.Collider2D collision) { if (isHeroAttached) return; hc.RelinquishControl(); hc.StopAnimationControl(); isHeroAttached = true; }
        internal void OnTriggerExit2D(global::UnityEngine.Collider2D collision) { }
        internal void Update() { }
        internal void FixedUpdate() { }
        internal void OnHeroInterrupted() { }
        internal void OnAnimationCompleted() { }
        internal void Detach() { }
        internal void JumpOff() { hc.RelinquishControl(); hc.StopAnimationControl(); isHeroAttached = false; }
        internal void OnEnable() { }
        internal void OnDisable() { }
        internal void OnDestroy() { }
        public static bool IsHeroInside { get; set; }
        public static bool IsHeroSliding { get; set; }
        public static bool IsInJumpGracePeriod { get; set; }
}
public class GenericMessageCanvas : global::UnityEngine.MonoBehaviour { 
        public static bool IsActive;
        public void OkButtonClicked() { }
        public void Hide() { }
        public virtual void ShowInternal(global::System.Action onOk) { global::HeroController.instance.AddInputBlocker(this); okButtonCallback = () => { onOk?.Invoke(); Hide(); }; isActive = true; }
        public virtual void OnDestroy() { }
        private global::System.Action okButtonCallback;
        private bool isActive;
}
public class HeroLockState : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmState State;
        public global::HutongGames.PlayMaker.Fsm Fsm;
        public global::GlobalEnums.HeroLockStates lockStates;
        public bool keepLocked;
        public void Add() { var hero = global::HeroController.instance; hero.RemoveLockStates(lockStates); hero.AddLockStates(lockStates); }
        public void Remove() { var hero = global::HeroController.instance; hero.RemoveLockStates(lockStates); if (keepLocked) hero.AddLockStates(lockStates); }
}
public class CollectableItem : global::UnityEngine.MonoBehaviour { 
        public int CollectedAmount { get; set; }
        public bool CanGetMore() { return default; }
}
public class SimpleShopMenu : global::UnityEngine.MonoBehaviour { 
        public void SetStock() { }
        private int purchasedIndex;
        private int state;
        private int selectedIndex;
        private global::System.Collections.Generic.List<global::ISimpleShopItem> shopItems;
        private global::UISelectionList confirmList;
        private global::UnityEngine.Coroutine transitionStateRoutine;
        private object didPurchase;
        private object owner;
        public virtual void ConfirmNo() { }
}
public class ShopMenuStock : global::UnityEngine.MonoBehaviour { 
        public void HideCurrencyCounters() { }
        private global::System.Collections.Generic.List<global::ShopItemStats> availableStock;
        public virtual void DisplayCurrencyCounters() { }
}
public class ShopSubItemSelection : global::UnityEngine.MonoBehaviour { 
        private global::PlayMakerFSM itemListFsm;
        private float endTimer;
        public virtual void SetItem(global::UnityEngine.GameObject itemObj) { }
        public virtual void Update() { }
        public virtual void OnEnable() { }
}
public class ShopItemStats : global::UnityEngine.MonoBehaviour { }
public class InventoryPaneBase : global::UnityEngine.Component { 
        public virtual void PaneEnd() { }
}
public class DeliveryQuestItem : global::CollectableItem { 
        public void OnCollected() { }
        public void OnTaken() { }
        public void TakeHit() { }
        public static global::System.Collections.Generic.IEnumerable<global::DeliveryQuestItem.ActiveItem> GetActiveItems() { return global::System.Linq.Enumerable.Empty<global::DeliveryQuestItem.ActiveItem>(); }
        public void GetChunkDuration() { }
        public void TakeHitForItem() { }
        public class ActiveItem { 
        public global::DeliveryQuestItem Item;
        public int CurrentCount;
        public int MaxCount;
}
        public virtual void BreakTimedNoEffects() { }
        public static void TakeHit(int hits) { }
        public virtual float GetChunkDuration(int p0) { return default; }
        public static void TakeHitForItem(global::DeliveryQuestItem.ActiveItem p0, bool p1, int p2) { }
}
public class CinematicSkipPopup : global::UnityEngine.MonoBehaviour { }
public class UnlockablePropBase : global::UnityEngine.MonoBehaviour { 
        public void Opened() { }
}
public class Breakable : global::UnityEngine.MonoBehaviour { 
        private global::TrackTriggerObjects silkRange;
        public virtual void Hit(global::HitInstance damageInstance) { if (silkRange != null && !silkRange.IsInside) return; global::HeroController.instance.AddSilk(1, true); }
}
public interface IHitResponder { 
        global::IHitResponder.HitResponse Hit(global::HitInstance p0);
        public struct HitResponse { public global::IHitResponder.Response Response; public static implicit operator HitResponse(global::IHitResponder.Response response) => new HitResponse { Response = response }; public static explicit operator global::IHitResponder.Response(HitResponse response) => response.Response; }
        public enum Response { 
        None,
}
}
public class RangeAttacker : global::UnityEngine.MonoBehaviour { 
        private string customDamageEventRegister;
        internal void OnCustomDamageTriggerEntered(global::UnityEngine.Collider2D collider) { global::EventRegister.SendEvent(customDamageEventRegister, gameObject); }
}
public class RangeAttackGroup : global::UnityEngine.MonoBehaviour { 
        private string customDamageEventRegister;
        internal void OnCustomDamageTriggerEntered(global::UnityEngine.Collider2D collider) { global::EventRegister.SendEvent(customDamageEventRegister, gameObject); }
}
public class HeroPerformanceRegion : global::UnityEngine.MonoBehaviour { 
        public static bool IsPerforming { get; set; }
        public void Start() { }
        public global::HeroPerformanceRegion.AffectedState GetAffectedState(global::UnityEngine.Transform transform, bool ignoreRange) { return default; }
        public global::HeroPerformanceRegion.AffectedState GetAffectedStateWithRadius(global::UnityEngine.Transform transform, float radius) { return default; }
        public bool IsPlayingInRange(global::UnityEngine.Vector2 position, float radius) { return default; }
        public enum AffectedState { 
        ActiveInner,
        ActiveOuter,
        None,
}
        public virtual global::HeroPerformanceRegion.AffectedState InternalGetAffectedRange(global::UnityEngine.Transform p0, bool p1) { return default; }
        public virtual global::HeroPerformanceRegion.AffectedState InternalGetAffectedRangeWithRadius(global::UnityEngine.Transform p0, float p1) { return default; }
        public virtual bool InternalIsInRange(global::UnityEngine.Vector2 p0, float p1) { return default; }
        public virtual void OnDestroy() { }
        public virtual void SetIsPerforming() { }
        private bool isPerforming;
        private global::UnityEngine.AudioSource amplifyAudioSource;
        private global::UnityEngine.AudioSource needolinAudioSource;
        private global::UnityEngine.Animator amplifyEffect;
        private global::UnityEngine.Animator amplifyEffectB;
        private global::UnityEngine.Coroutine amplifyAudioFadeRoutine;
        private global::UnityEngine.Coroutine endAmplifyEffectRoutineA;
        private global::UnityEngine.Coroutine endAmplifyEffectRoutineB;
        private static global::System.Action StartedPerforming;
        private static global::System.Action StoppedPerforming;
        private static global::HeroPerformanceRegion _instance;
}
public class SceneTeleportMap : global::UnityEngine.MonoBehaviour { 
        /// <summary>The rooms a host stands for, by scene name; null until a host sets it.</summary>
        public static global::System.Collections.Generic.Dictionary<string, global::SceneTeleportMap.SceneInfo> Map;
        public static global::System.Collections.Generic.Dictionary<string, global::SceneTeleportMap.SceneInfo> GetTeleportMap() => Map;
        public class SceneInfo { 
        public global::System.Collections.Generic.List<string> TransitionGates;
        public global::GlobalEnums.MapZone MapZone;
}
}
public class SpawnStagMenu : global::UnityEngine.MonoBehaviour { 
        public void SendEvent() { }
        public void OnDestroy() { }
        private global::System.Collections.IEnumerator Start() { global::HeroController.HeroInPosition handler = null; handler = forceDirect => { global::HeroController.instance.heroInPosition -= handler; SendEvent(); }; global::HeroController.instance.heroInPosition += handler; return null; }
}
public class CustomSceneManager : global::UnityEngine.MonoBehaviour {
        // The game's compiler names this method's generated types by its position among the members.
        private byte _member0, _member1, _member2, _member3, _member4, _member5, _member6, _member7, _member8, _member9, _member10, _member11, _member12, _member13, _member14, _member15, _member16, _member17, _member18, _member19, _member20, _member21, _member22, _member23, _member24, _member25, _member26, _member27, _member28, _member29, _member30, _member31, _member32, _member33, _member34, _member35, _member36, _member37, _member38, _member39, _member40, _member41, _member42, _member43, _member44, _member45, _member46, _member47, _member48, _member49, _member50, _member51, _member52, _member53, _member54, _member55, _member56, _member57, _member58, _member59, _member60, _member61, _member62, _member63, _member64, _member65, _member66, _member67, _member68, _member69, _member70, _member71, _member72, _member73, _member74, _member75, _member76, _member77, _member78, _member79, _member80, _member81, _member82, _member83, _member84, _member85, _member86, _member87, _member88, _member89, _member90, _member91, _member92, _member93, _member94, _member95, _member96, _member97, _member98, _member99, _member100, _member101, _member102;
        private void Start() { int pending = 0; global::System.Action position = () => { pending++; enabled = true; }; global::System.Action snapshot = () => { pending--; enabled = true; }; }
 
        public bool IsAudioSnapshotsApplied;
        public int darknessLevel;
        private global::UnityEngine.Audio.AudioMixerSnapshot actorSnapshot;
        private global::UnityEngine.Audio.AudioMixerSnapshot enviroSnapshot;
}
public class FrostRegion : TrackTriggerObjects { 
        public static global::System.Collections.Generic.IEnumerable<global::FrostRegion> FrostRegions;
        public void OnInsideStateChanged() { }
        public void OnDisable() { }
        private float addOnEnter;
}
public class TinkEffect : global::UnityEngine.MonoBehaviour { 
        public void Hit(global::HitInstance damageInstance) { }
        public void TryDoTinkReaction() { }
        public bool TryDoTinkReactionNoDamager(global::UnityEngine.GameObject obj, bool isNailAttack, global::UnityEngine.Vector2 tinkPosition) { return default; }
}
public class NailSlashRecoil : global::UnityEngine.MonoBehaviour { 
        public void HitResponse(global::DamageEnemies.HitResponse response) { }
        private global::HeroController heroCtrl;
}
public class CollisionEnterEvent : global::UnityEngine.MonoBehaviour { 
        public void OnCollisionEnter2D() { }
        public void OnCollisionStay2D() { }
        public void OnCollisionExit2D() { }
}
public class SendEventToRegisterOnTriggerEnter : global::UnityEngine.MonoBehaviour { 
        private string sendEvent;
        private global::UnityEngine.LayerMask allowLayers;
        public virtual void OnTriggerEnter2D(global::UnityEngine.Collider2D p0) { }
}
public class InventoryItemManager : global::UnityEngine.MonoBehaviour { 
        public bool IsActionsBlocked { get; set; }
}
public class MusicCue : global::UnityEngine.MonoBehaviour { 
        public string OriginalMusicEventName;
}
public class CogMultiHitter : global::UnityEngine.MonoBehaviour { 
        private double canDamageTime;
        public virtual void DamageHeroDirectly(global::HeroController p0) { }
        public virtual void OnTriggerEnter2D(global::UnityEngine.Collider2D p0) { }
}
public class EnemyHitEffectsProfile : global::UnityEngine.MonoBehaviour { 
        public enum EffectsTypes { }
}
public class LineOfSightDetector : global::UnityEngine.Component { 
        public virtual void Update() { }
}
public class UISelectionList : global::UnityEngine.Component { 
        public void SetActive(bool p0) { }
        private bool isActive;
        private global::System.Collections.Generic.List<global::UISelectionListItem> listItems;
}
public class InvulnerablePulse : global::UnityEngine.MonoBehaviour { 
        public void StopInvulnerablePulse() { }
}
public class LoadingCanvas : global::UnityEngine.MonoBehaviour { 
        public void Update() { }
        private global::LoadingSpinner defaultLoadingSpinner;
}
public class LoadingSpinner : global::UnityEngine.MonoBehaviour { 
        public float DisplayDelay { get; set; }
}
public class HeroDownAttack : global::UnityEngine.Component { 
        public void ContinueBounceTrigger() { if (bounceDamager != null) bounceDamager.SetCooldown(0.25f); }
        private global::DamageHero bounceDamager;
        public void OnTriggerEnter2D() { }
        public void OnAttackStarting() { }
        public void OnHitResponded() { }
        public void OnEndedDamage() { }
        private global::HeroController hc;
}
public class NailAttackBase : global::UnityEngine.MonoBehaviour { 
        public global::DamageEnemies EnemyDamager;
        public bool IsDamagerActive;
        private global::HeroController hc;
}
public class Downspike : global::UnityEngine.MonoBehaviour { 
        public void QueueBounce() { }
        public void TryDownBounce() { }
        public void OnAnimationEventTriggered() { }
        private global::HeroController heroCtrl;
}
public interface ISimpleShopItem { 
        int GetCost();
}
public enum AttackToolBinding { Neutral, Up, Down }
public class CurrencyManager : global::UnityEngine.MonoBehaviour { 
        public static void AddGeo(int p0) { }
        public static void ToZero() { for (int i = 0; i < currencyQueue.Length; i++) currencyQueue[i].Reset(); }
        internal void LateUpdate() { for (int i = 0; i < currencyQueue.Length; i++) { var queue = currencyQueue[i]; if (queue.amount == 0) continue; ProcessCurrency(queue.amount, (global::CurrencyType)i, queue.showCounter); queue.Reset(); } }
        public static int GetCurrencyAmount(global::CurrencyType p0) { var data = global::PlayerData.instance; return p0 == global::CurrencyType.Money ? data.geo : data.ShellShards; }
        private static void ProcessCurrency(int amount, global::CurrencyType type, bool showCounter) { if (amount > 0) ProcessAddCurrency(amount, type, showCounter); else ProcessTakeCurrency(-amount, type, showCounter); }
        public static void ChangeCurrency(int amount, global::CurrencyType type, bool showCounter) { var queue = currencyQueue[(int)type]; queue.amount += amount; queue.showCounter |= showCounter; }
        public static void ProcessTakeCurrency(int amount, global::CurrencyType type, bool showCounter) { global::CurrencyCounter.RefreshStartCount(type); var data = global::PlayerData.instance; if (type == global::CurrencyType.Money) data.TakeGeo(amount); else data.TakeShards(amount); }
        public static void ProcessAddCurrency(int amount, global::CurrencyType type, bool showCounter) { global::CurrencyCounter.RefreshStartCount(type); var data = global::PlayerData.instance; if (type == global::CurrencyType.Money) data.AddGeo(amount); else data.AddShards(amount); }
        private static CurrencyQueue[] currencyQueue = { new CurrencyQueue(), new CurrencyQueue() };
        private class CurrencyQueue { public int amount; public bool showCounter; public void Reset() { amount = 0; showCounter = false; } }
}
public class BossSequenceController : global::UnityEngine.MonoBehaviour { 
        public static bool BoundShell;
}
public static class DirectionUtils { 
        public static object GetCardinalDirection(float p0) { return default; }
}
public class ToolTutorialMsg : global::UnityEngine.MonoBehaviour { 
        public static void Spawn(global::ToolItem tool, global::System.Action onComplete) { }
}
public class SkillGetMsg : global::UnityEngine.MonoBehaviour { }
public class PowerUpGetMsg : global::UnityEngine.MonoBehaviour { }
public class ToolCrestUIMsg : global::UnityEngine.MonoBehaviour { }
public class ExtraToolSlotUIMsg : global::UnityEngine.MonoBehaviour { }
public class UIMsgBase<T> : global::UnityEngine.MonoBehaviour {
        // The game's compiler names this method's generated types by its position among the members.
        private byte _member0, _member1, _member2, _member3, _member4, _member5, _member6, _member7, _member8, _member9;
        private global::System.Collections.IEnumerator DoMsg() { yield return this; }
 }
public class WorldRumbleManager : global::UnityEngine.MonoBehaviour { 
        public void AddPreventer(global::UIMsgProxy p0) { }
        public void RemovePreventer(global::UIMsgProxy p0) { }
}
public class FastTravelMapButton : global::FastTravelMapButtonBase<global::GlobalEnums.FastTravelLocations> { }
public class FastTravelMapButtonBase<T> : global::UnityEngine.MonoBehaviour { 
        private global::FastTravelMapBase<T> parentMap;
        private T targetLocation;
}
public class TubeTravelMapButton : global::FastTravelMapButtonBase<global::GlobalEnums.TubeTravelLocations> { }
public class ObjectPool : global::UnityEngine.MonoBehaviour { 
        public static void Recycle(global::UnityEngine.GameObject p0) { }
        public void RecycleProcess(global::UnityEngine.GameObject obj) { obj.SetActive(false); }
        private static void ActivateSpawningObject(global::UnityEngine.GameObject obj, bool activeRecycler) { obj.SetActive(true); }
        public static global::UnityEngine.GameObject Spawn(global::UnityEngine.GameObject prefab, global::UnityEngine.Transform parent, global::UnityEngine.Vector3 position, global::UnityEngine.Quaternion rotation, bool stealActiveSpawned) { global::UnityEngine.GameObject result; if (pooled.TryGetValue(prefab, out var stack) && stack.Count > 0) { result = stack.Pop(); ActivateSpawningObject(result, true); } else { result = global::UnityEngine.Object.Instantiate(prefab, position, rotation, parent); ActivateSpawningObject(result, false); } return result; }
        private static readonly global::System.Collections.Generic.Dictionary<global::UnityEngine.GameObject, global::System.Collections.Generic.Stack<global::UnityEngine.GameObject>> pooled = new global::System.Collections.Generic.Dictionary<global::UnityEngine.GameObject, global::System.Collections.Generic.Stack<global::UnityEngine.GameObject>>();
}
/// <summary>The hero's invincibility sources: invincible while any is held.</summary>
public static class HeroInvincibilitySource {
        private static global::System.Collections.Generic.HashSet<global::UnityEngine.Object> UNITY_SOURCES = new global::System.Collections.Generic.HashSet<global::UnityEngine.Object>();
        private static global::System.Collections.Generic.HashSet<object> MANAGED_SOURCES = new global::System.Collections.Generic.HashSet<object>();
        public static bool IsActive => UNITY_SOURCES.Count > 0 || MANAGED_SOURCES.Count > 0;
        public static void Add(object source) { MANAGED_SOURCES.Add(source); }
        public static void Add(global::UnityEngine.Object source) { UNITY_SOURCES.Add(source); }
        public static bool Remove(object source) => MANAGED_SOURCES.Remove(source);
        public static bool Remove(global::UnityEngine.Object source) => UNITY_SOURCES.Remove(source);
}
public class RequestFadeSceneIn : global::UnityEngine.MonoBehaviour {
        private global::System.Collections.IEnumerator Start() { yield return this; }
}
public class ShopOwnerBase : global::UnityEngine.MonoBehaviour { 
        public global::UnityEngine.GameObject ShopObject { get; set; }
        private static global::ShopMenuStock _spawnedShop;
}
public class ToolPin : global::UnityEngine.MonoBehaviour {
        public void CheckPoison() { }
}
public class ToolRing : global::UnityEngine.MonoBehaviour {
        public void CheckPoison() { }
}
public class ToolBoomerang : global::UnityEngine.MonoBehaviour {
        public void CheckPoison() { }
}
public class ClockworkHatchlingDummy : global::UnityEngine.MonoBehaviour {
        public void CheckPoison() { }
}
public class ClockworkHatchling : global::UnityEngine.MonoBehaviour {
        public void RecordPoisonStatus() { }
        public void CheckPoison() { }
        public void OnEquippedStateChanged() { }
}
public class SimpleProjectile : global::UnityEngine.MonoBehaviour {
        public void OnEnable() { }
}
public class PoisonPouchEventCaller : global::UnityEngine.MonoBehaviour {
        public void OnEnable() { }
}
public class PoisonTintBase : global::UnityEngine.MonoBehaviour { 
        public virtual void UpdatePoison() { }
}
public class HeroNailImbuement : global::UnityEngine.Component {
        // The game's compiler names this method's generated types by its position among the members.
        private byte _member0, _member1, _member2, _member3, _member4, _member5, _member6, _member7, _member8, _member9, _member10;
        private void Awake() { global::System.Action refresh = () => name = name; refresh(); }
        public void SetElement() { }
        public void Update() { }
}
public class ScreenFlashLifeblood : global::HutongGames.PlayMaker.FsmStateAction { public override void OnEnter() { } }
public class DialogueYesNoBox : global::UnityEngine.MonoBehaviour { 
        private object _instance;
        public object InactiveYesText { get => global::CurrencyManager.GetCurrencyAmount(global::CurrencyType.Money) < cost ? inactiveYesText : null; set => inactiveYesText = value; }
        private object inactiveYesText;
        private int cost;
        private global::System.Collections.IEnumerator Open() { yield return this; }
        public void ForceClose() { }
}
public class InteractEvents : InteractableBase { 
        public void EndInteraction() { }
}
public class FastTravelScenes : global::UnityEngine.MonoBehaviour { 
        public static string GetSceneName(global::GlobalEnums.FastTravelLocations p0) { return default; }
}
public class ManagerSingleton<T> : global::UnityEngine.MonoBehaviour { 
        
        public static T UnsafeInstance { get; set; }
}
public class CameraLockArea : global::TrackTriggerObjects { 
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
        private static bool waitingToUnpause;
        public virtual void ApplyMusicCue(global::MusicCue p0, float p1, float p2, bool p3) { }
}
public class YesNoAction : global::HutongGames.PlayMaker.FsmStateAction {
        public void OnEnter() { }
}
public class QuestYesNoBox : global::UnityEngine.Component {
        public void Open() { }
        public void ForceClose() { }
}
public static class HeroUtility { 
        public static void CancelCancellables() { }
        private static global::UniqueList<global::ICancellable> cancellables;
}
public static class ObjectPoolExtensions { 
        public static void Recycle(global::UnityEngine.GameObject p0) { }
        public static T Spawn<T>(this T prefab) where T : global::UnityEngine.Component => global::UnityEngine.Object.Instantiate(prefab);
}
public class SilkChunk : global::UnityEngine.MonoBehaviour {
        private global::UnityEngine.GameObject acidUseEffect;
        private global::UnityEngine.GameObject maggotUseEffect;
        private global::UnityEngine.GameObject voidUseEffect;
        private global::UnityEngine.GameObject cursedBurstEffect;
        private global::UnityEngine.GameObject wispUseEffect;
        private global::UnityEngine.GameObject drainEffect;
}
public class PlayParticleEffects : global::UnityEngine.MonoBehaviour { 
        private object particleEffects;
}
public class RadialHudIcon : global::UnityEngine.MonoBehaviour {
        private global::UnityEngine.GameObject icon;
        private global::UnityEngine.GameObject radialImage;
        private global::UnityEngine.GameObject radialImageBg;
}
public class ToolHudIcon : global::UnityEngine.MonoBehaviour {
        private global::UnityEngine.GameObject skillZapIcon;
}
public class HudCanvas : global::UnityEngine.MonoBehaviour { 
        public static bool IsVisible;
}
public class HudGlobalHide : global::UnityEngine.MonoBehaviour { 
        public static bool IsHidden;
}
public class SaveGameData {
        public global::PlayerData playerData;
        public global::SceneData sceneData;
        public SaveGameData(global::PlayerData playerData, global::SceneData sceneData) { this.playerData = playerData; this.sceneData = sceneData; }
}
public class SceneData { }
public class InventoryItemToolManager : global::UnityEngine.MonoBehaviour { 
        public bool CanChangeEquips() { return default; }
}
public class CurrencyObjectBase : global::UnityEngine.MonoBehaviour { 
        public void HandleHeroEnter(global::UnityEngine.Collider2D collision) { }
}
public class HitTaker : global::UnityEngine.MonoBehaviour { 
        public void Hit(global::HitInstance damageInstance) { }
}
public class HealthFlyer : global::UnityEngine.MonoBehaviour { 
        public void Hit(global::HitInstance damageInstance) { }
}
public class SilkcatcherPlant : global::UnityEngine.MonoBehaviour { 
        public void Hit(global::HitInstance damageInstance) { Destroy(); }
        public int silkAmount = 1;
        private void Destroy() { global::HeroController.instance.AddSilk(silkAmount, true); gameObject.SetActive(false); }
}
public class ThreadSpinner : global::UnityEngine.MonoBehaviour { 
        public virtual void Hit(global::HitInstance damageInstance) { StartCoroutine(Spin()); }
        private global::System.Collections.IEnumerator Spin() { yield return null; global::HeroController.instance.AddSilk(1, false); }
}
public class GrassCut : global::UnityEngine.MonoBehaviour { 
        public void ShouldCut(global::UnityEngine.Collider2D collision) { }
}
public class BellBench : global::UnityEngine.MonoBehaviour { 
        public void Start() { }
}
public class VibrationManager : global::UnityEngine.MonoBehaviour { 
        public static global::VibrationManager.VibrationSettings VibrationSetting;
        public enum VibrationSettings { NoVibration, Off }
        public global::VibrationMixer GetMixer() { return default; }
        public void StopAllVibration() { }
        public void StopAllVibrationsWithTag(string tag) { }
}
public class AnimatorStateVibration : global::UnityEngine.MonoBehaviour { 
        public void OnStateEnter(global::UnityEngine.Animator animator) { }
        public void OnStateExit(global::UnityEngine.Animator animator) { }
        public void OnStateUpdate(global::UnityEngine.Animator animator) { }
}
public class CameraOffsetArea : global::UnityEngine.MonoBehaviour { 
        public void OnTriggerEnter2D(global::UnityEngine.Collider2D collision) { }
        public void OnTriggerExit2D(global::UnityEngine.Collider2D collision) { }
}
public class NailSlash : global::UnityEngine.MonoBehaviour { 
        public void QueueBounce() { }
        public void DownBounce() { }
        public void DoDownspikeBounce() { }
        public virtual void OnTriggerEnter2D() { }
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
/// <summary>
/// Unlike 2D Toolkit, where a frame is a plain serializable class that also carries trigger and
/// event fields, this stub makes it a MonoBehaviour with only the collection and sprite id.
/// </summary>
public class tk2dSpriteAnimationFrame : global::UnityEngine.MonoBehaviour { 
        public global::tk2dSpriteCollectionData spriteCollection;
        public int spriteId;
}
public class BounceShared : global::UnityEngine.MonoBehaviour { 
        private static int pullingCount;
        private static int controlVersion;
        private static int animationVersion;
}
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
public class MenuSelectable : global::UnityEngine.MonoBehaviour {
        private global::System.Collections.IEnumerator ValidateDeselect() { var input = global::GameManager.instance.inputHandler; yield return null; while (!input.acceptingInput) yield return null; if (input.acceptingInput && global::UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == gameObject) deselected = true; }
        private bool deselected;
}
public class MenuAudioController : global::UnityEngine.MonoBehaviour { 
        public void PlaySelect() { }
        public void PlaySubmit() { }
        public void PlayCancel() { }
        public void PlaySlider() { }
        public void PlayPause() { }
        public void PlayUnpause() { }
}
public class ComponentSingleton<T> : global::UnityEngine.MonoBehaviour { 
        private static T s_Instance;
}
public class CollectableItemManager : global::UnityEngine.MonoBehaviour { 
        public static int Version { get; set; }
}
public class OpeningSequence : global::UnityEngine.MonoBehaviour { 
        public global::System.Collections.IEnumerator StartAsync() { var cameras = global::GameCameras.SilentInstance; cameras.OnCinematicBegin(); yield return null; cameras.OnCinematicEnd(); }
        public global::System.Collections.IEnumerator StartSync() { var cameras = global::GameCameras.SilentInstance; cameras.OnCinematicBegin(); yield return null; cameras.OnCinematicEnd(); }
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
public class SimpleShopMenuOwner : global::UnityEngine.MonoBehaviour { 
        public virtual void ClosedMenu(bool p0, int p1) { }
}
public class BreakableHolder : global::UnityEngine.MonoBehaviour { }
public class ChainInteraction : global::UnityEngine.MonoBehaviour { }
public class HitResponse : global::UnityEngine.MonoBehaviour { }
public class HeroVibrationController : global::UnityEngine.MonoBehaviour { }
public class VibrationPlayer : global::UnityEngine.MonoBehaviour { }
public class Trigger2dEventV2 : global::UnityEngine.MonoBehaviour { 
        public global::HutongGames.PlayMaker.Fsm fsm;
        public global::HutongGames.PlayMaker.FsmEvent sendEvent;
        public virtual void TriggerEnter2D(global::UnityEngine.Collider2D other) { if (other != null) fsm.Event(sendEvent); }
        public virtual void TriggerStay2D(global::UnityEngine.Collider2D other) { if (other != null) fsm.Event(sendEvent); }
}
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
