/*
 * Carries a seat's saved crests, tool slots, extra slots and health onto its current player data,
 * and waits on a quest acceptance popup for the player who opened it. UpgradeCrest and
 * RestoreExtras write into the data they are given. The slot helpers keep the current tool
 * wherever a saved one is invalid or its slot locked, then drop duplicate tools. QuestPromptWait
 * is driven by Tick with elapsed time and by Complete from a subscription. It delivers completion
 * at most once, gives up waiting after 8 seconds, and cancels the menu if it has not moved on 1.5
 * seconds after delivery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TeamCherry.Localization;
using GlobalEnums;
using InControl;

namespace Cyrorix.Silksong.Native
{
    internal static class ProfileEquipment
    {
        /// <summary>
        /// True only when the saved value is non-empty and ordinally equal to the current one.
        /// </summary>
        internal static bool ForcedResources(string saved, string current) => !string.IsNullOrEmpty(saved) && string.Equals(saved, current, StringComparison.Ordinal);

        internal static bool RestoreVersion(string source, string target, ToolCrestsData saved)
        {
            if (source == target) return true;
            // A different target is allowed only if the saved crests hold no unlocked entry for it
            // with a slot list.
            return !saved.Enumerate().Any(other => other.Key == target && other.Value.IsUnlocked && other.Value.Slots != null);
        }
        internal static bool UpgradeCrest(PlayerData data, string source, string target)
        {
            // Nothing changes when the crests match or the target is already unlocked; otherwise
            // the target is unlocked, flagged as new, and given the source's slots.
            if (source == target) return false;
            ToolCrestsData.Data current = data.ToolEquips.GetData(target);
            if (current.IsUnlocked) return false;
            ToolCrestsData.Data old = data.ToolEquips.GetData(source);
            current.IsUnlocked = true;
            current.DisplayNewIndicator = true;
            // A new list is built, so adding or removing entries in one crest's list does not
            // affect the other.
            current.Slots = old.Slots == null ? new List<ToolCrestsData.SlotData>() : new List<ToolCrestsData.SlotData>(old.Slots);
            data.ToolEquips.SetData(target, current);
            return true;
        }
        internal static int RestoreHealth(int saved, int maximum)
        {
            // Maximum is floored at 1, and a saved value of zero or less means full health: saved
            // 9 with maximum 5 gives 5, and saved 0 with maximum 0 gives 1.
            maximum = Math.Max(1, maximum);
            return saved > 0 ? Math.Min(saved, maximum) : maximum;
        }
        internal static List<string> RestoreSlots(ToolCrest.SlotInfo[] slots, ToolCrestsData.Data current, ToolCrestsData.Data saved, Func<string, ToolItemType, bool> valid)
        {
            // The count covers both the crest's slot definitions and the existing slot list, so
            // every index used below is in range.
            int count = Math.Max(slots.Length, current.Slots?.Count ?? 0);
            var result = new List<string>(count);
            for (int i = 0; i < count; i++) result.Add(current.Slots != null && i < current.Slots.Count ? current.Slots[i].EquippedTool ?? "" : "");
            // Only slots that exist both in the crest and in the saved data are restored; locked
            // slots keep their current tool.
            for (int i = 0; i < slots.Length && i < (saved.Slots?.Count ?? 0); i++)
            {
                ToolCrestsData.SlotData old = current.Slots != null && i < current.Slots.Count ? current.Slots[i] : new ToolCrestsData.SlotData();
                if (!EquipmentEdit.SlotUnlocked(slots[i], old)) continue;
                string tool = saved.Slots[i].EquippedTool ?? "";
                // A saved tool that fails validation leaves the current one. An empty saved slot
                // clears only optional slots, so required slots keep their tool.
                if (tool.Length > 0) { if (valid(tool, slots[i].Type)) result[i] = tool; }
                else if (!EquipmentEdit.Required(slots[i])) result[i] = "";
            }
            var active = new HashSet<string>(StringComparer.Ordinal);
            // Required slots claim tools first. If tool x sits in optional slot 0 and required
            // slot 2, pass 0 keeps slot 2 and pass 1 clears slot 0. Entries beyond the crest's
            // slot count are not checked.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < slots.Length; i++)
                    if (EquipmentEdit.Required(slots[i]) == (pass == 0) && result[i].Length != 0 && !active.Add(result[i])) result[i] = "";
            return result;
        }
        internal static void RestoreExtras(FloatingCrestSlotsData target, FloatingCrestSlotsData saved, PlayerEquipment.ExtraSlot[] available, Func<string, ToolItemType, bool> valid)
        {
            // ToDictionary throws if the saved data repeats a slot id.
            Dictionary<string, ToolCrestsData.SlotData> old = saved.Enumerate().ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            foreach (PlayerEquipment.ExtraSlot slot in available)
                if (old.TryGetValue(slot.Id, out ToolCrestsData.SlotData seen))
                {
                    string tool = seen.EquippedTool ?? "";
                    // An invalid saved tool is skipped, leaving the target slot as it was; an
                    // empty one clears it.
                    if (tool.Length > 0 && !valid(tool, slot.Type)) continue;
                    ToolCrestsData.SlotData data = target.GetData(slot.Id);
                    data.EquippedTool = tool;
                    target.SetData(slot.Id, data);
                }
            HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
            // Ordering by key makes the alphabetically first slot keep a duplicated tool. ToArray
            // finishes reading before SetData writes to the same collection.
            foreach (KeyValuePair<string, ToolCrestsData.SlotData> slot in target.Enumerate().OrderBy(p => p.Key, StringComparer.Ordinal).ToArray())
            {
                string tool = slot.Value.EquippedTool ?? "";
                if (tool.Length != 0 && !used.Add(tool)) { ToolCrestsData.SlotData data = slot.Value; data.EquippedTool = ""; target.SetData(slot.Key, data); }
            }
        }
    }

    internal sealed class QuestPromptWait
    {
        readonly MenuWindows.Run menu;
        readonly Action complete;
        readonly Action close;
        Action unsubscribe;
        /// <summary>
        /// delivered is set once completion has been attempted, and finished once Cancel has run.
        /// </summary>
        bool delivered, finished;
        float elapsed;
        internal QuestPromptWait(MenuWindows.Run menu, Action complete, Action close) { this.menu = menu; this.complete = complete; this.close = close; }
        internal void SetSubscription(Action remove) => unsubscribe = remove;
        internal void Complete() => Finish(false);
        internal void Tick(float delta)
        {
            if (finished) return;
            if (!menu.Available)
            {
                // If the body is still current but the quest origin is gone, the wait ends
                // quietly; otherwise the whole menu is cancelled.
                if (menu.BodyCurrent && !menu.QuestOriginActive) { Cancel(false); return; }
                menu.Cancel("quest popup lost its initiating conversation");
                return;
            }
            // Non-finite and non-positive deltas are ignored.
            if (!Core.PartyMath.Finite(delta) || delta <= 0f) return;
            // Each tick adds at most 0.1 s, so a single long stall cannot trigger the timeouts;
            // the 8 s wait takes at least 80 ticks.
            elapsed += Math.Min(delta, 0.1f);
            if (delivered)
            {
                if (elapsed < 1.5f) return;
                menu.Session.TryReportFlow("quest", "accepted quest dialogue did not leave its original state; closing it", menu.Player.Index + 1);
                menu.Cancel("quest dialogue did not advance");
            }
            else if (elapsed >= 8f) Finish(true);
        }
        void Finish(bool timedOut)
        {
            if (finished || delivered) return;
            if (!menu.Available) { menu.Cancel("quest popup lost its initiating conversation"); return; }
            // Resetting elapsed starts the 1.5 s post-delivery window from here.
            delivered = true; elapsed = 0f;
            // An exception is passed to the menu and rethrown. In every case, the wait ends
            // without closing the popup once the quest origin is no longer active.
            try
            {
                // The subscription is dropped first so it cannot call Complete again during
                // completion.
                RemoveSubscription();
                using (MenuWindows.Scope scope = menu.Enter())
                {
                    if (timedOut)
                    {
                        close();
                        menu.Session.TryReportFlow("quest", "acceptance popup missed its completion event; resumed native dialogue", menu.Player.Index + 1);
                    }
                    // Availability is checked again, because closing the popup may change it.
                    if (menu.Available) complete();
                }
            }
            catch (Exception e) { menu.Fail(e); throw; }
            finally { if (!menu.QuestOriginActive) Cancel(false); }
        }
        internal void Cancel(bool closePopup)
        {
            if (finished) return;
            finished = true;
            // The menu clears this prompt even if unsubscribing or closing throws.
            try
            {
                RemoveSubscription();
                if (closePopup) close();
            }
            finally { menu.ClearQuestPrompt(this); }
        }
        void RemoveSubscription()
        {
            // The remover is taken and nulled before it is invoked, so it runs at most once even
            // if re-entered.
            Action remove = unsubscribe;
            unsubscribe = null;
            remove?.Invoke();
        }
    }
}
