/*
 * Gathers a local party into a battle arena before its gates lock, then keeps members inside while
 * the fight stays locked. Wrap puts each native battle coroutine inside a Run enumerator. The
 * Run's first MoveNext calls Gather to move eligible teammates onto landings near an anchor
 * already inside the entry region, holding the native routine for at most about 1.25 seconds of
 * accumulated frame time. Once the native routine reports fighting, the host is registered in
 * `locked`. Gate and scripted-boss signals enter through BeforeNativeGate, BeforeAuthoredGate,
 * BeforeSilkChallenge, ObserveScripted and BeforeScriptedGate. Tick periodically runs
 * RegroupLocked for locked hosts, and the shared `gathering` flag stops these paths from nesting.
 * NativeBackend builds Volume objects from BattleScene colliders, camera lock areas, gate walls
 * and boss positions, and Move performs the teleport with a partial rollback.
 */
using HarmonyLib;
using InControl;
using Cyrorix.Silksong.Core;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using static Cyrorix.Silksong.Core.PartyMath;

namespace Cyrorix.Silksong.Native {
internal sealed class PartyArenas {
    /// <summary>
    /// Top of a per-thread stack of open contact scopes, linked through Contact.Previous. Each
    /// thread sees its own top, and Source reads it to find which player caused a hit on a host.
    /// </summary>
    [ThreadStatic] private static Contact contact;
    /// <summary>
    /// Handle returned by EnterContact. Disposing it pops its Contact only when that Contact is the
    /// current top, so nested scopes must close in reverse order. A default lease holds no Contact
    /// and disposes as a no-op, and a second Dispose returns early through Ended.
    /// </summary>
    internal readonly struct ContactLease : IDisposable {
        private readonly Contact value;
        private ContactLease(Contact value) { this.value = value; }
        public void Dispose() {
            if (value == null) return;
            // The stack is thread-static, so a lease disposed on another thread would see a
            // different top. That case throws instead.
            if (value.Thread != System.Threading.Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Battle contact scope is main-thread only.");
            if (value.Ended) return;
            // Closing an outer scope while an inner one is still open throws, and the stack is
            // left unchanged.
            if (!ReferenceEquals(contact, value))
                throw new InvalidOperationException("Battle contacts must close in reverse order.");
            value.Ended = true;
            contact = value.Previous;
        }
        /// <summary>
        /// The assignment inside the argument pushes the new Contact as the thread's top, with the
        /// previous top linked as Previous, and the same object goes into the lease.
        /// </summary>
        internal static ContactLease Enter(LocalSession s, object host, PlayerSlot p, object collider)
            => new ContactLease(contact = new Contact(s, host, p, collider, contact));
    }
    private sealed class Contact {
        internal readonly LocalSession Session;
        internal readonly object Host;
        internal readonly object Collider;
        internal readonly PlayerSlot Player;
        /// <summary>
        /// Captured when the scope opens. Source returns the player only while this preparation's
        /// Current still holds, so a slot reassigned during the scope yields null.
        /// </summary>
        internal readonly ActorPreparation Identity;
        internal readonly Contact Previous;
        internal bool Ended;
        internal readonly int Thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        internal Contact(LocalSession s, object host, PlayerSlot p, object collider, Contact previous) {
            Session = s; Host = host; Player = p; Collider = collider;
            Identity = new ActorPreparation(s, p); Previous = previous;
        }
    }
    internal static ContactLease EnterContact(LocalSession s, object host, PlayerSlot p, object collider)
        => ContactLease.Enter(s, host, p, collider);
    /// <summary>
    /// Returns the player of the innermost open contact only when every recorded detail still
    /// matches the call. That means the same active session, the same host by reference, the same
    /// collider as ContactOrigin.Current, and the session context's current player. The context
    /// must also not be in target selection, and the captured preparation must still be current.
    /// Any mismatch, or no open scope, gives null.
    /// </summary>
    internal static PlayerSlot Source(LocalSession s, object host) {
        var c = contact;
        return c == null || c.Ended || !ReferenceEquals(LocalSession.Active, s)
            || !ReferenceEquals(c.Session, s) || c.Host != host || !ReferenceEquals(ContactOrigin.Current, c.Collider)
            || !ReferenceEquals(s.Context.Current, c.Player) || s.Context.IsTargetSelection
            || !c.Identity.Current ? null : c.Player;
    }
    private readonly LocalSession s;
    private readonly ArenaBackend backend;
    /// <summary>
    /// Pending Run per host, keyed by ReferenceComparer. Wrap refuses a second wrap for a host that
    /// is already here, and the WorldRoutine callbacks remove the entry only while it is still the
    /// same Run.
    /// </summary>
    private readonly Dictionary<object,Run> starts = new Dictionary<object,Run>(ReferenceComparer<object>.Instance);
    private readonly Dictionary<GameObject,ScriptedArena> scripted
        = new Dictionary<GameObject,ScriptedArena>(ReferenceComparer<GameObject>.Instance);
    /// <summary>
    /// Hosts under lock regroup, keyed by either a BattleScene or a ScriptedArena. Entries leave
    /// when Tick finds them stale, when a scripted gate opens, when a scripted arena replaces a
    /// native lock, or on Clear.
    /// </summary>
    private readonly Dictionary<object,LockedArena> locked = new Dictionary<object,LockedArena>(ReferenceComparer<object>.Instance);
    /// <summary>
    /// Reusable copy of `locked` for Tick, so entries can be removed from the dictionary while the
    /// sweep iterates.
    /// </summary>
    private readonly List<KeyValuePair<object,LockedArena>> sweep = new List<KeyValuePair<object,LockedArena>>();
    /// <summary>
    /// Guard set while a gather, an authored gather, a scripted-gate regroup or a Tick sweep runs.
    /// Each entry point returns early while it is set, so a call made during one of these passes
    /// does not start a second one.
    /// </summary>
    private bool gathering;
    /// <summary>
    /// Diagnostics from the latest pass, shown by Snapshot and in flow reports. Gather resets them
    /// at its start, and RegroupLocked overwrites the counts at its end.
    /// </summary>
    internal string LastError = "";
    internal int LastMoved, LastSkipped;
    private sealed class ScriptedArena {
        internal readonly GameObject Root;
        internal readonly HealthManager Boss;
        /// <summary>
        /// Filled only by BellBeastBounds, so it stays null for other bosses. LockedRegion uses it
        /// as an EncounterVolume when the root's native battle has not started.
        /// </summary>
        internal Bounds? EncounterBounds;
        internal ScriptedArena(GameObject root, HealthManager boss) { Root=root; Boss=boss; }
    }
    private sealed class LockedArena {
        internal readonly object Scene;
        internal readonly ActorPreparation Primary;
        /// <summary>
        /// Indexed by PlayerSlot.Index and holding the handle last admitted for that slot.
        /// RegroupLocked skips a slot whose current handle matches, so a member who was moved in,
        /// or seen inside an open battle, is not handled again until the slot gets a new handle.
        /// </summary>
        internal readonly ActorHandle[] Admitted = new ActorHandle[8];
        /// <summary>
        /// Countdown in seconds. Tick subtracts at most 0.1 per call and regroups once it is no
        /// more than 1e-06, then resets it to 0.25. A new arena starts at 0, so the first sweep
        /// regroups at once.
        /// </summary>
        internal float Retry;
        /// <summary>
        /// Regroup calls left before InteriorRegion queries missing volumes again. It starts at 0,
        /// so the first call queries and sets 4, and the fifth call queries again. ObserveScripted
        /// resets it to 0 when bounds arrive late.
        /// </summary>
        internal int GeometryRetry;
        /// <summary>
        /// Cached volumes. Each is revalidated before use and set to null once stale, so a later
        /// geometry query can refill it.
        /// </summary>
        internal object NativeVolume, CameraVolume, BossVolume;
        internal LockedArena(object scene, ActorPreparation primary) { Scene=scene; Primary=primary; }
    }
    /// <summary>
    /// Pairs a slot with an ActorPreparation taken when the Member is built. Later Identity.Current
    /// checks detect whether the slot changed since then.
    /// </summary>
    private sealed class Member {
        internal readonly PlayerSlot Player;
        internal readonly ActorPreparation Identity;
        internal Member(LocalSession s, PlayerSlot p) { Player=p; Identity=new ActorPreparation(s,p); }
    }
    /// <summary>
    /// Enumerator that stands in for the native battle coroutine. While `first` is true, MoveNext
    /// runs the pre-gate gather and yields null without advancing the native routine. Afterwards it
    /// delegates to the native routine and registers the lock once fighting starts.
    /// </summary>
    private sealed class Run : IEnumerator, IDisposable {
        private readonly PartyArenas owner;
        internal readonly object Host;
        private readonly IEnumerator native;
        private readonly object scene;
        private readonly ActorHandle primary;
        private readonly PlayerData data;
        private readonly LocalSession active;
        private Member source;
        private readonly Member[] members;
        private float waited;
        private object entryRegion;
        /// <summary>
        /// Cap on accumulated wait. Each held frame adds RetryStep clamped to 0.01..0.1, so steps
        /// of 0.1 hold 13 frames (1.2 is still below the cap, 1.3 is not) and steps of 0.01 hold
        /// about 125.
        /// </summary>
        private const float MaxEntryWait = 1.25f;
        internal WorldRoutine World;
        /// <summary>
        /// True until the first MoveNext finishes its gathering phase, even when that phase threw.
        /// </summary>
        private bool first = true;
        /// <summary>
        /// Captures the scene handle, the primary handle and data, and the active session, so
        /// IdentityCurrent can detect any change. The roster puts the source first, then every
        /// other slot that passes CanInitiate right now. Slots that become ready later are not
        /// added.
        /// </summary>
        internal Run(PartyArenas owner, object host, IEnumerator native, PlayerSlot source) {
            this.owner=owner;
            Host=host;
            this.native=native;
            scene=owner.backend.Scene;
            primary=owner.s.Primary.Handle;
            data=owner.s.Primary.Data;
            active=LocalSession.Active;
            this.source = source == null ? null : new Member(owner.s, source);
            var roster = new List<Member>(8);
            if (this.source != null) roster.Add(this.source);
            foreach (var p in owner.s.Slots) if (p != source && owner.CanInitiate(p)) roster.Add(new Member(owner.s,p));
            members = roster.ToArray();
        }
        /// <summary>
        /// IdentityCurrent is evaluated on both sides of the backend query, so a change during that
        /// query still makes the run invalid.
        /// </summary>
        private bool Valid => IdentityCurrent && owner.backend.Current(Host,scene) && IdentityCurrent;
        /// <summary>
        /// A null World, before Wrap assigns it, counts as not disposed, because `null != true` is
        /// true.
        /// </summary>
        private bool IdentityCurrent => World?.IsDisposed != true
            && owner.s.AcceptsNewWork
            && ReferenceEquals(LocalSession.Active, active) && owner.s.Primary.Handle==primary
            && ReferenceEquals(owner.s.Primary.Data,data) && owner.s.IsCurrent(owner.s.Primary);
        /// <summary>
        /// Yields null during the gathering phase, so each held frame waits one tick before
        /// MoveNext is called again.
        /// </summary>
        public object Current => first ? null : native.Current;
        public bool MoveNext() {
            if (!Valid) return false;
            if (first) {
                try {
                    // Without a given source, the nearest entry witness becomes the initiator, but
                    // only when that player is in the roster and its Identity is still current.
                    if (source == null && !owner.backend.Blocked) {
                        var witness = owner.backend.EntryWitness(Host);
                        if (witness != null) foreach (var m in members) if (ReferenceEquals(m.Player,witness) && m.Identity.Current) { source=m; break; }
                    }
                    // Gather returns true when work remains, meaning the initiator is busy, no
                    // anchor is found yet, or fewer members were moved than needed. In that case
                    // the frame is held. For example, a RetryStep of 0.016 adds 0.016 each frame,
                    // so retries continue for about 79 frames.
                    if (owner.Gather(Host, source, members, () => Valid, ref entryRegion)) {
                        float step = owner.backend.RetryStep;
                        // A zero, negative or non-finite step means no hold at all, and the native
                        // routine starts on this call.
                        if (step > 0 && Finite(step) && waited < MaxEntryWait) {
                            waited += Mathf.Clamp(step, .01f, .1f);
                            return Valid;
                        }
                    }
                    // A report is made only when at least one frame was held, and it includes the
                    // members still missing.
                    if (Valid && waited > 0f)
                        owner.s.ReportFlow("arena","before gates waited="
                            +waited.ToString("0.00")+"s missing="+owner.LastSkipped
                            +" "+owner.LastError);
                } catch (Exception e) {
                    owner.LastError=e.ToString();
                    owner.s.Status="No se pudo reunir a todo el grupo antes del combate. Captura un informe desde F8.";
                }
                first = false;
            }
            // Checked again because the moves just made can change session or scene state.
            if (!Valid) return false;
            bool moved=native.MoveNext();
            // Once the native routine says the battle began and has not finished, the host is
            // registered. ObserveLock ignores repeat calls for a host already in `locked`.
            if (Valid && owner.backend.Fighting(Host)) owner.ObserveLock(Host);
            return moved;
        }
        public void Reset()=>throw new NotSupportedException();
        public void Dispose()=>(native as IDisposable)?.Dispose();
        /// <summary>
        /// Lets BeforeNativeGate skip gathering while a pending run for the same host has become
        /// invalid.
        /// </summary>
        internal bool CanGatherAtGate => Valid;
        internal Member Initiator => source;
    }
    internal PartyArenas(LocalSession s) : this(s,new NativeBackend(s)) { }
    internal PartyArenas(LocalSession s, ArenaBackend backend) { this.s=s; this.backend=backend; }
    /// <summary>
    /// Member is usable as initiator or entrant: the slot is current, requested, ready, connected,
    /// not down, suspended or waiting to exit, has no error text and has health above zero. Body
    /// availability is checked separately by Eligible.
    /// </summary>
    internal bool CanInitiate(PlayerSlot p) => s.IsCurrent(p)&&p.Requested&&p.Ready&&!p.Down
        &&!p.Suspended&&p.Connected&&!p.WaitingForExit&&p.Error.Length==0&&p.Data.health>0;
    /// <summary>
    /// Returns true as soon as a second requested, ready, current slot is counted, so one player
    /// alone never triggers gathering.
    /// </summary>
    private bool GroupPresent() { int n=0; foreach (var p in s.Slots) if(p.Requested&&p.Ready&&s.IsCurrent(p)&&++n>=2)return true; return false; }
    /// <summary>
    /// Adds the backend check of the hero body: it must be simulated, not dead, and not locked,
    /// binding, at a bench or in transport.
    /// </summary>
    private bool Eligible(PlayerSlot p) => CanInitiate(p)&&backend.Available(p);
    /// <summary>
    /// Only one Run per host. A second wrap while one is pending disposes the new native enumerator
    /// and returns PartyDeath.Empty() in its place.
    /// </summary>
    internal IEnumerator Wrap(object host, IEnumerator native, PlayerSlot source) {
        if(starts.ContainsKey(host)){ (native as IDisposable)?.Dispose(); return PartyDeath.Empty(); }
        var run = new Run(this,host,native,source); starts.Add(host,run);
        try {
            // The completion callback and OnAbandoned both remove the start entry only when it
            // still holds this run, so a newer run for the same host is never evicted.
            var routine = new WorldRoutine(s,run,true,() => { Run current; if (starts.TryGetValue(host,out current) && ReferenceEquals(current,run)) starts.Remove(host); }){Host=host,OnAbandoned=() => { Run current; if (starts.TryGetValue(host,out current) && ReferenceEquals(current,run)) starts.Remove(host); }};
            run.World = routine; return routine;
        } catch { starts.Remove(host); throw; }
    }
    /// <summary>
    /// Returns true to ask the caller to wait and retry, and false when nothing more can or need be
    /// done. False covers failed preconditions, no region, and no member needing entry.
    /// </summary>
    private bool Gather(object host, Member source, Member[] members, Func<bool> current, ref object entryRegion) {
        if(gathering||!GroupPresent()||source==null||!source.Identity.Current||!CanInitiate(source.Player)
            ||backend.Blocked||backend.Started(host))return false;
        // An initiator that exists but is busy, for example mid-recoil, asks for a retry rather
        // than giving up.
        if(!backend.Available(source.Player)){LastError="El iniciador aún está ocupado.";return true;}
        // The region persists across retries through the ref parameter and is rebuilt only when it
        // is missing or stale.
        if (entryRegion == null || !backend.RegionCurrent(entryRegion))
            entryRegion = backend.EntryRegion(host,source.Player);
        var region = entryRegion;
        // No usable volume means no retry: false lets the battle start without moving anyone.
        if(region==null) { LastError="BattleScene sin un único volumen rectangular o poligonal válido: no se trasladan cuerpos."; return false; }
        int needed = 0;
        // Counted with CanInitiate only, so busy members still count. The move loop below skips
        // them through Eligible, which keeps `LastMoved < needed` true and makes the run retry.
        foreach(var m in members) if (m.Identity.Current && CanInitiate(m.Player) && NeedsEntry(region,m.Player)) ++needed;
        if (needed == 0) { LastSkipped=0; return false; }
        // The anchor is the first roster member in order that is eligible, grounded and already
        // inside the region. The roster starts with the source, so the source wins when it
        // qualifies.
        Member anchor = null;
        foreach(var m in members) if (m.Identity.Current && Eligible(m.Player)&&backend.Grounded(m.Player)
            &&backend.Inside(region,m.Player)) { anchor=m; break; }
        // Fallback anchor: the source itself, when it is available and not swimming, even if it is
        // not grounded or inside.
        if (anchor == null && backend.EntryAnchor(source.Player)) anchor = source;
        if (anchor == null) {
            LastSkipped=needed;
            LastError="No hay un compañero libre con apoyo en suelo para una llegada segura.";
            return true;
        }
        // Set only after the early exits, so none of them leaves the guard stuck.
        gathering=true;
        LastSkipped=LastMoved=0;
        LastError="";
        try {
            foreach(var member in members) {
                if(!current()) break;
                if(backend.Blocked) break;
                var p=member.Player;
                // Members that are busy, already inside or no longer current are skipped without
                // counting as skipped.
                if(!member.Identity.Current||!Eligible(p)||!NeedsEntry(region,p)) continue;
                // Stops the whole pass when the source or anchor is no longer usable, since every
                // remaining landing depends on them.
                if(backend.Blocked||!source.Identity.Current||!Eligible(source.Player)
                    ||!anchor.Identity.Current) break;
                if(!Eligible(anchor.Player))break;
                try {
                    Vector3 point;
                    // First a landing near the anchor is tried. Only enclosed gate volumes may
                    // fall back to the authored seed landing, so an open region without an anchor
                    // landing skips the member.
                    if(!backend.EntryLanding(region,anchor.Player,p,out point)
                        &&(!backend.Enclosed(region)
                        ||!backend.AuthoredLanding(region,p,out point))) {
                        LastSkipped++; continue;
                    }
                    // Move calls this repeatedly between its steps. It checks the caller's
                    // predicate, the region, the entrant, the source and the anchor, with
                    // current() and the identities tested again at the end so a change made during
                    // the middle checks is caught.
                    Func<bool> allowed=() => current()
                        &&backend.RegionCurrent(region)
                        &&member.Identity.Current&&Eligible(p)
                        &&NeedsEntry(region,p)
                        &&source.Identity.Current&&Eligible(source.Player)
                        &&anchor.Identity.Current&&Eligible(anchor.Player)
                        &&backend.EntryAnchor(anchor.Player)
                        &&!backend.Blocked
                        &&current()&&member.Identity.Current
                        &&source.Identity.Current&&anchor.Identity.Current;
                    if(!allowed())continue;
                    // Move runs inside a context scope entered for the moving player.
                    using(s.Context.Enter(p,false)) {
                        backend.Move(region,p,point,allowed);
                        LastMoved++;
                    }
                } catch(Exception e){ LastSkipped++; LastError=e.ToString(); }
            }
        } finally {
            // Physics transforms are synced only when something moved, and `gathering` is cleared
            // even if that sync throws.
            try { if(LastMoved>0)backend.Finish(); }
            finally { gathering=false; }
        }
        if(LastSkipped>0) s.Status="No se encontró una llegada segura para todos los compañeros. No se ha forzado el teleporte.";
        // For example, needed 3 and moved 2 returns true, so the Run retries next frame. Members
        // already moved no longer need entry, so the retry handles only the rest.
        return LastMoved < needed;
    }
    /// <summary>
    /// Open battle volumes only ask for regroup when a player is far beyond their bounds. Every
    /// other volume asks whenever the body is not inside.
    /// </summary>
    private bool NeedsEntry(object region,PlayerSlot p)
        => backend.TracksOpenParticipation(region)
            ? backend.NeedsRegroup(region,p) : !backend.Inside(region,p);
    /// <summary>
    /// One-shot gather when native gates close. It uses the pending Run's initiator if that member
    /// is still valid, otherwise the nearest entry witness, and otherwise an authored-floor pass.
    /// Gather's request to retry is ignored here.
    /// </summary>
    internal void BeforeNativeGate(object host) {
        if(gathering||!SessionCurrent||!GroupPresent()||backend.Blocked||backend.Started(host))return;
        var scene=backend.Scene;
        Run run; starts.TryGetValue(host,out run);
        // A pending run that is no longer valid blocks gathering at the gate. No run at all is
        // allowed.
        if(!SessionCurrent||!backend.Current(host,scene)||!(run==null||run.CanGatherAtGate))return;
        var source = run?.Initiator;
        if (source is null || !source.Identity.Current || !Eligible(source.Player)) {
            var witness = backend.EntryWitness(host);
            if (witness == null) {
                // With no player inside to act as witness, members are moved onto the authored
                // floor of the battle region, and a failed attempt is reported.
                if (GatherAuthored(host,() => SessionCurrent && backend.Current(host,scene) && (run==null||run.CanGatherAtGate), evidence: "before authored gate: verified interior floor") == 0)
                    s.TryReportFlow("arena","before gates: no verified interior witness or floor");
                return;
            }
            source = new Member(s,witness);
        }
        // The source goes first, so Gather prefers it as anchor. Every other slot that can
        // initiate follows.
        var members = new List<Member>(8) { source };
        foreach(var p in s.Slots) if(p!=source.Player&&CanInitiate(p))members.Add(new Member(s,p));
        // Starts null so Gather builds a fresh entry region for this gate event.
        object region=null;
        LastSkipped=LastMoved=0; LastError="";
        Gather(host,source,members.ToArray(),() => SessionCurrent&&backend.Current(host,scene)&&(run==null||run.CanGatherAtGate),ref region);
        // Counts members still outside after the pass, for the flow report only.
        int outside=0;
        if (region != null && backend.RegionCurrent(region))
            foreach(var m in members) if (m.Identity.Current && CanInitiate(m.Player)&&NeedsEntry(region,m.Player))++outside;
        s.TryReportFlow("arena","before gates: region="+(region==null?"none":region.GetType().Name)
            +" moved="+LastMoved+" outside="+outside+" "+LastError,source.Player.Index+1);
    }
    /// <summary>
    /// Acts only for gate objects owned by this BattleScene. A witness-based gather runs first,
    /// then an authored-floor pass moves anyone who still needs entry. BeforeNativeGate clears
    /// `gathering` when it finishes, so the second pass is not blocked.
    /// </summary>
    internal void BeforeAuthoredGate(object host,GameObject gates) {
        if(gathering||!SessionCurrent||!GroupPresent()||backend.Blocked||backend.Started(host)||!backend.OwnsGates(host,gates))return;
        var scene=backend.Scene;
        if (backend.EntryWitness(host) != null) BeforeNativeGate(host);
        GatherAuthored(host,() => SessionCurrent&&!backend.Blocked
            &&backend.Current(host,scene)&&!backend.Started(host)
            &&backend.OwnsGates(host,gates));
    }
    /// <summary>
    /// Regroups everyone but the initiator onto the challenge platform before the intro. The
    /// initiator's ActorPreparation must stay current throughout. Failures are reported instead of
    /// thrown.
    /// </summary>
    internal void BeforeSilkChallenge(GameObject challenge,PlayerSlot initiator) {
        if(!SessionCurrent||!GroupPresent()||backend.Blocked)return;
        var region=backend.SilkChallengeRegion(challenge); if(region==null)return;
        var focus=new ActorPreparation(s,initiator);
        try {
            int moved=GatherAuthored(challenge,() => SessionCurrent&&focus.Current
                &&!backend.Blocked&&backend.RegionCurrent(region),region,
                "Silk challenge: regrouped before intro",initiator);
            s.TryReportFlow("silk-boss","challenge accepted; moved="+moved,initiator.Index+1);
        } catch(Exception e) {
            s.TryReportFlow("silk-boss","challenge regroup stopped: "+e.GetBaseException().Message);
        }
    }
    /// <summary>
    /// Moves each slot that needs entry, except the initiator, onto a landing and returns the
    /// number moved. The landing order is: near the initiator, then the region's seed floor, then,
    /// for a Silk challenge, the platform fallback. With no supplied region, the battle's authored
    /// region is used.
    /// </summary>
    private int GatherAuthored(object host,Func<bool> current,
        object suppliedRegion=null,
        string evidence="before authored gate: verified interior floor",
        PlayerSlot initiator=null) {
        if(gathering||!current())return 0;
        var region=suppliedRegion??backend.AuthoredRegion(host);
        if(region==null||!backend.RegionCurrent(region)||!current())return 0;
        gathering=true;
        int moved=0;
        try {
            foreach(var p in s.Slots) {
                if(ReferenceEquals(initiator,p)||!CanInitiate(p)||!NeedsEntry(region,p))continue;
                var identity=new ActorPreparation(s,p);
                // Rechecked before the landing search, after it, and by Move itself, so a body
                // that changed in between is not teleported.
                Func<bool> free=() => identity.Current&&Eligible(p)&&!backend.Blocked&&current()
                    &&backend.RegionCurrent(region);
                if(!free()){
                    if(initiator!=null)s.TryReportFlow("silk-boss",
                        "challenge arrival skipped: body unavailable",p.Index+1);
                    continue;
                }
                Vector3 point=default(Vector3);
                // Only a supplied initiator can be a landing anchor. Authored gate gathering
                // passes none and goes straight to the seed floor.
                bool moveTo=initiator!=null&&
                    (backend.EntryLanding(region,initiator,p,out point));
                if(!moveTo)moveTo=backend.AuthoredLanding(region,p,out point);
                if(!moveTo&&initiator!=null&&free())
                    moveTo=backend.SilkChallengeFallback(
                        region,initiator,p,out point);
                // A landing found while the body stopped being free is reported as changed, and a
                // search that found nothing is reported as no floor.
                if(!moveTo||!free()){
                    if(initiator!=null)s.TryReportFlow("silk-boss",
                        moveTo?"challenge arrival skipped: body changed":"challenge arrival skipped: no safe platform floor",p.Index+1);
                    continue;
                }
                using(s.Context.Enter(p,false)) {
                    backend.Move(region,p,point,free);
                    moved++;
                    s.TryReportFlow("arena",evidence,p.Index+1);
                }
            }
        } finally {
            try { if(moved>0)backend.Finish(); }
            finally { gathering=false; }
        }
        return moved;
    }
    /// <summary>
    /// Registers a host for lock regroup once. A BattleScene whose root already has a scripted
    /// arena is skipped, because that arena covers the same fight.
    /// </summary>
    internal void ObserveLock(object host) {
        if(!SessionCurrent||locked.ContainsKey(host))return;
        var boss=host as BattleScene;
        // Unity's bool conversion on `boss` rejects a destroyed component.
        if(boss!=null&&boss&&scripted.ContainsKey(boss.gameObject))return;
        var primary=new ActorPreparation(s,s.Primary); var scene=backend.Scene;
        // Re-check after sampling identity and before registration: a native
        // BattleScene component can be torn down during or after that native
        // call.  Never add a dangling host to locked regroup state.
        if(!backend.Finished(host)&&SessionCurrent&&primary.Current&&!locked.ContainsKey(host)) {
            locked.Add(host,new LockedArena(scene,primary));
            if(boss!=null) s.TryReportFlow("arena","locked native battle "+boss.name);
        }
    }
    /// <summary>
    /// Case-insensitive match against the known scripted battle event names, including the gate
    /// close and open signals.
    /// </summary>
    internal static bool ScriptedArenaSignal(string name)
        => GateClosing(name)||GateOpening(name)
        ||string.Equals(name,"BATTLE START",StringComparison.OrdinalIgnoreCase)
        ||string.Equals(name,"START BATTLE",StringComparison.OrdinalIgnoreCase)
        ||string.Equals(name,"BOSS START",StringComparison.OrdinalIgnoreCase);
    internal static bool GateClosing(string name)
        => string.Equals(name,"BG CLOSE",StringComparison.OrdinalIgnoreCase);
    private static bool GateOpening(string name)
        => string.Equals(name,"BG OPEN",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Walks from the object up through its parents and returns the first one, itself included,
    /// named "Boss Scene". Returns null when none exists.
    /// </summary>
    private static GameObject BossRoot(GameObject from) {
        for(var t=from.transform;t;t=t.parent)if(t.name=="Boss Scene")return t.gameObject;
        return null;
    }
    /// <summary>
    /// Accepts a living boss when it is the Bell Beast in Bone_05, when it is the recorded boss of
    /// the root's existing scripted arena, or when no other living HealthManager exists under its
    /// Boss Scene root.
    /// </summary>
    internal bool WitnessedBoss(HealthManager boss) {
        if(!NativeBackend.Living(boss))return false;
        if(BellBeast(s.Manager.sceneName,boss.name))return true;
        var root=BossRoot(boss.gameObject);
        if(!root)return false;
        ScriptedArena arena;
        if(scripted.TryGetValue(root,out arena))return arena.Boss==boss;
        foreach(var other in root.GetComponentsInChildren<HealthManager>())
            if(NativeBackend.Living(other)&&other!=boss)return false;
        return true;
    }
    internal static bool BellBeast(string scene,string name)
        => scene=="Bone_05"&&(name=="Bone Beast"||name=="Bell Beast");
    /// <summary>
    /// The source scene must be loaded and either be the active scene, or, for the Bell Beast, be
    /// Bone_05_boss while Bone_05 is active.
    /// </summary>
    internal static bool ScriptedSceneMatches(int activeHandle,
        string activeName,int sourceHandle,string sourceName,
        bool sourceLoaded,bool bellBeast)
        => sourceLoaded&&(sourceHandle==activeHandle
            ||(bellBeast&&activeName=="Bone_05"&&sourceName=="Bone_05_boss"));
    internal static bool InScriptedScene(Scene active,Scene source,bool bellBeast)
        => ScriptedSceneMatches(active.handle,active.name,source.handle,
            source.name,source.isLoaded,bellBeast);
    /// <summary>
    /// Boss and witness must be finite and within 14 units horizontally and 9 vertically. The box
    /// is 36 by 22, centered on their midpoint. For example, boss (10,5) and witness (0,0) give a
    /// center of (5,2.5) and bounds from x −13 to 23 and y −8.5 to 13.5.
    /// </summary>
    internal static bool TryBellBeastBounds(Vector3 boss,Vector3 witness,out Bounds bounds) {
        bounds=default(Bounds);
        var offset=(Vector2)(boss-witness);
        if(!PartyMath.Finite(offset.x)||!PartyMath.Finite(offset.y)
            ||Mathf.Abs(offset.x)>14f||Mathf.Abs(offset.y)>9f)return false;
        bounds=new Bounds((boss+witness)*0.5f,new Vector3(36f,22f,1f));
        return PartyMath.Finite(bounds.center.x)&&PartyMath.Finite(bounds.center.y);
    }
    /// <summary>
    /// Inclusive on both axes, ignores z, and tests only the root point, not the body's size.
    /// </summary>
    internal static bool EncounterContains(Bounds bounds,Vector3 point)
        => point.x>=bounds.min.x&&point.x<=bounds.max.x
            &&point.y>=bounds.min.y&&point.y<=bounds.max.y;
    /// <summary>
    /// NaN offsets fail, because the comparisons are done only after the Finite checks.
    /// </summary>
    internal static bool WithinBossRange(Vector2 offset,float width,float height)
        => PartyMath.Finite(offset.x)&&PartyMath.Finite(offset.y)
            &&Mathf.Abs(offset.x)<=width&&Mathf.Abs(offset.y)<=height;
    /// <summary>
    /// True only well outside the bounds: more than 8 units beyond either side or more than 10
    /// above or below. With max x 20, a point at x 29 is far, but x 27 is not.
    /// </summary>
    internal static bool FarFromOpenBattle(Vector2 min,Vector2 max,Vector2 point)
        => PartyMath.Finite(point.x)&&PartyMath.Finite(point.y)
            &&(point.x<min.x-8f||point.x>max.x+8f
                ||point.y<min.y-10f||point.y>max.y+10f);
    /// <summary>
    /// Prefers the given witness. Otherwise it uses the usable slot nearest the boss by squared 2D
    /// distance among those that pass the range check.
    /// </summary>
    private Bounds? BellBeastBounds(HealthManager boss,PlayerSlot witness) {
        if(!BellBeast(s.Manager.sceneName,boss.name))return null;
        var bossPosition=boss.transform.position; Bounds bounds;
        if(witness!=null&&CanInitiate(witness)&&TryBellBeastBounds(bossPosition,
            witness.Hero.transform.position,out bounds)) return bounds;
        PlayerSlot fallback=null; float nearest=float.PositiveInfinity;
        foreach(var p in s.Slots) {
            if(!CanInitiate(p)||!TryBellBeastBounds(bossPosition,
                p.Hero.transform.position,out bounds))continue;
            var distance=((Vector2)(bossPosition-p.Hero.transform.position)).sqrMagnitude;
            if(distance<nearest){nearest=distance;fallback=p;}
        }
        // Computed again for the chosen slot, because `bounds` still holds the result of the last
        // candidate tested, which a failed TryBellBeastBounds resets to default.
        if(fallback==null||!TryBellBeastBounds(bossPosition,
            fallback.Hero.transform.position,out bounds)) return null;
        return bounds;
    }
    /// <summary>
    /// Starts or updates scripted boss lock state from a signal. The root is the Boss Scene
    /// ancestor, or the Bell Beast object itself. An existing arena is dropped on BG OPEN and
    /// otherwise only gains missing bounds. A new arena needs exactly one living boss under the
    /// root and a matching scene.
    /// </summary>
    internal void ObserveScripted(GameObject from,string signal,
        HealthManager contactBoss=null,PlayerSlot witness=null) {
        if(!SessionCurrent||!GroupPresent()||!from||s.Manager.IsInSceneTransition)return;
        var root=BossRoot(from);
        if(!root&&contactBoss&&BellBeast(s.Manager.sceneName,contactBoss.name))
            root=contactBoss.gameObject;
        if(!root)return;
        var active=SceneManager.GetActiveScene();
        bool bellBeast=BellBeast(active.name,contactBoss?contactBoss.name:from.name);
        if(!InScriptedScene(active,from.scene,bellBeast))return;
        ScriptedArena existing;
        if(scripted.TryGetValue(root,out existing)) {
            if(GateOpening(signal)) {
                // Remove arena state on the native opening edge even if the witness disappeared first.
                locked.Remove(existing); scripted.Remove(root);
            }
            else {
                LockedArena current;
                // Fills bounds only for an arena that is still locked. Resetting GeometryRetry
                // makes the next regroup query volumes at once.
                if(existing.EncounterBounds==null
                    &&locked.TryGetValue(existing,out current)) {
                    existing.EncounterBounds=BellBeastBounds(existing.Boss,witness);
                    if(existing.EncounterBounds!=null)current.GeometryRetry=0;
                }
            }
            return;
        }
        // An opening signal without a known arena leaves no state behind.
        if(GateOpening(signal))return;
        var boss=contactBoss;
        // Without a contact boss, the children are scanned. Finding a second living HealthManager
        // makes the choice ambiguous and abandons the signal.
        if(!boss)foreach(var candidate in root.GetComponentsInChildren<HealthManager>()) {
            if(NativeBackend.Living(candidate)){ if(boss)return; boss=candidate; }
        }
        if(!NativeBackend.Living(boss)||!boss.transform.IsChildOf(root.transform)
            ||!InScriptedScene(active,boss.gameObject.scene,BellBeast(active.name,boss.name)))return;
        var arena=new ScriptedArena(root,boss){
            EncounterBounds=BellBeastBounds(boss,witness)};
        var battle=root.GetComponent<BattleScene>();
        // When the root's BattleScene is already locked natively, the boss is passed to the
        // backend for anchor distances. The native lock is replaced only when witnessed bounds
        // exist, and otherwise it stays and no scripted arena is made.
        if(battle&&locked.ContainsKey(battle)) {
            // Keep the native wave footprint and only transfer the known boss identity.
            backend.ObserveBoss(battle,boss);
            if(arena.EncounterBounds==null)return;
            locked.Remove(battle);
        }
        scripted.Add(root,arena); ObserveLock(arena);
        s.TryReportFlow("arena","locked scripted battle "+boss.name+"; signal="+signal+"; battle bounds="+(arena.EncounterBounds==null?"authored":"witnessed"));
    }
    /// <summary>
    /// Only for Boss Scene roots without a BattleScene component. The signal is observed first,
    /// which may create or drop the arena, and then one immediate regroup runs if the arena is
    /// locked and current.
    /// </summary>
    internal void BeforeScriptedGate(GameObject gate,string signal,PlayerSlot witness) {
        if(gathering||!SessionCurrent||!GroupPresent()||backend.Blocked)return;
        var root=BossRoot(gate); if(!root||root.GetComponent<BattleScene>())return;
        ObserveScripted(gate,signal,contactBoss:null,witness:witness);
        ScriptedArena scriptedArena; LockedArena lockedArena;
        if(!scripted.TryGetValue(root,out scriptedArena)
            ||!locked.TryGetValue(scriptedArena,out lockedArena))return;
        if(!Current(scriptedArena,lockedArena))return;
        gathering=true;
        try { RegroupLocked(scriptedArena,lockedArena); } finally { gathering=false; }
    }
    /// <summary>
    /// Drops lock state only. Pending Runs in `starts` are left untouched.
    /// </summary>
    internal void Clear(){ locked.Clear(); scripted.Clear(); }
    private bool SessionCurrent => ReferenceEquals(LocalSession.Active,s)&&s.AcceptsNewWork;
    /// <summary>
    /// The dictionary must still map the host to this exact LockedArena instance, so a replaced
    /// arena counts as stale.
    /// </summary>
    private bool LockCurrent(object host,LockedArena arena)=>SessionCurrent&&arena.Primary.Current
        &&locked.TryGetValue(host,out var current)&&ReferenceEquals(current,arena);
    /// <summary>
    /// LockCurrent runs again after the backend queries, so an arena replaced or removed during
    /// them still fails.
    /// </summary>
    private bool Current(object host,LockedArena arena)
        => LockCurrent(host,arena)&&!backend.Finished(host)
        &&backend.Current(host,arena.Scene)
        &&LockCurrent(host,arena);
    /// <summary>
    /// Needs a positive, finite delta. The sweep works on a copy because stale hosts are removed
    /// during the loop. At 60 frames per second, with delta about 0.0167, a 0.25 reset takes 15
    /// ticks to reach zero again.
    /// </summary>
    internal void Tick(float delta) {
        if(locked.Count==0||gathering||!Finite(delta)||delta<=0f)return;
        sweep.AddRange(locked);
        gathering=true;
        try {
            foreach(var entry in sweep) {
                var host=entry.Key; var arena=entry.Value;
                // A stale entry is removed only when the dictionary still holds the same instance,
                // so a newer arena for that host survives.
                if(!Current(host,arena)) { LockedArena same; if(locked.TryGetValue(host,out same)&&ReferenceEquals(same,arena))locked.Remove(host); continue; }
                // While the game is blocked or only one player is present, the countdown pauses
                // rather than running down.
                if(backend.Blocked||!GroupPresent())continue;
                // The delta is capped at 0.1, so one long frame cannot skip several retry periods.
                arena.Retry-=Mathf.Min(.1f,delta); if(arena.Retry>1e-06f)continue;
                arena.Retry=.25f;
                try { RegroupLocked(host,arena); }
                catch(Exception e) {
                    // A failing host records its error and the sweep continues with the next host.
                    LastError=e.ToString();
                }
            }
        } finally { sweep.Clear(); gathering=false; }
    }
    /// <summary>
    /// Nearest usable, grounded player inside the region, measured by backend.AnchorDistance. The
    /// actor is excluded, and `excluded` is a bit mask of slot indices already tried: bit
    /// 1&lt;&lt;Index.
    /// </summary>
    private PlayerSlot InteriorAnchor(object host,object region,PlayerSlot actor,int excluded=0) {
        PlayerSlot best=null; float nearest=float.PositiveInfinity;
        foreach(var p in s.Slots) {
            if((excluded&(1<<p.Index))!=0||ReferenceEquals(p,actor)||!Eligible(p)
                ||!backend.Grounded(p)||!backend.Inside(region,p))continue;
            float d=backend.AnchorDistance(host,actor,p);
            if(Finite(d)&&d<nearest){nearest=d;best=p;}
        }
        return best;
    }
    /// <summary>
    /// Tries anchors nearest first and excludes each one after its attempt, until a finite landing
    /// is found or no anchor is left. If a landing is found but the anchor or region became
    /// unusable meanwhile, it returns false at once instead of trying the next anchor.
    /// </summary>
    private bool InteriorLanding(object host,object region,PlayerSlot p,
        Func<bool> current,out Vector3 point,out ActorPreparation guide,
        out PlayerSlot anchor) {
        point=default(Vector3);guide=default(ActorPreparation);anchor=null;
        int excluded=0;
        for(;current();) {
            var candidate=InteriorAnchor(host,region,p,excluded);if(candidate==null)break;
            excluded|=1<<candidate.Index;var identity=new ActorPreparation(s,candidate);
            Vector3 landing;
            if(backend.Landing(region,candidate,p,out landing)) {
                if(!current()||!backend.RegionCurrent(region)||!identity.Current
                    ||!Eligible(candidate)||!backend.Grounded(candidate)
                    ||!backend.Inside(region,candidate))
                    return false;
                if(Finite(landing.x)&&Finite(landing.y)&&Finite(landing.z)){
                    point=landing;guide=identity;anchor=candidate;return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Prefers the camera volume when someone grounded stands inside it. Next comes the native
    /// volume, when it is enclosed by gates or occupied. The boss volume is used only when neither
    /// of the others exists, and any unoccupied choice gives null.
    /// </summary>
    private object InteriorRegion(object host,LockedArena arena) {
        // Native BattleScene and CameraLockArea are separate Unity objects, so every cached volume is revalidated.
        if(arena.NativeVolume!=null&&!backend.RegionCurrent(arena.NativeVolume))arena.NativeVolume=null;
        if(arena.CameraVolume!=null&&!backend.RegionCurrent(arena.CameraVolume))arena.CameraVolume=null;
        if(arena.BossVolume!=null&&!backend.RegionCurrent(arena.BossVolume))arena.BossVolume=null;
        if(arena.GeometryRetry==0) {
            // Node traversal is not a per-frame operation.  Retry only a missed snapshot a handful of frames later.
            arena.NativeVolume??=backend.LockedRegion(host);
            arena.CameraVolume??=backend.CameraRegion(host);
            // The boss volume is queried only when both other volumes are missing, matching the
            // condition under which it is used below.
            if(arena.NativeVolume==null&&arena.CameraVolume==null)arena.BossVolume??=backend.BossRegion(host);
            arena.GeometryRetry=4;
        }
        object region=arena.CameraVolume;
        if(region!=null&&InteriorAnchor(host,region,null)!=null)return region;
        region=arena.NativeVolume;
        if(region!=null&&(backend.Enclosed(region)
            ||InteriorAnchor(host,region,null)!=null))return region;
        region=arena.NativeVolume==null&&arena.CameraVolume==null?arena.BossVolume:null;
        return region!=null&&InteriorAnchor(host,region,null)!=null?region:null;
    }
    /// <summary>
    /// Pulls each usable slot that needs regroup back into the locked region, with a landing near
    /// an interior anchor or, for enclosed volumes, the authored floor. Open battle volumes admit
    /// anyone not far away without moving them. Other volumes admit a slot only once it has been
    /// moved.
    /// </summary>
    private void RegroupLocked(object host,LockedArena arena) {
        if(arena.GeometryRetry>0)arena.GeometryRetry--;
        var region=InteriorRegion(host,arena);if(region==null)return;
        bool tracksOpenParticipation=backend.TracksOpenParticipation(region);
        int moved=0,skipped=0;
        foreach(var p in s.Slots) {
            if(!Current(host,arena)||backend.Blocked)break;
            // Once admitted under a given handle, a slot is not checked again for this arena, even
            // if it later leaves.
            if(!CanInitiate(p)||arena.Admitted[p.Index]==p.Handle)continue;
            if(!backend.NeedsRegroup(region,p)) {
                if(tracksOpenParticipation)arena.Admitted[p.Index]=p.Handle;
                continue;
            }
            var identity=new ActorPreparation(s,p);
            Func<bool> ready=() => Current(host,arena)&&!backend.Blocked
                &&identity.Current&&Eligible(p);
            if(!ready()){++skipped;continue;}
            // A landing beside an interior player is preferred. The authored seed floor is allowed
            // only when gate edges enclose the region.
            bool nearPlayer=InteriorLanding(host,region,p,
                ready,
                out var point,out var guide,out var anchor);
            if(!nearPlayer&&(!backend.Enclosed(region)
                ||!backend.AuthoredLanding(region,p,out point))){++skipped;continue;}
            // The anchor conditions apply only when the landing came from an anchor. The
            // authored-floor path depends only on the entrant, the region and the lock.
            Func<bool> allowed=() => ready()
                &&backend.RegionCurrent(region)
                &&backend.NeedsRegroup(region,p)
                &&(!nearPlayer||(guide.Current
                    &&Eligible(anchor)&&backend.Grounded(anchor)
                    &&backend.Inside(region,anchor)))
                &&Current(host,arena)&&identity.Current;
            if(!allowed()){++skipped;continue;}
            using(s.Context.Enter(p,false)) {
                backend.Move(region,p,point,allowed);
                arena.Admitted[p.Index]=p.Handle;
                // Synced after every move, so the next landing search and overlap test see this
                // body at its new position.
                backend.Finish();
                ++moved;
                s.ReportFlow("arena",nearPlayer
                    ?"regrouped inside a locked battle next to P"+(anchor.Index+1)
                    :"regrouped inside a locked battle on verified authored floor",
                    p.Index+1);
            }
        }
        LastMoved=moved;LastSkipped=skipped;
        // LastError is cleared only when something moved, so an earlier failure stays visible
        // through passes that moved nobody.
        if(moved>0)LastError="";
    }
    /// <summary>
    /// Returns null when no locked arena applies, leaving the landing to the caller. Returns false
    /// when the session, actor or primary stopped being current, or when a landing search inside an
    /// occupied arena failed. Returns true with a point next to an interior anchor.
    /// </summary>
    internal bool? RevivalLanding(PlayerSlot actor,out Vector3 point) {
        point=default(Vector3);if(locked.Count==0)return null;
        var a=new ActorPreparation(s,actor);var primary=new ActorPreparation(s,s.Primary);
        Func<bool> live=() => SessionCurrent&&a.Current&&primary.Current;
        if(!live())return false;
        // Copied because InteriorRegion and the landing search call into backend code while the
        // loop runs.
        var snapshot=new List<KeyValuePair<object,LockedArena>>(locked);
        foreach(var entry in snapshot) {
            Func<bool> held=() => live()
                &&Current(entry.Key,entry.Value)
                &&live()
                &&locked.TryGetValue(entry.Key,out var current)
                &&ReferenceEquals(current,entry.Value);
            // A stale arena is skipped while the actor remains live. If the actor itself stopped
            // being live, the whole lookup fails.
            if(!held()){if(live())continue;return false;}
            object region=InteriorRegion(entry.Key,entry.Value);
            if(!held())return false;
            if(region==null)continue;
            var anchor=InteriorAnchor(entry.Key,region,actor);
            if(!held())return false;
            if(anchor==null)continue;
            // Once an occupied arena is found, a failed landing ends the lookup with false rather
            // than trying another arena.
            if(!InteriorLanding(entry.Key,region,actor,held,
                    out var landing,out var guide,out var livingAnchor)
                ||!held()
                ||!guide.Current)
                return false;
            point=landing;
            return true;
        }
        return live() ? null : false;
    }
    /// <summary>
    /// Anonymous diagnostics object: pending starts, locked count and last-pass results.
    /// </summary>
    internal object Snapshot()=>new{pending=starts.Count,locked=locked.Count,
        moved=LastMoved,skipped=LastSkipped,error=LastError};
    /// <summary>
    /// True when there is both a floor edge (horizontal, interior above) and a ceiling edge
    /// (horizontal, interior below).
    /// </summary>
    internal static bool EnclosesVertically(BattleGateEdge[] edges)
        => Array.Exists(edges,edge=>edge.LowerBoundary)
            &&Array.Exists(edges,edge=>edge.UpperBoundary);
    /// <summary>
    /// Builds the body's footprint rectangle centered at root plus offset and requires it to lie
    /// inside every edge. An empty edge array accepts any footprint of positive finite size.
    /// </summary>
    internal static bool WithinBattleGates(BattleGateEdge[] edges,Vector3 root,
        Vector2 size,Vector2 offset) {
        if(!Finite(size.x)||!Finite(size.y)||size.x<=0f||size.y<=0f)return false;
        var min=(Vector2)root+offset-size*.5f;var max=min+size;
        foreach(var edge in edges)if(!edge.Contains(min,max))return false;
        return true;
    }
    /// <summary>
    /// Turns a solid gate collider into a wall edge. The collider must be at least twice as long as
    /// it is thick, its center along the wall must be within 20 units of the wave's span, and the
    /// wave must lie on one side within 26 units. Example: a floor with y −1..0 under a wave at y
    /// 3..8 gives a lower boundary at 0, so bodies need a bottom of at least 0.08.
    /// </summary>
    internal static bool TryGateEdge(Bounds bounds,Vector2 waveMin,
        Vector2 waveMax,out BattleGateEdge edge) {
        edge=default(BattleGateEdge);
        var size=bounds.size;
        if(!Finite(size.x)||!Finite(size.y)||size.x<=.05f||size.y<=.05f)return false;
        bool horizontal=size.x>=size.y*2f;
        // Roughly square colliders, where neither side is at least twice the other, are not
        // treated as walls.
        if(!horizontal&&size.y<size.x*2f)return false;
        float wallMin=horizontal?bounds.min.y:bounds.min.x;
        float wallMax=horizontal?bounds.max.y:bounds.max.x;
        float waveLow=horizontal?waveMin.y:waveMin.x;
        float waveHigh=horizontal?waveMax.y:waveMax.x;
        if(!Finite(wallMin)||!Finite(wallMax)||!Finite(waveLow)||!Finite(waveHigh))return false;
        float center=horizontal?bounds.center.x:bounds.center.y;
        float spanMin=horizontal?waveMin.x:waveMin.y;
        float spanMax=horizontal?waveMax.x:waveMax.y;
        if(center<spanMin-20f||center>spanMax+20f)return false;
        // Wave above or to the right of the wall: the interior lies toward higher coordinates and
        // the wall's far face becomes the limit.
        if(waveLow>=wallMax&&waveLow-wallMax<=26f) {
            edge=new BattleGateEdge(horizontal,true,wallMax);return true;
        }
        if(waveHigh<=wallMin&&wallMin-waveHigh<=26f) {
            edge=new BattleGateEdge(horizontal,false,wallMin);return true;
        }
        return false;
    }
    /// <summary>
    /// `inverse` maps world to collider-local space. A nearly zero 2D determinant rejects
    /// degenerate transforms. The four corners of the body footprint must fall inside the box
    /// shrunk by 0.04 per side, so a 10 by 6 area centered at the origin needs each corner at |x| ≤
    /// 4.96 and |y| ≤ 2.96.
    /// </summary>
    internal static bool ContainsBody(Matrix4x4 inverse,Vector2 center,
        Vector2 area,Vector3 root,Vector2 shape,Vector2 offset) {
        float determinant=inverse.m00*inverse.m11-inverse.m01*inverse.m10;
        if(!Finite(determinant)||Mathf.Abs(determinant)<1e-5f
            ||!Finite(area.x)||!Finite(area.y)||area.x<=.08f||area.y<=.08f
            ||!Finite(shape.x)||!Finite(shape.y)||shape.x<=0f||shape.y<=0f)return false;
        var feet=root+(Vector3)offset;
        bool Point(float x,float y){
            var p=inverse.MultiplyPoint3x4(feet+new Vector3(x,y,0f));
            return Finite(p.x)&&Finite(p.y)
                &&Mathf.Abs(p.x-center.x)<=area.x*.5f-.04f
                &&Mathf.Abs(p.y-center.y)<=area.y*.5f-.04f;
        }
        return Point(-shape.x*.5f,-shape.y*.5f)&&Point(shape.x*.5f,-shape.y*.5f)
            &&Point(-shape.x*.5f,shape.y*.5f)&&Point(shape.x*.5f,shape.y*.5f);
    }
    /// <summary>
    /// A horizontal edge limits y and a vertical edge limits x. towardHigh means the interior lies
    /// at coordinates above the limit.
    /// </summary>
    internal readonly struct BattleGateEdge {
        private readonly bool horizontal;
        private readonly bool towardHigh;
        private readonly float limit;
        internal BattleGateEdge(bool horizontal,bool towardHigh,float limit) {
            this.horizontal=horizontal;this.towardHigh=towardHigh;this.limit=limit;
        }
        internal bool LowerBoundary=>horizontal&&towardHigh;
        internal bool UpperBoundary=>horizontal&&!towardHigh;
        internal bool Contains(Vector2 min,Vector2 max) {
            // Tests the footprint side facing the wall: the bottom or left side when the interior
            // is high, the top or right side otherwise. A clearance of 0.08 is required.
            float side=horizontal?(towardHigh?min.y:max.y):(towardHigh?min.x:max.x);
            if(!Finite(side))return false;
            return towardHigh?side>=limit+.08f:side<=limit-.08f;
        }
    }
    /// <summary>
    /// Supplies geometry, state and movement against live Unity objects. Private BattleScene and
    /// HealthManager fields are read by name through FieldAccess.
    /// </summary>
    private sealed class NativeBackend : ArenaBackend {
        private readonly LocalSession s;
        /// <summary>
        /// Unity's null check rejects destroyed bosses. The private isDead flag and hp are read as
        /// well.
        /// </summary>
        internal static bool Living(HealthManager boss)
            =>boss&&boss.gameObject.activeInHierarchy&&!Dead.Get(boss)&&boss.hp>0;
        /// <summary>
        /// Boss recorded per native battle for AnchorDistance. ObserveBoss removes before adding
        /// because Add throws on an existing key.
        /// </summary>
        private readonly ConditionalWeakTable<BattleScene,HealthManager> bosses
            =new ConditionalWeakTable<BattleScene,HealthManager>();
        private static readonly FieldAccess.InstanceField<BattleScene,BoxCollider2D> Box=
            FieldAccess.Instance<BattleScene,BoxCollider2D>("boxCollider2D");
        private static readonly FieldAccess.InstanceField<BattleScene,PolygonCollider2D> Polygon=
            FieldAccess.Instance<BattleScene,PolygonCollider2D>("polygonCollider2D");
        private static readonly FieldAccess.InstanceField<BattleScene,GameObject> CameraLocks=
            FieldAccess.Instance<BattleScene,GameObject>("camLocks");
        private static readonly FieldAccess.InstanceField<BattleScene,GameObject> Gates=
            FieldAccess.Instance<BattleScene,GameObject>("gates");
        private static readonly FieldAccess.InstanceField<BattleScene,List<BattleWave>> Waves=
            FieldAccess.Instance<BattleScene,List<BattleWave>>("waves");
        private static readonly FieldAccess.InstanceField<BattleScene,bool> Began=
            FieldAccess.Instance<BattleScene,bool>("started");
        private static readonly FieldAccess.InstanceField<BattleScene,bool> Completed=
            FieldAccess.Instance<BattleScene,bool>("completed");
        private static readonly FieldAccess.InstanceField<HealthManager,bool> Dead=
            FieldAccess.Instance<HealthManager,bool>("isDead");
        /// <summary>
        /// Every region is a Volume. Current revalidates the source objects, Contains tests a body
        /// placed at a root position, Seed feeds AuthoredLanding, and TriggerBounds gives a
        /// world-space box used by open-battle and vertical-entry checks.
        /// </summary>
        private abstract class Volume {
            internal abstract bool Current();
            internal abstract bool Contains(Vector3 root,PlayerSlot actor);
            internal virtual Vector2? Seed=>null;
            internal virtual (Vector2 Min,Vector2 Max)? TriggerBounds=>null;
        }
        /// <summary>
        /// Platform for the Silk challenge, valid only in Cradle_03 while the marker's scene is the
        /// active room. A body counts as inside when its root lies within 15 horizontally and 4
        /// vertically of a point 2 units above the marker center.
        /// </summary>
        private sealed class SilkChallengeVolume : Volume {
            private readonly LocalSession session;private readonly BoxCollider2D marker;
            private readonly Vector2 center;private readonly float minimumFeet;
            internal SilkChallengeVolume(LocalSession session,BoxCollider2D marker){
                this.session=session;this.marker=marker;Bounds b=GroupCamera.BoxBounds(marker.offset,marker.size,marker.transform.localToWorldMatrix);
                center=b.center;minimumFeet=b.min.y-.25f;
            }
            internal override bool Current(){return marker&&marker.gameObject.activeInHierarchy
                &&session.RoomName=="Cradle_03"
                &&marker.gameObject.scene.handle==session.RoomHandle
                &&SceneManager.GetActiveScene().handle==session.RoomHandle;}
            internal override Vector2? Seed=>center+Vector2.up*2f;
            internal override bool Contains(Vector3 root,PlayerSlot actor) {
                if(!Current()||!PartyArenas.WithinBossRange((Vector2)root-center-Vector2.up*2f,15f,4f))return false;
                session.Landing.Shape(actor,out var body,out var anchor);
                // Feet bottom is root.y + anchor.y − body.y/2. It may sit at most 0.25 below the
                // marker's lower edge.
                return root.y+anchor.y-body.y*.5f>=minimumFeet;
            }
        }
        /// <summary>
        /// A battle trigger without gates or camera areas. Containment uses the trigger, and the
        /// far test uses its bounds with margins, so only clearly distant players need regroup.
        /// </summary>
        private sealed class OpenBattleVolume : Volume {
            private readonly Volume trigger;
            private readonly Vector2 min,max;
            internal OpenBattleVolume(Volume trigger,Vector2 min,Vector2 max)
                =>(this.trigger,this.min,this.max)=(trigger,min,max);
            internal override Vector2? Seed=>trigger.Seed;
            internal override bool Current()=>trigger.Current();
            internal override bool Contains(Vector3 root,PlayerSlot actor)
                =>trigger.Contains(root,actor);
            internal bool Far(Vector3 root)
                =>PartyArenas.FarFromOpenBattle(min,max,root);
        }
        /// <summary>
        /// Trigger or camera area bounded by solid gate walls found near the first wave. The wave
        /// bounds are widened by 18 horizontally and 13 vertically.
        /// </summary>
        private sealed class GateVolume : Volume {
            private readonly BattleScene battle;
            private readonly GameObject gates;
            private readonly LocalSession session;
            private readonly Volume area;
            private readonly Vector2 min,max;
            private readonly BattleGateEdge[] edges;
            private readonly bool verticalEntry;
            internal GateVolume(BattleScene battle, GameObject gates, LocalSession session,
                Volume area, Vector2 min, Vector2 max, BattleGateEdge[] edges,
                bool verticalEntry) {
                this.battle=battle;this.gates=gates;this.session=session;this.area=area;
                this.min=min-new Vector2(18f,13f);this.max=max+new Vector2(18f,13f);
                this.edges=edges;this.verticalEntry=verticalEntry;
            }
            internal override Vector2? Seed=>(min+max)*.5f;
            /// <summary>
            /// Stops being current if the BattleScene's gates field changes to another object or
            /// the battle completes.
            /// </summary>
            internal override bool Current()=>battle&&battle.isActiveAndEnabled&&gates
                &&PartyArenas.NativeBackend.Gates.Get(battle)==gates
                &&!PartyArenas.NativeBackend.Completed.Get(battle)
                &&(area==null||area.Current());
            internal override bool Contains(Vector3 root,PlayerSlot actor) {
                if(!Current())return false;
                session.Landing.Shape(actor,out var shape,out var offset);
                // Gate edges come first. The footprint must be on the inner side of every wall
                // before any other test.
                if(!PartyArenas.WithinBattleGates(edges,root,shape,offset))return false;
                var feet=(Vector2)root+offset;
                var footprintMin=feet-shape*.5f;var footprintMax=footprintMin+shape;
                var area=verticalEntry?this.area?.TriggerBounds:null;
                // For vertical entry, only horizontal extent is checked, against both the trigger
                // and the widened wave bounds. Floor and ceiling edges already bound it
                // vertically.
                if(verticalEntry&&area.HasValue)
                    return footprintMin.x>=area.Value.Min.x
                        &&footprintMax.x<=area.Value.Max.x
                        &&footprintMin.x>=min.x
                        &&footprintMax.x<=max.x;
                // Without a vertical-entry rule, the wrapped area decides. The widened wave box is
                // used only when no area exists.
                if(this.area!=null)
                    return this.area.Contains(root,actor);
                // The exact player footprint must pass the enclosed wave
                // bounds; the center alone leaks.
                return footprintMin.x>=min.x&&footprintMax.x<=max.x
                    &&footprintMin.y>=min.y&&footprintMax.y<=max.y;
            }
        }
        /// <summary>
        /// Circle or capsule camera volume. All four corners of the footprint, widened by 0.04,
        /// must overlap the live collider.
        /// </summary>
        private sealed class ConvexVolume : Volume {
            private readonly Collider2D collider;private readonly LocalSession session;
            private readonly Func<bool> valid;
            internal ConvexVolume(Collider2D c,LocalSession s,Func<bool> valid)=>(collider,session,this.valid)=(c,s,valid);
            internal override bool Current()=>valid()&&collider.isActiveAndEnabled;
            internal override bool Contains(Vector3 root,PlayerSlot actor){
                bool Inside(Vector2 point)=>collider.OverlapPoint(point);
                if(!Current())return false;
                session.Landing.Shape(actor,out var shape,out var offset);
                var feet=(Vector2)root+offset;var half=shape*.5f+new Vector2(.04f,.04f);
                // Evaluate the exact feet rectangle.
                return Inside(feet+half)&&Inside(feet-half)
                    &&Inside(feet+new Vector2(half.x,-half.y))
                    &&Inside(feet+new Vector2(-half.x,half.y));
            }
        }
        /// <summary>
        /// Witnessed Bell Beast box. It tests the root point only and stays current while the root
        /// is active and the boss lives.
        /// </summary>
        private sealed class EncounterVolume : Volume {
            private readonly ScriptedArena arena;
            private readonly Bounds bounds;
            internal EncounterVolume(ScriptedArena arena,Bounds bounds)
                =>(this.arena,this.bounds)=(arena,bounds);
            internal override bool Current()
                =>arena.Root&&arena.Root.activeInHierarchy&&NativeBackend.Living(arena.Boss);
            internal override bool Contains(Vector3 root,PlayerSlot actor)
                =>Current()&&PartyArenas.EncounterContains(bounds,root);
        }
        /// <summary>
        /// Region around a living boss: inside within 15 by 10 of it, far beyond 32 by 19. An
        /// offset of (20,0) is neither, so that player is not regrouped.
        /// </summary>
        private sealed class BossVolume : Volume {
            private readonly ScriptedArena arena;
            internal BossVolume(ScriptedArena arena)=>this.arena=arena;
            internal override bool Current()
                =>arena.Root&&arena.Root.activeInHierarchy&&NativeBackend.Living(arena.Boss);
            internal override bool Contains(Vector3 root,PlayerSlot actor) {
                return Current()&&PartyArenas.WithinBossRange(
                    root-arena.Boss.transform.position,15f,10f);
            }
            internal bool Far(Vector3 root) {
                var offset=root-arena.Boss.transform.position;
                return Current()&&PartyMath.Finite(offset.x)&&PartyMath.Finite(offset.y)
                    &&!PartyArenas.WithinBossRange(offset,32f,19f);
            }
        }
        /// <summary>
        /// Snapshot of a box trigger. Current fails once the collider's size, offset or transform
        /// changes, which makes InteriorRegion drop the cached volume.
        /// </summary>
        private sealed class BoxVolume : Volume {
            private readonly BoxCollider2D collider;
            private readonly Matrix4x4 inverse;
            private readonly Vector2 center,size;
            private readonly LocalSession session;
            private readonly Func<bool> valid;
            internal BoxVolume(BoxCollider2D collider,LocalSession session,Func<bool> valid) {
                this.collider=collider;this.session=session;this.valid=valid;
                inverse=collider.transform.worldToLocalMatrix;
                center=collider.offset;size=collider.size;
            }
            internal override Vector2? Seed=>(Vector2)collider.transform.TransformPoint(center);
            // Preserve the native trigger's full footprint for chained-wave bounds; using its center drops the authored east-wall edge.
            internal override (Vector2 Min,Vector2 Max)? TriggerBounds {
                get {
                    Bounds b=GroupCamera.BoxBounds(center,size,collider.transform.localToWorldMatrix);
                    return (b.min,b.max);
                }
            }
            /// <summary>
            /// A collider that joins a composite no longer counts as a standalone volume.
            /// </summary>
            internal override bool Current() {
                return valid()&&collider.compositeOperation==Collider2D.CompositeOperation.None
                    &&collider.size.Equals(size)&&collider.offset.Equals(center)
                    &&collider.transform.worldToLocalMatrix.Equals(inverse);
            }
            internal override bool Contains(Vector3 root,PlayerSlot actor) {
                if(!Current())return false;
                session.Landing.Shape(actor,out var shape,out var offset);
                return PartyArenas.ContainsBody(inverse,center,size,root,shape,offset);
            }
        }
        /// <summary>
        /// Snapshot of a polygon trigger's paths and transform. Current compares every path point
        /// against the live collider through a reused scratch list.
        /// </summary>
        private sealed class PolygonVolume : Volume {
            private readonly PolygonCollider2D collider;private readonly LocalSession session;
            private readonly Func<bool> valid;
            private readonly Matrix4x4 world;private readonly Vector2 offset;
            private readonly Vector2[][] paths;private readonly ArenaPolygon geometry;
            private readonly List<Vector2> scratch;private readonly Func<Vector2,bool> filled;
            private readonly int total;
            internal override (Vector2 Min,Vector2 Max)? TriggerBounds=>(geometry.Min,geometry.Max);
            private PolygonVolume(PolygonCollider2D collider,LocalSession session,Matrix4x4 world,Vector2 offset,Vector2[][] paths,ArenaPolygon geometry,int capacity,int total,Func<bool> valid){
                this.collider=collider;this.session=session;this.world=world;this.offset=offset;this.paths=paths;this.geometry=geometry;this.total=total;this.valid=valid;
                scratch=new List<Vector2>(capacity);filled=collider.OverlapPoint;
            }
            internal static PolygonVolume Capture(PolygonCollider2D collider,LocalSession session,Func<bool> valid) {
                int count=collider.pathCount;int total=collider.GetTotalPointCount();
                // Only 1 to 32 paths and 3 to 1024 points in total are accepted.
                if(count<1||count>32||total<3||total>1024)return null;
                var paths=new Vector2[count][];int capacity=0;
                for(int i=0;i<count;i++){paths[i]=collider.GetPath(i);capacity=Math.Max(capacity,paths[i].Length);}
                var world=collider.transform.localToWorldMatrix;var offset=collider.offset;
                var geometry=ArenaPolygon.Create(world,offset,paths);
                var value=geometry==null?null:new PolygonVolume(collider,session,world,offset,paths,geometry,capacity,total,valid);
                // Returned only when it validates right after capture.
                return value!=null&&value.Current()?value:null;
            }
            internal override bool Current() {
                // An inactive collider is still accepted when it has exactly one path. In that
                // case Contains skips the overlap test and relies on the captured geometry alone.
                if(!valid()||(!collider.isActiveAndEnabled&&paths.Length!=1)||collider.pathCount!=paths.Length||collider.GetTotalPointCount()!=total
                    ||!collider.offset.Equals(offset)||!collider.transform.localToWorldMatrix.Equals(world))return false;
                for(int i=0;i<paths.Length;i++){scratch.Clear();if(collider.GetPath(i,scratch)!=paths[i].Length)return false;
                    for(int j=0;j<scratch.Count;j++)if(!scratch[j].Equals(paths[i][j]))return false;}return true;
            }
            internal override bool Contains(Vector3 root,PlayerSlot actor) {
                if(!Current())return false;
                session.Landing.Shape(actor,out var shape,out var anchor);
                bool footprint=geometry.Contains(root,shape,anchor,
                    collider.isActiveAndEnabled?filled:_=>true);
                // Current() validates every mutable geometry/activity input before and after containment.
                return footprint&&Current();
            }
        }
        internal NativeBackend(LocalSession s) { this.s=s; }
        /// <summary>
        /// The active scene handle, boxed, compared later by Current.
        /// </summary>
        internal override object Scene => SceneManager.GetActiveScene().handle;
        /// <summary>
        /// Requires the same active scene and no transition. A BattleScene must be active and
        /// enabled in that scene. A scripted arena needs an active root, a living boss and a
        /// matching scripted scene.
        /// </summary>
        internal override bool Current(object host, object scene) {
            if(!s.NativeStateCurrent||s.Manager.IsInSceneTransition)return false;
            var active=SceneManager.GetActiveScene();if(!(scene is int handle)||active.handle!=handle)return false;
            var battle=host as BattleScene;
            if(battle==null){
                var arena=host as ScriptedArena;
                return arena!=null&&arena.Root&&arena.Root.activeInHierarchy&&Living(arena.Boss)
                    &&InScriptedScene(active,arena.Root.scene,BellBeast(active.name,arena.Boss.name));
            }
            return battle&&battle.isActiveAndEnabled&&battle.gameObject.scene.handle==handle;
        }
        /// <summary>
        /// Unscaled, so pausing time does not make the Run's wait zero.
        /// </summary>
        internal override float RetryStep=>Time.unscaledDeltaTime;
        /// <summary>
        /// Gathering and regroup pause during room loading, open panels or inventory, pause, scene
        /// transitions and camera cinematics.
        /// </summary>
        internal override bool Blocked =>
               !s.RoomReady||s.PanelOpen||s.Inventory.Active
               ||s.Manager.isPaused||s.Manager.IsInSceneTransition
               ||(GameCameras.SilentInstance&&GameCameras.SilentInstance.IsInCinematic);
        /// <summary>
        /// Reads the private started and completed flags.
        /// </summary>
        internal override bool Started(object host)
            =>Began.Get((BattleScene)host)||Completed.Get((BattleScene)host);
        internal override bool RegionCurrent(object region)
            => ((Volume)region).Current();
        internal override bool Fighting(object host)
            => Began.Get((BattleScene)host)&&!Finished(host);
        internal override bool Finished(object host) {
            var battle=host as BattleScene;
            if(battle==null) {
                var arena=host as ScriptedArena;
                return arena!=null&&!Living(arena.Boss);
            }
            return Completed.Get(battle);
        }
        internal override float Distance(PlayerSlot actor,PlayerSlot anchor)
            => (actor.Hero.transform.position - anchor.Hero.transform.position).sqrMagnitude;
        internal override void ObserveBoss(object host,HealthManager boss) {
            var battle=host as BattleScene;if(battle==null)return;
            bosses.Remove(battle);bosses.Add(battle,boss);
        }
        /// <summary>
        /// Ranks anchors by squared 2D distance to the known boss, for a scripted arena or a native
        /// battle recorded through ObserveBoss. Without a living boss, the base distance is used.
        /// </summary>
        internal override float AnchorDistance(object host,PlayerSlot actor,PlayerSlot anchor) {
            var boss=(host as ScriptedArena)?.Boss;
            if(!boss&&host is BattleScene battle)bosses.TryGetValue(battle,out boss);
            if(!Living(boss))return base.AnchorDistance(host,actor,anchor);
            return ((Vector2)(anchor.Hero.transform.position-boss.transform.position))
                .sqrMagnitude;
        }
        internal override object BossRegion(object host) {
            var arena=host as ScriptedArena;
            return arena!=null&&Living(arena.Boss)
                ? new BossVolume(arena) : null;
        }
        internal override bool TracksOpenParticipation(object region)
            => region is OpenBattleVolume;
        /// <summary>
        /// Only a challenge object directly under "Intro Sequence", which is itself directly under
        /// "Boss Scene", yields a platform volume.
        /// </summary>
        internal override object SilkChallengeRegion(GameObject challenge) {
            if(!challenge)return null;var intro=challenge.transform.parent;
            if(intro==null||intro.name!="Intro Sequence")return null;
            var root=intro.parent;if(root==null||root.name!="Boss Scene")return null;
            var marker=challenge.GetComponent<BoxCollider2D>();
            // The C# null test comes before Unity's destroyed-object check.
            return marker!=null&&marker?new SilkChallengeVolume(s,marker):null;
        }
        internal override bool NeedsRegroup(object region,PlayerSlot p) {
            if(region is BossVolume boss)return boss.Far(p.Hero.transform.position);
            if(region is OpenBattleVolume open)
                return open.Far(p.Hero.transform.position);
            return base.NeedsRegroup(region,p);
        }
        /// <summary>
        /// Camera lock volume used while locked, wrapped by gate edges when a native battle exists.
        /// </summary>
        internal override object CameraRegion(object host) {
            var camera=FindCameraRegion(host,null);
            var battle=NativeBattle(host);
            if(camera==null||!battle)return camera;
            return GateRegion(battle,camera,false);
        }
        /// <summary>
        /// True when the target is the battle's gates object or one of its descendants.
        /// </summary>
        internal override bool OwnsGates(object host,GameObject target) {
            var battle=host as BattleScene;if((object)battle==null)return false;
            var gates=Gates.Get(battle);
            return gates!=null&&gates&&(target==gates||target.transform.IsChildOf(gates.transform));
        }
        /// <summary>
        /// Authored mode includes inactive camera locks and does not require anyone to stand
        /// inside.
        /// </summary>
        internal override object AuthoredRegion(object host) {
            var battle=host as BattleScene;
            if(battle==null)return null;
            var camera=FindCameraRegion(host,null,authored:true);
            return ArenaRegion(battle,camera,BattleRegion(battle,true));
        }
        /// <summary>
        /// Searches emergency floor from the volume's seed at the player's own depth, accepting
        /// only points that EntrySpace allows.
        /// </summary>
        internal override bool AuthoredLanding(object region,PlayerSlot p,
            out Vector3 point) {
            point=default(Vector3);
            if(!(region is Volume volume)||!volume.Seed.HasValue)return false;
            var seed=volume.Seed.Value;
            return s.Landing.EmergencyHazardFloor(p,
                new Vector3(seed.x,seed.y,p.Hero.transform.position.z),
                out point,landing=>EntrySpace(volume,landing,p));
        }
        /// <summary>
        /// Silk platform landings are also rejected within 1.1 units horizontally of another usable
        /// player already on the platform. With another player at x 5, x 5.8 is rejected and x 6.2
        /// is accepted.
        /// </summary>
        private bool EntrySpace(Volume region,Vector3 position,PlayerSlot actor) {
            if(!region.Contains(position,actor))return false;
            if(region is SilkChallengeVolume) {
                // Keep arriving bodies from stacking at the trigger. The spacing is a reservation; EntryLanding validates each landing.
                foreach(var other in s.Slots)
                    if(!ReferenceEquals(other,actor)&&s.Arenas.CanInitiate(other)) {
                        var position2=other.Hero.transform.position;
                        if(region.Contains(position2,other)
                            &&Mathf.Abs(position2.x-position.x)<1.1f)
                            return false;
                    }
            }
            return true;
        }
        /// <summary>
        /// Camera region holding the initiator, otherwise the battle's trigger in its live form,
        /// falling back to its locked form.
        /// </summary>
        internal override object EntryRegion(object host,PlayerSlot initiator) {
            var open=FindCameraRegion(host,initiator,false);
            var battle=host as BattleScene;
            if(battle==null)return open;
            return ArenaRegion(battle,open,BattleRegion(battle,false)??BattleRegion(battle,true));
        }
        /// <summary>
        /// Nearest player to the battle's transform who can initiate, can anchor, and stands inside
        /// their own entry region. Null once the battle has started.
        /// </summary>
        internal override PlayerSlot EntryWitness(object host) {
            var battle=host as BattleScene;
            if(battle==null||!battle||Started(host))return null;
            PlayerSlot chosen=null;float nearest=float.PositiveInfinity;
            foreach(var p in s.Slots) {
                if(!s.Arenas.CanInitiate(p)||!EntryAnchor(p))continue;
                var region=EntryRegion(host,p);if(region==null||!Inside(region,p))continue;
                float distance=((Vector2)(p.Hero.transform.position-battle.transform.position)).sqrMagnitude;
                if(Finite(distance)&&distance<nearest){nearest=distance;chosen=p;}
            }
            return chosen;
        }
        /// <summary>
        /// A ScriptedArena maps to the BattleScene on its root, which may be absent.
        /// </summary>
        private static BattleScene NativeBattle(object host) {
            var battle=host as BattleScene;
            if(!(host is BattleScene)&&(!(host is ScriptedArena arena)||!arena.Root))return null;
            if(battle==null) battle=((ScriptedArena)host).Root.GetComponent<BattleScene>();
            return battle;
        }
        private struct QueryInput { public bool authored; public PlayerSlot initiator; }
        /// <summary>
        /// Returns the only qualifying camera lock volume. With two or more it returns null as
        /// ambiguous. Authored mode includes inactive locks and checks no occupant. Initiator mode
        /// includes inactive locks but the volume must contain the initiator. Plain mode needs an
        /// active container and some usable player inside.
        /// </summary>
        private Volume FindCameraRegion(object host,PlayerSlot initiator,bool authored=false) {
            var input=new QueryInput{ authored=authored, initiator=initiator };
            var scripted=(host as ScriptedArena)?.Root;
            var battle=NativeBattle(host);
            var container=battle?(CameraLocks.Get(battle)??scripted):scripted;
            if(!container||(!input.authored&&input.initiator==null&&!container.activeInHierarchy))return null;
            Volume slot=null;int seen=0;
            var locks=container.GetComponentsInChildren<CameraLockArea>(input.authored||input.initiator!=null);
            for(int i=0;i<locks.Length;i++) {
                var camera=locks[i];
                if(!camera||!camera.enabled
                    ||!(input.authored||input.initiator!=null||camera.isActiveAndEnabled))continue;
                var volume=camera.GetComponent<Collider2D>();
                bool active()=>camera&&camera.enabled&&volume&&volume.enabled
                    &&volume.isTrigger&&volume.compositeOperation==Collider2D.CompositeOperation.None
                    &&(input.authored||input.initiator!=null
                        ||volume.isActiveAndEnabled);
                if(!active())continue;
                // For a scripted arena, the Bell Beast's lock is chosen by name. Otherwise the
                // volume must overlap the boss's position.
                if(host is ScriptedArena arena) {
                    bool bellBeast=PartyArenas.BellBeast(s.Manager.sceneName,arena.Boss.name);
                    if(bellBeast?camera.name!="CamLock Battle"
                            :!volume.OverlapPoint((Vector2)arena.Boss.transform.position))
                        continue;
                }
                Volume value=null;
                switch(volume) {
                    // Boxes smaller than 4 by 3 are ignored. Circles and capsules count only when
                    // active.
                    case BoxCollider2D box when box.size.x>=4f&&box.size.y>=3f:
                        value=new BoxVolume(box,s,active);break;
                    case PolygonCollider2D polygon:
                        value=PolygonVolume.Capture(polygon,s,active);break;
                    case CircleCollider2D _ when volume.isActiveAndEnabled:
                    case CapsuleCollider2D _ when volume.isActiveAndEnabled:
                        value=new ConvexVolume(volume,s,active);break;
                }
                if(value==null||(input.initiator!=null&&!value.Contains(input.initiator.Hero.transform.position,input.initiator)))continue;
                if(input.initiator==null&&!input.authored) {
                    PlayerSlot anyone=null;
                    foreach(var other in s.Slots)
                        if(s.Arenas.CanInitiate(other)&&value.Contains(other.Hero.transform.position,other)){anyone=other;break;}
                    if(anyone==null)continue;
                }
                // Reached for the second qualifying volume, which makes the result ambiguous.
                if(seen+1>=2)return null;
                slot=value;seen++;
            }
            return slot;
        }
        internal override object Region(object host) {
            var battle=host as BattleScene;
            return battle==null?null:BattleRegion(battle,false);
        }
        /// <summary>
        /// A native battle uses its locked trigger. A scripted arena uses its root's battle trigger
        /// only after that battle started, and otherwise its witnessed encounter box, or nothing.
        /// </summary>
        internal override object LockedRegion(object host) {
            if(host is BattleScene battle)return ArenaRegion(battle,null,BattleRegion(battle,true));
            var arena=host as ScriptedArena;
            if(arena==null)return null;
            var native=NativeBattle(host);
            var area=native&&Began.Get(native)?ArenaRegion(native,null,BattleRegion(native,true)):null;
            if(area==null) {
                if(arena.EncounterBounds==null)return null;
                area=new EncounterVolume(arena,arena.EncounterBounds.Value);
            }
            return area;
        }
        /// <summary>
        /// A polygon is preferred when it is the only trigger volume. A box also needs finite,
        /// positive size and finite offset. The captured validity check reruns OnlyVolume each
        /// time.
        /// </summary>
        private Volume BattleRegion(BattleScene battle,bool locked) {
            var box=Box.Get(battle);
            var polygon=Polygon.Get(battle);
            if(polygon&&OnlyVolume(battle,polygon,locked))
                return PolygonVolume.Capture(polygon,s,()=>OnlyVolume(battle,polygon,locked));
            if(!box||!OnlyVolume(battle,box,locked))return null;
            if(!Finite(box.size.x)||!Finite(box.size.y)||box.size.x<=0f||box.size.y<=0f
                ||!Finite(box.offset.x)||!Finite(box.offset.y))return null;
            return new BoxVolume(box,s,()=>OnlyVolume(battle,box,locked));
        }
        internal override bool Enclosed(object region)
            => region is GateVolume;
        /// <summary>
        /// Applies gate edges to the camera area, or else to the trigger. A trigger with no gate
        /// edges is treated as an open battle unless the gates hold a solid collider or the camera
        /// locks contain an enabled area with a collider.
        /// </summary>
        private Volume ArenaRegion(BattleScene battle,Volume camera,Volume trigger) {
            var value=GateRegion(battle,camera??trigger,entryTrigger:camera==null);
            // An open side or an enclosed wave lacking an independently authored collider is not proof of a room.
            if(camera==null&&ReferenceEquals(value,trigger)
                &&trigger?.TriggerBounds is { } bounds) {
                var gates=Gates.Get(battle);
                if(gates)foreach(var collider in gates.GetComponentsInChildren<Collider2D>(true))
                    if(collider&&!collider.isTrigger)return value;
                var emptyCameraLock=CameraLocks.Get(battle);
                if(emptyCameraLock)foreach(var area in emptyCameraLock.GetComponentsInChildren<CameraLockArea>(true))
                    if(area&&area.enabled&&area.GetComponent<Collider2D>())return value;
                return new OpenBattleVolume(trigger,bounds.Item1,bounds.Item2);
            }
            return value;
        }
        /// <summary>
        /// Bounds come from first-wave BattleSceneEnemy positions, or HealthManagers when none are
        /// found. A spread beyond 80 by 50 is rejected. Solid, non-composite gate colliders near
        /// that span become edges.
        /// </summary>
        private Volume GateRegion(BattleScene battle,Volume area,bool entryTrigger=false) {
            var gates=Gates.Get(battle);var waves=Waves.Get(battle);
            if(!gates||waves==null||waves.Count==0||!waves[0])return area;
            // Bounds come from the first native wave only.
            var min=new Vector2(float.PositiveInfinity,float.PositiveInfinity);
            var max=new Vector2(float.NegativeInfinity,float.NegativeInfinity);
            void Include(Component enemy){
                if(!enemy)return;var position=(Vector2)enemy.transform.position;
                if(!Finite(position.x)||!Finite(position.y))return;
                min=Vector2.Min(min,position);max=Vector2.Max(max,position);
            }
            foreach(var enemy in waves[0].GetComponentsInChildren<BattleSceneEnemy>(true))
                Include(enemy);
            if(!Finite(min.x)) foreach(var enemy in waves[0].GetComponentsInChildren<HealthManager>(true)) Include(enemy);
            if(!Finite(min.x)||max.x-min.x>80f||max.y-min.y>50f)return area;
            var edges=new List<BattleGateEdge>(4);
            foreach(var collider in gates.GetComponentsInChildren<Collider2D>(true)) {
                if(!collider||collider.isTrigger||collider.compositeOperation!=Collider2D.CompositeOperation.None)continue;
                // Box and capsule walls are measured from their authored offset and size through
                // the transform. Other shapes use collider.bounds.
                var bounds=collider is BoxCollider2D box
                    ? GroupCamera.BoxBounds(box.offset,box.size,
                        box.transform.localToWorldMatrix)
                    : collider is CapsuleCollider2D capsule
                        ? GroupCamera.BoxBounds(capsule.offset,capsule.size,
                            capsule.transform.localToWorldMatrix)
                        : collider.bounds;
                if(PartyArenas.TryGateEdge(bounds,min,max,out var edge))edges.Add(edge);
            }
            // Without a gate edge the trigger area is used unchanged.
            if(edges.Count==0)return area;
            var gateEdges=edges.ToArray();
            // Vertical entry applies only to a box entry trigger whose gates include both a floor
            // and a ceiling edge.
            return new GateVolume(battle,gates,s,area,min,max,gateEdges,
                entryTrigger&&area is BoxVolume&&PartyArenas.EnclosesVertically(gateEdges));
        }
        /// <summary>
        /// The selected collider must be an active, non-composite trigger. The other collider slot
        /// must be empty, or, outside locked mode, disabled. With both present and the polygon
        /// disabled, the box qualifies for entry but neither qualifies when locked.
        /// </summary>
        private static bool OnlyVolume(BattleScene host,Collider2D selected,bool locked) {
            if(!host||!selected||!selected.gameObject.activeInHierarchy
                ||(!locked&&!selected.isActiveAndEnabled)||!selected.isTrigger
                ||selected.compositeOperation!=Collider2D.CompositeOperation.None)
                return false;
            var box=Box.Get(host);var polygon=Polygon.Get(host);
            return (ReferenceEquals(selected,box)&&(!polygon||(!locked&&!polygon.enabled)))
                ||(ReferenceEquals(selected,polygon)&&(!box||(!locked&&!box.enabled)));
        }
        /// <summary>
        /// The hero body must be simulated and free: not dead, respawning, transitioning, in a
        /// cutscene, binding, recoiling, movement- or attack-locked, at a bench, in inventory, a
        /// ghost or in transport.
        /// </summary>
        internal override bool Available(PlayerSlot p) {
            var hero=p.Hero;if(!hero)return false;
            var c=hero.cState;
            return hero.Body.simulated&&!c.dead&&!c.hazardDeath&&!c.hazardRespawning
                &&!c.transitioning&&!c.isInCutsceneMovement&&!c.isBinding&&!c.recoiling
                &&!hero.controlReqlinquished&&!hero.IsBlocked(GlobalEnums.HeroLockStates.Movement)
                &&!hero.IsBlocked(GlobalEnums.HeroLockStates.Attacks)
                &&!p.Data.atBench&&!p.Data.isInventoryOpen
                &&!s.Rescue.IsGhost(p)&&s.Transports?.Has(p)!=true;
        }
        internal override bool Grounded(PlayerSlot p)=>p.Hero.cState.onGround;
        /// <summary>
        /// Swimming players may not serve as entry anchors.
        /// </summary>
        internal override bool EntryAnchor(PlayerSlot p)=>Available(p)&&!p.Hero.cState.swimming;
        internal override bool Inside(object region,PlayerSlot p)
            =>((Volume)region).Contains(p.Hero.transform.position,p);
        internal override bool Landing(object region, PlayerSlot anchor,
            PlayerSlot actor, out Vector3 point)
            =>s.Landing.InArea(anchor, actor, p=>((Volume)region).Contains(p,actor),out point,true);
        /// <summary>
        /// Like Landing, but uses EntrySpace, which adds spacing on Silk platforms, and passes
        /// false to InArea.
        /// </summary>
        internal override bool EntryLanding(object region, PlayerSlot anchor,
            PlayerSlot actor, out Vector3 point) {
            var entrant=(Volume)region;
            return s.Landing.InArea(anchor,actor,
                p=>EntrySpace(entrant,p,actor),out point,false);
        }
        /// <summary>
        /// Tries each usable player already on the platform as anchor. For a non-initiator, the
        /// spaced landing is tried first, then the unspaced one. As a last resort it searches
        /// emergency floor from the platform seed.
        /// </summary>
        internal override bool SilkChallengeFallback(object region,
            PlayerSlot initiator,PlayerSlot actor,out Vector3 point) {
            point=default(Vector3);var platform=region as SilkChallengeVolume;
            if(platform==null)return false;
            foreach(var anchor in s.Slots) {
                if(ReferenceEquals(anchor,actor)||!s.Arenas.CanInitiate(anchor)
                    ||!Inside(platform,anchor))continue;
                if(!ReferenceEquals(anchor,initiator)
                    &&EntryLanding(platform,anchor,actor,out point))return true;
                if(s.Landing.InArea(anchor,actor,
                    p=>platform.Contains(p,actor),out point,false)) return true;
            }
            return platform.Seed is Vector2 seed&&s.Landing.EmergencyHazardFloor(
                actor,new Vector3(seed.x,seed.y,actor.Hero.transform.position.z),
                out point,position=>platform.Contains(position,actor));
        }
        /// <summary>
        /// Teleports one player after staged checks: identity, permission, platform detach, action
        /// cancel, then the point's containment and support. Any failed check throws before the
        /// body moves. After moving, it clears velocity, input and queue, and records the point as
        /// the new safe point.
        /// </summary>
        internal override void Move(object region, PlayerSlot p, Vector3 point, Func<bool> allowed) {
            var identity=new ActorPreparation(s,p); identity.Require();
            if(!allowed()||Blocked||!Available(p))
                throw new InvalidOperationException("El compañero ya no está libre para entrar en la batalla.");
            s.Platforms.Detach(p); identity.Require();
            if(!allowed())
                throw new InvalidOperationException("La entrada del grupo se interrumpió al separar la plataforma.");
            identity.CancelActions(true);
            if(!allowed()||Blocked||!Available(p)||!((Volume)region).Contains(point,p)
                ||!s.Landing.Supported(point,p,true))
                throw new InvalidOperationException("La llegada a la batalla dejó de ser segura.");
            identity.Require();
            var h=p.Hero;var old=h.transform.position;
            // Keep the previous safe point so a failed entry can be rolled back.
            var value=p.SafePoint;var hadValue=p.HasSafePoint;var scene=s.Manager.sceneName;
            try {
                h.transform.position=point;h.ResetVelocity();identity.Require();p.Actions.ClearInputState();
                Array.Clear(p.Queue,0,p.Queue.Length);p.ForceDreamRepress=true;
                p.SafePoint=point;p.HasSafePoint=true;
                s.Checkpoints?.Forget(p);
                s.Rescue.PresentReveal(p);
            } catch {
                // A ClearInputState() exception can happen after Unity has already moved the body. Roll back only the still-untouched entry snapshot.
                if(identity.Current&&ReferenceEquals(LocalSession.Active,s)
                    &&s.NativeStateCurrent&&scene==s.Manager.sceneName
                    &&h.transform.position==point){
                    h.transform.position=old;p.SafePoint=value;p.HasSafePoint=hadValue;
                }
                throw;
            }
        }
        /// <summary>
        /// Pushes transform changes into the 2D physics scene so later overlap queries see the
        /// moved bodies.
        /// </summary>
        internal override void Finish()=>Physics2D.SyncTransforms();
    }
}
}
