/*
 * Holds the test state for a local party and gates most test actions on Available, which requires
 * the session to be bound, idle and not in a transition. Enabling loads a per-campaign JSON map
 * from player identity to an ability bitmask. In-memory overrides keyed by slot, identity and
 * ability take precedence over that mask, and the mask takes precedence over the native flags that
 * Read would otherwise return. Capacity trials are offsets applied to native maxima in a postfix.
 * SaveVitals, EnteredMemory and ClearCapacity take any trial surplus back out of health and silk.
 * Travel is armed first and launched later from Tick, while pointer moves act at once and the
 * ending branch acts on a later state entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native;

/// <summary>Opt-in party and local-campaign debugging. Never creates a native save slot.</summary>
internal sealed class PartyTestTools
{
    private readonly LocalSession s;
    internal const int BoostedDamageMultiplier = 25;
    internal bool Enabled { get; private set; }
    internal bool DamageBoost { get; private set; }
    /// <summary>
    /// Damage is multiplied only while both the tools and the boost are on; otherwise 1 leaves
    /// damage unchanged.
    /// </summary>
    internal int DamageMultiplier => Enabled && DamageBoost ? BoostedDamageMultiplier : 1;
    /// <summary>
    /// Asking for the boost while the tools are disabled stores false, so a later enable starts
    /// without it.
    /// </summary>
    internal void SetDamageBoost(bool active) => DamageBoost = Enabled && active;

    /// <summary>
    /// Disabling always runs the full Reset, even when already off; a second enable returns early,
    /// so saved abilities load once per enable.
    /// </summary>
    internal void SetEnabled(bool enabled)
    {
        if (!enabled) { Reset(); return; }
        if (Enabled) return;
        Enabled = true;
        LoadSavedAbilities();
    }

    internal readonly DebugRoomCatalog Catalog = new();
    /// <summary>
    /// Session overrides per slot index, identity and ability. An explicit false here hides a saved
    /// true, which the bitmask alone cannot express.
    /// </summary>
    private readonly Dictionary<(int slot, Guid, TestAbility), bool> abilities = new();
    internal readonly PartyInteractionProbe Probe;
    /// <summary>
    /// Trial offsets added to the native maximum health (masks) and silk; zero means no trial is
    /// active.
    /// </summary>
    private int maskOffset, silkOffset;
    /// <summary>
    /// Set while BaseCapacity reads the native maximum, so the Capacity postfix returns the
    /// unmodified value instead of adding the offset again.
    /// </summary>
    private bool readingBaseCapacity;
    /// <summary>
    /// Campaign whose ability file was read; masks are written only to it, and only while it is
    /// still the selected campaign.
    /// </summary>
    private LocalProfiles.Campaign? debugCampaign;
    internal const int RosaryGrant = 100;
    internal const int MaskLimit = 30, SilkLimit = 90;
    // Remembers inventory-only trial effects so an intentional pickup during a
    // temporary higher maximum becomes normal gameplay after memory travel.
    private readonly Dictionary<PlayerData, (int health, int silk)> trialStock = new(ReferenceComparer<PlayerData>.Instance);
    /// <summary>
    /// Persisted ability bitmasks by player identity; bit n corresponds to the TestAbility whose
    /// value is n.
    /// </summary>
    private Dictionary<Guid, int> savedAbilities = [];
    private string notice = "";
    internal PartyTestTools(LocalSession session)
    {
        s = session;
        Probe = new PartyInteractionProbe(session, this);
    }

    /// <summary>
    /// The notice expires against unscaled time, so a paused game still clears it after the three
    /// seconds set by Finish.
    /// </summary>
    internal string Notice => Time.unscaledTime < noticeUntil ? notice : "";
    internal bool Available => Enabled && s.Bound && s.RoomReady && s.AcceptsNewWork && !s.Inventory.Active &&
        !s.Transitions.Pending && !s.Transitions.Starting && !s.Transports.Busy && !s.Sequences.BlocksExit && !s.FleaGames.Active;

    internal void Reset()
    {
        // Capacity is cleared while the offsets are still set, so surplus health and silk above
        // the native maxima is removed before the offsets drop to zero.
        Probe.Stop("debug mode disabled");
        ClearCapacity();
        Enabled = false;
        DamageBoost = false;
        abilities.Clear();
        savedAbilities.Clear();
        debugCampaign = null;
        pending = null;
        actThree = null;
        notice = "";
        noticeUntil = 0f;
    }

    /// <summary>
    /// True only in the room handle it was armed in and while its preparation guard is still
    /// current; leaving the room makes this false without clearing the field.
    /// </summary>
    internal bool ActThreeArmed => actThree is { } tree && tree.room == s.RoomHandle && tree.plan.Current;
    internal bool CanArmActThree =>
        Available && s.RoomName == "Cradle_03" && s.Primary.Data is { hasNeedolin: true, blackThreadWorld: false } &&
        SceneManager.GetActiveScene().handle == s.RoomHandle;
    internal void ArmActThree()
    {
        if (!CanArmActThree) return;
        actThree = (s.RoomHandle, new ActorPreparation(s, s.Primary));
        s.TryReportFlow("silk-boss", "debug: armed native Soul Snare branch for this room", 1);
    }
    /// <summary>
    /// Acts only on the "Death Start" state of the "Control" FSM on the "Death Sequence" object,
    /// owned by the armed room and active scene.
    /// </summary>
    internal void PrepareActThree(FsmState state)
    {
        if (actThree == null || !Enabled || !ActThreeArmed || s.RoomName != "Cradle_03" ||
            state.Name != "Death Start" || state.Fsm is not { Name: "Control", GameObjectName: "Death Sequence" } fsm ||
            !fsm.Owner || fsm.GameObject.scene.handle != s.RoomHandle ||
            SceneManager.GetActiveScene().handle != s.RoomHandle) return;
        // Setting the bool also disarms, so the branch is forced once; if no such variable exists,
        // the arming stays in place.
        foreach (var value in fsm.Variables.BoolVariables)
            if (value.Name == "Soul Snare Ready") { value.Value = true; actThree = null; s.TryReportFlow("silk-boss", "debug: enabled Soul Snare in the native ending sequence", 1); return; }
    }
    private float noticeUntil;

    /// <summary>
    /// Drops every session override for this slot and identity, and stores mask 0, which deletes
    /// the identity's saved entry.
    /// </summary>
    internal void RestoreAbilities(PlayerSlot p)
    {
        foreach (TestAbility ability in Enum.GetValues(typeof(TestAbility)))
            abilities.Remove((p.Index, p.Identity, ability));
        StoreAbilityMask(p, 0);
    }
    /// <summary>
    /// Null means fall back to native flags. With a saved mask of 5 (binary 101), ability value 2
    /// tests 5 &amp; 4 = 4 and gives true; ability value 1 tests 5 &amp; 2 = 0 and gives null, not
    /// false, so a saved mask can only grant.
    /// </summary>
    internal bool? Override(PlayerSlot p, TestAbility ability) =>
        Enabled ? abilities.TryGetValue((p.Index, p.Identity, ability), out bool active) ? active : (SavedAbilityMask(p) & (1 << (int)ability)) != 0 ? true : null : null;
    internal void SetAbility(PlayerSlot p, TestAbility ability, bool enabled)
    {
        // Requires a requested, current slot so a stale identity is never written to memory or
        // disk.
        if (!Enabled || !p.Requested || !s.IsCurrent(p)) return;
        abilities[(p.Index, p.Identity, ability)] = enabled;
        // For ability value 1 the flag is 2: enabling on mask 5 stores 7; disabling stores 5 & ~2
        // = 5, which is unchanged and skips the write.
        int flag = 1 << (int)ability, mask = SavedAbilityMask(p);
        StoreAbilityMask(p, enabled ? mask | flag : mask & ~flag);
    }
    private int SavedAbilityMask(PlayerSlot p) => savedAbilities.TryGetValue(p.Identity, out int mask) ? mask : 0;
    private static string AbilityFile(LocalProfiles.Campaign campaign) => Path.Combine(campaign.DirectoryPath!, "DebugAbilities.json");
    private void LoadSavedAbilities()
    {
        var campaign = s.Profiles?.CurrentCampaign;
        // Returning here leaves debugCampaign null, so StoreAbilityMask writes nothing for this
        // enable.
        if (campaign == null || campaign.DirectoryPath == null || !s.Profiles!.CampaignSelected) return;
        try
        {
            string path = AbilityFile(campaign);
            if (File.Exists(path))
            {
                // Files over 16 KiB are refused before reading.
                if (new FileInfo(path).Length > 16 * 1024) throw new InvalidDataException("El archivo de habilidades de prueba supera el límite.");
                savedAbilities = JsonConvert.DeserializeObject<Dictionary<Guid, int>>(File.ReadAllText(path)) ??
                    throw new InvalidDataException("El archivo de habilidades de prueba está vacío.");
            }
            // Reached only after a successful read or when no file exists yet; a reported failure
            // leaves saving off.
            debugCampaign = campaign;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            s.TryReportFlow("test", "saved abilities could not be loaded: " + e.Message);
        }
    }
    private void StoreAbilityMask(PlayerSlot p, int mask)
    {
        var campaign = debugCampaign;
        if (campaign == null || s.Profiles!.CurrentCampaign != campaign || !s.Profiles.CampaignSelected) return;
        int current = SavedAbilityMask(p);
        // An unchanged mask causes no disk write.
        if (mask == current) return;
        // The change is built on a copy, so savedAbilities is replaced only after the file write
        // succeeds and memory keeps matching disk on failure.
        var before = new Dictionary<Guid, int>(savedAbilities);
        if (mask == 0) before.Remove(p.Identity); else before[p.Identity] = mask;
        try
        {
            string final = AbilityFile(campaign), temp = final + ".tmp";
            Directory.CreateDirectory(campaign.DirectoryPath!);
            // Writing to a temporary file and then replacing or moving it means the real file is
            // never left half-written.
            File.WriteAllText(temp, JsonConvert.SerializeObject(before));
            if (File.Exists(final)) File.Replace(temp, final, null); else File.Move(temp, final);
            savedAbilities = before;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            s.TryReportFlow("test", "abilities could not be saved: " + e.Message);
        }
    }
    internal bool AddRosaries()
    {
        if (!Available || !s.NativeIdentityCurrent) return false;
        // The guard is taken before entering the primary's context and rechecked after, along with
        // identity and context, so currency is credited only if nothing changed in between.
        var guard = new ActorPreparation(s, s.Primary);
        using var _ = s.Context.Enter(s.Primary);
        if (!guard.Current || !s.NativeIdentityCurrent || !ReferenceEquals(s.Context.Current, s.Primary)) return false;
        CurrencyManager.AddGeo(RosaryGrant);
        s.TryReportFlow("test", $"added {RosaryGrant} shared rosaries");
        return true;
    }
    /// <summary>
    /// Masks are refused only in a bound boss-sequence shell; silk is refused when the spool is
    /// broken, the player is cursed, or the final silk cutscene is unlocked.
    /// </summary>
    private static bool CapacityAllowed(PlayerData data, bool masks)
    {
        // Silk Spool/Ascendant state owns the spool shape; only masks may use a
        // capacity trial there.
        if (!masks) return !data.IsSilkSpoolBroken && !data.IsAnyCursed && !data.UnlockSilkFinalCutscene;
        return !BossSequenceController.BoundShell;
    }
    // Postfix only: the native value remains the source of truth. This mirror is
    // synchronized on replacement and clear, so it cannot spin the controller.
    internal int Capacity(PlayerData data, int normal, bool masks)
    {
        int offset = masks ? maskOffset : silkOffset;
        // Returns the native value unchanged when the tools are off, no offset is set, or the read
        // comes from BaseCapacity.
        if (!Enabled || readingBaseCapacity || offset == 0 || !s.Bound) return normal;
        // The offset applies only to PlayerData owned by a requested slot, so unrelated data
        // objects keep their native maxima.
        foreach (var p in s.Slots)
            if (p.Requested && ReferenceEquals(p.Data, data) && CapacityAllowed(data, masks))
                return EffectiveCapacity(normal, offset, masks ? MaskLimit : SilkLimit);
        return normal;
    }

    internal int BaseCapacity(PlayerSlot p, bool masks)
    {
        var data = p.Data;
        // A slot that is not current gets the raw stored fields rather than values computed in its
        // context.
        if (!s.IsCurrent(p)) return masks ? data.maxHealth : data.silkMax;
        // Enters the player's context only if it is not already current; the default disposable
        // does nothing on exit.
        using var _ = ReferenceEquals(s.Context.Current, p) ? default : s.Context.Enter(p);
        // The previous flag is restored in finally, so nested reads and exceptions leave the
        // postfix state unchanged.
        bool old = readingBaseCapacity;
        readingBaseCapacity = true;
        try { return masks ? data.CurrentMaxHealth : data.CurrentSilkMax; }
        finally { readingBaseCapacity = old; }
    }

    /// <summary>
    /// Moves the group's mask or silk trial by step within its limit. Each requested slot's stock
    /// follows its new maximum, and the amount the trial added is recorded so it can be taken back.
    /// </summary>
    internal void ChangeCapacity(bool masks, int step)
    {
        if (!Available) return;
        int limit = masks ? MaskLimit : SilkLimit, previous = masks ? maskOffset : silkOffset;
        int next = NextCapacityOffset(BaseCapacity(s.Primary, masks), previous, step, limit);
        if (next == previous || !CapacityAllowed(s.Primary.Data, masks)) return;
        if (masks) maskOffset = next; else silkOffset = next;
        foreach (var p in s.Slots) if (p.Requested && p.Data is { } data && (p.Index == 0 || !ReferenceEquals(data, s.Primary.Data)))
        {
            trialStock.TryGetValue(data, out var trial);
            int normal = BaseCapacity(p, masks), maximum = EffectiveCapacity(normal, next, limit);
            if (masks && data.health > 0) { int health = data.health; trial.health = AdjustStock(ref health, trial.health, normal, maximum, 1); data.health = health; }
            else if (!masks) { int silk = data.silk; trial.silk = AdjustStock(ref silk, trial.silk, normal, maximum, 0); data.silk = silk; }
            trialStock[data] = trial;
        }
        s.TryReportFlow("test", (masks ? "mask" : "silk") + " capacity offset " + next);
    }

    private void ClearCapacity()
    {
        if (maskOffset == 0 && silkOffset == 0 && trialStock.Count == 0) return;
        // Slot 0 is always adjusted; other slots that share the primary's PlayerData are skipped
        // so the same stock is not reduced twice.
        foreach (var p in s.Slots) if (p.Requested && p.Data is { } data && (p.Index == 0 || !ReferenceEquals(data, s.Primary.Data)))
        {
            int health = data.health, silk = data.silk;
            SaveVitals(p, ref health, ref silk);
            data.health = health;
            data.silk = silk;
        }
        silkOffset = maskOffset = 0;
        trialStock.Clear();
    }

    /// <summary>
    /// Adjusts the recorded pre-memory vitals first, then clears trials for everyone.
    /// </summary>
    internal void EnteredMemory()
    {
        if (maskOffset == 0 && silkOffset == 0 && trialStock.Count == 0) return;
        var data = s.Primary.Data;
        if (data.PreMemoryState.IsRecorded)
        {
            var state = data.PreMemoryState;
            int health = state.Health, silk = state.Silk;
            SaveVitals(s.Primary, ref health, ref silk);
            state.Health = health;
            state.Silk = silk;
            data.PreMemoryState = state;
        }
        // Dropping the primary's recorded trial means ClearCapacity only clamps its current stock
        // to the native maximum instead of subtracting that trial again.
        trialStock.Remove(data);
        ClearCapacity();
    }

    internal void SaveVitals(PlayerSlot p, ref int health, ref int silk)
    {
        // With no offsets and no recorded trial stock, health and silk pass through unchanged.
        if (maskOffset == 0 && silkOffset == 0 && trialStock.Count == 0) return;
        var data = p.Data;
        trialStock.TryGetValue(data, out var previous);
        // A surplus is assumed while an offset is active or an earlier trial amount is recorded
        // for this data.
        bool overMaximum = maskOffset != 0 || previous.health != 0, overSilk = silkOffset != 0 || previous.silk != 0;
        // Health of 0 is left alone, so a dead player is not raised to the minimum of 1 that
        // RestoreStock uses.
        if (overMaximum && health > 0 && CapacityAllowed(data, true))
        {
            health = RestoreStock(health, previous.health, BaseCapacity(p, true), 1);
        }
        if (overSilk && CapacityAllowed(data, false))
            silk = RestoreStock(silk, previous.silk, BaseCapacity(p, false), 0);
    }

    /// <summary>
    /// Uses long to avoid overflow. Normal 5 with offset 3 and limit 30 gives 8; offset 40 clamps
    /// 45 to 30; offset -10 clamps to 1. A normal of 35 raises the ceiling to 35, so a trial never
    /// pushes the value past a native maximum that is already higher.
    /// </summary>
    internal static int EffectiveCapacity(int normal, int offset, int limit) =>
        offset == 0 ? normal : (int)Math.Clamp((long)normal + offset, 1L, Math.Max(normal, limit));
    /// <summary>
    /// Normal 5, offset 0, step 1 gives effective 5, then 5 - 5 + 1 = 1, then 6, so the result is
    /// 1. At offset 25 (effective 30), 26 clamps back to 30, so the offset stays at 25 at the cap.
    /// </summary>
    internal static int NextCapacityOffset(int normal, int offset, int step, int limit) =>
        EffectiveCapacity(normal, EffectiveCapacity(normal, offset, limit) - normal + step, limit) - normal;

    // Returns the stock after a reversed combat trial. Classic movement healing
    // may remain, but it cannot preserve a maximum that was not native.
    internal static int RestoreStock(int stock, int trial, int normal, int minimum) =>
        (int)Math.Clamp((long)stock - trial, minimum, Math.Max(minimum, normal));

    // Returns the changed normal stock after a native maximum replacement:
    // reverse the last trial, apply the normal native bonus/removal, then add a
    // newly selected trial. The change may be negative for a future shrink;
    // until then Unity's cap only clamps current stock to the visible trial.
    internal static int AdjustStock(ref int stock, int previousTrial, int normal, int maximum, int minimum)
    {
        // Example: stock 8, previousTrial 3, normal 5, maximum 7, minimum 1. Reversed is clamp(5,
        // 1, 5) = 5, stock becomes clamp(7, 1, 7) = 7, and 2 is returned.
        int reversed = RestoreStock(stock, previousTrial, normal, minimum);
        stock = (int)Math.Clamp((long)reversed + maximum - normal, minimum, Math.Max(minimum, maximum));
        return stock - reversed;
    }

    // Never override native gameplay facts while the selector is off.
    internal static bool NativeAbility(PlayerData data, TestAbility ability) => ability switch
    {
        TestAbility.Dash => data.hasDash,
        TestAbility.WallJump => data.hasWalljump,
        TestAbility.DoubleJump => data.hasDoubleJump,
        TestAbility.Harpoon => data.hasHarpoonDash,
        TestAbility.SuperJump => data.hasSuperJump,
        TestAbility.Glide => data.hasBrolly,
        _ => false,
    };
    internal static bool Read(PlayerData data, TestAbility ability)
    {
        var session = LocalSession.Active;
        var active = session?.Context.Current ?? session?.Primary;
        // Overrides apply only to the data of the current context actor, or the primary, in a
        // bound session; any other read gets the native flag.
        if (session is not { Bound: true } || active == null || !session.IsCurrent(active) || !ReferenceEquals(data, active.Data)) return NativeAbility(data, ability);
        return session.TestTools?.Override(active, ability) ?? NativeAbility(data, ability);
    }

    internal bool ArmTravel(string scene, string gate, bool runProbe = false)
    {
        // Only catalogued scene and gate pairs are accepted, and never while a probe is already
        // running.
        if (!Available || Probe.Active || !Catalog.Contains(scene, gate)) return false;
        // A stray modifier-key action must never open into another room. User
        // interface capture and pause gate travel again after the native menu.
        if (runProbe && !Probe.Start(scene)) return false;
        // The current scene handle is recorded so Tick drops the travel if the room changes before
        // launch.
        pending = (SceneManager.GetActiveScene().handle, scene, gate, runProbe);
        return true;
    }
    internal void CancelProbe()
    {
        // Only travel that was armed together with a probe is dropped here.
        if (pending is { Item4: true }) pending = null;
        Probe.Stop("cancelled from Reports");
    }
    internal void Tick()
    {
        Probe.Tick();
        if (pending is not { } p) return;
        // A probe that ended on its own also drops its travel.
        if (p.Item4 && !Probe.Active) { pending = null; return; }
        // These conditions only delay launch; pending stays set until they clear.
        if (s.PanelOpen || !Application.isFocused || s.Manager.isPaused) return;
        // Cleared before the checks, so each arming launches at most once.
        pending = null;
        if (!s.GameplayAllowed || !Available || p.Item1 != SceneManager.GetActiveScene().handle || !Catalog.Contains(p.Item2, p.Item3))
        { Probe.Stop("travel cancelled"); Finish("Prueba cancelada."); return; }
        s.Transitions.ClearForTestTravel();
        // Rechecked after ClearForTestTravel, since the session or room may no longer match once
        // transitions are cleared.
        if (LocalSession.Active != s || !Available || p.Item1 != SceneManager.GetActiveScene().handle)
        { Probe.Stop("travel cancelled"); Finish("Prueba cancelada."); return; }
        try { s.Manager.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = p.Item2, EntryGateName = p.Item3 }); }
        catch { if (p.Item4) Probe.Stop("native travel failed"); throw; }
        s.ReportFlow("test", $"room={p.Item2} gate={p.Item3}");
    }

    internal void MovePartyToPointer()
    {
        if (!Available || !s.GameplayAllowed || pending != null || Probe.Active) { Finish("Espera a que el grupo pueda moverse."); return; }
        var cameras = GameCameras.SilentInstance;
        var camera = cameras ? cameras.mainCamera : null;
        if (!camera || !camera.pixelRect.Contains(Input.mousePosition)) { Finish("No hay suelo seguro bajo el puntero."); return; }
        var ray = camera.ScreenPointToRay(Input.mousePosition);
        var moves = new List<(PlayerSlot slot, ActorPreparation guard, Vector3 point)>();
        foreach (var p in s.Slots) if (p.Requested && p.Connected)
        {
            if (!CanMove(p)) { Finish("Espera a que el grupo pueda moverse."); return; }
            float z = p.Hero.transform.position.z;
            // Each player's ray hit is taken on the plane at that player's own depth.
            if (!new Plane(Vector3.forward, new Vector3(0, 0, z)).Raycast(ray, out float hit))
            { Finish("No hay suelo seguro bajo el puntero."); return; }
            var intended = ray.GetPoint(hit); int lane = moves.Count;
            // The lane is the number of players placed so far. Lanes 0 to 4 shift by 0, +1.45,
            // -1.45, +2.9 and -2.9 units, because (lane + 1) / 2 is integer division.
            intended.x += lane == 0 ? 0 : (lane + 1) / 2 * 1.45f * (lane % 2 == 1 ? 1 : -1);
            // Try the requested lane first, then only the actor's own collider
            // center. Never re-ray the occupied scene and place someone on a
            // neighbor's body.
            if (!s.Landing.PointerPoint(intended, p, out var point))
            {
                // The fallback uses the unshifted pointer point.
                intended = ray.GetPoint(hit);
                if (!s.Landing.PointerPoint(intended, p, out point)) { Finish("No hay suelo seguro bajo el puntero."); return; }
            }
            moves.Add((p, new ActorPreparation(s, p), point));
        }
        // All or nothing: if any guard went stale or any player can no longer move, nobody is
        // moved.
        if (moves.Count == 0 || moves.Exists(move => !move.guard.Current || !CanMove(move.slot))) { Finish("Espera a que el grupo pueda moverse."); return; }
        foreach (var move in moves)
        {
            var hero = move.slot.Hero;
            // The collider position, Unity transform, and physics body must
            // be consistent. A floating/offset sprite is only a view artifact.
            hero.Body.linearVelocity = Vector2.zero;
            hero.Body.position = move.point;
            hero.transform.position = move.point;
        }
        // The camera is reset once, after every actor has been placed.
        s.Camera.Reset();
        s.ReportFlow("test", "pointer warp actors=" + moves.Count);
    }

    /// <summary>
    /// Requires the player to be idle, alive, not at a bench, not held by rescue, recovery or
    /// arrival, and with a simulated body under game control.
    /// </summary>
    private bool CanMove(PlayerSlot p) => s.IsCurrent(p) && p.Alive && p.Ready && !p.Suspended && !p.WaitingForExit &&
        !p.Data.atBench && !s.Rescue.IsGhost(p) && !s.Recovery.Active(p) && !s.Arrival.Holds(p) &&
        !p.Hero.controlReqlinquished && !p.Hero.cState.transitioning && !p.Hero.cState.isInCutsceneMovement && p.Hero.Body.simulated;

    // A read-only, muted-rehearsal precondition for the isolated PreRun event.
    // Unavailability is delayed and retried until the selected body settles.
    internal bool ProbeCanMove(PlayerSlot p)
    {
        // This is stricter than CanMove: the player must be grounded, not recoiling, not
        // respawning or stunned, and slower than 0.3 units per second (squared speed 0.09).
        if (!CanMove(p) || !p.Hero.cState.onGround || p.Hero.cState.recoiling || p.Hero.cState.hazardRespawning || p.Hero.IsStunned ||
            s.InteractionRouting.InputFor(p) || p.Hero.Body.linearVelocity.sqrMagnitude > 0.09f) return false;
        // Lock and input-block checks read per-player state, so they run inside that player's
        // context.
        using var _ = s.Context.Enter(p);
        return !p.Hero.IsBlocked(GlobalEnums.HeroLockStates.Any) && !p.Hero.IsInputBlocked();
    }

    /// <summary>
    /// Armed travel as room handle, scene, gate, and whether a probe accompanies it.
    /// </summary>
    private (int, string, string, bool)? pending;
    private (int room, ActorPreparation plan)? actThree;
    /// <summary>
    /// Any failure path drops the armed travel and shows the message for three seconds.
    /// </summary>
    private void Finish(string message)
    {
        pending = null;
        notice = message;
        noticeUntil = Time.unscaledTime + 3f;
    }
}
