/*
 * Two abstract contracts split transport work: a backend checks whether a host is active and a
 * player available, captures the player into a body, and opens a disposable scene, while the body
 * holds, lands and releases that player.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace Cyrorix.Silksong.Native
{
    internal abstract class TransportBody
    {
        internal abstract void Hold(PlayerSlot pilot);
        internal abstract bool Land(PlayerSlot pilot);
        internal abstract void Release(bool completed);
        /// <summary>
        /// NativeStep defaults to doing nothing, so a body overrides it only when it needs per-step
        /// work.
        /// </summary>
        internal virtual void NativeStep() {}
    }

    internal abstract class TransportBackend
    {
        internal abstract bool Active(object host);
        internal abstract bool Available(PlayerSlot p);
        internal abstract TransportBody Capture(PlayerSlot p, bool pilot);
        internal abstract IDisposable Scene(object host, object target, PlayerSlot pilot, object visual);
        internal virtual IEnumerable<object> MenuReaders(object map) { return Array.Empty<object>(); }
        /// <summary>
        /// The default sets retired to false before returning null, since an out parameter must be
        /// assigned on every path.
        /// </summary>
        internal virtual PlayerSlot MenuSource(HutongGames.PlayMaker.Fsm fsm, out bool retired)
        {
            retired = false; return null;
        }
        /// <summary>
        /// The default delegate ignores the player and answers true on every call.
        /// </summary>
        internal virtual Func<bool> MenuReadiness(PlayerSlot player) { return () => true; }
        internal virtual object MenuPane(object map) { return null; }
        internal virtual bool MenuMapAlive(object map) { return true; }
        internal virtual bool MenuCancelItem(object map, UISelectionListItem item) { return false; }
        internal virtual void CloseMenu(object map) {}
        internal virtual void DepartBellway(string destination) {}
        internal virtual void ResetCamera() {}
        internal virtual void Track(Component host, PartyTransports owner) {}
        /// <summary>
        /// The default ignores host and target, giving one value everywhere.
        /// </summary>
        internal virtual double Timeout(object host, object target) { return 30.0; }
    }
}
