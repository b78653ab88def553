/*
 * abstract surface for delivery handling: a version number, the active delivery items with their
 * durations and amounts, hitting an item, reading or adopting a player's native delivery timers,
 * and item effects; subclasses supply each member.
 */
using System.Collections.Generic;
namespace Cyrorix.Silksong.Native;

internal abstract class DeliveryBackend
{
    internal abstract long Version { get; }
    internal abstract IEnumerable<DeliveryQuestItem.ActiveItem> Items();
    internal abstract float Duration(DeliveryQuestItem.ActiveItem item);
    internal abstract int Amount(DeliveryQuestItem item);
    internal abstract void Hit(DeliveryQuestItem.ActiveItem item, bool effect, int amount);
    internal abstract IEnumerable<HeroController.DeliveryTimer> NativeTimers(PlayerSlot player);
    internal abstract void AdoptTimers(PlayerSlot player, List<HeroController.DeliveryTimer> timers, System.Func<bool> current);
    internal abstract void Effect(PlayerSlot player, DeliveryQuestItem item, bool spawn);
}
