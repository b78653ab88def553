// Stand-in for the engine (UnityEngine): only the members the plug-in calls; no rendering, physics or game logic.
#pragma warning disable
namespace UnityEngine.Video { public class VideoPlayer : global::UnityEngine.Behaviour { 
        public event global::UnityEngine.Video.VideoPlayer.FrameReadyEventHandler frameReady;
        public bool isLooping;
        public bool isPrepared;
        public long frame;
        public ulong frameCount;
        public bool sendFrameReadyEvents;
        public delegate void FrameReadyEventHandler(global::UnityEngine.Video.VideoPlayer source, long frameIdx);
} }
