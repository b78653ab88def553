// Stand-in for the engine (UnityEngine): only the members the plug-in calls; no rendering, physics or game logic.
#pragma warning disable
namespace UnityEngine.Rendering { public struct AsyncGPUReadbackRequest { 
        internal global::System.Array data;
        public global::Unity.Collections.NativeArray<T> GetData<T>() where T : struct => new global::Unity.Collections.NativeArray<T>((T[])data);
        public bool hasError;
        public int width;
        public int height;
} }
namespace UnityEngine.Rendering { public class AsyncGPUReadback { 
        /// <summary>
        /// The callback is never invoked here; Unity queues a GPU readback and calls it once the
        /// data arrives or the request fails.
        /// </summary>
        public static void Request(global::UnityEngine.Texture2D p0, int p1, global::UnityEngine.Experimental.Rendering.GraphicsFormat p2, global::System.Action<global::UnityEngine.Rendering.AsyncGPUReadbackRequest> p3) { }
} }
namespace UnityEngine.Rendering { public class GraphicsSettings : global::UnityEngine.MonoBehaviour { 
        public static global::UnityEngine.TransparencySortMode transparencySortMode;
        public static global::UnityEngine.Vector3 transparencySortAxis;
} }
namespace Unity.Collections { public struct NativeArray<T> where T : struct {
        readonly T[] items;
        public NativeArray(T[] items) { this.items = items ?? new T[0]; }
        public int Length => items?.Length ?? 0;
        public T[] ToArray() => (T[])(items ?? new T[0]).Clone();
} }
