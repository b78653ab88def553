/*
 * Follows crest upgrade links so that equipment points at the newest unlocked version. When a
 * crest unlocks, it moves each extra player's profile from the previous crest ID to the new one.
 * Latest only reads. Unlocked writes profile data and, for the slot that is current, applies the
 * change through ToolItemManager inside that slot's context.
 */
using System;

namespace Cyrorix.Silksong.Native;

// Las versiones siguientes crean blasones nuevos, así que el equipo seguiría apuntando al blasón retirado.
internal static class CrestVersions
{
    private static readonly FieldAccess.InstanceField<ToolCrest, ToolCrest> Previous = FieldAccess.Instance<ToolCrest, ToolCrest>("previousVersion");
    private static readonly FieldAccess.InstanceField<ToolCrest, ToolCrest> Upgraded = FieldAccess.Instance<ToolCrest, ToolCrest>("upgradedVersion");

    internal static ToolCrest Latest(ToolCrest crest)
    {
        // Missing crests and forced crests are returned unchanged.
        if (!crest || EquipmentRestrictions.Forced(crest.name)) return crest;
        // El original conserva versiones originalmente bloqueadas y puede formar un bucle con la anterior.
        for (var i = 0; i < 16; i++)
        {
            var newer = Upgraded.Get(crest);
            // Stops at a self-link or at a newer version that is missing, locked or forced. The
            // 16-step cap bounds any cycle.
            if (!newer || newer == crest || !newer.IsUnlocked || EquipmentRestrictions.Forced(newer.name)) break;
            crest = newer;
        }
        return crest;
    }

    internal static void Unlocked(LocalSession s, ToolCrest crest)
    {
        var previous = Previous.Get(crest);
        if (!previous || !crest.IsUnlocked) return;
        var oldId = previous.name;
        var newId = crest.name;
        // Slot index 0 is skipped. Only requested slots that have data are updated.
        foreach (var slot in s.Slots)
            if (slot.Index != 0 && slot.Requested && slot.Data is { } data)
        {
            // A failure in one slot is written to LastError, and the loop goes on to the remaining
            // slots.
            try
            {
                // Captured before UpgradeCrest, so the check sees the ID the slot had before the
                // upgrade.
                var current = data.CurrentCrestID == oldId;
                ProfileEquipment.UpgradeCrest(data, oldId, newId);
                if (!current) continue;
                // Only a ready, non-initializing current slot takes the live equip path. The
                // others get their crest IDs written directly.
                if (slot.Ready && !slot.Initializing && s.IsCurrent(slot))
                    using (s.Context.Enter(slot))
                    {
                        ToolItemManager.SetEquippedCrest(newId);
                        ToolItemManager.SendEquippedChangedEvent(true);
                        slot.Hero.CharmUpdate();
                    }
                else
                {
                    data.PreviousCrestID = oldId;
                    data.CurrentCrestID = newId;
                }
            }
            catch (Exception error) { s.StoryEquipment.LastError = "Mejora de blasón P" + (slot.Index + 1) + ": " + error.GetBaseException().Message; }
        }
    }
}
