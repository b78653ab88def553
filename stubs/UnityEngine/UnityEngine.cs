// Stand-in for the engine (UnityEngine): only the members the plug-in calls; no rendering, physics or game logic.
#pragma warning disable
namespace UnityEngine { public class ParticleSystem : global::UnityEngine.Component { 
        /// <summary>
        /// This always returns 0 and leaves the list and collider data empty; Unity fills the list
        /// with the particles that met the trigger condition and returns their count.
        /// </summary>
        public int GetTriggerParticles(global::UnityEngine.ParticleSystemTriggerEventType type, global::System.Collections.Generic.List<global::UnityEngine.ParticleSystem.Particle> particles, out global::UnityEngine.ParticleSystem.ColliderData colliderData) { colliderData = new ColliderData(); return 0; }
        public class ColliderData { public int GetColliderCount(int particleIndex) => 0; public global::UnityEngine.Component GetCollider(int particleIndex, int colliderIndex) => null; }
        /// <summary>
        /// Stop, Play and Pause do nothing here, and isPlaying and isPaused keep whatever was
        /// assigned; in Unity these calls start, stop or pause the simulation, and the flags
        /// follow.
        /// </summary>
        public void Stop(bool p0, object p1) { }
        public void Play(bool p0) { }
        public int GetParticles(object p0) { return default; }
        public void SetParticles(object p0, int p1) { }
        public void Emit(object p0, int p1) { }
        public void Pause(bool p0) { }
        public global::UnityEngine.ParticleSystem.TriggerModule trigger;
        public global::UnityEngine.ParticleSystem.MainModule main;
        public global::UnityEngine.ParticleSystem.EmissionModule emission;
        public global::UnityEngine.ParticleSystem.VelocityOverLifetimeModule velocityOverLifetime;
        public global::UnityEngine.ParticleSystem.ForceOverLifetimeModule forceOverLifetime;
        public global::UnityEngine.ParticleSystem.NoiseModule noise;
        public global::UnityEngine.ParticleSystem.LimitVelocityOverLifetimeModule limitVelocityOverLifetime;
        public bool isPaused;
        public bool isPlaying;
        public struct MainModule { 
        public global::UnityEngine.ParticleSystemSimulationSpace simulationSpace;
        public int simulationSpeed;
        public int gravityModifier;
        public bool loop;
        public int maxParticles;
}
        public struct TriggerModule { 
        public object GetCollider(int p0) { return default; }
        public void RemoveCollider(object p0) { }
        public int colliderCount;
        public bool enabled;
        public global::UnityEngine.ParticleSystemOverlapAction enter;
        public void AddCollider(global::UnityEngine.Collider2D p0) { }
        public global::UnityEngine.ParticleSystemColliderQueryMode colliderQueryMode;
}
        public struct Particle { 
        public object velocity;
        public global::UnityEngine.Vector3 position;
        public float remainingLifetime;
}
        public struct EmissionModule { 
        public bool enabled;
}
        public struct VelocityOverLifetimeModule { 
        public bool enabled;
}
        public struct ForceOverLifetimeModule { 
        public bool enabled;
}
        public struct NoiseModule { 
        public bool enabled;
}
        public struct LimitVelocityOverLifetimeModule { 
        public bool enabled;
}
        public struct EmitParams { 
        public global::UnityEngine.Vector3 position;
        public global::UnityEngine.Vector3 velocity;
        public float startLifetime;
        public bool applyShapeToPosition;
}
} }
namespace UnityEngine { public class Collider2D : global::UnityEngine.Component { 
        /// <summary>
        /// This is always false here; Unity reports whether the point lies inside the collider.
        /// </summary>
        public bool OverlapPoint(global::UnityEngine.Vector3 p0) { return default; }
        public bool IsTouching(global::UnityEngine.Collider2D p0) { return default; }
        public global::UnityEngine.Vector2 ClosestPoint(global::UnityEngine.Vector3 p0) { return default; }
        public global::UnityEngine.ColliderDistance2D Distance(global::UnityEngine.Collider2D p0) { return default; }
        public bool isActiveAndEnabled;
        public bool attachedRigidbody;
        public bool isTrigger;
        public global::UnityEngine.Bounds bounds;
        public bool enabled;
        public global::UnityEngine.Vector3 offset;
        public global::UnityEngine.Collider2D.CompositeOperation compositeOperation;
        public enum CompositeOperation { None, Merge }
} }
namespace UnityEngine { public class AudioClip : global::UnityEngine.Object { 
        /// <summary>
        /// This returns null instead of a new clip, so calling SetData on the result throws a
        /// NullReferenceException.
        /// </summary>
        public static global::UnityEngine.AudioClip Create(string p0, int p1, int p2, int p3, bool p4) { return default; }
        public bool SetData(float[] p0, int p1) { return default; }
        public float length;
} }
namespace UnityEngine { public class AudioSource : global::UnityEngine.Component { 
        public void Play() { }
        public void Pause() { }
        public void UnPause() { }
        public void Stop() { }
        public global::UnityEngine.AudioClip clip;
        public bool playOnAwake;
        public bool loop;
        public global::UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup;
        public float spatialBlend;
        public float pitch;
        public bool mute;
        public float volume;
        public object minDistance;
        public object maxDistance;
        public object rolloffMode;
} }
namespace UnityEngine { public class Rigidbody2D : global::UnityEngine.Component { 
        public global::UnityEngine.Vector2 linearVelocity;
        public object gravityScale;
        public bool simulated;
        public global::UnityEngine.RigidbodyConstraints2D constraints;
        public global::UnityEngine.Vector3 position;
        public global::UnityEngine.RigidbodyType2D bodyType;
        public global::UnityEngine.RigidbodyInterpolation2D interpolation;
} }
namespace UnityEngine { public class Collision2D { 
        public global::UnityEngine.Collider2D collider;
        public object otherCollider;
} }
namespace UnityEngine { public class Camera : global::UnityEngine.Component { 
        /// <summary>
        /// Neither camera event is ever raised by this stub; Unity raises them for each camera
        /// before culling and after rendering.
        /// </summary>
        public static event global::System.Action<global::UnityEngine.Camera> onPreCull;
        public static event global::System.Action<global::UnityEngine.Camera> onPostRender;
        public global::UnityEngine.Vector3 WorldToViewportPoint(global::UnityEngine.Vector3 p0) { return default; }
        public global::UnityEngine.TransparencySortMode transparencySortMode;
        public bool orthographic;
        public global::UnityEngine.Vector3 transparencySortAxis;
        public int cullingMask;
        public float orthographicSize;
        public float fieldOfView;
        public global::UnityEngine.Matrix4x4 projectionMatrix;
        /// <summary>
        /// This returns a default Ray with zero origin and direction, and the point conversions
        /// return the zero vector whatever the camera settings.
        /// </summary>
        public global::UnityEngine.Ray ScreenPointToRay(global::UnityEngine.Vector3 p0) { return default; }
        public global::UnityEngine.Vector3 WorldToScreenPoint(global::UnityEngine.Vector3 p0) { return default; }
        public global::UnityEngine.Vector3 ViewportToWorldPoint(global::UnityEngine.Vector3 p0) { return default; }
        public global::UnityEngine.Rect pixelRect;
} }
namespace UnityEngine { public class Renderer : global::UnityEngine.Component { 
        public void GetSharedMaterials(global::System.Collections.Generic.List<global::UnityEngine.Material> p0) { }
        public void SetSharedMaterials(global::System.Collections.Generic.List<global::UnityEngine.Material> p0) { }
        public void GetPropertyBlock(global::UnityEngine.MaterialPropertyBlock p0) { }
        public object sortingLayerID;
        public int sortingOrder;
        public bool forceRenderingOff;
        public global::UnityEngine.Bounds localBounds;
        public global::UnityEngine.Matrix4x4 localToWorldMatrix;
        public bool enabled;
        public global::UnityEngine.Bounds bounds;
        public global::UnityEngine.Material sharedMaterial;
} }
namespace UnityEngine { public class MeshRenderer : global::UnityEngine.Renderer { 
        public void ResetBounds() { }
        public global::UnityEngine.Bounds bounds;
        public global::UnityEngine.Material sharedMaterial;
        public object sortingLayerID;
        public object sortingOrder;
        public bool enabled;
} }
namespace UnityEngine { public class Sprite : global::UnityEngine.Object { 
        public global::UnityEngine.Texture texture;
        public global::UnityEngine.Vector2[] vertices;
        public global::UnityEngine.Vector2[] uv;
        public ushort[] triangles;
} }
namespace UnityEngine { public class CanvasRenderer : global::UnityEngine.Component { 
        public bool cull;
} }
namespace UnityEngine { public class SpriteRenderer : global::UnityEngine.Renderer { 
        public global::UnityEngine.Sprite sprite;
        public global::UnityEngine.Color color;
        public bool enabled;
        public bool forceRenderingOff;
} }
namespace UnityEngine { public class BoxCollider2D : global::UnityEngine.Collider2D { 
        public bool isActiveAndEnabled;
        public bool isTrigger;
        public global::UnityEngine.Bounds bounds;
        public global::UnityEngine.Vector2 size;
        public global::UnityEngine.Vector2 offset;
        public bool enabled;
        public global::UnityEngine.Collider2D.CompositeOperation compositeOperation;
} }
namespace UnityEngine { public class PolygonCollider2D : global::UnityEngine.Collider2D { 
        public global::UnityEngine.ColliderDistance2D Distance(object p0) { return default; }
        public int GetTotalPointCount() { return default; }
        /// <summary>
        /// This returns an empty array for every index; Unity returns the points of that path.
        /// </summary>
        public global::UnityEngine.Vector2[] GetPath(int p0) { return global::System.Array.Empty<global::UnityEngine.Vector2>(); }
        public int GetPath(int p0, global::System.Collections.Generic.List<global::UnityEngine.Vector2> p1) { return default; }
        public bool enabled;
        /// <summary>
        /// This is a delegate field that stays null unless assigned, so calling it unassigned
        /// throws a NullReferenceException; in Unity OverlapPoint is a method that tests the point
        /// against the polygon.
        /// </summary>
        public global::System.Func<global::UnityEngine.Vector2, bool> OverlapPoint;
        public int pathCount;
        public global::UnityEngine.Vector2 offset;
        public bool isActiveAndEnabled;
} }
namespace UnityEngine { public enum RigidbodyConstraints2D { 
        FreezePositionX,
        FreezePositionY,
} }
namespace UnityEngine { public class Canvas : global::UnityEngine.Component { 
        /// <summary>
        /// This is never raised here; Unity raises it before canvases are rendered.
        /// </summary>
        public static event global::System.Action willRenderCanvases;
        public bool enabled;
} }
namespace UnityEngine { public class Animator : global::UnityEngine.Component { } }
namespace UnityEngine { public struct RaycastHit2D { 
        public global::UnityEngine.Vector2 point;
        public global::UnityEngine.Collider2D collider;
        public global::UnityEngine.Vector2 normal;
} }
namespace UnityEngine { public class Material : global::UnityEngine.Object { 
        /// <summary>
        /// The copy constructor copies nothing; Unity's copies the shader and properties of the
        /// given material.
        /// </summary>
        public Material(global::UnityEngine.Material p0) { }
        public bool HasProperty(string p0) { return default; }
        public void CopyPropertiesFromMaterial(global::UnityEngine.Material p0) { }
        public global::UnityEngine.Color GetColor(string p0) { return default; }
        public void SetColor(string p0, global::UnityEngine.Color p1) { }
        public void SetTexture(int p0, global::UnityEngine.Texture2D p1) { }
        public void SetFloat(int p0, float p1) { }
        public global::UnityEngine.Texture mainTexture;
        public global::UnityEngine.Shader shader;
        public int renderQueue;
} }
namespace UnityEngine { public class Shader : global::UnityEngine.Object { 
        public int FindPropertyIndex(string p0) { return default; }
        /// <summary>
        /// This returns 0 for every name; Unity gives each property name its own identifier.
        /// </summary>
        public static int PropertyToID(string p0) { return default; }
        public bool isSupported;
} }
namespace UnityEngine { public enum ParticleSystemColliderQueryMode { 
        All,
} }
namespace UnityEngine { public struct LayerMask { 
        public int value;
} }
namespace UnityEngine { public class CanvasGroup : global::UnityEngine.Component { 
        public float alpha;
        public bool interactable;
        public bool blocksRaycasts;
} }
namespace UnityEngine { public class MaterialPropertyBlock { 
        public global::UnityEngine.Color GetColor(int p0) { return default; }
        public float GetFloat(int p0) { return default; }
} }
namespace UnityEngine { public class Resources { 
        public static T[] FindObjectsOfTypeAll<T>() where T : global::UnityEngine.Object => global::UnityEngine.Object.FindObjectsByType<T>(global::UnityEngine.FindObjectsInactive.Include, global::UnityEngine.FindObjectsSortMode.None);
} }
namespace UnityEngine { public class ImageConversion { 
        /// <summary>
        /// The third argument is ignored; in Unity it marks the texture non-readable after loading.
        /// </summary>
        public static bool LoadImage(global::UnityEngine.Texture2D p0, byte[] p1, bool p2) { return p0 != null && p0.LoadImage(p1); }
} }
namespace UnityEngine { public struct Plane { 
        public Plane(global::UnityEngine.Vector3 p0, global::UnityEngine.Vector3 p1) { }
        public bool Raycast(object p0, out float p1) { p1 = default; return default; }
} }
namespace UnityEngine { public enum ParticleSystemOverlapAction { 
        Callback,
} }
namespace UnityEngine { public enum ParticleSystemTriggerEventType { 
        Enter,
} }
namespace UnityEngine { public class Physics2D { 
        public static void IgnoreCollision(object p0, object p1) { }
        public static bool GetIgnoreLayerCollision(int p0, int p1) { return default; }
        /// <summary>
        /// This query and the two below find nothing: they return 0 and leave the result arrays
        /// untouched.
        /// </summary>
        public static int RaycastNonAlloc(global::UnityEngine.Vector2 p0, global::UnityEngine.Vector2 p1, global::UnityEngine.RaycastHit2D[] p2, float p3, int p4) { return default; }
        public static int OverlapBox(global::UnityEngine.Vector2 p0, global::UnityEngine.Vector2 p1, int p2, global::UnityEngine.ContactFilter2D p3, global::UnityEngine.Collider2D[] p4) { return default; }
        public static int BoxCast(global::UnityEngine.Vector2 p0, global::UnityEngine.Vector2 p1, int p2, global::UnityEngine.Vector2 p3, global::UnityEngine.ContactFilter2D p4, global::UnityEngine.RaycastHit2D[] p5, float p6) { return default; }
        public static bool GetIgnoreCollision(global::UnityEngine.Collider2D p0, global::UnityEngine.Collider2D p1) { return default; }
        public static void IgnoreCollision(global::UnityEngine.Collider2D p0, global::UnityEngine.Collider2D p1, bool p2) { }
        public static void SyncTransforms() { }
        public static float defaultContactOffset;
} }
namespace UnityEngine { public struct ColliderDistance2D { 
        public bool isValid;
        public float distance;
        public bool isOverlapped;
} }
namespace UnityEngine { public struct ContactFilter2D { 
        public bool useTriggers;
} }
namespace UnityEngine { public enum RigidbodyInterpolation2D { } }
namespace UnityEngine { public enum TransparencySortMode { 
        Default,
        Perspective,
        CustomAxis,
} }
namespace UnityEngine { public class ParticleSystemRenderer : global::UnityEngine.Renderer { } }
namespace UnityEngine { public class RenderTexture : global::UnityEngine.Texture { 
        /// <summary>
        /// This returns null; Unity gives a temporary render texture of the requested size.
        /// </summary>
        public static global::UnityEngine.RenderTexture GetTemporary(int p0, int p1, int p2, object p3, object p4) { return default; }
        public static void ReleaseTemporary(global::UnityEngine.RenderTexture p0) { }
        public static global::UnityEngine.RenderTexture active;
} }
namespace UnityEngine { public enum RenderTextureFormat { 
        ARGB32,
} }
namespace UnityEngine { public enum RenderTextureReadWrite { 
        sRGB,
} }
namespace UnityEngine { public class Graphics { 
        public static void Blit(global::UnityEngine.Texture p0, global::UnityEngine.RenderTexture p1, global::UnityEngine.Vector2 p2, global::UnityEngine.Vector2 p3) { }
} }
namespace UnityEngine { public class CircleCollider2D : global::UnityEngine.Collider2D { } }
namespace UnityEngine { public class CapsuleCollider2D : global::UnityEngine.Collider2D { 
        public global::UnityEngine.Vector2 offset;
        public global::UnityEngine.Vector2 size;
} }
namespace UnityEngine { public enum RigidbodyType2D { 
        Static,
} }
namespace UnityEngine { public class SystemInfo { 
        /// <summary>
        /// This is always false, and supportsAsyncGPUReadback stays false unless assigned.
        /// </summary>
        public static bool SupportsTextureFormat(global::UnityEngine.TextureFormat p0) { return default; }
        public static bool supportsAsyncGPUReadback;
} }
namespace UnityEngine { public enum ParticleSystemStopBehavior { 
        StopEmittingAndClear,
} }
namespace UnityEngine { public enum ParticleSystemSimulationSpace { 
        World,
} }
namespace UnityEngine { public class AssetBundle : global::UnityEngine.Object { 
        /// <summary>
        /// This returns null instead of loading a bundle from the bytes.
        /// </summary>
        public static global::UnityEngine.AssetBundle LoadFromMemory(byte[] p0) { return default; }
        public T[] LoadAllAssets<T>() where T : global::UnityEngine.Object { return new T[0]; }
        public void Unload(bool p0) { }
} }
namespace UnityEngine { public class MissingReferenceException { } }
namespace UnityEngine { public class Touches { } }
namespace UnityEngine { public struct Ray {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
} }
namespace UnityEngine { public sealed class GUISettings {
        public global::UnityEngine.Color cursorColor;
        public global::UnityEngine.Color selectionColor;
} }
