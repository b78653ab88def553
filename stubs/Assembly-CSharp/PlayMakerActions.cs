// Stand-in for the game's and PlayMaker's FSM actions (HutongGames.PlayMaker.Actions): only the members the plug-in calls; no game logic.
#pragma warning disable
namespace HutongGames.PlayMaker.Actions {
public class TryReplenishTools : global::HutongGames.PlayMaker.FsmStateAction { }
public class GetPlayerDataInt : global::HutongGames.PlayMaker.FsmStateAction { 
        public object intName;
        public global::UnityEngine.GameObject storeValue;
        public object Fsm;
        public void OnEnter() { }
}
public class SendEventByName : global::HutongGames.PlayMaker.FsmStateAction { 
        public void Finish() { }
        public void OnEnter() { }
        public object sendEvent;
        public global::HutongGames.PlayMaker.Fsm Fsm;
        public object delay;
        public object eventTarget;
}
public class HeroControllerMethods : global::HutongGames.PlayMaker.FsmStateAction { 
        public static object Method;
        public string method;
        public void OnEnter() { }
        public void OnUpdate() { }
        public void SendMethod() { }
        public object Fsm;
}
public class EndDialogue : global::HutongGames.PlayMaker.FsmStateAction { 
        public bool Finished;
        public object ReturnControl;
        public global::HutongGames.PlayMaker.Fsm Fsm;
        public global::HutongGames.PlayMaker.FsmState State;
}
public class CreateObject : global::HutongGames.PlayMaker.FsmStateAction { 
        public object storeObject;
        public bool Enabled;
        public global::HutongGames.PlayMaker.Fsm Fsm;
        public object spawnPoint;
        public global::HutongGames.PlayMaker.FsmVector3 position;
        public global::HutongGames.PlayMaker.FsmVector3 rotation;
}
public class OpenFastTravelUI : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.Fsm Fsm;
        public global::HutongGames.PlayMaker.FsmEnum StoreLocation;
        public global::HutongGames.PlayMaker.FsmState State;
        public global::HutongGames.PlayMaker.FsmGameObject SpawnedUI;
        public global::HutongGames.PlayMaker.FsmEvent ClosedEvent;
        public global::HutongGames.PlayMaker.FsmObject StoreDestinationTune;
}
public class FindGameObject : global::HutongGames.PlayMaker.FsmStateAction { 
        public void Find() { }
        public global::UnityEngine.GameObject withTag;
        public global::UnityEngine.GameObject store;
        public global::HutongGames.PlayMaker.Fsm Fsm;
}
public class ActivateGameObject : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::UnityEngine.GameObject activate;
}
public class OpenTubeTravelMap : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmEnum StoreLocation;
        public object State;
        public object Fsm;
}
public class WaitForHeroInPosition : global::HutongGames.PlayMaker.FsmStateAction { 
        public void Finish() { }
        public global::HutongGames.PlayMaker.Fsm Fsm;
        public global::HutongGames.PlayMaker.FsmState State;
        public global::HutongGames.PlayMaker.FsmEvent sendEvent;
        public bool Entered;
        public bool Finished;
}
public class WaitForSceneAudioSnapshotsApplied : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmEvent SendEvent;
        public bool Enabled;
}
public class SendEventToRegister : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.Fsm Fsm;
        public global::HutongGames.PlayMaker.FsmState State;
        public object Finished;
        public void OnEnter() { }
}
public class GetShopObject : global::HutongGames.PlayMaker.FsmStateAction { 
        public void DoAction() { }
        public global::HutongGames.PlayMaker.Fsm Fsm;
        public object StoreObject;
}
public class AutoEquipTool : global::HutongGames.PlayMaker.FsmStateAction { }
public class AddTempStatusVignette : global::HutongGames.PlayMaker.FsmStateAction { 
        public void Finish() { }
        public global::HutongGames.PlayMaker.Fsm Fsm;
}
public class SetPosition : global::HutongGames.PlayMaker.FsmStateAction { 
        public object x;
        public object vector;
        public global::HutongGames.PlayMaker.Fsm Fsm;
}
public class DamageHeroDirectly : global::HutongGames.PlayMaker.FsmStateAction { 
        public object damager;
        public object damageAmount;
        public bool spikeHazard;
        public bool sinkHazard;
        public object Fsm;
        public bool Enabled;
}
public class GetHero : global::HutongGames.PlayMaker.FsmStateAction { 
        public void OnEnter() { }
        public object storeResult;
        public global::HutongGames.PlayMaker.Fsm Fsm;
}
public class Tk2dPlayAnimation : global::HutongGames.PlayMaker.FsmStateAction { 
        public object clipName;
}
public class Tk2dPlayAnimationV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public object clipName;
}
public class AudioPlayerOneShotSingle : global::HutongGames.PlayMaker.FsmStateAction { 
        public object audioClip;
        public global::UnityEngine.GameObject audioPlayer;
        public global::HutongGames.PlayMaker.FsmFloat volume;
}
public class AudioPlayerOneShotSingleV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public object audioClip;
        public global::UnityEngine.GameObject audioPlayer;
        public global::HutongGames.PlayMaker.FsmFloat volume;
}
public class AudioPlay : global::HutongGames.PlayMaker.FsmStateAction { 
        public object oneShotClip;
        public global::HutongGames.PlayMaker.FsmFloat volume;
}
public class AudioPlaySimple : global::HutongGames.PlayMaker.FsmStateAction { 
        public object oneShotClip;
        public global::HutongGames.PlayMaker.FsmFloat volume;
}
public class AudioPlaySimpleV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public object oneShotClip;
        public global::HutongGames.PlayMaker.FsmFloat volume;
}
public class AudioPlayV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public object oneShotClip;
        public global::HutongGames.PlayMaker.FsmFloat volume;
}
public class AudioPlayRandomSingle : global::HutongGames.PlayMaker.FsmStateAction { 
        public object audioClip;
}
public class CallMethodProper : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.Fsm Fsm;
        public object behaviour;
        public object methodName;
        public object[] parameters;
}
public class SendMessage : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::FunctionCall functionCall;
}
public class SetPlayerDataBool : global::HutongGames.PlayMaker.FsmStateAction { }
public class CheckIfToolEquipped : global::HutongGames.PlayMaker.FsmStateAction { }
public class Tk2dPlayAnimationWithEvents : global::HutongGames.PlayMaker.FsmStateAction { 
        public object clipName;
        public object animationCompleteEvent;
}
public class SetVelocity2d : global::HutongGames.PlayMaker.FsmStateAction { 
        public bool everyFrame;
}
public class Wait : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmFloat time;
        public object finishEvent;
}
public class BeginSceneTransition : global::HutongGames.PlayMaker.FsmStateAction { 
        public object sceneName;
        public object entryGateName;
}
public class Trigger2dEvent : global::HutongGames.PlayMaker.FsmStateAction { }
public class Tk2dPlayAnimationWithEventsV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public object clipName;
        public object animationCompleteEvent;
}
public class Tk2dPlayAnimationWithEventsV3 : global::HutongGames.PlayMaker.FsmStateAction { 
        public object clipName;
        public object animationCompleteEvent;
}
public class Tk2dWatchAnimationEvents : global::HutongGames.PlayMaker.FsmStateAction { }
public class Tk2dWatchAnimationEventsV2 : global::HutongGames.PlayMaker.FsmStateAction { }
public class Tk2dWatchAnimationEventsV3 : global::HutongGames.PlayMaker.FsmStateAction { }
public class Tk2dPlayAnimationWait : global::HutongGames.PlayMaker.FsmStateAction { 
        public object ClipName;
        public object AnimationCompleteEvent;
}
public class Tk2dPlayAnimationWaitV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public object ClipName;
        public object AnimationCompleteEvent;
}
public class ScreenFader : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmFloat duration;
}
public class QueueMemoryFullHeal : global::HutongGames.PlayMaker.FsmStateAction { 
        public void OnEnter() { }
}
public class ListenForInventory : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForInventoryShortcut : global::HutongGames.PlayMaker.FsmStateAction { }
public class CreateObjectV2 : global::HutongGames.PlayMaker.FsmStateAction { 
        public void OnEnter() { }
}
public class RunFSM : global::HutongGames.PlayMaker.FsmStateAction { }
public class ArrayForEach : global::HutongGames.PlayMaker.FsmStateAction { }
public class HeroRelinquishControlDynamic : global::HutongGames.PlayMaker.FsmStateAction { 
        public void OnEnter() { }
        public void OnUpdate() { }
        public void OnExit() { }
}
public class SetHeroStunned : global::HutongGames.PlayMaker.FsmStateAction { 
        public void OnEnter() { }
        public void OnExit() { }
}
public class AddHeroInputBlocker : global::HutongGames.PlayMaker.FsmStateAction { }
public class RemoveHeroInputBlocker : global::HutongGames.PlayMaker.FsmStateAction { }
public class DamageHeroDirectlyV2 : global::HutongGames.PlayMaker.FsmStateAction { }
public class FinishFSM : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForLeft : global::HutongGames.PlayMaker.FsmStateAction { 
        public object isPressed;
}
public class ListenForRight : global::HutongGames.PlayMaker.FsmStateAction { 
        public object isPressed;
}
public class ListenForJump : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForAttack : global::HutongGames.PlayMaker.FsmStateAction { }
public class SetVelocityByScale : global::HutongGames.PlayMaker.FsmStateAction { }
public class GetVelocity2d : global::HutongGames.PlayMaker.FsmStateAction { }
public class FloatCompare : global::HutongGames.PlayMaker.FsmStateAction { }
public class SendEventByScale : global::HutongGames.PlayMaker.FsmStateAction { }
public class UmbrellaMotionX : global::HutongGames.PlayMaker.FsmStateAction { }
public class CheckIsCharacterGrounded : global::HutongGames.PlayMaker.FsmStateAction { }
public class Tk2dPlayFrame : global::HutongGames.PlayMaker.FsmStateAction { }
public class ListenForPromptContinue : global::HutongGames.PlayMaker.FsmStateAction { }
public class CheckTrackTriggerCount : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.FsmOwnerDefault target;
}
public class ListenForAttackV2 : global::HutongGames.PlayMaker.FsmStateAction { }
public class CanHeroTakeDamage : global::HutongGames.PlayMaker.FsmStateAction { }
public class SetMeshRenderer : global::HutongGames.PlayMaker.FsmStateAction { }
public class AccelerateToY : global::HutongGames.PlayMaker.FsmStateAction { 
        public global::HutongGames.PlayMaker.Fsm Fsm;
        public object State;
        public global::HutongGames.PlayMaker.FsmFloat targetSpeed;
}
public class DistanceFly : global::HutongGames.PlayMaker.FsmStateAction { }
public class Trigger2dEventLayer : global::HutongGames.PlayMaker.FsmStateAction { }
public class Collision2dEvent : global::HutongGames.PlayMaker.FsmStateAction { }
public class StartCinematic : global::HutongGames.PlayMaker.FsmStateAction { }
}
