// Stand-in for the game (Assembly-CSharp): only the members the plug-in calls; no rendering, physics or game logic.
#pragma warning disable
namespace Steamworks { public static class SteamAPI { 
        public static bool IsSteamRunning() { return default; }
} }
namespace Steamworks { public static class SteamUtils { 
        public static global::Steamworks.AppId_t GetAppID() { return default; }
        public static bool IsOverlayEnabled() { return default; }
} }
namespace Steamworks { public static class SteamRemotePlay { 
        public static bool BSendRemotePlayTogetherInvite(object p0) { return default; }
} }
namespace Steamworks { public static class SteamFriends { 
        public static void ActivateGameOverlayRemotePlayTogetherInviteDialog(object p0) { }
        public static void ActivateGameOverlay(string p0) { }
} }
namespace Steamworks { public struct AppId_t { public uint m_AppId; } }
