/*
 * Sends a Steam Remote Play Together invite and opens the matching overlay. CreateGuestInvite
 * passes Request a check that Steam is running this app ID with the overlay enabled, the invite
 * call, and an opener that shows the invite dialog on success or the friends overlay otherwise.
 * Missing or broken Steam native libraries map to OverlayUnavailable.
 */
using System;
using Steamworks;

namespace Cyrorix.Silksong.Native
{
    // Opens the Remote Play Together invite dialog when Steam and its overlay
    // are available; a rejected invite falls back to the friends overlay.
    internal static class SteamRemoteInvites
    {
        internal enum Result { Ready, Rejected, OverlayUnavailable }

        internal static Result CreateGuestInvite()
        {
            try
            {
                return Request(() => SteamAPI.IsSteamRunning() && SteamUtils.GetAppID().m_AppId == 1030300
                    && SteamUtils.IsOverlayEnabled(),
                    () => SteamRemotePlay.BSendRemotePlayTogetherInvite(default),
                    ready => { if (ready) SteamFriends.ActivateGameOverlayRemotePlayTogetherInviteDialog(default); else SteamFriends.ActivateGameOverlay("friends"); });
            }
            catch (Exception x) when (x is InvalidOperationException || x is DllNotFoundException
                || x is EntryPointNotFoundException || x is BadImageFormatException)
            { return Result.OverlayUnavailable; }
        }

        /// <summary>
        /// When canOpen is false, neither invite nor open runs; otherwise open always receives
        /// invite's result, which also picks Ready or Rejected.
        /// </summary>
        internal static Result Request(Func<bool> canOpen, Func<bool> invite, Action<bool> open)
        {
            if (!canOpen()) return Result.OverlayUnavailable;
            var ready = invite();
            open(ready);
            return ready ? Result.Ready : Result.Rejected;
        }
    }
}
