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
        public override void OnEnter() { }
        public override void OnUpdate() { }
        public void SendMethod() { }
        
        private global::HeroController heroController;
        private bool hasHero;
}
public class EndDialogue : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmBool ReturnControl;
        public override void OnEnter() { }
}
public class CreateObject : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmGameObject storeObject;
        public global::HutongGames.PlayMaker.FsmGameObject spawnPoint;
        public global::HutongGames.PlayMaker.FsmVector3 position;
        public global::HutongGames.PlayMaker.FsmVector3 rotation;
        public global::HutongGames.PlayMaker.FsmGameObject gameObject;
        public override void OnEnter() { }
}
public class OpenFastTravelUI : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmEnum StoreLocation;
        public global::HutongGames.PlayMaker.FsmGameObject SpawnedUI;
        public global::HutongGames.PlayMaker.FsmEvent ClosedEvent;
        public global::HutongGames.PlayMaker.FsmObject StoreDestinationTune;
        private global::FastTravelMap spawnedMap;
        private void OnLocationConfirmed() { }
        public override void OnEnter() { }
}
public class FindGameObject : global::HutongGames.PlayMaker.FsmStateAction { 
        public void Find() { }
        public global::HutongGames.PlayMaker.FsmString withTag;
        public global::HutongGames.PlayMaker.FsmGameObject store;
        public global::HutongGames.PlayMaker.FsmString objectName;
}
public class ActivateGameObject : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmBool activate;
        public virtual void DoActivateGameObject() { }
}
public class OpenTubeTravelMap : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmEnum StoreLocation;
        private global::TubeTravelMap spawnedMap;
        private void OnLocationConfirmed() { }
        public override void OnEnter() { }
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
public class AutoEquipTool : global::HutongGames.PlayMaker.FsmStateAction { }
public class AddTempStatusVignette : global::HutongGames.PlayMaker.FsmStateAction { 
        public override void OnEnter() { }
}
public class SetPosition : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmFloat x;
        public global::HutongGames.PlayMaker.FsmVector3 vector;
        public virtual void DoSetPosition() { }
}
public class DamageHeroDirectly : global::HutongGames.PlayMaker.FsmStateAction { 
        public object damager;
        public global::HutongGames.PlayMaker.FsmInt damageAmount;
        public bool spikeHazard;
        public bool sinkHazard;
}
public class GetHero : global::HutongGames.PlayMaker.FsmStateAction { 
        public override void OnEnter() { }
        public global::HutongGames.PlayMaker.FsmGameObject storeResult;
}
public class Tk2dPlayAnimation : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString clipName;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        private void _getSprite() { }
}
public class Tk2dPlayAnimationV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString clipName;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        private void _getSprite() { }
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
        public virtual void DoMethodCall() { }
        private object component;
}
public class SendMessage : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::FunctionCall functionCall;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        public virtual void DoSendMessage() { }
}
public class SetPlayerDataBool : global::HutongGames.PlayMaker.FsmStateAction { }
public class CheckIfToolEquipped : global::HutongGames.PlayMaker.FsmStateAction {
        public bool IsTrue { get; set; }
}
public class Tk2dPlayAnimationWithEvents : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString clipName;
        public global::HutongGames.PlayMaker.FsmEvent animationCompleteEvent;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        private global::tk2dSpriteAnimator _sprite;
        private void _getSprite() { }
        public override void OnEnter() { }
        public override void OnUpdate() { }
}
public class SetVelocity2d : global::HutongGames.PlayMaker.FsmStateAction { 
        public bool everyFrame;
}
public class Wait : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmFloat time;
        public global::HutongGames.PlayMaker.FsmEvent finishEvent;
}
public class BeginSceneTransition : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString sceneName;
        public global::HutongGames.PlayMaker.FsmString entryGateName;
}
public class Trigger2dEvent : global::HutongGames.PlayMaker.FsmStateAction {
        public global::HutongGames.PlayMaker.FsmEvent sendEvent;
        public void TriggerEnter2D(global::UnityEngine.Collider2D other) { }
        public void TriggerStay2D(global::UnityEngine.Collider2D other) { }
}
public class Tk2dPlayAnimationWithEventsV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString clipName;
        public global::HutongGames.PlayMaker.FsmEvent animationCompleteEvent;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        private global::tk2dSpriteAnimator _sprite;
        private void _getSprite() { }
        public override void OnEnter() { }
        public override void OnUpdate() { }
}
public class Tk2dPlayAnimationWithEventsV3 : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString clipName;
        public global::HutongGames.PlayMaker.FsmEvent animationCompleteEvent;
        public global::HutongGames.PlayMaker.FsmOwnerDefault gameObject;
        private global::tk2dSpriteAnimator _sprite;
        private void _getSprite() { }
        public override void OnEnter() { }
        public override void OnUpdate() { }
}
public class Tk2dWatchAnimationEvents : global::HutongGames.PlayMaker.FsmStateAction {
        private global::tk2dSpriteAnimator _sprite;
        public override void OnEnter() { }
        public override void OnUpdate() { }
}
public class Tk2dWatchAnimationEventsV2 : global::HutongGames.PlayMaker.FsmStateAction {
        private global::tk2dSpriteAnimator _sprite;
        public override void OnEnter() { }
        public override void OnUpdate() { }
}
public class Tk2dWatchAnimationEventsV3 : global::HutongGames.PlayMaker.FsmStateAction {
        private global::tk2dSpriteAnimator _sprite;
        public override void OnEnter() { }
        public override void OnUpdate() { }
}
public class Tk2dPlayAnimationWait : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString ClipName;
        public global::HutongGames.PlayMaker.FsmEvent AnimationCompleteEvent;
        private void GetSprite() { }
}
public class Tk2dPlayAnimationWaitV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmString ClipName;
        public global::HutongGames.PlayMaker.FsmEvent AnimationCompleteEvent;
        private void GetSprite() { }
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
        public override void Awake() { }
}
public class ArrayForEach : global::HutongGames.PlayMaker.FsmStateAction {
        public override void Awake() { }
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
        public override void OnUpdate() { }
}
public class SetVelocityByScale : global::HutongGames.PlayMaker.FsmStateAction { }
public class GetVelocity2d : global::HutongGames.PlayMaker.FsmStateAction { }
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
        public override void OnUpdate() { }
}
public class CanHeroTakeDamage : global::HutongGames.PlayMaker.FsmStateAction { }
public class SetMeshRenderer : global::HutongGames.PlayMaker.FsmStateAction { }
public class AccelerateToY : global::HutongGames.PlayMaker.FsmStateAction { 
        
        public global::HutongGames.PlayMaker.FsmFloat targetSpeed;
        private global::UnityEngine.Rigidbody2D rb2d;
        private void DoAccelerate() { }
        public override void OnEnter() { }
        public override void OnFixedUpdate() { }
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
        public void CollisionEnter2D() { }
        public void CollisionStay2D() { }
}
public class StartCinematic : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForMenuActions : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForMenuActionsV2 : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForMenuActionsContinuous : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForMenuButton : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForMenuCancel : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForMenuSubmit : global::HutongGames.PlayMaker.FsmStateAction { }
}
