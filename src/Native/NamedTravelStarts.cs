/*
 * Tracks travel cutscene runs made while a FastTravelCutscene's Start is invoked without an
 * argument, so that a later stop of that Start can be matched to one run. Begin sets a
 * thread-static Ticket for such a call and returns a Scope whose Finish restores the previous
 * ticket. Capture records a run against the ticket when its host is the one being started.
 * Register files each run in a group per host, and Stopping returns a run only when that group
 * holds a single run known to be the named one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Cyrorix.Silksong.Native;
internal static class NamedTravelStarts
{
    /// <summary>
    /// Remembers at most one run. A second, different run makes the start ambiguous: KnownNamed is
    /// cleared on both runs and on every later capture, while Named is still set on all of them.
    /// </summary>
    internal sealed class Ticket
    {
        internal readonly FastTravelCutscene Host;
        internal TravelCutsceneInputs.Run? Run;
        private bool ambiguous;
        internal Ticket(FastTravelCutscene host) => this.Host = host;

        internal void Capture(TravelCutsceneInputs.Run run)
        {
            run.Named = true;
            if (this.ambiguous)
            {
                run.KnownNamed = false;
            }
            else if (this.Run == null)
            {
                this.Run = run;
                run.KnownNamed = true;
            }
            else if (!ReferenceEquals(this.Run, run))
            {
                this.Run.KnownNamed = false;
                run.KnownNamed = false;
                this.Run = null;
                this.ambiguous = true;
            }
        }
    }

    internal readonly struct Scope
    {
        private readonly Ticket? previous;
        private readonly Ticket? ticket;
        private readonly bool entered;
        internal Scope(Ticket? previous, Ticket? ticket)
        {
            this.previous = previous;
            this.ticket = ticket;
            this.entered = true;
        }
        internal TravelCutsceneInputs.Run? Run => this.ticket?.Run;
        /// <summary>
        /// A default Scope returns the error unchanged and leaves the thread state alone.
        /// Otherwise, on error the captured run is cancelled, and a cancel failure is returned
        /// combined with the original error. The previous ticket is restored in every case.
        /// </summary>
        internal Exception? Finish(Exception? error)
        {
            if (!this.entered) return error;
            try
            {
                if (error != null)
                {
                    try { this.ticket?.Run?.Cancel(); }
                    catch (Exception cleanup) { return new AggregateException("Named travel cinematic start cleanup failed.", error, cleanup); }
                }
                return error;
            }
            finally { invoking = this.previous; }
        }
    }

    internal sealed class Group
    {
        private readonly HashSet<TravelCutsceneInputs.Run> runs = new();
        internal void Add(TravelCutsceneInputs.Run run) => this.runs.Add(run);
        internal void Remove(TravelCutsceneInputs.Run run) => this.runs.Remove(run);
        /// <summary>
        /// Null unless the group holds exactly one run and that run is KnownNamed and can be
        /// cancelled by the scheduler.
        /// </summary>
        internal TravelCutsceneInputs.Run? Unique(MonoBehaviour scheduler)
        {
            if (this.runs.Count != 1) return null;
            foreach (var run in this.runs) return run.KnownNamed && run.CanCancel(scheduler) ? run : null;
            return null;
        }
        internal void Disable()
        {
            List<Exception>? failures = null;
            // Cancels each run from a copy and collects failures, so one failing cancel does not
            // stop the rest.
            foreach (var run in this.runs.ToArray()) try { run.Cancel(); } catch (Exception error) { failures ??= new(); failures.Add(error); }
            if (failures != null) throw new AggregateException("Named travel cinematic cleanup failed.", failures);
        }
    }

    /// <summary>
    /// Ticket of the Start call in progress on this thread, or null when the innermost Begin was
    /// for some other call.
    /// </summary>
    [ThreadStatic]
    private static Ticket? invoking;
    private static readonly ConditionalWeakTable<FastTravelCutscene, Group> active = new();
    internal static Group Register(TravelCutsceneInputs.Run run)
    {
        var group = active.GetValue(run.Host, static _ => new Group());
        group.Add(run);
        return group;
    }
    internal static bool Capturing(FastTravelCutscene host) => ReferenceEquals(invoking?.Host, host);
    internal static void Capture(TravelCutsceneInputs.Run run)
    {
        if (Capturing(run.Host)) invoking!.Capture(run);
    }
    internal static TravelCutsceneInputs.Run? Stopping(MonoBehaviour scheduler, string method)
    {
        if (method != "Start" || scheduler is not FastTravelCutscene host || !active.TryGetValue(host, out var group)) return null;
        return group.Unique(scheduler);
    }
    internal static void Disable(FastTravelCutscene host)
    {
        if (active.TryGetValue(host, out var group)) group.Disable();
    }
    internal static Scope Begin(MonoBehaviour host, string method, object? argument)
    {
        var previous = invoking;
        // Another method, another host type or a non-null argument sets null here, so nested calls
        // do not capture into an outer Start's ticket.
        invoking = host is FastTravelCutscene cutscene && method == "Start" && argument == null ? new Ticket(cutscene) : null;
        return new Scope(previous, invoking);
    }
}
