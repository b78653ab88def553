// Stand-in for PlayMaker (HutongGames.PlayMaker): only the members the plug-in calls; no rendering, physics or game logic.
#pragma warning disable
namespace HutongGames.PlayMaker { public class FsmEvent { 
        /// <summary>
        /// Always false here, even for null; PlayMaker returns true for a null event or for one
        /// whose name is empty.
        /// </summary>
        public static bool IsNullOrEmpty(global::HutongGames.PlayMaker.FsmEvent p0) { return default; }
        public string Name;
} }
namespace HutongGames.PlayMaker { public class FsmState { 
        public FsmState(global::HutongGames.PlayMaker.Fsm p0) { }
        public void SaveActions() { }
        public global::HutongGames.PlayMaker.Fsm Fsm;
        public string Name;
        public global::HutongGames.PlayMaker.FsmTransition[] Transitions;
        public global::HutongGames.PlayMaker.FsmStateAction[] Actions;
        public global::HutongGames.PlayMaker.FsmStateAction ActiveAction;
        public bool Active;
        public void OnExit() { }
        public void OnEnter() { }
        public void OnUpdate() { }
        public void OnFixedUpdate() { }
        public void OnLateUpdate() { }
        public object IsSequence;
        private global::HutongGames.PlayMaker.FsmStateAction[] actions;
        private global::HutongGames.PlayMaker.Fsm fsm;
} }
namespace HutongGames.PlayMaker { public abstract class FsmStateAction { 
        public void Finish() { Finished = true; }
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public global::HutongGames.PlayMaker.FsmState State;
        public global::HutongGames.PlayMaker.Fsm Fsm { get => fsm; set => fsm = value; }
        public bool Enabled;
        public bool Entered;
        public bool Active;
        public bool Finished;
        public virtual void OnUpdate() { }
        public virtual void Awake() { }
        private global::HutongGames.PlayMaker.Fsm fsm;
} }
namespace HutongGames.PlayMaker { public class FsmTransition { 
        public global::HutongGames.PlayMaker.FsmEvent FsmEvent;
        public string ToState;
        public global::HutongGames.PlayMaker.FsmState ToFsmState;
} }
namespace HutongGames.PlayMaker { public class FsmEventData { } }
namespace HutongGames.PlayMaker { public class FsmGameObject : global::HutongGames.PlayMaker.NamedVariable { 
        public global::UnityEngine.GameObject Value { get; set; }
        public string Name;
        public bool UseVariable;
        public object CastVariable;
} }
namespace HutongGames.PlayMaker { public class FsmTemplateControl { } }
namespace HutongGames.PlayMaker { public class FsmVar { 
        public float floatValue;
        public object NamedVar;
        public global::HutongGames.PlayMaker.VariableType Type;
        private bool useVariable;
        private string variableName;
} }
namespace HutongGames.PlayMaker { public class FsmFloat : global::HutongGames.PlayMaker.NamedVariable { 
        public float Value;
        public string Name;
        public bool UseVariable;
} }
namespace HutongGames.PlayMaker { public abstract class NamedVariable { 
        public global::HutongGames.PlayMaker.NamedVariable Copy() { return default; }
        public string Name;
        public object RawValue;
        public bool IsNone;
} }
namespace HutongGames.PlayMaker { public class FsmOwnerDefault { 
        public global::HutongGames.PlayMaker.FsmGameObject GameObject;
        public global::HutongGames.PlayMaker.OwnerDefaultOption OwnerOption;
} }
namespace HutongGames.PlayMaker { public class FsmVariables { 
        public global::HutongGames.PlayMaker.FsmFloat[] FloatVariables;
        public global::HutongGames.PlayMaker.FsmInt[] IntVariables;
        public global::HutongGames.PlayMaker.FsmBool[] BoolVariables;
        public global::HutongGames.PlayMaker.FsmString[] StringVariables;
        public global::HutongGames.PlayMaker.FsmVector2[] Vector2Variables;
        public global::HutongGames.PlayMaker.FsmVector3[] Vector3Variables;
        /// <summary>
        /// Every Find method here returns null whatever the name, unlike PlayMaker, which returns
        /// the variable of that name.
        /// </summary>
        public global::HutongGames.PlayMaker.FsmGameObject FindFsmGameObject(string p0) { return default; }
        public global::HutongGames.PlayMaker.FsmBool FindFsmBool(string p0) { return default; }
        public global::HutongGames.PlayMaker.FsmString FindFsmString(string p0) { return default; }
        public global::HutongGames.PlayMaker.FsmFloat FindFsmFloat(string p0) { return default; }
        public global::HutongGames.PlayMaker.FsmColor FindFsmColor(string p0) { return default; }
        public global::HutongGames.PlayMaker.FsmInt FindFsmInt(string p0) { return default; }
} }
namespace HutongGames.PlayMaker { public enum OwnerDefaultOption { 
        UseOwner,
        SpecifyGameObject,
} }
namespace HutongGames.PlayMaker { public class FsmExecutionStack { 
        public static void PopFsm() { }
        public static int StackCount;
        public static global::HutongGames.PlayMaker.Fsm ExecutingFsm;
        public static global::HutongGames.PlayMaker.FsmStateAction ExecutingAction;
} }
namespace HutongGames.PlayMaker { public class FsmEventTarget { 
        public global::HutongGames.PlayMaker.FsmEventTarget.EventTarget target;
        public enum EventTarget { Self }
        public object gameObject;
} }
namespace HutongGames.PlayMaker { public class FsmColor : global::HutongGames.PlayMaker.NamedVariable { 
        public global::UnityEngine.Color Value;
} }
namespace HutongGames.PlayMaker { public class FsmObject : global::HutongGames.PlayMaker.NamedVariable { 
        public global::UnityEngine.Object Value { get; set; }
} }
namespace HutongGames.PlayMaker { public class FsmEnum : global::HutongGames.PlayMaker.NamedVariable { 
        public global::System.Enum Value;
} }
namespace HutongGames.PlayMaker { public class FsmInt : global::HutongGames.PlayMaker.NamedVariable { 
        public int Value;
} }
namespace HutongGames.PlayMaker { public class FsmBool : global::HutongGames.PlayMaker.NamedVariable { 
        public bool Value;
} }
namespace HutongGames.PlayMaker { public class FsmString : global::HutongGames.PlayMaker.NamedVariable { 
        public string Value;
} }
namespace HutongGames.PlayMaker { public class FsmVector2 : global::HutongGames.PlayMaker.NamedVariable { 
        public global::UnityEngine.Vector2 Value;
} }
namespace HutongGames.PlayMaker { public class FsmVector3 : global::HutongGames.PlayMaker.NamedVariable { 
        public global::UnityEngine.Vector3 Value;
} }
namespace HutongGames.PlayMaker { public enum VariableType { 
        Float,
} }
