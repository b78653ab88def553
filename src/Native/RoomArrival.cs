/*
 * Moves companion players into the leader's next room. Their horizontal departure speed is
 * captured first, and a Trip with one Seat per requested companion is opened when the load starts.
 * Bodies are built hidden during the fade, one per frame. The leader's gate and entry pose are
 * recorded on arrival, and the bodies are activated at offsets from that entry. Present then
 * aligns each body and releases it once the entrance has space. Otherwise it tries the live
 * leader, a floor point or a downed point, and finally aborts the seat. The single `trip` field
 * and the `arrivingThrough` table are the shared state. Cancel, Forget, Clear and Finish destroy
 * any staged object that no seat has handed out.
 */
using System;
using BepInEx.Logging;
using HutongGames.PlayMaker;
using Cyrorix.Silksong.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Snapshot of a body's placement, used both as the leader's entrance anchor and as the pose a
/// companion is released with.
/// </summary>
internal readonly struct RoomEntryPose
{
    internal readonly Vector3 Position;
    internal readonly Vector2 Velocity;
    internal readonly bool Grounded;
    internal readonly bool FacingRight;
    internal readonly bool Sprinting;

    internal RoomEntryPose(Vector3 position, Vector2 velocity, bool grounded,
        bool facingRight, bool sprinting = false)
    {
        Position = position;
        Velocity = velocity;
        Grounded = grounded;
        FacingRight = facingRight;
        Sprinting = sprinting;
    }

    /// <summary>
    /// Only the numeric parts are checked: all three position axes and both velocity axes must be
    /// finite. The flags are not checked.
    /// </summary>
    internal bool Valid => PartyMath.Finite(Position.x) && PartyMath.Finite(Position.y) &&
                           PartyMath.Finite(Position.z) && PartyMath.Finite(Velocity.x) &&
                           PartyMath.Finite(Velocity.y);
}

/// <summary>
/// Horizontal speed and sprint flag of a companion as it left the old room. A default value has
/// Captured false, so Enter then borrows the anchor's speed.
/// </summary>
internal readonly struct DepartureMotion
{
    internal readonly float Speed;
    internal readonly bool Sprinting;
    internal readonly bool Captured;

    internal DepartureMotion(float velocity, bool sprinting)
    {
        // The sign is dropped and non-finite input becomes 0, so a velocity of -3.2 stores 3.2.
        // The entry side supplies the direction later.
        Speed = PartyMath.Finite(velocity) ? Math.Abs(velocity) : 0f;
        Sprinting = sprinting;
        Captured = true;
    }

    /// <summary>
    /// Keeps the anchor position and vertical velocity and sets vx to direction times speed.
    /// Direction -1 with Speed 4 gives vx -4 and FacingRight false. A zero direction returns the
    /// anchor unchanged, including its sprint flag.
    /// </summary>
    internal RoomEntryPose Enter(RoomEntryPose anchor, int direction)
    {
        if (direction == 0)
            return anchor;
        var speed = Captured ? Speed : Math.Abs(anchor.Velocity.x);
        return new RoomEntryPose(anchor.Position,
            new Vector2(direction * speed, anchor.Velocity.y),
            anchor.Grounded, direction > 0, Sprinting);
    }
}

// Companions verify one pending room change, stage away the native ready-entry
// and door wakeups, then merge there as the matching room appears. Door memory
// and non-door side entry are mutually exclusive; stale work cleans its owner.
internal sealed class PartyRoomArrival
{
    /// <summary>
    /// For entries with direction 0, retries close after this many unscaled seconds once the trip
    /// is revealed, or sooner if the leader is grounded. Side entries use 1.25 seconds instead.
    /// </summary>
    const float AirborneRetrySeconds = 0.35f;
    readonly LocalSession session;
    readonly RoomArrivalWorld world;
    /// <summary>
    /// The single pending room change, or null. Every method checks it again after calling into
    /// world code, because those calls can replace or clear it.
    /// </summary>
    Trip trip;
    /// <summary>
    /// Indexed by slot. Holds the non-door gate a companion was released through, paired with that
    /// body, so BlocksContact can keep the gate inert while the body is still in the passage.
    /// </summary>
    readonly (TransitionPoint gate, ActorPreparation body)[] arrivingThrough =
        new (TransitionPoint, ActorPreparation)[8];

    internal PartyRoomArrival(LocalSession session, RoomArrivalWorld world = null)
    {
        this.session = session;
        this.world = world ?? new RoomArrivalWorld(session);
    }

    /// <summary>
    /// The result is indexed by slot index. Slot 0 and ineligible slots keep the default value. A
    /// failure is logged for its slot only and leaves that entry at default.
    /// </summary>
    internal DepartureMotion[] CaptureDepartures()
    {
        var motions = new DepartureMotion[session.Slots.Length];
        foreach (var slot in session.Slots)
        {
            if (slot.Index == 0 || !slot.Requested || !slot.Ready ||
                !slot.Connected || !session.IsCurrent(slot))
                continue;
            try
            {
                motions[slot.Index] = world.Departure(slot);
            }
            catch (Exception error)
            {
                world.Error(slot, "movimiento de salida", error);
            }
        }
        return motions;
    }

    // At the group boundary, stage every companion among the live instances
    // being destroyed. The leader's capabilities therefore cannot open before
    // everyone holds a verified ready body.
    internal void BeginLoad(DepartureMotion[] motions = null)
    {
        var load = world.Load;
        // Repeated calls for the same load, or calls made while not loading, do nothing. A trip
        // therefore starts once per load.
        if (!world.Loading || load == null || this.trip?.Load == load)
            return;
        // The current scene number is stored as Source, and AtDestination later requires a
        // different number.
        var trip = new Trip(load, world.Scene.number, new ActorPreparation(session, session.Primary));
        foreach (var slot in session.Slots)
        {
            if (slot.Index == 0 || !slot.Requested)
                continue;
            trip.Seats[slot.Index] = new Seat(slot,
                motions == null ? default : motions[slot.Index]);
        }
        // With no requested companion no trip is stored, and whatever trip existed before is left
        // untouched.
        if (Array.Exists(trip.Seats, seat => seat != null))
            this.trip = trip;
    }

    /// <summary>
    /// A run is live only while it is still the stored trip, the session is bound and active, the
    /// primary's preparation is still current, and the world's load is unchanged.
    /// </summary>
    bool Current(Trip run) => trip == run && session.Bound &&
                              LocalSession.Active == session &&
                              run.Primary.Current && world.Load == run.Load;

    // The destination load and the primary's own post-destination scene guard
    // must have completed before companions inherit gameplay handling.
    internal bool LoadedDestination(int handle, string name)
    {
        var run = trip;
        // The loaded handle must differ from the source scene number, and the name must equal the
        // target exactly (ordinal comparison).
        return run != null && Current(run) && handle != run.Source &&
               string.Equals(name, run.Load.TargetSceneName, StringComparison.Ordinal);
    }

    // Preload destination avatars invisibly while vanilla starts its fade. This
    // moves construction cost out of the frozen-game window. Existing limits
    // still apply: skipped starts, configured fades and delayed/custom
    // destinations retain the fallback.
    internal void Warm(int frame)
    {
        var run = trip;
        // WarmFrame limits this to one pass per frame. Fallback or paused runs are skipped.
        if (run == null || !Current(run) || run.Fallback || run.WarmFrame == frame ||
            world.Paused)
            return;
        run.WarmFrame = frame;
        // Once positioned, warming becomes activation of at most one waiting seat per frame, until
        // retries close.
        if (run.Positioned)
        {
            if (!run.RetryClosed)
                ActivateWaiting(run, 1);
            return;
        }
        // A wait for the fade, a prevented camera fade, or any earlier warm exception stops all
        // further pre-building.
        if (!world.Loading || run.WarmFailed || run.Load.WaitForFade ||
            run.Load.SceneLoadInfo.PreventCameraFadeOut)
            return;
        foreach (var seat in run.Seats)
        {
            // Seats that cannot prepare, or that already own a live staged object, are passed over
            // to the next seat.
            if (seat?.CanPrepare != true || world.Exists(seat.Staged))
                continue;
            try
            {
                var staged = world.Prepare();
                // A null result ends this frame's warming without marking the trip as failed, so
                // the next frame tries again.
                if (staged == null)
                    break;
                // Prepare may have changed the trip or the seat. An orphaned object is destroyed
                // instead of being attached.
                if (!Current(run) || !seat.CanPrepare || run.Seats[seat.Player.Index] != seat)
                    world.Destroy(staged);
                else
                {
                    seat.Staged = staged;
                    run.Warmed++;
                }
            }
            catch (Exception error)
            {
                run.WarmFailed = true;
                world.Error(seat.Player, "preparación", error);
            }
            // At most one Prepare attempt is made per frame, whatever its outcome, so construction
            // cost is spread across frames.
            break;
        }
    }

    internal void Expect(HeroController hero, TransitionPoint gate, bool customFade, bool skip)
    {
        var run = trip;
        // The gate is recorded only once per trip, and only for a plain fade into a standard gate
        // by the primary hero at the destination.
        if (run == null || run.Fallback || run.Gate != null ||
            customFade || skip || run.Load.SceneLoadInfo.PreventCameraFadeOut ||
            hero != session.Primary.Hero || !AtDestination(run) ||
            !world.CanFollow || !world.StandardGate(gate))
            return;
        run.Gate = gate;
    }

    internal void Positioned(HeroController hero)
    {
        var run = trip;
        // The first valid leader pose at the gate becomes both the entrance and the last live
        // pose. A zero direction makes EntryPose track the live leader instead of this frozen
        // entrance.
        if (run == null || run.Positioned || run.Gate == null || hero != session.Primary.Hero ||
            !AtDestination(run) || !world.CanFollow || !world.AtGate(run.Gate))
            return;
        var pose = world.LeaderPose();
        if (!pose.Valid)
            return;
        run.LastLivePose = run.Entrance = pose;
        run.Direction = world.EntryDirection(run.Gate);
        run.Positioned = true;
    }

    // The gate is frozen here, before vanilla obtains gameplay back. If the
    // leader has not live-crossed yet, use the side and velocity read
    // directly from the transition gate instead of chasing its later position.
    internal void BeforeReveal()
    {
        var run = trip;
        if (run == null || !run.Positioned || run.Revealing ||
            !AtDestination(run) || !CanContinue(run))
            return;
        if (run.Direction != 0 && world.CanFollow && world.AtGate(run.Gate))
        {
            var pose = world.LeaderPose();
            // A side entrance is refreshed only if the leader is still near it. With the entrance
            // at x 10, a leader at 11.8 replaces it, but one at 13 does not.
            if (pose.Valid && Math.Abs(pose.Position.x - run.Entrance.Position.x) <= 2.5f)
                run.Entrance = pose;
        }
        // Revealing is set before activation. A budget of 7 covers every companion slot, and
        // atReveal skips the grounded retry-close check.
        run.Revealing = true;
        var before = run.Activated;
        ActivateWaiting(run, 7, true);
        if (Current(run))
            session.ReportFlow("arrival",
                run.Load.TargetSceneName + " warmed=" + run.Warmed +
                " before-fade=" + before + " at-fade=" + (run.Activated - before),
                0);
    }

    void ActivateWaiting(Trip run, int budget, bool atReveal = false)
    {
        // Bodies are activated at the entry pose plus each seat's offset. Each activation uses one
        // unit of budget, and a budget of 0 ends the pass.
        if (run.Gate == null || !AtDestination(run) || !CanContinue(run))
            return;
        var pose = EntryPose(run);
        if (!pose.Valid)
            return;
        // After the reveal, a later call for a direction-0 entry with a grounded leader closes
        // retries instead of activating more bodies.
        if (!atReveal && run.Revealing && world.Ready && pose.Grounded &&
            run.Direction == 0)
        {
            run.RetryClosed = true;
            return;
        }
        var createFailed = false;
        foreach (var seat in run.Seats)
        {
            if (seat?.CanPrepare != true)
                continue;
            if (!AtDestination(run) || !CanContinue(run) || budget == 0)
                break;
            var slot = seat.Player;
            try
            {
                GameObject staged;
                if (!world.Exists(seat.Staged))
                {
                    // After one failed create, seats without a staged body are skipped. Seats that
                    // already hold one are still activated.
                    if (createFailed)
                        continue;
                    var created = world.Prepare();
                    if (created == null)
                    {
                        createFailed = true;
                        continue;
                    }
                    if (!Current(run) || !seat.CanPrepare || run.Seats[slot.Index] != seat)
                    {
                        world.Destroy(created);
                        continue;
                    }
                    seat.Staged = created;
                }
                seat.Offset = world.Offset(slot, pose);
                // Offset runs world code, so the run and seat are checked again before the staged
                // object is handed over.
                if (!Current(run) || !seat.CanPrepare || run.Seats[slot.Index] != seat)
                    continue;
                staged = seat.Staged;
                // The reference is cleared before Activate so that Discard can never destroy a
                // body that is now in use. Holding is set first, so Activating for this slot
                // during the activation records its preparation.
                seat.Staged = null;
                seat.Holding = true;
                budget--;
                world.Activate(slot, staged, AtOffset(pose, seat.Offset));
                // The count only includes bodies whose preparation is still current after Activate
                // returns.
                if (Current(run) && seat.Body.Current && run.Seats[slot.Index] == seat)
                    run.Activated++;
            }
            catch (Exception error)
            {
                world.Error(slot, "activación", error);
                // The seat is dropped, and its staged object destroyed, only if it is still the
                // seat stored for this slot.
                if (run.Seats[slot.Index] == seat)
                    Forget(slot);
            }
        }
    }

    bool AtDestination(Trip run)
    {
        var scene = world.Scene;
        // The world's current scene must differ from the source number and match the target name
        // exactly.
        return Current(run) && scene.number != run.Source &&
               string.Equals(scene.name, run.Load.TargetSceneName, StringComparison.Ordinal);
    }

    internal void Activating(PlayerSlot p)
    {
        // Records a new preparation for a held seat. Holds and Present later use its Current to
        // detect a body that was replaced.
        var seat = trip?.Seats[p.Index];
        if (seat?.Holding == true)
            seat.Body = new ActorPreparation(session, p);
    }

    internal bool Holds(PlayerSlot p) =>
        p.Index > 0 && trip?.Seats[p.Index] is { Holding: true } seat && seat.Current &&
        seat.Body.Current;

    internal void InitializationFailed(PlayerSlot p, Exception error)
    {
        // Marks the seat as faulted, and Present aborts it on its next pass. Seats that are not
        // held are ignored.
        if (!Holds(p) || trip?.Seats[p.Index] is not { } seat)
            return;
        seat.Faulted = true;
        world.Error(p, "inicio del cuerpo", error);
    }

    internal void Present(float unscaledDelta = 0f)
    {
        // Runs every frame. Stale entrance records are cleared first, even when there is no trip.
        ReleaseClearEntrances();
        var run = trip;
        if (run == null)
            return;
        if (!Current(run))
        {
            Cancel(run);
            return;
        }
        // A trip that never positioned, or has fallen back, simply waits until the world is ready
        // and then finishes.
        if (!run.Positioned || run.Fallback)
        {
            if (world.Ready)
                Finish(run);
            return;
        }
        if (world.Paused)
            return;
        if (run.Gate == null || !AtDestination(run) || !CanContinue(run))
        {
            Cancel(run);
            return;
        }
        var leader = EntryPose(run);
        if (!leader.Valid)
        {
            Cancel(run);
            return;
        }
        var ready = world.Ready;
        if (ready && !run.Revealing) BeforeReveal();
        if (!Current(run)) return;
        // The timer only advances after the reveal, and only for positive finite deltas. A
        // direction-0 entry with an airborne leader closes retries once 0.35 seconds have
        // accumulated.
        if (ready && run.Revealing)
        {
            if (PartyMath.Finite(unscaledDelta) && unscaledDelta > 0f)
                run.AirborneElapsed += unscaledDelta;
            if (run.Direction == 0 ? leader.Grounded ||
                run.AirborneElapsed >= AirborneRetrySeconds
                : run.AirborneElapsed >= 1.25f)
                run.RetryClosed = true;
        }
        // Starting as waiting before the reveal keeps the trip from finishing early.
        var waiting = !run.Revealing;
        foreach (var seat in run.Seats)
        {
            if (seat == null || !seat.Holding)
                continue;
            if (!Current(run))
                return;
            var slot = seat.Player;
            if (!seat.Body.Current || !seat.Current)
            {
                Forget(slot);
                continue;
            }
            if (!seat.Available || seat.Faulted)
            {
                // A seat lost only to a disconnect, with no fault, gets a fresh seat with the same
                // motion. This happens only if its slot was cleared meanwhile, retries are open,
                // and the player has no hero, so a reconnect can still arrive.
                var recoverRelease = !slot.Connected && !seat.Faulted;
                Abort(seat);
                if (recoverRelease && Current(run) && !run.RetryClosed &&
                    run.Seats[slot.Index] == null && seat.Waiting &&
                    slot.Hero == null)
                    run.Seats[slot.Index] = new Seat(slot, seat.Motion);
                continue;
            }
            if (!slot.Ready)
            {
                waiting = true;
                continue;
            }
            try
            {
                var actor = seat.Motion.Enter(leader, run.Direction);
                var target = AtOffset(actor, seat.Offset);
                // An offset target with no space from the leader collapses onto the leader's own
                // position.
                if (seat.Offset != 0f && !world.Space(slot, leader.Position, target))
                {
                    seat.Offset = 0f;
                    target = leader.Position;
                }
                if (!seat.Body.Current || !Current(run)) continue;
                // If the target is unsafe and there is no entry space, the fallbacks run in order:
                // the live leader's route, then a grounded or downed release point, then waiting
                // if retries are open on a side entry, and otherwise aborting.
                if (ready && !world.SafeToRelease(slot, target) &&
                    !world.EntrySpace(slot, actor, run.Direction, out target))
                {
                    // Re-read the live leader at the grant — it has most
                    // likely stepped into the entrance since. The carried
                    // pose is per-tick; this one is settled ground truth.
                    var liveLeader = world.CanFollow
                        ? world.LeaderPose() : run.LastLivePose;
                    var freshActor = seat.Motion.Enter(liveLeader, run.Direction);
                    if (run.Direction != 0 && freshActor.Valid &&
                        world.EntrySpace(slot, freshActor, run.Direction, out target))
                    {
                        actor = freshActor;
                        session.ReportFlow("arrival",
                            "released at clear point on native entry route",
                            slot.Index + 1);
                    }
                    else
                    {
                        // A carried knockout reuses the awake-only release
                        // path verbatim: grounded tile rows only, at the
                        // group's entry flank. Only then does it concede.
                        if (liveLeader.Valid &&
                            (world.GroundRelease(slot, out target) ||
                             (world.CanFinishDowned &&
                              world.DownedRelease(slot, liveLeader.Position, out target))))
                        {
                            // A floor release uses zero velocity, grounded, no sprint, and the
                            // live leader's facing.
                            actor = new RoomEntryPose(target, Vector2.zero, true,
                                liveLeader.FacingRight);
                            session.ReportFlow("arrival",
                                "released prepared body on verified floor by the group",
                                slot.Index + 1);
                        }
                        else if (run.Direction != 0 && !run.RetryClosed)
                        {
                            waiting = true;
                            continue;
                        }
                        else
                        {
                            session.ReportFlow("arrival",
                                "fallback: entrance space blocked", slot.Index + 1);
                            Abort(seat);
                            continue;
                        }
                    }
                }
                if (!seat.Body.Current || !Current(run)) continue;
                // The last argument is true when the seat follows for the first time and whenever
                // its grounded state flips.
                world.Align(slot, actor, target,
                    !seat.Following || seat.Grounded != actor.Grounded);
                seat.Following = true;
                seat.Grounded = actor.Grounded;
                if (!seat.Body.Current || !Current(run)) continue;
                // Align runs world code, so availability, fault, destination and follow ability
                // are all checked again here.
                if (!seat.Available || seat.Faulted) { Abort(seat); continue; }
                if (!AtDestination(run) || !CanContinue(run)) { Cancel(run); return; }
                if (ready)
                {
                    // Only non-door gates are recorded, which keeps door entries and side-entry
                    // contact blocking apart.
                    if (!run.Gate.isADoor)
                        arrivingThrough[slot.Index] = (run.Gate, seat.Body);
                    world.Release(slot, actor, target, run.Gate);
                    if (!world.CanFollow && world.CanFinishDowned)
                        session.TryReportFlow("arrival",
                            "released during carried leader knockout", slot.Index + 1);
                    if (run.Direction != 0)
                        session.ReportFlow("arrival",
                            $"released side={run.Direction} sprint={actor.Sprinting} " +
                            $"vx={actor.Velocity.x:0.00}", slot.Index + 1);
                    if (!seat.Body.Current || !Current(run)) continue;
                    // Holding is cleared only after the release leaves the body current. Before
                    // that, Abort or Forget can still retire it.
                    seat.Holding = false;
                    if (slot.CarriedKnockout != null)
                        session.Recovery.RestoreCarriedKnockout(slot);
                }
                else waiting = true;
            }
            catch (Exception error)
            {
                world.Error(slot, "colocación", error);
                Abort(seat);
            }
        }
        // The trip finishes only when nothing is waiting and either retries are closed or no seat
        // still waits for its player.
        if (waiting || !Current(run)) return;
        if (run.RetryClosed || !Array.Exists(run.Seats, seat => seat?.Waiting == true))
            Finish(run);
    }

    internal bool WaitingForArrival(PlayerSlot p) =>
        trip is { Positioned: true, Fallback: false } run &&
        !run.RetryClosed && Current(run) && run.Seats[p.Index]?.Waiting == true;

    /// <summary>
    /// Hands a staged body to the caller once, and only at the destination. A stale seat is
    /// forgotten, and a destroyed object yields null.
    /// </summary>
    internal GameObject TakePrepared(PlayerSlot p)
    {
        var run = trip;
        if (run == null || !AtDestination(run) || run.Seats[p.Index] is not { } seat)
            return null;
        if (!seat.Current)
        {
            Forget(p);
            return null;
        }
        var staged = seat.Staged;
        seat.Staged = null;
        return world.Exists(staged) ? staged : null;
    }

    void Finish(Trip run)
    {
        // Fallback is set first. The trip stays stored while any staged body exists so
        // TakePrepared can still claim it, and a later ready Present calls Finish again.
        run.Fallback = true;
        foreach (var seat in run.Seats)
            if (seat != null && world.Exists(seat.Staged)) return;
        if (trip == run) ClearTrip();
    }

    bool CanContinue(Trip run) =>
        world.CanFollow || (run.Positioned && world.CanFinishDowned);

    RoomEntryPose EntryPose(Trip run)
    {
        // A side entry uses the frozen entrance. Otherwise the live pose is tracked, and only
        // valid poses are stored as the last live pose.
        if (run.Direction != 0) return run.Entrance;
        if (!world.CanFollow) return run.LastLivePose;
        var pose = world.LeaderPose();
        if (pose.Valid) run.LastLivePose = pose;
        return pose;
    }

    /// <summary>
    /// Only x moves. A pose at x 10 with an offset of -1.5 gives x 8.5.
    /// </summary>
    static Vector3 AtOffset(RoomEntryPose pose, float offset) =>
        new(pose.Position.x + offset, pose.Position.y, pose.Position.z);

    void Abort(Seat seat)
    {
        // Only held seats are affected, and Holding is cleared before Retire. The seat stays in
        // Seats, and a body that is no longer current is not retired.
        if (!seat.Holding) return;
        seat.Holding = false;
        if (!seat.Body.Current)
            return;
        try { world.Retire(seat.Player); }
        catch (Exception error) { world.Error(seat.Player, "retirada", error); }
    }

    internal void Cancel()
    {
        var run = trip;
        if (run != null) Cancel(run);
    }

    void Cancel(Trip run)
    {
        // Every held seat is aborted, then the trip is cleared, which destroys any staged objects.
        foreach (var seat in run.Seats)
            if (seat != null) Abort(seat);
        if (trip == run) ClearTrip();
    }

    internal bool BlocksContact(PlayerSlot p, TransitionPoint gate)
    {
        var through = arrivingThrough[p.Index];
        // Blocks contact while the slot is held, or while its recorded non-door gate is this gate
        // and that body is still current.
        return Holds(p) || (through.gate == gate && through.body.Current);
    }

    void ReleaseClearEntrances()
    {
        // Slot 0 is never recorded. An entry is dropped once its body is stale or the player has
        // left the gate's passage.
        for (var i = 1; i < arrivingThrough.Length; i++)
        {
            var through = arrivingThrough[i];
            if (through.gate != null &&
                (!through.body.Current ||
                 !world.InPassage(session.Slots[i], through.gate)))
                arrivingThrough[i] = default;
        }
    }

    internal void Forget(PlayerSlot p)
    {
        // The entrance record is cleared even when no trip exists.
        arrivingThrough[p.Index] = default;
        var run = trip;
        if (run?.Seats[p.Index] is not { } seat)
            return;
        run.Seats[p.Index] = null;
        Discard(seat);
    }

    void Discard(Seat seat)
    {
        // The reference is cleared before destroying, so a second Discard cannot destroy the
        // object again. Errors are logged to the seat's player.
        var staged = seat.Staged;
        seat.Staged = null;
        if (!world.Exists(staged))
            return;
        try { world.Destroy(staged); }
        catch (Exception error) { world.Error(seat.Player, "descarte", error); }
    }

    internal void Clear()
    {
        // Full reset of entrance records and the trip, including destruction of staged objects.
        Array.Clear(arrivingThrough, 0, arrivingThrough.Length);
        ClearTrip();
    }

    void ClearTrip()
    {
        var trip = this.trip;
        // The field is nulled before discarding, so any callback from Destroy sees no trip.
        this.trip = null;
        if (trip == null)
            return;
        foreach (var seat in trip.Seats)
            if (seat != null) Discard(seat);
    }

    /// <summary>
    /// Per-companion state for one trip. The player's data and actions are captured at creation, so
    /// Current fails once the slot is reused by a different player.
    /// </summary>
    private sealed class Seat
    {
        internal readonly PlayerSlot Player;
        internal readonly DepartureMotion Motion;
        readonly PlayerData data;
        readonly HeroActions actions;
        internal GameObject Staged;
        internal ActorPreparation Body;
        internal bool Holding, Following, Grounded, Faulted;
        internal float Offset;

        internal Seat(PlayerSlot p, DepartureMotion motion)
        {
            Player = p;
            Motion = motion;
            data = p.Data;
            actions = p.Actions;
        }

        internal bool Current => Player.Requested && Player.Data == data &&
                                 Player.Actions == actions;
        /// <summary>
        /// Available additionally needs a connected player who is not down, not suspended, not
        /// waiting to exit, and has an empty error.
        /// </summary>
        internal bool Available =>
            Current && Player.Connected && !Player.Down && !Player.Suspended &&
            !Player.WaitingForExit && Player.Error.Length == 0;
        /// <summary>
        /// Waiting means the player is still current but not yet ready or initializing, with the
        /// same down, exit and error exclusions.
        /// </summary>
        internal bool Waiting =>
            Current && !Player.Ready && !Player.Initializing && !Player.Down &&
            !Player.WaitingForExit && Player.Error.Length == 0;
        internal bool CanPrepare => Waiting && Available;
    }

    private sealed class Trip
    {
        internal readonly SceneLoad Load;
        internal readonly int Source;
        internal readonly ActorPreparation Primary;
        internal readonly Seat[] Seats = new Seat[8];
        internal TransitionPoint Gate;
        internal RoomEntryPose Entrance, LastLivePose;
        internal int Direction;
        internal bool Positioned, Revealing, WarmFailed, Fallback;
        internal bool RetryClosed;
        internal float AirborneElapsed;
        /// <summary>
        /// Starts at -1 so that frame 0 can also warm.
        /// </summary>
        internal int WarmFrame = -1;
        internal int Warmed, Activated;

        internal Trip(SceneLoad load, int source, ActorPreparation primary)
        {
            Load = load;
            Source = source;
            Primary = primary;
        }
    }
}
