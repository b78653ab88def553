/*
 * Declares the members each grapple-ring mechanism provides, with rings passed as object so each
 * subclass handles its own ring type. Occupied is overloaded as a query and a setter for the same
 * state. The virtual members default to accepting every shot and doing nothing on finish or scene
 * reset.
 */
using BepInEx;
using GlobalEnums;
using HarmonyLib;
using InControl;
using Cyrorix.Silksong.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyrorix.Silksong.Native
{
    /// <summary>
    /// One mechanism per kind of harpoon ring.
    /// </summary>
    abstract class HarpoonBackend
    {
        internal abstract bool Active(object ring);
        internal abstract bool Occupied(object ring);
        internal abstract void Occupied(object ring, bool value);
        internal abstract void Leave(object ring);
        internal abstract void Impact(PlayerSlot p);
        // whether this ring is a valid shot at all; true unless a mechanism says otherwise.
        internal virtual bool Engageable(object ring) { return true; }
        // the last shooter is done with this ring; nothing to restore by default.
        internal virtual void Finished(object ring) { }
        // a new scene has started; nothing to forget by default.
        internal virtual void Reset(object ring, Func<bool> current) { }
    }
}
