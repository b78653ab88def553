// Stand-in for the engine (UnityEngine): only the members the plug-in calls; no rendering, physics or game logic.
#pragma warning disable
namespace UnityEngine.Rendering { public struct AsyncGPUReadbackRequest { 
        public T GetData<T>() { return default; }
        public bool hasError;
        public int width;
        public int height;
} }
namespace UnityEngine.Rendering { public class AsyncGPUReadback { 
        public static void Request(global::UnityEngine.Texture2D p0, int p1, object p2, global::System.Action<object> p3) { }
} }
namespace UnityEngine.Rendering { public class GraphicsSettings : global::UnityEngine.MonoBehaviour { 
        public static object transparencySortMode;
        public static object transparencySortAxis;
} }
