/*
 * Keeps a JSON profile per save slot for every player slot except index 0, holding vitals, shards,
 * crests, tools and liquids, and puts it back on the live player data. Save builds a Record from
 * live data; while story restrictions protect the profile, it keeps the player's own earlier
 * loadout instead of the forced one. It then writes a .tmp file and swaps it in, with a .bak copy.
 * Load reads the record (falling back to .bak) and restores shards, then either applies the record
 * or parks it as DeferredProfile for RestoreDeferred. BeginCampaign must bind a campaign before
 * Save or Load.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    internal sealed class LocalProfiles
    {
        /// <summary>
        /// The 1 MiB cap is checked on the serialized text before writing and on each file's length
        /// before reading it.
        /// </summary>
        const int MaxProfileBytes = 1024 * 1024;
        readonly LocalSession s;
        Campaign campaign;
        /// <summary>
        /// Re-entrancy flags indexed by slot index, so indices must stay below 8.
        /// </summary>
        readonly bool[] restoring = new bool[8];

        internal LocalProfiles(LocalSession s) { this.s = s; }

        internal Campaign CurrentCampaign => campaign;
        /// <summary>
        /// False when the bound campaign was created for a different profileID than the manager now
        /// reports.
        /// </summary>
        internal bool CampaignSelected => campaign != null && s.Manager != null && campaign.SaveId == s.Manager.profileID;
        /// <summary>
        /// Throws while another campaign is still bound; the new one captures the current profileID
        /// and the BepInEx config path.
        /// </summary>
        internal Campaign BeginCampaign()
        {
            if (campaign != null)
                throw new InvalidOperationException("El perfil sigue vinculado a otra sesión; termina su retirada primero.");
            if (s.Manager == null)
                throw new InvalidOperationException("La partida no está preparada para vincular sus perfiles.");
            return campaign = new Campaign(s.Manager.profileID, BepInEx.Paths.ConfigPath);
        }
        /// <summary>
        /// Clears only when handed the campaign that is currently bound, so a stale handle from an
        /// earlier BeginCampaign does nothing.
        /// </summary>
        internal void EndCampaign(Campaign expected) { if (expected != null && ReferenceEquals(campaign, expected)) campaign = null; }

        string PathFor(PlayerSlot p)
        {
            // Throws without a bound campaign; may still return null when the save id is not
            // positive, and callers then skip.
            var bound = campaign ?? throw new InvalidOperationException("No hay una partida vinculada para este perfil.");
            return bound.PathFor(p.Index);
        }
        /// <summary>
        /// A lone .bak counts as an existing profile, so ReadRecord can still recover from it.
        /// </summary>
        static bool Exists(string path) => File.Exists(path) || File.Exists(path + ".bak");

        internal void Save(PlayerSlot p)
        {
            if (p.Index == 0 || p.Data == null) return;
            var path = PathFor(p);
            if (path == null) return;
            var replaceBackup = false;
            // replaceBackup comes back true when the main file failed and the backup was read;
            // File.Replace then gets no backup path, so the good .bak is not overwritten by the
            // bad main file.
            var existing = Exists(path) ? ReadRecord(path, p, out replaceBackup) : null;
            var constrained = EquipmentRestrictions.ProtectProfile(p.Data);
            var deferred = p.DeferredProfile;
            // Crest precedence: deferred record, then the story baseline or PreviousCrestID while
            // constrained, else the crest now worn.
            var crest = deferred?.Crest ?? (constrained ? s.StoryEquipment?.Baseline(p) ?? p.Data.PreviousCrestID : p.Data.CurrentCrestID);
            // A forced or empty crest is never saved as the player's own: the existing record is
            // reused instead, and if there is none, or its crest is forced too, nothing is
            // written.
            if (constrained && (string.IsNullOrEmpty(crest) || EquipmentRestrictions.Forced(crest)))
            {
                if (existing == null)
                    return;
                deferred = existing;
                crest = deferred.Crest;
                if (string.IsNullOrEmpty(crest) || EquipmentRestrictions.Forced(crest))
                    return;
            }
            // QueuedBlue is read from the manager when p is the context's current player, because
            // the live value sits there then.
            var r = new Record
            {
                Slot = p.Index,
                Identity = p.Identity,
                Crest = p.Data.CurrentCrestID,
                Health = p.Data.health,
                Blue = p.Data.healthBlue,
                Silk = p.Data.silk,
                QueuedBlue = ReferenceEquals(s.Context.Current, p) ? s.Manager.QueuedBlueHealth : p.QueuedBlueHealth,
                ShellShards = p.Data.ShellShards,
                StoredShellShards = p.Data.TempShellShardStore,
                Crests = p.Data.ToolEquips,
                Extras = p.Data.ExtraToolEquips,
                Tools = p.Data.Tools,
                Liquids = p.Data.ToolLiquids,
            };
            if (constrained || deferred != null)
            {
                r.Crest = crest;
                // Records the crest actually worn under restriction, which Load passes to
                // ForcedResources; empty otherwise.
                r.ForcedCrest = constrained ? p.Data.CurrentCrestID : "";
                if (deferred != null)
                {
                    r.Crests = deferred.Crests;
                    r.Extras = deferred.Extras;
                    r.Tools = deferred.Tools;
                    r.Liquids = deferred.Liquids;
                }
                else if (s.StoryEquipment != null && s.StoryEquipment.TrySavedSlabEquipment(p, out var story, out var storyExtras))
                {
                    r.Crests = story;
                    r.Extras = storyExtras;
                }
            }
            // These hooks may rewrite the values by ref before writing, and a Memories snapshot
            // replaces the shard count.
            s.TestTools?.SaveVitals(p, ref r.Health, ref r.Silk);
            s.Memories?.SaveVitals(p, ref r.Health, ref r.Silk, ref r.Blue, ref r.QueuedBlue);
            if (s.Memories?.SnapshotFor(p, out var ordinary) == true)
                r.ShellShards = ordinary.ShellShards;
            var json = JsonConvert.SerializeObject(r, Formatting.None);
            if (Encoding.UTF8.GetByteCount(json) > MaxProfileBytes) throw new InvalidDataException("El perfil supera 1 MiB.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // When the main file exists, File.Replace swaps the finished .tmp in and keeps the
            // previous file as .bak; on a first save the .tmp is simply moved into place.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, replaceBackup ? null : path + ".bak");
            else File.Move(tmp, path);
        }

        internal void Load(PlayerSlot p)
        {
            if (restoring[p.Index]) throw RestoreInterrupted();
            var path = PathFor(p);
            // No profile on disk: pending shard pickups are reset and the live data is kept.
            if (path == null || !Exists(path)) { p.PendingShardPickups = 0; return; }
            Record r = ReadRecord(path, p);
            PartyShards.Restore(p, r);
            // Under restrictions the record is parked for RestoreDeferred; vitals are applied now
            // only when ForcedResources accepts the saved and current forced crests.
            if (EquipmentRestrictions.ProtectProfile(p.Data))
            {
                p.DeferredProfile = r;
                if (ProfileEquipment.ForcedResources(r.ForcedCrest, p.Data.CurrentCrestID))
                    WithRestoreContext(p, require => { ApplyVitals(p, r); require(); });
            }
            else
                Apply(p, r, true);
        }
        /// <summary>
        /// Applies a parked record once restrictions lift, without vitals.
        /// </summary>
        internal void RestoreDeferred(PlayerSlot p)
        {
            var r = p.DeferredProfile;
            if (r == null || EquipmentRestrictions.ProtectProfile(p.Data)) return;
            // Data and handle are captured so the record is cleared only if the same player still
            // owns the slot afterwards; otherwise it stays for a later attempt.
            var data = p.Data; var handle = p.Handle;
            Apply(p, r, false);
            if (p.Requested && s.IsCurrent(p) && ReferenceEquals(p.Data, data) && p.Handle == handle &&
                ReferenceEquals(p.DeferredProfile, r))
                p.DeferredProfile = null;
        }
        private static InvalidOperationException RestoreInterrupted()
        {
            return new InvalidOperationException("La restauración del perfil se interrumpió porque cambió su propietario o ya se estaba restaurando.");
        }
        /// <summary>
        /// Runs apply with the slot entered as context and passes it a guard to call between steps;
        /// the guard checks that owner, deferred record, campaign and active session all match what
        /// was captured when the call began.
        /// </summary>
        internal void WithRestoreContext(PlayerSlot p, Action<Action> apply)
        {
            if (restoring[p.Index]) throw RestoreInterrupted();
            var identity = new ActorPreparation(s, p);
            var expected = p.DeferredProfile;
            var bound = campaign;
            var active = LocalSession.Active;
            bool Ready()
            {
                return identity.Current && p.Requested && p.Ready && ReferenceEquals(s.Slots[p.Index], p) &&
                    ReferenceEquals(p.DeferredProfile, expected) && ReferenceEquals(campaign, bound) &&
                    (bound == null || CampaignSelected) && ReferenceEquals(LocalSession.Active, active);
            }
            // Beyond Ready, a step may only proceed while p is the context's current player, no
            // target selection is active and native state is current.
            void Commit()
            {
                if (!Ready() || !ReferenceEquals(s.Context.Current, p) || s.Context.IsTargetSelection ||
                    !s.NativeStateCurrent)
                    throw RestoreInterrupted();
            }
            if (!Ready()) throw RestoreInterrupted();
            // Set only after the first check passes and cleared in finally even on throw; while
            // set, Load and another restore for this slot throw.
            restoring[p.Index] = true;
            try
            {
                using (s.Context.Enter(p, false))
                {
                    // Checking before, between steps and after means a change mid-restore throws
                    // and skips the remaining steps, while steps already done stay applied.
                    Commit(); apply(Commit); Commit();
                }
            }
            finally { restoring[p.Index] = false; }
        }

        void Apply(PlayerSlot p, Record r, bool vitals)
        {
            WithRestoreContext(p, require =>
            {
                // Saved crests that are missing, locked, slotless or rejected by RestoreVersion
                // are skipped.
                foreach (var kv in r.Crests.Enumerate())
                {
                    var crest = ToolItemManager.GetCrestByName(kv.Key);
                    crest = CrestVersions.Latest(crest);
                    if (crest && crest.IsUnlocked && kv.Value.Slots != null)
                    {
                        var current = crest.name;
                        if (!ProfileEquipment.RestoreVersion(kv.Key, current, r.Crests)) continue;
                        var data = p.Data.ToolEquips.GetData(current);
                        ToolItemManager.SetEquippedTools(current, ProfileEquipment.RestoreSlots(crest.Slots, data,
                            kv.Value, IsCurrent));
                        require();
                    }
                }
                ProfileEquipment.RestoreExtras(p.Data.ExtraToolEquips, r.Extras, PlayerEquipment.Extras(), IsCurrent);
                ToolRuntime.MarkEquipmentChanged(s.ToolManager);
                require();
                foreach (var kv in r.Liquids.Enumerate())
                {
                    // Refill counts are clamped to 0..100000 before storing.
                    var d = kv.Value; d.RefillsLeft = Mathf.Clamp(d.RefillsLeft, 0, 100000);
                    p.Data.ToolLiquids.SetData(kv.Key, d);
                }
                var crest2 = ToolItemManager.GetCrestByName(r.Crest);
                crest2 = CrestVersions.Latest(crest2);
                // A crest that is locked or hidden leaves the currently equipped crest in place.
                if (crest2 && crest2.IsUnlocked && crest2.IsVisible)
                {
                    ToolItemManager.SetEquippedCrest(crest2.name);
                    require();
                }
                ToolItemManager.SendEquippedChangedEvent(true);
                require();
                p.Hero.CharmUpdate();
                require();
                foreach (var kv in r.Tools.Enumerate())
                {
                    var tool = ToolItemManager.GetToolByName(kv.Key);
                    if (tool && tool.IsUnlockedNotHidden)
                    {
                        var d = p.Data.Tools.GetData(kv.Key);
                        // Amounts are clamped to the tool's storage, so a saved 12 with storage 8
                        // becomes 8.
                        d.AmountLeft = Mathf.Clamp(kv.Value.AmountLeft, 0, ToolItemManager.GetToolStorageAmount(tool));
                        p.Data.Tools.SetData(kv.Key, d);
                    }
                }
                if (vitals) ApplyVitals(p, r);
            });
        }
        void ApplyVitals(PlayerSlot p, Record r)
        {
            // Silk is clamped to the current maximum (saved 15 with max 9 gives 9), blue values
            // are floored at 0, and a positive queued blue amount raises its event.
            p.Data.health = ProfileEquipment.RestoreHealth(r.Health, p.Data.CurrentMaxHealth);
            p.Data.healthBlue = Math.Max(0, r.Blue);
            p.Data.silk = Mathf.Clamp(r.Silk, 0, p.Data.CurrentSilkMax);
            s.Manager.QueuedBlueHealth = Math.Max(0, r.QueuedBlue);
            if (s.Manager.QueuedBlueHealth > 0) EventRegister.SendEvent(EventRegisterEvents.AddQueuedBlueHealth, null);
        }
        internal static Record ReadRecord(string path, PlayerSlot p) => ReadRecord(path, p, out _);
        /// <summary>
        /// Only IO, access and JSON errors fall back to .bak; the InvalidDataException from size or
        /// identity checks is not caught by these filters and propagates without trying the backup.
        /// </summary>
        static Record ReadRecord(string path, PlayerSlot p, out bool recovered)
        {
            Record Read(string file)
            {
                if (new FileInfo(file).Length > MaxProfileBytes) throw new InvalidDataException("El perfil supera 1 MiB.");
                var r = JsonConvert.DeserializeObject<Record>(File.ReadAllText(file));
                // Requires schema 1, matching slot and identity, and all four equipment
                // collections present.
                if (r == null || r.Schema != 1 || r.Slot != p.Index || r.Identity != p.Identity ||
                    r.Crests == null || r.Extras == null || r.Tools == null || r.Liquids == null)
                    throw new InvalidDataException("Identidad o formato del perfil incompatible.");
                return r;
            }
            recovered = false;
            try { return Read(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
            {
                if (!File.Exists(path + ".bak"))
                    throw new InvalidDataException("No se pudo leer el perfil: " + e.GetBaseException().Message, e);
                try
                {
                    var backup = Read(path + ".bak");
                    recovered = true;
                    return backup;
                }
                catch (Exception b) when (b is IOException || b is UnauthorizedAccessException || b is JsonException)
                {
                    // Both errors are kept together as the inner exception.
                    throw new InvalidDataException("El perfil y su copia no son válidos.", new AggregateException(e, b));
                }
            }
        }
        /// <summary>
        /// Predicate handed to RestoreSlots and RestoreExtras: true only for an unlocked,
        /// non-hidden tool of the requested type.
        /// </summary>
        internal static bool IsCurrent(string id, ToolItemType type)
        {
            var t = ToolItemManager.GetToolByName(id);
            return t && t.IsUnlockedNotHidden && t.Type == type;
        }

        internal sealed class Campaign
        {
            internal readonly int SaveId;
            internal readonly string DirectoryPath;

            internal Campaign(int saveId, string configPath)
            {
                SaveId = saveId;
                // A non-positive save id yields no directory, so PathFor returns null; save 3,
                // index 1 gives <config>/SilksongCyrorix/Save-3/P2.json.
                DirectoryPath = saveId <= 0 ? null :
                    Path.Combine(Path.GetFullPath(configPath), "SilksongCyrorix", "Save-" + saveId);
            }

            internal string PathFor(int index) => DirectoryPath == null ? null : Path.Combine(DirectoryPath, "P" + (index + 1) + ".json");
        }

        /// <summary>
        /// JSON shape of a profile: Schema defaults to 1, which ReadRecord requires, and
        /// collections start non-null.
        /// </summary>
        internal sealed class Record
        {
            public int Slot;
            public Guid Identity;
            public int Health, Blue, Silk, QueuedBlue;
            public int? ShellShards, StoredShellShards;
            public int Schema = 1;
            public string Build = "0.211.0";
            public string Crest = "", ForcedCrest = "";
            public ToolCrestsData Crests = new ToolCrestsData();
            public FloatingCrestSlotsData Extras = new FloatingCrestSlotsData();
            public ToolItemsData Tools = new ToolItemsData();
            public ToolItemLiquidsData Liquids = new ToolItemLiquidsData();
        }
    }
}
