// Stand-in for the engine (UnityEngine): only the members the plug-in calls; no rendering, physics or game logic.
// A plain GameObject/Component/Transform graph: components, activation, parents and positions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 ,
        /// <summary>
        /// This member is numbered 62 here, following HideAndDontSave, whereas Unity gives
        /// NotEditable the value 8, so flag tests that use it differ.
        /// </summary>
        NotEditable,
}
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int nextId;
        static readonly List<WeakReference<Object>> live = new List<WeakReference<Object>>();
        readonly int id = System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed;
        string objectName = "";
        public Object() { lock (live) live.Add(new WeakReference<Object>(this)); }
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = !a, bn = !b; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => id;

        internal virtual void OnDestroyed() { destroyed = true; }
        /// <summary>
        /// Destroys at once, firing OnDisable and OnDestroy inside this call; Unity defers
        /// destruction to the end of the frame, so code after Destroy still sees a live object
        /// there but not here.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.OnDestroyed(); }
        /// <summary>
        /// The delay is ignored and the object is destroyed immediately.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) { GameObject g = o as GameObject ?? (o as Component)?.gameObject; if (g) g.sceneHandle = Scene.DontDestroyHandle; }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { T copy = (T)Clone(original, null); Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform; if (t) { t.position = position; t.rotation = rotation; } return copy; }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { T copy = Instantiate(original, position, rotation); if (parent != null) ((copy as GameObject)?.transform ?? (copy as Component)?.transform)?.SetParent(parent); return copy; }
        public static Object Instantiate(Object original) => Clone(original, null);
        static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject g) { GameObject copy = g.Copy(parent); return copy; }
            if (original is Component c) { GameObject copy = c.gameObject.Copy(parent); return copy.GetComponent(c.GetType()); }
            var clone = (Object)original.MemberwiseClone();
            lock (live) live.Add(new WeakReference<Object>(clone));
            clone.name = original.name + "(Clone)";
            return clone;
        }

        internal static IEnumerable<Object> Live()
        {
            lock (live)
            {
                live.RemoveAll(w => !w.TryGetTarget(out Object o) || o.destroyed);
                return live.Select(w => w.TryGetTarget(out Object o) ? o : null).Where(o => o).ToList();
            }
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        /// <summary>
        /// The sort mode is ignored, so FindObjectsSortMode.InstanceID does not sort the results
        /// here.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object =>
            Live().OfType<T>().Where(o => inactive == FindObjectsInactive.Include || Active(o)).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode mode) => Live().Where(type.IsInstanceOfType).Where(Active).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        static bool Active(Object o) => o is GameObject g ? g.activeInHierarchy : o is Component c ? c.gameObject.activeInHierarchy : true;
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;
        internal int sceneHandle = SceneManager.ActiveHandle;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            foreach (Type type in types) AddComponent(type);
        }
        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.sceneHandle);
        public bool CompareTag(string value) => tag == value;
        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool before = activeInHierarchy;
            activeSelfValue = value;
            if (before != activeInHierarchy) Broadcast(activeInHierarchy);
        }
        void Broadcast(bool enabled)
        {
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour b && b.enabled) { if (enabled) b.Invoke("OnEnable"); else b.Invoke("OnDisable"); }
            foreach (Transform child in transform.Children) if (child.gameObject.activeSelf) child.gameObject.Broadcast(enabled);
        }
        void Attach(Component c) { c.Bind(this); components.Add(c); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Awake runs even when the object is inactive; Unity holds Awake back until the object
            // first becomes active.
            if (c is MonoBehaviour b) { b.Invoke("Awake"); if (activeInHierarchy) b.Invoke("OnEnable"); }
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c && c.GetType().Name == type);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => c && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Walk(includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => transform.Walk(includeInactive).SelectMany(t => t.gameObject.GetComponents(type)).ToArray();
        /// <summary>
        /// includeInactive is ignored and inactive parents are searched too; Unity skips inactive
        /// objects unless it is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false) { for (Transform t = transform; t; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { var all = new List<T>(); for (Transform t = transform; t; t = t.parent) all.AddRange(t.gameObject.GetComponents<T>()); return all.ToArray(); }
        /// <summary>
        /// options is ignored, so no error is raised when no component has the method, unlike Unity
        /// with RequireReceiver.
        /// </summary>
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { foreach (Component c in components.ToArray()) if (c is MonoBehaviour b) b.Invoke(method, value); }
        /// <summary>
        /// Matches the name exactly; Unity also accepts a slash-separated path to reach a child.
        /// </summary>
        public static GameObject Find(string name) => Live().OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        public static GameObject FindWithTag(string tag) => Live().OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Live().OfType<GameObject>().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();
        internal override void OnDestroyed()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.OnDestroyed();
            foreach (Component c in components.ToArray()) { if (c is MonoBehaviour b) { if (b.enabled && activeInHierarchy) b.Invoke("OnDisable"); b.Invoke("OnDestroy"); } c.destroyed = true; }
            destroyed = true;
            transform.SetParent(null);
        }
        internal void Remove(Component c) { components.Remove(c); }
        internal GameObject Copy(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { layer = layer, tag = tag, activeSelfValue = activeSelfValue };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition; copy.transform.localScale = transform.localScale; copy.transform.localRotation = transform.localRotation;
            // Cloned components are attached without Awake or OnEnable, unlike Unity's
            // Instantiate, which runs them on an active copy.
            foreach (Component c in components) if (!(c is Transform)) { var clone = (Component)Activator.CreateInstance(c.GetType(), true); foreach (var f in c.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)) if (f.DeclaringType != typeof(Object) && f.DeclaringType != typeof(Component)) f.SetValue(clone, f.GetValue(c)); copy.Attach(clone); }
            foreach (Transform child in transform.Children) child.gameObject.Copy(copy.transform).name = child.name;
            return copy;
        }
            public void Recycle() { }
            public decimal Value;
        public object OwnerOption;
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Component : Object
    {
        GameObject owner;
        internal void Bind(GameObject g) { owner = g; }
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name ?? base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(owner.GetComponents<T>()); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => owner.GetComponentsInParent<T>(includeInactive);
        public bool CompareTag(string value) => owner.CompareTag(value);
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => owner.SendMessage(method, value, options);
        internal override void OnDestroyed()
        {
            if (this is Transform) { owner?.OnDestroyed(); return; }
            if (!destroyed && this is MonoBehaviour b) { if (b.enabled && owner.activeInHierarchy) b.Invoke("OnDisable"); b.Invoke("OnDestroy"); }
            destroyed = true; owner?.Remove(this);
        }
            /// <summary>
            /// Always returns null; Unity returns the matching components.
            /// </summary>
            public global::System.Array GetComponents(global::System.Type p0) { return default; }
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parentValue;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        internal IEnumerable<Transform> Children => children;
        public Transform parent { get => parentValue ? parentValue : null; set => SetParent(value); }
        public Transform root { get { Transform t = this; while (t.parent) t = t.parent; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentValue ? parentValue.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index) { if (!parentValue) return; parentValue.children.Remove(this); parentValue.children.Insert(Math.Clamp(index, 0, parentValue.children.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position; Vector3 scale = lossyScale;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = world; Vector3 ps = p ? p.lossyScale : Vector3.one; localScale = new Vector3(scale.x / NonZero(ps.x), scale.y / NonZero(ps.y), scale.z / NonZero(ps.z)); }
        }
        static float NonZero(float v) => v == 0 ? 1 : v;
        public Vector3 lossyScale { get { Vector3 s = localScale; for (Transform t = parent; t; t = t.parent) s = Vector3.Scale(s, t.localScale); return s; } }
        public Quaternion rotation { get { Quaternion q = localRotation; for (Transform t = parent; t; t = t.parent) q = t.localRotation * q; return q; } set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position { get => parent ? parent.TransformPoint(localPosition) : localPosition; set => localPosition = parent ? parent.InverseTransformPoint(value) : value; }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) { Vector3 v = localRotation * Vector3.Scale(p, localScale) + localPosition; return parent ? parent.TransformPoint(v) : v; }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = parent ? parent.InverseTransformPoint(p) : p;
            Vector3 v = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(v.x / NonZero(localScale.x), v.y / NonZero(localScale.y), v.z / NonZero(localScale.z));
        }
        public void Translate(Vector3 delta) { position += delta; }
        public void Translate(float x, float y, float z) { position += new Vector3(x, y, z); }
        public bool IsChildOf(Transform p) { for (Transform t = this; t; t = t.parent) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (!t) return null; }
            return t;
        }
        internal IEnumerable<Transform> Walk(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in children.ToArray()) foreach (Transform t in child.Walk(includeInactive)) yield return t;
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void DetachChildren() { foreach (Transform c in children.ToArray()) c.SetParent(null); }
            /// <summary>
            /// Always an empty array; Unity returns the matching components.
            /// </summary>
            public global::UnityEngine.Component[] GetComponents(global::System.Type p0) { return global::System.Array.Empty<global::UnityEngine.Component>(); }
        /// <summary>
        /// Does nothing; Unity fills the list with the components found in the children.
        /// </summary>
        public void GetComponentsInChildren(bool p0, object p1) { }
            /// <summary>
            /// A plain field, not kept in step with rotation as in Unity; it stays zero unless
            /// assigned, and the two matrices below likewise stay all zero.
            /// </summary>
            public global::UnityEngine.Vector3 forward;
        public global::UnityEngine.Matrix4x4 localToWorldMatrix;
        public global::UnityEngine.Matrix4x4 worldToLocalMatrix;
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour b && gameObject && gameObject.activeInHierarchy) b.Invoke(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledValue && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        readonly List<IEnumerator> routines = new List<IEnumerator>();
        internal void Invoke(string method, object value = null)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (m == null) continue;
                m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
                return;
            }
        }
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine) { var c = new Coroutine(routine); routines.Add(routine); Coroutine.Running.Add((this, c)); c.Step(); return c; }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stopped = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var (_, c) in Coroutine.Running) if (c.Routine == routine) c.Stopped = true; }
        public void StopAllCoroutines() { foreach (var (owner, c) in Coroutine.Running) if (owner == this) c.Stopped = true; }
        /// <summary>
        /// The delay is ignored and the method runs at once; Unity calls it after delay seconds.
        /// CancelInvoke below does nothing.
        /// </summary>
        public void Invoke(string method, float delay) => Invoke(method);
        public void CancelInvoke() { }
        public static void print(object message) => Debug.Log(message);
    
        public Coroutine StartCoroutine(string methodName, object value = null) { var m = GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); return m?.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }) is IEnumerator routine ? StartCoroutine(routine) : null; }
        public void StopCoroutine(string methodName) { foreach (var (owner, c) in Coroutine.Running) if (owner == this && c.Routine.GetType().Name.StartsWith("<" + methodName + ">")) c.Stopped = true; }
}

    public class YieldInstruction { }
    public class CustomYieldInstruction : IEnumerator { public virtual bool keepWaiting => false; public object Current => null; public bool MoveNext() => keepWaiting; public void Reset() { } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction { readonly float until; public WaitForSecondsRealtime(float seconds) { until = Time.realtimeSinceStartup + seconds; } public override bool keepWaiting => Time.realtimeSinceStartup < until; }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> done; public WaitUntil(Func<bool> done) { this.done = done; } public override bool keepWaiting => !done(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> wait; public WaitWhile(Func<bool> wait) { this.wait = wait; } public override bool keepWaiting => wait(); }

    /// <summary>A routine stepped once a frame by the host through <see cref="Tick"/>.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<(MonoBehaviour, Coroutine)> Running = new List<(MonoBehaviour, Coroutine)>();
        internal readonly IEnumerator Routine;
        internal bool Stopped, Done;
        float resume;
        readonly Stack<IEnumerator> nested = new Stack<IEnumerator>();
        internal Coroutine(IEnumerator routine) { Routine = routine; nested.Push(routine); }
        internal void Step()
        {
            if (Stopped || Done || Time.time < resume) return;
            while (nested.Count > 0)
            {
                IEnumerator top = nested.Peek();
                if (!top.MoveNext()) { nested.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) resume = Time.time + w.Seconds;
                else if (y is Coroutine c) { if (!c.Done) nested.Push(Wait(c)); else continue; }
                else if (y is IEnumerator e) { nested.Push(e); continue; }
                return;
            }
            Done = true;
        }
        static IEnumerator Wait(Coroutine c) { while (!c.Done && !c.Stopped) yield return null; }
        /// <summary>Steps every running routine whose owner is alive; the host calls it once a frame.</summary>
        public static void Tick()
        {
            foreach (var (owner, c) in Running.ToArray())
            {
                if (!owner || c.Stopped || c.Done) { Running.Remove((owner, c)); continue; }
                if (owner.isActiveAndEnabled) c.Step();
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal const int DontDestroyHandle = -1;
        public Scene(int handle) { this.handle = handle; }
        public int handle { get; }
        public string name => handle == DontDestroyHandle ? "DontDestroyOnLoad" : SceneManager.NameOf(handle);
        public bool isLoaded => handle != 0 && (handle == DontDestroyHandle || SceneManager.NameOf(handle) != null);
        public bool IsValid() => handle != 0;
        /// <summary>
        /// Gives the handle, a load counter, not Unity's index in the build settings.
        /// </summary>
        public int buildIndex => handle;
        public GameObject[] GetRootGameObjects() { int h = handle; return Object.Live().OfType<GameObject>().Where(g => !g.transform.parent && g.sceneHandle == h).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public enum LoadSceneMode { Single, Additive }

    /// <summary>Scenes are names with handles; the host loads one to stand for a game room.</summary>
    public static class SceneManager
    {
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static int nextHandle;
        internal static int ActiveHandle;
        internal static string NameOf(int handle) => names.TryGetValue(handle, out string n) ? n : null;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static int sceneCount => names.Count;
        public static Scene GetActiveScene() => new Scene(ActiveHandle);
        public static Scene GetSceneAt(int index) => new Scene(names.Keys.ElementAt(index));
        public static Scene GetSceneByName(string name) => new Scene(names.FirstOrDefault(p => p.Value == name).Key);
        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        /// <summary>
        /// Loads synchronously within this call; Unity completes the load on a later frame.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            Scene old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
                foreach (int handle in names.Keys.ToArray())
                {
                    foreach (GameObject g in new Scene(handle).GetRootGameObjects()) Object.Destroy(g);
                    names.Remove(handle); sceneUnloaded?.Invoke(new Scene(handle));
                }
            int created = ++nextHandle; names[created] = name;
            if (mode == LoadSceneMode.Single || ActiveHandle == 0) ActiveHandle = created;
            sceneLoaded?.Invoke(new Scene(created), mode);
            if (old.handle != ActiveHandle) activeSceneChanged?.Invoke(old, GetActiveScene());
        }
        /// <summary>
        /// The returned operation already reports done, with progress 1.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(name, mode); return new AsyncOperation(); }
        public static bool SetActiveScene(Scene scene) { if (!scene.isLoaded) return false; Scene old = GetActiveScene(); ActiveHandle = scene.handle; activeSceneChanged?.Invoke(old, scene); return true; }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction { public bool isDone => true; public float progress => 1f; public bool allowSceneActivation { get; set; } = true; }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs; Unity also calls Awake and OnEnable on the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)System.Activator.CreateInstance(typeof(T), true);
        public static ScriptableObject CreateInstance(System.Type type) => (ScriptableObject)System.Activator.CreateInstance(type, true);
    }
}
