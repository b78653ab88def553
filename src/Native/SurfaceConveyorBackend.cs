/*
 * Declares the conveyor operations routing needs: zone liveness, whether a player can be moved,
 * adopting or forgetting a zone, and applying the latest zone to a player.
 */
using HarmonyLib;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    internal abstract class SurfaceConveyorBackend
    {
        internal abstract bool Alive(ConveyorZone zone);
        internal abstract bool CanApply(PlayerSlot player);
        internal abstract int? Adopt(ConveyorZone zone);
        internal abstract void Forget(ConveyorZone zone);
        internal abstract void Apply(PlayerSlot player, ConveyorZone latest);
    }
}
