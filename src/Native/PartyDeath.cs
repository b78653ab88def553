/*
 * coordinates one shared death for a local session. Tick watches the slots, and once every
 * requested participant is confirmed fatal it captures a Proof of the current actors and starts
 * the hero's native Die coroutine under the primary's context. the hero and manager routines are
 * wrapped in NativeDeath enumerators bound to that proof, which stop and dispose the native chain
 * as soon as the proof is reset or the primary's handle stops being current. the admit checks let
 * each phase be created once per proof, and the story path captures a Story proof and starts the
 * frost variant.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Cyrorix.Silksong.Core;
using UnityEngine;
namespace Cyrorix.Silksong.Native;
// all-or-nothing party death. a stock hero recreates itself and its manager
// independently, so the coordinator owns the native enumerator and checks
// generation on every actual resume.
internal sealed class PartyDeath
{
    private readonly LocalSession s;
    private readonly Action<bool> start;
    private Proof proof;
    internal int Defeats { get; private set; }
    /// <summary>
    /// the default start reflects into the primary hero's native death; the other constructor takes
    /// any start action instead.
    /// </summary>
    internal PartyDeath(LocalSession s) : this(s, story => StartNative(s, story)) { }
    internal string LastError = "";
    internal PartyDeath(LocalSession s, Action<bool> start)
    {
        this.s = s;
        this.start = start;
    }
    internal bool Enabled
    {
        get
        {
            // slot 0 is the primary; any requested slot from 1 to 7 turns party death on.
            for (int i = 1; i < 8; i++) if (s.Slots[i].Requested) return true;
            return false;
        }
    }
    internal bool Active => Valid(proof);
    /// <summary>
    /// a committed wipe is a non-story proof whose manager phase has already been claimed.
    /// </summary>
    internal bool CommittedWipe => proof is { Story: false, ManagerStarted: true } && Valid(proof);
    private bool Valid(Proof p)
    {
        // a proof is live only while it is still the current one; the first slot-0 actor decides,
        // so it stays valid exactly as long as the captured primary handle is the primary's
        // current handle.
        if (p == null || !ReferenceEquals(proof, p) || p.Actors.Length == 0) return false;
        foreach (ActorHandle a in p.Actors)
        {
            if (a.Slot == 0) return s.Primary.Handle == a && s.IsCurrent(s.Primary);
        }
        return false;
    }
    /// <summary>
    /// only requested, ready and current slots are recorded; a proof without a slot-0 handle, e.g.
    /// when the primary was not ready, is never valid.
    /// </summary>
    private Proof Capture(bool story) => new() { Story = story, Actors = s.Slots.Where(p => p.Requested && p.Ready && s.IsCurrent(p)).Select(p => p.Handle).ToArray() };
    internal bool AllDown()
    {
        if (!Enabled || !s.Primary.Requested) return false;
        int n = 0;
        foreach (PlayerSlot p in s.Slots)
        {
            if (!p.Requested) continue;
            // any requested slot that is not ready, stale, in error or not yet fatal vetoes the
            // wipe.
            if (!p.Ready || !s.IsCurrent(p) || p.Error.Length > 0 || !s.Recovery.Fatal(p)) return false;
            n++;
        }
        // at least two requested slots must be down: primary plus one fatal guest gives n = 2 and
        // a wipe, while a lone primary never counts.
        return n > 1;
    }
    internal void Tick()
    {
        // while a proof exists nothing new is evaluated; a lapsed proof is dropped this tick and
        // the wipe check waits for the next.
        if (proof != null)
        {
            if (!Valid(proof)) Reset();
            return;
        }
        if (!AllDown()) return;
        // the proof is set before start runs, so EnsureHeroRoutine inside StartNative finds it
        // valid and wraps the hero routine.
        proof = Capture(false);
        Defeats++;
        try
        {
            // the primary's recovery, all transitions and any transports are stopped before the
            // native death is started.
            s.Recovery.Cancel(s.Primary);
            s.Transitions.CancelAll(); s.Transports?.Clear(); s.Trace?.Record("party-defeat", "all participants confirmed down", 0);
            using (s.Context.Enter(s.Primary)) start(false);
        }
        catch (Exception ex)
        {
            // on failure the proof is dropped and the primary's recovery restarted before
            // rethrowing, so a later Tick can evaluate again; Defeats stays incremented.
            LastError = ex.ToString();
            Reset();
            s.Recovery.Begin(s.Primary, false, false);
            throw;
        }
    }
    internal void Story()
    {
        // a live proof of either kind makes this a no-op.
        if (Active) return;
        proof = Capture(true);
        s.Recovery.Cancel(s.Primary);
        s.Transports?.Clear();
    }
    internal bool AdmitHero(PlayerSlot p)
    {
        // only the primary slot's hero is admitted, once per proof.
        if (p.Index != 0 || !Valid(proof) || proof.HeroCreated) return false;
        proof.HeroCreated = true;
        return true;
    }
    internal bool AdmitManager()
    {
        // the manager is admitted once per proof, only after the hero phase started and not while
        // a guest's context is current; a null context passes.
        if (!Valid(proof) || !proof.HeroStarted || proof.ManagerCreated || s.Context.Current is { Index: not 0 }) return false;
        proof.ManagerCreated = true;
        return true;
    }
    internal IEnumerator Guard(IEnumerator native, bool manager) => new NativeDeath(this, proof, native, manager, true);
    internal IEnumerator EnsureHeroRoutine(IEnumerator native)
    {
        // without a live proof the native routine is swapped for an empty one, so it never runs;
        // an already wrapped routine, or one whose hero was already created, comes back unchanged.
        if (!Valid(proof)) return Empty();
        if (native is INativeDeathRoutine || proof.HeroCreated) return native;
        proof.HeroCreated = true;
        return Guard(native, false);
    }
    internal void Reset() => proof = null;
    internal static IEnumerator Empty() { yield break; }
    internal static bool FatalEvent(string name) => name is "HERO DEATH" or "HERO DEAD" or "PLAYER DEATH" or "PLAYER DEAD";
    // transport destroy notifications are delayed one frame, so late fatal
    // signals from an already-dead local source can arrive after proof/reset.
    // the party coordinator owns the death outcome; suppress only another
    // local participant's legitimate fatal broadcast during that window.
    internal bool BlockNotification(PlayerSlot recipient, PlayerSlot source, string name) =>
        FatalEvent(name) && !Active && Enabled && source != null && s.Recovery.Fatal(source) && !ReferenceEquals(recipient, source);
    internal object Snapshot() => new { active = Active, story = proof?.Story == true, defeats = Defeats, heroStarted = proof?.HeroStarted == true, managerStarted = proof?.ManagerStarted == true, error = LastError };
    internal static bool IsFrostDeath(object death) => NativeDeathFactory.Frost.Equals(death);
    private static void StartNative(LocalSession s, bool story)
    {
        // story deaths use the frost type, all others the normal one; IsFrostDeath compares
        // against the same cached value.
        object death = story ? NativeDeathFactory.Frost : NativeDeathFactory.Normal;
        // Die(false, death) is invoked on the primary's hero and its routine goes through
        // EnsureHeroRoutine before being started on that hero.
        IEnumerator native = (IEnumerator)NativeDeathFactory.Die.Invoke(s.Primary.Hero, new object[] { false, death });
        s.Primary.Hero.StartCoroutine(s.Death.EnsureHeroRoutine(native));
    }
    private static class NativeDeathFactory
    {
        /// <summary>
        /// resolved once when this class is first used, in field order; if the enum or method is
        /// absent the type initializer throws and every use fails.
        /// </summary>
        private static readonly Type DeathTypes = typeof(HeroController).GetNestedType("DeathTypes", BindingFlags.NonPublic) ?? throw new MissingMemberException(typeof(HeroController).FullName, "DeathTypes");
        internal static readonly object Normal = Enum.Parse(DeathTypes, "Normal");
        internal static readonly object Frost = Enum.Parse(DeathTypes, "Frost");
        internal static readonly MethodInfo Die = typeof(HeroController).GetMethod("Die", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(bool), DeathTypes }, null) ?? throw new MissingMethodException(typeof(HeroController).FullName, "Die");
    }
    // coroutine lifetime is authority; outer wrappers or a false phase bool
    // cannot keep an abandoned native chain acting.
    private sealed class NativeDeath : INativeDeathRoutine, IEnumerator, IDisposable
    {
        private readonly PartyDeath owner;
        private readonly Proof proof;
        private readonly IEnumerator native;
        private readonly bool manager, root;
        /// <summary>
        /// stepping marks a MoveNext in progress, pending holds a Dispose requested during it,
        /// natural records that the native routine ran to its end.
        /// </summary>
        private bool started, disposed, stepping, pending, natural;
        /// <summary>
        /// wrapper around the enumerator most recently yielded, which Unity runs as a nested
        /// coroutine.
        /// </summary>
        private NativeDeath child;
        internal NativeDeath(PartyDeath owner, Proof proof, IEnumerator native, bool manager, bool root = false)
        {
            this.owner = owner;
            this.proof = proof;
            this.native = native;
            this.manager = manager;
            this.root = root;
        }
        public object Current { get; private set; }
        public bool MoveNext()
        {
            if (disposed) return false;
            bool live = owner.Valid(proof);
            // a manager chain may keep going after the proof lapses only if it had started and its
            // last nested routine finished on its own.
            bool liveRestart = manager && started && child is { natural: true };
            if (!live && !liveRestart) { Dispose(); return false; }
            using var _ = live ? owner.s.Context.Enter(owner.s.Primary) : default;
            // set first so a Dispose reached from inside native.MoveNext only marks pending
            // instead of releasing the enumerator mid-call.
            stepping = true;
            try
            {
                if (!started)
                {
                    // only the root that opens this chain may start
                    // its phase.
                    if (root)
                    {
                        // the root claims its phase flag on the first step; if that phase already
                        // started for this proof the chain is discarded.
                        if (proof == null || (manager ? proof.ManagerStarted : proof.HeroStarted)) { Dispose(); return false; }
                        if (manager) proof.ManagerStarted = true; else proof.HeroStarted = true;
                    }
                    started = true;
                }
                child = null;
                bool more = native.MoveNext();
                if (!more) { natural = true; Dispose(); return false; }
                // the native step may have disposed this wrapper through re-entry; its yielded
                // value is then dropped.
                if (disposed) return false;
                Current = native.Current;
                // yielded enumerators become non-root children with the same proof and phase, so
                // nested steps get the same check.
                if (Current is IEnumerator e) Current = child = new NativeDeath(owner, proof, e, manager);
                return true;
            }
            catch { Dispose(); throw; }
            finally
            {
                stepping = false;
                // a dispose deferred during the step is released here, after stepping is cleared.
                if (pending) Release();
            }
        }
        public void Reset() => throw new NotSupportedException();
        public void Dispose()
        {
            if (disposed) return;
            disposed = true; pending = true;
            // repeated calls do nothing; release waits while a step is running.
            if (!stepping) Release();
        }
        private void Release()
        {
            pending = false;
            // with a live proof the chain is disposed inside the primary's context; a lapsed
            // manager chain is disposed without it, while a lapsed hero chain only disposes its
            // child and clears Current.
            if (owner.Valid(proof)) using (owner.s.Context.Enter(owner.s.Primary)) DisposeNative();
            else if (manager) DisposeNative();
            else { child?.Dispose(); Current = null; }
        }
        private void DisposeNative()
        {
            // the native enumerator is still disposed if disposing the child throws.
            try { child?.Dispose(); }
            finally { Current = null; (native as IDisposable)?.Dispose(); }
        }
    }
    internal void StartStoryFromGuest()
    {
        // unlike Story, this also starts the frost death under the primary's context.
        if (Active) return;
        Story();
        using (s.Context.Enter(s.Primary))
        {
            start(true);
        }
    }

    private sealed class Proof
    {
        /// <summary>
        /// Created flags are set by the admit checks and EnsureHeroRoutine, Started flags by the
        /// root wrapper's first step.
        /// </summary>
        internal bool Story, HeroCreated, HeroStarted, ManagerCreated, ManagerStarted;
        /// <summary>
        /// empty by default, which Valid treats as invalid.
        /// </summary>
        internal ActorHandle[] Actors = Array.Empty<ActorHandle>();
    }
}
