/*
 * Keeps one record per open fast-travel map menu, keyed by the state action that opened it, and
 * ties that record to the player who opened it. Once the menu opens, Claim hands the map's input
 * readers to that record. When two records want the same reader, the one with the higher Order
 * keeps it. MapBinding wraps the map's location and close events, checks Admit before delivering
 * either, checks party readiness before a departure, and disposes the record before the native
 * close handler runs. The active dictionary, its snapshot array, the readers map and nativeFooter
 * are shared by every record. The retire, disable and clear paths pick their records first and
 * return an action that cancels or disposes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal sealed class TravelMenus
{
    internal TravelMenus(LocalSession s, PartyTransports transports, TransportBackend backend)
    {
        this.s = s; this.transports = transports; this.backend = backend;
        // The departure guard asks transports whether the initiator may confirm and departs
        // through the backend. Its last predicate reports busy while a scene transition is running
        // or the level is exiting.
        Departure = new BellwayDeparture(
            s,
            initiator => transports.CanConfirmMap(initiator),
            routeKey => backend.DepartBellway(routeKey),
            null, null, () => s.Manager.IsInSceneTransition ||
                             s.Manager.GameState == GlobalEnums.GameState.EXITING_LEVEL);
    }
    readonly LocalSession s;
    readonly PartyTransports transports;
    readonly TransportBackend backend;
    /// <summary>
    /// Rises on every Begin and every Dispose, so it changes whenever the set of open menus
    /// changes. The value reached in Begin becomes the new record's Order, so later records always
    /// carry a larger Order.
    /// </summary>
    internal long Version { get; private set; }
    /// <summary>
    /// Keyed by reference identity, so each action has at most one record.
    /// </summary>
    readonly Dictionary<FsmStateAction, Activation> active =
        new(ReferenceComparer<FsmStateAction>.Instance);
    /// <summary>
    /// A copy of active.Values that is replaced, never edited. Loops walk this copy because Dispose
    /// rebuilds it while they run.
    /// </summary>
    Activation[] snapshot = Array.Empty<Activation>();
    /// <summary>
    /// Maps each input reader to the one record that owns it.
    /// </summary>
    readonly Dictionary<object, Activation> readers = new(ReferenceComparer<object>.Instance);
    /// <summary>
    /// Remembers every UISelectionListItem that was ever claimed. Release never removes entries, so
    /// KnownItemReader stays true after the menu closes. The weak table does not keep those items
    /// alive.
    /// </summary>
    readonly ConditionalWeakTable<object, object> selectionItems = new();
    static readonly object KnownItem = new();
    /// <summary>
    /// The record whose pane footer frame is running. PaneFooter.Finish restores the earlier value,
    /// so frames can nest.
    /// </summary>
    Activation nativeFooter;

    internal string LastError = "";
    internal readonly BellwayDeparture Departure;

    internal Activation Begin(
        FsmStateAction action,
        PlayerSlot initiator = null)
    {
        if (!s.AcceptsNewWork)
            throw new InvalidOperationException(
                "Cyrorix travel menu cannot open during session cleanup.");
        // Replacing an existing record disposes it, and that can run code that closes the session,
        // which is why the session is checked again below.
        End(action);
        if (!s.AcceptsNewWork)
            throw new InvalidOperationException(
                "Cyrorix travel menu session closed during replacement.");
        // The initiator comes from the argument first, then from interaction routing, then falls
        // back to the primary player. Example: Version is 4 and an old record exists. Its Dispose
        // raises Version to 5, so the new Order is 6.
        var entry = new Activation(
            this, action, initiator ?? s.InteractionRouting?.For(action.Fsm) ?? s.Primary,
            ++Version);
        active.Add(action, entry);
        snapshot = active.Values.ToArray();
        return entry;
    }

    /// <summary>
    /// Works out which player opened the menu. Any rejection returns null with rejected set. An
    /// active bellway rider wins outright for OpenFastTravelUI. Otherwise, if the backend reports
    /// several native sources, the menu is rejected.
    /// </summary>
    internal PlayerSlot OpeningSource(FsmStateAction action, out bool rejected)
    {
        if (action is OpenFastTravelUI)
        {
            var rider = BellwayMapOpening.ActiveRider(s, action.Fsm);
            if (rider != null)
            {
                rejected = false;
                return rider;
            }
        }
        var native = backend.MenuSource(action.Fsm, out var multiple);
        if (multiple)
        {
            rejected = true;
            return null;
        }
        // With no native source, the general route is used. With a native source, only a bound
        // route is compared against it.
        var routed = native == null
            ? s.InteractionRouting?.For(action.Fsm)
            : s.InteractionRouting?.BoundFor(action.Fsm);
        var staleBoundMenu = native == null && routed == null && action.Fsm != null &&
                             ((s.InteractionRouting?.HasBinding(action.Fsm) == true ||
                               s.InteractionRouting?.StaleMenu(action.Fsm) == true));
        // Examples: native P2 and routed P2 gives P2. Native P2 and routed P3 is rejected. Neither
        // found while the FSM has a binding or a stale menu is rejected. Neither found with no
        // binding gives null and no rejection.
        rejected = staleBoundMenu || (native != null && routed != null && native != routed);
        return rejected ? null : native ?? routed;
    }

    internal bool KnownItemReader(object target) =>
        selectionItems.TryGetValue(target, out _);

    internal Activation Input(object target) =>
        target != null && readers.TryGetValue(target, out var entry) ? entry : null;

    /// <summary>
    /// Returns an owner only while that owner still has input permission.
    /// </summary>
    internal PlayerSlot For(object target)
        => Input(target) is { InputAllowed: true } owned ? owned.Initiator : null;

    /// <summary>
    /// True only when p has a record that may take input and has claimed at least one reader.
    /// </summary>
    internal bool InputFor(PlayerSlot p) =>
        snapshot.Any(entry => entry.Initiator == p && entry.InputAllowed &&
                              entry.OwnedReaders.Count > 0);

    /// <summary>
    /// Records are picked when this runs, not when the returned action runs. Retiring the primary
    /// player picks every record. Each cancel is attempted, and the errors are thrown together at
    /// the end.
    /// </summary>
    internal Action CaptureRetire(PlayerSlot p)
    {
        var closing = snapshot.Where(entry =>
                entry.Initiator == p || p == s.Primary)
            .ToArray();
        return () =>
        {
            RoutineErrors errors = default;
            foreach (var entry in closing)
                try { entry.CancelInput(); }
                catch (Exception e) { errors.Add(e); }
            errors.Throw("Travel menu retirement failed.");
        };
    }

    internal void Retire(PlayerSlot p) => CaptureRetire(p)();

    /// <summary>
    /// Claims every reader of the map for entry. A newer existing owner makes entry dispose itself
    /// and stop. An older owner is disposed instead. Example: entry Order 7 against owner Order 5
    /// disposes the owner. Against owner Order 9, entry is disposed.
    /// </summary>
    void Claim(Activation entry, object map)
    {
        foreach (var target in backend.MenuReaders(map))
        {
            // Disposing an earlier owner can run callbacks that invalidate entry.
            if (!entry.Valid) return;
            if (readers.TryGetValue(target, out var owner) && owner != entry)
            {
                if (owner.Order > entry.Order) { entry.Dispose(); return; }
                owner.Dispose();
                if (!entry.Valid) return;
                // The old owner's disposal may have let a third record take this reader, and in
                // that case entry gives way.
                if (readers.TryGetValue(target, out var latest) && latest != entry)
                {
                    entry.Dispose(); return;
                }
            }
            readers[target] = entry;
            entry.OwnedReaders.Add(target);
            if (target is UISelectionListItem && !selectionItems.TryGetValue(target, out _))
                selectionItems.Add(target, KnownItem);
        }
    }

    /// <summary>
    /// Only removes readers that still point at this record, because a newer record may have taken
    /// them already.
    /// </summary>
    void Release(Activation entry)
    {
        foreach (var target in entry.OwnedReaders)
            if (readers.TryGetValue(target, out var owner) && owner == entry)
                readers.Remove(target);
        entry.OwnedReaders.Clear();
    }

    internal void End(FsmStateAction action)
    {
        if (active.TryGetValue(action, out var entry)) entry.Dispose();
    }

    internal void EndState(FsmState state)
    {
        foreach (var entry in snapshot)
            if (entry.State == state) entry.Dispose();
    }

    /// <summary>
    /// Records inside a native footer frame are skipped when picked and checked again when
    /// disposed, since one may enter a footer between the two moments.
    /// </summary>
    internal Action CaptureDisable(object map)
    {
        var closing = snapshot.Where(entry =>
                entry.Map == map && !entry.InNativeFooter)
            .ToArray();
        return () =>
        {
            RoutineErrors errors = default;
            foreach (var entry in closing)
                try { if (!entry.InNativeFooter) entry.Dispose(); }
                catch (Exception e) { errors.Add(e); }
            errors.Throw("Travel menu cleanup failed.");
        };
    }

    internal void Disable(object map) => CaptureDisable(map)();

    /// <summary>
    /// Disposes records that are no longer valid. Records that are still valid but have lost input
    /// permission get their input cancelled instead. Footer frames are left alone.
    /// </summary>
    internal void Tick()
    {
        foreach (var entry in snapshot)
        {
            if (!entry.Valid) entry.Dispose();
            else if (!entry.InNativeFooter && !entry.InputAllowed) entry.CancelInput();
        }
    }

    /// <summary>
    /// Gives the record that owns the pane as a reader, but only when that pane is the pane of the
    /// record's own map.
    /// </summary>
    internal Activation PaneOwner(InventoryPaneStandalone pane)
    {
        var entry = Input(pane);
        return entry?.Map is { } map && backend.MenuPane(map) == (object)pane ? entry : null;
    }

    /// <summary>
    /// A scoped token returned by EnterPaneFooter. The default value has null menus, so its Finish
    /// does nothing.
    /// </summary>
    internal readonly struct PaneFooter
    {
        readonly TravelMenus menus;
        readonly Activation previous, entry;
        internal PaneFooter(TravelMenus menus, Activation previous, Activation entry)
        { this.menus = menus; this.previous = previous; this.entry = entry; }
        internal void Finish()
        {
            if (menus == null) return;
            menus.nativeFooter = previous;
            // Inside the frame, Valid accepted a map that was merely alive. An entry that became
            // invalid is disposed once the frame ends.
            if (entry?.Valid == false) entry.Dispose();
        }
    }
    /// <summary>
    /// Opens a footer frame only for a valid owner that still has a pending close subscription.
    /// Callers must call Finish on the returned token.
    /// </summary>
    internal PaneFooter EnterPaneFooter(InventoryPaneStandalone pane)
    {
        var entry = PaneOwner(pane);
        if (entry?.Valid != true || entry.binding?.ClosePending != true) return default;
        var footer = new PaneFooter(this, nativeFooter, entry);
        nativeFooter = entry;
        return footer;
    }

    internal Action CaptureClear()
    {
        // The snapshot array is never edited in place, so later opens or closes do not change this
        // captured set.
        var closing = snapshot;
        return () =>
        {
            RoutineErrors errors = default;
            foreach (var entry in closing)
                try { entry.Dispose(); }
                catch (Exception e) { errors.Add(e); }
            errors.Throw("Travel menu cleanup failed.");
        };
    }

    internal void Clear()
    {
        var closing = CaptureClear();
        // Departure state is cleared before the captured records are disposed.
        Departure.Clear(null);
        closing();
    }

    internal object Snapshot() =>
        new
        {
            active = active.Count,
            readers = readers.Count,
            version = Version,
            error = LastError,
            pendingLocations = active.Values.Count(e => e.binding?.LocationPending == true),
            pendingCloses = active.Values.Count(e => e.binding?.ClosePending == true)
        };

    /// <summary>
    /// One open map menu for one initiator. It checks its own validity against the session, player
    /// identity, FSM state, map liveness and bellway ownership.
    /// </summary>
    internal sealed class Activation : IDisposable
    {
        readonly TravelMenus owner;
        readonly FsmStateAction action;
        readonly ActorPreparation primaryIdentity;
        readonly ActorPreparation inputIdentity;
        /// <summary>
        /// Compared in InputAllowed, so the record loses input if the initiator's action set is
        /// replaced.
        /// </summary>
        readonly HeroActions actions;
        /// <summary>
        /// A record created with no session active stays current only while no session is active.
        /// </summary>
        readonly bool detached = LocalSession.Active == null;
        bool disposed, cancelling, opened, nativeCloseStarted;
        Func<bool> departure;
        /// <summary>
        /// Held only for OpenFastTravelUI actions. Current requires routing to still own it, and
        /// Dispose releases it.
        /// </summary>
        readonly object stationRequest;
        internal readonly PlayerSlot Initiator;
        internal readonly long Order;
        internal readonly FsmState State;
        internal readonly HashSet<object> OwnedReaders =
            new(ReferenceComparer<object>.Instance);
        internal Binding binding;
        internal object Map => binding?.Map;

        internal Activation(
            TravelMenus owner,
            FsmStateAction action,
            PlayerSlot initiator,
            long order)
        {
            this.owner = owner;
            this.action = action;
            State = action.State;
            primaryIdentity = new(owner.s, owner.s.Primary);
            Initiator = initiator;
            inputIdentity = new(owner.s, initiator);
            actions = initiator.Actions;
            Order = order;
            if (action is OpenFastTravelUI && action.Fsm != null)
                stationRequest = owner.s.InteractionRouting.HoldBellway(
                    action.Fsm, initiator, this);
        }

        internal bool InNativeFooter => owner.nativeFooter == this;
        /// <summary>
        /// Input also stops once the native close has started, while cancelling, inside a footer
        /// frame, or when the initiator is not requested, ready, connected and alive, or is down,
        /// suspended, waiting for exit or in error.
        /// </summary>
        internal bool InputAllowed => !InNativeFooter && !nativeCloseStarted &&
                   !cancelling && Valid && inputIdentity.Current &&
                   Initiator.Actions == actions && Initiator.Requested &&
                   Initiator.Ready && !Initiator.Down && !Initiator.Suspended &&
                   Initiator.Connected && !Initiator.WaitingForExit &&
                   Initiator.Error.Length == 0 && Initiator.Data.health > 0;
        bool Current => !disposed &&
                        (ReferenceEquals(LocalSession.Active, owner.s) ||
                         (detached && LocalSession.Active == null)) &&
                        owner.active.TryGetValue(action, out var current) &&
                        ReferenceEquals(current, this) &&
                        primaryIdentity.Current &&
                        (stationRequest == null ||
                         owner.s.InteractionRouting.OwnsBellway(
                             stationRequest, this));
        /// <summary>
        /// A map must be active. Inside this record's footer frame, it only has to be alive.
        /// Current is checked again after the backend queries.
        /// </summary>
        internal bool Valid => Current &&
            (State == null || (State.Active && State == action.State)) &&
            (binding?.Current ?? true) &&
            (Map == null || owner.backend.Active(Map) ||
             (InNativeFooter && owner.backend.MenuMapAlive(Map))) &&
            Current;
        internal bool Owns(object target) => ReferenceEquals(action, target);
        internal TravelMenuCancellation CaptureCancellation<T>(
            FastTravelMapBase<T> map,
            Action<T> callback)
            where T : struct, Enum =>
            TravelMenuCancellation.Capture(action, map, callback);

        internal void Opened()
        {
            if (!InputAllowed || Map == null) return;
            // Keep this lookup before class mutation: dependency staging is the
            // native teleport-readiness boundary and may run managed code.
            var ready = owner.backend.MenuReadiness(Initiator);
            if (!InputAllowed) return;

            // Claim can dispose this record or other records, so input permission is checked again
            // afterwards.
            owner.Claim(this, Map);
            if (!InputAllowed) return;

            // The readiness check is stored only after the claim succeeds. The opened flag lets
            // SelectionAllowed confirm a departure.
            departure = ready;
            opened = true;
            if (owner.s.FlowDiagnosticsEnabled)
                Report("menu opened readers=" + OwnedReaders.Count);
        }

        /// <summary>
        /// A selection counts only while a location subscription is pending and the context is not
        /// a target selection. The context principal must be absent or the initiator, and the
        /// item's reader must belong to this record.
        /// </summary>
        internal bool SelectionCurrent(UISelectionListItem item)
        {
            if (!InputAllowed) return false;
            if (binding?.LocationPending != true || owner.s.Context.IsTargetSelection)
                return false;
            var principal = owner.s.Context.Current;
            return (principal == null || principal == Initiator) &&
                   ReferenceEquals(owner.Input(item), this) && Current;
        }

        internal bool SelectionAllowed(bool submit, UISelectionListItem item)
        {
            // The menu input check can run other code, so the selection is checked again after it.
            if (!SelectionCurrent(item) || owner.s.MenuInput?.Allows(Initiator) == false ||
                !SelectionCurrent(item)) return false;

            // Submitting an item that is not the map's cancel item is a destination confirmation.
            // It needs an opened menu, a readiness check that passes, and party approval. Between
            // these, the selection is checked again.
            if (submit && (Map == null || !owner.backend.MenuCancelItem(Map, item)))
            {
                if (opened && (departure?.Invoke() ?? false) &&
                    SelectionCurrent(item) &&
                    owner.transports.CanConfirmMap(Initiator) &&
                    SelectionCurrent(item)) return true;
                // Sets a party-busy status message only if the selection is still current.
                if (SelectionCurrent(item))
                    owner.s.Status = "El grupo está ocupado. Termina las otras " +
                                     "interacciones antes de confirmar el viaje.";
                return false;
            }
            return SelectionCurrent(item);
        }

        internal void SubscribeLocation<T>(
            FastTravelMapBase<T> map,
            Action<T> callback)
            where T : struct, Enum
        { if (Current) Bind<T>(map).Location(callback); }

        internal void SubscribeClose<T>(
            FastTravelMapBase<T> map,
            Action callback)
            where T : struct, Enum
        { if (Current) Bind<T>(map).Close(callback); }

        /// <summary>
        /// A record has a single binding. A request for another map or enum type disposes the
        /// record and throws.
        /// </summary>
        internal MapBinding<T> Bind<T>(FastTravelMapBase<T> map)
            where T : struct, Enum
        {
            if (disposed) throw new ObjectDisposedException(nameof(Activation));
            binding ??= new MapBinding<T>(this, map);
            if (binding is MapBinding<T> typed && binding.Map == (object)map) return typed;
            Dispose();
            throw new InvalidOperationException(
                "El mapa cambió durante el registro del menú de viaje.");
        }

        internal bool Admit(bool closing = false)
        {
            // A teleport map without Cyrorix readers may mount its new footer
            // directly. That callback can occur before EnterPaneFooter resumes,
            // so an active footer frame for this map beats the stale activation.
            if (closing && owner.nativeFooter is { } footer && footer != this &&
                footer.Map == Map) return false;
            // Closing events are admitted while the record is valid even without input permission.
            // A failure disposes the record if it is invalid, or cancels its input if not.
            if (Valid && (closing || InputAllowed)) return true;
            if (!Valid) Dispose(); else if (!InNativeFooter) CancelInput();
            return false;
        }
        /// <summary>
        /// One-shot. After it succeeds, InputAllowed is false and CancelInput does nothing.
        /// </summary>
        internal bool BeginPaneClose()
        {
            if (nativeCloseStarted || !Valid || binding?.ClosePending != true) return false;
            nativeCloseStarted = true; return true;
        }

        /// <summary>
        /// Drops the pending location subscription and closes the map in the primary player's
        /// context. A record that is invalid or has no map is simply disposed.
        /// </summary>
        internal void CancelInput()
        {
            if (disposed || cancelling || nativeCloseStarted) return;
            if (!Valid) { Dispose(); return; }
            cancelling = true;
            var map = Map;
            if (map == null) { Dispose(); return; }

            var cleanupStarted = false;
            try
            {
                // Once CancelLocation has run, cleanupStarted is true. A failure after that point
                // is only recorded and rethrown. An earlier failure also disposes the record.
                using (owner.s.Context.Enter(owner.s.Primary, false))
                {
                    binding?.CancelLocation(); cleanupStarted = true;
                    // Native subscribers may finish the chooser while this late
                    // reader cancellation runs. Never pop a second native menu.
                    if (!Valid) { Dispose(); return; }
                    owner.backend.CloseMenu(map);
                }
            }
            catch (Exception cause)
            {
                // The player number is shown 1-based, so Index 0 appears as player 1.
                owner.LastError = "No se pudo cancelar/cerrar el mapa del jugador " +
                                  (Initiator.Index + 1) + ": " +
                                  cause.GetBaseException().Message;
                if (!cleanupStarted)
                    try { Dispose(); }
                    catch (Exception cleanup)
                    { throw new AggregateException(
                        "Travel cancellation cleanup failed.", cause, cleanup); }
                throw;
            }
        }

        /// <summary>
        /// Registers the map with transports and claims again, because readers can change after
        /// subscribing.
        /// </summary>
        internal void Track()
        {
            owner.transports.Track((Component)Map);
            if (Current && Map != null) owner.Claim(this, Map);
        }

        /// <summary>
        /// Callbacks run inside the primary player's interaction context.
        /// </summary>
        internal void Invoke(Action callback)
        {
            using (owner.s.Context.Enter(owner.s.Primary, false))
                callback();
        }

        internal bool ClosingDepartureAllowed()
        {
            // When the party cannot confirm, sets a travel-cancelled status message and returns
            // false.
            if (owner.transports.CanConfirmMap(Initiator)) return true;
            owner.s.Status =
                "Otro jugador ha iniciado una secuencia. Viaje cancelado; " +
                "reabre el mapa para intentarlo de nuevo.";
            return false;
        }

        internal void Report(string stage)
        {
            if (owner.s.FlowDiagnosticsEnabled)
                owner.s.TryReportFlow("travel",
                    stage + " map=" + Map?.GetType().Name + " activation=" + Order,
                    Initiator.Index + 1);
        }

        /// <summary>
        /// Only OpenFastTravelUI actions arm a departure ticket. Other actions get null.
        /// </summary>
        internal BellwayDeparture.Ticket StartDeparture() =>
            action is OpenFastTravelUI travel ? owner.Departure.Arm(travel, Initiator) : null;

        internal void AbortDeparture(BellwayDeparture.Ticket ticket)
        {
            if (ticket != null) owner.Departure.Clear(ticket);
        }

        internal void ClosingFailed(Exception error) =>
            owner.LastError = "No se pudo cancelar o cerrar el viaje: " +
                              error.GetBaseException().Message;
        /// <summary>
        /// Runs at most once. It releases readers and raises Version, but leaves the active entry
        /// and snapshot untouched if another record has replaced it. The bellway request is
        /// released even when disposing the binding throws.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            owner.Release(this);
            owner.Version++;
            if (owner.active.TryGetValue(action, out var current) && current == this)
            { owner.active.Remove(action); owner.snapshot = owner.active.Values.ToArray(); }
            try { binding?.Dispose(); }
            finally { owner.s.InteractionRouting.ReleaseBellway(stationRequest, this); }
        }
    }

    /// <summary>
    /// The non-generic view that Activation uses to read pending subscriptions and cancel the
    /// chosen location.
    /// </summary>
    internal abstract class Binding : IDisposable
    {
        internal abstract object Map { get; }
        internal abstract bool LocationPending { get; }
        internal abstract bool ClosePending { get; }
        internal virtual bool Current => true;
        internal virtual void CancelLocation() {}
        public abstract void Dispose();
    }

    internal sealed class MapBinding<T> : Binding where T : struct, Enum
    {
        readonly Activation entry;
        readonly FastTravelMapBase<T> map;
        Action<T> location, wrappedLocation;
        Action close, wrappedClose;
        bool hasLocation, hasClose, tracked;
        /// <summary>
        /// deliveringLocation holds back a close while a location is being delivered.
        /// locationDelivered records that a destination was sent. closing makes DeliverClose run at
        /// most once.
        /// </summary>
        bool deliveringLocation, locationDelivered, closing;
        /// <summary>
        /// The close wrapper that fired. Delivery goes ahead only while it still equals the current
        /// wrapper.
        /// </summary>
        Action requestedClose;
        TravelMenuCancellation cancellation;

        internal MapBinding(Activation entry, FastTravelMapBase<T> map)
        { this.entry = entry; this.map = map; }
        internal override object Map => map;
        internal override bool LocationPending => hasLocation;
        internal override bool ClosePending => hasClose;
        internal override bool Current => cancellation?.Current ?? true;
        void Track()
        {
            if (tracked) return;
            tracked = true;
            entry.Track();
        }

        /// <summary>
        /// Replaces any earlier location subscription. The wrapper ignores calls once a newer
        /// wrapper has replaced it.
        /// </summary>
        internal void Location(Action<T> callback)
        {
            RemoveLocation();
            location = callback;
            cancellation = entry.CaptureCancellation(map, callback);
            locationDelivered = false;
            Action<T> wrapped = null;
            wrapped = value =>
            {
                if (!hasLocation || wrappedLocation != wrapped || !entry.Admit()) return;
                var target = location;
                // The subscription is removed before the callback runs, so a re-entrant event
                // cannot deliver twice.
                RemoveLocation();
                locationDelivered = true;
                deliveringLocation = true;
                try
                {
                    entry.Invoke(() => target(value));
                    entry.Report("destination=" + value);
                }
                catch { entry.Dispose(); throw; }
                finally { deliveringLocation = false; DeliverClose(); }
            };
            wrappedLocation = wrapped;
            hasLocation = true;
            // If subscribing or tracking fails, the record is disposed before the exception
            // propagates.
            try { map.LocationConfirmed += wrapped; Track(); }
            catch { entry.Dispose(); throw; }
        }

        /// <summary>
        /// A close event records its request and tries to deliver. During a location delivery it
        /// waits for that delivery's finally block.
        /// </summary>
        internal void Close(Action callback)
        {
            RemoveClose();
            close = callback;
            Action wrapped = null;
            wrapped = () =>
            {
                if (!hasClose || wrappedClose != wrapped || !entry.Admit(true)) return;
                requestedClose = wrapped;
                DeliverClose();
            };
            wrappedClose = wrapped;
            hasClose = true;
            try { map.PaneClosed += wrapped; Track(); }
            catch { entry.Dispose(); throw; }
        }

        /// <summary>
        /// Admit can cancel or dispose the record, which removes subscriptions, so the ticket
        /// checks are repeated after it.
        /// </summary>
        bool CloseCurrent(Action ticket) =>
            hasClose && requestedClose == ticket && wrappedClose == ticket &&
            entry.Admit(true) && hasClose && requestedClose == ticket &&
            wrappedClose == ticket;

        /// <summary>
        /// Delivers the native close once. If a destination was chosen but the party can no longer
        /// confirm, the destination is cancelled in the primary context and the close is still
        /// delivered.
        /// </summary>
        void DeliverClose()
        {
            if (deliveringLocation || closing || requestedClose == null ||
                requestedClose != wrappedClose || !hasClose || !entry.Admit(true)) return;
            var closeTicket = requestedClose;
            closing = true;
            BellwayDeparture.Ticket ticket = null;
            try
            {
                if (locationDelivered && cancellation?.HasDestination == true &&
                    !entry.ClosingDepartureAllowed())
                {
                    if (!CloseCurrent(closeTicket)) return;
                    entry.Invoke(() =>
                    {
                        if (CloseCurrent(closeTicket)) cancellation.Cancel();
                    });
                }
                if (!CloseCurrent(closeTicket)) return;
                var target = close;
                // A departure ticket is armed only after a destination was delivered and is still
                // held.
                if (locationDelivered && cancellation?.HasDestination == true)
                    ticket = entry.StartDeparture();
                entry.Report("pane closed; delivering native event");
                // The record is disposed before the native close handler runs, so the handler no
                // longer finds this menu open.
                entry.Dispose();
                entry.Invoke(target);
            }
            catch (Exception error)
            {
                // On failure, the armed ticket is aborted, the error is recorded and the record is
                // disposed before rethrowing.
                entry.AbortDeparture(ticket);
                entry.ClosingFailed(error);
                entry.Dispose();
                throw;
            }
        }

        void RemoveLocation()
        { if (!hasLocation) return; hasLocation = false; map.LocationConfirmed -= wrappedLocation; wrappedLocation = null; location = null; }
        /// <summary>
        /// Clears requestedClose even when no close subscription exists.
        /// </summary>
        void RemoveClose()
        { requestedClose = null; if (!hasClose) return; hasClose = false; map.PaneClosed -= wrappedClose; wrappedClose = null; close = null; }
        /// <summary>
        /// Removes the location subscription and then cancels through the captured cancellation,
        /// only while a location is pending.
        /// </summary>
        internal override void CancelLocation()
        { if (!hasLocation) return; RemoveLocation(); cancellation?.Cancel(); }
        public override void Dispose() { RemoveLocation(); RemoveClose(); }
    }
}
