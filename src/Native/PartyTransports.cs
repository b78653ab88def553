/*
 * Lets several players share one lift or teleport trip. A player charges a transport host with
 * Charge. Wrap then turns the host's own coroutine into a Travel enumerator. On its first step,
 * the Travel captures the body of every eligible player. It then runs the native routine in the
 * pilot's context, holds the other bodies on the pilot until the routine ends, and lands each body
 * beside the pilot. Tick polls the travel against a timeout and against host, target and pilot
 * validity. Disable, Retire and Clear capture their cleanup first and run each step in isolation.
 * NativeBackend ties this to WeaverLift fields, with Body saving and restoring hero state and
 * SceneLease undoing the lift's scene changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using InControl;
using HutongGames.PlayMaker;
using GlobalEnums;
using GlobalSettings;
using TeamCherry.NestedFadeGroup;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
    internal sealed class PartyTransports
    {
        private readonly LocalSession s;
        private readonly TransportBackend backend;
        /// <summary>
        /// Keyed by reference on the host object. The stored ticket is compared by identity, so a
        /// travel that releases an old ticket cannot remove a newer Charge made on the same host.
        /// </summary>
        private readonly Dictionary<object, ChargeTicket> initiators = new Dictionary<object, ChargeTicket>(ReferenceComparer<object>.Instance);
        /// <summary>
        /// A reference-identity token that holds the actor handle seen at charge time. Two tickets
        /// for the same handle are still distinct.
        /// </summary>
        private sealed class ChargeTicket
        {
            internal readonly ActorHandle Handle;
            internal ChargeTicket(ActorHandle handle) { Handle = handle; }
        }
        /// <summary>
        /// Items are added only by Wrap, which refuses while Busy, so this set holds at most one
        /// Travel. A Travel removes itself at the end of Release.
        /// </summary>
        private readonly HashSet<Travel> travels = new HashSet<Travel>();
        internal readonly PartyHarpoons Harpoons;
        internal readonly TravelMenus Menus;
        internal readonly TravelCutsceneInputs CutsceneInputs;
        /// <summary>
        /// One entry per lift. Wrapped is the delegate actually attached to the hero's
        /// heroInPosition, and Default is the caller's original callback, kept for
        /// RemoveSubscription. Staleness is detected by comparing Wrapped by reference.
        /// </summary>
        private readonly Dictionary<MonoBehaviour, (HeroController Hero, HeroController.HeroInPosition Default, HeroController.HeroInPosition Wrapped)> subscriptions =
            new Dictionary<MonoBehaviour, (HeroController, HeroController.HeroInPosition, HeroController.HeroInPosition)>(ReferenceComparer<MonoBehaviour>.Instance);
        /// <summary>
        /// Holds the most recent failure or the abort/timeout message, overwritten each time.
        /// Snapshot exposes it.
        /// </summary>
        internal string LastError = "";
        internal bool Busy => travels.Count > 0;
        /// <summary>
        /// The default constructor binds to NativeBackend; the second constructor lets another
        /// backend be injected.
        /// </summary>
        internal PartyTransports(LocalSession s) : this(s, new NativeBackend(s)) { }
        internal PartyTransports(LocalSession s, TransportBackend backend)
        {
            this.s = s;
            this.backend = backend;
            Harpoons = new PartyHarpoons(s);
            Menus = new TravelMenus(s, this, backend);
            CutsceneInputs = new TravelCutsceneInputs(this, backend);
        }
        /// <summary>
        /// Counts only passengers that Travel.Has still accepts: disposed travels, retired players
        /// and stale identities are excluded.
        /// </summary>
        internal bool Has(PlayerSlot p) { foreach (var c in travels) if (c.Has(p)) return true; return false; }
        /// <summary>
        /// Broader than Has: it also covers the pilot, a player whose body is being captured right
        /// now, and one whose body is mid-release. Recovery must not touch any of these.
        /// </summary>
        internal bool BlocksRecovery(PlayerSlot p)
        {
            foreach (var t in travels)
                if (t.OwnsPilot(p) || t.OwnsPassenger(p)) return true;
            return false;
        }
        private static bool ReadyForTrip(LocalSession s, PlayerSlot p)
        {
            // A non-empty Error text or zero health excludes the player. Such players are left
            // behind rather than blocking the trip.
            return s.IsCurrent(p) && p.Requested && p.Ready && !p.Down && p.Error.Length == 0 && p.Data.health > 0;
        }
        /// <summary>
        /// NativeBackend adds a live hero that is not dead, hazard-dead or transitioning.
        /// </summary>
        private bool Eligible(PlayerSlot p) { return ReadyForTrip(s, p) && backend.Available(p); }
        /// <summary>
        /// Dereferences p.Hero without a check. Every caller tests Eligible or backend.Available
        /// first, so the hero exists by the time this runs.
        /// </summary>
        private static bool DepartureFree(LocalSession s, PlayerSlot p)
        {
            HeroController hero = p.Hero;
            return !p.WaitingForExit && !p.Data.atBench && !p.Data.isInventoryOpen && !s.Rescue.IsGhost(p) &&
                   !hero.controlReqlinquished && !hero.cState.isInCutsceneMovement &&
                   !hero.IsBlocked(HeroLockStates.ControlLocked) && !hero.IsBlocked(HeroLockStates.GravityLocked);
        }
        /// <summary>
        /// An eligible player who is busy blocks the trip, while an ineligible player is simply
        /// skipped. Example: with three players, one sitting at a bench gives false, but one who is
        /// Down is ignored and stays behind.
        /// </summary>
        internal bool CanDepart()
        {
            if (!s.AcceptsNewWork) return false;
            foreach (PlayerSlot p in s.Slots)
                if (Eligible(p) && !DepartureFree(s, p)) return false;
            return s.AcceptsNewWork;
        }
        /// <summary>
        /// Stricter than CanDepart for everyone except the initiator. A ready player whom the
        /// backend reports unavailable, or who is hazard-respawning, binding or recoiling, blocks
        /// confirmation instead of being skipped. Any running travel also blocks it.
        /// </summary>
        internal bool CanConfirmMap(PlayerSlot initiator)
        {
            if (!s.AcceptsNewWork || Busy) return false;
            foreach (PlayerSlot p in s.Slots)
            {
                if (p == initiator || !ReadyForTrip(s, p)) continue;
                if (!backend.Available(p) || p.Hero.cState.hazardRespawning || p.Hero.cState.isBinding ||
                    p.Hero.cState.recoiling || !DepartureFree(s, p)) return false;
            }
            return s.AcceptsNewWork;
        }
        internal void Charge(object host, PlayerSlot p)
        {
            // A later Charge on the same host replaces the earlier ticket. Pilot then only accepts
            // the newer one.
            if (!s.AcceptsNewWork || Busy || !Eligible(p) || !s.AcceptsNewWork || Busy) return;
            initiators[host] = new ChargeTicket(p.Handle);
        }
        /// <summary>
        /// A charged host is bound to its ticket. If the ticket's handle is no longer registered,
        /// no longer holds its slot, is not eligible, or has been replaced, this returns null with
        /// no fallback. Only hosts without a ticket fall back to the primary player, or to the
        /// context player when no target selection is active.
        /// </summary>
        internal PlayerSlot Pilot(object host)
        {
            if (!s.AcceptsNewWork) return null;
            if (initiators.TryGetValue(host, out ChargeTicket ticket))
            {
                ActorHandle h = ticket.Handle;
                if (!s.Registry.IsCurrent(h) || s.Slots[h.Slot].Handle != h || !Eligible(s.Slots[h.Slot]) || !ChargeCurrent(host, ticket) || !s.AcceptsNewWork) return null;
                return s.Slots[h.Slot];
            }
            PlayerSlot selected = s.Context.IsTargetSelection ? s.Primary : (s.Context.Current ?? s.Primary);
            return !Eligible(selected) || !s.AcceptsNewWork ? null : selected;
        }
        private bool ChargeCurrent(object host, ChargeTicket ticket)
        {
            return initiators.TryGetValue(host, out ChargeTicket current) && ReferenceEquals(current, ticket);
        }
        private void RemoveCharge(object host, ChargeTicket ticket)
        {
            if (ticket != null && ChargeCurrent(host, ticket)) initiators.Remove(host);
        }
        /// <summary>
        /// When refused, this returns PartyDeath.Empty() so the caller's coroutine ends at once.
        /// Otherwise the Travel is registered before it is returned, which makes Busy true and
        /// refuses any further Wrap until it releases.
        /// </summary>
        internal IEnumerator Wrap(object host, object target, IEnumerator native, object visual = null)
        {
            PlayerSlot pilot = Pilot(host);
            if (!s.AcceptsNewWork || Busy || pilot == null) return PartyDeath.Empty();
            Travel travel = new Travel(this, host, target, pilot, native, visual);
            travels.Add(travel);
            return travel;
        }
        internal void Track(Component host)
        {
            // NativeBackend attaches or reuses a TransportLifetime component on the host's
            // GameObject, pointing it back at this owner.
            backend.Track(host, this);
        }
        /// <summary>
        /// Replaces any earlier subscription for the lift with a one-shot wrapper. It captures the
        /// primary's handle and the active LocalSession now, and forwards the callback only if both
        /// are unchanged when the hero reports in position.
        /// </summary>
        internal void Subscribe(MonoBehaviour lift, HeroController hero, HeroController.HeroInPosition callback)
        {
            if (!s.AcceptsNewWork) return;
            Unsubscribe(lift);
            ActorHandle owner = s.Primary.Handle;
            LocalSession session = LocalSession.Active;
            HeroController.HeroInPosition wrapped = null; bool dispatching = false;
            // A null captured session is accepted only while LocalSession.Active is still null.
            // The hero must also still be the primary's hero, and the primary must hold the same
            // handle.
            bool Current()
            {
                return LocalSession.Active == session && (session == null || ReferenceEquals(session, s)) &&
                    owner == s.Primary.Handle && s.IsCurrent(s.Primary) && ReferenceEquals(hero, s.Primary.Hero) && s.AcceptsNewWork;
            }
            // The dispatching flag stops re-entry from nested invocations. A wrapper that has been
            // replaced or removed does nothing.
            void Forward(bool force)
            {
                if (dispatching || !SubscriptionCurrent(lift, wrapped)) return;
                dispatching = true;
                try
                {
                    // If the backend's Active check throws, the subscription is dropped before
                    // rethrowing, so a broken lift does not keep firing.
                    bool active; try { active = Current() && backend.Active(lift); }
                    catch { if (SubscriptionCurrent(lift, wrapped)) Unsubscribe(lift); throw; }
                    if (!SubscriptionCurrent(lift, wrapped)) return;
                    // Unsubscribing before the callback makes it one-shot, even when it is then
                    // skipped because something is no longer current.
                    Unsubscribe(lift);
                    if (!active || !Current()) return;
                    // Runs the callback in the primary's context. It is skipped if entering the
                    // context caused a new subscription on the same lift.
                    using (s.Context.Enter(s.Primary, false))
                        if (Current() && !subscriptions.ContainsKey(lift))
                            callback(force);
                }
                finally { dispatching = false; }
            }
            wrapped = new HeroController.HeroInPosition(Forward);
            subscriptions[lift] = (hero, callback, wrapped);
            // The wrapper is recorded before it is attached. On failure, only this wrapper's own
            // entry is removed, so a concurrent re-subscription survives.
            try { hero.heroInPosition += wrapped; Track(lift); }
            catch
            {
                if (subscriptions.TryGetValue(lift, out var current) && ReferenceEquals(current.Wrapped, wrapped)) Unsubscribe(lift);
                throw;
            }
        }
        private bool SubscriptionCurrent(MonoBehaviour lift, HeroController.HeroInPosition wrapped)
        {
            return subscriptions.TryGetValue(lift, out var current) && ReferenceEquals(current.Wrapped, wrapped);
        }
        internal void Unsubscribe(MonoBehaviour lift)
        {
            if (!subscriptions.TryGetValue(lift, out var state)) return;
            // The entry is removed before the delegate is detached, so a detach that throws still
            // leaves no record behind.
            subscriptions.Remove(lift);
            state.Hero.heroInPosition -= state.Wrapped;
        }
        /// <summary>
        /// When the callback was wrapped, it finds the entry by hero and original delegate and
        /// removes the wrapper. Otherwise it detaches the callback directly, covering a callback
        /// that was never wrapped. The dictionary is copied because Unsubscribe changes it.
        /// </summary>
        internal void RemoveSubscription(HeroController hero, HeroController.HeroInPosition callback)
        {
            foreach (KeyValuePair<MonoBehaviour, (HeroController Hero, HeroController.HeroInPosition Default, HeroController.HeroInPosition Wrapped)> item in subscriptions.ToArray())
                if (ReferenceEquals(item.Value.Hero, hero) && item.Value.Default == callback) { Unsubscribe(item.Key); return; }
            hero.heroInPosition -= callback;
        }
        internal void Tick()
        {
            if (!s.AcceptsNewWork) return;
            // This flag drives only the departure countdown, which runs on unscaled time. Gameplay
            // ticks use scaled time and GameplayAllowed.
            bool advancing = s.Manager && !s.Manager.isPaused && !s.PanelOpen &&
                !s.Inventory.Active && !s.Manager.IsInSceneTransition && !s.Transitions.Starting && !s.Death.Active &&
                (s.Manager.GameState == GlobalEnums.GameState.PLAYING || s.Manager.GameState == GlobalEnums.GameState.CUTSCENE);
            // Passing tickDeparture false keeps Departure from being ticked twice in one frame.
            Menus.Departure.Tick(Time.unscaledDeltaTime, advancing); Tick(Time.deltaTime, s.GameplayAllowed, false);
        }
        /// <summary>
        /// Entry point for outside callers. It ticks the departure countdown with the same delta as
        /// the travels.
        /// </summary>
        internal void Tick(float delta, bool advancing) { Tick(delta, advancing, true); }
        private void Tick(float delta, bool advancing, bool tickDeparture)
        {
            if (!s.AcceptsNewWork) return;
            Harpoons.Tick();
            Menus.Tick();
            CutsceneInputs.Tick();
            if (tickDeparture) Menus.Departure.Tick(delta, advancing);
            // Iterates a copy because Dispose can remove the Travel through Release. A travel
            // whose host or target went inactive, or whose pilot stopped being valid, is ended;
            // otherwise its timeout advances.
            foreach (Travel t in travels.ToArray())
                if (!backend.Active(t.Host) || !backend.Active(t.Target) || !t.ValidPilot) t.Dispose();
                else t.Watch(delta, advancing);
            // A charge on a host that went inactive is dropped; RemoveCharge leaves a newer ticket
            // in place.
            foreach (KeyValuePair<object, ChargeTicket> charge in initiators.ToArray())
                if (!backend.Active(charge.Key)) RemoveCharge(charge.Key, charge.Value);
            foreach (KeyValuePair<MonoBehaviour, (HeroController Hero, HeroController.HeroInPosition Default, HeroController.HeroInPosition Wrapped)> item in subscriptions.ToArray())
                if (!backend.Active(item.Key) && SubscriptionCurrent(item.Key, item.Value.Wrapped)) Unsubscribe(item.Key);
        }
        /// <summary>
        /// Collects the affected travels and routines and captures menu and cutscene cleanup before
        /// anything changes. Each step then runs in isolation so one failure does not skip the
        /// rest. Errors are aggregated, written to LastError and rethrown at the end.
        /// </summary>
        internal void Disable(object host)
        {
            // A travel is owned when the host is either its source or its destination lift.
            Travel[] owned = travels.Where(t => t.Host == host || t.Target == host).ToArray();
            WorldRoutine[] routines = s.WorldRoutines.Where(r => r.Host == host).ToArray();
            Action menus = Menus.CaptureDisable(host);
            Action cutsceneInputs = CutsceneInputs.CaptureDisable(host);
            initiators.Remove(host);
            var errors = new RoutineErrors();
            void Clean(Action action) { try { action(); } catch (Exception e) { errors.Add(e); } }
            if (host is MonoBehaviour lift) Clean(() => Unsubscribe(lift));
            Clean(() => Harpoons.Disable(host));
            Clean(menus); Clean(cutsceneInputs);
            foreach (Travel travel in owned) Clean(travel.Dispose);
            foreach (WorldRoutine routine in routines) Clean(routine.Dispose);
            Exception failure = errors.Result("Transport host cleanup failed.");
            if (failure != null) LastError = failure.ToString();
            errors.Throw("Transport host cleanup failed.");
        }
        internal void Retire(PlayerSlot p)
        {
            // Snapshots the player's identity so that travels are retired only while it still
            // holds. If retirement changes the identity partway through, the remaining travels are
            // left alone.
            ActorPreparation source = new ActorPreparation(s, p);
            ActorHandle handle = p.Handle;
            Travel[] owned = travels.ToArray();
            Action harpoons = Harpoons.CaptureRetire(p);
            Action cutsceneInputs = CutsceneInputs.CaptureRetire(p);
            Action menus = Menus.CaptureRetire(p);
            var errors = new RoutineErrors();
            void Clean(Action action) { try { action(); } catch (Exception e) { errors.Add(e); } }
            // Drops every charge whose ticket names this player's handle, on any host.
            foreach (KeyValuePair<object, ChargeTicket> charge in initiators.ToArray())
                if (charge.Value.Handle == handle) RemoveCharge(charge.Key, charge.Value);
            Clean(harpoons); Clean(cutsceneInputs); Clean(menus);
            foreach (Travel travel in owned) if (source.Current) Clean(() => travel.Retire(p));
            Exception failure = errors.Result("Transport actor retirement failed.");
            if (failure != null) LastError = failure.ToString();
            errors.Throw("Transport actor retirement failed.");
        }
        /// <summary>
        /// Tears everything down with the same isolated, error-collecting pattern. Charges are
        /// cleared first so that no travel or menu can resolve a pilot while cleanup runs.
        /// </summary>
        internal void Clear()
        {
            Travel[] owned = travels.ToArray();
            Action harpoons = Harpoons.CaptureClear();
            Action menus = Menus.CaptureClear();
            Action cutsceneInputs = CutsceneInputs.CaptureClear();
            var errors = new RoutineErrors();
            void Clean(Action action) { try { action(); } catch (Exception e) { errors.Add(e); } }
            initiators.Clear();
            foreach (MonoBehaviour lift in subscriptions.Keys.ToArray()) Clean(() => Unsubscribe(lift));
            Clean(() => Menus.Departure.Clear(null));
            Clean(harpoons); Clean(menus); Clean(cutsceneInputs);
            foreach (Travel travel in owned) Clean(travel.Dispose);
            Exception failure = errors.Result("Transport cleanup failed.");
            if (failure != null) LastError = failure.ToString();
            errors.Throw("Transport cleanup failed.");
        }
        /// <summary>
        /// Diagnostic view. Pending subscriptions are counted by host type, lifts separately from
        /// travel menus.
        /// </summary>
        internal object Snapshot() => new { active = travels.Count, passengers = travels.Sum(t => t.Count), harpoons = Harpoons.Snapshot(), menus = Menus.Snapshot(), travelCutsceneInputBlockers = CutsceneInputs.Count, pendingLiftSubscriptions = subscriptions.Keys.Count(h => h is ManualLift), pendingTravelMenuSubscriptions = subscriptions.Keys.Count(h => h is SpawnStagMenu), error = LastError };

        /// <summary>
        /// A coroutine that replaces the host's own teleport routine. started, nativeDone and
        /// completed mark its progress. stepping and releaseDepth defer Release until no step or
        /// body release is running, and pending records that a deferred Release is due.
        /// </summary>
        private sealed class Travel : ITransportRoutine, IEnumerator, IDisposable
        {
            private sealed class Passenger { internal PlayerSlot Player; internal ActorPreparation Identity; internal TransportBody Body; internal bool Landed; }
            private readonly PartyTransports owner;
            /// <summary>
            /// Snapshot of the host's ticket when the travel was created. It is removed on release
            /// only if it is still the current ticket.
            /// </summary>
            private readonly ChargeTicket charge;
            private readonly PlayerSlot pilot;
            private readonly ActorPreparation identity;
            /// <summary>
            /// releasingBodies has 8 entries indexed by player Index, so indices are expected below
            /// 8.
            /// </summary>
            private readonly List<Passenger> passengers = new List<Passenger>(8);
            /// <summary>
            /// Players removed during the trip. They never count as passengers again, even if their
            /// entry is still in the list while a body step runs.
            /// </summary>
            private readonly HashSet<PlayerSlot> retired = new HashSet<PlayerSlot>();
            private readonly IEnumerator native;
            private readonly object visual;
            private IDisposable scene;
            /// <summary>
            /// Set only while backend.Capture runs, so OwnsPassenger already reports a player whose
            /// body is half captured.
            /// </summary>
            private PlayerSlot capturingPlayer;
            private ActorPreparation capturingIdentity;
            /// <summary>
            /// The passenger whose Land or Hold is running. Retire skips releasing it, and the
            /// finally after that step calls Retire again.
            /// </summary>
            private Passenger bodyStep;
            /// <summary>
            /// Number of ReleaseClaimed calls running. While above zero, MoveNext does not step and
            /// Dispose defers Release.
            /// </summary>
            private int releaseDepth;
            private bool started, disposed, stepping, pending, completed, nativeDone;
            private object current;
            /// <summary>
            /// Seconds of advancing play counted by Watch; it is not wall time.
            /// </summary>
            private double elapsed;
            internal readonly object Host, Target;
            internal Travel(PartyTransports owner, object host, object target, PlayerSlot pilot,
                            IEnumerator native, object visual)
            {
                this.owner = owner; Host = host; Target = target; this.pilot = pilot;
                identity = new ActorPreparation(owner.s, pilot);
                owner.initiators.TryGetValue(host, out charge);
                this.native = native; this.visual = visual;
            }
            internal int Count => passengers.Count;
            internal bool OwnsPilot(PlayerSlot p) => ReferenceEquals(p, pilot) && identity.Current;
            /// <summary>
            /// Covers the three phases in which a body belongs to this trip: being captured, being
            /// released, or held as a current passenger.
            /// </summary>
            internal bool OwnsPassenger(PlayerSlot p) => ReferenceEquals(capturingPlayer, p) && capturingIdentity.Current || releasingBodies[p.Index].Current || passengers.Any(x => ReferenceEquals(x.Player, p) && CurrentPassenger(x));
            internal bool ValidPilot => identity.Current && owner.Eligible(pilot);
            internal bool Has(PlayerSlot p) { if (disposed || retired.Contains(p)) return false; foreach (var x in passengers) if (CurrentPassenger(x) && x.Player == p) return true; return false; }
            /// <summary>
            /// Counts only after departure, during advancing frames with a positive finite delta.
            /// Each frame adds at most 0.15 s, so a 2 s hitch counts as 0.15. A backend limit of
            /// 2+3+1+20 = 26 s disposes the trip once elapsed passes 26. A non-finite limit becomes
            /// 30, and any limit is clamped to 10..600.
            /// </summary>
            internal void Watch(float delta, bool advancing)
            {
                if (!started || !advancing || !PartyMath.Finite(delta) || delta <= 0f) return;
                elapsed += Math.Min(delta, 0.15);
                double limit = owner.backend.Timeout(Host, Target);
                if (!PartyMath.Finite(limit)) limit = 30;
                if (elapsed <= PartyMath.Clamp(limit, 10, 600)) return;
                owner.LastError = "El viaje se interrumpió antes de terminar; se han restaurado los participantes.";
                Dispose();
            }
            public object Current => current;
            private bool CurrentPassenger(Passenger p) => p.Identity.Current;
            /// <summary>
            /// A member is captured only if the trip is live, the member has not been retired,
            /// their identity still holds and they are still eligible.
            /// </summary>
            private bool Capturing(PlayerSlot p, ActorPreparation captured) => !disposed && !retired.Contains(p) && captured.Current && owner.Eligible(p);
            /// <summary>
            /// Disposes as a side effect when it fails, so callers just return false. Every call
            /// re-checks, because any step can disable a lift or change the pilot.
            /// </summary>
            private bool ContinueTravel()
            {
                if (disposed) return false;
                if (ValidPilot && owner.backend.Active(Host) && owner.backend.Active(Target) && !disposed && identity.Current) return true;
                Dispose(); return false;
            }
            /// <summary>
            /// Also publishes the message as the session status and always returns false, so
            /// ContinueDeparture's || reads as a failure.
            /// </summary>
            private bool AbortDeparture()
            {
                owner.LastError = "El grupo inició otra interacción antes de salir; se ha cancelado el viaje.";
                owner.s.Status = owner.LastError;
                Dispose();
                return false;
            }
            private bool ContinueDeparture()
            {
                return ContinueTravel() && (owner.CanDepart() || AbortDeparture());
            }
            /// <summary>
            /// Returning true while stepping or releasing keeps the coroutine alive without
            /// stepping, and Current keeps its previous value. This stops re-entrant steps from
            /// callbacks fired inside the native routine or a body release.
            /// </summary>
            public bool MoveNext()
            {
                if (disposed) return false;
                if (stepping) return true;
                if (releaseDepth > 0) return true;
                stepping = true;
                try
                {
                    if (!ContinueTravel()) return false;
                    LocalSession s = owner.s;
                    if (!started)
                    {
                        // Checked both before and after the camera reset, because the reset can
                        // change what is eligible or free.
                        if (!ContinueDeparture()) return false;
                        started = true; owner.backend.ResetCamera();
                        if (!ContinueDeparture()) return false;
                        // The eligible list and each member's identity are snapshotted up front. A
                        // member who stops being current later is skipped, not aborted on.
                        foreach ((PlayerSlot member, ActorPreparation memberIdentity) in s.Slots.Where(owner.Eligible).Select(p => (p, new ActorPreparation(s, p))).ToArray())
                        {
                            // Each cancel step below may retire a member, which skips only that
                            // member, or leave them unfree, which aborts the whole departure. The
                            // order is rescue, transitions, platforms, then benches.
                            if (!Capturing(member, memberIdentity)) continue;
                            if (!DepartureFree(s, member)) return AbortDeparture();
                            s.Rescue.Cancel(member, false);
                            if (!Capturing(member, memberIdentity)) continue;
                            if (!DepartureFree(s, member)) return AbortDeparture();
                            s.Transitions.Cancel(member);
                            if (!Capturing(member, memberIdentity)) continue;
                            if (!DepartureFree(s, member)) return AbortDeparture();
                            s.Platforms?.Detach(member);
                            if (!Capturing(member, memberIdentity)) continue;
                            if (!DepartureFree(s, member)) return AbortDeparture();
                            s.Benches.Retire(member);
                            if (!Capturing(member, memberIdentity)) continue;
                            if (!DepartureFree(s, member)) return AbortDeparture();
                            using (s.Context.Enter(member, false))
                            {
                                if (!Capturing(member, memberIdentity)) continue;
                                if (!DepartureFree(s, member)) return AbortDeparture();
                                capturingPlayer = member; capturingIdentity = memberIdentity;
                                try
                                {
                                    // The pilot's body is captured without being held, so its own
                                    // routine keeps moving it.
                                    TransportBody body = owner.backend.Capture(member, ReferenceEquals(member, pilot));
                                    passengers.Add(new Passenger { Player = member, Identity = memberIdentity, Body = body });
                                }
                                finally { capturingPlayer = null; capturingIdentity = default; }
                                if (!ContinueTravel()) return false;
                                // Capture can trigger Retire before the passenger is added, so the
                                // retirement is applied again to release the body just captured.
                                if (retired.Contains(member) || !memberIdentity.Current || member.Down) Retire(member);
                                if (!ContinueTravel()) return false;
                            }
                        }
                        // Without a captured pilot there is nothing to follow, so the departure is
                        // abandoned.
                        if (!passengers.Exists(p => ReferenceEquals(p.Player, pilot) && CurrentPassenger(p))) return AbortDeparture();
                        scene = owner.backend.Scene(Host, Target, pilot, visual);
                        if (!ContinueTravel()) return false;
                        s.Trace?.Record("transport", "Weaver departure: " + passengers.Count + " participants", pilot.Index + 1);
                    }
                    if (!nativeDone)
                    {
                        using (s.Context.Enter(pilot, false))
                        {
                            if (!ContinueTravel()) return false;
                            // The native step runs in the pilot's context. NativeStep runs in
                            // finally even if the routine throws, so the pilot's Body records the
                            // control and animation counters after its first step.
                            try { nativeDone = !native.MoveNext(); }
                            finally
                            {
                                foreach (Passenger p in passengers) if (ReferenceEquals(p.Player, pilot) && CurrentPassenger(p)) p.Body.NativeStep();
                            }
                        }
                        if (!ContinueTravel()) return false;
                        // Forwards the native yield instruction so Unity honours its waits.
                        current = nativeDone ? null : native.Current;
                        if (!ContinueTravel()) return false;
                    }
                    bool all = true;
                    foreach (Passenger p in passengers.ToArray())
                    {
                        // Every check is repeated around each body call, because Hold, Land and
                        // context entry can retire players or dispose the trip.
                        if (!ContinueTravel()) return false; if (!passengers.Contains(p)) continue;
                        if (!CurrentPassenger(p) || p.Player.Down) { Retire(p.Player); continue; }
                        using (s.Context.Enter(p.Player, false))
                        {
                            if (!ContinueTravel()) return false;
                            if (!passengers.Contains(p)) continue;
                            if (!CurrentPassenger(p) || p.Player.Down) { Retire(p.Player); continue; }
                            // Landing starts only after the native routine finishes. The pilot
                            // counts as arrived at once. A failed Land leaves Landed false, and it
                            // is retried on the next step.
                            if (nativeDone && !p.Landed) { bodyStep = p; try { bool arrived = ReferenceEquals(p.Player, pilot) || p.Body.Land(pilot); if (!retired.Contains(p.Player)) p.Landed = arrived; } finally { bodyStep = null; if (retired.Contains(p.Player)) Retire(p.Player); } }
                            if (!ContinueTravel()) return false;
                            if (!passengers.Contains(p)) continue;
                            if (!CurrentPassenger(p) || p.Player.Down) { Retire(p.Player); continue; }
                            // Bodies not yet landed are pinned to the pilot again each step. This
                            // includes every step after the native routine ends until they land.
                            if (!p.Landed) { bodyStep = p; try { p.Body.Hold(pilot); } finally { bodyStep = null; if (retired.Contains(p.Player)) Retire(p.Player); } }
                            if (!ContinueTravel()) return false;
                            // all stays true only when every remaining passenger has landed. One
                            // unlanded body keeps the coroutine running.
                            if (passengers.Contains(p)) all &= p.Landed;
                        }
                    }
                    // completed is set before Dispose, so Release restores bodies as arrived and
                    // signals the scene's arrival.
                    if (nativeDone && all) { completed = true; Dispose(); return false; }
                    return true;
                }
                catch (Exception e)
                {
                    // Any failure ends the trip. Dispose only marks it pending here; the finally
                    // performs the release before the exception reaches the caller.
                    owner.LastError = e.ToString();
                    Dispose();
                    throw;
                }
                finally
                {
                    stepping = false; if (pending) Release();
                }
            }
            /// <summary>
            /// Retiring the pilot ends the whole trip. Any other player is removed and released
            /// with its current landing state, except a body whose step is running, which is
            /// handled when that step finishes. An entry whose identity went stale is dropped
            /// without a release.
            /// </summary>
            internal void Retire(PlayerSlot p)
            {
                retired.Add(p);
                if (ReferenceEquals(p, pilot))
                {
                    Dispose(); return;
                }
                foreach (Passenger x in passengers.ToArray()) if (ReferenceEquals(x.Player, p) && !ReferenceEquals(bodyStep, x) && passengers.Remove(x) && CurrentPassenger(x)) ReleaseClaimed(x, x.Landed);
            }
            public void Reset() => throw new NotSupportedException();
            /// <summary>
            /// Idempotent. While a step or body release is running, Release is deferred to
            /// whichever of them finishes last.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return;
                disposed = true; pending = true;
                if (!stepping && releaseDepth == 0) Release();
            }
            private readonly ActorPreparation[] releasingBodies = new ActorPreparation[8];
            private void ReleaseClaimed(Passenger p, bool arrived)
            {
                // Published for OwnsPassenger so the body stays protected from recovery until its
                // release finishes.
                releasingBodies[p.Player.Index] = p.Identity;
                releaseDepth++;
                // Decrementing last lets a release nested in Dispose run the deferred full Release
                // once the outermost body release ends.
                try { using (owner.s.Context.Enter(p.Player, false)) if (CurrentPassenger(p)) p.Body.Release(arrived); }
                finally { releasingBodies[p.Player.Index] = default; releaseDepth--; if (pending && !stepping && releaseDepth == 0) Release(); }
            }
            /// <summary>
            /// Runs once. Steps: drop the charge, dispose the native routine in the pilot's
            /// context, release passengers, signal arrival, dispose the scene, reset the camera and
            /// unregister. Errors only update LastError, so cleanup always reaches the end.
            /// </summary>
            private void Release()
            {
                pending = false; owner.RemoveCharge(Host, charge);
                LocalSession s = owner.s;
                void Clean(Action action) { try { action(); } catch (Exception e) { owner.LastError = e.ToString(); } }
                Clean(() => { if (identity.Current) using (s.Context.Enter(pilot, false)) if (identity.Current) (native as IDisposable)?.Dispose(); });
                // On an interrupted trip, passengers that did not land are released as not
                // arrived, which moves them back to their origin.
                foreach (Passenger p in passengers.ToArray()) if (passengers.Remove(p) && CurrentPassenger(p)) Clean(() => ReleaseClaimed(p, completed || p.Landed));
                passengers.Clear();
                if (completed && scene is ITransportScene transport) Clean(transport.Arrived);
                Clean(() => scene?.Dispose()); scene = null;
                Clean(owner.backend.ResetCamera); current = null; owner.travels.Remove(this);
                s.Trace?.Record("transport", completed ? "Weaver arrival" : "Weaver interrupted", pilot.Index + 1);
            }
        }

        private sealed class NativeBackend : TransportBackend
        {
            private readonly LocalSession s;
            internal NativeBackend(LocalSession s) { this.s = s; }
            internal override void Track(Component host, PartyTransports owner)
            {
                // Reuses a component already on the host, so repeated Track calls rebind it
                // instead of adding duplicates.
                TransportLifetime lifetime = host.GetComponent<TransportLifetime>() ?? host.gameObject.AddComponent<TransportLifetime>();
                lifetime.Owner = owner;
                lifetime.Host = host;
            }
            internal override bool Active(object host)
            {
                // Objects that are not Behaviours count as inactive. The implicit bool catches
                // destroyed Unity objects.
                Behaviour behaviour = host as Behaviour;
                return behaviour != null && behaviour && behaviour.isActiveAndEnabled;
            }
            internal override bool Available(PlayerSlot p)
            {
                return p.Hero && !p.Hero.cState.dead && !p.Hero.cState.hazardDeath && !p.Hero.cState.transitioning;
            }
            private void RequireDepartureFree(PlayerSlot p)
            {
                // Throws rather than returning false, so Travel's catch disposes the trip.
                if (!ReadyForTrip(s, p) || p.Hero.cState.dead || p.Hero.cState.hazardDeath || p.Hero.cState.transitioning || !DepartureFree(s, p))
                    throw new InvalidOperationException("El jugador dejó de estar libre durante la preparación del viaje.");
            }
            /// <summary>
            /// Requirements are checked both before and after CancelActions, because cancelling
            /// actions can change the hero's state.
            /// </summary>
            internal override TransportBody Capture(PlayerSlot p, bool pilot)
            {
                ActorPreparation preparation = new ActorPreparation(s, p);
                preparation.Require();
                RequireDepartureFree(p);
                preparation.CancelActions(true);
                RequireDepartureFree(p);
                if (!p.Hero) throw new InvalidOperationException("El cuerpo desapareció durante la preparación del viaje.");
                return new Body(s, p, pilot);
            }
            internal override IDisposable Scene(object host, object target, PlayerSlot pilot, object visual)
            {
                // Host and target must be WeaverLift; other hosts fail the cast. A visual that is
                // not a NestedFadeGroupBase becomes null.
                return new SceneLease(s, (WeaverLift)host, (WeaverLift)target, pilot, visual as NestedFadeGroupBase);
            }
            internal override IEnumerable<object> MenuReaders(object map) => TravelMenuViews.Readers(map);
            internal override PlayerSlot MenuSource(Fsm fsm, out bool retired)
            {
                PlayerSlot source = s.Resolve(fsm);
                // retired is true only when no current player owns the FSM and its GameObject is
                // recorded as a retired source.
                retired = source == null && fsm != null && s.RetiredSource(fsm.GameObject);
                return source;
            }
            internal override Func<bool> MenuReadiness(PlayerSlot player)
            {
                TravelMenuReadiness permission = new TravelMenuReadiness(s, player, null);
                return () => permission.Current;
            }
            internal override object MenuPane(object map) => TravelMenuViews.Pane(map);
            internal override bool MenuMapAlive(object map)
            {
                Component component = map as Component;
                return component != null && component;
            }
            internal override bool MenuCancelItem(object map, UISelectionListItem item) => TravelMenuViews.CancelItem(map, item);
            internal override void CloseMenu(object map) { TravelMenuViews.Close(map); }
            /// <summary>
            /// Uses a fixed exit gate name in the destination scene.
            /// </summary>
            internal override void DepartBellway(string destination)
            {
                s.Manager.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = destination, EntryGateName = "door_fastTravelExit" });
            }
            internal override void ResetCamera() { s.Camera.Reset(); }
            internal override double Timeout(object host, object target)
            {
                // The lift's own wait, teleport and arrival times plus a 20 s margin. Watch clamps
                // the total to 10..600.
                return Wait.Get((WeaverLift)host) + Duration.Get((WeaverLift)host) + Arrival.Get((WeaverLift)target) + 20f;
            }
            /// <summary>
            /// Bound to the lift's non-public timing fields by name.
            /// </summary>
            private static readonly FieldAccess.InstanceField<WeaverLift, float> Wait = FieldAccess.Instance<WeaverLift, float>("teleportWait");
            private static readonly FieldAccess.InstanceField<WeaverLift, float> Duration = FieldAccess.Instance<WeaverLift, float>("teleportDuration");
            private static readonly FieldAccess.InstanceField<WeaverLift, float> Arrival = FieldAccess.Instance<WeaverLift, float>("arriveWait");

            /// <summary>
            /// Snapshots the hero's state at capture and restores it on release. Restoration is
            /// skipped for control-related state when the counters show that something else changed
            /// control in between.
            /// </summary>
            private sealed class Body : TransportBody
            {
                private readonly LocalSession s;
                private readonly PlayerSlot p;
                private readonly bool pilot;
                private readonly bool gravity;
                private readonly bool control;
                private readonly bool animation;
                private readonly bool invulnerable;
                private readonly Vector3 origin;
                private readonly ActorPreparation identity;
                private readonly HeroController h;
                private readonly Rigidbody2D body;
                private readonly Func<bool> current;
                private readonly Func<bool> holding;
                private readonly ActorVeil veil;
                private readonly PartyProtection.Token protection;
                private int controlVersion;
                private int animationVersion;
                private bool released;
                private bool observed;
                private bool acquired;
                private bool simulationHeld;
                private bool veilTouched;
                private bool simulated;
                /// <summary>
                /// The body is valid only while the identity, session, slot, hero and Rigidbody2D
                /// are all unchanged. A swapped Rigidbody2D ends it.
                /// </summary>
                private bool Current()
                {
                    return identity.Current && (LocalSession.Active == null || ReferenceEquals(LocalSession.Active, s)) &&
                        ReferenceEquals(s.Slots[p.Index], p) && h && body && ReferenceEquals(h.Body, body);
                }
                private bool Holding() => !released && Current();
                private void RequireBody()
                {
                    if (!Holding()) throw new InvalidOperationException("Transport body changed during acquisition.");
                }
                /// <summary>
                /// Takes the snapshot before changing anything. For non-pilots, each hold step
                /// records the counter or flag that Release checks afterwards. Any failure rolls
                /// back through Release(false) and then rethrows.
                /// </summary>
                internal Body(LocalSession s, PlayerSlot p, bool pilot)
                {
                    this.s = s; this.p = p; this.pilot = pilot;
                    identity = new ActorPreparation(s, p);
                    h = p.Hero;
                    body = h.Body;
                    current = Current;
                    holding = Holding;
                    RequireBody();
                    origin = h.transform.position;
                    // Re-read just before disabling simulation, since releasing control can change
                    // the desired value.
                    simulated = p.Simulation.Desired(body.simulated);
                    gravity = h.IsGravityApplied;
                    control = h.controlReqlinquished;
                    invulnerable = h.cState.invulnerable;
                    HeroAnimationController animator = h.GetComponent<HeroAnimationController>();
                    animation = animator && animator.controlEnabled;
                    veil = new ActorVeil(h.gameObject, null);
                    RequireBody();
                    protection = s.Protection.Acquire(p);
                    try
                    {
                        RequireBody();
                        // Both counters start one past the current value and are replaced by the
                        // values read after each step.
                        controlVersion = HeroController.ControlVersion + 1;
                        animationVersion = h.AnimationControlVersion + 1;
                        if (!pilot)
                        {
                            // Set first so that a failure in any later step still lets Release run
                            // its restore.
                            acquired = true;
                            h.RelinquishControl();
                            RequireBody();
                            controlVersion = HeroController.ControlVersion;
                            h.StopAnimationControl();
                            RequireBody();
                            animationVersion = h.AnimationControlVersion;
                            h.AffectedByGravity(false);
                            RequireBody();
                            simulated = p.Simulation.Desired(body.simulated);
                            simulationHeld = true;
                            s.SetSimulation(p, false);
                            RequireBody();
                            veilTouched = true;
                            veil.Hide(holding);
                            RequireBody();
                        }
                    }
                    catch
                    {
                        Release(false);
                        throw;
                    }
                }
                /// <summary>
                /// Only the pilot uses this, and only once. The counters recorded after its first
                /// native step let Release restore the pilot only if nothing changed control
                /// afterwards.
                /// </summary>
                internal override void NativeStep()
                {
                    if (!pilot || observed || !Holding()) return;
                    observed = true;
                    controlVersion = HeroController.ControlVersion;
                    animationVersion = h.AnimationControlVersion;
                }
                /// <summary>
                /// Each engine call can release the body through callbacks, so released and the
                /// body are checked again after it. The leader's identity and hero are snapshotted
                /// first, and the position is copied only if both still hold.
                /// </summary>
                internal override void Hold(PlayerSlot leader)
                {
                    if (pilot || released) return;
                    RequireBody();
                    ActorPreparation leaderIdentity = new ActorPreparation(s, leader);
                    HeroController leaderHero = leader.Hero;
                    veil.Hide(holding);
                    if (released) return;
                    RequireBody();
                    body.linearVelocity = Vector2.zero;
                    if (released) return;
                    RequireBody();
                    if (!leaderIdentity.Current || !leaderHero) return;
                    Vector3 position = leaderHero.transform.position;
                    if (Holding() && leaderIdentity.Current) h.transform.position = position;
                }
                /// <summary>
                /// Asks Landing for a spot near the leader. If there is none, it uses the leader's
                /// position when Landing reports it supported. On success it also makes that spot
                /// the player's safe point. Returning false makes Travel retry on its next step.
                /// </summary>
                internal override bool Land(PlayerSlot leader)
                {
                    if (released) return false;
                    RequireBody();
                    ActorPreparation leaderIdentity = new ActorPreparation(s, leader);
                    HeroController leaderHero = leader.Hero;
                    if (!leaderIdentity.Current || !leaderHero) return false;
                    if (!s.Landing.Near(leader, p, out Vector3 spot, float.NaN))
                    {
                        if (!Holding() || !leaderIdentity.Current) return false;
                        spot = leaderHero.transform.position;
                        if (!s.Landing.Supported(spot, p, true)) return false;
                    }
                    if (!Holding() || !leaderIdentity.Current) return false;
                    h.transform.position = spot;
                    if (!Holding() || !leaderIdentity.Current) return false;
                    p.SafePoint = spot;
                    p.HasSafePoint = true;
                    return true;
                }
                internal override void Release(bool completed)
                {
                    // released is set first, so a re-entrant or repeated Release does nothing.
                    if (released) return;
                    released = true;
                    try
                    {
                        // A pilot whose first step was never observed, or a body that is no longer
                        // current, has nothing to restore.
                        if (!Current() || !acquired && !observed) return;
                        var errors = new List<Exception>();
                        void Clean(Action action) { try { if (Current()) action(); } catch (Exception e) { errors.Add(e); } }
                        // An interrupted trip moves the player back to where capture found them.
                        if (!completed) Clean(() => h.transform.position = origin);
                        Clean(() =>
                        {
                            // Control is regained only if it was free at capture, no one has
                            // changed it since, and no control lock is active.
                            if (!control && HeroController.ControlVersion == controlVersion && h.controlReqlinquished && !h.IsBlocked(HeroLockStates.ControlLocked))
                                h.RegainControl();
                        });
                        Clean(() =>
                        {
                            if (animation && h.AnimationControlVersion == animationVersion) h.StartAnimationControl(animationVersion);
                        });
                        Clean(() =>
                        {
                            if (gravity && HeroController.ControlVersion == controlVersion && !h.IsGravityApplied && !h.IsBlocked(HeroLockStates.GravityLocked))
                                h.AffectedByGravity(true);
                        });
                        Clean(() =>
                        {
                            if (HeroController.ControlVersion != controlVersion) return;
                            // Restores the captured invulnerability in either direction, but only
                            // while control is unchanged since capture.
                            if (!invulnerable && h.cState.invulnerable) h.cState.invulnerable = false;
                            else if (invulnerable && !h.cState.invulnerable) h.cState.invulnerable = true;
                        });
                        if (observed || simulationHeld) Clean(() => s.SetSimulation(p, simulated));
                        if (observed || veilTouched) Clean(() => veil.Restore(current));
                        Clean(h.ResetVelocity);
                        // Input state, the queued inputs and a forced re-press are reset so that
                        // input held during the trip does not act on arrival.
                        Clean(() => ((PlayerActionSet)p.Actions).ClearInputState());
                        Clean(() => { Array.Clear(p.Queue, 0, p.Queue.Length); p.ForceDreamRepress = true; });
                        // Only a completed trip grants the configured recovery protection. The
                        // token acquired at capture is disposed in every case.
                        if (completed) Clean(() => s.Protection.Grant(p, s.Settings.RecoveryProtection.Value));
                        if (errors.Count > 0) throw new AggregateException("Transport body cleanup", errors);
                    }
                    finally { protection?.Dispose(); }
                }
            }

            /// <summary>
            /// Creating it records the glow's alpha, leases the lift's hero double for this
            /// player's appearance and starts the lift camera. If the appearance lease fails, only
            /// the error is recorded. Dispose undoes the lift's teleport state.
            /// </summary>
            private sealed class SceneLease : ITransportScene, IDisposable
            {
                private readonly WeaverLift host;
                private readonly WeaverLift target;
                private readonly IDisposable camera;
                private readonly AppearanceRootLease art;
                private readonly NestedFadeGroupBase glows;
                private readonly float alpha;
                private bool disposed;
                private bool arrived;
                internal SceneLease(LocalSession s, WeaverLift host, WeaverLift target, PlayerSlot p, NestedFadeGroupBase glows)
                {
                    this.host = host;
                    this.target = target;
                    this.glows = glows;
                    if (glows) alpha = glows.AlphaSelf;
                    GameObject figure = Double.Get(host);
                    if (figure)
                    {
                        try { art = new AppearanceRootLease(s, p, figure); }
                        catch (Exception e) { s.Appearance.LastError = "Doble del ascensor: " + e.GetBaseException().Message; }
                    }
                    camera = s.LiftCameras.BeginWeaver(host);
                }
                /// <summary>
                /// Called before Dispose on a completed trip, so the glow keeps its faded state.
                /// </summary>
                public void Arrived() { arrived = true; }
                /// <summary>
                /// Runs once. It stops the camera, clears and stops the charge routine, deactivates
                /// the lift's objects, cancels both transports, restores the glow and clears the
                /// static lift. The appearance lease is always disposed, and errors are thrown
                /// together at the end.
                /// </summary>
                public void Dispose()
                {
                    if (disposed) return;
                    disposed = true;
                    var errors = new List<Exception>();
                    void Clean(Action action) { try { action(); } catch (Exception e) { errors.Add(e); } }
                    try
                    {
                        Clean(camera.Dispose);
                        if (host)
                        {
                            Clean(() => Routine.Set(host, null));
                            Clean(() => Stop(host));
                            foreach (FieldAccess.InstanceField<WeaverLift, GameObject> field in new[] { Double, Pre, Charge })
                                Clean(() => { GameObject item = field.Get(host); if (item) item.SetActive(false); });
                            Clean(host.CancelTransport);
                        }
                        if (target) Clean(target.CancelTransport);
                        if (!arrived && glows) Clean(() => glows.FadeTo(alpha, 0f, null, false, null));
                        // Clears the static field only while it still points at this host, leaving
                        // another lift's teleport alone.
                        Clean(() => { if (ReferenceEquals(Teleporting.Get(), host)) Teleporting.Set(null); });
                    }
                    finally { Clean(() => art?.Dispose()); }
                    if (errors.Count > 0) throw new AggregateException("Transport scene cleanup", errors);
                }
                private static readonly FieldAccess.StaticField<WeaverLift> Teleporting = FieldAccess.Static<WeaverLift>(typeof(WeaverLift), "_isTeleportingLift");
                private static readonly FieldAccess.InstanceField<WeaverLift, Coroutine> Routine = FieldAccess.Instance<WeaverLift, Coroutine>("teleportRoutine");
                private static readonly FieldAccess.InstanceField<WeaverLift, GameObject> Double = FieldAccess.Instance<WeaverLift, GameObject>("heroTeleportObject");
                private static readonly FieldAccess.InstanceField<WeaverLift, GameObject> Pre = FieldAccess.Instance<WeaverLift, GameObject>("preTeleportActivate");
                private static readonly FieldAccess.InstanceField<WeaverLift, GameObject> Charge = FieldAccess.Instance<WeaverLift, GameObject>("chargeActivate");
                /// <summary>
                /// Bound by name to the lift's parameterless ChargeUpStopped method.
                /// </summary>
                private static readonly Action<WeaverLift> Stop = FieldAccess.OpenMethod<Action<WeaverLift>>(typeof(WeaverLift), "ChargeUpStopped", Array.Empty<Type>());
            }
        }
    }
}
