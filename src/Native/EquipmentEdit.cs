/*
 * Plans one change to the current crest's tool slots or to one extra slot, checks it, and applies
 * it later with rollback. The private constructor, reached through Slot or Extra, snapshots the
 * crest's stored data as before and builds an edited copy as after. Extra-slot changes are staged
 * in extraBefore and extraAfter, and nothing is written yet. Commit rechecks that the stored data
 * still matches the snapshot, writes the staged values, and calls the refresh callback with Tools.
 * If refresh throws, entries that still hold what Commit wrote are restored or removed, and the
 * exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrorix.Silksong.Native
{
    internal sealed class EquipmentEdit
    {
        /// <summary>
        /// Gives access to the RuntimeData maps, used to test whether an entry exists and to remove
        /// entries that had no entry before a commit.
        /// </summary>
        private static readonly FieldAccess.InstanceField<FloatingCrestSlotsData, Dictionary<string, ToolCrestsData.SlotData>> ExtraMap =
            FieldAccess.Instance<FloatingCrestSlotsData, Dictionary<string, ToolCrestsData.SlotData>>("RuntimeData");
        private static readonly FieldAccess.InstanceField<ToolCrestsData, Dictionary<string, ToolCrestsData.Data>> CrestMap =
            FieldAccess.Instance<ToolCrestsData, Dictionary<string, ToolCrestsData.Data>>("RuntimeData");

        private readonly PlayerData data;
        private readonly ToolCrestsData crests;
        private readonly FloatingCrestSlotsData extras;
        private readonly string crest;
        private readonly ToolCrestsData.Data before;
        private readonly ToolCrestsData.Data after;
        /// <summary>
        /// Whether the crest had a stored entry before the edit; when it did not, rollback removes
        /// the entry instead of writing before back.
        /// </summary>
        private readonly bool crestExisted;
        private readonly Dictionary<string, ToolCrestsData.SlotData> extraBefore = new Dictionary<string, ToolCrestsData.SlotData>(StringComparer.Ordinal);
        private readonly Dictionary<string, ToolCrestsData.SlotData> extraAfter = new Dictionary<string, ToolCrestsData.SlotData>(StringComparer.Ordinal);
        /// <summary>
        /// Ids of extra slots that had a stored entry when staged, so rollback knows whether to
        /// restore or remove them.
        /// </summary>
        private readonly HashSet<string> extraExisted = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Equipped tool for each crest slot after the edit, with an empty string for an empty
        /// slot; Commit passes it to the refresh callback.
        /// </summary>
        internal readonly List<string> Tools;

        internal bool Changed { get; private set; }

        private EquipmentEdit(PlayerData owner, string crestId, ToolCrest.SlotInfo[] slots, int index, string extraId, string tool)
        {
            // The edit is bound to the crest equipped now, and Commit checks this again, so a
            // crest swap in between is rejected.
            if (owner.CurrentCrestID != crestId || string.IsNullOrEmpty(crestId)) throw new InvalidOperationException("El blasón ha cambiado. Vuelve a elegir la ranura.");
            data = owner;
            crests = owner.ToolEquips;
            extras = owner.ExtraToolEquips;
            crest = crestId;
            crestExisted = CrestMap.Get(crests).ContainsKey(crest);
            before = crests.GetData(crest);
            // Gives before its own copy of the slot list, so that list cannot be changed through
            // after's edits; Commit compares stored data against it.
            before.Slots = before.Slots == null ? null : new List<ToolCrestsData.SlotData>(before.Slots);
            after = before;
            // after gets a separate list padded with default slots up to the crest's slot count,
            // so every defined slot has an entry; 2 saved slots and 4 defined give 4 entries.
            after.Slots = before.Slots == null
                ? new List<ToolCrestsData.SlotData>()
                : new List<ToolCrestsData.SlotData>(before.Slots);
            while (after.Slots.Count < slots.Length) after.Slots.Add(new ToolCrestsData.SlotData());
            bool extra = extraId != null;
            // A crest-slot edit needs an in-range index and a slot that is unlocked, either by
            // definition or in its saved data.
            if (!extra && (index < 0 || index >= slots.Length || !SlotUnlocked(slots[index], index < after.Slots.Count ? after.Slots[index] : new ToolCrestsData.SlotData())))
                throw new InvalidOperationException("Ranura bloqueada.");
            if (extra && string.IsNullOrEmpty(extraId)) throw new InvalidOperationException("Ranura extra no disponible.");
            // The crest's required main skill slot may not be emptied.
            if (!extra && Required(slots[index]) && tool.Length == 0) throw new InvalidOperationException("La habilidad principal del blasón es obligatoria.");
            if (tool.Length > 0)
            {
                // Equipping a tool takes it out of every other slot, so it sits in at most one
                // place: here every crest slot except the target, or all crest slots for an
                // extra-slot edit.
                for (int i = 0; i < after.Slots.Count; i++)
                    if ((extra || i != index) && after.Slots[i].EquippedTool == tool)
                    {
                        // Taking the tool from an unlocked required slot would leave that slot
                        // empty, so the move is refused.
                        if (i < slots.Length && Required(slots[i]) && SlotUnlocked(slots[i], after.Slots[i]))
                            throw new InvalidOperationException("Coloca otra habilidad principal antes de mover ésta.");
                        var cleared = after.Slots[i]; cleared.EquippedTool = ""; after.Slots[i] = cleared;
                    }
                // Extra slots holding the tool, except the target, are staged through SetExtra
                // instead of written.
                foreach (var extraSlot in extras.Enumerate())
                    if (extraSlot.Value.EquippedTool == tool && extraSlot.Key != extraId)
                    {
                        var cleared = extraSlot.Value; cleared.EquippedTool = "";
                        SetExtra(extraSlot.Key, cleared);
                    }
            }
            if (extra)
            {
                var next = extras.GetData(extraId);
                next.EquippedTool = tool;
                SetExtra(extraId, next);
            }
            else
            {
                var next = after.Slots[index];
                next.EquippedTool = tool;
                after.Slots[index] = next;
            }
            Tools = after.Slots.Select(x => x.EquippedTool ?? "").ToList();
            // Moving a tool from slot 2 to slot 0 clears slot 2 and fills slot 0, so Same fails
            // and Changed is true; equipping the tool a slot already holds leaves both equal and
            // stages nothing.
            Changed = extraAfter.Count > 0 || !Same(before, after);
        }

        /// <summary>
        /// A slot is open when its definition is not locked or its saved data records it as
        /// unlocked.
        /// </summary>
        internal static bool SlotUnlocked(ToolCrest.SlotInfo slot, ToolCrestsData.SlotData saved)
        {
            return !slot.IsLocked || saved.IsUnlocked;
        }

        /// <summary>
        /// A skill slot with the neutral attack binding is the crest's required main skill slot.
        /// </summary>
        internal static bool Required(ToolCrest.SlotInfo slot)
        {
            return slot.Type == ToolItemType.Skill && slot.AttackBinding == AttackToolBinding.Neutral;
        }

        /// <summary>
        /// A null tool is treated as an empty one, which unequips the slot.
        /// </summary>
        internal static EquipmentEdit Slot(PlayerData data, string crest, ToolCrest.SlotInfo[] slots, int index, string tool)
        {
            return new EquipmentEdit(data, crest, slots, index, null, tool ?? "");
        }

        internal static EquipmentEdit Extra(PlayerData data, string crest, ToolCrest.SlotInfo[] slots, string id, string tool)
        {
            return new EquipmentEdit(data, crest, slots, -1, id, tool ?? "");
        }

        /// <summary>
        /// Skips a value whose tool matches the stored one, so only real changes reach Commit and
        /// rollback.
        /// </summary>
        private void SetExtra(string id, ToolCrestsData.SlotData value)
        {
            var saved = extras.GetData(id);
            if (saved.EquippedTool == value.EquippedTool) return;
            extraBefore[id] = saved;
            extraAfter[id] = value;
            if (ExtraMap.Get(extras).ContainsKey(id)) extraExisted.Add(id);
        }

        /// <summary>
        /// Does nothing when no change was planned, and throws before writing when the crest data,
        /// the extra slots or the crest id no longer match the snapshot.
        /// </summary>
        internal void Commit(Action<List<string>> refresh)
        {
            if (!Changed) return;
            if (!ReferenceEquals(data.ToolEquips, crests) || !ReferenceEquals(data.ExtraToolEquips, extras) || data.CurrentCrestID != crest || !Same(crests.GetData(crest), before))
                throw new InvalidOperationException("El equipo ha cambiado. Vuelve a seleccionar la herramienta.");
            foreach (var item in extraBefore)
                if (!Same(extras.GetData(item.Key), item.Value)) throw new InvalidOperationException("Las ranuras extra han cambiado. Vuelve a seleccionar la herramienta.");
            var saved = after;
            // Stores a fresh list, so the saved data does not share after's list.
            saved.Slots = new List<ToolCrestsData.SlotData>(after.Slots);
            crests.SetData(crest, saved);
            foreach (var item in extraAfter) extras.SetData(item.Key, item.Value);
            try { refresh(Tools); }
            catch
            {
                // Rolls back only values still equal to what was just written, so changes made
                // inside refresh are kept.
                if (ReferenceEquals(data.ToolEquips, crests) && Same(crests.GetData(crest), after))
                {
                    if (crestExisted) crests.SetData(crest, before);
                    else CrestMap.Get(crests).Remove(crest);
                }
                if (ReferenceEquals(data.ExtraToolEquips, extras))
                    foreach (var item in extraAfter)
                        if (Same(extras.GetData(item.Key), item.Value))
                        {
                            if (extraExisted.Contains(item.Key)) extras.SetData(item.Key, extraBefore[item.Key]);
                            else ExtraMap.Get(extras).Remove(item.Key);
                        }
                throw;
            }
        }

        /// <summary>
        /// A null tool and an empty tool count as equal.
        /// </summary>
        private static bool Same(ToolCrestsData.SlotData a, ToolCrestsData.SlotData b)
        {
            return a.IsUnlocked == b.IsUnlocked &&
                   string.Equals(a.EquippedTool ?? "", b.EquippedTool ?? "", StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares lock state, the new-indicator flag and each slot in order; a null slot list
        /// counts as empty.
        /// </summary>
        private static bool Same(ToolCrestsData.Data a, ToolCrestsData.Data b)
        {
            if (a.IsUnlocked != b.IsUnlocked || a.DisplayNewIndicator != b.DisplayNewIndicator) return false;
            if ((a.Slots?.Count ?? 0) != (b.Slots?.Count ?? 0)) return false;
            for (int i = 0; i < (a.Slots?.Count ?? 0); i++)
                if (!Same(a.Slots[i], b.Slots[i])) return false;
            return true;
        }
    }
}
