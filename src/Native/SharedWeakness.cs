/*
 * Makes the other local players' characters follow the host's weakened sequence. A
 * control-relinquish boundary on the owner's hero opens a Run for the owning player-machine root
 * and holds every available player. Animation and state-entry hooks then feed Phases into each
 * follower's queue. Each Tick releases players who left, enrolls newcomers, and either plays each
 * queued clip on the follower's own sprite after a small staggered delay or starts a private
 * walker over the discovered walk graph. Version and control counters are snapshotted when a body
 * is stopped, so any outside change makes a follower abandon rather than contend. RegainControl
 * marks the run ending, and it closes once followers drain; a hook exception closes the run and
 * rethrows.
 */
using GlobalEnums;
using HutongGames.PlayMaker;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Cyrorix.Silksong.Native {
    internal static class SharedWeakness {
        /// <summary>
        /// One World per session; the weak table lets a discarded session and its World be
        /// collected without explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<LocalSession, World> worlds = new ConditionalWeakTable<LocalSession, World>();
        /// <summary>
        /// Current is the single live Run for the session, or null. Serial only increases, giving
        /// each Run a distinct activation number. Engine can be swapped by UseBackend, and Run
        /// reads world.Engine on each use, so a swap also affects a run already in progress.
        /// </summary>
        internal sealed class World {
            internal Run Current;
            internal long Serial;
            internal WeaknessBackend Engine = new WeaknessBackend();
        }
        /// <summary>
        /// A queued step for followers. Kind 0 presents a clip, Kind 1 starts walking and Kind 2
        /// ends walking. At is the run clock when queued, Frame is seconds per clip frame, and
        /// CreatedFrame is the engine frame number at creation.
        /// </summary>
        private sealed class Phase {
            internal readonly int Kind;
            internal readonly string Name;
            internal readonly FsmStateAction Action;
            internal readonly FsmState State;
            internal readonly double At;
            internal readonly double Frame;
            internal readonly int Buckets;
            internal readonly int CreatedFrame;
            internal Phase(tk2dSpriteAnimationClip clip, double time, FsmStateAction action, int frame, int kind = 0) {
                Kind = kind;
                Name = clip.name;
                Action = action;
                State = action?.State;
                At = time;
                Frame = 1.0 / clip.fps;
                // Buckets is frames/6 clamped to 1..3, so clips under 12 frames give 1 and clips
                // of 18 or more frames give 3. Tick uses it to spread followers over one to three
                // clip frames.
                Buckets = Math.Max(1, Math.Min(3, (clip.frames?.Length ?? 0) / 6));
                CreatedFrame = frame;
            }
        }
        /// <summary>
        /// Per-player participation state. The body and handle captured here let BodyCurrent detect
        /// a respawned or replaced hero.
        /// </summary>
        private sealed class Member {
            internal readonly PlayerSlot Player;
            internal readonly ActorPreparation Identity;
            private readonly HeroController body;
            private readonly Core.ActorHandle handle;
            internal readonly int Rank;
            internal BodyFrame Frame;
            internal IWeakWalker Walker;
            internal tk2dSpriteAnimator Sprite;
            internal tk2dSpriteAnimationClip Clip;
            internal Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> Callback;
            internal object Entry;
            internal readonly object Token = new object();
            /// <summary>
            /// Held means the engine hold was added under Token. Stopped means engine Stop was
            /// applied, with Version and Control snapshotted. Finite means the current clip plays
            /// once. Abandoned means the follower gave up after an interruption. NativeWalk means
            /// the player's own input was returned during walking.
            /// </summary>
            internal bool Held, Stopped, Finite, Abandoned, NativeWalk;
            internal int Version, Control;
            internal readonly Queue<Phase> Queue = new Queue<Phase>();
            /// <summary>
            /// Done starts true, so a member with no finite clip in progress is never waited on.
            /// </summary>
            internal bool Done = true;
            internal Member(LocalSession s, PlayerSlot p, int rank) {
                Player = p;
                Identity = new ActorPreparation(s, p);
                body = p.Hero;
                handle = p.Handle;
                Rank = rank;
            }
            /// <summary>
            /// True only while the slot still has the same handle and hero object and the session
            /// still counts the slot as current.
            /// </summary>
            internal bool BodyCurrent(LocalSession s) {
                return Player.Handle == handle && ReferenceEquals(Player.Hero, body) && s.IsCurrent(Player);
            }
        }
        /// <summary>
        /// One shared-weakness activation tied to a single source machine and owner. It stays
        /// authoritative only while Current holds, and public entry points check that first.
        /// </summary>
        internal sealed class Run {
            internal readonly LocalSession Session;
            internal readonly Fsm Source;
            internal readonly PlayerSlot Owner;
            private readonly World world;
            private readonly long serial;
            private readonly ActorPreparation identity;
            private readonly WeakActorTargets targets;
            private readonly List<Member> members = new List<Member>();
            private Phase phase;
            private WeakWalkGraph graph;
            private bool walking, closed, ending;
            private int expectedSourceControl;
            internal int SourceControl;
            internal bool SourceControlOwned;
            private double clock;
            internal Run(LocalSession s, Fsm f, PlayerSlot p, World w) {
                Session = s;
                Source = f;
                Owner = p;
                world = w;
                serial = ++w.Serial;
                identity = new ActorPreparation(s, p);
                targets = new WeakActorTargets(w.Engine, p, ActThreeWeakness.AuthoredFall(f));
            }
            /// <summary>
            /// A run stops acting once closed, replaced in the world, detached from the active
            /// session, or when the owner's identity changes.
            /// </summary>
            private bool Current { get { return !closed && ReferenceEquals(world.Current, this) && ReferenceEquals(LocalSession.Active, Session) && Session.Bound && identity.Current; } }
            /// <summary>
            /// Masks a follower's hero as inputless for the length of a native call on that hero;
            /// the returned view undoes it on Dispose. The owner's hero, suspended or obstructed
            /// followers, and non-members get an empty view that does nothing.
            /// </summary>
            internal NativeView BodyView(HeroController hero) {
                if (!Current || ReferenceEquals(hero, Owner.Hero)) return default(NativeView);
                foreach (Member m in members) {
                    if (m.Held && m.Identity.Current && ReferenceEquals(m.Player.Hero, hero) && !m.Player.Suspended && !world.Engine.Obstructed(m.Player, m.Token)) {
                        Member prepared = m;
                        if (prepared.Frame == null)
                            prepared.Frame = new BodyFrame(Session, m.Player, world.Engine);
                        // A frame already linked is inside an outer view, so a nested request gets
                        // an empty view and the outer view alone restores the body.
                        if (m.Frame.Linked) return default(NativeView);
                        m.Frame.Enter();
                        return new NativeView(m.Frame);
                    }
                }
                return default(NativeView);
            }
            internal string DiagnosticPhase {
                get { return serial.ToString() + "/P" + (Owner.Index + 1).ToString() + "/" + Source.ActiveStateName + "/" + ending.ToString() + "/" + walking.ToString(); }
            }
            internal string Describe() {
                List<string> parts = new List<string> {
                    "weak=active serial=" + serial + " owner=P" + (Owner.Index + 1) + " current=" + Current
                    + " root=" + ActorFsmOwnership.Id(Source) + " state=" + Source.ActiveStateName
                    + " ending=" + ending + " walking=" + walking + " controlOwned=" + SourceControlOwned
                    + " expectedControl=" + expectedSourceControl + " sourceControl=" + SourceControl
                    + " phase=" + (phase?.Name ?? "none")
                };
                foreach (Member m in members) parts.Add("P" + (m.Player.Index + 1) + "[identity=" + m.Identity.Current + " held=" + m.Held
                    + " stopped=" + m.Stopped + " done=" + m.Done + " finite=" + m.Finite + " abandoned=" + m.Abandoned + " pending=" + m.Queue.Count + " clip=" + (m.Clip?.name ?? "none")
                    + " callback=" + (m.Callback != null) + " walker=" + (m.Walker != null) + " control=" + m.Control + " animationVersion=" + m.Version + "]");
                return string.Join(";", parts);
            }
            internal bool Ending { get { return ending; } }
            /// <summary>
            /// Returns the owner as the anchor for a joining player only in a calm moment. The run
            /// must not be ending, the owner must be primary, the run must still own control, and
            /// the hero must be grounded and not dead, transitioning, in a hazard or in cutscene
            /// movement.
            /// </summary>
            internal PlayerSlot JoinAnchor() {
                HeroControllerStates states = Owner.Hero.cState;
                if (!Current || ending || !ReferenceEquals(Owner, Session.Primary) ||
                    !OwnsSourceControl || !world.Engine.SourceAlive(Source) || !world.Engine.Available(Owner) || !world.Engine.Grounded(Owner) ||
                    states == null || states.dead || states.transitioning || states.hazardDeath || states.hazardRespawning || states.isInCutsceneMovement)
                    return null;
                return Owner;
            }
            /// <summary>
            /// Predicts the owner's control counter after one more change. ConfirmControl accepts
            /// only that value; for example, counter 4 expects 5.
            /// </summary>
            internal void ExpectControl() { expectedSourceControl = world.Engine.Control(Owner) + 1; }
            internal void ConfirmControl() {
                if (world.Engine.Control(Owner) == expectedSourceControl) { SourceControl = expectedSourceControl; SourceControlOwned = true; }
            }
            /// <summary>
            /// Ownership lasts only while the counter equals the confirmed value. With 5 confirmed,
            /// any later change to 6 makes this false without further bookkeeping.
            /// </summary>
            internal bool OwnsSourceControl { get { return SourceControlOwned && world.Engine.Control(Owner) == SourceControl; } }
            internal bool OwnScript(PlayerSlot p) { return Current && ReferenceEquals(p, Owner) && OwnsSourceControl && walking && members.Exists(m => ReferenceEquals(m.Player, p) && world.Engine.SourceFree(p, m.Token)); }
            /// <summary>
            /// The run may move a follower's body only while it stopped that same body and neither
            /// the version nor the control counter has changed since.
            /// </summary>
            private bool MotionOwned(Member m) { return m.BodyCurrent(Session) && m.Stopped && world.Engine.Version(m.Player) == m.Version && world.Engine.Control(m.Player) == m.Control; }
            /// <summary>
            /// Walker is cleared before Stop so reentrant code sees no walker. When the body is
            /// owned, Halt runs even if Stop throws.
            /// </summary>
            private void StopWalk(Member m, bool owns) { IWeakWalker w = m.Walker; m.Walker = null; if (w != null) { try { w.Stop(owns); } finally { if (owns) world.Engine.Halt(m.Player); } } }
            internal void PrepareWalk(FsmState entered = null) {
                // Bind every target before graph discovery evaluates authored
                // variables, otherwise dynamic state-local targets are absent.
                foreach (FsmState state in Source.States ?? Array.Empty<FsmState>()) targets.Bind(state);
                // The entered state is passed so discovery can include the state that triggered
                // it.
                graph = WeakWalkGraph.Discover(Source, Owner, world.Engine.TargetOwner, entered);
            }
            /// <summary>
            /// Reacts to the owner's machine entering a state. Only the active state of the source
            /// machine counts, and nothing changes once ending.
            /// </summary>
            internal void StateEntered(FsmState state) {
                if (!Current || ending || !ReferenceEquals(state.Fsm, Source) || !ReferenceEquals(Source.ActiveState, state)) return;
                targets.Bind(state);
                // The graph is discovered lazily the first time a state listens for walking, if it
                // was not found when the run opened.
                if (graph == null && WeakWalkGraph.ListensForWalk(state.Actions ?? Array.Empty<FsmStateAction>())) PrepareWalk(state);
                // Graph membership decides walking when a graph exists; otherwise WalkPhase judges
                // from the state and the current walking flag. Nothing happens unless walking
                // flips.
                bool next = graph?.Contains(state) ?? WeakWalkGraph.WalkPhase(state, walking);
                if (next == walking) return;
                walking = next;
                tk2dSpriteAnimationClip clip = world.Engine.Clip(Owner, "Weak Walk");
                // Walk phases use the owner's Weak Walk clip for timing. An unusable clip yields a
                // null phase, and followers then get native input instead of a walker.
                Phase walkPhase = clip != null && clip.fps > 0f && clip.frames != null && clip.frames.Length > 0
                    ? new Phase(clip, clock, null, world.Engine.Frame(), next ? 1 : 2)
                    : null;
                phase = walkPhase;
                foreach (Member m in members) if (!ReferenceEquals(m.Player, Owner)) {
                    if (next) {
                        // Starting a walk discards pending clip phases and any completion
                        // callback, so the follower does not wait on a clip that will no longer
                        // finish.
                        m.Queue.Clear(); Detach(m); m.Finite = false; m.Done = true;
                        if (graph == null || walkPhase == null) YieldWalk(m);
                        else if (!m.Abandoned) m.Queue.Enqueue(walkPhase);
                    } else if (m.NativeWalk) {
                        // A follower handed native input during walking is held again once walking
                        // ends, if it is still present.
                        m.NativeWalk = false; m.Abandoned = false;
                        if (m.Identity.Current && world.Engine.Available(m.Player)) Acquire(m);
                    } else if (walkPhase != null && !m.Abandoned) m.Queue.Enqueue(walkPhase);
                }
                Trace(next ? "native walking admitted" : "native walking ended", Owner);
            }
            /// <summary>
            /// Releases the hold and gives the follower its own input while the owner walks in a
            /// way the run cannot replay.
            /// </summary>
            private void YieldWalk(Member m) {
                Release(m); m.NativeWalk = true; m.Abandoned = false; m.Done = true; m.Finite = false;
                Trace("guest input returned during unsupported native walk", m.Player);
            }
            /// <summary>
            /// True while the owner walks under the run's control, or while the owner never
            /// relinquished control. Every member must be able to travel: suspended players pass,
            /// the owner needs a free source, and followers need a walker or native walk and must
            /// be neither abandoned nor obstructed.
            /// </summary>
            internal bool ReadyForTravel { get {
                return Current && walking && !ending && (OwnsSourceControl || !Owner.Hero.controlReqlinquished) && members.TrueForAll(m => m.Player.Suspended ||
                    (ReferenceEquals(m.Player, Owner) ? world.Engine.SourceFree(m.Player, m.Token) :
                     (m.Walker != null || m.NativeWalk) && !m.Abandoned && !world.Engine.Obstructed(m.Player, m.Token)));
            } }
            internal bool Participant(PlayerSlot p) {
                return ReadyForTravel && !p.Down && !p.Suspended && members.Exists(m => ReferenceEquals(m.Player, p) && m.Identity.Current);
            }
            /// <summary>
            /// Lets the owner's authored actions proceed while the run holds control, or during
            /// ending once the owner has control back. This applies only to actions from the run's
            /// source root and only outside walk-graph states.
            /// </summary>
            internal bool Authored(PlayerSlot p, Fsm origin) { return Current && ReferenceEquals(p, Owner) && (OwnsSourceControl || (ending && !Owner.Hero.controlReqlinquished)) && ReferenceEquals(SceneHeroBindings.WeakRoot(origin), Source) && !graphContainsSource(); }
            private bool graphContainsSource() { return graph?.Contains(Source.ActiveState) ?? false; }
            /// <summary>
            /// Every current, available slot becomes a member, the owner included. Sorting by Order
            /// fixes each member's Rank for staggering.
            /// </summary>
            internal void Acquire() {
                List<PlayerSlot> players = new List<PlayerSlot>();
                foreach (PlayerSlot p in Session.Slots) if (Session.IsCurrent(p) && world.Engine.Available(p)) players.Add(p);
                players.Sort((a, b) => Order(a).CompareTo(Order(b)));
                foreach (PlayerSlot p in players) members.Add(new Member(Session, p, members.Count));
                foreach (Member m in members) Acquire(m);
            }
            /// <summary>
            /// A per-run hash of the player's identity bytes, seeded by the run serial. Rank order
            /// is stable within a run but differs between runs, so the same player is not always
            /// delayed most.
            /// </summary>
            private uint Order(PlayerSlot p) {
                uint value = (uint)serial * 2654435761u;
                foreach (byte b in p.Identity.ToByteArray()) value = (value ^ b) * 16777619u;
                return value;
            }
            /// <summary>
            /// A late joiner during unsupported walking gets native input at once. Otherwise it is
            /// held and sent the latest phase so it catches up.
            /// </summary>
            private void Enroll(PlayerSlot p) { Member m = new Member(Session, p, members.Count); members.Add(m); if (walking && (graph == null || phase == null) && !ReferenceEquals(p, Owner)) m.NativeWalk = true; else { Acquire(m); if (phase != null && !ReferenceEquals(p, Owner)) m.Queue.Enqueue(phase); } }
            /// <summary>
            /// Checks before and after adding the hold, because the add runs inside the player's
            /// native context and may change session or identity state. Either failure throws, and
            /// callers close the run.
            /// </summary>
            private void Acquire(Member m) {
                if (!m.Identity.Current || !identity.Current || !world.Engine.Available(m.Player) || !ReferenceEquals(LocalSession.Active, Session) || !Session.Bound) throw new InvalidOperationException("Shared weak participant changed during admission.");
                using (NativeContext.Lease native = Session.Context.Enter(m.Player, false)) { m.Held = true; world.Engine.Add(m.Player, m.Token); }
                if (!m.Identity.Current || !identity.Current || !ReferenceEquals(LocalSession.Active, Session) || !Session.Bound) throw new InvalidOperationException("Shared weak admission was interrupted.");
                Trace("member acquired", m.Player);
            }
            internal void Joined(PlayerSlot p) { if (Current && Session.IsCurrent(p) && world.Engine.Available(p) && !members.Exists(m => ReferenceEquals(m.Player, p) && m.Identity.Current)) Enroll(p); }
            /// <summary>
            /// Queues a weak clip seen on the owner for every active follower. Walk-graph states
            /// are skipped because walkers handle them, and clips with no frames or a non-finite or
            /// non-positive fps are ignored.
            /// </summary>
            internal void Present(tk2dSpriteAnimationClip clip, FsmStateAction action) {
                if (graph != null && graph.Contains(action?.State)) return;
                if (!Current || !SharedWeakness.WeakClip(clip.name) || clip.frames == null || clip.frames.Length == 0 || clip.fps <= 0f || float.IsNaN(clip.fps) || float.IsInfinity(clip.fps)) return;
                // StartingAction and Played can both report the same action; this check keeps a
                // second report from queueing a duplicate.
                if (phase != null && phase.Name == clip.name && ReferenceEquals(phase.Action, action) && ReferenceEquals(phase.State, action?.State)) return;
                phase = new Phase(clip, clock, action, world.Engine.Frame(), 0);
                foreach (Member m in members) if (!ReferenceEquals(m.Player, Owner) && !m.Abandoned && !m.NativeWalk) m.Queue.Enqueue(phase);
                Trace("phase queued " + clip.name, Owner);
            }
            /// <summary>
            /// Estimates how long followers still need. For each member it adds the full duration
            /// of an unfinished once clip and each queued Kind 0 clip looked up on that member's
            /// own body, then takes the longest and adds 0.5 s. For example, 0.5 s playing plus 1.0
            /// s queued gives 2.0.
            /// </summary>
            internal double RecoveryWindow() {
                double longest = 0.0;
                foreach (Member m in members) {
                    double member = 0.0;
                    if (m.Finite && !m.Done) member += ClipDuration(m.Clip);
                    using (NativeContext.Lease native = Session.Context.Enter(m.Player, false))
                        foreach (Phase p in m.Queue) if (p.Kind == 0) member += ClipDuration(world.Engine.Clip(m.Player, p.Name));
                    longest = Math.Max(longest, member);
                }
                return longest + 0.5;
            }
            /// <summary>
            /// Only marks the run as ending; Tick closes it after followers finish what they
            /// queued.
            /// </summary>
            internal void End() { if (Current && !ending) { ending = true; Trace("native owner returned control; waiting for body presentation", Owner); } }
            /// <summary>
            /// Per-frame driver. It closes when the source or owner is gone, prunes and enrolls
            /// members, handles interruptions, advances the clock when advancing, dispatches due
            /// phases, updates walkers, and closes an ending run once followers are idle.
            /// </summary>
            internal void Tick(double delta, bool advancing) {
                if (!Current || !world.Engine.SourceAlive(Source) || !world.Engine.Available(Owner)) { Close(); return; }
                // The loop runs backwards so RemoveAt does not skip entries.
                for (int i = members.Count - 1; i >= 0; i--) {
                    Member m = members[i];
                    if (m.Identity.Current && world.Engine.Available(m.Player)) {
                        // A version or control change, or a destroyed sprite, means something else
                        // now drives the body. The walker stops without halting and nothing is
                        // resumed, since the run no longer owns that motion.
                        if (m.Stopped && (world.Engine.Version(m.Player) != m.Version || world.Engine.Control(m.Player) != m.Control || m.Sprite != null && !world.Engine.SpriteAlive(m.Sprite))) {
                            using (NativeContext.Lease native = Session.Context.Enter(m.Player, false)) { StopWalk(m, false); m.Stopped = false; m.Abandoned = true; m.Queue.Clear(); Detach(m); m.Done = true; }
                        }
                    } else { Release(m); members.RemoveAt(i); }
                }
                foreach (PlayerSlot p in Session.Slots) if (Session.IsCurrent(p) && world.Engine.Available(p) && !members.Exists(m => ReferenceEquals(m.Player, p) && m.Identity.Current)) Enroll(p);
                foreach (Member m in members) if (!ReferenceEquals(m.Player, Owner) && !m.Player.Suspended && !m.NativeWalk) {
                    if (m.Walker != null && world.Engine.Obstructed(m.Player, m.Token)) {
                        // An obstruction interrupts a walker. Motion is resumed only if still
                        // owned, and the follower is abandoned with its queue cleared.
                        using (NativeContext.Lease native = Session.Context.Enter(m.Player, false)) { StopWalk(m, false); if (MotionOwned(m)) world.Engine.Resume(m.Player, m.Version); m.Stopped = false; m.Abandoned = true; m.Queue.Clear(); Detach(m); Trace("body yielded to native interruption", m.Player); }
                    }
                    // An abandoned follower that becomes compatible again during walking rejoins
                    // through a fresh walk-start phase at the current clock.
                    if (advancing && m.Abandoned && walking && world.Engine.Compatible(m.Player, m.Token) && phase != null) {
                        m.Abandoned = false;
                        m.Queue.Enqueue(new Phase(world.Engine.Clip(Owner, "Weak Walk"), clock, null, world.Engine.Frame(), 1));
                    }
                }
                // The clock moves only on finite positive deltas, at most 0.1 s per tick, so a
                // long stall cannot fire many phases at once.
                if (advancing && delta > 0.0 && !double.IsNaN(delta) && !double.IsInfinity(delta)) clock += Math.Min(delta, 0.1);
                if (advancing) foreach (Member m in members.ToArray()) {
                    // Play and walker creation run native code that may close the run, so the
                    // check repeats for each member.
                    if (!Current) return;
                    if (m.Player.Suspended || m.NativeWalk || m.Abandoned || m.Queue.Count == 0) continue;
                    if (m.Finite && !m.Done) continue;
                    Phase next = m.Queue.Peek();
                    // Due time is At plus 1 to Buckets clip frames chosen by rank. At 12 fps with
                    // 3 buckets, ranks 0, 1 and 2 wait 0.083, 0.167 and 0.25 s, and rank 3 wraps
                    // back to 0.083.
                    double due = next.At + (1 + m.Rank % next.Buckets) * next.Frame;
                    // A phase never fires on the engine frame that created it, and an unstopped
                    // body must first be compatible.
                    if (world.Engine.Frame() == next.CreatedFrame || clock + 0.00000001 < due || !m.Stopped && !world.Engine.Compatible(m.Player, m.Token)) continue;
                    // A walk end waits until the follower lands: the walker stops but the phase
                    // stays queued.
                    if (next.Kind == 2 && !world.Engine.Grounded(m.Player)) {
                        using (NativeContext.Lease native = Session.Context.Enter(m.Player, false)) { StopWalk(m, MotionOwned(m)); }
                        continue;
                    }
                    m.Queue.Dequeue();
                    // Walk start with a graph stops the body once, snapshotting version and
                    // control, then starts a walker whose guard fails as soon as ownership or
                    // eligibility changes.
                    if (next.Kind == 1 && graph != null) {
                        using (NativeContext.Lease native = Session.Context.Enter(m.Player, false)) {
                            if (!m.Stopped) { world.Engine.Stop(m.Player); m.Version = world.Engine.Version(m.Player); m.Control = world.Engine.Control(m.Player); m.Stopped = true; }
                            Detach(m); m.Finite = false; m.Done = true; StopWalk(m, MotionOwned(m));
                            // If the walker cannot start, the follower gets native input instead
                            // of failing the run.
                            try { m.Walker = world.Engine.Walk(graph, Session, m.Player, () => Current && m.Identity.Current && MotionOwned(m) && !m.Player.Suspended && !m.Player.WaitingForExit && !world.Engine.Obstructed(m.Player, m.Token)); }
                            catch (Exception exception) { Trace("private walking unavailable: " + exception.GetBaseException().Message, m.Player); YieldWalk(m); continue; }
                            Trace("private native walking started", m.Player);
                        }
                        continue;
                    }
                    // A walk end just stops the walker and clears the finite wait.
                    if (next.Kind == 2) {
                        using (NativeContext.Lease native = Session.Context.Enter(m.Player, false)) { StopWalk(m, MotionOwned(m)); m.Finite = false; m.Done = true; }
                        continue;
                    }
                    // Kind 0 phases, and walk-start phases when no graph exists, are played as
                    // clips on the follower's sprite.
                    Play(m, next);
                }
                if (advancing) foreach (Member m in members) if (m.Walker != null && !m.Player.Suspended && !m.Player.WaitingForExit && !m.Abandoned) using (NativeContext.Lease native = Session.Context.Enter(m.Player, false)) { m.Walker.Update(); }
                // The owner, suspended players and abandoned followers never hold up closing.
                if (ending && members.TrueForAll(m => ReferenceEquals(m.Player, Owner) || m.Player.Suspended || m.Abandoned || (m.Queue.Count == 0 && (!m.Finite || m.Done)))) Close();
            }
            /// <summary>
            /// Physics step for walkers, guarded by the same conditions as the walker's own
            /// predicate.
            /// </summary>
            internal void FixedUpdate() { if (!Current) return; foreach (Member m in members) if (m.Walker != null && m.Identity.Current && MotionOwned(m) && !m.Player.Suspended && !m.Player.WaitingForExit && !world.Engine.Obstructed(m.Player, m.Token)) using (NativeContext.Lease native = Session.Context.Enter(m.Player, false)) { m.Walker.FixedUpdate(); } }
            /// <summary>
            /// Plays the clip with the phase's name from the follower's own animation library. A
            /// missing sprite or clip throws, and Tick's caller then closes the run.
            /// </summary>
            private void Play(Member m, Phase next) {
                using (NativeContext.Lease native = Session.Context.Enter(m.Player, false)) {
                    StopWalk(m, MotionOwned(m));
                    if (!m.Stopped) { world.Engine.Stop(m.Player); m.Version = world.Engine.Version(m.Player); m.Control = world.Engine.Control(m.Player); m.Stopped = true; }
                    world.Engine.Halt(m.Player); Detach(m); m.Sprite = world.Engine.Sprite(m.Player); m.Clip = world.Engine.Clip(m.Player, next.Name);
                    if (m.Sprite == null || m.Clip == null) throw new InvalidOperationException("Missing native weak presentation: P" + (m.Player.Index + 1) + " " + next.Name);
                    tk2dSpriteAnimator sprite = m.Sprite; tk2dSpriteAnimationClip clip = m.Clip; object entry = new object();
                    // A fresh entry object per play lets stale completion callbacks from earlier
                    // plays recognise themselves and do nothing.
                    m.Entry = entry; m.Finite = clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once; m.Done = false;
                    // Marks Done only for this exact play, sprite and clip, and only while the
                    // body's version and control still match the snapshot.
                    m.Callback = (a, c) => { if (Current && m.Identity.Current && ReferenceEquals(m.Entry, entry) && ReferenceEquals(a, sprite) && ReferenceEquals(c, clip) && ReferenceEquals(m.Clip, clip) && world.Engine.Version(m.Player) == m.Version && world.Engine.Control(m.Player) == m.Control) { m.Done = true; Trace("body clip complete " + clip.name, m.Player); } };
                    sprite.AnimationCompleted += m.Callback;
                    // While presenting is set, the Played hook ignores this playback, so a
                    // follower's clip is never queued back as a new phase. The previous value is
                    // restored for nested calls.
                    bool was = presenting; presenting = true;
                    try { world.Engine.Play(sprite, clip); } finally { presenting = was; }
                    Trace("body clip started " + clip.name, m.Player);
                }
            }
            private static void Detach(Member m) { m.Entry = null; if (m.Sprite != null && m.Callback != null) m.Sprite.AnimationCompleted -= m.Callback; m.Callback = null; }
            /// <summary>
            /// Always drops the callback and the queue. Engine cleanup runs only while the same
            /// body is still current. Each cleanup step is attempted even if an earlier one throws,
            /// and the errors are rethrown together.
            /// </summary>
            private void Release(Member m) {
                Detach(m); m.Queue.Clear();
                if (!m.BodyCurrent(Session)) return;
                using (NativeContext.Lease native = Session.Context.Enter(m.Player, false)) { RoutineErrors errors = new RoutineErrors(); try { StopWalk(m, MotionOwned(m)); } catch (Exception exception) { errors.Add(exception); } if (m.Held) { m.Held = false; try { world.Engine.Remove(m.Player, m.Token); } catch (Exception exception) { errors.Add(exception); } } if (m.Stopped && world.Engine.Available(m.Player) && world.Engine.Version(m.Player) == m.Version && world.Engine.Control(m.Player) == m.Control) try { world.Engine.Resume(m.Player, m.Version); } catch (Exception exception) { errors.Add(exception); } m.Stopped = false; errors.Throw("Shared weak body cleanup failed."); }
            }
            /// <summary>
            /// The owner leaving closes the whole run; any other player is released and removed.
            /// </summary>
            internal void Retire(PlayerSlot p) {
                if (ReferenceEquals(p, Owner)) { Close(); return; }
                for (int i = members.Count - 1; i >= 0; i--) if (ReferenceEquals(members[i].Player, p)) { Release(members[i]); members.RemoveAt(i); }
            }
            /// <summary>
            /// Idempotent. It releases every member while collecting errors, and it clears
            /// world.Current only if it still points here, so closing a replaced run leaves its
            /// successor in place.
            /// </summary>
            internal void Close() {
                if (closed) return; closed = true;
                RoutineErrors errors = new RoutineErrors(); foreach (Member m in members) try { Release(m); } catch (Exception exception) { errors.Add(exception); }
                members.Clear(); targets.Dispose(); if (ReferenceEquals(world.Current, this)) world.Current = null; Trace("closed; no native story callback replayed", Owner); errors.Throw("Shared weak event cleanup failed.");
            }
            private void Trace(string text, PlayerSlot p) { Session.Trace?.Record("shared-weakness", text + " activation=" + serial + " fsm=" + Source.Name + " generation=" + p.Handle.Generation, p.Index + 1); }
            /// <summary>
            /// Only once clips have a duration: frames divided by fps, so 18 frames at 12 fps gives
            /// 1.5 s. Looping or invalid clips count as 0.
            /// </summary>
            internal static double ClipDuration(tk2dSpriteAnimationClip clip) { return clip == null || !(clip.fps > 0f) || clip.frames == null || clip.wrapMode != tk2dSpriteAnimationClip.WrapMode.Once ? 0.0 : (double)clip.frames.Length / (double)clip.fps; }
        }
        /// <summary>
        /// Temporarily marks a follower's hero as having relinquished control with no input. The
        /// previous values and the control counter are saved so they can be restored.
        /// </summary>
        internal sealed class BodyFrame {
            private readonly LocalSession session;
            private readonly PlayerSlot player;
            private readonly WeaknessBackend engine;
            private HeroController body;
            private Core.ActorHandle handle;
            private bool control;
            private ActorStates state;
            private int version;
            internal BodyFrame Previous;
            internal bool Linked, Applied;
            internal int Serial;
            internal BodyFrame(LocalSession s, PlayerSlot p, WeaknessBackend e) { session = s; player = p; engine = e; }
            /// <summary>
            /// Pushes this frame onto the thread's frame chain and bumps Serial, so views from
            /// earlier entries become stale.
            /// </summary>
            internal void Enter() {
                body = player.Hero; handle = player.Handle; version = engine.Control(player); control = body.controlReqlinquished; state = body.hero_state;
                Previous = currentFrame; currentFrame = this; Linked = Applied = true; Serial++;
                body.controlReqlinquished = true; body.hero_state = ActorStates.no_input;
            }
            internal void Unmask() {
                if (!Applied) return; Applied = false;
                // Each value is restored only if the body, handle and control counter are
                // unchanged and the value still shows the mask; otherwise a change made during the
                // native call is kept.
                if (player.Handle == handle && ReferenceEquals(player.Hero, body) && session.IsCurrent(player) && engine.Control(player) == version && body.controlReqlinquished) body.controlReqlinquished = control;
                if (player.Handle == handle && ReferenceEquals(player.Hero, body) && session.IsCurrent(player) && engine.Control(player) == version && body.hero_state == ActorStates.no_input) body.hero_state = state;
            }
            /// <summary>
            /// Pops the frame only if it is on top. Previous and Linked are reset even when Unmask
            /// throws.
            /// </summary>
            internal void Exit() { try { Unmask(); } finally { if (ReferenceEquals(currentFrame, this)) currentFrame = Previous; Previous = null; Linked = false; } }
            internal bool Targets(HeroController hero) { return ReferenceEquals(body, hero); }
        }
        /// <summary>
        /// Dispose exits the frame only if it is still linked under the same Serial. A default view
        /// has no frame and does nothing.
        /// </summary>
        internal readonly struct NativeView : IDisposable {
            private readonly BodyFrame frame; private readonly int serial;
            internal NativeView(BodyFrame frame) { this.frame = frame; serial = frame.Serial; }
            public void Dispose() { if (frame != null && frame.Linked && frame.Serial == serial) frame.Exit(); }
        }
        /// <summary>
        /// Thread-static so masking and presentation flags on one thread never affect another.
        /// </summary>
        [ThreadStatic] private static bool presenting;
        [ThreadStatic] private static BodyFrame currentFrame;
        internal static NativeView BodyView(LocalSession s, HeroController hero) { World w; Run r; return worlds.TryGetValue(s, out w) && (r = w.Current) != null ? r.BodyView(hero) : default(NativeView); }
        /// <summary>
        /// Called before native control code touches a hero. It restores every masked frame for
        /// that hero through the whole chain, so the native code reads real control values.
        /// </summary>
        internal static void BeforeNativeControl(HeroController hero) { for (BodyFrame item = currentFrame; item != null; item = item.Previous) if (item.Targets(hero)) item.Unmask(); }
        /// <summary>
        /// Returns the current run as a stamp only when it belongs to the given root; the other
        /// Recovery calls act only while that stamp is still current.
        /// </summary>
        internal static Run RecoveryStamp(LocalSession s, Fsm root) { World w; Run r; return worlds.TryGetValue(s, out w) && (r = w.Current) != null && ReferenceEquals(r.Source, root) ? r : null; }
        internal static bool RecoveryPending(LocalSession s, Run stamp) { World w; return stamp != null && worlds.TryGetValue(s, out w) && ReferenceEquals(w.Current, stamp); }
        internal static void RecoveryEnd(LocalSession s, Run stamp) { if (RecoveryPending(s, stamp)) stamp.End(); }
        internal static void RecoveryClose(LocalSession s, Run stamp) { if (RecoveryPending(s, stamp)) stamp.Close(); }
        internal static void UseBackend(LocalSession s, WeaknessBackend backend) { worlds.GetOrCreateValue(s).Engine = backend; }
        internal static bool Active(LocalSession s) { World w; return s != null && worlds.TryGetValue(s, out w) && w.Current != null; }
        internal static string DiagnosticPhase(LocalSession s) { World w; Run r; return worlds.TryGetValue(s, out w) && (r = w.Current) != null ? r.DiagnosticPhase : "weak=none"; }
        internal static string Describe(LocalSession s) { World w; Run r; return worlds.TryGetValue(s, out w) && (r = w.Current) != null ? r.Describe() : "weak=none"; }
        internal static bool WeakClip(string name) { return name == "Weakened Stun" || name == "Weak Walk" || name == "Weak Fall" || name == "Weakened Stun End" || name == "Weak Rise To Idle" || name == "Taunt CollapseHit"; }
        /// <summary>
        /// True once at least two slots have requested to play.
        /// </summary>
        internal static bool RequestedParty(LocalSession s) { int count = 0; foreach (PlayerSlot p in s.Slots) if (p.Requested) if (++count == 2) return true; return false; }
        internal static PlayerSlot JoinAnchor(LocalSession s, PlayerSlot player) {
            // Only a requested, connected player that is not yet ready or initializing, not
            // suspended or down, and has no error can get an anchor.
            if (player.Ready || player.Initializing || !player.Requested || !player.Connected || player.Suspended || player.Down || player.Error.Length != 0) return null;
            World w; Run r; return worlds.TryGetValue(s, out w) && (r = w.Current) != null ? r.JoinAnchor() : null;
        }
        /// <summary>
        /// Entry point for the hero's control methods. It acts only in a bound session with a party
        /// and only when the hero resolves to the owner of the source's weak root.
        /// </summary>
        internal static void Boundary(LocalSession s, HeroController hero, string method, Fsm source) {
            if (!s.Bound || !RequestedParty(s) || source == null) return;
            Fsm origin = SceneHeroBindings.WeakRoot(source); PlayerSlot owner;
            if (origin == null || !ActorFsmOwnership.TryOwner(s, origin, out owner) || owner == null) return;
            World w = worlds.GetOrCreateValue(s); if (!ReferenceEquals(w.Engine.Resolve(hero), owner) || !w.Engine.Available(owner)) return;
            // RegainControl ends the matching run but leaves closing to Tick.
            if (method == "RegainControl") { Run ended = w.Current; if (ended != null && ReferenceEquals(ended.Source, origin) && ReferenceEquals(ended.Owner, owner)) ended.End(); return; }
            if (!method.StartsWith("RelinquishControl", StringComparison.Ordinal)) return;
            Run current = w.Current;
            // A repeated relinquish inside the same run only expects one more control change.
            if (current != null && ReferenceEquals(current.Source, origin) && !current.Ending) { current.ExpectControl(); return; }
            Run previous = current, created = new Run(s, origin, owner, w);
            // The new run becomes current before the previous one closes, and PrepareWalk and
            // ExpectControl come last. On failure the new run is closed, unset if still current,
            // and the error rethrown, combined with any cleanup error.
            try { created.Acquire(); w.Current = created; if (s.Transitions?.Pending == true) s.Transitions.CancelAll(); previous?.Close(); created.PrepareWalk(); created.ExpectControl(); }
            catch (Exception exception) { try { created.Close(); } catch (Exception cleanup) { throw RoutineErrors.Join("Shared weak admission and cleanup failed.", exception, cleanup); } finally { if (ReferenceEquals(w.Current, created)) w.Current = null; } throw; }
        }
        internal static void ConfirmControl(LocalSession s, HeroController hero, Fsm origin) {
            World w; Run r; if (worlds.TryGetValue(s, out w) && (r = w.Current) != null && ReferenceEquals(w.Engine.Resolve(hero), r.Owner) && ReferenceEquals(SceneHeroBindings.WeakRoot(origin), r.Source)) r.ConfirmControl();
        }
        internal static void StateEntered(LocalSession s, FsmState state) {
            World w; Run r; if (!worlds.TryGetValue(s, out w) || (r = w.Current) == null) return;
            try { r.StateEntered(state); }
            catch (Exception exception) { try { r.Close(); } catch (Exception cleanup) { throw RoutineErrors.Join("Shared weak phase and cleanup failed.", exception, cleanup); } throw; }
        }
        internal static void FixedTick(LocalSession s) { World w; Run r; if (!worlds.TryGetValue(s, out w) || (r = w.Current) == null) return; try { r.FixedUpdate(); } catch (Exception exception) { try { r.Close(); } catch (Exception cleanup) { throw RoutineErrors.Join("Shared weak physics and cleanup failed.", exception, cleanup); } throw; } }
        /// <summary>
        /// Blocks while any run is active unless it is the permitted stamp.
        /// </summary>
        internal static bool Blocks(LocalSession s, Run permit = null) { return Active(s) && !Matches(s, permit); }
        internal static bool ReadyForTravel(LocalSession s) { World w; return worlds.TryGetValue(s, out w) && w.Current?.ReadyForTravel == true; }
        internal static bool ExitParticipant(LocalSession s, PlayerSlot p) { World w; return worlds.TryGetValue(s, out w) && w.Current?.Participant(p) == true; }
        internal static bool OwnScript(LocalSession s, PlayerSlot p) { World w; return worlds.TryGetValue(s, out w) && w.Current?.OwnScript(p) == true; }
        /// <summary>
        /// Nothing is authored during target selection. The origin state must be the active state
        /// of its machine.
        /// </summary>
        internal static Run Authored(LocalSession s, PlayerSlot p) { if (s.Context.IsTargetSelection) return null; FsmState state = FsmOrigins.Action?.State ?? FsmOrigins.State; if (state == null || !ReferenceEquals(state.Fsm.ActiveState, state)) return null; Fsm fsm = state.Fsm; World w; return worlds.TryGetValue(s, out w) && w.Current != null && w.Current.Authored(p, fsm) ? w.Current : null; }
        internal static Run TravelStamp(LocalSession s) { World w; return worlds.TryGetValue(s, out w) && w.Current?.ReadyForTravel == true ? w.Current : null; }
        internal static bool Matches(LocalSession s, Run stamp) { World w; return stamp != null && worlds.TryGetValue(s, out w) && ReferenceEquals(w.Current, stamp); }
        /// <summary>
        /// Forwards clips played on the owner's sprite by an action in the source root's active
        /// state.
        /// </summary>
        internal static void Played(LocalSession s, tk2dSpriteAnimator sprite, tk2dSpriteAnimationClip clip, FsmStateAction action) { World w; Run r; if (!presenting && worlds.TryGetValue(s, out w) && (r = w.Current) != null && action?.Fsm != null && ReferenceEquals(action.Fsm.ActiveState, action.State) && ReferenceEquals(SceneHeroBindings.WeakRoot(action.Fsm), r.Source) && ReferenceEquals(w.Engine.SpriteOwner(sprite), r.Owner)) r.Present(clip, action); }
        internal static void StartingAction(LocalSession s, FsmStateAction action) {
            World w; Run r; if (!worlds.TryGetValue(s, out w) || (r = w.Current) == null || action.Fsm == null || !ReferenceEquals(action.Fsm.ActiveState, action.State) || !ReferenceEquals(SceneHeroBindings.WeakRoot(action.Fsm), r.Source)) return;
            // Reads the clip name from the three event-playing animation actions; any other action
            // type yields null and is ignored.
            string name = action is HutongGames.PlayMaker.Actions.Tk2dPlayAnimationWithEvents ? ((HutongGames.PlayMaker.Actions.Tk2dPlayAnimationWithEvents)action).clipName?.Value : action is HutongGames.PlayMaker.Actions.Tk2dPlayAnimationWithEventsV2 ? ((HutongGames.PlayMaker.Actions.Tk2dPlayAnimationWithEventsV2)action).clipName?.Value : action is HutongGames.PlayMaker.Actions.Tk2dPlayAnimationWithEventsV3 ? ((HutongGames.PlayMaker.Actions.Tk2dPlayAnimationWithEventsV3)action).clipName?.Value : null;
            // The action must target the owner's animation, and the clip is looked up on the
            // owner. Present's duplicate check stops the later Played report from queueing it
            // again.
            if (name == null || !WeakClip(name) || !ReferenceEquals(w.Engine.TargetOwner(SceneHeroBindings.AnimationTarget(action)), r.Owner)) return;
            try { tk2dSpriteAnimationClip clip = w.Engine.Clip(r.Owner, name); if (clip != null) r.Present(clip, action); } catch (Exception exception) { try { r.Close(); } catch (Exception cleanup) { throw RoutineErrors.Join("Shared weak action preparation and cleanup failed.", exception, cleanup); } throw; }
        }
        internal static void Tick(LocalSession s, double delta, bool advancing) { World w; Run r; if (!worlds.TryGetValue(s, out w) || (r = w.Current) == null) return; try { r.Tick(delta, advancing); } catch (Exception exception) { try { r.Close(); } catch (Exception cleanup) { throw RoutineErrors.Join("Shared weak presentation and cleanup failed.", exception, cleanup); } throw; } }
        internal static void Retire(LocalSession s, PlayerSlot p) { World w; Run r; if (worlds.TryGetValue(s, out w) && (r = w.Current) != null) r.Retire(p); }
        internal static void Joined(LocalSession s, PlayerSlot p) { World w; Run r; if (!worlds.TryGetValue(s, out w) || (r = w.Current) == null) return; try { r.Joined(p); } catch (Exception exception) { try { r.Close(); } catch (Exception cleanup) { throw RoutineErrors.Join("Shared weak rejoin and cleanup failed.", exception, cleanup); } throw; } }
        internal static void Clear(LocalSession s) { World w; Run r; if (worlds.TryGetValue(s, out w) && (r = w.Current) != null) r.Close(); }
        /// <summary>
        /// Closes the run when a machine under the same weak root fails.
        /// </summary>
        internal static void Failed(LocalSession s, Fsm fsm) { World w; Run r; if (s != null && fsm != null && worlds.TryGetValue(s, out w) && (r = w.Current) != null && ReferenceEquals(SceneHeroBindings.WeakRoot(fsm), r.Source)) r.Close(); }
    }
}
