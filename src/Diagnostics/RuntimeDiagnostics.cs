/*
 * Records a time-stamped text trace into one new log file until 120 seconds of Clock time pass or
 * the roughly 2 MiB cap is reached. Start opens the file and resets all shared static state. Tick
 * is called with the session and samples world, player and nearby travel-machine state. Event
 * methods such as TravelEvent, FsmState, TravelOpening, BeginPogo, PogoPhase and Physics add lines
 * in between. Every line except the closing END line goes through Line, which enforces the cap,
 * and the sampling and event methods send their exceptions to Fail, which stops the trace.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Cyrorix.Silksong.Native;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Diagnostics
{
    internal static class RuntimeDiagnostics
    {
        /// <summary>
        /// Size cap for the trace file in bytes (2 MiB); Fits keeps 1024 bytes of it free below
        /// every write.
        /// </summary>
        internal const int MaxBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Trace length in seconds of Clock time; Tick stops the trace once Clock.Elapsed reaches
        /// it.
        /// </summary>
        internal const double Duration = 120.0;
        /// <summary>
        /// Measures time since Start and supplies both the timestamp of every line and the whole
        /// second used as the travel budget window; Stop halts it.
        /// </summary>
        private static readonly Stopwatch Clock = new Stopwatch();
        private static StreamWriter writer;
        /// <summary>
        /// UTF-8 byte total of the lines written through Line, checked against MaxBytes by Fits;
        /// the END line is never added to it.
        /// </summary>
        private static long bytes;
        /// <summary>
        /// Limits travel-machine lines to 16 per Clock second; Start resets it to default.
        /// </summary>
        private static TravelTraceBudget travelBudget;
        /// <summary>
        /// nextSample, nextNpc and nextFlush hold Clock times in seconds before which Tick skips
        /// world sampling, the travel NPC scan and flushing.
        /// </summary>
        private static double nextSample;
        private static double nextNpc;
        private static double nextFlush;
        /// <summary>
        /// Session last seen by Tick; a different session or scene makes Tick clear watches and log
        /// a SCENE line.
        /// </summary>
        private static LocalSession observedSession;
        /// <summary>
        /// Player-facing text describing the trace outcome, set by Start, Stop and Fail.
        /// </summary>
        internal static string Status { get; private set; } = "";
        internal static string PathName { get; private set; } = "";

        /// <summary>
        /// True when either the host object name or the FSM name contains one of the travel
        /// keywords, ignoring case; a null argument simply does not match.
        /// </summary>
        internal static bool IsTravelMachine(string host, string name)
        {
            return TravelName(host) || TravelName(name);
        }

        private static bool TravelName(string value)
        {
            return value != null
                && (value.IndexOf("Bellway", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("Bone Beast", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("Tube Travel", StringComparison.OrdinalIgnoreCase) >= 0
                    || value.IndexOf("Ventrica", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Spends one unit of the per-second travel budget. On the first allowed call of a new
        /// second, it logs how many lines the previous window dropped, if any. It returns Active
        /// rather than true because that Line call can stop the trace at the size cap.
        /// </summary>
        private static bool TakeTravel()
        {
            int suppressedWindow;
            if (!travelBudget.Take(Clock.Elapsed.TotalSeconds, out suppressedWindow))
            {
                return false;
            }
            if (suppressedWindow > 0)
            {
                Line("TRAVEL TRACE suppressed previous window=" + suppressedWindow);
            }
            return Active;
        }

        /// <summary>
        /// Renders up to 12 transitions as 'event -&gt; state' joined by '; ', with ' ...' when
        /// more follow; each name passes through Core.TraceBuffer.Bounded with 80. Null entries
        /// still count toward the 12 but print nothing, and a null array or an empty result gives
        /// 'none'. Example: 14 transitions give 12 pairs, then ' ...'.
        /// </summary>
        internal static string DescribeEdges(HutongGames.PlayMaker.FsmTransition[] edges)
        {
            if (edges == null)
            {
                return "none";
            }
            StringBuilder result = new StringBuilder();
            int limit = 0;
            foreach (var edge in edges)
            {
                if (limit++ >= 12)
                {
                    result.Append(" ...");
                    break;
                }
                if (edge == null)
                {
                    continue;
                }
                if (result.Length > 0)
                {
                    result.Append("; ");
                }
                result.Append(Core.TraceBuffer.Bounded(edge.FsmEvent?.Name ?? "?", 80))
                    .Append(" -> ")
                    .Append(Core.TraceBuffer.Bounded(edge.ToState ?? "?", 80));
            }
            return result.Length == 0 ? "none" : result.ToString();
        }

        /// <summary>
        /// Summarizes the active state for travel lines: its name, its own and the machine's global
        /// transitions, and the type names of up to 16 actions. A null active state gives 'none'
        /// for edges and an empty action list.
        /// </summary>
        private static string TravelState(HutongGames.PlayMaker.Fsm fsm)
        {
            var state = fsm.ActiveState;
            StringBuilder actions = new StringBuilder();
            int count = 0;
            foreach (var action in state?.Actions ?? Array.Empty<HutongGames.PlayMaker.FsmStateAction>())
            {
                if (count++ >= 16)
                {
                    actions.Append(" ...");
                    break;
                }
                if (action == null)
                {
                    continue;
                }
                if (actions.Length > 0)
                {
                    actions.Append(',');
                }
                actions.Append(action.GetType().Name);
            }
            return "state=" + fsm.ActiveStateName
                + " edges=" + DescribeEdges(state?.Transitions)
                + " global=" + DescribeEdges(fsm.GlobalTransitions)
                + " actions=" + actions;
        }

        /// <summary>
        /// Logs a travel-machine event with the route outcome, the owner from InteractionRouting
        /// and the current context player, shown 1-based as P1, P2 and so on. Receivers that are
        /// not an Fsm and machines without a travel keyword are ignored, and lines beyond the
        /// per-second budget are dropped.
        /// </summary>
        internal static void TravelEvent(LocalSession s,
            object receiver,
            string name,
            string outcome)
        {
            if (!Active || !(receiver is HutongGames.PlayMaker.Fsm fsm))
            {
                return;
            }
            try
            {
                if (!IsTravelMachine(fsm.GameObjectName, fsm.Name) || !TakeTravel())
                {
                    return;
                }
                var owner = s.InteractionRouting.For(fsm);
                var current = s.Context.Current;
                Line("TRAVEL EVENT host=" + fsm.GameObjectName
                    + " fsm=" + fsm.Name
                    + " event=" + (name ?? "<unknown>")
                    + " route=" + outcome
                    + " state=" + fsm.ActiveStateName
                    + " owner=" + (owner == null ? "none" : "P" + (owner.Index + 1))
                    + " context=" + (current == null ? "none" : "P" + (current.Index + 1))
                    + " " + s.InteractionRouting.DiagnosticState());
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Clearing sets every watch to default, where remaining is 0, so Current is false and no
        /// pogo lines are logged until BeginPogo arms a watch again.
        /// </summary>
        private static void ResetWatches()
        {
            Array.Clear(watches, 0, watches.Length);
        }

        /// <summary>
        /// The trace is running exactly while a writer is open; Stop clears it before doing
        /// anything else.
        /// </summary>
        internal static bool Active => writer != null;

        /// <summary>
        /// Allows a write only if the total afterwards stays at least 1024 bytes under MaxBytes,
        /// which leaves room for the END line that Stop writes outside this check. Example: for a
        /// 100 byte line, used may be at most 2,097,152 - 1,024 - 100 = 2,096,028. Negative
        /// arguments are rejected.
        /// </summary>
        internal static bool Fits(long used, int size)
        {
            return used >= 0 && size >= 0 && used <= MaxBytes - 1024 - size;
        }

        /// <summary>
        /// Opens a new trace file and resets all shared state. Returns false if a trace is already
        /// running or if the file could not be created.
        /// </summary>
        internal static bool Start(string directory)
        {
            if (Active)
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(directory);
                // The name joins the UTC second with 8 hex digits of a new GUID, and CreateNew
                // throws rather than overwriting if that name exists anyway.
                PathName = Path.Combine(directory, "Cyrorix-live-"
                    + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                    + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log");
                // FileShare.Read lets the file be read while the trace is still writing it. The
                // encoder writes no byte order mark, so the file length matches the count kept in
                // bytes.
                writer = new StreamWriter(new FileStream(PathName, FileMode.CreateNew,
                        FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
                bytes = 0;
                travelBudget = default;
                nextFlush = nextNpc = nextSample = 0.0;
                observedSession = null;
                // Together with the null observedSession, this makes the first bound Tick treat
                // its scene as new and log SCENE.
                observedScene = int.MinValue;
                ResetWatches();
                // Restarting after the resets makes timestamps and the 120 s limit count from
                // zero.
                Clock.Restart();
                Status = "Diagnóstico activo: juega normalmente durante dos minutos.";
                Line("START build=0.211.0 utc=" + DateTime.UtcNow.ToString("O")
                    + " unity=" + Application.unityVersion
                    + " gameMvid=" + typeof(HeroController).Module.ModuleVersionId
                    + " read-only; unvisited mechanics are not tested");
                // Returns Active because Line may already have stopped the trace if the START line
                // did not fit.
                return Active;
            }
            catch (Exception error)
            {
                Fail(error);
                return false;
            }
        }

        /// <summary>
        /// Writes one line prefixed with Clock seconds to three decimals, such as '12.345 ', and
        /// passes the detail through Core.TraceBuffer.Bounded with 3000. If the line's UTF-8 size
        /// does not fit, the trace is stopped instead and the line is lost.
        /// </summary>
        private static void Line(string detail)
        {
            var current = writer;
            if (current == null)
            {
                return;
            }
            string line = Clock.Elapsed.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture)
                + " " + Core.TraceBuffer.Bounded(detail, 3000) + "\n";
            int size = Encoding.UTF8.GetByteCount(line);
            if (!Fits(bytes, size))
            {
                Stop("size limit");
                return;
            }
            current.Write(line);
            bytes += size;
        }

        /// <summary>
        /// Stop sets Status to the saved-report text, so Fail must overwrite it afterwards to
        /// report the failure.
        /// </summary>
        private static void Fail(Exception error)
        {
            Stop("diagnostic error: " + error.GetBaseException().Message);
            Status = "No se pudo completar el diagnóstico en directo.";
        }

        /// <summary>
        /// Clears the writer first, so Active turns false and any Line call during shutdown does
        /// nothing, then stops the clock and clears the watches. A second call finds no writer and
        /// returns after these resets.
        /// </summary>
        internal static void Stop(string reason)
        {
            var current = writer;
            writer = null;
            Clock.Stop();
            ResetWatches();
            observedSession = null;
            if (current == null)
            {
                return;
            }
            try
            {
                // The END line is written directly, outside the byte count. It reports only the
                // lines dropped in the current one-second window.
                current.Write("END travelSuppressed=" + travelBudget.Suppressed
                    + " " + Core.TraceBuffer.Bounded(reason, 160) + "\n");
                current.Dispose();
                Status = "Informe guardado: " + Path.GetFileName(PathName);
            }
            catch (Exception error)
            {
                // If writing or disposing fails, the writer is still disposed, a second failure is
                // ignored, and Status reports the first error.
                try
                {
                    current.Dispose();
                }
                catch
                {
                }
                Status = "No se pudo guardar el informe: " + error.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Builds one line of a player's physics, movement flags, jump counters, input and control
        /// state, plus animation state from GameplayTrace. When rendering is set, it adds
        /// MeshRenderer sorting and bounds if the hero has a renderer. Exceptions reach the
        /// caller's catch, which stops the trace through Fail.
        /// </summary>
        private static string Describe(LocalSession s,
            PlayerSlot p,
            bool rendering)
        {
            var hero = p.Hero;
            var state = hero.cState;
            Rigidbody2D body = hero.Body;
            Vector2 velocity = body.linearVelocity;
            Vector3 position = hero.transform.position;
            string result = "P" + (p.Index + 1)
                + " gen=" + p.Handle.Generation
                + " crest=" + p.Data.CurrentCrestID
                + " pos=" + position
                + " v=" + velocity
                + " gravity=" + body.gravityScale
                + " simulated=" + body.simulated
                + " state=" + hero.hero_state
                + " jumping=" + state.jumping
                + " bouncing=" + state.downSpikeBouncing
                + " downSpiking=" + state.downSpiking
                + " floating=" + state.floating
                + " updraft=" + state.inUpdraft
                + " dash=" + state.dashing
                + " sprint=" + state.isSprinting
                + " grounded=" + state.onGround
                + " jumpSteps=" + Counters.Jump.Get(hero)
                + " jumped=" + Counters.Jumped.Get(hero)
                + " maxJump=" + Counters.Max.Get(hero)
                + " rebound=" + Counters.Rebound.Get(hero)
                + " inputJump=" + (p.Actions?.Jump.IsPressed ?? false)
                + " attack=" + (p.Actions?.Attack.IsPressed ?? false)
                + " relinquished=" + hero.controlReqlinquished
                + " accepts=" + hero.acceptingInput
                + " waitingExit=" + p.WaitingForExit
                + " suspended=" + p.Suspended
                + " atBench=" + p.Data.atBench
                + " " + GameplayTrace.AnimationState(hero);
            if (rendering)
            {
                var mesh = hero.GetComponent<MeshRenderer>();
                // Unity's object truth test skips a missing or destroyed renderer.
                if (mesh)
                {
                    result += " meshLayer=" + mesh.sortingLayerID
                        + " meshOrder=" + mesh.sortingOrder
                        + " meshBounds=" + mesh.bounds
                        + " visible=" + mesh.enabled;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a short physics fragment that starts with a space, for appending to another
        /// line. Any exception yields ' physics unavailable' and does not stop the trace.
        /// </summary>
        internal static string PogoState(HeroController h)
        {
            try
            {
                Rigidbody2D body = h.Body;
                var state = h.cState;
                return " v=" + body.linearVelocity
                    + " jumpSteps=" + Counters.Jump.Get(h)
                    + " jumped=" + Counters.Jumped.Get(h)
                    + " maxJump=" + Counters.Max.Get(h)
                    + " floating=" + state.floating
                    + " sprint=" + state.isSprinting
                    + " dash=" + state.dashing;
            }
            catch (Exception)
            {
                return " physics unavailable";
            }
        }

        /// <summary>
        /// Arms the pogo watch of the player whose hero is h, but only when that player is the
        /// session's current one, then logs the starting state. The owner's Index selects the
        /// watch, so it must be below 8.
        /// </summary>
        internal static void BeginPogo(HeroController h, string method)
        {
            if (!Active)
            {
                return;
            }
            try
            {
                LocalSession s = LocalSession.Active;
                if (s == null)
                {
                    return;
                }
                PlayerSlot owner = s.Resolve(h);
                // The Hero comparison makes sure the resolved player really controls h before its
                // watch is touched.
                if (owner == null || owner.Hero != h || !s.IsCurrent(owner))
                {
                    return;
                }
                watches[owner.Index].Begin(s, owner);
                Line("POGO begin " + method + " " + Describe(s, owner, false));
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Logs a named pogo phase while the watch is armed and still has phase budget; each logged
        /// phase spends one of the 64 allowed per BeginPogo.
        /// </summary>
        internal static void PogoPhase(HeroController h, string method, string phase)
        {
            if (!Active)
            {
                return;
            }
            try
            {
                LocalSession s = LocalSession.Active;
                if (s == null)
                {
                    return;
                }
                PlayerSlot owner = s.Resolve(h);
                if (owner == null || owner.Hero != h
                    || !watches[owner.Index].TakePhase(s, owner))
                {
                    return;
                }
                Line("POGO phase " + method + " " + phase + " " + Describe(s, owner, false));
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Logs physics snapshots while the watch is armed. A phase of 'after' or
        /// 'original-skipped' ends one physics pass, so 12 such passes expire the watch until the
        /// next BeginPogo.
        /// </summary>
        internal static void Physics(HeroController h, string phase)
        {
            if (!Active)
            {
                return;
            }
            try
            {
                LocalSession s = LocalSession.Active;
                if (s == null)
                {
                    return;
                }
                PlayerSlot owner = s.Resolve(h);
                if (owner == null || owner.Hero != h
                    || !watches[owner.Index].Current(s, owner))
                {
                    return;
                }
                Line("POGO physics " + phase + " " + Describe(s, owner, false));
                if (phase == "after" || phase == "original-skipped")
                {
                    watches[owner.Index].EndPhysics(s, owner);
                }
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Logs state entries only for travel machines and for the 'Bench Control', 'Umbrella
        /// Float' and 'Crest Attacks' machines. Only travel machines spend the travel budget and
        /// get TravelState detail, and ran is logged as originalRan.
        /// </summary>
        internal static void FsmState(LocalSession s,
            HutongGames.PlayMaker.Fsm fsm,
            bool ran = true)
        {
            if (!Active)
            {
                return;
            }
            try
            {
                string name = fsm.Name ?? "";
                string host = fsm.GameObjectName ?? "";
                bool travelMachine = IsTravelMachine(host, name);
                if (!travelMachine
                    && name != "Bench Control"
                    && name != "Umbrella Float"
                    && name != "Crest Attacks")
                {
                    return;
                }
                if (travelMachine && !TakeTravel())
                {
                    return;
                }
                PlayerSlot owner = s.Resolve(fsm);
                Line("FSM " + host + "/" + name + " -> " + fsm.ActiveStateName
                    + " originalRan=" + ran
                    + " owner=" + (owner == null ? "none" : "P" + (owner.Index + 1))
                    + " " + ActorFsmOwnership.Describe(s, fsm)
                    + " " + s.InteractionRouting.DiagnosticState()
                    + (travelMachine ? " " + TravelState(fsm) : ""));
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Logs an attempt to open travel from an action, with the initiating player and whether it
        /// was rejected; this line does not spend the travel budget.
        /// </summary>
        internal static void TravelOpening(LocalSession s,
            HutongGames.PlayMaker.FsmStateAction action,
            PlayerSlot initiator,
            bool rejected)
        {
            if (!Active)
            {
                return;
            }
            try
            {
                Line("TRAVEL OPEN action=" + action.GetType().Name
                    + " fsm=" + action.Fsm?.Name
                    + " state=" + action.State?.Name
                    + " owner=" + (initiator == null ? "none" : "P" + (initiator.Index + 1))
                    + " rejected=" + rejected
                    + " " + s.InteractionRouting.DiagnosticState());
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Stops the trace once 120 s have elapsed. Otherwise it works at most every 0.5 s: one
        /// world line, one ACTOR line per active player, a travel NPC scan every 5 s, and a flush
        /// at most once a second.
        /// </summary>
        internal static void Tick(LocalSession s)
        {
            if (!Active)
            {
                return;
            }
            try
            {
                double now = Clock.Elapsed.TotalSeconds;
                if (now >= Duration)
                {
                    Stop("completed 120 s");
                    return;
                }
                if (now < nextSample)
                {
                    return;
                }
                // Scheduling from now rather than from the previous due time means missed samples
                // are never replayed; a call at 0.51 s sets the next sample to 1.01 s.
                nextSample = now + 0.5;
                if (s != null && s.Bound)
                {
                    Scene scene = SceneManager.GetActiveScene();
                    // A new session or a change of active scene handle resets the watches if a
                    // session was seen before, schedules an immediate NPC scan and logs SCENE.
                    if (!ReferenceEquals(observedSession, s) || scene.handle != observedScene)
                    {
                        if (observedSession != null)
                        {
                            ResetWatches();
                        }
                        observedSession = s;
                        observedScene = scene.handle;
                        nextNpc = 0.0;
                        Line("SCENE " + scene.name);
                    }
                    Line("WORLD scene=" + scene.name
                        + " paused=" + s.Manager.isPaused
                        + " panel=" + s.PanelOpen
                        + " ready=" + s.RoomReady
                        + " " + s.InteractionRouting.DiagnosticState()
                        + " " + s.Context.InputSnapshot());
                    foreach (var p in s.Slots)
                    {
                        // Only players that are requested, ready and current and that have a live
                        // hero get an ACTOR line.
                        if (p.Requested && p.Ready && s.IsCurrent(p) && p.Hero)
                        {
                            Line("ACTOR " + Describe(s, p, true));
                        }
                    }
                    if (now >= nextNpc)
                    {
                        nextNpc = now + 5.0;
                        int sampled = 0;
                        // Goes through the active PlayMakerNPC objects and keeps those in the
                        // active scene whose name has a travel keyword. The scan stops after 8
                        // matches, and each match also logs every PlayMakerFSM on its object.
                        foreach (var npc in UnityEngine.Object.FindObjectsByType<PlayMakerNPC>(
                            FindObjectsInactive.Exclude,
                            FindObjectsSortMode.None))
                        {
                            if (!npc || npc.gameObject.scene != scene
                                || !IsTravelMachine(npc.name, null))
                            {
                                continue;
                            }
                            if (++sampled > 8)
                            {
                                break;
                            }
                            Line("BELLWAY " + npc.name
                                + " queued=" + npc.IsQueued
                                + " disabled=" + npc.IsDisabled
                                + " blocked=" + npc.IsBlocked
                                + " dialogue=" + npc.IsRunningDialogue
                                + " owner=" + (s.InteractionRouting.For(npc)?.Index + 1));
                            foreach (PlayMakerFSM fsm in npc.GetComponents<PlayMakerFSM>())
                            {
                                if (fsm)
                                {
                                    Line("BELLWAY FSM " + fsm.FsmName + " "
                                        + TravelState(fsm.Fsm) + " " + ActorFsmOwnership.Describe(s, fsm.Fsm));
                                }
                            }
                        }
                    }
                }
                else
                {
                    Line("WORLD no bound game session");
                }
                // writer is checked again because any Line call above may have stopped the trace
                // at the size cap.
                if (writer != null && now >= nextFlush)
                {
                    writer.Flush();
                    nextFlush = now + 1.0;
                }
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Per-second rate limiter for travel lines. Example: 20 calls during second 3 allow 16 and
        /// count 4 as suppressed; the first call in a later second opens a new window and hands
        /// back 4 through previousSuppressed.
        /// </summary>
        internal struct TravelTraceBudget
        {
            private long window;
            private int used;
            private int suppressed;
            internal int Suppressed => suppressed;

            internal bool Take(double elapsed, out int previousSuppressed)
            {
                previousSuppressed = 0;
                // The window is the whole Clock second; the default window of 0 matches the first
                // second after Start.
                long current = (long)Math.Floor(elapsed);
                if (current != window)
                {
                    previousSuppressed = suppressed;
                    window = current;
                    used = suppressed = 0;
                }
                if (used < 16)
                {
                    used++;
                    return true;
                }
                // Saturates instead of overflowing.
                if (suppressed < int.MaxValue)
                {
                    suppressed++;
                }
                return false;
            }
        }

        /// <summary>
        /// Per-player pogo watch. BeginPogo arms it with the session, the player and an
        /// ActorPreparation snapshot, allowing 12 physics passes and 64 phase lines. Current also
        /// requires the same session and player and that the snapshot is still current.
        /// </summary>
        internal struct PogoWatch
        {
            private LocalSession session;
            private PlayerSlot player;
            private ActorPreparation actor;
            private int remaining;
            private int phaseBudget;

            internal void Begin(LocalSession s, PlayerSlot p)
            {
                session = s;
                player = p;
                actor = new ActorPreparation(s, p);
                remaining = 12;
                phaseBudget = 64;
            }
            internal bool Current(LocalSession s, PlayerSlot p)
            {
                return remaining > 0 && ReferenceEquals(session, s) && ReferenceEquals(player, p)
                    && actor.Current;
            }
            internal bool TakePhase(LocalSession s, PlayerSlot p)
            {
                if (!Current(s, p) || phaseBudget <= 0)
                {
                    return false;
                }
                phaseBudget--;
                return true;
            }
            internal void EndPhysics(LocalSession s, PlayerSlot p)
            {
                // Only a still-current watch counts down, so a stale watch is left unchanged.
                if (Current(s, p)) remaining--;
            }
        }

        /// <summary>
        /// Accessors for HeroController int fields named by string; Describe and PogoState read
        /// them.
        /// </summary>
        private static class Counters
        {
            internal static readonly FieldAccess.InstanceField<HeroController, int> Jump =
                FieldAccess.Instance<HeroController, int>("jump_steps");
            internal static readonly FieldAccess.InstanceField<HeroController, int> Jumped =
                FieldAccess.Instance<HeroController, int>("jumped_steps");
            internal static readonly FieldAccess.InstanceField<HeroController, int> Max =
                FieldAccess.Instance<HeroController, int>("JUMP_STEPS");
            internal static readonly FieldAccess.InstanceField<HeroController, int> Rebound =
                FieldAccess.Instance<HeroController, int>("downspike_rebound_steps");
        }

        /// <summary>
        /// One pogo watch per player index, covering indexes 0 to 7.
        /// </summary>
        private static readonly PogoWatch[] watches = new PogoWatch[8];
        /// <summary>
        /// Scene handle last seen by Tick; Start and the initializer set it to int.MinValue.
        /// </summary>
        private static int observedScene = int.MinValue;
    }
}
