// Stand-in for the game's TeamCherry libraries (fade groups, cinematics): only the members the plug-in calls; no rendering or video.
#pragma warning disable
namespace TeamCherry.NestedFadeGroup {
public class NestedFadeGroupBase : global::UnityEngine.MonoBehaviour { 
        public void FadeTo(float p0, float p1, object p2, bool p3, global::System.Action<bool> p4) { p4?.Invoke(true); }
        public float AlphaSelf;
}
public class NestedFadeGroup : NestedFadeGroupBase { }
}
namespace TeamCherry.Cinematics {
public class CinematicVideoPlayer {
        public bool IsLoading;
        public bool IsPlaying;
        public bool IsLooping;
        public float CurrentTime;
}
}
