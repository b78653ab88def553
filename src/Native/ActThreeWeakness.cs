/*
 * Tracks the scripted fall in one authored Song_25 placement for each session, picks a single
 * player to drive it, and unwinds it if it stalls. A Fall record is kept weakly per session and
 * created through Track from StateEntered or TryTrigger. Start captures the driver, snapshots that
 * player's invincibility, pause and input-blocker state, then forwards the entry event. Tick, fed
 * with frame deltas, probes for an overlapping leader while the FSM sits in Dormant, or times each
 * later state and aborts on fault, absence or timeout. Abort forces the FSM to End and restores
 * the snapshot only while the driver still owns it and hero control has not moved on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Cyrorix.Silksong.Native;

internal static class ActThreeWeakness {
    internal const string Room = "Song_25";
    private const string Machine = "Control";
    private const string ObjectName = "Weakness Scene Act3 Final";
    /// <summary>
    /// One record per session, held weakly, so the record lives no longer than its session even
    /// without Clear.
    /// </summary>
    private static readonly ConditionalWeakTable<LocalSession, Fall> Falls = new();
    /// <summary>
    /// Accessor for the hero's inputBlockers set; Start and Abort check it for the fall's host
    /// object.
    /// </summary>
    private static readonly FieldAccess.InstanceField<HeroController, HashSet<object>> InputBlockers =
        FieldAccess.Instance<HeroController, HashSet<object>>("inputBlockers");

    private sealed class Fall {
        internal readonly Fsm Root;
        internal readonly GameObject Host;
        /// <summary>
        /// Scene handle at creation; Failed, Tick and the room checks ignore the record once the
        /// session's room handle differs, so a reloaded Song_25 does not inherit it.
        /// </summary>
        internal readonly int RoomHandle;
        internal PlayerSlot Driver;
        internal ActorPreparation Identity;
        /// <summary>
        /// HeroController.ControlVersion when the driver was captured; Abort compares against it to
        /// tell whether anything took hero control after the fall began.
        /// </summary>
        internal int InitialControl;
        internal bool Invincible, PauseDisabled, HadInputBlocker, Faulted, Aborted;
        internal string Phase;
        /// <summary>
        /// Elapsed counts seconds in the current Phase, Missing counts seconds the driver has been
        /// absent or not alive, and NextProbe counts down to the next overlap scan while there is
        /// no driver.
        /// </summary>
        internal double Elapsed, Missing, NextProbe;

        internal Fall(Fsm root) {
            Root = root;
            Host = root.GameObject;
            RoomHandle = Host.scene.handle;
        }
    }

    internal static bool AuthoredFall(Fsm fsm) {
        // Only the named placement in Song_25 may enter this route.
        return fsm.Name == Machine && HasFallGraph(fsm.States ?? []) && fsm.Owner &&
               fsm.GameObjectName == ObjectName && fsm.GameObject.scene.name == Room;
    }

    /// <summary>
    /// Recognises the fall by its graph as well as its name: all four states must exist, First Land
    /// must hold an enabled Unlock action and To Enclave Scene an enabled transition to that scene
    /// and gate.
    /// </summary>
    internal static bool HasFallGraph(FsmState[] states) =>
        Array.Exists(states, state => state.Name == "Hatch Break") &&
        Array.Exists(states, state => state.Name == "Weak Fall") &&
        Array.Exists(states, state => state.Name == "First Land" && Array.Exists(state.Actions ?? [],
            action => action is HeroControllerMethods { method: HeroControllerMethods.Method.Unlock }
                      && action.Enabled)) &&
        Array.Exists(states, state => state.Name == "To Enclave Scene" && Array.Exists(state.Actions ?? [],
            action => action is BeginSceneTransition transition && action.Enabled &&
                      transition.sceneName?.Value == "Song_Enclave" &&
                      transition.entryGateName?.Value == "door_act3_wakeUp"));

    /// <summary>
    /// Requires the host and the active scene to be the session's bound room instance, not just a
    /// scene with the same name.
    /// </summary>
    private static bool InRoom(LocalSession s, GameObject host) =>
        s.Bound && s.AcceptsNewWork && s.RoomName == Room &&
        host.scene.handle == s.RoomHandle &&
        SceneManager.GetActiveScene().handle == s.RoomHandle;

    /// <summary>
    /// Returns the existing record only when it belongs to the same FSM; any other FSM gets a fresh
    /// record, dropping a captured driver and abort flag. The Remove is needed because GetValue
    /// would otherwise hand back the stale entry.
    /// </summary>
    private static Fall Track(LocalSession s, Fsm root) {
        if (Falls.TryGetValue(s, out var fall) && ReferenceEquals(fall.Root, root)) return fall;
        Falls.Remove(s);
        return Falls.GetValue(s, _ => new Fall(root));
    }

    internal static void StateEntered(LocalSession s, FsmState state) {
        // Registering on Dormant lets Tick start probing for a driver before anyone touches the
        // trigger.
        if (state.Name == "Dormant" && s.AcceptsNewWork && AuthoredFall(state.Fsm)) Track(s, state.Fsm);
    }

    internal static void Failed(LocalSession s, Fsm? source) {
        // A failure faults the fall only in Song_25, once a driver is captured,
        // and only when it comes from within the tracked fall's FSM.
        // The same failure in any other room remains local scene state.
        if (s.RoomName == Room && source != null && Falls.TryGetValue(s, out var fall) &&
            fall.RoomHandle == s.RoomHandle && fall.Driver != null &&
            SequenceNativeLocks.Within(source, fall.Root)) fall.Faulted = true;
    }

    internal static bool LiveActor(PlayerSlot player) => player.Requested && player.Ready &&
        player.Connected && !player.Suspended && !player.Down && player.Data.health > 0;

    /// <summary>
    /// Beyond being alive, the candidate must be free of transitions, hazard respawns, cutscene
    /// movement, benches, hazard-blocking sequences and interaction input, so the fall never starts
    /// on a player already busy elsewhere.
    /// </summary>
    private static bool CanLead(LocalSession s, PlayerSlot p) => LiveActor(p) && s.RoomReady &&
        NativeHooks.ContactAllowed(s, p) && s.Arrival?.Holds(p) != true &&
        p.Hero.isHeroInPosition && !p.Hero.controlReqlinquished && !p.Hero.cState.transitioning &&
        !p.Hero.cState.hazardRespawning && !p.Hero.cState.isInCutsceneMovement &&
        !p.Hero.IsBlocked(GlobalEnums.HeroLockStates.Hazard) && !p.Data.atBench &&
        s.Sequences?.BlocksHazardRecoveryClock != true && s.InteractionRouting?.InputFor(p) != true;

    private static void Start(LocalSession s, Fall fall, PlayerSlot player, FsmEvent signal) {
        // Only the first qualifying player while in Dormant becomes driver; calls after a driver
        // is set or after an abort do nothing.
        if (fall.Aborted || fall.Driver != null || !CanLead(s, player) ||
            fall.Root.ActiveStateName != "Dormant") return;
        // The lease makes the player the current context for the checks below and for the event
        // sent at the end; it is released when the method returns.
        using var lease = s.Context.Enter(player);
        if (!s.Context.CurrentIdentity || s.Context.IsTargetSelection ||
            !ReferenceEquals(s.Context.Current, player) || !s.NativeStateCurrent) return;
        // Snapshots are taken before the event is sent, so Abort can put back what the driver had
        // before the fall changed it.
        fall.Driver = player;
        fall.Identity = new(s, player);
        fall.InitialControl = HeroController.ControlVersion;
        fall.Invincible = player.Data.isInvincible;
        fall.PauseDisabled = player.Data.disablePause;
        fall.HadInputBlocker = InputBlockers.Get(player.Hero).Contains(fall.Root.GameObject);
        ActorFsmOwnership.BindScene(s, player, fall.Root);
        s.TryReportFlow("weakness", "Song_25 fall driver captured from entry", player.Index + 1);
        // The entry event goes out only after ownership is bound, so the FSM is already tied to
        // this driver when it leaves Dormant.
        fall.Root.Event(signal);
    }

    /// Routes a contact with the fall's trigger through the party. Returns false only
    /// when the FSM is not the authored fall; otherwise the contact is handled here.
    internal static bool TryTrigger(LocalSession s, Fsm fsm, FsmEvent signal, Collider2D collider) {
        if (s == null || !SharedWeakness.RequestedParty(s) || !AuthoredFall(fsm)) return false;
        var fall = Track(s, fsm);
        // An aborted fall ignores any further contact.
        if (fall.Aborted || !InRoom(s, fall.Host) || collider == null ||
            collider.GetComponentInParent<HeroController>() is not { isActiveAndEnabled: true } host)
            return true;
        // Contacts from heroes with no party slot, or not allowed contact, are consumed without
        // reaching the FSM.
        var player = s.Resolve(host);
        if (player == null || !NativeHooks.ContactAllowed(s, player)) return true;
        if (fsm.ActiveStateName == "Dormant" && signal.Name == "ENTER") {
            Start(s, fall, player, signal);
            return true;
        }
        // Events other than the Dormant ENTER are forwarded only from the player that owns the
        // FSM; contacts by anyone else are consumed.
        if (!ActorFsmOwnership.TryOwner(s, fsm, out var owner) || owner != player) return true;
        using var lease = s.Context.Enter(player);
        if (s.Context.CurrentIdentity && !s.Context.IsTargetSelection &&
            ReferenceEquals(s.Context.Current, player)) fsm.Event(signal);
        return true;
    }

    /// <summary>
    /// Seconds a driven fall may stay in one state before Tick aborts it: landing and get-up states
    /// get 16, the fade and scene change 45, and any other state, such as Hatch Break or Weak Fall,
    /// has no limit.
    /// </summary>
    internal static double PhaseLimit(string phase) => phase switch {
        "First Land" or "Get Up To WeakWalk" or "Release Lock" or "Weak Fall Land" or
        "Get Up To Kneel" or "Struggle" => 16, "Fade Out" or "To Enclave Scene" => 45,
        _ => double.PositiveInfinity
    };

    internal static void Tick(LocalSession s, double delta, bool advancing) {
        // Time advances only in the fall's own room instance, outside scene transitions;
        // non-advancing, zero, negative or non-finite deltas are ignored.
        if (!advancing || delta <= 0 || !PartyMath.Finite(delta) || s.RoomName != Room ||
            !Falls.TryGetValue(s, out var fall) || fall.Aborted || fall.RoomHandle != s.RoomHandle ||
            s.Manager.IsInSceneTransition || !s.AcceptsNewWork) return;
        // If the FSM's owner is destroyed or disabled, a driven fall is aborted at once under the
        // last phase seen, while an undriven one is left alone.
        if (!fall.Root.Owner || !fall.Root.Owner.isActiveAndEnabled) {
            if (fall.Driver is { } missingOwner) Abort(s, fall, missingOwner, fall.Phase ?? "missing source");
            return;
        }
        if (!InRoom(s, fall.Host)) return;
        // Each step is capped at 0.1 s, so a 2 s hitch adds only 0.1 s toward any limit.
        double step = Math.Min(.1, delta);
        var driver = fall.Driver;
        if (driver == null) {
            if (fall.Root.ActiveStateName != "Dormant" || !s.RoomReady || !SharedWeakness.RequestedParty(s)) return;
            // NextProbe starts at 0, so the first eligible tick scans at once; later scans come
            // every 0.15 s of capped time.
            fall.NextProbe -= step;
            if (fall.NextProbe <= 0) {
                fall.NextProbe = .15;
                TryOverlappingDriver(s, fall);
            }
            return;
        }
        string state = fall.Root.ActiveStateName;
        // A new state restarts the per-state clock; moving from Weak Fall into First Land gives
        // First Land its full 16 s.
        if (fall.Phase != state) {
            fall.Phase = state;
            fall.Elapsed = 0;
        }
        fall.Elapsed += step;
        // Missing resets while the driver's identity is current and the driver is alive; otherwise
        // it grows, so 20 consecutive 0.1 s steps reach the 2 s abort.
        fall.Missing = fall.Identity.Current && LiveActor(driver) ? 0 : fall.Missing + step;
        if (fall.Faulted || fall.Missing >= 2 || fall.Elapsed >= PhaseLimit(state))
            Abort(s, fall, driver, state);
    }

    private static void TryOverlappingDriver(LocalSession s, Fall fall) {
        // The scan needs the fall's own active polygon trigger and an enabled ENTER trigger action
        // in the current state, whose event is reused as the start signal.
        if (fall.Root.GameObject.GetComponent<PolygonCollider2D>() is not { isActiveAndEnabled: true } source)
            return;
        var state = fall.Root.ActiveState;
        if (state == null || Array.Find(state.Actions ?? [],
                action => action is Trigger2dEvent { Enabled: true,
                    sendEvent.Name: "ENTER" }) is not Trigger2dEvent { sendEvent: { } signal })
            return;
        foreach (var candidate in s.Slots) {
            if (!CanLead(s, candidate)) continue;
            var heroCollider = candidate.Hero.GetComponent<Collider2D>();
            if (heroCollider == null || !heroCollider.isActiveAndEnabled) continue;
            // Only heroes whose collider actually overlaps the trigger can lead, tried in slot
            // order.
            var overlap = source.Distance(heroCollider);
            if (!overlap.isValid || !overlap.isOverlapped) continue;
            Start(s, fall, candidate, signal);
            // Start can still refuse a candidate after its context checks, so the loop moves on
            // until one is captured.
            if (fall.Driver != null) return;
        }
    }

    private static void Abort(LocalSession s, Fall fall, PlayerSlot driver, string phase) {
        // Set first, so Tick, TryTrigger and BlockHatchContact stop acting on this fall even if
        // the steps below throw.
        fall.Aborted = true;
        var root = fall.Root;
        // Restoration is limited to a driver whose identity is unchanged and who still owns the
        // FSM; otherwise no lease is taken and nothing of the player's is touched.
        bool fenced = fall.Identity.Current && ActorFsmOwnership.TryOwner(s, root, out var owner) &&
                      owner == driver;
        using var lease = fenced ? s.Context.Enter(driver) : default;
        // Control counts as this route's only if the version has not moved since Start, or if the
        // recovery helper claims the current version for this FSM and driver.
        bool restore = fenced && s.Context.CurrentIdentity && !s.Context.IsTargetSelection &&
                       ReferenceEquals(s.Context.Current, driver) &&
                       (HeroController.ControlVersion == fall.InitialControl ||
                        WeakEventRecovery.OwnsControl(s, root, driver, HeroController.ControlVersion));
        // Read before forcing End; if stopping the FSM or the recovery hands control elsewhere,
        // the version changes and the restore below is skipped.
        int expectedControlVersion = HeroController.ControlVersion;
        try {
            if (root.Owner && root.Owner.isActiveAndEnabled) root.SetState("End");
        } catch (Exception exception) {
            s.TryReportFlow("weakness", "Song_25 native stop failed: " +
                exception.GetBaseException().Message, driver.Index + 1);
            // If SetState throws, the FSM component is disabled so it does not run on
            // half-stopped.
            Cleanup(s, driver, () => { if (root.Owner) root.Owner.enabled = false; });
        } finally {
            // Runs on both paths; each cleanup is isolated, so one failure skips neither the rest
            // nor the final report.
            Cleanup(s, driver, () => WeakEventRecovery.AbortActThree(s, root));
            if (restore && fall.Identity.Current && s.Context.CurrentIdentity &&
                HeroController.ControlVersion == expectedControlVersion) {
                // Release only the locks this route owns; an input blocker that
                // existed before the fall started is left in place.
                var locks = SequenceNativeLocks.Owned(s, driver, root);
                if (locks != 0)
                    Cleanup(s, driver, () => driver.Hero.RemoveLockStates(locks));
                if (!fall.HadInputBlocker && InputBlockers.Get(driver.Hero).Contains(fall.Host))
                    Cleanup(s, driver, () => driver.Hero.RemoveInputBlocker(fall.Host));
                // Checked again after the removals, so invincibility and pause are restored only
                // while identity and control still hold.
                if (fall.Identity.Current && HeroController.ControlVersion == expectedControlVersion) {
                    driver.Data.isInvincible = fall.Invincible;
                    driver.Data.disablePause = fall.PauseDisabled;
                }
            }
            s.TryReportFlow("weakness", $"Song_25 released interrupted fall; state={phase}",
                driver.Index + 1);
        }
    }

    private static void Cleanup(LocalSession s, PlayerSlot driver, Action cleanup) {
        try { cleanup(); }
        catch (Exception exception) {
            s.TryReportFlow("weakness", "Song_25 cleanup failed: " +
                exception.GetBaseException().Message, driver.Index + 1);
        }
    }

    /// <summary>
    /// Dropping the record means the next Dormant entry or trigger contact starts a fresh fall with
    /// no driver.
    /// </summary>
    internal static void Clear(LocalSession s) => Falls.Remove(s);

    /// Decides whether the hatch's BREAK contact is blocked. Queries the Control
    /// owner on the hatch's parent, not the hatch itself.
    internal static bool BlockHatchContact(LocalSession s, Fsm fsm, string signal, Collider2D? collider) {
        // Anything other than a BREAK on a Hatch child of the authored object in the bound room
        // passes untouched.
        if (s.RoomName != Room || signal != "BREAK" || fsm.Name != Machine || !fsm.Owner ||
            fsm.GameObjectName != "Hatch" || !InRoom(s, fsm.GameObject) ||
            fsm.GameObject.transform.parent is not { } host || host == null ||
            host.name != ObjectName) return false;
        // Only the first authored fall FSM on the parent decides, since every path after the
        // filter returns.
        foreach (var owner in host.GetComponents<PlayMakerFSM>()) {
            if (!owner || !AuthoredFall(owner.Fsm)) continue;
            // An aborted fall keeps refusing the contact; otherwise only the
            // owning player's own collider may pass, and only when allowed.
            if (Falls.TryGetValue(s, out var fall) && ReferenceEquals(fall.Root, owner.Fsm) &&
                fall.Aborted) return true;
            if (ActorFsmOwnership.TryOwner(s, owner.Fsm, out var player) &&
                player != null && collider && s.Resolve(collider) == player)
                return !NativeHooks.ContactAllowed(s, player);
            return true;
        }
        return false;
    }
}
