/*
 * Declares the native operations for surface-water regions: liveness, collider ids, hero entry,
 * exit and re-entry, membership marking, listing the game's regions, and disabling a player's
 * water handling.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    internal abstract class SurfaceWaterBackend
    {
        internal abstract bool Alive(SurfaceWaterRegion region);
        internal abstract int Id(Collider2D collider);
        internal abstract void Enter(SurfaceWaterRegion region, HeroController hero);
        internal abstract void Exit(SurfaceWaterRegion region, HeroController hero);
        /// <summary>
        /// Unlike Enter and Exit, Reenter reports whether it succeeded.
        /// </summary>
        internal abstract bool Reenter(SurfaceWaterRegion region, HeroWaterController controller, HeroController hero);
        internal abstract void Membership(SurfaceWaterRegion region, bool inside);
        internal abstract IEnumerable<SurfaceWaterRegion> NativeRegions();
        internal abstract void Disable(PlayerSlot player);
    }
}
