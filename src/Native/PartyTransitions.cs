/*
 * Intercepts every exit a player could take and turns it into a timed party vote, then sends the
 * whole group through the winning gate at once. Gate and Door are called when a player touches a
 * gate or uses a door, and they return whether native travel may go ahead; a blocked touch becomes
 * a Request that joins the ballot and holds the player's body. TickWait runs each frame: it
 * handles withdraw presses, and Advance checks every request again, ticks the ballot and calls
 * Commit on the winner. Commit releases every hold and dispatches the winning gate through the
 * backend. A party-wide counter and per-slot counters mark old requests as cancelled, and the
 * clearing, admitting, releasing, committing and waitOperations guards stop re-entrant calls from
 * adding or releasing requests in the middle of an operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using GlobalEnums;
using InControl;
using Cyrorix.Silksong.Core;
using TeamCherry.Cinematics;
using UnityEngine;
using System.Runtime.InteropServices;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native;

internal sealed class PartyTransitions
{
    /// <summary>
    /// Accessors for private instance fields, looked up by field name. The gate's trigger collider
    /// is read during sweep tests, and the inspected door target and its control-version check are
    /// read and set during door inspection.
    /// </summary>
    private static readonly FieldAccess.InstanceField<TransitionPoint, Collider2D> GateCollider = FieldAccess.Instance<TransitionPoint, Collider2D>("collider");
    private static readonly FieldAccess.InstanceField<InspectDoor, InteractableBase> InspectedTarget = FieldAccess.Instance<InspectDoor, InteractableBase>("door");
    private static readonly FieldAccess.InstanceField<InteractableBase, bool> InspectionCheck = FieldAccess.Instance<InteractableBase, bool>("checkControlVersion");
    private static readonly FieldAccess.InstanceField<InteractableBase, int> InspectionVersion = FieldAccess.Instance<InteractableBase, int>("expectedControlVersion");
    private readonly LocalSession s;
    private readonly ExitBallot ballot;
    /// <summary>
    /// Gate whose native transition Commit has dispatched. Starting reads true only while the
    /// backend still reports it active, and TickWait clears it once it is no longer active.
    /// </summary>
    private TransitionPoint? starting;
    /// <summary>
    /// The winning request, held from the moment Commit revalidates it until dispatch ends. While
    /// it is set, Gate and AdmitDoor reject every contact except this exact player and gate during
    /// dispatch.
    /// </summary>
    private Request? committing;
    /// <summary>
    /// Depth counter for ReleaseAll. While it is above zero, no new request can be admitted and no
    /// Commit can start.
    /// </summary>
    private int clearing;
    /// <summary>
    /// True only while backend.Dispatch runs inside Commit, so the native gate callback that
    /// re-enters Gate is let through for the winner.
    /// </summary>
    private bool dispatching;
    /// <summary>
    /// Bumped by CancelAll. Each request copies the value when it is created, and a later mismatch
    /// marks the request as cancelled.
    /// </summary>
    private ulong partyCancellation;
    /// <summary>
    /// Counts Add and FinishRelease calls that are in progress. Advance and WithdrawPressed do
    /// nothing while it is nonzero, so a ballot never resolves in the middle of an admission or a
    /// release.
    /// </summary>
    private int waitOperations;

    /// <summary>
    /// Both backends are optional and are built from the session when omitted; Lifetimes shares the
    /// same control backend instance.
    /// </summary>
    internal PartyTransitions(LocalSession session, TransitionBackend? backend = null, TransitionControlBackend? controls = null)
    {
        s = session;
        ballot = new(s.Registry);
        this.backend = backend ?? new(session);
        this.controls = controls ?? new();
        Lifetimes = new(session, this.controls);
    }

    /// <summary>
    /// Pending and Waiting come from the ballot's entries, not from the requests array; Cancel
    /// removes from both together.
    /// </summary>
    internal bool Pending => ballot.Count > 0;

    internal bool WaitBlocked { get; private set; }
    internal int Waiting => ballot.Count;
    /// <summary>
    /// Rounds up, so 2.1 seconds left shows as 3.
    /// </summary>
    internal int Seconds => (int)Math.Ceiling(ballot.Remaining);
    /// <summary>
    /// Counts the slots the wait must cover; Add reads it on the first request to lengthen the
    /// wait.
    /// </summary>
    internal int Participants
    {
        get
        {
            var count = 0;
            foreach (var p in s.Slots)
                if (CountsForWait(p)) count++;
            return count;
        }
    }
    internal float Progress => (float)ballot.Progress;
    /// <summary>
    /// True for the 4 seconds that ExitFailed or Reject set; Advance counts the time down.
    /// </summary>
    internal bool ShowExitRetry => noticeRemaining > 0f;
    internal bool Starting => starting != null && backend.Active(starting);
    /// <summary>
    /// One live request per slot. It keeps the identity and handle captured at admission, the gate
    /// destination key and copies of both cancellation counters. Acquiring marks that Add is still
    /// holding the body: a Cancel during that time only sets ReleasePending, and Add's finally runs
    /// FinishRelease. WithdrawReady makes a withdraw count only on a fresh press.
    /// </summary>
    private sealed class Request
    {
        internal PlayerSlot Player = null!;
        internal ActorHandle Handle;
        internal ActorPreparation Identity;
        internal TransitionPoint Gate = null!;
        internal string Destination = "";
        internal TransitionWaitLease? Body;
        internal ulong PartyCancellation;
        internal ulong PlayerCancellation;
        internal bool Acquiring;
        internal bool HoldStarted;
        internal bool ReleasePending;
        internal string ReleaseReason = "";
        internal bool Retreat;
        internal bool WithdrawReady;
    }
    /// <summary>
    /// Recorded for each InspectDoor by DisableInspection and used once by InspectedDoor. Owned
    /// records whether that disable call itself took the hero's control.
    /// </summary>
    private sealed class Inspection
    {
        internal readonly PlayerSlot Player;
        internal readonly ActorPreparation Identity;
        internal readonly object Token;
        internal readonly TransitionPoint Gate;
        internal readonly int Version;
        internal readonly bool Owned;
        internal bool Consumed;

        internal Inspection(LocalSession s, PlayerSlot p, object token, TransitionPoint gate, int version, bool owned)
        {
            Player = p;
            Identity = new(s, p);
            Token = token;
            Gate = gate;
            Version = version;
            Owned = owned;
        }
    }
    /// <summary>
    /// Sample of one player's collider from the previous ScanCrossings. The next scan pairs it with
    /// a new sample to form a motion segment for the sweep test.
    /// </summary>
    private struct Crossing
    {
        internal ActorPreparation Identity;
        internal Collider2D Collider;
        internal Vector2 Center;
        internal Vector2 Velocity;
        internal double Time;
        internal double FixedTime;
        internal int Scene;
    }
    /// <summary>
    /// Per-slot arrays, indexed by PlayerSlot.Index.
    /// </summary>
    private readonly Crossing[] crossings = new Crossing[8];
    /// <summary>
    /// Gate a player backed out of. Contact with that gate is ignored until the player leaves its
    /// exit zone or the identity stops being current.
    /// </summary>
    private readonly (TransitionPoint Gate, ActorPreparation Player)[] withdrawn = new (TransitionPoint, ActorPreparation)[8];
    private readonly Request?[] requests = new Request[8];
    private readonly ulong[] playerCancellation = new ulong[8];
    private readonly bool[] admitting = new bool[8], releasing = new bool[8];
    private readonly TransitionBackend backend;
    private readonly TransitionControlBackend controls;
    internal readonly TransitionLifetimes Lifetimes;
    private string lastError = "";
    /// <summary>
    /// The longer limit applies while a protected native hold or a loading block stops the wait;
    /// any other block gives up after PersonalWaitLimit.
    /// </summary>
    private const float BlockedWaitLimit = 18f;
    private const float PersonalWaitLimit = 8f;
    /// <summary>
    /// retryDelay (0.4s) blocks new admissions after a failure, and noticeRemaining (4s) drives
    /// ShowExitRetry; Advance decrements both.
    /// </summary>
    private float diagnosticElapsed, blockedElapsed, retryDelay, noticeRemaining;
    private string reportedPhase = "";
    /// <summary>
    /// A ConditionalWeakTable keeps no door alive just because it is a key here.
    /// </summary>
    private readonly ConditionalWeakTable<InspectDoor, Inspection> inspections = new();

    /// <summary>
    /// Only while ballot time remains and the player's own request is still current, connected and
    /// counted in the ballot.
    /// </summary>
    internal bool CanWithdraw(PlayerSlot p)
    {
        if (ballot.Remaining <= 0) return false;
        var request = requests[p.Index];
        return request != null && request.Identity.Current && p.Connected && ballot.Contains(request.Handle);
    }

    /// <summary>
    /// A stale identity clears the entry and blocks nothing. Otherwise contact is ignored only for
    /// the same gate and only while the collider is still inside its withdrawn-exit zone.
    /// </summary>
    private bool SuppressWithdrawn(PlayerSlot player, TransitionPoint gate, Collider2D collider)
    {
        var suppression = withdrawn[player.Index];
        if (!suppression.Player.Current)
        {
            withdrawn[player.Index] = default;
            return false;
        }
        return suppression.Gate == gate && backend.InsideWithdrawnExit(gate, collider);
    }

    /// <summary>
    /// Called on each scan. It clears the suppression once the player has left the zone, so the
    /// next contact with that gate is admitted again.
    /// </summary>
    private void ObserveWithdrawn(PlayerSlot player, Collider2D collider)
    {
        var suppression = withdrawn[player.Index];
        if (suppression.Gate != null && (!suppression.Player.Current || !backend.InsideWithdrawnExit(suppression.Gate, collider)))
            withdrawn[player.Index] = default;
    }

    private void ScanCrossings()
    {
        // Clearing the samples whenever sweeping is off stops a sample taken before a pause or
        // transition from being paired with a later one.
        if (backend.GroupSize < 2 || Starting || !backend.GameplayAllowed || s.Sequences?.BlocksExit == true)
        {
            Array.Clear(crossings, 0, crossings.Length);
            return;
        }
        var now = Time.timeAsDouble;
        var fixedNow = Time.fixedTimeAsDouble;
        var scene = SceneManager.GetActiveScene().handle;
        foreach (var p in s.Slots)
        {
            // The old sample is read and its slot reset first, so a player skipped this frame has
            // no sample left for the next frame.
            var state = crossings[p.Index];
            crossings[p.Index] = default;
            if (!Eligible(p) || p.WaitingForExit || !p.Hero.isHeroInPosition || !p.Hero.Body.simulated)
                continue;
            // Only an active BoxCollider2D on layer 9 is sampled.
            if (p.Hero.GetComponent<BoxCollider2D>() is not { } collider || !collider.isActiveAndEnabled || collider.gameObject.layer != 9)
                continue;
            ObserveWithdrawn(p, collider);
            var box = collider.bounds;
            Vector2 center = box.center;
            var velocity = p.Hero.Body.linearVelocity;
            // The new sample is stored before the gate test, so the next frame can pair with it
            // even when no gate is crossed now.
            crossings[p.Index] = new()
            {
                Identity = new(s, p),
                Collider = collider,
                Center = center,
                Velocity = velocity,
                Time = now,
                FixedTime = fixedNow,
                Scene = scene
            };
            // Both samples must come from the same identity, scene and collider, and the move
            // between them must be plausible; otherwise a respawn or teleport could look like a
            // crossing.
            if (!state.Identity.Current || state.Scene != scene || state.Collider != collider ||
                !PlausibleExitMotion(now - state.Time, fixedNow - state.FixedTime, Vector2.Distance(center, state.Center),
                    Math.Max(velocity.magnitude, state.Velocity.magnitude)))
                continue;
            TransitionPoint? swept = null;
            // Starting at 1 means only segments that reach a gate before their end count. The gate
            // reached earliest (lowest entry fraction) wins.
            var bestEntry = 1f;
            foreach (var gate in TransitionPoint.TransitionPoints)
            {
                // Doors are left to the Door path. A gate the player just withdrew from, or one
                // that arrival handling blocks, is never swept.
                if (!gate || gate.isADoor || gate.gameObject.scene.handle != scene || !ValidGate(gate) ||
                    s.Arrival?.BlocksContact(p, gate) == true || withdrawn[p.Index].Gate == gate ||
                    GateCollider.Get(gate) is not BoxCollider2D trigger ||
                    !trigger || !trigger.isActiveAndEnabled || !trigger.isTrigger)
                    continue;
                // Nonzero off-diagonal terms mean the trigger is rotated or sheared, and the
                // axis-aligned bounds math in ExitCrossing would not hold.
                var matrix = trigger.transform.localToWorldMatrix;
                if (Mathf.Abs(matrix.m01) > .0001f || Mathf.Abs(matrix.m10) > .0001f)
                    continue;
                var side = gate.GetGatePosition();
                if (!ExitCrossing(state.Center, center, box.extents, trigger.bounds, side, out var entry) || entry >= bestEntry) continue;
                bestEntry = entry;
                swept = gate;
            }
            if (!swept || !state.Identity.Current) continue;
            s.ReportFlow("exit", "swept contact " + swept.targetScene + "/" + swept.entryPoint + " from=" + state.Center + " to=" + center, p.Index + 1);
            try
            {
                // Runs the same Gate check as a real touch. If it allows native travel, the gate
                // is dispatched directly; otherwise Gate may have added a wait request instead.
                if (backend.CanExit(p, swept, collider) && Gate(swept, collider)) backend.Dispatch(swept, p);
                // If nothing started and the player is not waiting, the player is pushed back out
                // of the gate so the contact does not stay half-crossed.
                if (state.Identity.Current && backend.RoomReady && !Starting && !backend.Active(swept) && !p.WaitingForExit)
                    backend.ReturnFromExit(swept, p);
            }
            catch (Exception e)
            {
                lastError = e.ToString();
                s.ReportFlow("exit", "swept contact failed: " + lastError, p.Index + 1);
                s.Status = "No se pudo iniciar la salida detectada al cruzar. Puedes volver a intentarlo.";
                // Leaves the loop, so no further players are scanned after a failure this frame.
                break;
            }
            // Once travel has started or the room is no longer ready, the remaining players are
            // not scanned.
            if (!s.RoomReady || Starting) return;
        }
    }

    /// <summary>
    /// Accepts a move of at least 0.05 units over 0 to 0.2 seconds that is no longer than speed
    /// times time plus a 0.4 margin. Example: at speed 10 over 0.02s the limit is 0.6, so a 0.5
    /// move passes and a 1.0 jump fails.
    /// </summary>
    internal static bool PlausibleExitMotion(double elapsed, double physicsElapsed, double distance, double speed)
    {
        if (!PartyMath.Finite(elapsed) || !PartyMath.Finite(physicsElapsed) ||
            !PartyMath.Finite(distance) || !PartyMath.Finite(speed))
            return false;
        return elapsed is > 0 and <= .2 && physicsElapsed is >= 0 and <= .2 &&
            distance >= .05 && speed >= 0 && distance <= speed * Math.Max(elapsed, physicsElapsed) + .4;
    }

    /// <summary>
    /// Turns the motion into depth along the gate normal; the sign flip makes outward always mean
    /// increasing. The sample must start with its trailing edge not yet past the gate's far face,
    /// end fully past it, and move outward. Entry is the fraction where the leading edge meets the
    /// near face. Example for a right gate at x=10 with half-depth 0.5, radius 0.5 and a move from
    /// 8 to 12: entry = (10-0.5-0.5-8)/4 = 0.25. Across the gate's width, the point where the move
    /// reaches the gate centre and the point of first contact must both overlap the gate.
    /// </summary>
    internal static bool ExitCrossing(Vector2 from, Vector2 to, Vector2 radius, Bounds gate, GatePosition side, out float entry)
    {
        entry = 0;
        var horizontal = side is GatePosition.top or GatePosition.bottom;
        if (!horizontal && side is not GatePosition.right and not GatePosition.left) return false;
        if (!PartyMath.Finite(radius.x) || !PartyMath.Finite(radius.y) || radius.x <= 0 || radius.y <= 0) return false;
        var sign = side is GatePosition.right or GatePosition.top ? 1 : -1;
        var start = sign * (horizontal ? from.y : from.x);
        var end = sign * (horizontal ? to.y : to.x);
        var threshold = sign * (horizontal ? gate.center.y : gate.center.x);
        var halfDepth = horizontal ? gate.extents.y : gate.extents.x;
        var halfWidth = horizontal ? gate.extents.x : gate.extents.y;
        var center = horizontal ? gate.center.x : gate.center.y;
        var startMajor = horizontal ? from.x : from.y;
        var endMajor = horizontal ? to.x : to.y;
        var radiusDepth = horizontal ? radius.y : radius.x;
        var radiusWidth = horizontal ? radius.x : radius.y;
        if (!PartyMath.Finite(start) || !PartyMath.Finite(end) || !PartyMath.Finite(threshold) ||
            !PartyMath.Finite(halfDepth) || !PartyMath.Finite(halfWidth) || !PartyMath.Finite(center) ||
            !PartyMath.Finite(startMajor) || !PartyMath.Finite(endMajor) ||
            halfDepth <= 0 || halfWidth <= 0 || start - radiusDepth >= threshold + halfDepth ||
            end - radiusDepth < threshold + halfDepth || end <= start)
            return false;
        entry = Mathf.Max(0, (threshold - halfDepth - radiusDepth - start) / (end - start));
        var crossing = startMajor + (endMajor - startMajor) * Mathf.Clamp01((threshold - start) / (end - start));
        var arrival = startMajor + (endMajor - startMajor) * entry;
        return Mathf.Abs(crossing - center) < halfWidth + radiusWidth &&
            Mathf.Abs(arrival - center) < halfWidth + radiusWidth;
    }

    /// <summary>
    /// Destination key joined with a NUL character; comparing it later detects a gate that has been
    /// given a new target. Logs replace the NUL with a slash.
    /// </summary>
    private static string Destination(TransitionPoint gate) => gate.targetScene + "\0" + gate.entryPoint;

    private bool Eligible(PlayerSlot p) => s.IsCurrent(p) && !p.Down && (backend.Available(p) || SharedWeakness.ExitParticipant(s, p));

    /// <summary>
    /// Players still recovering from a trap count, so the ballot waits for them. A player the
    /// recovery system allows to leave after a hazard does not count.
    /// </summary>
    private bool CountsForWait(PlayerSlot p)
    {
        if (RecoveringFromTrap(p)) return true;
        return !p.Down && s.IsCurrent(p) && p.Data.health > 0 && s.Recovery?.CanLeaveAfterHazard(p) != true &&
            (Eligible(p) || backend.Regrouping(p));
    }

    private bool RecoveringFromTrap(PlayerSlot p) =>
        p.Requested && p.Ready && p.Connected && !p.Suspended && p.Data.health > 0 && s.IsCurrent(p) &&
        s.Recovery?.HazardActive(p) == true && !s.Recovery.CanLeaveAfterHazard(p);

    private bool PartyRecoveringFromTrap()
    {
        foreach (var p in s.Slots) if (RecoveringFromTrap(p)) return true;
        return false;
    }

    private bool ValidGate(TransitionPoint gate) => !backend.LoadingBlock && backend.Valid(gate);

    /// <summary>
    /// True only for the in-flight winner's own player and gate, with an unchanged identity and
    /// handle.
    /// </summary>
    private bool Committing(TransitionPoint gate, PlayerSlot p)
    {
        var request = committing;
        return request != null && request.Gate == gate && request.Player == p &&
            request.Identity.Current && request.Handle == p.Handle &&
            !s.Context.IsTargetSelection;
    }

    /// <summary>
    /// A negative scale x on the hero's collider is passed as the flipped flag.
    /// </summary>
    internal static bool NativeCanExit(PlayerSlot p, TransitionPoint gate, Collider2D collider)
    {
        var cs = p.Hero.cState;
        return CanExit(
            cs,
            gate.GetGatePosition(),
            collider.transform.localScale.x < 0,
            cs.isBinding && p.Hero.IsShamanCrestEquipped());
    }

    /// <summary>
    /// A right gate passes only when flipped and back-sprinting differ, and a left gate only when
    /// they match. Super dashing exits only through a top gate, and binding exits only with the
    /// shaman flag.
    /// </summary>
    internal static bool CanExit(HeroControllerStates state, GatePosition side, bool flipped, bool shaman)
    {
        if (state.recoiling || state.isInCutsceneMovement)
            return false;
        if (state.isBinding)
            return shaman;
        if ((state.superDashing || state.superDashOnWall) && side != GatePosition.top)
            return false;
        if (side == GatePosition.right && ((!flipped && !state.isBackSprinting) || (flipped && state.isBackSprinting)))
            return false;
        if (side == GatePosition.left && ((flipped && !state.isBackSprinting) || (!flipped && state.isBackSprinting)))
            return false;
        return true;
    }

    /// <summary>
    /// Returns true to let native travel go ahead, and false to block it or turn the touch into a
    /// wait request. A contact with no owner passes unless it is retired. Doors pass only for slot
    /// 0.
    /// </summary>
    internal bool Gate(TransitionPoint gate, Collider2D collider)
    {
        if (!backend.ContactAlive(collider)) return false;
        var p = backend.ContactOwner(collider);
        if (p == null) return !backend.RetiredContact(collider);
        if (s.Arrival?.BlocksContact(p, gate) == true || SuppressWithdrawn(p, gate, collider))
            return false;
        if (committing != null)
            return dispatching && Committing(gate, p);
        if (clearing > 0 || admitting[p.Index] || releasing[p.Index] || Starting || p.WaitingForExit)
            return false;
        if (gate.isADoor) return p.Index == 0 && s.Sequences?.BlocksExit != true;
        // When the party wait does not apply, slot 0 travels natively unless a native sequence
        // blocks exits, and every other slot is held back.
        if (!backend.RoomReady || backend.GroupSize < 2 ||
            (!backend.GameplayAllowed && !backend.RecoverableInventory) ||
            !ValidGate(gate) || !Eligible(p))
        {
            if (p.Index != 0) return false;
            return s.Sequences?.BlocksExit != true;
        }
        // A player who may not exit yet is pushed back inside when not in slot 0; slot 0 is still
        // let through.
        if (!backend.CanExit(p, gate, collider))
        {
            if (p.Index != 0) backend.PushInside(p, gate, collider);
            return p.Index == 0;
        }
        // With the party wait turned off, slot 0 leaves at once unless a sequence or inventory
        // recovery is in progress.
        if (!s.Settings.WaitForParty.Value && p.Index == 0 &&
            s.Sequences?.BlocksExit != true && !backend.RecoverableInventory)
            return true;
        // During the short delay after a failure, the player is pushed out instead of being
        // queued.
        if (retryDelay > 0f)
        {
            backend.ReturnFromExit(gate, p);
            return false;
        }
        Add(p, gate);
        return false;
    }

    /// <summary>
    /// Moves the player's box back to the inner face of the gate zone. Example: for a right gate
    /// with zone min x of 10 and player max x of 10.3, the offset is -0.3. The velocity along the
    /// gate normal is zeroed so the player does not drift back in.
    /// </summary>
    internal static void PushInside(PlayerSlot p, TransitionPoint gate, Collider2D collider)
    {
        var zone = gate.GetComponent<Collider2D>();
        if (!zone) return;
        var gb = zone.bounds;
        var pb = collider.bounds;
        var offset = new Vector3();
        var side = gate.GetGatePosition();
        switch (side)
        {
            case GatePosition.right: offset.x = gb.min.x - pb.max.x; break;
            case GatePosition.left: offset.x = gb.max.x - pb.min.x; break;
            case GatePosition.top: offset.y = gb.min.y - pb.max.y; break;
            case GatePosition.bottom: offset.y = gb.max.y - pb.min.y; break;
        }
        var velocity = p.Hero.Body.linearVelocity;
        if (side is GatePosition.right or GatePosition.left) velocity.x = 0;
        else if (side is GatePosition.top or GatePosition.bottom) velocity.y = 0;
        p.Hero.Body.linearVelocity = velocity;
        p.Hero.transform.position += offset;
    }

    /// <summary>
    /// The committed winner takes the travel stamp; any other caller gets the authored state.
    /// </summary>
    internal SharedWeakness.Run WeakHandoff(TransitionPoint gate, PlayerSlot p) =>
        Committing(gate, p) ? SharedWeakness.TravelStamp(s) : SharedWeakness.Authored(s, p);

    internal bool Door(TransitionPoint gate, PlayerSlot p) => AdmitDoor(gate, p, false);

    /// <summary>
    /// When inspected is true, the inspected-door availability check is used and the physical
    /// door-contact check is skipped.
    /// </summary>
    private bool AdmitDoor(TransitionPoint gate, PlayerSlot p, bool inspected)
    {
        if (committing != null)
            return dispatching && Committing(gate, p);
        if (clearing > 0 || admitting[p.Index] || releasing[p.Index] || Starting || p.WaitingForExit)
            return false;
        if (s.Sequences?.NativeStoryDoor(p) == true)
            return true;
        if (!backend.RoomReady || backend.GroupSize < 2 ||
            (!backend.GameplayAllowed && !backend.RecoverableInventory) ||
            !ValidGate(gate) || !Eligible(p) ||
            !(inspected ? backend.InspectedDoorAvailable(gate) : backend.DoorAvailable(gate)))
        {
            if (p.Index == 0) return s.Sequences?.BlocksExit != true;
            return false;
        }
        if (!inspected && !backend.DoorContact(gate, p))
            return p.Index == 0;
        if (!s.Settings.WaitForParty.Value && p.Index == 0 &&
            s.Sequences?.BlocksExit != true && !backend.RecoverableInventory)
            return true;
        Add(p, gate);
        return false;
    }

    /// <summary>
    /// Admits a player's exit into the ballot and holds the body. The admitting flag and
    /// waitOperations block re-entry, and CanAdmit is checked again after each external step, so a
    /// request that becomes stale in between is never added.
    /// </summary>
    private void Add(PlayerSlot p, TransitionPoint gate)
    {
        var index = p.Index;
        if (clearing > 0 || committing != null || admitting[index] || releasing[index] || requests[index] != null)
            return;
        admitting[index] = true;
        waitOperations++;
        try
        {
            var request = new Request
            {
                Player = p,
                Handle = p.Handle,
                Identity = new(s, p),
                Gate = gate,
                Destination = Destination(gate),
                PartyCancellation = partyCancellation,
                PlayerCancellation = playerCancellation[index]
            };
            if (!CanAdmit(request))
                return;
            request.Body = backend.Capture(p);
            request.WithdrawReady = !backend.ExitWithdrawHeld(p);
            if (!CanAdmit(request))
                return;

            var participants = 0;
            // Only the first request resets the diagnostics and counts participants. Later
            // requests leave participants at 0 and pass the base wait.
            if (!Pending)
            {
                blockedElapsed = diagnosticElapsed = noticeRemaining = 0f;
                WaitBlocked = false;
                reportedPhase = "";
                participants = Participants;
            }
            var baseWait = s.Settings.ExitWait.Value;
            if (!PartyMath.Finite(baseWait)) baseWait = 5f;
            var extraWait = s.Settings.ExitExtraWait.Value;
            if (!PartyMath.Finite(extraWait)) extraWait = 1f;
            // Example: base 5, extra 1 and three participants gives 5 + 2 * 1 = 7 seconds.
            // Settings that are not finite fall back to 5 and 1, and with the party wait off the
            // wait is 0.
            var wait = s.Settings.WaitForParty.Value ? baseWait + Math.Max(0, participants - 1) * extraWait : 0d;
            if (!CanAdmit(request) || !ballot.Add(request.Handle, request.Destination, wait))
                return;

            // Publish before holding the body so a cancellation
            // during the hold also releases this request.
            requests[index] = request;
            // While this is set, Cancel leaves the release to this method's finally instead of
            // releasing mid-hold.
            request.Acquiring = true;
            try
            {
                p.WaitingForExit = true;
                p.Actions.ClearInputState();
                if (!WaitCurrent(request))
                {
                    CancelRequest(request, "admission interrupted");
                    return;
                }
                Array.Clear(p.Queue, 0, p.Queue.Length);
                // Set before Hold, so a release restores the body even if Hold fails partway.
                request.HoldStarted = true;
                request.Body.Hold();
                if (!WaitCurrent(request))
                {
                    CancelRequest(request, "hold interrupted");
                    return;
                }
                s.Trace?.Record("interaction", "exit-wait add scene=" + gate.targetScene +
                    " entry=" + gate.entryPoint + " waiters=" + Waiting + " remaining=" + Seconds +
                    " generation=" + p.Handle.Generation, index + 1);
                if (!WaitCurrent(request))
                {
                    CancelRequest(request, "hold interrupted");
                    return;
                }
                lastError = "";
                s.Status = s.Settings.Name(index) + " espera al grupo en la salida.";
            }
            catch
            {
                // The request is cancelled before the error is rethrown, so a failed hold never
                // leaves a slot waiting.
                CancelRequest(request, "hold failed");
                throw;
            }
            finally
            {
                request.Acquiring = false;
                // Carries out a cancellation that arrived during admission, now that the hold is
                // finished.
                if (request.ReleasePending) FinishRelease(request);
            }
        }
        finally
        {
            waitOperations--;
            admitting[index] = false;
        }
    }

    /// <summary>
    /// Also requires that no retry delay or scripted weakness is active, that the slot has no
    /// published request, and that neither cancellation counter has moved since capture.
    /// </summary>
    private bool CanAdmit(Request r) =>
        clearing == 0 && committing == null && retryDelay <= 0 && !SharedWeakness.Active(s) && !s.Context.IsTargetSelection &&
        Eligible(r.Player) && ValidGate(r.Gate) && r.Destination == Destination(r.Gate) &&
        r.Identity.Current && r.Handle == r.Player.Handle && CommitNotCancelled(r) &&
        requests[r.Player.Index] == null;

    /// <summary>
    /// Confirms the request is still the one published for its slot and has not been cancelled.
    /// </summary>
    private bool WaitCurrent(Request r) =>
        requests[r.Player.Index] == r && r.Identity.Current && r.Handle == r.Player.Handle &&
        CommitNotCancelled(r);

    /// <summary>
    /// Does nothing if a different request already occupies the slot.
    /// </summary>
    private void CancelRequest(Request r, string reason)
    {
        if (requests[r.Player.Index] == r) Cancel(r.Player, reason, false);
    }

    internal void ClearForTestTravel() => backend.PrepareTravel();

    /// <summary>
    /// Lets non-primary players open doors: an up or down press without left or right held checks
    /// the door that interactions resolve for them, inside that player's context. The crossing
    /// sweep runs after that.
    /// </summary>
    internal void Tick()
    {
        if (!backend.RoomReady)
        {
            Array.Clear(crossings, 0, crossings.Length);
            return;
        }
        if (!Starting && s.GameplayAllowed)
        {
            foreach (var p in s.Slots)
            {
                if (p.Index == 0 || !Eligible(p) || p.WaitingForExit) continue;
                if (!p.Actions.Up.WasPressed && !p.Actions.Down.WasPressed) continue;
                if (p.Actions.Left.IsPressed || p.Actions.Right.IsPressed) continue;
                var door = s.Interactions.Door(p);
                if (!door) continue;
                using var _ = s.Context.Enter(p);
                if (InteractManager.CanInteract && p.Hero.CanInteract()) Door(door, p);
            }
        }
        ScanCrossings();
    }

    internal void TickWait(float delta, bool paused)
    {
        try
        {
            // Forgets the dispatched gate once the backend no longer reports it active.
            if (starting is { } pending && !backend.Active(pending))
                starting = null;
            if (!backend.RoomReady)
            {
                Array.Clear(crossings, 0, crossings.Length);
                // A wait cannot outlive its room, so any pending wait is cancelled when the room
                // becomes unavailable.
                if (Pending) CancelAll("room unavailable");
                return;
            }
            if (Pending && !paused && !backend.LoadingBlock &&
                (backend.RecoverableInventory || s.Sequences?.BlocksExit == true))
                backend.RecoverExitAdmission();
            // A withdraw this frame skips Advance, so the ballot is not ticked with requests that
            // were just removed.
            if (WithdrawPressed(paused)) return;
            Advance(delta, backend.GameplayAllowed, paused);
        }
        catch (Exception e)
        {
            // If the update throws, everything is cancelled with retreat and reported as an exit
            // failure. A cleanup failure is joined to the first error.
            try
            {
                CancelAll("exit update failed", true);
            }
            catch (Exception cleanup)
            {
                e = RoutineErrors.Join("Exit update and cleanup failed.", e, cleanup);
            }
            ExitFailed(e.ToString());
        }
    }

    /// <summary>
    /// Counts a withdraw only on a fresh press: the key must be held now with WithdrawReady set
    /// from an earlier frame when it was released. Paused frames update readiness without acting,
    /// and the return value tells TickWait whether anyone withdrew.
    /// </summary>
    private bool WithdrawPressed(bool paused)
    {
        if (s.Context.IsTargetSelection || clearing > 0 || committing != null || waitOperations > 0)
            return false;
        var any = false;
        for (var i = 0; i < requests.Length; i++)
        {
            var r = requests[i];
            if (r == null || !CanWithdraw(r.Player)) continue;
            var held = backend.ExitWithdrawHeld(r.Player);
            var accepted = held && r.WithdrawReady;
            r.WithdrawReady = !held;
            if (!accepted || paused || !WaitCurrent(r)) continue;
            var player = r.Player;
            player.Rescue.Reset(true);
            Withdraw(player);
            any = true;
        }
        return any;
    }

    internal void Advance(float delta, bool advancing, bool paused = false)
    {
        if (s.Context.IsTargetSelection || clearing > 0 || committing != null || waitOperations > 0)
            return;
        // Paused, negative or non-finite deltas advance nothing; the retry and notice timers still
        // count down even with no wait pending.
        var step = !paused && PartyMath.Finite(delta) && delta > 0 ? delta : 0f;
        retryDelay = Math.Max(0, retryDelay - step);
        noticeRemaining = Math.Max(0, noticeRemaining - step);
        if (!Pending) return;
        if (SharedWeakness.Active(s))
        {
            CancelAll("scripted weakness");
            return;
        }
        byte eligibleMask = 0;
        var recoveringFromTrap = false;
        foreach (var p in s.Slots)
        {
            // Checks each request again. Gate problems cancel with retreat so the player is pushed
            // out of a gate that no longer leads anywhere.
            if (requests[p.Index] is { } own)
            {
                if (!own.Identity.Current || own.Handle != p.Handle) Cancel(p, "initiator replaced");
                else if (!Eligible(p)) Cancel(p, "initiator unavailable");
                else if (!backend.Valid(own.Gate)) Cancel(p, "gate disabled or already activated", true);
                else if (own.Destination != Destination(own.Gate)) Cancel(p, "gate destination changed", true);
            }
            // One bit per slot index, for example slots 0 and 2 give 0b101 = 5.
            if (CountsForWait(p)) eligibleMask |= (byte)(1 << p.Index);
            recoveringFromTrap |= RecoveringFromTrap(p);
        }
        if (!Pending) return;
        var nativeBlocked = s.Sequences?.BlocksExit == true;
        var loadingBlocked = backend.LoadingBlock;
        var regroupCan = (Eligible(s.Primary) || backend.Regrouping(s.Primary)) && backend.RegroupAllowed;
        var canAdvance = advancing && !paused && !loadingBlocked && !nativeBlocked && regroupCan &&
            !recoveringFromTrap;
        // Paused time is never counted as blocked.
        WaitBlocked = !canAdvance && !paused;
        if (WaitBlocked)
        {
            blockedElapsed += step;
            lastError = recoveringFromTrap ? "waiting for individual hazard recovery" :
                loadingBlocked ? "native transition temporarily blocked" :
                nativeBlocked ? "native sequence owns travel" : !regroupCan ? "party regroup unavailable" :
                "gameplay unavailable without pause";
            var limit = s.Sequences?.ProtectedExitHold == true || loadingBlocked ? BlockedWaitLimit : PersonalWaitLimit;
            if (blockedElapsed >= limit)
            {
                var reason = lastError + " after " + blockedElapsed + "s";
                // The finally makes sure ExitFailed runs even if CancelAll throws.
                try { CancelAll("exit wait timed out: " + reason, true); }
                finally { ExitFailed(reason); }
                return;
            }
            if (nativeBlocked) s.Status = s.Sequences!.ExitMessage;
        }
        if (s.FlowDiagnosticsEnabled)
        {
            diagnosticElapsed += step;
            var phase = paused ? "paused" : WaitBlocked ? lastError : "collecting";
            // Reports on a phase change, and otherwise at most every 2 seconds.
            if (phase != reportedPhase || diagnosticElapsed >= 2)
            {
                reportedPhase = phase;
                diagnosticElapsed = 0f;
                s.ReportFlow("exit", "phase=" + phase + " remaining=" + Seconds + " votes=" + Waiting +
                    " eligibleMask=" + eligibleMask + " blockedSeconds=" + blockedElapsed);
            }
        }
        // The speed-bonus setting is a percentage, so 25 is passed as 0.25. On resolution,
        // fortunate is the winning handle.
        var resolved = ballot.Tick(eligibleMask, step, canAdvance, out var fortunate,
            s.Settings.ExitSpeedBonus.Value / 100d);
        // Requests whose handle the ballot dropped during the tick are released too.
        foreach (var r in requests)
            if (r != null && !ballot.Contains(r.Handle)) Cancel(r.Player, "vote expired");
        if (!resolved) return;
        // The winning slot's request must still carry the same handle; otherwise the wait fails as
        // a whole.
        if (requests[fortunate.Slot] is { } winner && winner.Handle == fortunate)
        {
            Commit(winner);
            return;
        }
        CancelAll("winning exit request missing", true);
        ExitFailed("winning exit request missing");
        return;
    }

    /// <summary>
    /// Besides the notice, it starts the 0.4s retry delay, during which Gate pushes players out and
    /// CanAdmit refuses new requests.
    /// </summary>
    internal void ExitFailed(string reason)
    {
        lastError = reason;
        retryDelay = .4f;
        noticeRemaining = 4f;
        s.Status = "Salida liberada. Puedes volver a intentarlo.";
        s.ReportFlow("exit", "safety-release " + reason);
    }

    /// <summary>
    /// Unlike ExitFailed, it sets no retry delay.
    /// </summary>
    private void Reject(Request request, string reason)
    {
        lastError = reason;
        noticeRemaining = 4f;
        s.Status = "Salida liberada. Puedes volver a intentarlo.";
        s.ReportFlow("exit", "dispatch-rejected destination=" + request.Destination.Replace('\0', '/') +
            " reason=" + reason, request.Player.Index + 1);
    }

    /// <summary>
    /// Copies the current counters into the winner, checks it again, then releases every hold with
    /// ReleaseAll. ReleaseAll does not bump the party counter, so the winner stays valid. The
    /// request array is cloned first so that, if dispatch never starts, each former waiter can be
    /// pushed back out of its gate.
    /// </summary>
    private void Commit(Request winner)
    {
        if (s.Sequences?.BlocksExit == true) return;

        var gate = winner.Gate;
        var p = winner.Player;
        winner.PartyCancellation = partyCancellation;
        winner.PlayerCancellation = playerCancellation[p.Index];
        if (committing != null || clearing > 0 || requests[p.Index] != winner ||
            !winner.Identity.Current || winner.Handle != p.Handle || !Eligible(p) ||
            !ValidGate(gate) || winner.Destination != Destination(gate) ||
            !CommitNotCancelled(winner) || requests[p.Index] != winner)
        {
            CancelAll("commit revalidation failed", true);
            ExitFailed("commit revalidation failed");
            return;
        }
        var originalRequests = (Request?[])requests.Clone();
        var initiated = false;
        TransitionLifetimes.Activation? activation = null;
        try
        {
            ReleaseAll("ballot resolved");
            if (!CommitNotCancelled(winner))
            {
                Reject(winner, "exit cancelled during regroup");
                return;
            }
            if (s.Sequences?.BlocksExit == true)
            {
                s.Status = s.Sequences.ExitMessage;
                Reject(winner, "native sequence began during regroup");
                return;
            }
            if (!winner.Identity.Current || winner.Handle != p.Handle || !Eligible(p) ||
                !ValidGate(gate) || winner.Destination != Destination(gate) ||
                !CommitNotCancelled(winner))
            {
                Reject(winner, "initiator or gate changed during regroup");
                return;
            }
            // From here on, re-entrant Gate and AdmitDoor calls only admit this winner.
            committing = winner;
            using var _ = s.Context.Enter(p);
            // Returning here still runs the finally, which returns the waiters and clears
            // committing.
            if (s.Context.IsTargetSelection || s.Context.Current != p)
                return;
            s.Trace?.Record("interaction", "exit-wait commit scene=" + gate.targetScene +
                " entry=" + gate.entryPoint + " generation=" + p.Handle.Generation, p.Index + 1);
            if (!backend.RegroupAllowed)
            {
                Reject(winner, "regroup unavailable");
                return;
            }
            // The winner is checked again after each step that calls the backend, because state
            // read before the call may no longer hold.
            if (!CanDispatchWinner(winner))
            {
                Reject(winner, "initiator or destination changed before travel preparation");
                return;
            }
            backend.PrepareTravel();
            if (!CanDispatchWinner(winner))
            {
                Reject(winner, "initiator or destination changed during travel preparation");
                return;
            }
            s.ReportFlow("exit", "commit destination=" + gate.targetScene +
                " entry=" + gate.entryPoint + " regroupStatesReleased=true",
                p.Index + 1);
            if (!CanDispatchWinner(winner))
            {
                Reject(winner, "destination changed before activation");
                return;
            }
            activation = Lifetimes.Begin(gate, p, true);
            if (activation == null || !CanDispatchWinner(winner))
            {
                Reject(winner, "initiator or destination changed during activation");
                return;
            }
            dispatching = true;
            try { backend.Dispatch(gate, p); }
            finally { dispatching = false; }
            // Travel counts as started if the gate is active or the manager is already in a scene
            // transition.
            initiated = backend.Active(gate) || s.Manager.IsInSceneTransition;
            if (initiated)
                starting = gate;
            else
                Reject(winner, "native gate did not start");
        }
        finally
        {
            try
            {
                // If travel never began, the unused activation is aborted and every former waiter
                // still eligible is pushed out of its gate.
                if (!initiated && !s.Manager.IsInSceneTransition)
                {
                    Lifetimes.AbortUnstarted(activation);
                    foreach (var request in originalRequests)
                        if (request != null && request.Identity.Current && Eligible(request.Player))
                            backend.ReturnFromExit(request.Gate, request.Player);
                }
            }
            finally
            {
                committing = null;
            }
        }
    }

    /// <summary>
    /// Beyond the usual checks, dispatch also requires that no party member is recovering from a
    /// trap and that the winner's context is the current one.
    /// </summary>
    private bool CanDispatchWinner(Request winner)
    {
        var player = winner.Player;
        var gate = winner.Gate;
        return committing == winner && Eligible(player) && ValidGate(gate) &&
            s.Sequences?.BlocksExit != true &&
            winner.Identity.Current && winner.Handle == player.Handle &&
            winner.Destination == Destination(gate) && !PartyRecoveringFromTrap() &&
            !s.Context.IsTargetSelection && s.Context.Current == player &&
            CommitNotCancelled(winner);
    }

    private bool CommitNotCancelled(Request winner) =>
        winner.PartyCancellation == partyCancellation &&
        winner.PlayerCancellation == playerCancellation[winner.Player.Index];

    /// <summary>
    /// Bumping the player's counter makes an Add or Commit already in progress for that slot see
    /// itself as cancelled.
    /// </summary>
    internal void Cancel(PlayerSlot p)
    {
        playerCancellation[p.Index]++;
        Cancel(p, "external cancellation");
    }

    internal void Withdraw(PlayerSlot p)
    {
        playerCancellation[p.Index]++;
        // For gates other than doors, the withdrawn gate is remembered and the crossing sample
        // dropped, so neither a touch nor a sweep re-admits the player straight away.
        if (requests[p.Index] is { } request && request.Identity.Current && !request.Gate.isADoor)
        {
            withdrawn[p.Index] = (request.Gate, request.Identity);
            crossings[p.Index] = default;
        }
        Cancel(p, "player cancelled exit wait", true);
    }

    internal void WithdrawParty() => CancelAll("party left the exit", true);

    /// <summary>
    /// The slot and its waiting flag are cleared first, even when the slot has no request. The
    /// actual release is deferred while Add is still holding the body.
    /// </summary>
    private void Cancel(PlayerSlot p, string reason, bool retreat = false)
    {
        var r = requests[p.Index];
        requests[p.Index] = null;
        p.WaitingForExit = false;
        if (r == null) return;
        ballot.Remove(r.Handle);
        r.ReleaseReason = reason;
        r.Retreat = retreat;
        r.ReleasePending = true;
        if (!r.Acquiring) FinishRelease(r);
    }

    private void FinishRelease(Request r)
    {
        var p = r.Player;
        var index = p.Index;
        r.ReleasePending = false;
        releasing[index] = true;
        waitOperations++;
        try
        {
            s.ReportFlow("exit", "wait-released destination=" + r.Destination.Replace('\0', '/') +
                " generation=" + r.Handle.Generation + " reason=" + r.ReleaseReason + " remaining=" + Seconds,
                index + 1);
            // The body is restored only if a hold started and the hero still matches, either
            // through the captured identity or through the registry mapping the handle to this
            // same hero.
            if (r.HoldStarted && (r.Identity.Current ||
                    (s.Registry.TryGet(r.Handle, out var exact) && exact == p.Hero)))
                r.Body!.Restore();
            // Identity is checked again between steps, because each step can change whether the
            // slot still belongs to this player.
            if (!r.Identity.Current) return;
            p.Actions.ClearInputState();
            if (!r.Identity.Current) return;
            Array.Clear(p.Queue, 0, p.Queue.Length);
            p.ForceDreamRepress = true;
            // A retreat pushes the player back out of the gate they were waiting at.
            if (r.Retreat && Eligible(p) && r.Identity.Current)
                backend.ReturnFromExit(r.Gate, p);
        }
        finally
        {
            waitOperations--;
            releasing[index] = false;
        }
    }

    internal void CancelAll()
    {
        CancelAll("external cancellation");
    }

    /// <summary>
    /// Bumping the party counter invalidates every captured request, including one mid-admission or
    /// mid-commit.
    /// </summary>
    internal void CancelAll(string reason, bool retreat = false)
    {
        partyCancellation++;
        ReleaseAll(reason, retreat);
    }

    private void ReleaseAll(string reason, bool retreat = false)
    {
        // Collect failures and keep releasing the remaining slots.
        var failures = new List<Exception>();
        // Keeping clearing above zero blocks new admissions while slots are being released.
        clearing++;
        try
        {
            foreach (var p in s.Slots)
            {
                try { Cancel(p, reason, retreat); }
                catch (Exception e) { failures.Add(e); }
            }
        }
        finally
        {
            // The ballot and timers are reset even if some slots failed; the collected failures
            // are thrown together afterwards.
            ballot.Clear();
            starting = null;
            blockedElapsed = 0;
            retryDelay = 0;
            WaitBlocked = false;
            clearing--;
        }
        if (failures.Count > 0) throw new AggregateException("Party exit cleanup", failures);
    }
    /// <summary>
    /// Anonymous summary of the wait state for diagnostics.
    /// </summary>
    internal object Snapshot() => new
    {
        pending = Pending,
        waiting = Waiting,
        seconds = Seconds,
        starting = Starting,
        blocked = WaitBlocked,
        blockedSeconds = blockedElapsed,
        ballot = ballot.Snapshot(),
        error = lastError
    };

    /// <summary>
    /// Disables the hero's control for a door inspection, then records a route only on the primary
    /// path: a group of more than one, a routing token, binding to the current player, and a door
    /// as the target. The route is Owned when the hero was in control before, control is now
    /// relinquished, the version rose by exactly one and the blocker is this source. Example:
    /// version 41 before and 42 after.
    /// </summary>
    internal void DisableInspection(InspectDoor source)
    {
        var p = s.Context.Current ?? s.Primary;
        var token = s.InteractionRouting.Token(source);
        var gate = InspectedTarget.Get(source) as TransitionPoint;
        var primaryRoute = backend.GroupSize > 1 && !s.Context.IsTargetSelection &&
            token != null && s.InteractionRouting.BoundFor(source) == p && s.IsCurrent(p) &&
            gate != null && gate.isADoor && s.InteractionRouting.CurrentActivation(source, token, p);
        var version = HeroController.ControlVersion;
        var wasControlled = !p.Hero.controlReqlinquished && !controls.Locked(p.Hero);
        var identity = new ActorPreparation(s, p);
        controls.Disable(source);
        if (!primaryRoute || !identity.Current || InspectedTarget.Get(source) != gate ||
            s.InteractionRouting.Token(source) != token)
            return;
        var established = HeroController.ControlVersion;
        // ConditionalWeakTable.Add throws on an existing key, so any older route is removed first.
        inspections.Remove(source);
        inspections.Add(source, new(s, p, token, gate!, established,
            wasControlled && p.Hero.controlReqlinquished && established == version + 1 &&
            controls.Blocker() == source));
        // Tying the door's control check to the version just established lets its later enable
        // apply only to this exact take.
        if (wasControlled && p.Hero.controlReqlinquished && established == version + 1 &&
            controls.Blocker() == source)
        {
            InspectionCheck.Set(source, true);
            InspectionVersion.Set(source, established);
        }
        s.Trace?.Record("interaction", "door-inspect take target=" + gate!.targetScene +
            " entry=" + gate.entryPoint + " control=" + established +
            " request=" + s.InteractionRouting.Version, p.Index + 1);
    }

    /// <summary>
    /// Without a recorded route, a door in a group is rejected and any other target interacts
    /// natively.
    /// </summary>
    internal void InspectedDoor(InspectDoor source, InteractableBase target)
    {
        if (!inspections.TryGetValue(source, out var route))
        {
            if (backend.GroupSize >= 2 && target is TransitionPoint { isADoor: true })
            {
                s.Trace?.Record("interaction", "door-inspect rejected missing request take", 0);
                return;
            }
            target.Interact();
            return;
        }
        var p = route.Player;
        if (route.Consumed || !route.Identity.Current || s.Context.IsTargetSelection ||
            s.Context.Current != p || !s.InteractionRouting.CurrentActivation(source, route.Token, p) ||
            s.InteractionRouting.BoundFor(source) != p)
        {
            s.Trace?.Record("interaction", "door-inspect rejected stale/foreign edge", p.Index + 1);
            return;
        }
        // Marked consumed before the control checks, so a route can never be used twice even if it
        // is then rejected.
        route.Consumed = true;
        if (!route.Owned || HeroController.ControlVersion != route.Version ||
            controls.Blocker() != source || controls.Locked(p.Hero) ||
            p.Hero.cState.isInCutsceneMovement || p.Hero.cState.transitioning ||
            p.Hero.cState.hazardDeath || p.Data.atBench)
        {
            s.Trace?.Record("interaction", "door-inspect rejected changed control take captured=" +
                route.Version + " current=" + HeroController.ControlVersion, p.Index + 1);
            return;
        }
        // The stored version is written back before enabling, so the enable matches the take
        // recorded in DisableInspection.
        InspectionCheck.Set(source, true);
        InspectionVersion.Set(source, route.Version);
        controls.Enable(source);
        if (!route.Identity.Current || s.InteractionRouting.Token(source) != route.Token ||
            InspectedTarget.Get(source) != route.Gate || target != route.Gate ||
            HeroController.ControlVersion != route.Version || p.Hero.controlReqlinquished ||
            !backend.RoomReady || !backend.GameplayAllowed || !ValidGate(route.Gate) ||
            !backend.InspectedDoorAvailable(route.Gate) || !Eligible(p))
            return;
        s.InteractionRouting.Complete(source);
        s.Trace?.Record("interaction", "door-inspect handoff target=" + route.Gate.targetScene +
            " entry=" + route.Gate.entryPoint + " waiters=" + Waiting + " remaining=" + Seconds,
            p.Index + 1);
        // The door goes through the same admission as a touched door; only an immediate pass
        // dispatches it here, and anything else waits in the ballot.
        if (AdmitDoor(route.Gate, p, true)) backend.Dispatch(route.Gate, p);
    }
}
