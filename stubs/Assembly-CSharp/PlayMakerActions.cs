// Stand-in for the game's and PlayMaker's FSM actions (HutongGames.PlayMaker.Actions): only the members the plug-in calls; no game logic.
#pragma warning disable
namespace HutongGames.PlayMaker.Actions {
public class TryReplenishTools : global::HutongGames.PlayMaker.FsmStateAction { 
        public object IsTrue { get; set; }
}
public class GetPlayerDataInt : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString intName;
        public global::UnityEngine.GameObject storeValue;
        public override void OnEnter() { }
}
public class SendEventByName : global::HutongGames.PlayMaker.FsmStateAction { 
        public override void OnEnter() { }
        public global::HutongGames.PlayMaker.FsmString sendEvent;
        public global::HutongGames.PlayMaker.FsmFloat delay;
        public global::HutongGames.PlayMaker.FsmEventTarget eventTarget;
}
public class HeroControllerMethods : global::HutongGames.PlayMaker.FsmStateAction { 
        public enum Method { AcquireControl, RegainControl, Unlock }
        public Method method;
        /// <summary>
        /// Calls nothing on the hero here, while the game's action calls the chosen method on
        /// HeroController.
        /// </summary>
        public override void OnEnter() { }
        public override void OnUpdate() { }
        public void SendMethod() { }
        
        private global::HeroController heroController;
        private bool hasHero;
}
public class EndDialogue : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmBool ReturnControl;
        public override void OnEnter() { var npc = Fsm.GameObject != null ? Fsm.GameObject.GetComponent<global::PlayMakerNPC>() : null; if (npc == null) { Finish(); return; } if (ReturnControl.Value) { npc.CloseDialogueBox(true, true, null); Finish(); } else { npc.CloseDialogueBox(false, false, null); Finish(); } if (Finished) return; Finish(); }
}
public class CreateObject : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmGameObject storeObject;
        public global::HutongGames.PlayMaker.FsmGameObject spawnPoint;
        public global::HutongGames.PlayMaker.FsmVector3 position;
        public global::HutongGames.PlayMaker.FsmVector3 rotation;
        public global::HutongGames.PlayMaker.FsmGameObject gameObject;
        /// <summary>
        /// Uses the spawn point's position alone, and rotation.Value always sets the rotation.
        /// PlayMaker's CreateObject adds position to the spawn point as an offset and, when
        /// rotation is unset, takes the spawn point's rotation.
        /// </summary>
        public override void OnEnter() { var prefab = gameObject.Value; if (prefab != null) { var at = spawnPoint.Value != null ? spawnPoint.Value.transform.position : position.Value; storeObject.Value = global::UnityEngine.Object.Instantiate(prefab, at, global::UnityEngine.Quaternion.Euler(rotation.Value)); } Finish(); }
}
public class OpenFastTravelUI : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmEnum StoreLocation;
        public global::HutongGames.PlayMaker.FsmGameObject SpawnedUI;
        public global::HutongGames.PlayMaker.FsmEvent ClosedEvent;
        public global::HutongGames.PlayMaker.FsmObject StoreDestinationTune;
        private global::FastTravelMap spawnedMap;
        private void OnLocationConfirmed(global::GlobalEnums.FastTravelLocations location) { StoreLocation.Value = location; }
        private void OnPaneClosed() { Fsm.Event(ClosedEvent); Finish(); }
        public override void OnEnter() { spawnedMap.LocationConfirmed += OnLocationConfirmed; spawnedMap.PaneClosed += OnPaneClosed; }
}
public class FindGameObject : global::HutongGames.PlayMaker.FsmStateAction { 
        public void Find() { }
        public global::HutongGames.PlayMaker.FsmString withTag;
        public global::HutongGames.PlayMaker.FsmGameObject store;
        public global::HutongGames.PlayMaker.FsmString objectName;
}
public class ActivateGameObject : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmBool activate;
        public virtual void DoActivateGameObject() { var go = Fsm.GetOwnerDefaultTarget(gameObject); if (go != null) go.SetActive(activate.Value); }
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
}
public class OpenTubeTravelMap : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmEnum StoreLocation;
        private global::TubeTravelMap spawnedMap;
        private void OnLocationConfirmed(global::GlobalEnums.TubeTravelLocations location) { StoreLocation.Value = location; }
        private void OnPaneClosed() { Finish(); }
        public override void OnEnter() { spawnedMap.LocationConfirmed += OnLocationConfirmed; spawnedMap.PaneClosed += OnPaneClosed; }
}
public class WaitForHeroInPosition : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmEvent sendEvent;
        public virtual void OnExit() { }
        public void OnEnter() { }
}
public class WaitForSceneAudioSnapshotsApplied : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmEvent SendEvent;
        public void OnEnter() { }
}
public class SendEventToRegister : global::HutongGames.PlayMaker.FsmStateAction { 
        public override void OnEnter() { }
        public global::HutongGames.PlayMaker.FsmString eventName;
}
public class GetShopObject : global::HutongGames.PlayMaker.FsmStateAction { 
        public void DoAction() { }
        public global::HutongGames.PlayMaker.FsmGameObject StoreObject;
}
public class AutoEquipTool : global::HutongGames.PlayMaker.FsmStateAction {
        public global::ToolItem tool;
        public override void OnEnter() { if (tool != null) global::ToolItemManager.AutoEquip(tool); Finish(); }
}
public class AddTempStatusVignette : global::HutongGames.PlayMaker.FsmStateAction { 
        public override void OnEnter() { var vignette = global::StatusVignette.GetInstance(); if (vignette != null) vignette.AddTempStatus(); Finish(); }
        public global::StatusVignette.StatusTypes status;
        public global::HutongGames.PlayMaker.FsmFloat duration;
}
public class SetPosition : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmFloat x;
        public global::HutongGames.PlayMaker.FsmVector3 vector;
        /// <summary>
        /// Never reads x, while PlayMaker's SetPosition starts from vector and writes x over its x
        /// component when x is set.
        /// </summary>
        public virtual void DoSetPosition() { var go = Fsm.GetOwnerDefaultTarget(gameObject); if (go == null) return; if (space == global::UnityEngine.Space.World) go.transform.position = vector.Value; else go.transform.localPosition = vector.Value; }
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        public global::UnityEngine.Space space;
}
public class DamageHeroDirectly : global::HutongGames.PlayMaker.FsmStateAction { 
        public object damager;
        public global::HutongGames.PlayMaker.FsmInt damageAmount;
        public bool spikeHazard;
        public bool sinkHazard;
        public override void OnEnter() { var hero = global::HeroController.instance; if (hero == null) { Finish(); return; } hero.TakeDamage(Fsm.GameObject, global::GlobalEnums.CollisionSide.bottom, damageAmount.Value, global::GlobalEnums.HazardType.ENEMY, null, false); Finish(); }
}
public class GetHero : global::HutongGames.PlayMaker.FsmStateAction { 
        public override void OnEnter() { storeResult.Value = global::HeroController.instance.gameObject; Finish(); }
        public global::HutongGames.PlayMaker.FsmGameObject storeResult;
}
public class Tk2dPlayAnimation : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString clipName;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        private void _getSprite() { var go = Fsm.GetOwnerDefaultTarget(gameObject); if (go != null) _sprite = go.GetComponent<global::tk2dSpriteAnimator>(); }
        private global::tk2dSpriteAnimator _sprite;
}
public class Tk2dPlayAnimationV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString clipName;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        private void _getSprite() { var go = Fsm.GetOwnerDefaultTarget(gameObject); if (go != null) _sprite = go.GetComponent<global::tk2dSpriteAnimator>(); }
        private global::tk2dSpriteAnimator _sprite;
}
public class AudioPlayerOneShotSingle : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmObject audioClip;
        public global::HutongGames.PlayMaker.FsmGameObject audioPlayer;
        public global::HutongGames.PlayMaker.FsmFloat volume;
}
public class AudioPlayerOneShotSingleV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmObject audioClip;
        public global::HutongGames.PlayMaker.FsmGameObject audioPlayer;
        public global::HutongGames.PlayMaker.FsmFloat volume;
}
public class AudioPlay : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmObject oneShotClip;
        public global::HutongGames.PlayMaker.FsmFloat volume;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
}
public class AudioPlaySimple : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmObject oneShotClip;
        public global::HutongGames.PlayMaker.FsmFloat volume;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
}
public class AudioPlaySimpleV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmObject oneShotClip;
        public global::HutongGames.PlayMaker.FsmFloat volume;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
}
public class AudioPlayV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmObject oneShotClip;
        public global::HutongGames.PlayMaker.FsmFloat volume;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
}
public class AudioPlayRandomSingle : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmObject audioClip;
        public global::HutongGames.PlayMaker.FsmGameObject gameObject;
}
public class CallMethodProper : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString behaviour;
        public global::HutongGames.PlayMaker.FsmString methodName;
        public object[] parameters;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        /// <summary>
        /// Only looks up the component named by behaviour; methodName and parameters are never
        /// used, so no method runs, unlike the game's action, which calls that method on the
        /// component.
        /// </summary>
        public virtual void DoMethodCall() { var go = Fsm.GetOwnerDefaultTarget(gameObject); if (go == null) return; component = go.GetComponent(behaviour.Value); }
        private object component;
}
public class SendMessage : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::FunctionCall functionCall;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        /// <summary>
        /// Sends the function name alone with Unity's default options, so functionCall's argument
        /// is dropped and a missing receiver is logged as an error. PlayMaker's SendMessage passes
        /// the argument and follows its own delivery and options fields.
        /// </summary>
        public virtual void DoSendMessage() { var go = Fsm.GetOwnerDefaultTarget(gameObject); if (go == null) return; go.SendMessage(functionCall.FunctionName); }
}
public class SetPlayerDataBool : global::HutongGames.PlayMaker.FsmStateAction { }
public class CheckIfToolEquipped : global::HutongGames.PlayMaker.FsmStateAction {
        public bool IsTrue { get; set; }
}
/// <summary>The animation-event actions' callbacks, which each action registers on its sprite in OnEnter.</summary>
public abstract class Tk2dAnimationEventsAction : global::HutongGames.PlayMaker.FsmStateAction {
        public global::HutongGames.PlayMaker.FsmEvent animationTriggerEvent;
        protected void AnimationEventDelegate(global::tk2dSpriteAnimator sprite, global::tk2dSpriteAnimationClip clip, int frame) { Fsm.Event(animationTriggerEvent); }
        /// <summary>
        /// Completion only finishes the action, while the game's play-with-events actions also send
        /// their animationCompleteEvent, which this stub never sends.
        /// </summary>
        protected void AnimationCompleteDelegate(global::tk2dSpriteAnimator sprite, global::tk2dSpriteAnimationClip clip) { Finish(); }
}
public class Tk2dPlayAnimationWithEvents : Tk2dAnimationEventsAction { 
        public global::HutongGames.PlayMaker.FsmString clipName;
        public global::HutongGames.PlayMaker.FsmEvent animationCompleteEvent;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        private global::tk2dSpriteAnimator _sprite;
        private void _getSprite() { var go = Fsm.GetOwnerDefaultTarget(gameObject); if (go != null) _sprite = go.GetComponent<global::tk2dSpriteAnimator>(); }
        public override void OnEnter() { _getSprite(); if (_sprite == null) { Finish(); return; } _sprite.AnimationEventTriggered += AnimationEventDelegate; _sprite.AnimationCompleted += AnimationCompleteDelegate; _sprite.Play(clipName.Value); }
        public override void OnUpdate() { }
}
/// <summary>
/// Sets no velocity in this stub, while PlayMaker's SetVelocity2d writes the Rigidbody2D velocity,
/// and repeats it each frame when everyFrame is set.
/// </summary>
public class SetVelocity2d : global::HutongGames.PlayMaker.FsmStateAction { 
        public bool everyFrame;
}
/// <summary>
/// Keeps no timer in this stub, while PlayMaker's Wait sends finishEvent once time seconds have
/// passed.
/// </summary>
public class Wait : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmFloat time;
        public global::HutongGames.PlayMaker.FsmEvent finishEvent;
}
/// <summary>
/// Starts no transition in this stub, while the game's action begins loading sceneName at
/// entryGateName.
/// </summary>
public class BeginSceneTransition : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString sceneName;
        public global::HutongGames.PlayMaker.FsmString entryGateName;
}
public class Trigger2dEvent : global::HutongGames.PlayMaker.FsmStateAction {
        public global::HutongGames.PlayMaker.FsmEvent sendEvent;
        /// <summary>
        /// Both handlers are empty here, while PlayMaker's Trigger2dEvent sends sendEvent when a
        /// matching trigger contact occurs.
        /// </summary>
        public void TriggerEnter2D(global::UnityEngine.Collider2D other) { }
        public void TriggerStay2D(global::UnityEngine.Collider2D other) { }
}
public class Tk2dPlayAnimationWithEventsV2 : Tk2dAnimationEventsAction { 
        public global::HutongGames.PlayMaker.FsmString clipName;
        public global::HutongGames.PlayMaker.FsmEvent animationCompleteEvent;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        private global::tk2dSpriteAnimator _sprite;
        private void _getSprite() { var go = Fsm.GetOwnerDefaultTarget(gameObject); if (go != null) _sprite = go.GetComponent<global::tk2dSpriteAnimator>(); }
        public override void OnEnter() { _getSprite(); if (_sprite == null) { Finish(); return; } _sprite.AnimationEventTriggered += AnimationEventDelegate; _sprite.AnimationCompleted += AnimationCompleteDelegate; _sprite.Play(clipName.Value); }
        public override void OnUpdate() { }
}
public class Tk2dPlayAnimationWithEventsV3 : Tk2dAnimationEventsAction { 
        public global::HutongGames.PlayMaker.FsmString clipName;
        public global::HutongGames.PlayMaker.FsmEvent animationCompleteEvent;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        private global::tk2dSpriteAnimator _sprite;
        private void _getSprite() { var go = Fsm.GetOwnerDefaultTarget(gameObject); if (go != null) _sprite = go.GetComponent<global::tk2dSpriteAnimator>(); }
        public override void OnEnter() { _getSprite(); if (_sprite == null) { Finish(); return; } _sprite.AnimationEventTriggered += AnimationEventDelegate; _sprite.AnimationCompleted += AnimationCompleteDelegate; _sprite.Play(clipName.Value); }
        public override void OnUpdate() { if (_sprite != null && _sprite.CurrentClip != null && replayClip) _sprite.Play(_sprite.CurrentClip); }
        public bool replayClip;
}
public class Tk2dWatchAnimationEvents : Tk2dAnimationEventsAction {
        private global::tk2dSpriteAnimator _sprite;
        public override void OnEnter() { _sprite = Fsm.GameObject != null ? Fsm.GameObject.GetComponent<global::tk2dSpriteAnimator>() : null; if (_sprite == null) { Finish(); return; } _sprite.AnimationEventTriggered += AnimationEventDelegate; _sprite.AnimationCompleted += AnimationCompleteDelegate; }
        public override void OnUpdate() { }
}
public class Tk2dWatchAnimationEventsV2 : Tk2dAnimationEventsAction {
        private global::tk2dSpriteAnimator _sprite;
        public override void OnEnter() { _sprite = Fsm.GameObject != null ? Fsm.GameObject.GetComponent<global::tk2dSpriteAnimator>() : null; if (_sprite == null) { Finish(); return; } _sprite.AnimationEventTriggered += AnimationEventDelegate; _sprite.AnimationCompleted += AnimationCompleteDelegate; }
        public override void OnUpdate() { }
}
public class Tk2dWatchAnimationEventsV3 : Tk2dAnimationEventsAction {
        private global::tk2dSpriteAnimator _sprite;
        public override void OnEnter() { _sprite = Fsm.GameObject != null ? Fsm.GameObject.GetComponent<global::tk2dSpriteAnimator>() : null; if (_sprite == null) { Finish(); return; } _sprite.AnimationEventTriggered += AnimationEventDelegate; _sprite.AnimationCompleted += AnimationCompleteDelegate; }
        public override void OnUpdate() { }
}
public class Tk2dPlayAnimationWait : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString ClipName;
        public global::HutongGames.PlayMaker.FsmEvent AnimationCompleteEvent;
        private void GetSprite() { var go = Fsm.GetOwnerDefaultTarget(gameObject); if (go != null) _sprite = go.GetComponent<global::tk2dSpriteAnimator>(); }
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        private global::tk2dSpriteAnimator _sprite;
}
public class Tk2dPlayAnimationWaitV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString ClipName;
        public global::HutongGames.PlayMaker.FsmEvent AnimationCompleteEvent;
        private void GetSprite() { var go = Fsm.GetOwnerDefaultTarget(gameObject); if (go != null) _sprite = go.GetComponent<global::tk2dSpriteAnimator>(); }
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        private global::tk2dSpriteAnimator _sprite;
}
public class ScreenFader : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmFloat duration;
}
public class QueueMemoryFullHeal : global::HutongGames.PlayMaker.FsmStateAction { 
        public override void OnEnter() { }
}
public class ListenForInventory : global::HutongGames.PlayMaker.FsmStateAction {
        public void OnUpdate() { }
}
public class ListenForInventoryShortcut : global::HutongGames.PlayMaker.FsmStateAction {
        public void OnUpdate() { }
}
public class CreateObjectV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public override void OnEnter() { }
}
public class RunFSM : global::HutongGames.PlayMaker.FsmStateAction {
        public global::HutongGames.PlayMaker.FsmTemplateControl fsmTemplateControl;
        private global::HutongGames.PlayMaker.Fsm runFsm;
        public override void Awake() { runFsm = Fsm.CreateSubFsm(fsmTemplateControl); }
}
public class ArrayForEach : global::HutongGames.PlayMaker.FsmStateAction {
        public global::HutongGames.PlayMaker.FsmTemplateControl fsmTemplateControl;
        private global::HutongGames.PlayMaker.Fsm runFsm;
        public override void Awake() { runFsm = Fsm.CreateSubFsm(fsmTemplateControl); }
}
public class HeroRelinquishControlDynamic : global::HutongGames.PlayMaker.FsmStateAction { 
        public override void OnEnter() { }
        public override void OnUpdate() { }
        public void OnExit() { }
}
public class SetHeroStunned : global::HutongGames.PlayMaker.FsmStateAction { 
        public override void OnEnter() { }
        public void OnExit() { }
}
public class AddHeroInputBlocker : global::HutongGames.PlayMaker.FsmStateAction {
        public void OnEnter() { }
}
public class RemoveHeroInputBlocker : global::HutongGames.PlayMaker.FsmStateAction {
        public void OnEnter() { }
}
public class DamageHeroDirectlyV2 : global::HutongGames.PlayMaker.FsmStateAction {
        public global::HutongGames.PlayMaker.FsmInt damageAmount;
        public global::HutongGames.PlayMaker.FsmEnum hazardType;
        public override void OnEnter() { var hero = global::HeroController.instance; if (hero == null) { Finish(); return; } hero.TakeDamage(Fsm.GameObject, global::GlobalEnums.CollisionSide.bottom, damageAmount.Value, (global::GlobalEnums.HazardType)hazardType.Value, null, false); Finish(); }
}
public class FinishFSM : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForLeft : global::HutongGames.PlayMaker.FsmStateAction { 
        public object isPressed;
}
public class ListenForRight : global::HutongGames.PlayMaker.FsmStateAction { 
        public object isPressed;
}
public class ListenForJump : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForAttack : global::HutongGames.PlayMaker.FsmStateAction {
        public override void OnUpdate() { var actions = global::GameManager.instance.inputHandler.inputActions; if (actions.Attack.WasPressed) Fsm.Event(wasPressed); if (actions.Attack.WasReleased) Fsm.Event(wasReleased); if (actions.Attack.IsPressed) Fsm.Event(isPressed); if (!actions.Attack.IsPressed) Fsm.Event(isNotPressed); }
        public global::HutongGames.PlayMaker.FsmEvent wasPressed;
        public global::HutongGames.PlayMaker.FsmEvent wasReleased;
        public global::HutongGames.PlayMaker.FsmEvent isPressed;
        public global::HutongGames.PlayMaker.FsmEvent isNotPressed;
}
public class SetVelocityByScale : global::HutongGames.PlayMaker.FsmStateAction { }
public class GetVelocity2d : global::HutongGames.PlayMaker.FsmStateAction { }
/// <summary>
/// Compares nothing here, while PlayMaker's FloatCompare sends its equal, less or greater event
/// from float1 against float2.
/// </summary>
public class FloatCompare : global::HutongGames.PlayMaker.FsmStateAction {
        public global::HutongGames.PlayMaker.FsmFloat float2;
}
public class SendEventByScale : global::HutongGames.PlayMaker.FsmStateAction { }
public class UmbrellaMotionX : global::HutongGames.PlayMaker.FsmStateAction { 
        private object windObject;
}
public class CheckIsCharacterGrounded : global::HutongGames.PlayMaker.FsmStateAction { }
public class Tk2dPlayFrame : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForPromptContinue : global::HutongGames.PlayMaker.FsmStateAction {
        public void OnUpdate() { }
}
public class CheckTrackTriggerCount : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmOwnerDefault target;
}
public class ListenForAttackV2 : global::HutongGames.PlayMaker.FsmStateAction {
        public override void OnUpdate() { var actions = global::GameManager.instance.inputHandler.inputActions; if (actions.Attack.WasPressed) Fsm.Event(wasPressed); if (actions.Attack.WasReleased) Fsm.Event(wasReleased); if (actions.Attack.IsPressed) Fsm.Event(isPressed); if (!actions.Attack.IsPressed) Fsm.Event(isNotPressed); }
        public global::HutongGames.PlayMaker.FsmEvent wasPressed;
        public global::HutongGames.PlayMaker.FsmEvent wasReleased;
        public global::HutongGames.PlayMaker.FsmEvent isPressed;
        public global::HutongGames.PlayMaker.FsmEvent isNotPressed;
}
public class CanHeroTakeDamage : global::HutongGames.PlayMaker.FsmStateAction { }
public class SetMeshRenderer : global::HutongGames.PlayMaker.FsmStateAction {
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        public global::HutongGames.PlayMaker.FsmBool active;
        public override void OnEnter() { var go = Fsm.GetOwnerDefaultTarget(gameObject); if (go != null) { var renderer = go.GetComponent<global::UnityEngine.MeshRenderer>(); if (renderer != null) renderer.enabled = active.Value; } Finish(); }
}
public class AccelerateToY : global::HutongGames.PlayMaker.FsmStateAction { 
        
        public global::HutongGames.PlayMaker.FsmFloat targetSpeed;
        private global::UnityEngine.Rigidbody2D rb2d;
        private void DoAccelerate() { if (rb2d != null) rb2d.linearVelocity = new global::UnityEngine.Vector2(rb2d.linearVelocity.x, targetSpeed.Value); }
        public override void OnEnter() { rb2d = Fsm.GameObject.GetComponent<global::UnityEngine.Rigidbody2D>(); DoAccelerate(); }
        public override void OnFixedUpdate() { DoAccelerate(); }
}
public class DistanceFly : global::HutongGames.PlayMaker.FsmStateAction { 
        private global::UnityEngine.GameObject self;
        private global::HutongGames.PlayMaker.FsmGameObject target;
        public virtual void DoBuzz() { }
}
public class Trigger2dEventLayer : global::HutongGames.PlayMaker.FsmStateAction {
        public global::HutongGames.PlayMaker.FsmEvent sendEvent;
        public global::PlayMakerUnity2d.Trigger2DType trigger;
        public global::HutongGames.PlayMaker.FsmInt collideLayer;
        public global::HutongGames.PlayMaker.FsmString collideTag;
        public void OnEnter() { }
}
public class Collision2dEvent : global::HutongGames.PlayMaker.FsmStateAction {
        public global::HutongGames.PlayMaker.FsmEvent sendEvent;
        /// <summary>
        /// Any contact sends sendEvent here, while PlayMaker's Collision2dEvent sends it only for
        /// the chosen collision kind and for objects with the tag it names.
        /// </summary>
        public void CollisionEnter2D(global::UnityEngine.Collision2D collision) { if (collision != null) Fsm.Event(sendEvent); }
        public void CollisionStay2D(global::UnityEngine.Collision2D collision) { if (collision != null) Fsm.Event(sendEvent); }
}
public class StartCinematic : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForMenuActions : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForMenuActionsV2 : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForMenuActionsContinuous : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForMenuButton : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForMenuCancel : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForMenuSubmit : global::HutongGames.PlayMaker.FsmStateAction { }
}
