// Stand-in for PlayMaker (HutongGames.PlayMaker): only the members the plug-in calls; no rendering, physics or game logic.
namespace HutongGames.PlayMaker
{
    /// <summary>A state machine: a name, its states, the one active state, and the machine that hosts it.</summary>
    public class Fsm
    {
        public string Name { get; set; } = "FSM";
            public void Event(object p0) { }
        public void Event(object p0, object p1) { }
        public void SetState(string p0) { }
        /// <summary>
        /// GetState returns null for every name here, and SetState and the Event overloads do
        /// nothing, whereas PlayMaker looks up the named state, switches to it and delivers events.
        /// </summary>
        public global::HutongGames.PlayMaker.FsmState GetState(string p0) { return default; }
        public global::UnityEngine.GameObject GetOwnerDefaultTarget(object p0) { return default; }
        public global::HutongGames.PlayMaker.Fsm CreateSubFsm(global::HutongGames.PlayMaker.FsmTemplateControl template) { var fsm = new global::HutongGames.PlayMaker.Fsm(); fsm.Host = this; (subFsmList ??= new global::System.Collections.Generic.List<global::HutongGames.PlayMaker.Fsm>()).Add(fsm); return fsm; }
        public void Init(object p0) { }
        public void Start() { }
        public void Update() { }
        public void FixedUpdate() { }
        public void OnDisable() { }
        public void OnDestroy() { }
        public void OnTriggerStay2D(object p0) { }
        public global::UnityEngine.MonoBehaviour Owner;
        public global::UnityEngine.GameObject GameObject;
        public global::HutongGames.PlayMaker.Fsm Host { get; set; }
        public string GameObjectName;
        public string ActiveStateName;
        public global::UnityEngine.Collider2D TriggerCollider2D;
        public global::HutongGames.PlayMaker.FsmState ActiveState;
        public global::HutongGames.PlayMaker.FsmTransition[] GlobalTransitions;
        public bool Finished;
        public bool Initialized;
        public global::HutongGames.PlayMaker.FsmState[] States;
        public void ProcessEvent(global::HutongGames.PlayMaker.FsmEvent fsmEvent, global::HutongGames.PlayMaker.FsmEventData eventData) { }
        public void EnterState() { }
        public void ChangeState() { }
        public void OnTriggerEnter() { }
        public void OnTriggerStay() { }
        public void OnTriggerExit() { }
        public void OnCollisionEnter() { }
        public void OnCollisionStay() { }
        public void OnCollisionExit() { }
        public bool DoTransition(global::HutongGames.PlayMaker.FsmTransition p0) { return default; }
        public global::HutongGames.PlayMaker.FsmVariables Variables;
        public bool ManualUpdate;
        public bool RestartOnEnable;
        public object StartState;
        public object Events;
        public void SwitchState(global::HutongGames.PlayMaker.FsmState p0) { }
    
        public virtual void Event(global::HutongGames.PlayMaker.FsmEvent p0) { }
        private global::System.Collections.Generic.List<global::HutongGames.PlayMaker.Fsm> subFsmList;
        private global::HutongGames.PlayMaker.Fsm host;
        private global::HutongGames.PlayMaker.FsmState switchToState;
        public virtual global::UnityEngine.GameObject GetOwnerDefaultTarget(global::HutongGames.PlayMaker.FsmOwnerDefault p0) { return default; }
        public virtual void OnTriggerStay2D(global::UnityEngine.Collider2D p0) { }
        public void StopAndReset() { }
        public void OnControllerColliderHit() { }
        public void OnJointBreak() { }
        public void OnJointBreak2D() { }
        public void OnAnimatorMove() { }
        public void OnAnimatorIK() { }
}
}
