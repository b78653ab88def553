/*
 * Keeps, per game manager, a journal of leases that record what holds each game camera in
 * cinematic mode, so that ending, replacing or abandoning a cutscene clears the camera's flag only
 * when nothing else holds it. Runs are tied through weak tables to a source object and to the
 * iterator routines that drive it. Thread-static scopes mark which run is emitting a begin or end
 * call while that call happens. A CallScope wraps each camera begin or end call; FlagChanged then
 * records or drops leases when the flag really changes, and CanSet refuses to clear the flag while
 * other leases remain. Blocks, Release, ReleaseWorld and CameraDestroyed let scene transitions
 * check for and discard those leases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal static class NativeCinematics
{
    /// <summary>
    /// One cutscene run of a source object. It captures the active session and the cinematic origin
    /// owner when built, and Begun and Ended track whether it has opened or closed a camera lease.
    /// </summary>
    internal sealed class Run
    {
        internal readonly object Source;
        internal LocalSession Session;
        internal readonly int SourceScene;
        internal TransitionLifetimes.Activation Owner;
        internal bool Begun, Ended, ObservedStart;
        internal WeakReference<IEnumerator> Startup;

        /// <summary>
        /// Hands out one key object per camera for this run, created on first use and reused after.
        /// The run's lease on each camera thus has its own stable slot in the journal, and a second
        /// begin on the same camera replaces that lease rather than adding one.
        /// </summary>
        internal object Key(GameCameras camera)
        {
            if (!keys.TryGetValue(camera, out var key))
            {
                key = new object();
                keys.Add(camera, key);
            }
            return key;
        }

        private readonly Dictionary<GameCameras, object> keys = new(ReferenceComparer<GameCameras>.Instance);

        internal Run(object source)
        {
            Source = source;
            Session = LocalSession.Active;
            Owner = TransitionLifetimes.CinematicOrigin();
            // The bool check skips destroyed Unity components. Other sources leave SourceScene at
            // 0, which InEnteringScene never matches because it requires a nonzero scene.
            if (source is Component component && component)
            {
                SourceScene = component.gameObject.scene.handle;
            }
        }
    }

    private sealed class SourceState
    {
        internal Run Current;
    }

    /// <summary>
    /// Claim that a camera is held in cinematic mode. Owner is the transition activation allowed to
    /// pass it, and any lease with a null Owner makes Blocks return true.
    /// </summary>
    private sealed class Lease
    {
        internal readonly GameCameras Camera;
        internal readonly Run Run;
        internal TransitionLifetimes.Activation Owner;

        internal Lease(GameCameras camera, TransitionLifetimes.Activation owner, Run run = null)
        {
            Camera = camera;
            Owner = owner;
            Run = run;
        }
    }

    /// <summary>
    /// Per-manager state. Active holds every lease, keyed by a run's per-camera key, by the camera
    /// itself for untracked changes, or by a baseline object. Baselines maps a camera to the key of
    /// the lease that stands for cinematic mode the camera already had before a run began.
    /// </summary>
    private sealed class Journal
    {
        internal readonly Dictionary<object, Lease> Active = new(ReferenceComparer<object>.Instance);
        internal readonly Dictionary<GameCameras, object> Baselines = new(ReferenceComparer<GameCameras>.Instance);
        internal readonly CinematicBackend Engine = new();

        internal bool Any(GameCameras camera)
        {
            foreach (var lease in Active.Values)
            {
                if (ReferenceEquals(lease.Camera, camera))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops both the baseline lease and its index entry so the two maps stay in step.
        /// </summary>
        internal void RemoveBaseline(GameCameras camera)
        {
            if (Baselines.TryGetValue(camera, out var baseline))
            {
                Active.Remove(baseline);
                Baselines.Remove(camera);
            }
        }
    }

    /// <summary>
    /// Weak tables let managers, routines and sources be collected without unregistering, and a
    /// journal lives as long as its GameManager.
    /// </summary>
    private static readonly ConditionalWeakTable<GameManager, Journal> journals = new();
    private static readonly ConditionalWeakTable<IEnumerator, Run> routines = new();
    private static readonly ConditionalWeakTable<object, SourceState> sources = new();
    private static readonly FieldAccess.InstanceField<CinematicPlayer, int> Trigger =
        FieldAccess.Instance<CinematicPlayer, int>("playTrigger");

    /// <summary>
    /// Sets the thread-static executing run, or the finishing run when finish is true, for the
    /// scope's lifetime. It puts back the prior value on dispose, so nested scopes unwind in order;
    /// a second Dispose does nothing.
    /// </summary>
    internal sealed class EmissionScope : IDisposable
    {
        private readonly Run previous;
        private readonly bool finish;
        private bool disposed;

        internal EmissionScope(Run run, bool finish = false)
        {
            this.finish = finish;
            previous = finish ? NativeCinematics.finishing : NativeCinematics.executing;
            if (finish)
            {
                NativeCinematics.finishing = run;
            }
            else
            {
                NativeCinematics.executing = run;
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (finish)
            {
                NativeCinematics.finishing = previous;
            }
            else
            {
                NativeCinematics.executing = previous;
            }
        }
    }

    /// <summary>
    /// Thread-static, so each thread sees only the runs its own calls put in place; CallScope
    /// consumes executing.
    /// </summary>
    [ThreadStatic] private static Run executing;
    [ThreadStatic] private static Run finishing;

    /// <summary>
    /// Registers a routine and ignores one seen before. A normal start makes a fresh observed run
    /// that becomes the source's current run. A finishing start reuses the current run or makes an
    /// ownerless one.
    /// </summary>
    internal static void Start(object source, IEnumerator routine, bool finishing = false)
    {
        if (routines.TryGetValue(routine, out _))
        {
            return;
        }

        var state = sources.GetValue(source, _ => new SourceState());
        var run = !finishing ? new Run(source) { ObservedStart = true } :
            state.Current ?? (state.Current = new Run(source) { Owner = null });
        if (!finishing)
        {
            run.Startup = new WeakReference<IEnumerator>(routine);
            var previous = state.Current;
            state.Current = run;
            var journal = previous?.Session?.Manager != null && journals.TryGetValue(previous.Session.Manager, out var value)
                ? value : null;
            // When the run being replaced has a journal, its leases move to the new run under the
            // new run's keys and owner, so the camera stays held without a close and reopen. The
            // old run is then marked ended; without a journal it is not marked here.
            if (journal != null)
            {
                // ToArray takes a snapshot because the loop edits Active.
                foreach (var pair in journal.Active.Where(p => ReferenceEquals(p.Value.Run, previous)).ToArray())
                {
                    journal.Active.Remove(pair.Key);
                    var camera = pair.Value.Camera;
                    journal.Active[run.Key(camera)] = new Lease(camera, run.Owner, run);
                }
                previous.Ended = true;
                CinematicRestoration.Replaced(previous);
            }
        }
        routines.Add(routine, run);
        CinematicRestoration.Created(run);
    }

    /// <summary>
    /// Finds or creates the run for a routine that did not go through Start. The source is read
    /// from the iterator's "&lt;&gt;4__this" field. The new run has no owner and becomes current
    /// only if the source has none, so it never displaces an existing current run.
    /// </summary>
    internal static Run RunFor(IEnumerator routine)
    {
        if (routines.TryGetValue(routine, out var run))
        {
            return run;
        }
        var source = FieldAccess.Field(routine.GetType(), "<>4__this").GetValue(routine);
        run = new Run(source) { Owner = null };
        routines.Add(routine, run);
        var state = sources.GetValue(source, _ => new SourceState());
        if (state.Current == null)
        {
            state.Current = run;
        }
        CinematicRestoration.Created(run);
        return run;
    }

    internal static bool Current(Run run) =>
        sources.TryGetValue(run.Source, out var state) && ReferenceEquals(state.Current, run);

    /// <summary>
    /// Only a current run that came through Start counts as playback.
    /// </summary>
    internal static Run PlaybackRun(CinematicPlayer source) =>
        sources.TryGetValue(source, out var state) && state.Current is { ObservedStart: true } run ? run : null;

    internal static Run ObservedRun(IEnumerator routine) =>
        routines.TryGetValue(routine, out var run) && run.ObservedStart ? run : null;

    internal static void ObserveStartup(IEnumerator routine, object source)
    {
        if (!routines.TryGetValue(routine, out _))
        {
            Start(source, routine);
        }
    }

    internal static EmissionScope Enter(IEnumerator routine) => new(RunFor(routine));

    /// <summary>
    /// During a finish scope for this same source, the run being finished wins. Otherwise the
    /// source's current run is used, created ownerless if missing.
    /// </summary>
    internal static Run FinishRun(CinematicPlayer source)
    {
        if (ReferenceEquals(finishing?.Source, source))
        {
            return finishing;
        }
        var state = sources.GetValue(source, _ => new SourceState());
        return state.Current ?? (state.Current = new Run(source) { Owner = null });
    }

    internal static EmissionScope Finish(CinematicPlayer source)
    {
        var run = FinishRun(source);
        CinematicRestoration.Finishing(run);
        return new EmissionScope(run, true);
    }

    /// <summary>
    /// Creates the manager's journal on first use.
    /// </summary>
    internal static CinematicBackend Engine(LocalSession session) =>
        journals.GetValue(session.Manager, _ => new Journal()).Engine;

    internal static void FromIterator(GameCameras camera, IEnumerator iterator, bool begin)
    {
        using var _ = Enter(iterator);
        Invoke(camera, begin);
    }

    /// <summary>
    /// Picks the run the same way as FinishRun, but only ever emits an end call.
    /// </summary>
    internal static void FromSource(GameCameras camera, CinematicPlayer source)
    {
        var run = finishing is { } current && ReferenceEquals(current.Source, source) ? current :
            sources.GetValue(source, _ => new SourceState()).Current ??= new Run(source) { Owner = null };
        using var _ = new EmissionScope(run);
        Invoke(camera, false);
    }

    /// <summary>
    /// Without a session manager there is no journal, so the camera's own methods run directly;
    /// otherwise the call goes through that manager's backend.
    /// </summary>
    private static void Invoke(GameCameras camera, bool begin)
    {
        var session = LocalSession.Active;
        if (session?.Manager is null)
        {
            if (begin) camera.OnCinematicBegin(); else camera.OnCinematicEnd();
            return;
        }
        Engine(session).Invoke(camera, begin);
    }

    /// <summary>
    /// Acts only when the playTrigger field reads 2 and the source has a current run that has
    /// neither begun nor ended. A run with no session takes the active one. If that is the active
    /// session, the owner is refreshed to the present cinematic origin and playback is adopted.
    /// </summary>
    internal static void Triggered(CinematicPlayer source)
    {
        if (Trigger.Get(source) != 2 || !sources.TryGetValue(source, out var state) || state.Current is not { } run ||
            run.Begun || run.Ended)
        {
            return;
        }
        run.Session ??= LocalSession.Active;
        if (ReferenceEquals(run.Session, LocalSession.Active))
        {
            run.Owner = TransitionLifetimes.CinematicOrigin();
            CinematicRestoration.AdoptPlayback(run, null);
        }
    }

    /// <summary>
    /// Wraps one begin or end call on a camera. Built before the call, it takes over the executing
    /// run and decides the owner a begin would record. For an end it does the lease bookkeeping at
    /// once. Scopes nest through Previous.
    /// </summary>
    internal sealed class CallScope : IDisposable
    {
        internal readonly GameCameras Camera;
        internal readonly bool Beginning, Before;
        internal readonly Run Run;
        internal readonly LocalSession Session;
        internal readonly TransitionLifetimes.Activation Owner;
        internal bool Seen;
        internal readonly bool ClosingKnown;
        internal readonly bool EndAllowed = true;
        internal readonly CallScope Previous;
        private bool disposed;

        internal CallScope(GameCameras camera, bool beginning)
        {
            Camera = camera;
            Beginning = beginning;
            Before = camera.IsInCinematic;
            // Clearing executing means a nested call inside this one does not inherit the same
            // run.
            Run = executing;
            executing = null;
            Session = LocalSession.Active;
            // With no run, the present cinematic origin owns the call. An ended run, or one from
            // another session, yields a null owner, which blocks transitions.
            Owner = Run == null ? TransitionLifetimes.CinematicOrigin() :
                !Run.Ended && ReferenceEquals(Run.Session, Session) ? Run.Owner : null;
            Previous = operation;
            if (!beginning && Session?.Manager != null)
            {
                journals.TryGetValue(Session.Manager, out var journal);
                var key = Run?.Key(camera) ?? camera;
                // An end is refused when the run is no longer valid for restoration, unless its
                // session is resetting. It is also refused when a run from another manager has no
                // lease here.
                if (Run != null && !CinematicRestoration.Resetting(Session) && !CinematicRestoration.Valid(Run))
                {
                    EndAllowed = false;
                }
                else if (Run != null && !ReferenceEquals(Run.Session?.Manager, Session.Manager) &&
                         (journal == null || !journal.Active.ContainsKey(key)))
                {
                    EndAllowed = false;
                }
                else if (journal != null)
                {
                    // The run's own lease closes first. Otherwise, with no run or an unbegun run,
                    // only the baseline may close, and ClosingKnown records whether there was one
                    // to close.
                    if (journal.Active.TryGetValue(key, out var lease) &&
                        ReferenceEquals(lease.Camera, camera))
                    {
                        journal.Active.Remove(key);
                        ClosingKnown = true;
                    }
                    else if (Run == null || !Run.Begun)
                    {
                        ClosingKnown = journal.Baselines.ContainsKey(camera);
                        journal.RemoveBaseline(camera);
                    }
                    if (Run != null)
                    {
                        Run.Ended = true;
                    }
                    // The end may clear the flag only if no lease on this camera remains. Example:
                    // the camera is already cinematic, and run A begins, so a baseline and A's
                    // lease exist. A's end removes A's lease but leaves the baseline, so
                    // EndAllowed is false and CanSet keeps the flag set.
                    EndAllowed = !journal.Any(camera);
                }
            }
            operation = this;
        }

        /// <summary>
        /// Restores the outer scope and flushes restoration work for the session; a second Dispose
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            operation = Previous;
            if (Session != null)
            {
                CinematicRestoration.Flush(Session);
            }
        }
    }

    [ThreadStatic] private static CallScope operation;
    internal static bool InCall => operation != null;
    internal static CallScope Call(GameCameras camera, bool beginning) => new(camera, beginning);

    /// <summary>
    /// Refuses only a clear of the flag inside an end scope for this same camera while the journal
    /// still has leases on it; setting true is always allowed.
    /// </summary>
    internal static bool CanSet(GameCameras camera, bool value)
    {
        var scope = operation;
        return value || scope == null || scope.Beginning || !ReferenceEquals(scope.Camera, camera) ||
               scope.Session?.Manager is null || !journals.TryGetValue(scope.Session.Manager, out var journal) ||
               !journal.Any(camera);
    }

    /// <summary>
    /// Runs after the flag is written. It acts only for an original write that left the flag at
    /// value, in a session with a manager.
    /// </summary>
    internal static void FlagChanged(GameCameras camera, bool value, bool original)
    {
        var session = LocalSession.Active;
        if (!original || session?.Manager == null || camera.IsInCinematic != value)
        {
            return;
        }
        var journal = journals.GetValue(session.Manager, _ => new Journal());
        var scope = operation;
        // A matching scope is consumed once, through Seen. Ends were already settled in the
        // CallScope constructor, so only a begin records leases here.
        if (scope != null && !scope.Seen && scope.Beginning == value &&
            ReferenceEquals(scope.Camera, camera) && ReferenceEquals(scope.Session, session))
        {
            scope.Seen = true;
            if (!value)
            {
                return;
            }
            // weakCloser is true when this begin runs nested inside an allowed end call on the
            // same camera that closed a known lease. In that case the earlier cinematic state is
            // not kept as a baseline.
            var weakCloser = scope.Previous is { Beginning: false, ClosingKnown: true, EndAllowed: true } &&
                             ReferenceEquals(scope.Previous.Camera, camera);
            // A camera already cinematic with no lease gets an ownerless baseline lease, so this
            // run's end will not clear the state it found.
            if (scope.Before && !weakCloser && !journal.Any(camera))
            {
                object baseline = new();
                journal.Baselines[camera] = baseline;
                journal.Active[baseline] = new Lease(camera, null);
            }
            var run = scope.Run;
            var key = run == null ? camera : run.Key(camera);
            journal.Active[key] = new Lease(camera, scope.Owner, run);
            if (run != null)
            {
                run.Begun = true;
                CinematicRestoration.Begin(run);
            }
        }
        else
        {
            // A change made outside a matching scope can't be tied to an owner, so every lease on
            // the camera loses its owner. A set adds an untracked lease keyed by the camera; a
            // clear drops all the camera's leases and its baseline.
            foreach (var lease in journal.Active.Values)
            {
                if (ReferenceEquals(lease.Camera, camera))
                {
                    lease.Owner = null;
                }
            }
            if (value)
            {
                journal.Active[camera] = new Lease(camera, null);
            }
            else
            {
                foreach (var key in journal.Active.Where(p => ReferenceEquals(p.Value.Camera, camera))
                                                 .Select(p => p.Key).ToArray())
                {
                    journal.Active.Remove(key);
                }
                journal.RemoveBaseline(camera);
            }
        }
    }

    internal static bool Any(LocalSession session) =>
        session.Manager != null && journals.TryGetValue(session.Manager, out var journal) && journal.Active.Count != 0;
    /// <summary>
    /// With no leases the answer is native. A native check is blocked when there is no target or
    /// the target has no lease. Otherwise the check passes only if allowed is still the session's
    /// current cinematic owner and owns every lease.
    /// </summary>
    internal static bool Blocks(LocalSession session, TransitionLifetimes.Activation allowed, bool native,
        GameCameras target = null)
    {
        if (session.Manager == null || !journals.TryGetValue(session.Manager, out var journal) ||
            journal.Active.Count == 0)
        {
            return native;
        }
        if (native && (target == null || !journal.Any(target)))
        {
            return true;
        }
        if (allowed == null || !TransitionLifetimes.CinematicOwnerCurrent(allowed, session))
        {
            return true;
        }
        foreach (var lease in journal.Active.Values)
        {
            if (!ReferenceEquals(lease.Owner, allowed))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Ends each camera the run holds, but only while its session is active. The snapshot matters
    /// because each end call removes leases.
    /// </summary>
    internal static void Release(Run run)
    {
        var session = run.Session;
        if (session?.Manager == null || !ReferenceEquals(LocalSession.Active, session) ||
            !journals.TryGetValue(session.Manager, out var journal))
        {
            return;
        }
        foreach (var camera in journal.Active.Values.Where(x => ReferenceEquals(x.Run, run)).Select(x => x.Camera)
                                         .Distinct(ReferenceComparer<GameCameras>.Instance).ToArray())
        {
            using var _ = new EmissionScope(run);
            Invoke(camera, false);
        }
    }

    internal static bool InEnteringScene(Run run, LocalSession session, int enteringScene) =>
        enteringScene != 0 && run.SourceScene == enteringScene && ReferenceEquals(run.Session, session) && Current(run);

    /// <summary>
    /// Releases every run holding a lease except a current run whose source lives in the scene
    /// being entered; an enteringScene of 0 spares none.
    /// </summary>
    internal static void ReleaseWorld(LocalSession session, int enteringScene = 0)
    {
        if (session.Manager == null || !journals.TryGetValue(session.Manager, out var journal))
        {
            return;
        }
        foreach (var run in journal.Active.Values.Select(x => x.Run).Where(x => x != null).Distinct().ToArray())
        {
            if (!InEnteringScene(run, session, enteringScene))
            {
                Release(run);
            }
        }
    }

    /// <summary>
    /// Forgets every lease and the baseline for a destroyed camera without any end call, then
    /// flushes restoration for the session.
    /// </summary>
    internal static void CameraDestroyed(GameCameras camera)
    {
        var session = LocalSession.Active;
        if (session?.Manager == null || !journals.TryGetValue(session.Manager, out var journal))
        {
            return;
        }
        foreach (var key in journal.Active.Where(p => ReferenceEquals(p.Value.Camera, camera)).Select(p => p.Key)
                                         .ToArray())
        {
            journal.Active.Remove(key);
        }
        journal.Baselines.Remove(camera);
        CinematicRestoration.Flush(session);
    }
}
