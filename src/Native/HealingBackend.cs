/*
 * Declares what a healing backend provides: donor-to-target distance and healing by masks.
 */
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal abstract class HealingBackend
{
    internal abstract float Distance(PlayerSlot donor, PlayerSlot target);
    internal abstract void Heal(PlayerSlot target, int masks);
}
