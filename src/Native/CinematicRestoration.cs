/*
 * Defers the work that follows a video cutscene (screen mode and vsync snapshots, skip prompts,
 * input, camera and game state) into a queue per game manager, and runs it only when no cutscene
 * step, tail or reset is in progress. Each run gets one entry that records the epoch and revision
 * of the world it was made under. Advancing either counter, on a room change or an outside state
 * change, makes the entry's queued work stale, and flushing then drops it. Iterator steps and tail
 * callbacks raise a shared step count while they run and call Flush afterwards, so queued work
 * waits for the last of them. An entry's end-of-video tail runs at most once, inside the primary
 * actor's context for ordinary videos and only at an idle campaign boundary for standalone
 * endings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native;

internal static class CinematicRestoration
{
    /// <summary>
    /// Flush takes the part of the oldest queued restore, so this declaration order does not set
    /// the sequence. Input restores also need the entry's CanInput, and State actions run inside
    /// Write.
    /// </summary>
    internal enum Part { Prompt, Screen, Vsync, Skip, Camera, Master, State, Input, Skipped, End }
    /// <summary>
    /// Bookkeeping for one GameManager. Epoch advances only in WorldChanged, while Revision also
    /// advances on outside state changes. Steps counts running iterator steps and tails, and Busy
    /// holds while it is nonzero. Sequence hands out entry orders starting at 1.
    /// </summary>
    internal sealed class World
    {
        internal long Epoch, Revision, Sequence;
        internal int Steps;
        /// <summary>
        /// Flushing stops Flush from re-entering itself. Resetting is true only inside
        /// WorldChanged. VsyncNeeded gathers vsync flags taken from players until TakeVsync
        /// consumes them.
        /// </summary>
        internal bool Flushing, Resetting, VsyncNeeded;
        internal readonly HashSet<Entry> Entries = new();
        internal readonly List<Restore> Restores = new();
    }
    /// <summary>
    /// Tracks one run. At creation it snapshots the world's epoch and revision, the primary actor's
    /// preparation, the control version and the input handler. The Current properties compare these
    /// snapshots with live values to decide whether work queued for the run still applies.
    /// </summary>
    internal sealed class Entry
    {
        internal readonly NativeCinematics.Run Run;
        internal readonly LocalSession Session;
        private readonly World world;
        private long epoch, revision;
        private readonly ActorPreparation primary;
        private readonly int control;
        private readonly bool accepting;
        private readonly InputHandler input;
        /// <summary>
        /// Active runs from Begin until Complete, and AwaitTail is set by Finishing. TailDone,
        /// TailRunning and PendingTail keep the tail callback to at most one run. Order stays 0
        /// until Begin assigns it.
        /// </summary>
        internal bool Active, Completed, AwaitTail, TailDone, TailRunning, Failed;
        internal long Order;
        internal Action PendingTail;
        internal Entry(NativeCinematics.Run run, LocalSession session, World world)
        {
            Run = run; Session = session; this.world = world;
            epoch = world.Epoch; revision = world.Revision;
            primary = new(session, session.Primary);
            control = PrimaryVersion(session);
            input = session.Input;
            // Input counts as accepted when the run was not seen starting. Otherwise it is read
            // from the session handler when no actor or the primary is current, and from the
            // primary actor when another actor's context is current.
            accepting = !run.ObservedStart || (session.Context.Current is null || session.Context.Current == session.Primary ? session.Input.acceptingInput : session.Primary.AcceptingInput);
        }
        /// <summary>
        /// True only while this session is still the active one, the run's manager matches and no
        /// WorldChanged has run since the epoch was recorded.
        /// </summary>
        internal bool WorldCurrent => LocalSession.Active == Session && Session.Manager == Run.Session?.Manager && epoch == world.Epoch;
        internal bool SourceCurrent => WorldCurrent && NativeCinematics.Current(Run);
        /// <summary>
        /// Also false after any revision bump from StateChanging or WorldChanged, and once the
        /// entry has failed.
        /// </summary>
        internal bool RestoreCurrent => WorldCurrent && revision == world.Revision && !Failed;
        /// <summary>
        /// Non-null only when the run's source is a cinematic player recognised as an ending video.
        /// </summary>
        internal CinematicPlayer? Ending =>
            Run.Source is CinematicPlayer source && CinematicStartupRecovery.IsEndingSource(source)
                ? source
                : null;
        /// <summary>
        /// Input restores also need the same primary preparation, input handler and control version
        /// as at creation, so a change of control during the video discards them.
        /// </summary>
        internal bool ControlsCurrent
            => RestoreCurrent && primary.Current && Session.Input == input && PrimaryVersion(Session) == control;
        /// <summary>
        /// Ending videos also need the session's native identity to be current before input is
        /// handed back.
        /// </summary>
        internal bool CanInput
            => ControlsCurrent && accepting
            && (Ending is null || Session.NativeIdentityCurrent);
        /// <summary>
        /// Queuing is skipped without notice when the entry is already stale.
        /// </summary>
        internal void Queue(Part part, Action action)
        {
            if (!RestoreCurrent) return;
            world.Restores.Add(new(this, part, action));
        }
        /// <summary>
        /// Removes only this entry's restores whose action equals the given delegate.
        /// </summary>
        internal void RemovePending(Action action)
            => world.Restores.RemoveAll(restore => restore.Entry == this && restore.Action == action);
        /// <summary>
        /// Rebinds the entry to the current epoch and revision, so work queued for it survives a
        /// room handoff.
        /// </summary>
        internal void AdoptEnteringWorld()
        {
            epoch = world.Epoch;
            revision = world.Revision;
        }
    }
    /// <summary>
    /// A queued action tagged with its entry and part. Allowed re-checks staleness each time Flush
    /// looks at it.
    /// </summary>
    internal sealed class Restore
    {
        internal readonly Entry Entry;
        internal readonly Part Part;
        internal readonly Action Action;
        internal Restore(Entry entry, Part part, Action action) { Entry = entry; Part = part; Action = action; }
        internal bool Allowed => Part is Part.Input ? Entry.CanInput : Entry.RestoreCurrent;
    }
    /// <summary>
    /// Wraps one advance of a cinematic iterator. While it lives, the world's step count stays
    /// raised so Flush and TickPending wait, and disposing lowers the count and flushes. Runs
    /// without an entry are allowed but not counted.
    /// </summary>
    internal sealed class Step : IDisposable
    {
        private readonly Entry entry;
        private readonly World world;
        private bool disposed;
        internal readonly bool Allowed;
        internal Step(IEnumerator iterator)
        {
            entry = For(NativeCinematics.RunFor(iterator));
            // Allowed is false for a stale or completed entry, and in that case no step is
            // counted.
            Allowed = entry is null || (entry.SourceCurrent && !entry.Completed);
            if (!Allowed || entry is null) return;
            world = For(entry.Session);
            world.Steps++;
            Begin(entry.Run);
        }
        /// <summary>
        /// Completes the entry once the iterator reports no more items or throws, and marks it
        /// failed when it threw.
        /// </summary>
        internal void Finish(bool more, Exception? failure)
        {
            if (entry is not null && Allowed && (!more || failure is not null))
                Complete(entry, failure is not null);
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Repeated Dispose calls do nothing. The step count drops before Flush so that this
            // step no longer keeps the world busy.
            if (world is not null) { world.Steps--; Flush(entry!.Session); }
        }
    }
    /// <summary>
    /// Nesting depth of Write on each thread. While it is nonzero, StateChanging leaves Revision
    /// alone, so state set through this code does not invalidate its own queue.
    /// </summary>
    [ThreadStatic]
    private static int writing;
    /// <summary>
    /// Both tables hold their keys weakly, so a world lives as long as its GameManager and an entry
    /// as long as its run.
    /// </summary>
    private static readonly ConditionalWeakTable<GameManager, World> worlds = new();
    private static readonly ConditionalWeakTable<NativeCinematics.Run, Entry> entries = new();
    /// <summary>
    /// Accessors for the player's private previous resolution mode and applied-vsync flag, read
    /// when its screen or vsync restore is deferred.
    /// </summary>
    private static readonly FieldAccess.InstanceField<CinematicPlayer, Platform.ResolutionModes> PreviousMode = FieldAccess.Instance<CinematicPlayer, Platform.ResolutionModes>("previousResMode");
    private static readonly FieldAccess.InstanceField<CinematicPlayer, bool> AppliedVsync = FieldAccess.Instance<CinematicPlayer, bool>("appliedVsync");

    /// <summary>
    /// When another actor's context is current, the primary actor's own ControlVersion is used;
    /// otherwise the static HeroController version is used.
    /// </summary>
    private static int PrimaryVersion(LocalSession session)
        => session.Context.Current is not null && session.Context.Current != session.Primary
            ? session.Primary.ControlVersion
            : HeroController.ControlVersion;
    private static World For(LocalSession session) => worlds.GetValue(session.Manager, _ => new());
    /// <summary>
    /// Returns the cached entry when one exists. Otherwise it creates one only when the run has a
    /// session with a manager and a context, and either the primary actor is current or the source
    /// is an ending video. In any other case no entry is made, and several callers then act at once
    /// on the active session.
    /// </summary>
    internal static Entry? For(NativeCinematics.Run? run)
    {
        if (run is null) return null;
        if (entries.TryGetValue(run, out var existing))
            return existing;
        var session = run.Session;
        if (session?.Manager is null || session.Context is null)
            return null;
        if (!session.IsCurrent(session.Primary)
            && (run.Source is not CinematicPlayer player
                || !CinematicStartupRecovery.IsEndingSource(player)))
            return null;
        return entries.GetValue(run, _ => new(run, session, For(session)));
    }
    internal static void Created(NativeCinematics.Run run) => _ = For(run);

    /// <summary>
    /// Reattaches an ending entry whose world went stale during a room handoff. If the run is still
    /// current, sits in the entering scene and its ending owns the campaign, the entry adopts the
    /// new epoch and revision. The entry is returned whether or not it was reattached.
    /// </summary>
    internal static Entry? ObserveStandaloneEnding(NativeCinematics.Run run, CinematicPlayer source)
    {
        var entry = For(run);
        if (entry is not null
            && !entry.WorldCurrent
            && !entry.Completed
            && NativeCinematics.Current(run)
            && run.Source == source
            && LocalSession.Active == entry.Session
            && NativeCinematics.InEnteringScene(
                run,
                entry.Session,
                source.gameObject.scene.handle)
            && CinematicStartupRecovery.EndingOwnsCampaign(entry.Session, source))
        {
            entry.AdoptEnteringWorld();
            entry.Session.TryReportFlow(
                "cinematic",
                "reattached standalone ending after the room handoff");
        }
        return entry;
    }
    /// <summary>
    /// Drops a cached entry that is stale, inactive and unfinished while its run is playing, so the
    /// For call below builds a fresh entry with current snapshots. The room check defaults to
    /// SourceInRoom when no predicate is given. A new entry appears only if For's own conditions
    /// still hold.
    /// </summary>
    internal static void AdoptPlayback(NativeCinematics.Run run, Func<bool>? sourceInRoom = null)
    {
        if (entries.TryGetValue(run, out var existing)
            && !existing.Active
            && !existing.Completed
            && !existing.RestoreCurrent
            && run.ObservedStart
            && !run.Ended
            && NativeCinematics.Current(run)
            && LocalSession.Active == existing.Session
            && (existing.WorldCurrent
                || (sourceInRoom?.Invoke() ?? SourceInRoom(run, existing.Session))))
        {
            entries.Remove(run);
            existing.Session.TryReportFlow(
                "cinematic",
                "bound preloaded video footer to playback in "
                    + existing.Session.RoomName);
        }
        _ = For(run);
    }

    /// <summary>
    /// The source must still exist as a Unity object and sit in the session's room scene. That
    /// scene must be the active one, and no scene transition may be running.
    /// </summary>
    private static bool SourceInRoom(NativeCinematics.Run run, LocalSession session)
        => run.Source is CinematicPlayer source && source
            && source.gameObject.scene.handle == session.RoomHandle
            && session.RoomHandle == SceneManager.GetActiveScene().handle
            && !session.Manager.IsInSceneTransition;
    /// <summary>
    /// Order is assigned only once from the world sequence, so the first Begin fixes an entry's
    /// priority; lower orders win in Flush and TickPending.
    /// </summary>
    internal static void Begin(NativeCinematics.Run run)
    {
        var entry = For(run);
        if (entry is null || !entry.SourceCurrent || entry.Completed) return;
        var world = For(entry.Session);
        if (entry.Order == 0) entry.Order = ++world.Sequence;
        entry.Active = true; world.Entries.Add(entry);
    }
    /// <summary>
    /// Runs without an entry count as valid.
    /// </summary>
    internal static bool Valid(NativeCinematics.Run run) => For(run)?.SourceCurrent ?? true;
    internal static bool Resetting(LocalSession session) => For(session).Resetting;

    /// <summary>
    /// The counter is restored in finally, so an action that throws still ends the write.
    /// </summary>
    internal static void Write(Action action)
    {
        writing++;
        try { action(); } finally { writing--; }
    }
    /// <summary>
    /// An outside state change invalidates every queued restore at once by advancing Revision and
    /// clearing the list. Entries made before it then fail RestoreCurrent and queue nothing more.
    /// </summary>
    internal static void StateChanging(GameManager manager)
    {
        if (writing != 0 || !worlds.TryGetValue(manager, out var world)) return;
        world.Revision++; world.Restores.Clear();
    }
    /// <summary>
    /// Entering CUTSCENE for this manager first rebinds and activates the run. The state is then
    /// set through the session engine inside Write, so it does not bump Revision. A run whose
    /// session is missing or on another manager sets the state directly instead.
    /// </summary>
    internal static void StartedState(GameManager manager, GlobalEnums.GameState value, IEnumerator iterator)
    {
        var run = NativeCinematics.RunFor(iterator);
        if (value == GlobalEnums.GameState.CUTSCENE
            && run.Session?.Manager == manager)
        {
            AdoptPlayback(run);
            Begin(run);
        }
        var session = run.Session;
        if (session?.Manager is null || manager != session.Manager) { manager.SetState(value); return; }
        Write(() => NativeCinematics.Engine(session).State(manager, value));
    }
    /// <summary>
    /// Without an entry, the screen is restored at once on the active session. Otherwise the
    /// player's previous mode is captured, and its applied-vsync flag is moved into the world and
    /// cleared on the player before a Screen restore is queued. The vsync value is read only when
    /// that restore runs, through TakeVsync.
    /// </summary>
    internal static void QueueScreen(CinematicPlayer source, IEnumerator iterator)
    {
        var entry = For(NativeCinematics.RunFor(iterator));
        if (entry is null)
        {
            if (LocalSession.Active is { } active) NativeCinematics.Engine(active).Screen(source);
            return;
        }
        if (!entry.RestoreCurrent) return;
        var mode = PreviousMode.Get(source);
        bool vsync = AppliedVsync.Get(source);
        AppliedVsync.Set(source, false);
        var world = For(entry.Session);
        world.VsyncNeeded |= vsync;
        entry.Queue(Part.Screen, () => NativeCinematics.Engine(entry.Session).ScreenSnapshot(mode, TakeVsync(world)));
    }
    /// <summary>
    /// The input handler is checked again when the skip runs. A changed session handler drops the
    /// skip, and an entry that cannot hand input back sends it through SkipWithoutInput.
    /// </summary>
    internal static void QueueSkip(IEnumerator iterator, InputHandler input, GlobalEnums.SkipPromptMode mode)
    {
        var entry = For(NativeCinematics.RunFor(iterator));
        Queue(iterator, Part.Skip, engine =>
        {
            if (entry is null) { engine.Skip(input, mode); return; }
            if (entry.Session.Input != input) return;
            if (entry.CanInput) engine.Skip(input, mode);
            else CinematicBackend.SkipWithoutInput(input, mode);
        });
    }
    /// <summary>
    /// Without an entry, the action runs at once on the active session's engine, or not at all when
    /// no session is active. Otherwise it waits in the world queue under the given part.
    /// </summary>
    internal static void Queue(IEnumerator iterator, Part part, Action<CinematicBackend> action)
    {
        var run = NativeCinematics.RunFor(iterator);
        var entry = For(run);
        if (entry is null)
        {
            if (LocalSession.Active is { } active) action(NativeCinematics.Engine(active));
            return;
        }
        entry.Queue(part, () => action(NativeCinematics.Engine(entry.Session)));
    }
    internal static Step Enter(IEnumerator iterator) => new(iterator);
    /// <summary>
    /// Marks the entry as awaiting its tail and activates it, which keeps Busy true until the tail
    /// or Complete ends it.
    /// </summary>
    internal static void Finishing(NativeCinematics.Run run)
    {
        var entry = For(run);
        if (entry is null || !entry.SourceCurrent || entry.Completed) return;
        Begin(run); entry.AwaitTail = true;
    }
    /// <summary>
    /// Failure is sticky, which also makes RestoreCurrent false for the entry's remaining queued
    /// restores.
    /// </summary>
    private static void Complete(Entry entry, bool failed = false)
    {
        entry.Failed |= failed; entry.Completed = true; entry.PendingTail = null; entry.Active = entry.AwaitTail = false;
        For(entry.Session).Entries.Remove(entry);
    }
    /// <summary>
    /// A run being replaced has its old entry completed without failure.
    /// </summary>
    internal static void Replaced(NativeCinematics.Run run)
    {
        if (entries.TryGetValue(run, out var oldEntry))
            Complete(oldEntry);
    }
    /// <summary>
    /// Runs without an entry get the original callback back unchanged; otherwise calling the result
    /// routes it through Tail.
    /// </summary>
    internal static Action BindTail(CinematicPlayer source, Action callback)
    {
        var run = NativeCinematics.FinishRun(source);
        if (For(run) is not { } entry) return callback;
        return () => Tail(entry, callback);
    }
    /// <summary>
    /// Without an entry, the tail runs at once, through the active session's engine or natively
    /// when no session is active.
    /// </summary>
    internal static void DirectTail(CinematicPlayer source)
    {
        var run = NativeCinematics.FinishRun(source);
        if (For(run) is not { } entry)
        {
            if (LocalSession.Active is { } active)
                NativeCinematics.Engine(active).Tail(source);
            else
                CinematicBackend.NativeTail(source);
            return;
        }
        Tail(entry, () => NativeCinematics.Engine(entry.Session).Tail(source));
    }
    /// <summary>
    /// A standalone ending that is not an in-game video first tries to reattach after a room
    /// handoff. Only the first callback offered is kept, and later ones are ignored while it is
    /// pending. An attempt is then made at once, and if its guards fail the callback stays pending
    /// for TickPending.
    /// </summary>
    private static void Tail(Entry entry, Action callback)
    {
        if (entry.Ending is { } standaloneEnding
            && !CinematicStartupRecovery.IsInGameVideo(standaloneEnding))
            ObserveStandaloneEnding(entry.Run, standaloneEnding);
        if (entry.TailDone || !entry.SourceCurrent || entry.Completed) return;
        Begin(entry.Run);
        entry.PendingTail ??= callback;
        TryTail(entry);
    }
    /// <summary>
    /// Runs the pending tail only on the owner thread, outside target selection and at the right
    /// boundary: the primary actor current for ordinary videos, EndingBoundary for endings. Returns
    /// false when nothing was attempted. Returns true once these guards pass, even if the callback
    /// is then withheld and stays pending.
    /// </summary>
    private static bool TryTail(Entry entry, Func<LocalSession, bool>? permitted = null)
    {
        var session = entry.Session;
        var callback = entry.PendingTail;
        if (callback is null || entry.TailRunning || entry.TailDone || entry.Completed
            || !entry.SourceCurrent || session.Context is null
            || !session.Context.IsOwnerThread || session.Context.IsTargetSelection
            || (session.Context.Current is not null && !session.Context.CurrentIdentity)) return false;
        var ending = entry.Ending;
        if (ending is null
            ? !session.IsCurrent(session.Primary)
            : !EndingBoundary(session, ending))
            return false;
        var world = For(session);
        if (world.Resetting) return false;
        var primary = new ActorPreparation(session, session.Primary);
        // TailRunning blocks re-entry, and the raised step count makes Busy true, so restores
        // flushed from inside the callback wait until the finally block.
        entry.TailRunning = true; world.Steps++; Exception? failure = null;
        try
        {
            // Ordinary tails run inside the primary actor's context, while endings run with no
            // actor entered. The scope is disposed before the finally block runs.
            using var root = ending is null ? session.Context.Enter(session.Primary) : default;
            if (permitted is not null && !permitted(session)) return true;
            // The conditions are checked again inside the entered context; if any fails the
            // callback stays pending.
            if (!entry.SourceCurrent || entry.Completed || world.Resetting
                || (ending is null
                    ? !primary.Current || session.Context.Current != session.Primary
                        || session.Context.IsTargetSelection || !session.NativeIdentityCurrent
                    : !EndingBoundary(session, ending)))
                return true;
            // TailDone is set before the callback runs, so a re-entrant or throwing callback
            // cannot make the tail run twice.
            entry.TailDone = true; entry.PendingTail = null;
            if (ending is not null)
                session.TryReportFlow(
                    "cinematic",
                    "dispatching native ending transition from "
                        + session.RoomName
                );
            callback(); return true;
        }
        catch (Exception error)
        {
            failure = error;
            throw;
        }
        finally
        {
            entry.TailRunning = false;
            // A finished or failed tail completes the entry, while a withheld one stays pending.
            // The step count drops before Flush so that this tail no longer blocks the flush.
            if (entry.TailDone || failure is not null) Complete(entry, failure is not null);
            world.Steps--;
            Flush(session, permitted);
        }
    }
    /// <summary>
    /// A standalone ending may proceed only when no actor context is entered, the game is not
    /// paused, no panel or inventory is open and the ending still owns the campaign.
    /// </summary>
    private static bool EndingBoundary(
        LocalSession session,
        CinematicPlayer source
    ) => session.Context.Current is null
        && !session.Manager.isPaused
        && !session.PanelOpen
        && !session.Inventory.Active
        && CinematicStartupRecovery.EndingOwnsCampaign(session, source);
    /// <summary>
    /// The world counts as busy while resetting, while any step or tail runs, while the engine
    /// reports cinematics for the session, or while any current entry is active.
    /// </summary>
    private static bool Busy(LocalSession session, World world) => world.Resetting || world.Steps != 0
        || NativeCinematics.Any(session) || AnyActive(session);
    /// <summary>
    /// First looks for the pending tail with the lowest Order; with tails of order 3 and 5 pending,
    /// order 3 goes first. Ordinary and in-game video tails need the permit, and standalone endings
    /// do not. Restores are flushed only when no tail is pending, and then only when permitted and
    /// not busy. Returns true when work was attempted.
    /// </summary>
    internal static bool TickPending(LocalSession session, Func<LocalSession, bool> permitted)
    {
        if (LocalSession.Active != session || session.Manager is null || !worlds.TryGetValue(session.Manager, out var world)
            || world.Flushing || world.Resetting || world.Steps != 0) return false;
        Entry? pending = null;
        foreach (var entry in world.Entries)
            if (entry.PendingTail is not null && !entry.TailRunning && !entry.Completed
                && entry.SourceCurrent && (pending is null || entry.Order < pending.Order)) pending = entry;
        if (world.Restores.Count == 0 && pending is null) return false;
        // Nothing runs while an actor context is entered, off the owner thread or during target
        // selection.
        if (session.Context is null || !session.Context.IsOwnerThread || session.Context.Current is not null
            || session.Context.IsTargetSelection) return false;
        if (pending is { } tail)
        {
            var ending = tail.Ending;
            if (ending is null || CinematicStartupRecovery.IsInGameVideo(ending))
                return permitted(session) && TryTail(tail, permitted);
            return TryTail(tail);
        }
        if (!permitted(session) || Busy(session, world)) return false;
        Flush(session, permitted);
        return true;
    }
    /// <summary>
    /// Drains queued restores one part at a time while the session stays active, the world is idle
    /// and the optional retry predicate allows it. The part of the oldest restore is chosen, the
    /// restore with the lowest entry Order in that part runs, and the rest of that part is
    /// discarded. For example, if B (order 2) queues Screen and then A (order 1) queues Screen, A's
    /// action runs and B's is dropped.
    /// </summary>
    internal static void Flush(LocalSession session, Func<LocalSession, bool>? retryAllowed = null)
    {
        var world = For(session);
        if (world.Flushing || LocalSession.Active != session || Busy(session, world)) return;
        world.Flushing = true;
        try
        {
            while (world.Restores.Count != 0 && LocalSession.Active == session && !Busy(session, world)
                && (retryAllowed?.Invoke(session) ?? true))
            {
                // Stale restores are pruned before every pick.
                world.Restores.RemoveAll(r => !r.Allowed);
                if (world.Restores.Count == 0) return;
                var next = world.Restores[0];
                next = world.Restores
                    .Where(r => r.Part == next.Part)
                    .OrderBy(r => r.Entry.Order)
                    .First();
                var ending = next.Entry.Ending;
                // If the boundary is not met, the loop stops and leaves the queue for a later
                // Flush.
                if (ending is null ? !session.IsCurrent(session.Primary) : !EndingBoundary(session, ending)) return;
                var primary = new ActorPreparation(session, session.Primary);
                // For ordinary videos each action runs inside the primary actor's context, and the
                // scope ends with the loop iteration.
                using var root = ending is null ? session.Context.Enter(session.Primary) : default;
                // Everything is checked again inside the context, and any failure leaves the queue
                // intact.
                if (LocalSession.Active != session || Busy(session, world)
                    || !(retryAllowed?.Invoke(session) ?? true)
                    || (ending is null
                        ? !primary.Current || session.Context.Current != session.Primary
                            || session.Context.IsTargetSelection || !session.NativeIdentityCurrent
                        : !EndingBoundary(session, ending)))
                    return;
                // A restore that has become stale or been removed in the meantime is skipped, and
                // the loop picks again.
                if (!next.Allowed || !world.Restores.Contains(next)) continue;
                world.Restores.RemoveAll(r => r.Part == next.Part);
                // State actions run inside Write, so their own state change does not advance
                // Revision and wipe the rest of the queue.
                if (next.Part == Part.State) Write(next.Action);
                else next.Action();
            }
        }
        finally { world.Flushing = false; }
    }
    /// <summary>
    /// Returns the entry, if any, for the run the source is finishing, without changing it.
    /// </summary>
    internal static Entry? Destroying(CinematicPlayer source) => For(NativeCinematics.FinishRun(source));
    /// <summary>
    /// Works like QueueScreen for vsync. Without an entry, vsync is restored at once, and with a
    /// stale entry nothing happens. Otherwise the player's flag moves into the world and a Vsync
    /// restore is queued.
    /// </summary>
    internal static void RestoreVsync(CinematicPlayer source)
    {
        var entry = For(NativeCinematics.FinishRun(source));
        var session = entry?.Session ?? LocalSession.Active;
        if (session is null) return;
        if (entry is null) { NativeCinematics.Engine(session).Vsync(source); return; }
        if (!entry.RestoreCurrent) return;
        var vsync = AppliedVsync.Get(source);
        AppliedVsync.Set(source, false);
        var world = For(session);
        world.VsyncNeeded |= vsync;
        entry.Queue(Part.Vsync, () => NativeCinematics.Engine(session).VsyncSnapshot(TakeVsync(world)));
    }

    /// <summary>
    /// Reads and clears the shared flag. Flags gathered from several players are therefore applied
    /// by whichever Screen or Vsync restore runs first, and later ones receive false.
    /// </summary>
    private static bool TakeVsync(World world)
    {
        var value = world.VsyncNeeded;
        world.VsyncNeeded = false;
        return value;
    }
    /// <summary>
    /// Also used by Busy; completed or stale entries do not count.
    /// </summary>
    internal static bool AnyActive(LocalSession session)
    {
        foreach (var entry in For(session).Entries)
            if (entry.SourceCurrent && entry.Active && !entry.Completed) return true;
        return false;
    }
    /// <summary>
    /// Reports whether any live active entry belongs to an activation other than the allowed one;
    /// with null, any live active entry blocks.
    /// </summary>
    internal static bool Blocks(LocalSession session, TransitionLifetimes.Activation? allowed)
    {
        foreach (var entry in For(session).Entries)
            if (entry.SourceCurrent && entry.Active && !entry.Completed
                && (allowed is null || entry.Run.Owner != allowed)) return true;
        return false;
    }
    /// <summary>
    /// Looks for a live active entry owned by the given activation whose player can report a
    /// playback time. Returns false with a null run when the activation's identity is stale or no
    /// entry matches.
    /// </summary>
    internal static bool TryDoorPlayback(
        TransitionLifetimes.Activation owner,
        out NativeCinematics.Run? run,
        out float position)
    {
        run = null; position = 0;
        var session = owner.Identity.Current ? LocalSession.Active : null;
        if (session?.Manager is null || !worlds.TryGetValue(session.Manager, out var world)) return false;
        foreach (var entry in world.Entries)
        {
            if (!entry.Active || entry.Completed || !entry.SourceCurrent || entry.Run.Owner != owner) continue;
            if (entry.Run.Source is CinematicPlayer player
                && CinematicStartupRecovery.TryPlaybackTime(player, out position))
            {
                run = entry.Run; return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Completes the entry, marked failed when destruction threw, then releases its run and
    /// flushes, since a finished entry no longer keeps the world busy.
    /// </summary>
    internal static void Destroyed(Entry? entry, Exception? failure)
    {
        if (entry is null) return;
        Complete(entry, failure is not null); NativeCinematics.Release(entry.Run); Flush(entry.Session);
    }
    /// <summary>
    /// Runs with Resetting set, so Busy, TryTail and TickPending stand aside. Both counters
    /// advance, which makes every entry stale. Entries and restores whose run is in the entering
    /// scene adopt the new counters and survive. Other entries are completed, lose their pending
    /// tail and leave the set, and their restores are dropped.
    /// </summary>
    internal static void WorldChanged(
        LocalSession session,
        int enteringScene = 0
    )
    {
        var world = For(session);
        world.Resetting = true;
        try
        {
            world.Revision++; world.Epoch++;
            world.Entries.RemoveWhere(entry =>
            {
                if (NativeCinematics.InEnteringScene(entry.Run, session, enteringScene))
                {
                    entry.AdoptEnteringWorld();
                    return false;
                }
                entry.Completed = true;
                entry.PendingTail = null;
                return true;
            });
            world.Restores.RemoveAll(restore =>
            {
                if (!NativeCinematics.InEnteringScene(
                    restore.Entry.Run,
                    session,
                    enteringScene))
                    return true;
                restore.Entry.AdoptEnteringWorld();
                return false;
            });
            // Gathered vsync is forgotten only when no restore is left to consume it.
            if (world.Restores.Count == 0) world.VsyncNeeded = false;
            NativeCinematics.ReleaseWorld(session, enteringScene);
        }
        finally { world.Resetting = false; }
    }
}
