// Stand-in for the engine (UnityEngine): only the members the plug-in calls; no rendering, physics or game logic.
#pragma warning disable
namespace UnityEngine.Audio { public class AudioMixerSnapshot : global::UnityEngine.Object { 
        public void TransitionTo(float p0) { }
} }
namespace UnityEngine.Audio { public class AudioMixerGroup : global::UnityEngine.Object { } }
