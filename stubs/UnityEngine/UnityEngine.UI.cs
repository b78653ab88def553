// Stand-in for Unity's UI and event modules (UnityEngine.UI, UnityEngine.Events): only the members the plug-in calls; no rendering.
#pragma warning disable
namespace UnityEngine.UI { public class Graphic : global::UnityEngine.MonoBehaviour { }
public class Image : Graphic {
        public global::UnityEngine.Sprite sprite;
} }
namespace UnityEngine.Events { public class UnityEvent {
        public void Invoke() { }
} }
