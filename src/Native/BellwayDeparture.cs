/*
 * Tracks one Bellway departure from the station choice to the scene load and replaces a stalled
 * native travel animation with a direct load. Arm records a Ticket and holds the station through
 * interaction routing. ObserveFade and CutsceneStarted note progress, and Tick measures waiting
 * time. Once a limit passes and canDepart agrees, Tick releases the hold and calls fallback with
 * the destination. A ticket moves from pending to preparing and, when loadStarted is given, to
 * awaitingLoad. Arm refuses while any stage is held, and by default a timeout or failure cancels
 * the activation and hands control back.
 */
using System;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native {
// One ordinary Bellway departure.
internal sealed class BellwayDeparture {
    /// <summary>
    /// Field accessor that SuppressLateCutscene uses to set the private started flag.
    /// </summary>
    private static readonly FieldAccess.InstanceField<FastTravelCutscene, bool> StartedTransition = FieldAccess.Instance<FastTravelCutscene, bool>("hasStartedTransition");
    private static readonly WeakRecoveryBackend Controls = new WeakRecoveryBackend();

    internal sealed class Ticket {
        internal readonly PlayerSlot Player;
        internal readonly ActorPreparation Actor, Campaign;
        internal readonly Fsm Machine;
        internal readonly string Destination;
        internal object Request;
        internal FsmState Fade;
        internal StagTravel Host;
        /// <summary>
        /// HeroController.ControlVersion read when Fade was recorded; OwnsControl compares it with
        /// the player's version to tell whether that release of control still stands.
        /// </summary>
        internal int ControlVersion;
        /// <summary>
        /// Waiting counts toward the current limit and restarts at each stage, while Age counts all
        /// advancing time since arming.
        /// </summary>
        internal float Waiting, Age;
        internal bool Cutscene;
        internal Ticket(LocalSession s, PlayerSlot player, Fsm machine, string destination) {
            Player = player; Actor = new ActorPreparation(s, player); Campaign = new ActorPreparation(s, s.Primary); Machine = machine; Destination = destination;
        }
    }
    private readonly LocalSession s;
    private readonly Func<PlayerSlot, bool> canDepart;
    private readonly Action<string> fallback;
    private readonly Action<Ticket, string> abort;
    private readonly Action<StagTravel> suppress;
    private readonly Func<bool> loadStarted;
    private Ticket pending, awaitingLoad, preparing;
    private bool ticking;

    internal BellwayDeparture(LocalSession s, Func<PlayerSlot, bool> canDepart, Action<string> fallback,
                              Action<Ticket, string> abort = null, Action<StagTravel> suppress = null,
                              Func<bool> loadStarted = null) {
        this.s = s; this.canDepart = canDepart; this.fallback = fallback;
        // Without custom handlers, aborts cancel the departure and late animations are suppressed.
        this.abort = abort ?? CancelDeparture;
        this.suppress = suppress ?? SuppressLateCutscene;
        this.loadStarted = loadStarted;
    }

    internal Ticket Arm(OpenFastTravelUI action, PlayerSlot player) {
        // Only one departure is tracked at a time, so a second choice is ignored until every stage
        // is cleared.
        if (pending != null || awaitingLoad != null || preparing != null) return null;
        Fsm machine = action.Fsm;
        object stored = action.StoreLocation.Value;
        if (machine == null || !(stored is FastTravelLocations)) return null;
        FastTravelLocations destination = (FastTravelLocations)stored;
        // None has no scene, and an empty scene name is also refused.
        string scene = destination == FastTravelLocations.None ? null : FastTravelScenes.GetSceneName(destination);
        if (string.IsNullOrEmpty(scene)) return null;
        Ticket ticket = new Ticket(s, player, machine, scene);
        // A null request means routing would not hold the station, so no ticket is kept.
        ticket.Request = s.InteractionRouting.HoldBellway(machine, player, ticket);
        if (ticket.Request == null) return null;
        pending = ticket;
        Report(ticket, "confirmed station " + scene);
        return ticket;
    }
    /// <summary>
    /// Valid only while both actor preparations are current and routing still ties the request to
    /// this ticket.
    /// </summary>
    private bool Current(Ticket ticket) { return ticket.Actor.Current && ticket.Campaign.Current && s.InteractionRouting.OwnsBellway(ticket.Request, ticket); }

    internal PlayerSlot Owner(Fsm machine) {
        Ticket ticket = pending;
        return ticket == null || ticket.Machine != machine || !Current(ticket) ? null : ticket.Player;
    }
    // Records the station's Fade state once the initiating body's
    // control release is observed there.
    internal void ObserveFade(PlayerSlot actor, FsmStateAction action) {
        Ticket ticket = pending;
        // Accepts only the RelinquishControl message sent from the ticket's machine while it is in
        // its active Fade state, for the initiating player whose control is already released, and
        // records it once.
        if (ticket == null || ticket.Fade != null || !(action is SendMessage wake) || wake.functionCall?.FunctionName != "RelinquishControl" ||
            !ReferenceEquals(ticket.Player, actor) || !ReferenceEquals(action.Fsm, ticket.Machine) || action.State?.Name != "Fade" ||
            action.State != ticket.Machine.ActiveState || !Current(ticket) || !actor.Hero.controlReqlinquished) return;
        ticket.Fade = action.State; ticket.ControlVersion = HeroController.ControlVersion;
        Report(ticket, "station entered Fade with initiating body");
    }
    internal void CutsceneStarted(StagTravel host = null) {
        Ticket ticket = pending;
        // With a host, the primary player's next scene must match the destination, so an animation
        // toward another scene is ignored; without one, only ticket validity is checked.
        if (ticket == null || ticket.Cutscene || !Current(ticket) || host != null && !string.Equals(s.Primary.Data.nextScene, ticket.Destination, StringComparison.Ordinal)) return;
        // Resets Waiting so the 20-second cutscene limit counts from the start of the animation.
        ticket.Cutscene = true; ticket.Host = host; ticket.Waiting = 0;
        Report(ticket, "native travel animation started");
    }
    internal void WorldStarted() { preparing = null; Ticket ticket = pending; if (ticket == null) return; Report(ticket, "scene transition started"); Clear(ticket); }

    internal void Tick(float delta, bool advancing) {
        // Guards against re-entry, because canDepart, fallback and abort may call back into Tick.
        if (ticking) return; ticking = true;
        try { TickCore(delta, advancing); }
        finally { ticking = false; }
    }
    private void TickCore(float delta, bool advancing) {
        Ticket loading = awaitingLoad;
        if (loading != null) {
            // loadStarted may run other code, so the stage is checked again before it is used.
            bool currentLoad = !loading.Campaign.Current || loadStarted?.Invoke() == true;
            if (!ReferenceEquals(awaitingLoad, loading)) return;
            if (currentLoad || !loading.Campaign.Current) { awaitingLoad = null; return; }
            if (advancing && delta > 0 && PartyMath.Finite(delta)) loading.Waiting += delta;
            // Three seconds of advancing time with no load starting aborts the fallback.
            if (loading.Waiting >= 3f) { awaitingLoad = null; abort(loading, "el juego rechazó la salida de emergencia"); }
            return;
        }
        Ticket ticket = pending;
        if (ticket == null) return;
        if (!Current(ticket)) { Clear(ticket); return; }
        // Paused or invalid frames do not count toward any limit.
        if (!advancing || delta <= 0 || !PartyMath.Finite(delta)) return;
        ticket.Age += delta;
        bool immutable = OwnsFade(ticket);
        // Until the animation starts or the station holds Fade with the player's control released,
        // only Age counts, and 15 seconds aborts.
        if (!ticket.Cutscene && !immutable) {
            if (ticket.Age >= 15f) Abort(ticket, "la salida de la estación no avanzó");
            return;
        }
        ticket.Waiting += delta;
        // Fade alone waits 5 seconds and an animation 20, after which canDepart is asked; if it
        // keeps refusing, abort comes 10 seconds later, at Waiting 30 for an animation.
        float limit = ticket.Cutscene ? 20f : 5f;
        if (ticket.Waiting < limit) return;

        bool departed = canDepart(ticket.Player);
        // canDepart may clear or replace the ticket, so both are checked again.
        if (!ReferenceEquals(pending, ticket)) return;
        if (!Current(ticket)) { Clear(ticket); return; }
        if (!departed) {
            if (ticket.Waiting >= limit + 10f) Abort(ticket, "el grupo no pudo salir de la estación");
            return;
        }
        // Releases the station hold before dispatch; preparing marks the dispatch so CanDispatch
        // can tell whether other code retired it.
        Clear(ticket);
        preparing = ticket;
        try {
            Report(ticket, (ticket.Cutscene ? "native animation stalled" : "native animation did not start") + "; loading " + ticket.Destination + " through its Bellway gate");
            // Checked again after each call that can run other code.
            if (!CanDispatch(ticket)) return;
            StagTravel host = ticket.Host; if (host != null) suppress(host);
            if (!CanDispatch(ticket)) return;
            // The load runs in the primary player's context.
            using (s.Context.Enter(s.Primary, false)) {
                if (!CanDispatch(ticket)) return;
                // awaitingLoad is set before fallback so the next Tick watches for the load, and
                // the catch clears it if fallback throws.
                if (loadStarted != null) { ticket.Waiting = 0; awaitingLoad = ticket; }
                fallback(ticket.Destination);
            }
        } catch (Exception ex) {
            // Aborts only if this ticket was still in a stage and both preparations are still
            // current; otherwise the failure is only reported.
            bool active = ReferenceEquals(preparing, ticket) || ReferenceEquals(awaitingLoad, ticket);
            if (ReferenceEquals(awaitingLoad, ticket)) awaitingLoad = null;
            if (active && ticket.Campaign.Current && ticket.Actor.Current) abort(ticket, "falló la carga: " + ex.GetBaseException().Message);
            else Report(ticket, "retired station dispatch: " + ex.GetBaseException().Message);
        } finally { if (ReferenceEquals(preparing, ticket)) preparing = null; }
    }
    private bool CanDispatch(Ticket ticket) { return ReferenceEquals(preparing, ticket) && ticket.Actor.Current && ticket.Campaign.Current && ticket.Player.Requested && ticket.Player.Ready; }
    /// <summary>
    /// Requires the machine to still be in the recorded Fade state with control still released
    /// under the same version.
    /// </summary>
    private static bool OwnsFade(Ticket ticket) { return ticket.Fade != null && ticket.Machine.ActiveState == ticket.Fade && OwnsControl(ticket); }
    private static bool OwnsControl(Ticket ticket) { return ticket.Fade != null && ticket.Actor.Current && ticket.Player.Hero.controlReqlinquished && ticket.Player.ControlVersion == ticket.ControlVersion; }
    private void Abort(Ticket ticket, string reason) { Clear(ticket); abort(ticket, reason); }

    // Native code does not abort a running coroutine on
    // sceneLoaded. Mark its next startup as observed before waits.
    private static void SuppressLateCutscene(StagTravel host) { StartedTransition.Set(host, true); TravelCutsceneInputs.Release(host); }
    private void CancelDeparture(Ticket ticket, string reason) {
        Report(ticket, "station recovery: " + reason);
        // Skips cleanup once the campaign is no longer current or a scene transition is under way,
        // and the status message is set only past this point.
        if (!ticket.Campaign.Current || s.Manager == null || s.Manager.IsInSceneTransition) return;
        s.Status = "Viaje en Bellway cancelado. Vuelve a abrir el mapa para intentarlo de nuevo.";
        // Each step catches its own exception into errors, so later steps still run after an
        // earlier one fails.
        RoutineErrors errors = new RoutineErrors();
        StagTravel host = ticket.Host;
        if (host != null) {
            try { suppress(host); } catch (Exception ex) { errors.Add(ex); }
            // The Unity object test skips a host that has already been destroyed.
            try { if (host) host.StopAllCoroutines(); } catch (Exception ex) { errors.Add(ex); }
        }
        // Read before CancelActivation, which may change the state OwnsControl reads, so the
        // fade-in decision uses ownership from before the cancel.
        bool ownedBlack = OwnsControl(ticket);
        try { if (ticket.Request != null) s.InteractionRouting.CancelActivation(ticket.Request); } catch (Exception ex) { errors.Add(ex); }
        // Checked again after the cancel, and control is restored only if the version is unchanged
        // and the recovery backend allows it.
        if (OwnsControl(ticket)) {
            try { using (s.Context.Enter(ticket.Player, false)) if (HeroController.ControlVersion == ticket.ControlVersion &&
                Controls.CanRestore(ticket.Player)) ticket.Player.Hero.RegainControl(false); }
            catch (Exception ex) { errors.Add(ex); }
        }
        try { if (ownedBlack && ticket.Actor.Current && s.Manager.GameState == GlobalEnums.GameState.PLAYING) s.Manager.FadeSceneIn(); }
        catch (Exception ex) { errors.Add(ex); }
        // Collected errors are combined and reported, not thrown to the caller.
        try { errors.Throw("Bellway recovery cleanup failed."); }
        catch (Exception ex) { Report(ticket, "station cleanup: " + ex.GetBaseException().Message); }
    }

    // Without a ticket, clears every stage; with one, only what that
    // ticket still holds.
    internal void Clear(Ticket only = null) {
        if (only == null) awaitingLoad = null;
        if (only == null || ReferenceEquals(preparing, only)) preparing = null;
        // With a ticket, pending is released only if it is that ticket.
        Ticket owned = pending; if (owned == null || (only != null && !ReferenceEquals(only, owned))) return;
        pending = null;
        s.InteractionRouting.ReleaseBellway(owned.Request, owned);
    }
    /// <summary>
    /// Players are reported numbered from one.
    /// </summary>
    private void Report(Ticket ticket, string stage) { s.TryReportFlow("travel", stage, ticket.Player.Index + 1); }
}
}
