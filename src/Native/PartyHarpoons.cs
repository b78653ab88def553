/*
 * Tracks which party members ride each harpoon ring and keeps the ring's native engaged state in
 * line with that party. Each ring gets a Row, keyed by object identity. Touch records entries and
 * exits and reports whether the native engage or release should go ahead. Tick reconciles every
 * row: a ring left with no riders is released, and an inactive ring is reset through Disable.
 * Completion wraps a native completion callback in a Movement that runs at most once while
 * current, and pushes a thread-static CompletionFrame so CompletionImpact can send the landing
 * impact to the riders committed to that pass. Operation epochs and start tickets let deferred
 * callbacks detect that their ring was reset, restarted or replaced, and all native access goes
 * through a HarpoonBackend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal sealed class PartyHarpoons
{
    /// <summary>
    /// Holds the state for one ring. Riders are indexed by player slot. Movement is the completion
    /// that currently owns the ring, and Releasing keeps Reconcile from re-entering while it
    /// releases the ring.
    /// </summary>
    private sealed class Row
    {
        internal bool Releasing;
        internal Movement Movement;
        internal object StartTicket;
        /// <summary>
        /// Each slot keeps the handle the player had on entry, so if that player later gets a
        /// different handle, the slot stops counting in Current without being cleared.
        /// </summary>
        internal readonly ActorHandle?[] Riders = new ActorHandle?[8];
    }
    private readonly LocalSession s;
    private readonly HarpoonBackend backend;
    /// <summary>
    /// Stops Tick from re-entering through backend calls made during its own pass.
    /// </summary>
    private bool maintaining;
    /// <summary>
    /// Holds the ring whose native Leave is running, so Touch accepts that ring's exits unchecked;
    /// the previous value is restored afterwards so nested releases unwind.
    /// </summary>
    private object nativeRing;
    /// <summary>
    /// Top of a per-thread stack of completion frames linked through Previous; FrameFor walks it
    /// from the innermost frame.
    /// </summary>
    [ThreadStatic] private static CompletionFrame completing;
    private sealed class OperationEpoch { internal object Ticket = new(); }
    /// <summary>
    /// Epochs live in a ConditionalWeakTable, so entries for rings that are no longer referenced
    /// can be collected; GetValue creates one on first use.
    /// </summary>
    private OperationEpoch Epoch(object ring) => operations.GetValue(ring, _ => new());
    /// <summary>
    /// Installs a fresh ticket object, so predicates returned by earlier Begin or Capture calls for
    /// this ring return false from now on, while the returned predicate stays true until the next
    /// BeginOperation.
    /// </summary>
    internal Func<bool> BeginOperation(object ring)
    {
        OperationEpoch epoch = Epoch(ring);
        object ticket = new();
        epoch.Ticket = ticket;
        return () => epoch.Ticket == ticket;
    }
    /// <summary>
    /// Ties a predicate to the ticket already in place without invalidating anything; it turns
    /// false at the next BeginOperation.
    /// </summary>
    internal Func<bool> CaptureOperation(object ring)
    {
        OperationEpoch epoch = Epoch(ring);
        object ticket = epoch.Ticket;
        return () => epoch.Ticket == ticket;
    }
    internal bool NativeFor(object ring) => nativeRing == ring;
    private readonly ConditionalWeakTable<object, OperationEpoch> operations = new();
    /// <summary>
    /// The reference comparer keys rings by identity rather than by any Equals override on the game
    /// objects.
    /// </summary>
    private readonly Dictionary<object, Row> rows = new(ReferenceComparer<object>.Instance);
    /// <summary>
    /// Reused buffer that lets Tick iterate a copy of rows while Reconcile or Disable changes rows.
    /// </summary>
    private readonly List<KeyValuePair<object, Row>> maintenance = [];
    /// <summary>
    /// Holds the text of the last exception swallowed by ring callbacks, reported through Snapshot.
    /// </summary>
    internal string LastError = "";

    internal PartyHarpoons(LocalSession s) : this(s, new NativeBackend()) { }

    internal PartyHarpoons(LocalSession s, HarpoonBackend backend)
    {
        this.s = s;
        this.backend = backend;
    }

    private bool Eligible(PlayerSlot p) => PartySwitches.Eligible(s, p);

    /// <summary>
    /// A new row starts a new epoch, which invalidates predicates captured against an older row for
    /// the same ring. A ring already natively occupied when first seen is credited to the primary
    /// player, if eligible.
    /// </summary>
    private Row Get(object ring)
    {
        if (rows.TryGetValue(ring, out Row row))
            return row;
        row = new();
        rows.Add(ring, row);
        BeginOperation(ring);
        if (backend.Occupied(ring) && Eligible(s.Primary))
            row.Riders[0] = s.Primary.Handle;
        return row;
    }

    /// <summary>
    /// Membership is checked both before and after backend.Active because that native call may
    /// re-enter and remove or replace the row.
    /// </summary>
    private bool Live(object ring, Row row) =>
        rows.TryGetValue(ring, out Row current) && ReferenceEquals(current, row)
        && backend.Active(ring) && rows.TryGetValue(ring, out current)
        && ReferenceEquals(current, row);

    /// <summary>
    /// Example: if player 2 respawns with a new handle, Riders[2] still holds the old one, fails
    /// the handle comparison and stops counting.
    /// </summary>
    private bool Current(Row row, int i)
    {
        return row.Riders[i] is { } stored
            && stored == s.Slots[i].Handle
            && Eligible(s.Slots[i]);
    }

    private int Count(Row row)
    {
        int count = 0;
        for (int i = 0; i < 8; i++)
            if (Current(row, i))
                count++;
        return count;
    }

    /// <summary>
    /// Returns true only when the native engage or release should proceed. On an occupied ring, the
    /// last rider leaving gives true and a release runs; if another rider stays, it gives false and
    /// the motion continues. On an unoccupied ring, the first rider entering gives true; entering a
    /// ring that is already occupied gives false.
    /// </summary>
    internal bool Touch(object ring, PlayerSlot p, bool enter)
    {
        // An exit raised while this ring is being released natively belongs
        // to that release and is accepted as is.
        if (!enter && NativeFor(ring)) return true;
        // The preparation and handle are taken before any native call, so later checks can detect
        // that the player changed meanwhile.
        ActorPreparation prepared = new(s, p);
        ActorHandle loaded = p.Handle;
        if (!s.AcceptsNewWork || !prepared.Current || !backend.Active(ring))
            return false;
        if (!s.AcceptsNewWork || !prepared.Current)
            return false;
        Row row = Get(ring);
        // Native occupancy is read before the rider table changes, so the result compares the old
        // native state with the updated party.
        bool destructive = backend.Occupied(ring);
        // Get may have created the row and queried the backend, so liveness and the session are
        // checked again.
        if (!Live(ring, row) || !s.AcceptsNewWork || !prepared.Current)
            return false;
        if (enter)
        {
            // Eligibility is tested at both ends of this chain because the backend calls between
            // them can change it.
            if (!Eligible(p) || !backend.Engageable(ring) || !Live(ring, row) || !s.AcceptsNewWork || !prepared.Current || !Eligible(p))
                return false;
            row.Riders[p.Index] = loaded;
        }
        else
        {
            // One rider's departure only removes that rider, so it cannot
            // cancel the shared motion under the others.
            if (row.Riders[p.Index] is { } r && r == loaded)
                row.Riders[p.Index] = null;
        }
        bool occupied = Count(row) > 0;
        if (!enter)
            return destructive && !occupied;
        return !destructive && occupied;
    }

    /// <summary>
    /// Bumps the ring's epoch, drops the old Movement and issues a new start ticket. The predicate
    /// holds until another BeginStart or CancelMovement, or until the row is replaced or goes
    /// inactive.
    /// </summary>
    internal Func<bool> BeginStart(object ring)
    {
        if (!s.AcceptsNewWork || !backend.Active(ring) || !s.AcceptsNewWork)
            return () => false;
        Row row = Get(ring);
        if (!s.AcceptsNewWork)
            return () => false;
        BeginOperation(ring);
        row.Movement = null;
        object ticket = new();
        row.StartTicket = ticket;
        return () => s.AcceptsNewWork && Live(ring, row)
            && ReferenceEquals(row.StartTicket, ticket) && s.AcceptsNewWork;
    }
    /// <summary>
    /// Clearing Movement makes a pending Movement's Current false, and clearing the ticket fails
    /// every start predicate.
    /// </summary>
    internal void CancelMovement(object ring)
    {
        if (rows.TryGetValue(ring, out Row row))
        {
            row.Movement = null;
            row.StartTicket = null;
        }
    }
    internal Func<bool> CaptureStart(object ring)
    {
        // Without a row, the predicate holds only while the ring stays active and row-less, so
        // creating a row later invalidates it.
        if (!rows.TryGetValue(ring, out Row row))
            return () => s.AcceptsNewWork && backend.Active(ring)
                && !rows.ContainsKey(ring) && s.AcceptsNewWork;
        object ticket = row.StartTicket;
        return () => s.AcceptsNewWork && Live(ring, row)
            && ReferenceEquals(row.StartTicket, ticket) && s.AcceptsNewWork;
    }

    /// <summary>
    /// A null callback, or one not made by Completion, passes; a Movement callback passes only for
    /// this ring and while current.
    /// </summary>
    internal static bool MovementCurrent(object ring, Action callback) =>
        callback?.Target is not Movement movement
        || (ReferenceEquals(movement.Ring, ring) && movement.Current);

    /// <summary>
    /// With no completion pass running for the ring, the tail counts as current.
    /// </summary>
    internal static bool SharedTailCurrent(object ring) => FrameFor(ring)?.Move.Current ?? true;

    internal bool CompletionTailCurrent(object ring) => SharedTailCurrent(ring);

    internal static bool HasCompletion(object ring) => FrameFor(ring) is not null;
    private static CompletionFrame FrameFor(object ring)
    {
        for (CompletionFrame cursor = completing; cursor is not null; cursor = cursor.Previous)
            if (ReferenceEquals(cursor.Ring, ring))
                return cursor;
        return null;
    }

    /// <summary>
    /// A null callback gives null, and a refusing session gives a no-op. Otherwise the new Movement
    /// replaces any earlier one on the row, whose Current becomes false.
    /// </summary>
    internal Action Completion(object ring, Action callback)
    {
        if (callback == null)
            return null;
        if (!s.AcceptsNewWork)
            return () => { };
        Row row = Get(ring);
        if (!s.AcceptsNewWork)
            return () => { };
        Movement move = new(this, ring, row);
        row.Movement = move;
        // running blocks re-entry during a pass. finished is set only just before the callback, so
        // a pass stopped by an earlier check may run again, but a pass that reached the callback
        // never repeats.
        bool running = false, finished = false;
        move.Run = () =>
        {
            if (running | finished || !move.Current)
                return;
            running = true;
            try
            {
                // Snapshot the riders committed to this pass before any native
                // re-entry; CompletionImpact delivers against this snapshot
                // rather than live ring state.
                CompletionFrame frame = new(ring, row, move);
                // Riders already stale at this point are left out of the snapshot.
                for (int i = 0; i < 8; i++)
                    if (!Current(row, i))
                        frame.Riders[i] = null;
                PlayerSlot primary = s.Primary;
                ActorPreparation prepared = new(s, primary);
                using NativeContext.Lease lease = s.Context.Enter(primary, false);
                // These checks run after the primary's native context has been entered, because
                // entering it can change what they test.
                if (!prepared.Current || s.Context.Current != primary || !s.Context.CurrentIdentity
                    || s.Context.IsTargetSelection || !s.NativeIdentityCurrent || !move.Current)
                    return;
                // The ring's own engaged state follows the party before its
                // native completion reacts: occupancy, then the callback.
                backend.Occupied(ring, Count(row) > 0);
                if (!prepared.Current || !s.NativeIdentityCurrent || !move.Current)
                    return;
                // Pushes this frame so that CompletionImpact calls made inside the callback find
                // this pass; the finally block pops it even if the callback throws.
                CompletionFrame parent = completing;
                frame.Previous = parent;
                completing = frame;
                finished = true;
                try
                {
                    callback();
                }
                finally
                {
                    completing = parent;
                }
            }
            finally
            {
                running = false;
            }
        };
        return move.Invoke;
    }

    // Delivers the impact once per completion pass to the riders that pass
    // committed.
    internal void CompletionImpact(object ring)
    {
        CompletionFrame frame = FrameFor(ring);
        if (frame is null || !ReferenceEquals(frame.Move.Owner, this)
            || frame.Delivered || !ReferenceEquals(frame.Ring, ring)
            || !frame.Move.Current)
            return;
        // Delivered is set before the loop, so a re-entrant call during delivery returns at once.
        frame.Delivered = true;
        for (int i = 0; i < 8; i++)
            if (frame.Riders[i] is { } handle)
            {
                // One rider's failure is recorded in LastError and the remaining riders still
                // receive the impact.
                try
                {
                    DeliverImpact(ring, frame.Row, s.Slots[i], handle, frame.Move);
                }
                catch (Exception exception)
                {
                    LastError = exception.ToString();
                }
            }
    }

    // Each rider receives the impact under its own native context, and only
    // while the row, the movement and the rider's handle are still current,
    // checked again after entering that context.
    private void DeliverImpact(
        object ring, Row row, PlayerSlot p, ActorHandle handle,
        Movement move = null)
    {
        // Impact passes a null move, and the pattern move is { Current: false } does not match
        // null, so the movement test is skipped.
        if (!s.AcceptsNewWork || !Live(ring, row)
            || move is { Current: false } || p.Handle != handle
            || !Current(row, p.Index) || !s.AcceptsNewWork)
            return;
        ActorPreparation prepared = new(s, p);
        using NativeContext.Lease lease = s.Context.Enter(p, false);
        if (!prepared.Current || s.Context.Current != p || !s.Context.CurrentIdentity
            || s.Context.IsTargetSelection || !Live(ring, row)
            || move is { Current: false } || p.Handle != handle
            || !Current(row, p.Index) || !s.AcceptsNewWork)
            return;
        backend.Impact(p);
    }

    /// <summary>
    /// Uses the live rider table instead of a completion snapshot. The copy fixes which slots are
    /// visited even if deliveries clear slots, and each delivery still re-checks Current.
    /// </summary>
    internal void Impact(object ring)
    {
        if (!s.AcceptsNewWork || !backend.Active(ring) || !s.AcceptsNewWork || !rows.TryGetValue(ring, out Row row))
            return;
        ActorHandle?[] riders = new ActorHandle?[8];
        Array.Copy(row.Riders, riders, 8);
        for (int i = 0; i < 8; i++)
            if (riders[i] is { } handle)
            {
                try { DeliverImpact(ring, row, s.Slots[i], handle); }
                catch (Exception exception) { LastError = exception.ToString(); }
            }
    }

    // Finishes the ring natively once, provided its row has not been replaced.
    internal Action SharedRelease(object ring)
    {
        if (!s.AcceptsNewWork)
            return () => { };
        // The row is captured now, and the release does nothing if the row is later removed or
        // replaced.
        Row row = Get(ring);
        return () =>
        {
            if (!rows.TryGetValue(ring, out Row current) || !ReferenceEquals(row, current))
                return;
            // The native backend acts here only for ring locks with a running drop routine.
            try { backend.Finished(ring); }
            catch (Exception exception) { LastError = exception.ToString(); }
        };
    }

    /// <summary>
    /// Clears stale riders. When none remain but the ring is still natively occupied, it calls
    /// Leave under the primary's context, with nativeRing set so the exit raised by Leave passes
    /// Touch, and Releasing set so this row is not reconciled again meanwhile.
    /// </summary>
    private void Reconcile(object ring, Row row)
    {
        if (row.Releasing || !Live(ring, row)) return;
        for (int i = 0; i < 8; i++)
            if (!Current(row, i)) row.Riders[i] = null;
        if (Count(row) != 0 || !backend.Occupied(ring)) return;
        row.Releasing = true;
        try
        {
            PlayerSlot primary = s.Primary;
            ActorPreparation prepared = new(s, primary);
            using NativeContext.Lease lease = s.Context.Enter(primary, false);
            if (!prepared.Current || s.Context.Current != primary || !s.Context.CurrentIdentity || s.Context.IsTargetSelection
                || !Live(ring, row) || Count(row) != 0 || !backend.Occupied(ring)) return;
            object previous = nativeRing;
            nativeRing = ring;
            try { backend.Leave(ring); }
            finally { nativeRing = previous; }
        }
        finally { row.Releasing = false; }
    }

    /// <summary>
    /// Takes a snapshot of rows now. The action clears this player's slot only where the slot still
    /// holds the handle captured now and the row is unchanged, then reconciles so that a ring left
    /// empty is released.
    /// </summary>
    internal Action CaptureRetire(PlayerSlot p)
    {
        KeyValuePair<object, Row>[] closing = rows.ToArray();
        ActorHandle handle = p.Handle;
        int index = p.Index;
        return () =>
        {
            foreach (KeyValuePair<object, Row> entry in closing)
            {
                if (!rows.TryGetValue(entry.Key, out Row row) || !ReferenceEquals(row, entry.Value)) continue;
                if (row.Riders[index] is { } stored && stored == handle)
                    row.Riders[index] = null;
                try { Reconcile(entry.Key, row); }
                catch (Exception exception) { LastError = exception.ToString(); }
            }
        };
    }
    internal void Retire(PlayerSlot p) => CaptureRetire(p)();
    /// <summary>
    /// Disables rows whose ring is inactive and reconciles the rest; an exception on one ring is
    /// recorded and the loop moves on.
    /// </summary>
    internal void Tick()
    {
        if (maintaining || rows.Count == 0) return;
        maintaining = true;
        try
        {
            maintenance.Clear();
            maintenance.AddRange(rows);
            foreach (KeyValuePair<object, Row> entry in maintenance)
            {
                try
                {
                    if (!rows.TryGetValue(entry.Key, out Row row) || !ReferenceEquals(row, entry.Value)) continue;
                    if (!backend.Active(entry.Key))
                    {
                        // The row is looked up again because Active may have re-entered and
                        // changed rows.
                        if (rows.TryGetValue(entry.Key, out Row cleaning) && ReferenceEquals(cleaning, row)) Disable(entry.Key);
                        continue;
                    }
                    Reconcile(entry.Key, row);
                }
                catch (Exception exception) { LastError = exception.ToString(); }
            }
        }
        finally { maintenance.Clear(); maintaining = false; }
    }
    /// <summary>
    /// Removing the row first makes re-entrant calls return early, and the new epoch invalidates
    /// older predicates. The reset runs only when this session is active or no session is, and its
    /// steps stop once the active session or the epoch changes.
    /// </summary>
    internal void Disable(object ring)
    {
        if (!rows.Remove(ring)) return;
        Func<bool> liveness = BeginOperation(ring);
        LocalSession owner = LocalSession.Active;
        if (owner is not null && !ReferenceEquals(owner, s)) return;
        try { backend.Reset(ring, () => ReferenceEquals(LocalSession.Active, owner) && liveness()); }
        catch (Exception exception) { LastError = exception.ToString(); }
    }
    /// <summary>
    /// Captures each row's epoch predicate now, so any row that gets a BeginOperation afterwards is
    /// skipped.
    /// </summary>
    internal Action CaptureClear()
    {
        LocalSession owner = LocalSession.Active;
        var closing = rows.Select(pair => (pair.Key, pair.Value, Current: CaptureOperation(pair.Key))).ToArray();
        return () =>
        {
            foreach (var entry in closing)
                if (entry.Current()
                    && rows.TryGetValue(entry.Key, out Row row)
                    && ReferenceEquals(row, entry.Value))
                {
                    if (ReferenceEquals(LocalSession.Active, owner)) Disable(entry.Key);
                    else
                    {
                        // Another session is active: drop the row and
                        // invalidate its pending operations without a reset.
                        rows.Remove(entry.Key);
                        BeginOperation(entry.Key);
                    }
                }
        };
    }
    internal void Clear() => CaptureClear()();
    /// <summary>
    /// The riders count includes only slots that pass Current, as Count decides.
    /// </summary>
    internal object Snapshot() => new { rings = rows.Count, riders = rows.Values.Sum(Count), error = LastError };

    /// <summary>
    /// A Movement is current only while the session active at creation is still active and matches
    /// the owner's, the primary's preparation holds, the row is live, and the row still points at
    /// this Movement.
    /// </summary>
    private sealed class Movement(PartyHarpoons owner, object ring, Row row)
    {
        internal readonly PartyHarpoons Owner = owner;
        internal readonly object Ring = ring;
        internal readonly Row Row = row;
        internal Action Run;
        private readonly LocalSession session = LocalSession.Active;
        private readonly ActorPreparation primary = new(owner.s, owner.s.Primary);
        internal bool Current => Owner.s.AcceptsNewWork && SessionCurrent && Owner.Live(Ring, Row) && ReferenceEquals(Row.Movement, this) && SessionCurrent && Owner.s.AcceptsNewWork;
        private bool SessionCurrent => ReferenceEquals(LocalSession.Active, session) && (session is null || ReferenceEquals(session, Owner.s)) && primary.Current;
        internal void Invoke() => Run();
    }

    // The frame ties the ring to the native completion pass that is running,
    // plus the rider membership that pass committed. CompletionImpact delivers
    // to this rider snapshot, not to the ring's live state.
    private sealed class CompletionFrame
    {
        internal readonly object Ring;
        internal readonly Row Row;
        internal readonly Movement Move;
        internal bool Delivered;
        internal CompletionFrame Previous;
        /// <summary>
        /// Copied from the row at construction; Completion then nulls the slots that are stale.
        /// </summary>
        internal readonly ActorHandle?[] Riders = new ActorHandle?[8];

        internal CompletionFrame(object ring, Row row, Movement move)
        {
            Ring = ring;
            Row = row;
            Move = move;
            Array.Copy(row.Riders, Riders, 8);
        }
    }

    /// <summary>
    /// Reads and writes private fields and methods of the game's ring slider and ring lock by name
    /// through FieldAccess.
    /// </summary>
    private sealed class NativeBackend : HarpoonBackend
    {
        private static readonly FieldAccess.InstanceField<HarpoonRingSlider, bool> On = FieldAccess.Instance<HarpoonRingSlider, bool>("isOnRing");
        private static readonly FieldAccess.InstanceField<HarpoonRingSlider, bool> Activated = FieldAccess.Instance<HarpoonRingSlider, bool>("isRingActivated");
        private static readonly FieldAccess.InstanceField<HarpoonRingSlider, bool> Delay = FieldAccess.Instance<HarpoonRingSlider, bool>("isInDelay");
        private static readonly FieldAccess.InstanceField<HarpoonRingSlider, Coroutine> Routine = FieldAccess.Instance<HarpoonRingSlider, Coroutine>("moveRoutine");
        private static readonly FieldAccess.InstanceField<HarpoonRingSlider, GameObject> Camera = FieldAccess.Instance<HarpoonRingSlider, GameObject>("camLockOnRing");
        private static readonly Action<HarpoonRingSlider> Off = FieldAccess.OpenMethod<Action<HarpoonRingSlider>>(typeof(HarpoonRingSlider), "HeroOffRing", Type.EmptyTypes);
        private static readonly Action<HarpoonRingSlider> Stop = FieldAccess.OpenMethod<Action<HarpoonRingSlider>>(typeof(HarpoonRingSlider), "Stopped", Type.EmptyTypes);
        private static readonly FieldAccess.InstanceField<HarpoonRingSlideLock, Coroutine> LockRoutine = FieldAccess.Instance<HarpoonRingSlideLock, Coroutine>("dropRoutine");
        private static readonly FieldAccess.InstanceField<HarpoonRingSlideLock, bool> LockComplete = FieldAccess.Instance<HarpoonRingSlideLock, bool>("isComplete");
        private static readonly Action<HarpoonRingSlideLock> LockOff = FieldAccess.OpenMethod<Action<HarpoonRingSlideLock>>(typeof(HarpoonRingSlideLock), "HeroOffRing", Type.EmptyTypes);
        private static readonly FieldAccess.InstanceField<HarpoonRingSlideLock, Transform> LockRing = FieldAccess.Instance<HarpoonRingSlideLock, Transform>("ring");
        private static readonly FieldAccess.InstanceField<HarpoonRingSlideLock, Vector3> LockOrigin = FieldAccess.Instance<HarpoonRingSlideLock, Vector3>("initialRingPos");
        private static readonly FieldAccess.InstanceField<HarpoonRingSlideLock, Vector2> LockOffset = FieldAccess.Instance<HarpoonRingSlideLock, Vector2>("dropOffset");
        private static readonly FieldAccess.InstanceField<HarpoonRingSlideLock, UnlockablePropBase[]> LockDoors = FieldAccess.Instance<HarpoonRingSlideLock, UnlockablePropBase[]>("unlockables");

        /// <summary>
        /// Unity's bool conversion of the Behaviour rejects destroyed objects before
        /// isActiveAndEnabled is read.
        /// </summary>
        internal override bool Active(object ring) => ring is Behaviour b && b && b.isActiveAndEnabled;
        /// <summary>
        /// A slider must be activated; a lock stays engageable until complete, or while its drop
        /// routine still runs.
        /// </summary>
        internal override bool Engageable(object ring) => ring is HarpoonRingSlider slider
            ? Activated.Get(slider) : ring is HarpoonRingSlideLock l && (!LockComplete.Get(l) || LockRoutine.Get(l) is not null);
        /// <summary>
        /// A lock counts as occupied while its drop routine runs; anything that is not a slider is
        /// cast to a lock.
        /// </summary>
        internal override bool Occupied(object ring) => ring is HarpoonRingSlider slider ? On.Get(slider) : LockRoutine.Get((HarpoonRingSlideLock)ring) is not null;
        /// <summary>
        /// Only sliders have a writable flag, so locks ignore this call.
        /// </summary>
        internal override void Occupied(object ring, bool value) { if (ring is HarpoonRingSlider slider) On.Set(slider, value); }
        internal override void Leave(object ring)
        {
            if (ring is HarpoonRingSlider slider) Off(slider);
            else LockOff((HarpoonRingSlideLock)ring);
        }
        internal override void Impact(PlayerSlot p) =>
            FSMUtility.SendEventToGameObject(p.Hero.gameObject, "RING DROP IMPACT", false);
        /// <summary>
        /// Clearing the drop routine means only the first call commits. A complete lock then moves
        /// its ring to the origin plus the drop offset and opens each unlockable, collecting errors
        /// so that one failure does not block the rest.
        /// </summary>
        internal override void Finished(object ring)
        {
            if (ring is not HarpoonRingSlideLock l || !l || LockRoutine.Get(l) is null) return;
            LockRoutine.Set(l, null);
            if (!LockComplete.Get(l)) return;
            List<Exception> errors = [];
            try
            {
                Transform part = LockRing.Get(l);
                if (part) part.localPosition = LockOrigin.Get(l) + (Vector3)LockOffset.Get(l);
            }
            catch (Exception exception) { errors.Add(exception); }
            foreach (UnlockablePropBase prop in LockDoors.Get(l))
                try { if (prop) prop.Opened(); }
                catch (Exception exception) { errors.Add(exception); }
            if (errors.Count > 0) throw new AggregateException("Harpoon committed unlock", errors);
        }
        /// <summary>
        /// A lock commits through Finished and then stops the saved coroutine even if Finished
        /// throws. Each slider step runs only while current() holds and the slider exists, so a
        /// reset overtaken by a newer operation stops partway; the routine is read before it is
        /// cleared so it can still be stopped.
        /// </summary>
        internal override void Reset(object ring, Func<bool> current)
        {
            if (ring is HarpoonRingSlideLock l && l)
            {
                Coroutine dropRoutine = LockRoutine.Get(l);
                try { Finished(l); }
                finally { if (dropRoutine is not null) l.StopCoroutine(dropRoutine); }
                return;
            }
            if (ring is not HarpoonRingSlider r || !r) return;
            List<Exception> errors = [];
            void Step(Action action)
            {
                if (!current() || !r) return;
                try { action(); }
                catch (Exception exception) { errors.Add(exception); }
            }
            Coroutine routine = Routine.Get(r);
            Step(() => Routine.Set(r, null));
            Step(() => On.Set(r, false));
            Step(() => Delay.Set(r, false));
            if (routine is not null) Step(() => r.StopCoroutine(routine));
            Step(() => Stop(r));
            Step(() => { GameObject cam = Camera.Get(r); if (cam) cam.SetActive(false); });
            if (errors.Count > 0) throw new AggregateException("Harpoon cleanup", errors);
        }
    }
}
