/*
 * Tracks scripted FSM scenes that take a local player's control and gives control and animation
 * back if the scene ends without doing so. BeforeControl and AfterControl bracket hero control
 * calls, and BeforeAnimationStop brackets animation stops. Together they open one Event per FSM
 * root with one Lease per player, and a take counts only when the control version moves by exactly
 * one. A matching RegainControl, the callback from BeforeSignal, or Tick's footer and source
 * checks end an Event. Tick then waits out the cohort deadline and periodically repairs each lease
 * whose player is free. Per-session state sits in a weak table, and every game query goes through
 * replaceable delegates in WeakRecoveryBackend.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
    /// <summary>
    /// Bundles each game query and action the recovery uses as a replaceable delegate, so
    /// UseBackend can swap any of them per session while the recovery logic stays the same.
    /// </summary>
    internal sealed class WeakRecoveryBackend
    {
        internal Func<HeroController, PlayerSlot> Resolve = h => LocalSession.Active?.Resolve(h);
        internal Func<object, PlayerSlot> Target = o => LocalSession.Active?.Resolve(o);
        /// <summary>
        /// When the player is the current native context, the live static
        /// HeroController.ControlVersion is read; otherwise the slot's stored copy is used.
        /// </summary>
        internal Func<PlayerSlot, int> Version = p => LocalSession.Active?.Context.Current == p ? HeroController.ControlVersion : p.ControlVersion;
        internal Func<Fsm, bool> SourceAlive = f => (UnityEngine.Object)f.Owner && f.Owner.isActiveAndEnabled;
        /// <summary>
        /// A player counts as available only when requested, ready, not down, with an empty error,
        /// positive health, a hero object and a hero that is not dead.
        /// </summary>
        internal Func<PlayerSlot, bool> Available = p => p.Requested && p.Ready && !p.Down && p.Error.Length == 0 && p.Data.health > 0 && p.Hero && !p.Hero.cState.dead;
        /// <summary>
        /// Passes no permitted lock states, so any ControlLocked bit on the hero blocks a restore.
        /// </summary>
        internal Func<PlayerSlot, bool> CanRestore = p => RuntimeCanRestore(p, 0);
        internal Func<PlayerSlot, bool> Animating = p => Animation.Get(p.Hero).controlEnabled;
        internal Func<PlayerSlot, bool> AnimationLocked = p => p.Hero.IsBlocked(HeroLockStates.AnimationLocked);
        internal Action<PlayerSlot, int> ResumeAnimation = (p, version) => p.Hero.StartAnimationControl(version);
        internal Action<PlayerSlot> Regain = p => p.Hero.RegainControl();
        private static readonly FieldAccess.InstanceField<HeroController, HashSet<object>> Blockers = FieldAccess.Instance<HeroController, HashSet<object>>("inputBlockers");
        private static readonly FieldAccess.InstanceField<HeroController, HeroAnimationController> Animation = FieldAccess.Instance<HeroController, HeroAnimationController>("animCtrl");

        // The caller supplies only semantics that are not derivable from one
        // hero.
        internal static bool RuntimeCanRestore(PlayerSlot p, HeroLockStates permitted)
        {
            HeroController hero = p.Hero;
            HeroControllerStates state = hero.cState;
            LocalSession s = LocalSession.Active;
            // A lock bit blocks only if it is inside ControlLocked and not in permitted. For
            // example, a hero locked only by a bit outside ControlLocked passes this test.
            if (!p.Connected || p.Suspended || p.WaitingForExit || !hero.isHeroInPosition || hero.IsStunned ||
                state.recoiling || state.dead || state.hazardDeath || state.hazardRespawning ||
                state.transitioning || state.isInCutsceneMovement ||
                (hero.HeroLockState & ~permitted & HeroLockStates.ControlLocked) != 0 ||
                p.Data.atBench || p.Data.isInventoryOpen) { return false; }
            // The session checks run only when a session is active. Without one, only the
            // hero-level checks and the blockers decide.
            if (s != null && (!s.RoomReady || s.Manager.GameState != GlobalEnums.GameState.PLAYING ||
                s.Manager.IsInSceneTransition || s.ActionCleanup.IsActive(p) ||
                s.InteractionRouting.InputFor(p) || s.Recovery.Active(p) || s.Rescue.IsGhost(p) || s.Transports.Has(p))) { return false; }
            // Any remaining input blocker vetoes the restore. Null entries are skipped, and a
            // Unity object that has been destroyed compares false in Unity and is ignored too, so
            // only live or non-Unity blockers count.
            foreach (object blocker in Blockers.Get(hero))
            {
                if (blocker == null) { continue; }
                if (blocker is not UnityEngine.Object obj || obj) { return false; }
            }
            return true;
        }
    }

    // One FSM activation holds the leases of the players whose control it
    // took. A natural native release ends the activation through the phase
    // presentation; no universal activation timeout is invented.
    internal static class WeakEventRecovery
    {
        /// <summary>
        /// Tracks one player's part in an Event. Expected is the control version a pending take
        /// must reach. Version is the confirmed version, and AnimationVersion is the
        /// animation-control version after an owned stop. Last keeps the deferral trace from
        /// repeating every tick.
        /// </summary>
        private sealed class Lease
        {
            internal readonly PlayerSlot Player;
            internal readonly ActorPreparation Identity;
            internal int Expected, Version, AnimationVersion;
            internal bool Pending, Confirmed, AnimationOwned;
            internal string Last = "";
            internal Lease(LocalSession s, PlayerSlot p) { Player = p; Identity = new ActorPreparation(s, p); }
        }

        /// <summary>
        /// Holds one activation of a root FSM. Clock advances only after the activation has ended.
        /// Deadline bounds how long the cohort's presentation may stay pending, and Next is the
        /// clock value of the next repair pass.
        /// </summary>
        private sealed class Event
        {
            internal readonly Fsm Root;
            internal readonly long Serial;
            internal bool Ended;
            internal double Clock, Deadline, Next;
            internal SharedWeakness.Run Cohort;
            internal FsmState Observed;
            internal SendEventToRegister Footer;
            internal readonly List<Lease> Leases = new List<Lease>();
            internal Event(Fsm root, long serial) { Root = root; Serial = serial; }
        }

        /// <summary>
        /// Active maps each root to its newest Event. Events also keeps ended Events until their
        /// leases are resolved, so one root can have several Events in Events at once.
        /// </summary>
        private sealed class World
        {
            internal long Serial;
            internal WeakRecoveryBackend Engine = new WeakRecoveryBackend();
            internal readonly Dictionary<Fsm, Event> Active = new Dictionary<Fsm, Event>(ReferenceComparer<Fsm>.Instance);
            internal readonly List<Event> Events = new List<Event>();
        }

        /// <summary>
        /// Keyed weakly, so a session's World is dropped with the session and needs no explicit
        /// cleanup beyond Clear.
        /// </summary>
        private static readonly ConditionalWeakTable<LocalSession, World> worlds =
            new ConditionalWeakTable<LocalSession, World>();
        /// <summary>
        /// Set only while Tick calls Regain or ResumeAnimation. It makes BeforeControl and
        /// AfterControl ignore the control calls the repair itself causes, so a repair never opens
        /// or confirms a lease.
        /// </summary>
        [ThreadStatic] private static bool repairing;
        internal static bool Repairing => repairing;

        internal static void UseBackend(LocalSession s, WeakRecoveryBackend engine)
        {
            worlds.GetOrCreateValue(s).Engine = engine;
        }

        private static int Version(LocalSession s, World w, PlayerSlot p)
        {
            // Reads the version inside the player's native context, so the default Version
            // delegate takes the live static value for that player.
            using (NativeContext.Lease _ = s.Context.Enter(p, false)) { return w.Engine.Version(p); }
        }

        private static void Trace(LocalSession s, Event e, string detail, PlayerSlot p = null)
        {
            // The player argument is passed one-based, and 0 means no player.
            s.Trace?.Record("weak-recovery",
                "EVENT_RECOVERY activation=" + e.Serial + " root=" + ActorFsmOwnership.Id(e.Root) + " " + detail,
                p == null ? 0 : p.Index + 1);
        }

        // A RelinquishControl from an owned FSM opens a pending lease; only
        // the confirmed take in AfterControl makes the lease repairable.
        internal static void BeforeControl(
            LocalSession s, HeroController hero, string method, Fsm source)
        {
            // Only RelinquishControl variants open leases, and only when the session is bound and
            // the party is requested.
            if (repairing || !s.Bound || !SharedWeakness.RequestedParty(s) || !method.StartsWith("RelinquishControl", StringComparison.Ordinal)) { return; }
            Fsm root = SceneHeroBindings.WeakRoot(source);
            PlayerSlot owner;
            if (root == null || !ActorFsmOwnership.TryOwner(s, root, out owner) || owner == null) { return; }
            World w = worlds.GetOrCreateValue(s);
            PlayerSlot actor = w.Engine.Resolve(hero);
            // The hero must be the current player and available. Otherwise no Event is created for
            // this call.
            if (actor == null || !s.IsCurrent(actor) || !w.Engine.Available(actor)) { return; }
            // A missing or ended Event for this root is replaced by a fresh one with the next
            // serial. Any ended Event stays in Events for its own repair.
            if (!w.Active.TryGetValue(root, out Event e) || e.Ended)
            {
                e = new Event(root, ++w.Serial);
                w.Active[root] = e;
                w.Events.Add(e);
            }
            Lease l = e.Leases.Find(x => ReferenceEquals(x.Player, actor) && x.Identity.Current);
            int version = Version(s, w, actor);
            if (hero.controlReqlinquished)
            {
                // A prior native restriction is not adopted unless this
                // lease already owns it at the current version.
                if (l == null || !l.Confirmed || l.Version != version) { Trace(s, e, "take not owned: prior native restriction", actor); return; }
            }
            if (l == null) { l = new Lease(s, actor); e.Leases.Add(l); }
            // The take is proven later only if the version rises by exactly one. For example,
            // version 7 here sets Expected 8, and an intervening take that reaches 9 leaves the
            // lease unconfirmed.
            l.Expected = version + 1; l.Pending = true;
        }

        /// <summary>
        /// Extracts the hero method an action calls from the three action kinds that can call it. A
        /// CallMethodProper counts only when its behaviour is HeroController, and any other action
        /// yields null.
        /// </summary>
        private static string Method(FsmStateAction action)
        {
            switch (action)
            {
                case CallMethodProper call when call.behaviour?.Value == "HeroController":
                    return call.methodName?.Value;
                case SendMessage send: return send.functionCall?.FunctionName;
                case HeroControllerMethods method: return method.method.ToString();
                default: return null;
            }
        }

        internal static void AfterControl(
            LocalSession s, HeroController hero, string method, FsmStateAction action)
        {
            // Without a World for the session nothing was ever opened, so nothing can be confirmed
            // or ended.
            if (repairing || !s.Bound || action?.Fsm == null || !worlds.TryGetValue(s, out World w)) { return; }
            Fsm root = SceneHeroBindings.WeakRoot(action.Fsm);
            if (root == null || !w.Active.TryGetValue(root, out Event e)) { return; }
            PlayerSlot actor = w.Engine.Resolve(hero);
            if (actor == null || !s.IsCurrent(actor)) { return; }
            Lease l = e.Leases.Find(x => ReferenceEquals(x.Player, actor) && x.Identity.Current);
            if (l == null) { return; }
            int version = Version(s, w, actor);
            if (method.StartsWith("RelinquishControl", StringComparison.Ordinal))
            {
                // Target-native success is the exact take proof. Any
                // rejection/refusal leaves the slot unchanged.
                if (l.Pending && version == l.Expected && hero.controlReqlinquished)
                {
                    l.Pending = false; l.Confirmed = true; l.Version = version;
                    Trace(s, e, "owned native take version=" + version, actor);
                }
                return;
            }
            // Only an exact RegainControl action of the root's active state,
            // aimed at this player, ends the activation.
            if (method != "RegainControl" || e.Ended || hero.controlReqlinquished ||
                !l.Confirmed || l.Version != version || !ReferenceEquals(action.Fsm, root) ||
                !ReferenceEquals(root.ActiveState, action.State) || Method(action) != "RegainControl") { return; }
            // A HeroControllerMethods action has no animation target, so it is tied to the player
            // through the root's owner. Other actions must target this player directly.
            object trigger = SceneHeroBindings.AnimationTarget(action);
            if (action is HeroControllerMethods)
            {
                if (!ActorFsmOwnership.TryOwner(s, root, out PlayerSlot owner) || !ReferenceEquals(owner, actor)) { return; }
            }
            else if (trigger == null || !ReferenceEquals(w.Engine.Target(trigger), actor)) { return; }
            e.Cohort = SharedWeakness.RecoveryStamp(s, root);
            // If there is no cohort, the presentation window defaults to 0.5 seconds of Tick
            // clock.
            e.Deadline = e.Cohort?.RecoveryWindow() ?? 0.5;
            e.Ended = true; SharedWeakness.RecoveryEnd(s, e.Cohort);
            Trace(s, e, "native end proven receiver=P" + (actor.Index + 1) + " presentationWindow=" + e.Deadline, actor);
        }

        // Only a direct, enabled story/route tail is interpretable. Its own
        // complete conditions and dispatch are unchanged; no action is added,
        // removed, duplicated, or reordered here.
        internal static SendEventToRegister Handoff(FsmState state)
        {
            // Returns the state's story footer, or null. The state must be named End or be the
            // target of the global WOUND WALK END transition. Its enabled actions must be
            // SetPlayerDataBool actions followed by exactly one SendEventToRegister as the last
            // enabled action.
            if (state == null) { return null; }
            bool route = Array.Exists(state.Fsm?.GlobalTransitions ?? Array.Empty<FsmTransition>(),
                edge => edge?.FsmEvent?.Name == "WOUND WALK END" && edge.ToState == state.Name);
            if (!route && state.Name != "End") { return null; }
            bool flag = false;
            SendEventToRegister footer = null;
            foreach (FsmStateAction action in state.Actions ?? Array.Empty<FsmStateAction>())
            {
                if (!action.Enabled) { continue; }
                // Any enabled action after the footer disqualifies the state, so the footer must
                // come last.
                if (footer != null) { return null; }
                if (action is SetPlayerDataBool) { flag = true; continue; }
                if (action is not SendEventToRegister signal) { return null; }
                footer = signal;
            }
            // An End state that is not a route also needs a SetPlayerDataBool, and the footer must
            // name an event.
            return (flag || route) && !string.IsNullOrEmpty(footer?.eventName?.Value) ? footer : null;
        }

        /// <summary>
        /// Returns a callback to run after the signal is sent, or null when this signal is not the
        /// footer of the root's active state in an open Event.
        /// </summary>
        internal static Action BeforeSignal(LocalSession s, SendEventToRegister signal)
        {
            Fsm root = signal.Fsm;
            if (root == null || !worlds.TryGetValue(s, out World w) || !w.Active.TryGetValue(root, out Event e) ||
                e.Ended || !ReferenceEquals(root.ActiveState, signal.State) || !ReferenceEquals(Handoff(signal.State), signal)) { return null; }
            // The cohort is stamped before the signal runs, so the callback closes the cohort that
            // was current at dispatch.
            SharedWeakness.Run cohort = SharedWeakness.RecoveryStamp(s, root);
            return () =>
            {
                // Finishes only if the Event is still the root's active one. A newer activation of
                // the same root is left alone.
                if (w.Active.TryGetValue(root, out Event current) && ReferenceEquals(current, e)) { FinishHandoff(s, e, cohort, "native story signal"); }
            };
        }

        private static void FinishHandoff(LocalSession s, Event e, SharedWeakness.Run cohort, string reason)
        {
            // Ending is one-way. A second call keeps the first reason, cohort and deadline.
            if (e.Ended) { return; }
            // A zero deadline means Tick does not wait for the presentation before repairs.
            e.Ended = true; e.Cohort = cohort; e.Deadline = 0;
            SharedWeakness.RecoveryClose(s, cohort);
            Trace(s, e, "handoff completed: " + reason);
        }

        /// <summary>
        /// True only for a confirmed, still-current lease of this player at exactly the given
        /// version, in the root's newest Event.
        /// </summary>
        internal static bool OwnsControl(LocalSession s, Fsm root, PlayerSlot player, int version)
        {
            return worlds.TryGetValue(s, out World w) && w.Active.TryGetValue(root, out Event e) &&
                e.Leases.Exists(lease => ReferenceEquals(lease.Player, player) && lease.Identity.Current && lease.Confirmed && lease.Version == version);
        }

        // The Act 3 fall crosses scenes. End only this root's activation, or
        // close its cohort when no open activation exists.
        internal static void AbortActThree(LocalSession s, Fsm root)
        {
            // Stamped before the lookup, so the cohort is closed on both paths.
            SharedWeakness.Run cohort = SharedWeakness.RecoveryStamp(s, root);
            if (worlds.TryGetValue(s, out World w) && w.Active.TryGetValue(root, out Event e) && !e.Ended)
            {
                FinishHandoff(s, e, cohort, "Act 3 fall aborted");
            }
            else { SharedWeakness.RecoveryClose(s, cohort); }
        }

        // Records an animation-control stop by the owning FSM so that the
        // repair can resume it; HeroAnimationController.controlEnabled is read
        // before and after the stop.
        internal static Action BeforeAnimationStop(LocalSession s, HeroController hero, Fsm source)
        {
            // Unlike BeforeControl, this requires the hero to be the root's owner rather than the
            // current player.
            if (source == null || !s.Bound || !SharedWeakness.RequestedParty(s)) { return null; }
            Fsm root = SceneHeroBindings.WeakRoot(source);
            PlayerSlot owner;
            if (root == null || !ActorFsmOwnership.TryOwner(s, root, out owner) || owner == null) { return null; }
            World w = worlds.GetOrCreateValue(s);
            PlayerSlot actor = w.Engine.Resolve(hero);
            if (actor == null || !ReferenceEquals(owner, actor) || !w.Engine.Available(actor)) { return null; }
            if (!w.Active.TryGetValue(root, out Event e) || e.Ended)
            {
                e = new Event(root, ++w.Serial);
                w.Active[root] = e;
                w.Events.Add(e);
            }
            Lease lease = e.Leases.Find(x => ReferenceEquals(x.Player, actor) && x.Identity.Current);
            int before = hero.AnimationControlVersion;
            // If animation control is already off, the stop is adopted only when this lease itself
            // turned it off at the current animation version.
            if (!w.Engine.Animating(actor) && (lease == null || !lease.AnimationOwned || lease.AnimationVersion != before)) { return null; }
            if (lease == null) { lease = new Lease(s, actor); e.Leases.Add(lease); }
            return () =>
            {
                // The stop counts only if it raised the animation version by exactly one and left
                // control off, and only while the Event is open. For example, 4 before and 5 after
                // is recorded as AnimationVersion 5.
                if (!e.Ended && lease.Identity.Current && hero.AnimationControlVersion == before + 1 && !w.Engine.Animating(actor))
                {
                    lease.AnimationVersion = hero.AnimationControlVersion;
                    lease.AnimationOwned = true;
                }
            };
        }

        // Repairs are attempted every 0.25 seconds of advancing time, each
        // step clamped to 0.1 seconds. The current lifecycle validates exact
        // controls; generation does not.
        internal static void Tick(LocalSession s, double delta, bool advancing)
        {
            if (!worlds.TryGetValue(s, out World w)) { return; }
            // Iterates backwards so that Remove can delete index i without skipping an Event.
            for (int i = w.Events.Count - 1; i >= 0; i--)
            {
                Event e = w.Events[i];
                // A session that is unbound or no longer active drops every Event without
                // repairing.
                if (!s.Bound || !ReferenceEquals(LocalSession.Active, s)) { Remove(w, e, i); continue; }
                if (!e.Ended)
                {
                    if (!w.Engine.SourceAlive(e.Root))
                    {
                        FinishHandoff(s, e, SharedWeakness.RecoveryStamp(s, e.Root), "source disabled");
                    }
                    else
                    {
                        FsmState observed = e.Root.ActiveState;
                        // The footer is recomputed only when the active state changes, so Handoff
                        // runs once per state.
                        if (!ReferenceEquals(e.Observed, observed)) { e.Observed = observed; e.Footer = Handoff(observed); }
                        // An open Event skips the clock and repairs entirely until its footer
                        // finishes or its source dies.
                        if (e.Footer?.Finished != true) { continue; }
                        FinishHandoff(s, e, SharedWeakness.RecoveryStamp(s, e.Root), "completed native footer");
                    }
                }
                if (advancing && delta > 0 && !double.IsNaN(delta) && !double.IsInfinity(delta))
                    e.Clock += Math.Min(delta, .1);
                if (!advancing) { continue; }
                if (SharedWeakness.RecoveryPending(s, e.Cohort))
                {
                    // Repairs wait until the clock reaches the deadline while the cohort is
                    // pending. For a 0.5 window that takes at least five advancing ticks.
                    if (e.Clock < e.Deadline) { continue; }
                    // The presentation owner may already be gone. Shared
                    // delay state still owns the transition boundary, so
                    // release only this event's own cohort at the deadline.
                    Trace(s, e, "presentation callback deadline after proven native end; releasing own cohort");
                    SharedWeakness.RecoveryClose(s, e.Cohort);
                }
                if (e.Clock < e.Next) { continue; }
                e.Next = e.Clock + .25;
                for (int j = e.Leases.Count - 1; j >= 0; j--)
                {
                    Lease l = e.Leases[j]; PlayerSlot p = l.Player;
                    // A lease whose identity changed, whose player is unavailable, that was never
                    // confirmed, or whose control version moved on is dropped without any repair.
                    if (!l.Identity.Current || !w.Engine.Available(p) || !l.Confirmed || Version(s, w, p) != l.Version)
                    {
                        // Retirement is not a repair method.
                        Trace(s, e, "retired or superseded control lease; no repair", p);
                        e.Leases.RemoveAt(j);
                        continue;
                    }
                    using (NativeContext.Lease _ = s.Context.Enter(p, false))
                    {
                        // Animation still needs resuming only if this lease stopped it, nothing
                        // changed its version since, and it is still off.
                        bool pendingAnimation = l.AnimationOwned && l.AnimationVersion == p.Hero.AnimationControlVersion && !w.Engine.Animating(p);
                        // Nothing is left to repair, so the lease is dropped.
                        if (!p.Hero.controlReqlinquished && !pendingAnimation) { e.Leases.RemoveAt(j); continue; }
                        // Any foreign restriction defers the repair.
                        if (!w.Engine.CanRestore(p))
                        {
                            // A deferred lease is retried on the next pass, and the trace is
                            // written only once per deferral.
                            if (l.Last != "deferred") { l.Last = "deferred"; Trace(s, e, "repair deferred: foreign restriction", p); }
                            continue;
                        }
                        repairing = true;
                        try
                        {
                            // Grants are stacked. Unwind only this lease and
                            // no fraction of another event or native owner.
                            if (p.Hero.controlReqlinquished)
                            {
                                Trace(s, e, "repair native control version=" + l.Version, p);
                                w.Engine.Regain(p);
                            }
                            // Animation resumes only after control is back. All versions must
                            // still match the lease, and the hero must not be animation-locked.
                            if (!p.Hero.controlReqlinquished && pendingAnimation && l.Identity.Current &&
                                w.Engine.Version(p) == l.Version && p.Hero.AnimationControlVersion == l.AnimationVersion &&
                                !w.Engine.AnimationLocked(p)) { w.Engine.ResumeAnimation(p, l.AnimationVersion); }
                        }
                        finally { repairing = false; }
                        // The lease stays for another pass if control is still relinquished or the
                        // owned animation stop is still in effect.
                        if (!p.Hero.controlReqlinquished && (!pendingAnimation || l.AnimationVersion != p.Hero.AnimationControlVersion || w.Engine.Animating(p)))
                        {
                            Trace(s, e, "repair completed", p); e.Leases.RemoveAt(j);
                        }
                    }
                }
                // An Event with no leases is removed, whether it has ended or not.
                if (e.Leases.Count == 0) { Remove(w, e, i); }
            }
        }

        private static void Remove(World w, Event e, int index)
        {
            w.Events.RemoveAt(index);
            // Active is cleared only if it still points at this Event, so a newer activation of
            // the same root stays registered.
            if (w.Active.TryGetValue(e.Root, out Event current) && ReferenceEquals(current, e)) { w.Active.Remove(e.Root); }
        }

        internal static string Describe(LocalSession s)
        {
            // Returns a diagnostic string, with Events separated by ";" and one bracketed entry
            // per lease.
            if (!worlds.TryGetValue(s, out World w) || w.Events.Count == 0) { return "eventRecovery=none"; }
            List<string> parts = new List<string>();
            foreach (Event e in w.Events)
            {
                string text = "eventRecovery=" + e.Serial + " root=" + ActorFsmOwnership.Id(e.Root) +
                    " ended=" + e.Ended + " clock=" + e.Clock + " deadline=" + e.Deadline +
                    " cohortPending=" + SharedWeakness.RecoveryPending(s, e.Cohort);
                foreach (Lease l in e.Leases)
                {
                    text += " P" + (l.Player.Index + 1) + "[current=" + l.Identity.Current + " pending=" + l.Pending +
                        " confirmed=" + l.Confirmed + " expected=" + l.Expected + " version=" + l.Version + " last=" + l.Last + "]";
                }
                parts.Add(text);
            }
            return string.Join(";", parts);
        }

        internal static void Clear(LocalSession s)
        {
            // Drops all Events and leases without repairing, and keeps the World and its backend.
            if (worlds.TryGetValue(s, out World w)) { w.Active.Clear(); w.Events.Clear(); }
        }
    }
}
