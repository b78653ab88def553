// Stand-in for PlayMaker (HutongGames.PlayMaker): only the members the plug-in calls; no rendering, physics or game logic.
#pragma warning disable
public class PlayMakerFSM : global::UnityEngine.MonoBehaviour { 
        /// <summary>
        /// SendEvent does nothing here, while PlayMaker's sends the named event to this component's
        /// state machine.
        /// </summary>
        public void SendEvent(string p0) { }
        public bool GetFsmBoolIfExists(string p0) { return default; }
        public string FsmName;
        public global::HutongGames.PlayMaker.Fsm Fsm;
        public global::HutongGames.PlayMaker.FsmVariables FsmVariables;
        public void Update() { }
        public void FixedUpdate() { }
        public void LateUpdate() { }
        public void OnTriggerEnter2D() { }
        public void OnTriggerStay2D() { }
        public void OnTriggerExit2D() { }
        public void Start() { }
        public void OnParticleCollision() { }
        public void OnCollisionEnter2D() { }
        public void OnCollisionStay2D() { }
        public void OnCollisionExit2D() { }
        public int Length;
        public global::HutongGames.PlayMaker.FsmState[] FsmStates;
        private global::HutongGames.PlayMaker.Fsm fsm;
        private static global::System.Collections.Generic.List<global::PlayMakerFSM> fsmList;
        public virtual void OnDisable() { }
}
public class PlayMakerUnity2DProxy : global::UnityEngine.MonoBehaviour {
        public void OnTriggerEnter2D(global::UnityEngine.Collider2D p0) { }
        public void OnTriggerStay2D(global::UnityEngine.Collider2D p0) { }
}
public class PlayMakerUnity2d : global::UnityEngine.MonoBehaviour { 
        public enum Trigger2DType { 
        OnTriggerEnter2D,
        OnTriggerStay2D,
}
}
public class PlayMakerGlobals : global::UnityEngine.ScriptableObject { 
        public static global::PlayMakerGlobals Instance;
        public global::HutongGames.PlayMaker.FsmVariables Variables;
}
public class PlayMakerTriggerStay2D : global::UnityEngine.MonoBehaviour { 
        public global::HutongGames.PlayMaker.Fsm fsm;
        public virtual void OnTriggerStay2D(global::UnityEngine.Collider2D other) { if (fsm != null) fsm.OnTriggerStay2D(other); }
}
