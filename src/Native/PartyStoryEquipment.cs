/*
 * Mirrors a story-forced crest from one player onto every requested slot, then restores each
 * player's earlier crest once the forcing ends. Before and Completed bracket a native equip.
 * Before captures a candidate Entry and checkpoints each requested slot when the requested crest
 * is forced; Completed then forces the result on the others, or releases when the crest moved away
 * from the forced one. Tick polls the primary player's crest to catch changes made outside that
 * bracket and retries unfinished releases. The busy flag blocks re-entry while Force, Release or
 * an Apply is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrorix.Silksong.Native
{
    // Story crest changes through public tool APIs.
    internal abstract class StoryEquipmentBackend
    {
        internal abstract void Apply(PlayerSlot player, string crest, bool temporary, bool removeTools);
    }

    internal sealed class PartyStoryEquipment
    {
        internal sealed class Entry
        {
            /// <summary>
            /// The identity check: an entry counts only while its slot still holds this same
            /// PlayerData.
            /// </summary>
            internal PlayerData Data;
            internal string Crest = "";
            internal string Previous = "";
            internal bool Temporary;
            /// <summary>
            /// The crest forced onto this player. Release re-equips the baseline only while the
            /// player still wears it.
            /// </summary>
            internal string Owned = "";
            internal ToolCrestsData SlabCrests;
            internal FloatingCrestSlotsData SlabExtras;
        }

        /// <summary>
        /// The token returned by Before and checked by Completed for its owner and the player's
        /// data.
        /// </summary>
        internal sealed class Change
        {
            internal PartyStoryEquipment Owner;
            internal PlayerSlot Player;
            internal PlayerData Data;
            internal string Before = "";
            internal Entry[] Candidates;
            internal bool Temporary;
            internal bool RemoveTools;
        }
        private readonly LocalSession s;
        private readonly StoryEquipmentBackend backend;
        private readonly Action<PlayerSlot> checkpoint;
        private readonly Action<PlayerSlot> restore;
        /// <summary>
        /// One entry per slot index, up to eight.
        /// </summary>
        private readonly Entry[] entries = new Entry[8];
        private bool busy, releasing, temporary, removeTools;
        private string forced = "";
        internal string LastError = "";

        internal PartyStoryEquipment(LocalSession session)
            : this(session, new NativeBackend(), session.Save, p => session.Profiles.RestoreDeferred(p))
        {
        }

        internal PartyStoryEquipment(LocalSession session, StoryEquipmentBackend backend,
            Action<PlayerSlot> checkpoint, Action<PlayerSlot> restore)
        {
            s = session;
            this.backend = backend;
            this.checkpoint = checkpoint;
            this.restore = restore;
        }

        /// <summary>
        /// The baseline is the crest to return to later. When the current crest is forced, it comes
        /// from the deferred profile crest or else PreviousCrestID, and a baseline that is itself
        /// forced becomes "". Tool equips for the slab ("Cloakless") are captured only for
        /// non-primary slots with no saved slab data, and only while the crest is not forced or is
        /// the "saved" case: wearing "Cursed" over a prior entry that owned "Cursed" with a
        /// non-forced baseline.
        /// </summary>
        private static Entry Capture(PlayerSlot p, bool slab = false, Entry prior = null)
        {
            PlayerData data = p.Data;
            if (prior != null && prior.Data != data) prior = null;
            string baseline = EquipmentRestrictions.Forced(data.CurrentCrestID)
                ? p.DeferredProfile?.Crest ?? data.PreviousCrestID : data.CurrentCrestID;
            if (EquipmentRestrictions.Forced(baseline)) baseline = "";
            var entry = new Entry
            {
                Data = data, Crest = baseline ?? "", Previous = data.PreviousCrestID ?? "",
                Temporary = !EquipmentRestrictions.Forced(data.CurrentCrestID) && data.IsCurrentCrestTemp
            };
            bool saved = data.CurrentCrestID == "Cursed" && prior != null && prior.Data == data
                && prior.Owned == "Cursed" && !string.IsNullOrEmpty(prior.Crest)
                && !EquipmentRestrictions.Forced(prior.Crest);
            if (slab && p.Index != 0 && prior?.SlabCrests == null
                && (!EquipmentRestrictions.Forced(data.CurrentCrestID) || saved))
            {
                var part = PlayerDataPartition.Create(data);
                entry.SlabCrests = part.ToolEquips;
                entry.SlabExtras = part.ExtraToolEquips;
            }
            return entry;
        }

        private Entry ResolveEntry(PlayerSlot p, string crest, Entry candidate)
        {
            Entry entry = entries[p.Index];
            // An entry or candidate for a different PlayerData is discarded, so a replaced player
            // starts fresh.
            if (entry != null && entry.Data != p.Data) entry = null;
            if (candidate != null && candidate.Data != p.Data) candidate = null;
            if (entry == null) entries[p.Index] = entry = candidate
                ?? Capture(p, crest == "Cloakless");
            else if (crest == "Cloakless" && entry.SlabCrests == null)
            {
                Entry capture = candidate ?? Capture(p, true, entry);
                if (capture.SlabCrests != null && capture.SlabExtras != null)
                {
                    entry.SlabCrests = capture.SlabCrests;
                    entry.SlabExtras = capture.SlabExtras;
                }
            }
            return entry;
        }

        /// <summary>
        /// Work is possible while this session is the active one, or while no session is active and
        /// this one is not bound.
        /// </summary>
        private bool Available => s.AcceptsNewWork && (LocalSession.Active == s
            || (LocalSession.Active == null && !s.Bound));
        private bool Owns(PlayerSlot p, PlayerData data) => Available && p.Requested
            && s.Slots[p.Index] == p && p.Data == data;

        internal Change Before(PlayerSlot p, string requested, bool markTemp, bool remove)
        {
            // Returns null when busy or when the slot no longer owns its data. A non-forced
            // request gets a change without candidates.
            if (busy || p.Data == null || !Owns(p, p.Data)) return null;
            var change = new Change { Owner = this, Player = p, Data = p.Data,
                Before = p.Data.CurrentCrestID ?? "", Temporary = markTemp, RemoveTools = remove };
            if (!EquipmentRestrictions.Forced(requested)) return change;
            // Capture and checkpoint before the native equip runs.
            change.Candidates = new Entry[8];
            foreach (PlayerSlot q in s.Slots)
                if (q.Requested && q.Data != null)
                {
                    // Capture and checkpoint happen for every requested slot, the native one
                    // included, so each has a saved baseline.
                    change.Candidates[q.Index] = Capture(q, requested == "Cloakless", entries[q.Index]);
                    checkpoint(q);
                }
            return change;
        }

        internal void Completed(Change change)
        {
            if (change == null || busy || change.Owner != this
                || !Owns(change.Player, change.Data)) return;
            string after = change.Data.CurrentCrestID ?? "";
            if (EquipmentRestrictions.Forced(after))
                Force(after, change.Temporary, change.RemoveTools, change.Candidates, change.Player);
            else if (forced.Length > 0 && change.Before == forced) Release();
        }

        /// <summary>
        /// The native slot keeps its own equip; every other requested slot is set to the crest. A
        /// failure for one player goes into LastError and the loop moves on, and it stops once the
        /// session is no longer available.
        /// </summary>
        private void Force(string crest, bool markTemp, bool remove, Entry[] candidates,
            PlayerSlot native)
        {
            if (busy) return;
            busy = true;
            forced = crest;
            temporary = markTemp;
            removeTools = remove;
            releasing = false;
            try
            {
                foreach (PlayerSlot target in s.Slots)
                {
                    if (!Available) break;
                    if (!target.Requested || target.Data == null) continue;
                    // Owned is recorded before Apply, so Release can restore this slot even when
                    // Apply fails.
                    ResolveEntry(target, crest, candidates?[target.Index]).Owned = crest;
                    // Native slot kept its equip.
                    if (target == native) continue;
                    try { Apply(target, crest, markTemp, remove); }
                    catch (Exception failure)
                    {
                        LastError = "P" + (target.Index + 1) + ": " + failure.GetBaseException().Message;
                    }
                }
                s.Trace?.Record("story-equipment", "campaign crest " + crest, 0);
            }
            finally { busy = false; }
        }

        /// <summary>
        /// A ready, current player is equipped through the backend inside its own context.
        /// Afterwards, ownership, the actor and the context identity are checked again, and the
        /// native cursed flag follows the crest actually worn. Any other player has its PlayerData
        /// written directly. Returns false when ownership is lost.
        /// </summary>
        private bool Apply(PlayerSlot p, string crest, bool markTemp, bool remove)
        {
            PlayerData expected = p.Data;
            if (!Owns(p, expected)) return false;
            if (p.Ready && !p.Initializing && s.IsCurrent(p))
            {
                var actor = new ActorPreparation(s, p);
                using (s.Context.Enter(p, false))
                {
                    backend.Apply(p, crest, markTemp, remove);
                    if (!Owns(p, expected) || !actor.Current || !s.Context.CurrentIdentity) return false;
                    ToolRuntime.SetNativeCursed(expected.CurrentCrestID == "Cursed");
                    expected.IsCurrentCrestTemp = markTemp;
                }
            }
            else
            {
                p.Tools.SetCursed(crest == "Cursed");
                // PreviousCrestID moves only when the crest actually changes, so reapplying the
                // same crest keeps the earlier value.
                if (expected.CurrentCrestID != crest) expected.PreviousCrestID = expected.CurrentCrestID;
                expected.CurrentCrestID = crest;
                expected.IsCurrentCrestTemp = markTemp;
            }
            return true;
        }

        /// <summary>
        /// Each entry is restored in turn. A player still wearing the owned crest gets the slab
        /// equips, the baseline crest with its temporary flag, and the saved PreviousCrestID. A
        /// player who has since changed crest skips the re-equip but still has its profile
        /// restored. An entry is cleared only if it was not replaced during these calls.
        /// </summary>
        private void Release()
        {
            if (busy) return;
            busy = true;
            releasing = true;
            forced = "";
            try
            {
                foreach (PlayerSlot p in s.Slots)
                {
                    if (!Available) break;
                    Entry was = entries[p.Index];
                    if (was == null) continue;
                    if (!Owns(p, was.Data))
                    {
                        entries[p.Index] = null;
                        continue;
                    }
                    try
                    {
                        if (p.Data.CurrentCrestID == was.Owned)
                        {
                            RestoreSlabSlots(p.Data, was);
                            // Without removing tools, the equips restored just above stay in
                            // place.
                            if (!Apply(p, was.Crest, was.Temporary, false) || !Owns(p, was.Data) || entries[p.Index] != was) continue;
                            was.Data.PreviousCrestID = was.Previous;
                        }
                        if (!Owns(p, was.Data) || entries[p.Index] != was) continue;
                        if (p.Ready && s.IsCurrent(p)) restore(p);
                        if (entries[p.Index] == was) entries[p.Index] = null;
                    }
                    catch (Exception failure)
                    {
                        LastError = "P" + (p.Index + 1) + ": " + failure.GetBaseException().Message;
                    }
                }
                // releasing stays true while any entry is left, so Tick calls Release again later.
                releasing = false;
                foreach (Entry entry in entries)
                    if (entry != null) { releasing = true; break; }
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Copies only the equipped tool for each slot index, up to the shorter list. For example,
        /// with 3 saved slots and 2 current ones, only the first two are written. Extra slots are
        /// copied by key.
        /// </summary>
        private static void RestoreSlabSlots(PlayerData data, Entry entry)
        {
            if (entry.SlabCrests == null || entry.SlabExtras == null) return;
            foreach (KeyValuePair<string, ToolCrestsData.Data> pair in entry.SlabCrests.Enumerate())
            {
                ToolCrestsData.Data current = data.ToolEquips.GetData(pair.Key);
                if (current.Slots == null || pair.Value.Slots == null) continue;
                int count = Math.Min(current.Slots.Count, pair.Value.Slots.Count);
                for (int i = 0; i < count; i++)
                {
                    ToolCrestsData.SlotData slot = current.Slots[i];
                    slot.EquippedTool = pair.Value.Slots[i].EquippedTool;
                    current.Slots[i] = slot;
                }
                data.ToolEquips.SetData(pair.Key, current);
            }
            foreach (KeyValuePair<string, ToolCrestsData.SlotData> pair in entry.SlabExtras.Enumerate())
            {
                ToolCrestsData.SlotData current = data.ExtraToolEquips.GetData(pair.Key);
                current.EquippedTool = pair.Value.EquippedTool;
                data.ExtraToolEquips.SetData(pair.Key, current);
            }
        }

        /// <summary>
        /// Answers only for non-primary slots that still wear the owned crest and have both slab
        /// parts saved. The saved equips are applied to a partition built from the player's data.
        /// </summary>
        internal bool TrySavedSlabEquipment(PlayerSlot p,
            out ToolCrestsData crests, out FloatingCrestSlotsData extras)
        {
            crests = null;
            extras = null;
            Entry entry = entries[p.Index];
            if (p.Index == 0 || entry == null || entry.Data != p.Data
                || entry.Owned != p.Data.CurrentCrestID
                || entry.SlabCrests == null || entry.SlabExtras == null) return false;
            var data = PlayerDataPartition.Create(p.Data);
            RestoreSlabSlots(data, entry);
            crests = data.ToolEquips;
            extras = data.ExtraToolEquips;
            return true;
        }

        internal void Tick()
        {
            if (busy || !Available || s.Primary.Data == null) return;
            string global = s.Primary.Data.CurrentCrestID ?? "";
            if (EquipmentRestrictions.Forced(global))
            {
                if (forced != global)
                {
                    // A new forced crest on the primary player is pushed to everyone, with tools
                    // removed and the primary player treated as the native slot.
                    Force(global, s.Primary.Data.IsCurrentCrestTemp, true, null, s.Primary);
                    return;
                }
                foreach (PlayerSlot p in s.Slots)
                {
                    // Reapplies the forced crest to any non-primary slot that differs from it or
                    // has no entry for its current data, such as a player who joined later.
                    if (!Available || p.Index == 0 || !p.Requested || p.Data == null
                        || (p.Data.CurrentCrestID == global && entries[p.Index] != null
                            && entries[p.Index].Data == p.Data)) continue;
                    busy = true;
                    try
                    {
                        ResolveEntry(p, global, null).Owned = global;
                        Apply(p, global, temporary, removeTools);
                    }
                    catch (Exception failure) { LastError = failure.GetBaseException().Message; }
                    finally { busy = false; }
                }
            }
            else if (forced.Length > 0 || releasing)
                Release();
        }

        /// <summary>
        /// Tick runs first, so forcing is settled before this player is handled. A player with an
        /// entry gets the forced crest again; otherwise its profile is restored unless
        /// ProtectProfile holds.
        /// </summary>
        internal void Started(PlayerSlot p)
        {
            if (!Available) return;
            Tick();
            if (!Owns(p, p.Data)) return;
            Entry was = entries[p.Index];
            if (was != null && was.Data == p.Data && forced.Length > 0)
            {
                busy = true;
                try { Apply(p, forced, temporary, removeTools); }
                finally { busy = false; }
            }
            else if (!EquipmentRestrictions.ProtectProfile(p.Data)) restore(p);
        }

        internal void Forget(PlayerSlot p) => entries[p.Index] = null;

        internal string Baseline(PlayerSlot p)
        {
            Entry entry = entries[p.Index];
            // Falls back to PreviousCrestID when there is no matching entry.
            return entry != null && entry.Data == p.Data ? entry.Crest : p.Data.PreviousCrestID ?? "";
        }

        /// <summary>
        /// Forgets all state without touching any player's crests.
        /// </summary>
        internal void Clear()
        {
            Array.Clear(entries, 0, entries.Length);
            forced = "";
            busy = releasing = false;
        }

        internal object Snapshot() => new { crest = forced, restoring = releasing, error = LastError };

        private sealed class NativeBackend : StoryEquipmentBackend
        {
            /// <summary>
            /// The crest is looked up by name in its latest version. If it is missing and the name
            /// is not forced, the first unlocked, visible, non-forced crest is used instead, and if
            /// there is still none the method throws. An empty name always takes the fallback path.
            /// </summary>
            internal override void Apply(PlayerSlot p, string crest, bool temporary, bool removeTools)
            {
                ToolCrest tool = string.IsNullOrEmpty(crest)
                    ? null : CrestVersions.Latest(ToolItemManager.GetCrestByName(crest));
                if (!tool && !EquipmentRestrictions.Forced(crest))
                    foreach (ToolCrest candidate in ToolItemManager.GetAllCrests())
                        if (candidate && candidate.IsUnlocked && candidate.IsVisible
                            && !EquipmentRestrictions.Forced(candidate.name)) { tool = candidate; break; }
                if (!tool)
                    throw new System.InvalidOperationException("Blasón de historia no disponible: " + crest);
                ToolItemManager.AutoEquip(tool, temporary, removeTools);
                p.Hero.CharmUpdate();
            }
        }
    }
}
