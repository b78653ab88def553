/*
 * Decides whether room exits, bench exits, return placement, inventory and the recovery clocks
 * must wait for other co-op players. Member filters slots down to live, current, error-free,
 * non-ghost players, and Owner returns the first member resting at a bench or held by a scripted
 * lock that SharedWeakness does not own. SharedRecoveryBarrier gathers the session-wide blockers
 * such as UI messages, receptacle prompts, busy transports and shared cinematics. Most checks
 * return false while the registry has fewer than two entries.
 */
using UnityEngine;

namespace Cyrorix.Silksong.Native;

// Owns the room and bench boundary while another player is reading an NPC or has
// a scripted control lock; exit feedback is surfaced only if travel is attempted.
sealed class PartySequences
{
    readonly LocalSession s;
    /// <summary>
    /// scripted tests one player for a scripted lock, global reports a camera-wide cinematic, and
    /// globalCamera feeds NativeCinematics.Blocks; all three can be supplied in place of the
    /// defaults.
    /// </summary>
    readonly System.Func<PlayerSlot, bool> scripted;
    readonly System.Func<bool> global;
    readonly System.Func<GameCameras?>? globalCamera;
    /// <summary>
    /// By default a player is scripted in cutscene movement, with control relinquished that
    /// NativeLocomotion is not tracking, or under a NonPause lock.
    /// </summary>
    internal PartySequences(LocalSession s) : this(s, p => p.Hero.cState.isInCutsceneMovement ||
        (p.Hero.controlReqlinquished && !NativeLocomotion.Tracking(s, p)) || p.Hero.IsBlocked(GlobalEnums.HeroLockStates.NonPause),
        () => GameCameras.SilentInstance && GameCameras.SilentInstance.IsInCinematic, () => GameCameras.SilentInstance) { }
    internal PartySequences(LocalSession s, System.Func<PlayerSlot, bool> scripted, System.Func<bool> global,
        System.Func<GameCameras?>? globalCamera = null) { this.s = s; this.scripted = scripted; this.global = global; this.globalCamera = globalCamera; }
    /// <summary>
    /// Excludes down, exiting, errored, dead or ghost players and any the recovery logic lets leave
    /// after a hazard; a null Recovery keeps the player a member.
    /// </summary>
    bool Member(PlayerSlot p) => p.Requested && p.Ready && s.IsCurrent(p) && !p.Down && !p.WaitingForExit &&
        p.Error.Length == 0 && p.Data.health > 0 && !s.Rescue.IsGhost(p) && s.Recovery?.CanLeaveAfterHazard(p) != true;
    internal PlayerSlot? Owner(bool benches, PlayerSlot? except = null)
    {
        // With benches true a resting member qualifies, and scripted locks count only for members
        // not at a bench; the first match in slot order wins.
        foreach (var p in s.Slots) if (!ReferenceEquals(p, except) && Member(p) &&
            (benches && p.Data.atBench || !p.Data.atBench && scripted(p) && !SharedWeakness.OwnScript(s, p))) return p;
        return null;
    }
    bool SharedRecoveryBarrier => UiMessages.BlocksTravel(s) || ReceptaclePrompts.BlocksTravel(s) ||
        (SharedWeakness.Blocks(s) && !SharedWeakness.ReadyForTravel(s)) || s.Transports?.Busy == true || SharedCinematic;
    // Automatic local-player choices may proceed while a peer writes, reads or
    // travels; the cinematic's shared camera/hazard state remains authoritative.
    internal bool Cinematic { get => s.Registry.Count > 1 && (SharedRecoveryBarrier || Owner(false) != null); }
    internal bool BlocksReturnPlacement(PlayerSlot? wakeOwner = null)
    {
        // The barrier applies before the per-peer scan, and wakeOwner is left out of that scan.
        if (s.Registry.Count < 2) return false;
        if (SharedRecoveryBarrier) return true;
        // Retaining another player's floor resumes corpse collection and
        // recollection after the scripted faint. Only remotes still in the first
        // hardware-wake phase are exempt; experimental or confirmed-ready others
        // keep the original shared recovery barrier.
        foreach (var peer in s.Slots) if (!ReferenceEquals(peer, wakeOwner) && Member(peer) && !peer.Data.atBench &&
            peer.Hero.cState.isInCutsceneMovement && !SharedWeakness.OwnScript(s, peer)) return true;
        return false;
    }
    internal bool BlocksHazardRecoveryClock => s.Registry.Count > 1 && SharedRecoveryBarrier;
    /// <summary>
    /// Unlike most checks here, this one does not require a second registry entry.
    /// </summary>
    internal bool ProtectedExitHold { get {
        if (SharedRecoveryBarrier || UnderworksLift.BlocksTravel(s)) return true;
        foreach (var p in s.Slots) if (Member(p) && ((s.InteractionRouting?.InputFor(p) ?? false) || p.Hero.cState.isInCutsceneMovement)) return true;
        return false; } }
    // Recovery may have only one local owner. Everyone may still be travelling
    // toward that waypoint, so this cannot share the general room boundary.
    internal bool BlocksSteamRecoveryClock(System.Func<PlayerSlot, bool> confirmedPeer)
    {
        // Peers confirmed by the caller's predicate do not hold the clock; any other unconfirmed
        // scripted member away from a bench does.
        if (s.Registry.Count < 2) return false; if (SharedRecoveryBarrier) return true;
        foreach (var p in s.Slots) if (Member(p) && !p.Data.atBench && scripted(p) && !SharedWeakness.OwnScript(s, p) && !confirmedPeer(p)) return true;
        return false;
    }
    /// <summary>
    /// Uses SharedWeakness.Blocks without the ReadyForTravel exemption, so it is stricter than
    /// SharedRecoveryBarrier; BlocksExit also counts resting players.
    /// </summary>
    internal bool BlocksExitBeyondRest { get => s.Registry.Count > 1 && (UiMessages.BlocksTravel(s) || ReceptaclePrompts.BlocksTravel(s) || SharedWeakness.Blocks(s) || s.Transports?.Busy == true || SharedCinematic || Owner(false) != null); }
    internal bool BlocksExit { get => BlocksExitBeyondRest || s.Registry.Count > 1 && Owner(true) != null; }
    internal bool CinematicActive => global() || NativeCinematics.Any(s) || CinematicRestoration.AnyActive(s);
    internal bool SharedCinematic => s.Registry.Count > 1 && CinematicActive;
    internal bool OthersBlockExit(PlayerSlot initiator, TransitionLifetimes.Activation? owner = null) => OtherSequencesBlock(initiator, owner);
    internal bool OthersBlockSteamRecovery(PlayerSlot initiator, System.Func<PlayerSlot, bool> confirmedPeer) => OtherSequencesBlock(initiator, null, confirmedPeer);
    // For a locally written peer option, all remote blockers still stop travel,
    // but another confirmed option speaker preserves ordinary simultaneity.
    bool OtherSequencesBlock(PlayerSlot initiator, TransitionLifetimes.Activation? owner, System.Func<PlayerSlot, bool>? confirmedPeer = null) {
        if (s.Registry.Count < 2) return false;
        // Session-wide blockers come first; owner lets the weakness, cinematic-restoration and
        // cinematic checks treat the initiator's own activation differently.
        if (UiMessages.BlocksTravel(s) || ReceptaclePrompts.BlocksTravel(s) || SharedWeakness.Blocks(s, owner?.WeakEvent) || s.Transports?.Busy == true || UnderworksLift.BlocksTravel(s) || CinematicRestoration.Blocks(s, owner) || NativeCinematics.Blocks(s, owner, global(), globalCamera?.Invoke())) return true;
        foreach (var p in s.Slots) if (!ReferenceEquals(p, initiator) && Member(p)) {
            // Any other member at a bench blocks; a scripted member blocks unless the predicate
            // confirms it.
            if (p.Data.atBench) return true; if (scripted(p) && !SharedWeakness.OwnScript(s, p) && (confirmedPeer == null || !confirmedPeer(p))) return true; }
        return false;
    }
    // Native map/inventory open against the active hero's input. A remote bench
    // ride owns no cutscene/death lock, so blocking this second path forever left
    // 'i' dead after someone raced ahead to rest or death. Keep every genuine
    // shared story sequence protected and let idle/working remotes stay represented.
    internal bool BlocksInventory => SharedWeakness.Active(s) || Cinematic;
    // Vanilla Cogfly's NPC talk/script can consume the HeroActions read while the
    // derelict gesture script still owns the Hero. Receive that one story verb on
    // player 1 only; all unrelated cutscene/bench/travel locks still have priority.
    internal bool NativeStoryDoor(PlayerSlot p) { if (UiMessages.BlocksTravel(s) || ReceptaclePrompts.BlocksTravel(s)) return false;
        // During a shared weakness any member with an authored entry qualifies; otherwise only
        // player index 0, when scripted away from a bench and with no busy transport.
        return SharedWeakness.Active(s) ? Member(p) && SharedWeakness.Authored(s, p) != null :
            p.Index == 0 && Member(p) && !p.Data.atBench && s.Transports?.Busy != true && scripted(p); }
    /// <summary>
    /// Names the owner found with benches included, and falls back to a generic line when none is
    /// found.
    /// </summary>
    internal string ExitMessage { get { var p = Owner(true); return p == null ? "La salida esperará a que termine la secuencia." :
        (s.Settings.Name(p.Index) + " está en una secuencia. La salida esperará."); } }
    /// <summary>
    /// The reported player number is the slot index plus one, or null when no owner is found.
    /// </summary>
    internal object Snapshot() { bool b = BlocksExit, v = Cinematic; var o = Owner(true); return new { blockedExit = b, cinematic = v, player = o == null ? (int?)null : o.Index + 1 }; }
}
