/*
 * Runs per-player rescue flights. When a held input reaches its hold deadline, the flight either
 * starts at once or the hero is woken from a bench and waits briefly for the flight gate to open.
 * Tick handles each slot in turn: its reveal fade, then exactly one of an active trip, a pending
 * bench departure or hold tracking. A trip hides and freezes the body, moves it under steering
 * until ChooseTarget picks a teammate with a verified landing, and then approaches that landing;
 * Complete restores the body there and Finish undoes the veil, simulation, protection and visual
 * that Begin applied. TickOffscreen separately times heroes outside the camera and, after the
 * delay, places them beside a visible teammate, while all per-player state sits in eight-entry
 * arrays indexed by slot and is rechecked after each engine call that may change the scene.
 */
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using InControl;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

// Voluntary local-player-only travel through approved terrain.  Distance between
// two heroes is not a reason to ignore collision.
internal sealed class SilkRescue : IDisposable
{
    /// <summary>
    /// Flight state for one player. It counts as live only while trips[Player.Index] still holds
    /// this exact instance, so a trip replaced during an engine callback stops acting on its own.
    /// </summary>
    private sealed class Trip
    {
        internal PlayerSlot Player;
        internal ActorHandle Handle;
        internal HeroController Hero;
        internal ActorPreparation Identity;
        internal ActorPreparation TargetIdentity;
        internal PlayerSlot Target;
        internal ActorHandle TargetHandle;
        /// <summary>
        /// Origin supplies the z that every proposed position keeps, and Cancel falls back to it
        /// first. Position is the trip's own copy of the body position, written to the world each
        /// tick. From records where the trip stood when a target was chosen.
        /// </summary>
        internal Vector3 Origin, Position, From;
        /// <summary>
        /// Elapsed and Arrival accumulate clamped per-tick deltas. NextAttempt is the Elapsed value
        /// before which seeking does not search again. LandingOffset is landing x minus target x.
        /// NextDiagnostic is a world.Now value that throttles Report.
        /// </summary>
        internal float Elapsed, Arrival, Duration, NextAttempt, LandingOffset, NextDiagnostic;
        /// <summary>
        /// Set once the ordinary route to a chosen landing fails after RescueDuration. Complete
        /// then skips its goal-match check and places the body directly.
        /// </summary>
        internal bool Transfer;
        internal RescueMotion Motion;
        /// <summary>
        /// Latched the first time input is seen released, so a fresh press after 0.25 s can force a
        /// full target search.
        /// </summary>
        internal bool Released;
        internal bool Arriving;
        /// <summary>
        /// Simulation state captured at Begin. Finish puts it back only when the trip ends without
        /// completing.
        /// </summary>
        internal bool Simulated;
        internal bool WaitingForGround;
        internal bool Finished;
        /// <summary>
        /// Veiled and SimulationChanged record which side effects Begin has applied, so Finish
        /// undoes only those and clears input when either was applied.
        /// </summary>
        internal bool Veiled;
        internal bool SimulationChanged;
        internal RescueVeil Veil;
        internal PartyProtection.Token Protection;
        internal RescueVisual Visual;
        /// <summary>
        /// Last phase reported. Report uses it with NextDiagnostic to drop a repeat of the same
        /// phase within two seconds.
        /// </summary>
        internal string Phase = "";
    }

    /// <summary>
    /// Pending flight for a hero being woken from a bench. It stays valid only for the actor
    /// identity and room handle captured at creation, and only until Deadline.
    /// </summary>
    private sealed class BenchDeparture
    {
        internal readonly ActorPreparation Actor;
        internal readonly int Room;
        internal readonly float Deadline;
        /// <summary>
        /// Earliest world.Now for another wake attempt. WakeSent stops further attempts once a wake
        /// call reports success.
        /// </summary>
        internal float RetryAt;
        internal bool WakeSent;

        internal BenchDeparture(ActorPreparation actor, int room, float deadline)
        {
            Actor = actor;
            Room = room;
            Deadline = deadline;
        }
    }

    // One delayed appearance owner.  A new presentation or cancellation
    // ends the old owner.
    private sealed class Reveal
    {
        internal ActorPreparation Identity;
        internal RescueReveal Visual;
        internal float Elapsed;
        /// <summary>
        /// Opacity comes from RescueMotion.Opacity of Elapsed and is kept here so Snapshot can
        /// report it.
        /// </summary>
        internal float Opacity;
    }

    /// <summary>
    /// Begin spends at most this much and no more than the hero holds: 5 silk spends 3, 1 silk
    /// spends 1, and a negative value spends 0.
    /// </summary>
    internal const int SilkCost = 3;

    private readonly LocalSession session;
    private readonly RescueWorld world;
    /// <summary>
    /// Every per-slot array has eight entries, so slot indices are expected in the range 0 to 7.
    /// </summary>
    private readonly Trip[] trips = new Trip[8];
    /// <summary>
    /// True only while Begin runs for that slot. ManualAllowed returns false meanwhile, so a start
    /// requested from inside Begin's engine calls cannot re-enter.
    /// </summary>
    private readonly bool[] starting = new bool[8];
    private readonly Reveal[] reveals = new Reveal[8];
    /// <summary>
    /// Keeps the last visual source after the trip ends, so Snapshot can still show which
    /// presentation was used.
    /// </summary>
    private readonly string[] lastVisuals = new string[8];
    private readonly BenchDeparture[] benchDepartures = new BenchDeparture[8];
    /// <summary>
    /// Cleared when a flight starts successfully and overwritten by later failures.
    /// </summary>
    internal string LastError = "";

    internal SilkRescue(LocalSession session, RescueWorld world = null)
    {
        this.session = session;
        // When no world is supplied, one is built over the same session.
        this.world = world ?? new RescueWorld(session);
    }

    /// <summary>
    /// True for any registered trip, including one that is paused or seeking ground.
    /// </summary>
    internal bool IsGhost(PlayerSlot p) => trips[p.Index] != null;
    internal bool SeekingGround(PlayerSlot p) => trips[p.Index]?.WaitingForGround ?? false;
    internal bool TravelReady(PlayerSlot p)
    {
        Trip t = trips[p.Index];
        return t != null && Active(t) && world.Alive(p) && world.CanReturn(p) && !world.NativeOwnsBody(p);
    }
    private bool Current(Trip t) => t.Identity.Current;
    /// <summary>
    /// A trip acts only while it is unfinished, its actor identity is still current, and it is
    /// still the instance stored for its slot.
    /// </summary>
    private bool Active(Trip t) => !t.Finished && Current(t) && ReferenceEquals(trips[t.Player.Index], t);
    private bool Pressed(PlayerSlot p) => world.Held(p);
    internal bool ExitWithdrawHeld(PlayerSlot p) => p.Requested && Pressed(p);
    /// <summary>
    /// A null FleaGames counts as inactive, so only the rescue setting then decides.
    /// </summary>
    private bool ManualEnabled => session.FleaGames?.Active != true && session.Settings.RescueEnabled.Value;
    private bool ManualAllowed(PlayerSlot p) =>
        !starting[p.Index] && ManualEnabled && session.Sequences?.Cinematic != true;

    /// <summary>
    /// A start is possible either directly or by first waking the hero from a bench.
    /// </summary>
    internal bool CanStart(PlayerSlot p) =>
        ManualAllowed(p)
        && (world.CanStart(p) || world.CanWakeForRescue(p));

    /// <summary>
    /// Samples the taunt action at most once per frame and feeds the rescue gesture. Pressed
    /// sources that overlap the rescue binding mark the input as rescue input, and any other
    /// pressed source marks it as ignored.
    /// </summary>
    internal TauntInput ReadTaunt(PlayerSlot p, PlayerAction taunt)
    {
        RescueTauntGesture gesture = p.RescueTaunt;
        int frame = Time.frameCount;
        // A second call in the same frame returns the cached input, so the gesture is not advanced
        // twice.
        if (gesture.Sampled(frame)) return gesture.Input;
        InputDevice controller = EquipmentPanelInput.DeviceFor(session, p);
        bool keyboard = false;
        bool ignored = false;
        foreach (BindingSource source in taunt.UnfilteredBindings)
        {
            bool device = source is DeviceBindingSource;
            // Device bindings are skipped when no attached controller belongs to this player, so
            // they are not read against the null device.
            if (device && (controller == InputDevice.Null || !controller.IsAttached))
                continue;
            if (!source.GetState(device ? controller : InputDevice.Null))
                continue;
            // Player 0 compares against the primary rescue bindings for the matching source kind.
            // Other players compare against their own PaneRight bindings.
            IReadOnlyList<BindingSource> assigned = p.Index == 0
                ? session.Controls?.PrimaryRescueBindings(device)
                : p.Actions.PaneRight.UnfilteredBindings;
            bool shared = false;
            if (assigned != null)
            {
                foreach (BindingSource binding in assigned)
                    if (LocalControls.Overlaps(binding, source)) { shared = true; break; }
            }
            else if (p.Index == 0 && !device && source is KeyBindingSource key)
                for (int input = 0; input < key.Control.IncludeCount; input++)
                    if (LocalControls.Overlaps(key.Control.GetInclude(input),
                        LocalControls.NativeKey(session.Settings.RescueKey.Value)))
                    { shared = true; break; }
            // A pressed source counts toward the gesture only if it overlaps a rescue binding.
            // When player 0 has no binding list, each included key of a keyboard source is
            // compared with the configured rescue key instead.
            if (shared) keyboard = true; else ignored = true;
        }
        // Readiness also requires enabled actions and a controller that has returned to neutral,
        // on top of CanStart.
        bool ready = p.Actions.Enabled && !p.ControllerNeedsNeutral && CanStart(p);
        gesture.Update(frame, Time.unscaledTime, session.Settings.RescueHold.Value,
            keyboard, ignored, ready);
        return gesture.Input;
    }

    /// <summary>
    /// Player 0 falls back to the configured key's name when no binding list exists, and shows a
    /// dash when the list is empty. Otherwise the first binding is displayed, for the controller
    /// only when one is attached.
    /// </summary>
    internal string BindingHint(PlayerSlot p)
    {
        if (p.Index != 0)
            return LocalControls.Hint(p.Actions.PaneRight, p.Device,
                p.Device != InputDevice.Null);
        InputDevice controller = EquipmentPanelInput.DeviceFor(session, p);
        bool connected = controller != InputDevice.Null && controller.IsAttached;
        BindingSource[] assigned = session.Controls?.PrimaryRescueBindings(connected);
        return assigned == null ? session.Settings.RescueKey.Value.ToString()
            : assigned.Length == 0 ? "—"
            : LocalControls.Display(assigned[0], connected ? controller : null);
    }

    /// <summary>
    /// Per slot, the reveal fade advances first. Then an active trip, a pending bench departure or
    /// hold tracking runs, and only one of the three per tick. An exception cancels that slot's
    /// trip without a return placement, records the error and sets a status message; the other
    /// slots still run.
    /// </summary>
    internal void Tick()
    {
        foreach (PlayerSlot p in session.Slots)
            try
            {
                TickReveal(p);
                Trip t = trips[p.Index];
                // An active trip takes the whole slot tick, so hold input is not tracked while
                // flying.
                if (t != null) { TickTrip(t); continue; }
                BenchDeparture departure = benchDepartures[p.Index];
                if (departure != null)
                {
                    // The departure is dropped on any change to the world it was created for. For
                    // example, a room change, or reaching the three-second deadline with the gate
                    // still closed, discards it.
                    if (!departure.Actor.Current || session.RoomHandle != departure.Room
                        || world.Now >= departure.Deadline || !world.Alive(p) || !p.Connected
                        || p.Suspended || p.WaitingForExit || !ManualEnabled
                        || session.Sequences?.SharedCinematic == true)
                        benchDepartures[p.Index] = null;
                    else if (ManualAllowed(p) && world.CanStart(p))
                    {
                        benchDepartures[p.Index] = null;
                        // The departure is cleared before Begin, so a throw inside Begin cannot
                        // leave it pending.
                        Begin(p);
                    }
                    else if (!departure.WakeSent && world.Now >= departure.RetryAt
                        && world.CanWakeForRescue(p))
                        WakeFromBench(p, departure);
                    // While a departure is pending, the hold gesture is not advanced.
                    continue;
                }
                // Returns true once a hold completes while starting is possible.
                bool high = p.Rescue.Tick(p.Requested && Pressed(p), CanStart(p),
                    world.HoldDelta, world.Now, session.Settings.RescueHold.Value);
                if (high)
                {
                    // The first full-hold deadline wins outright; release can
                    // neither lengthen the hold nor schedule another departure.
                    p.RescueTaunt.Cancel();
                    RequestFlight(p);
                }
            }
            catch (Exception e)
            {
                LastError = e.ToString();
                // Cancelling with no return avoids a placement from a state that just threw. A
                // failure here is appended to the recorded error rather than escaping.
                try { Cancel(p, false); }
                catch (Exception cleanup) { LastError += "\nCleanup: " + cleanup; }
                session.ReportFlow("rescue", "error=" + LastError, p.Index + 1);
                session.Status = "Se ha interrumpido el rescate de " + session.Settings.Name(p.Index) + ". Captura un informe desde F8.";
            }
    }

    internal int? OffscreenWarning(PlayerSlot p)
    {
        // Null means no warning is shown because the feature is off.
        if (!session.Settings.OffscreenRecovery.Value) return null;
        return p.OffscreenRecovery.WarningSeconds(p.Handle,
            session.Settings.OffscreenRecoveryDelay.Value);
    }

    /// <summary>
    /// Viewport fraction. Anchors and landings must lie at least 2.5 percent inside each screen
    /// edge.
    /// </summary>
    private const float OffscreenAnchorMargin = 0.025f;

    /// <summary>
    /// Counts offscreen time per hero and places a hero whose delay has run out beside a visible
    /// teammate. Timers reset while the feature is off, with fewer than two players, or during flea
    /// games.
    /// </summary>
    internal void TickOffscreen()
    {
        if (!session.Settings.OffscreenRecovery.Value || session.Count < 2
            || session.FleaGames?.Active == true)
        {
            foreach (PlayerSlot p in session.Slots) p.OffscreenRecovery.Reset();
            return;
        }
        // Keep any pending offscreen state by not sampling until gameplay
        // is allowed again.
        if (!session.GameplayAllowed || session.Death.Active) return;
        GameCameras cameras = GameCameras.SilentInstance;
        UnityEngine.Camera camera = cameras ? cameras.mainCamera : null;
        if (!camera || cameras.IsInCinematic || CameraController.IsPositioningCamera) return;
        // Unscaled time keeps the countdown running at real speed whatever the time scale.
        float seconds = Time.unscaledDeltaTime;
        // The aggregate is frame-global. Sampling it once keeps a crowded
        // session from repeating the same collision and platform scans for
        // every participant inside one gameplay frame.
        bool safe = CanRecoverOffscreen();
        float delaySeconds = session.Settings.OffscreenRecoveryDelay.Value;
        foreach (PlayerSlot p in session.Slots)
        {
            // Each of these conditions, including being inside the view, resets the counter, so
            // the delay must pass continuously offscreen.
            if (!session.IsCurrent(p) || !p.Requested || !p.Alive || !p.Connected
                || p.Suspended || IsGhost(p) || benchDepartures[p.Index] != null
                || session.Arrival?.Holds(p) == true || InView(camera, world.Position(p)))
            {
                p.OffscreenRecovery.Reset();
                continue;
            }
            // The counter reports when the delay has run out. The gate is evaluated again here
            // because a return placed earlier in this loop may have changed the world state since
            // the frame-wide sample.
            if (!p.OffscreenRecovery.Tick(p.Handle, seconds, delaySeconds, safe)
                || !CanRecoverOffscreen() || session.Transports.Has(p)
            ) continue;
            // Evaluate readiness only after the delay has run out for this
            // still-offscreen hero.
            if (!world.CanStart(p) && !world.CanWakeForRescue(p)) continue;
            // A failure is recorded for this hero only, and the loop goes on to the others.
            try { ReturnOffscreen(p, camera); }
            catch (Exception e)
            {
                LastError = e.ToString();
                session.ReportFlow("rescue", "offscreen return failed: "
                    + e.GetBaseException().Message, p.Index + 1);
            }
        }
    }

    /// <summary>
    /// One combined gate for placement. It shares its gameplay and death checks with the early
    /// return in TickOffscreen.
    /// </summary>
    private bool CanRecoverOffscreen() =>
        session.GameplayAllowed && !session.Transitions.Pending
        && !session.Death.Active && !session.Sequences.BlocksReturnPlacement(null)
        && !session.Transports.Busy;

    /// <summary>
    /// Works in viewport coordinates, where z greater than 0 means in front of the camera. A margin
    /// of 0.025 accepts x and y from 0.025 to 0.975.
    /// </summary>
    private static bool InView(UnityEngine.Camera camera, Vector3 point, float margin = 0f)
    {
        Vector3 v = camera.WorldToViewportPoint(point);
        return v.z > 0f && v.x >= margin && v.x <= 1f - margin
            && v.y >= margin && v.y <= 1f - margin;
    }

    /// <summary>
    /// Tries anchors in slot order, and the first anchor with a visible landing decides the
    /// outcome. A hero that cannot start but can be woken is only woken here, so placement waits
    /// for a later tick.
    /// </summary>
    private void ReturnOffscreen(PlayerSlot p, UnityEngine.Camera camera)
    {
        bool Visible(Vector3 point) => InView(camera, point, OffscreenAnchorMargin);
        foreach (PlayerSlot anchor in session.Slots)
        {
            if (ReferenceEquals(anchor, p) || !CanAnchorOffscreenReturn(anchor, camera)
                || !session.Landing.OffscreenReturnNear(anchor, p, Visible, out _))
                continue;
            if (!world.CanStart(p))
            {
                if (world.CanWakeForRescue(p)) world.WakeForRescue(p);
                return;
            }
            using NativeContext.Lease identity = session.Context.Enter(p, false);
            // Both identities are captured before Prepare, so a replacement of either actor during
            // preparation is detected afterwards.
            ActorPreparation returning = new(session, p), supported = new(session, anchor);
            world.Prepare(returning);
            // Preparation may itself change the scene.  Accept the result only
            // after the captured facts still agree at this later checkpoint.
            if (!returning.Current || !supported.Current || !CanRecoverOffscreen()
                || !world.CanStart(p) || Visible(world.Position(p))
                || !CanAnchorOffscreenReturn(anchor, camera)
                || !session.Landing.OffscreenReturnNear(anchor, p, Visible, out Vector3 rescue))
                break;
            // The landing keeps the hero's current depth, so only x and y move.
            rescue.z = world.Position(p).z;
            if (!Visible(rescue)) break;
            world.Position(p, rescue);
            // The body is restored before the identity check. A replacement during restore then
            // skips the grant, the safe point and the reveal.
            world.Restore(p);
            if (!returning.Current) break;
            p.OffscreenRecovery.Reset();
            session.Checkpoints?.Forget(p);
            // The hero receives the same recovery protection as a completed flight, and the
            // landing becomes its safe point.
            session.Protection.Grant(p, session.Settings.RecoveryProtection.Value);
            p.SafePoint = rescue;
            p.HasSafePoint = true;
            PresentReveal(p);
            session.ReportFlow("rescue", "offscreen return beside P" + (anchor.Index + 1),
                p.Index + 1);
            return;
        }
    }

    /// <summary>
    /// An anchor must be a settled teammate fully inside the view with no margin, and must not be
    /// in transition, hazard recovery or cutscene movement.
    /// </summary>
    private bool CanAnchorOffscreenReturn(PlayerSlot p, UnityEngine.Camera camera)
    {
        if (!session.IsCurrent(p) || !p.Requested || !p.Alive || !p.Connected
            || p.Suspended || p.WaitingForExit || IsGhost(p)
            || session.Arrival?.Holds(p) == true || session.Transports.Has(p)) return false;
        HeroControllerStates state = p.Hero.cState;
        return !state.transitioning && !state.hazardDeath && !state.hazardRespawning
            && !state.isInCutsceneMovement && InView(camera, world.Position(p));
    }

    /// <summary>
    /// Requires at least one other slot with a landing near this player. The actor identity is
    /// checked after that scan, so a stale actor is rejected even when a teammate qualifies.
    /// </summary>
    private bool CheckDestination(PlayerSlot p, ActorPreparation preparation)
    {
        bool tactical = false;
        foreach (PlayerSlot other in session.Slots)
            if (!ReferenceEquals(other, p) && world.Near(other, p, out _))
            {
                tactical = true; break;
            }
        if (!preparation.Current) return false;
        if (tactical) return true;
        // A failed check applies Rescue.Cooldown with false and 25, sets a status message, and
        // reports the rejected hold.
        p.Rescue.Cooldown(world.Now, false, 25d); session.Status = "No hay un compañero con suelo seguro para el rescate. Puedes reintentar en 3 s.";
        session.TryReportFlow("rescue", "held input accepted; no verified landing for this actor", p.Index + 1);
        return false;
    }

    /// <summary>
    /// Starts directly when possible. Otherwise the wake path first needs a verified teammate, then
    /// records a departure valid for 3 s; one created at Now = 10 expires at 13.
    /// </summary>
    private void RequestFlight(PlayerSlot p)
    {
        if (world.CanStart(p)) { Begin(p); return; }
        if (!world.CanWakeForRescue(p)) return;
        ActorPreparation preparation = new(session, p);
        if (!CheckDestination(p, preparation) || !world.CanWakeForRescue(p)) return;
        BenchDeparture departure = new(preparation, session.RoomHandle,
            world.Now + 3f);
        benchDepartures[p.Index] = departure;
        WakeFromBench(p, departure);
    }

    /// <summary>
    /// The retry time is set before the wake call, so the next attempt is spaced 0.15 s from this
    /// one.
    /// </summary>
    private void WakeFromBench(PlayerSlot p, BenchDeparture departure)
    {
        // Retry only the still-bounded bench departure, never the full flight gate.
        departure.RetryAt = world.Now + 0.15f;
        departure.WakeSent = world.WakeForRescue(p);
    }

    /// <summary>
    /// Each side effect is followed by an identity check, an Active check and a placement check.
    /// Returns before the trip is registered leave nothing behind. After registration, a failed
    /// placement check goes through Finish, which undoes only what the flags record.
    /// </summary>
    private void Begin(PlayerSlot p)
    {
        if (!ManualAllowed(p) || !world.CanStart(p)) return;
        // Any running reveal is ended before the hero is hidden.
        EndReveal(p);
        starting[p.Index] = true;
        try
        {
            ActorPreparation preparation = new(session, p);
            if (!CheckDestination(p, preparation)) return;
            using NativeContext.Lease identity = session.Context.Enter(p, false);
            // Require is called on both sides of Prepare, because preparation can run engine work
            // that changes the actor.
            preparation.Require();
            world.Prepare(preparation);
            preparation.Require();
            // Preparation is still ordinary engine work. Recheck the complete boundary.
            if (!world.CanStart(p) || session.Sequences?.Cinematic == true) return;
            Vector3 src = world.Position(p);
            Trip t = new()
            {
                Player = p,
                Identity = preparation,
                Handle = p.Handle,
                Hero = p.Hero,
                Origin = src,
                Position = src,
                Simulated = world.Simulated(p)
            };
            // Registered before Capture so Active holds during presentation hooks and Finish can
            // find and clear the slot.
            trips[p.Index] = t;
            // Claim the body before allocating or entering presentation hooks.
            t.Veil = world.Capture(p);
            preparation.Require();
            if (!Active(t)) return;
            if (!world.CanPlace(p)) { Finish(t, false); return; }
            t.Protection = session.Protection.Acquire(p);
            // Veiled is set before Hide so a cancel after a failure still restores the veil.
            t.Veiled = true;
            t.Veil.Hide();
            preparation.Require();
            if (!Active(t)) return;
            if (!world.CanPlace(p)) { Finish(t, false); return; }
            world.Freeze(p);
            // The flag is set before simulation is changed, for the same cleanup reason.
            t.SimulationChanged = true;
            world.Simulation(p, false);
            preparation.Require();
            if (!Active(t)) return;
            if (!world.CanPlace(p)) { Finish(t, false); return; }
            int silkSpent = Math.Min(SilkCost, Math.Max(0, p.Data.silk));
            world.SpendSilk(p, silkSpent);
            if (!Active(t)) return;
            // The cooldown is applied only after silk is spent and the trip is still active.
            p.Rescue.Cooldown(world.Now, true, session.Settings.RescueCooldown.Value);
            LastError = "";
            Report(t, "flight", "started silkSpent=" + silkSpent + " silkRemaining=" + p.Data.silk);
            try
            {
                // A visual failure is logged and the trip continues without one. A visual created
                // after the trip stopped being active has no owner and is disposed.
                RescueVisual visual = world.Visual(p, src);
                if (Active(t))
                {
                    t.Visual = visual;
                    lastVisuals[p.Index] = visual?.Source ?? "unavailable";
                }
                else visual?.Dispose();
            }
            catch (Exception visualError)
            {
                LastError = "Rescue presentation: " + visualError.GetBaseException().Message;
                session.ReportFlow("rescue", "presentation unavailable: " + LastError,
                    p.Index + 1);
            }
        }
        finally { starting[p.Index] = false; }
    }

    /// <summary>
    /// Each tick reapplies hiding and freezing, then either steers and searches for a target or
    /// advances toward the chosen landing, and finally writes the position. Losing placement
    /// permission pauses the trip rather than ending it.
    /// </summary>
    private void TickTrip(Trip t)
    {
        PlayerSlot p = t.Player;
        // A trip that is no longer active, or a dead hero, ends without a return placement.
        if (!Active(t) || !world.Alive(p)) { Cancel(p, false); return; }
        if (!world.CanPlace(p))
        {
            Report(t, "paused", "placement permission unavailable");
            PauseTrip(t);
            return;
        }
        // Native step work earlier in the update may restore the actor for walking or animation. Reapply the trip's own freeze, simulation and one-frame veil before movement or visual uncloaking are considered.
        t.Veil?.Hide(); world.Freeze(p); world.Simulation(p, false);
        // A non-finite delta becomes 0, and a long frame of 0.2 s advances only 0.05 s.
        float delta = PartyMath.Finite(world.Delta) ? Mathf.Clamp(world.Delta, 0f, .05f) : 0f;
        t.Elapsed += delta;
        Vector3 previous = t.Position;
        bool wasArriving = t.Arriving;
        if (!t.Arriving)
        {
            Vector2 move = world.Steering(p);
            // Non-finite steering becomes zero, and the magnitude is limited to 1.
            if (!PartyMath.Finite(move.x) || !PartyMath.Finite(move.y)) move = Vector2.zero;
            move = Vector2.ClampMagnitude(move, 1);
            double vx, vy;
            // The step is uncapped during free flight, and its result is added directly as this
            // tick's displacement.
            t.Motion.Step(move.x, move.y, session.Settings.RescueSpeed.Value, delta, out vx, out vy, double.PositiveInfinity);
            Vector2 proposedVelocity = new((float)vx, (float)vy);
            // Bound may pull the step back. The accepted displacement is then no longer than the
            // stepped one, whatever correction Bound returns.
            Vector3 boundedPosition = world.Bound(t.Position, proposedVelocity);
            Vector3 proposed = t.Position
                + Vector3.ClampMagnitude(boundedPosition - t.Position, proposedVelocity.magnitude);
            proposed.z = t.Origin.z;
            // Only a step that passes the route check is accepted.
            if (world.Route(p, t.Position, proposed)) t.Position = proposed;
            else
            {
                // Keep a diagonal push that can slide along a wall instead of
                // discarding its parallel component. The candidate below is
                // the accepted displacement, never the impossible velocity.
                Vector3 horizontal = new(proposed.x, t.Position.y, t.Position.z);
                Vector3 vertical = new(t.Position.x, proposed.y, t.Position.z);
                // The horizontal slide is tried first, and accepting it stops vertical inertia. If
                // neither axis passes, all motion stops.
                if (world.Route(p, t.Position, horizontal)) { t.Position = horizontal; t.Motion.StopY(); }
                else if (world.Route(p, t.Position, vertical)) { t.Position = vertical; t.Motion.StopX(); }
                else t.Motion.Reset();
            }
            // A screenbounds or route correction must also cancel the carried
            // remainder on that axis; otherwise inertia can push the body back
            // in the invalid direction even while the controller is neutral.
            if (Mathf.Abs(t.Position.x - proposed.x) > .0001f
                || Mathf.Abs(boundedPosition.x - proposed.x) > .0001f) t.Motion.StopX();
            // The 0.0001 tolerance keeps float noise from stopping an axis.
            if (Mathf.Abs(t.Position.y - proposed.y) > .0001f
                || Mathf.Abs(boundedPosition.y - proposed.y) > .0001f) t.Motion.StopY();
            // Released is only set here, so it stays set for the rest of the trip.
            if (!Pressed(p)) t.Released = true;
            // After 0.1 s and once the trip is more than 0.35 units from its origin (0.1225 is
            // 0.35 squared), a nearby teammate is looked for on every tick.
            if (t.Elapsed >= .1f && (t.Position - t.Origin).sqrMagnitude > .1225f) ChooseTarget(t, true, previous, move);
            // A full search runs when a seeking retry is due, when RescueDuration has passed, or
            // on a fresh press more than 0.25 s in.
            if (!t.Arriving && ((t.WaitingForGround && t.Elapsed >= t.NextAttempt)
                    || (!t.WaitingForGround
                        && (t.Elapsed > session.Settings.RescueDuration.Value
                            || (t.Elapsed > .25f && t.Released && Pressed(p)))))) ChooseTarget(t, false, previous, move);
        }
        if (t.Arriving)
        {
            // Losing the target, its identity or handle, its landing, or placement permission
            // sends the trip back to seeking.
            if (t.Target == null || !t.TargetIdentity.Current || t.Target.Handle != t.TargetHandle
                || !world.Near(t.Target, p, out Vector3 transferred, t.LandingOffset) || !t.TargetIdentity.Current
                || !Active(t) || !world.CanPlace(p)) WaitForGround(t);
            else
            {
                transferred.z = t.Origin.z;
                // Preserve the destination-x correction relative to the target.
                t.LandingOffset = transferred.x - world.Position(t.Target).x;
                // A transfer skips the approach and completes at the landing directly.
                if (t.Transfer) { Complete(t, transferred, delta); return; }
                Vector2 to = transferred - t.Position;
                float distance = to.magnitude;
                Vector2 direction = distance > 0 ? to / distance : Vector2.zero;
                // On the tick a target is chosen, this step gets no time, because the free-flight
                // step already used this tick's delta.
                float arrivalDelta = wasArriving ? delta : 0f;
                t.Arrival += arrivalDelta;
                double vx, vy;
                // Forward progress is capped by the exact displacement
                // remaining to the current verified endpoint.  Final
                // completion remains the endpoint crossing below.
                t.Motion.Step(direction.x, direction.y, session.Settings.RescueSpeed.Value,
                    arrivalDelta, out vx, out vy, distance);
                Vector2 advance = new((float)vx, (float)vy);
                // For example, a distance of 0.3 with an advance of 0.3 toward the landing
                // completes, and the body lands exactly on the endpoint.
                bool complete = distance <= advance.magnitude && Vector2.Dot(advance, to) >= 0f;
                Vector3 next = complete ? transferred : t.Position + (Vector3)advance;
                if (!world.Route(p, t.Position, next))
                {
                    // A blocked approach switches to transfer only after RescueDuration. Before
                    // that, it goes back to seeking.
                    if (t.Elapsed >= session.Settings.RescueDuration.Value)
                    {
                        // Use the transfer only after the actor has held a
                        // validated destination and still cannot prove an
                        // ordinary path.
                        t.Transfer = true;
                        Complete(t, transferred, delta);
                        return;
                    }
                    else WaitForGround(t);
                }
                else
                {
                    if (!Active(t)) return;
                    // Permission or target identity lost after the route check pauses the trip
                    // instead of moving it.
                    if (!world.CanPlace(p) || !t.TargetIdentity.Current)
                    { PauseTrip(t); return; }
                    t.Position = next;
                    if (complete) { Complete(t, transferred, delta); return; }
                }
            }
        }
        if (!Active(t)) return;
        if (!world.CanPlace(p)) { PauseTrip(t); return; }
        // The body follows the trip position every tick, because native step work may have moved
        // it.
        world.Position(p, t.Position);
        MoveVisual(t, delta, false);
    }

    /// <summary>
    /// Motion is reset so no inertia survives the pause, and the trip resyncs to the real body
    /// position. An approaching trip also drops its target.
    /// </summary>
    private void PauseTrip(Trip t)
    {
        t.Motion.Reset();
        t.Position = world.Position(t.Player);
        if (t.Arriving) WaitForGround(t);
        MoveVisual(t, 0, true);
    }

    /// <summary>
    /// A failing visual is detached and disposed only if the trip still owns it, so later ticks
    /// skip it. A failing dispose is combined with the original error.
    /// </summary>
    private void MoveVisual(Trip t, float delta, bool paused)
    {
        RescueVisual visual = t.Visual;
        if (visual == null) return;
        try { visual.Move(t.Position, delta, paused); }
        catch (Exception e)
        {
            if (ReferenceEquals(t.Visual, visual))
            {
                t.Visual = null;
                try { visual.Dispose(); } catch (Exception dispose) { e = new AggregateException(e, dispose); }
            }
            LastError = "Rescue presentation: " + e;
            session.ReportFlow("rescue", LastError, t.Player.Index + 1);
        }
    }

    /// <summary>
    /// Picks the nearest teammate by squared 2D distance to the teammate's position, not to its
    /// landing. The route to the landing must pass, except on a full search once RescueDuration has
    /// passed.
    /// </summary>
    private void ChooseTarget(Trip t, bool nearbyOnly, Vector3 previous, Vector2 move)
    {
        PlayerSlot best = null;
        float bestDistance = float.PositiveInfinity;
        float bestOffset = 0f;
        Vector3 bestLanding = default;
        ActorPreparation bestIdentity = default;
        foreach (PlayerSlot other in session.Slots)
        {
            if (ReferenceEquals(other, t.Player)) continue;
            // Prepare each candidate and revalidate the intended trip after
            // that bounded suspension.
            ActorPreparation candidateIdentity = new(session, other);
            // Near may suspend to prepare the candidate, so both the candidate's identity and the
            // trip are checked again afterwards.
            if (!world.Near(other, t.Player, out Vector3 landing) || !candidateIdentity.Current
                || !Active(t)) continue;
            Vector3 point = world.Position(other);
            Vector2 direction = point - t.Position;
            if (nearbyOnly)
            {
                // A nearby search only considers teammates within 2.25 units.
                if (direction.sqrMagnitude > 2.25f * 2.25f) continue;
                // Let continued motion turn it persistently toward another hero; do not strand a fast trip that merely passed beneath one.
                if (Vector2.Dot(move, direction) <= .01f && (point - previous).sqrMagnitude <= (point - t.Position).sqrMagnitude) continue;
            }
            landing.z = t.Origin.z;
            float dist = ((Vector2)point - (Vector2)t.Position).sqrMagnitude;
            // The identity checks run again just before a candidate is recorded, because the route
            // check may also change the scene.
            if (dist < bestDistance && ((!nearbyOnly && t.Elapsed >= session.Settings.RescueDuration.Value) || world.Route(t.Player, t.Position, landing)))
                if (candidateIdentity.Current && Active(t))
                {
                    bestDistance = dist; best = other; bestLanding = landing;
                    // The ledge/platform correction is kinematically part of the verified landing; keeping it avoids a visible few-pixel jump after arrival.
                    bestOffset = landing.x - point.x;
                    bestIdentity = candidateIdentity;
                }
        }
        // A failed nearby search changes nothing. A failed full search starts seeking.
        if (best == null) { if (!nearbyOnly) WaitForGround(t); return; }
        t.Target = best;
        t.TargetIdentity = bestIdentity;
        t.TargetHandle = best.Handle;
        t.LandingOffset = bestOffset;
        t.From = t.Position;
        // bestDistance is squared, so its square root gives the distance passed to ArrivalTime.
        t.Duration = (float)PartyMath.ArrivalTime(Math.Sqrt(bestDistance));
        t.Arrival = 0; t.Arriving = true; t.WaitingForGround = false;
        // Prefer supported travel. Only after the ordinary path has had time to fail may the actor use the transfer.
        t.Transfer = !nearbyOnly && t.Elapsed >= session.Settings.RescueDuration.Value
            && !world.Route(t.Player, t.Position, bestLanding);
        // The phase is reported as a transfer or as an ordinary approach.
        Report(t, t.Transfer ? "safe-transfer" : "approach", "target=P" + (best.Index + 1));
    }

    /// <summary>
    /// The next search may start 0.2 s of trip time later, and the target is dropped.
    /// </summary>
    private void WaitForGround(Trip t) { Report(t, "seeking", "no current safe destination or approach"); t.Arriving = false; t.WaitingForGround = true; t.Target = null; t.NextAttempt = t.Elapsed + .2f; }

    /// <summary>
    /// Reports are skipped when diagnostics are off. The same phase repeats at most every 2 s of
    /// world time, while a new phase is reported at once.
    /// </summary>
    private void Report(Trip t, string phase, string reason)
    {
        if (!session.FlowDiagnosticsEnabled) return;
        if (t.Phase == phase && world.Now < t.NextDiagnostic) return;
        t.Phase = phase; t.NextDiagnostic = world.Now + 2f;
        session.ReportFlow("rescue", "phase=" + phase + " reason=" + reason + " elapsed=" + t.Elapsed + " position=" + t.Position + " target=" + (t.Target?.Index + 1) + " generation=" + t.Handle.Generation + " velocity=" + t.Motion.X + "," + t.Motion.Y, t.Player.Index + 1);
    }

    /// <summary>
    /// The target landing is verified again inside the player's native context. Any failed check
    /// returns silently and leaves the trip active, so the next tick continues.
    /// </summary>
    private void Complete(Trip t, Vector3 goal, float delta)
    {
        PlayerSlot p = t.Player;
        using NativeContext.Lease identity = session.Context.Enter(p, false);
        if (!Active(t) || t.Target == null || !t.TargetIdentity.Current
            || !world.CanPlace(p) || !world.Near(t.Target, p, out Vector3 other,
                t.LandingOffset) || !Active(t) || !t.TargetIdentity.Current
            || !world.CanPlace(p)) return;
        other.z = t.Origin.z;
        // Without a transfer, the fresh landing must lie within 0.01 units of the goal (0.0001
        // squared). Otherwise the target has moved and the trip seeks again.
        if (!t.Transfer && (other - goal).sqrMagnitude > .0001f) { WaitForGround(t); return; }
        world.Position(p, other); t.Position = other;
        bool completed = false;
        try
        {
            world.Restore(p);
            // completed is set right after restore, so Finish treats the flight as done even if a
            // later step throws.
            completed = true;
            // A migration during restore may have consumed the old trip while
            // the actor itself remains usable. Do not add the safety grant to
            // that unowned successor body.
            if (!Active(t)) return;
            session.Checkpoints?.Forget(p);
            session.Protection.Grant(p, session.Settings.RecoveryProtection.Value);
            p.SafePoint = other;
            p.HasSafePoint = true;
            Report(t, "completed", t.Transfer ? "validated endpoint transfer" : "bounded approach");
            MoveVisual(t, delta, false);
            if (Active(t))
            {
                // A failing arrival sound is only traced and does not affect completion.
                try { t.Visual?.Arrived(other); }
                catch (Exception cloth) { session.Trace?.Record("rescue",
                    "arrival cloth sound: " + cloth.GetBaseException().Message, p.Index + 1); }
            }
        }
        finally { Finish(t, completed); }
    }

    /// <summary>
    /// Repeat calls return immediately. The nested finally blocks let each cleanup run even when an
    /// earlier one throws, and the slot is cleared only if it still holds this trip.
    /// </summary>
    private void Finish(Trip t, bool completed)
    {
        if (t.Finished) return;
        t.Finished = true;
        PlayerSlot p = t.Player; if (ReferenceEquals(trips[p.Index], t)) trips[p.Index] = null;
        try { if (Current(t) && t.Veiled) t.Veil?.Restore(); }
        finally
        {
            // Simulation is restored only for an incomplete trip that changed it, and only when
            // native code does not own the body; a completed trip's body went through Restore
            // instead.
            try { if (Current(t) && !completed && t.SimulationChanged && !world.NativeOwnsBody(p)) world.Simulation(p, t.Simulated); }
            finally
            {
                try { t.Protection?.Dispose(); }
                finally
                {
                    t.Protection = null;
                    try { t.Visual?.Dispose(); }
                    finally
                    {
                        t.Visual = null;
                        if (Current(t))
                        {
                            // Input is cleared whenever the trip applied a side effect or
                            // completed.
                            if ((t.Veiled || t.SimulationChanged) || completed) world.ClearInput(p);
                            if (Current(t))
                            {
                                // The shared input is also flagged when this player owns the
                                // current native context, or is the primary player when no context
                                // is entered.
                                if ((session.Context.Current ?? session.Primary) == p
                                    && session.NativeStateCurrent) session.Input.ForceDreamNailRePress = true;
                                p.ForceDreamRepress = true;
                                p.Rescue.Reset(true);
                            }
                        }
                    }
                }
            }
        }
        // The fade-in starts only after all cleanup, and only for a completed trip whose actor is
        // still current.
        if (completed && Current(t)) PresentReveal(p);
    }

    // Presentation failure is isolated and never aborts the caller.
    internal void PresentReveal(PlayerSlot p)
    {
        try
        {
            if (!world.Alive(p) || !world.CanPlace(p)) return;
            EndReveal(p);
            ActorPreparation preparation = new(session, p);
            // A null visual leaves no reveal. A visual that arrives after the actor changed is
            // disposed without being shown.
            RescueReveal visual = world.Reveal(p);
            if (visual == null) return;
            if (preparation.Current && world.Alive(p) && world.CanPlace(p))
            {
                reveals[p.Index] = new Reveal { Identity = preparation, Visual = visual };
                visual.Show(0f);
            }
            else visual.Dispose();
        }
        catch (Exception e)
        {
            LastError = "Silk appearance: " + e.GetBaseException().Message;
            EndReveal(p);
        }
    }

    /// <summary>
    /// Advances the fade with the same clamped delta as trips, and ends it when the actor changes
    /// or placement is lost.
    /// </summary>
    private void TickReveal(PlayerSlot p)
    {
        Reveal r = reveals[p.Index];
        if (r == null) return;
        if (!r.Identity.Current || !world.Alive(p) || !world.CanPlace(p)) { EndReveal(p); return; }
        float delta = PartyMath.Finite(world.Delta) ? Mathf.Clamp(world.Delta, 0f, .05f) : 0f;
        r.Elapsed += delta;
        r.Opacity = (float)RescueMotion.Opacity(r.Elapsed);
        // At 0.4 s the reveal is disposed instead of showing that tick's opacity.
        if (r.Elapsed >= 0.4) { EndReveal(p); return; }
        r.Visual.Show(r.Opacity);
    }

    private void EndReveal(PlayerSlot p)
    {
        Reveal r = reveals[p.Index];
        // The slot is cleared before disposal, so a throwing Dispose still leaves no reveal
        // registered.
        reveals[p.Index] = null;
        if (r == null) return;
        r.Visual.Dispose();
    }

    /// <summary>
    /// Always clears the pending departure, the offscreen timer and the reveal. With a return
    /// requested, it tries the origin, then the safe point, then any teammate's landing.
    /// </summary>
    internal void Cancel(PlayerSlot p, bool returnToSafety = true)
    {
        benchDepartures[p.Index] = null;
        p.OffscreenRecovery.Reset();
        EndReveal(p);
        Trip t = trips[p.Index]; if (t == null) return;
        if (returnToSafety && Current(t) && world.Alive(p))
        {
            // When returning is not allowed, the trip stays active and a status message explains
            // the wait.
            if (!world.CanReturn(p))
            {
                session.Status = "El rescate esperará a que termine la secuencia para volver.";
                return;
            }
            Vector3 ret = t.Origin;
            bool hasGround = world.Supported(ret, p);
            if (!hasGround && p.HasSafePoint && world.Supported(p.SafePoint, p))
            {
                ret = p.SafePoint; hasGround = true;
            }
            if (!hasGround) foreach (PlayerSlot o in session.Slots)
                    if (!ReferenceEquals(o, p) && world.Near(o, p, out ret))
                    {
                        hasGround = true; break;
                    }
            // With no supported point, the trip keeps flying and seeks ground while the status
            // reports the wait.
            if (!hasGround) { WaitForGround(t); session.Status = "Esperando suelo seguro para devolver a " + session.Settings.Name(p.Index) + "."; return; }
            using NativeContext.Lease identity = session.Context.Enter(p, false);
            // Conditions are checked again after entering the context, and a failure leaves the
            // trip as it is.
            if (!Active(t) || !world.CanReturn(p)) return;
            world.Position(p, ret);
            bool completed = false;
            try
            {
                world.Restore(p);
                completed = true;
                // Same ownership law as completion. A queued successor outside
                // the `Finish` restore callback must discard this survival.
                if (Active(t)) session.Protection.Grant(p, session.Settings.RecoveryProtection.Value);
            }
            finally { Finish(t, completed); }
        }
        else Finish(t, false);
    }

    /// <summary>
    /// Every slot is attempted even when one throws, and all failures are raised together
    /// afterwards.
    /// </summary>
    internal void CancelAll(bool returnToSafety = true)
    {
        List<Exception> failures = null;
        foreach (PlayerSlot p in session.Slots)
            try { Cancel(p, returnToSafety); }
            catch (Exception e) { (failures ??= new List<Exception>()).Add(e); }
        if (failures != null) throw new AggregateException("Party rescue cleanup", failures);
    }

    /// <summary>
    /// Returns eight entries, one per slot. Trip fields are null for idle slots, and target uses
    /// 1-based player numbers.
    /// </summary>
    internal object Snapshot()
    {
        object[] entries = new object[8];
        for (int i = 0; i < 8; i++)
        {
            Trip t = trips[i];
            entries[i] = new
            {
                player = i + 1,
                phase = t?.Phase,
                transfer = t?.Transfer,
                elapsed = t?.Elapsed,
                active = t != null,
                arriving = t?.Arriving,
                seekingGround = t?.WaitingForGround,
                target = t?.Target?.Index + 1,
                visual = t?.Visual?.Source ?? lastVisuals[i],
                velocity = t == null ? null : new { x = t.Motion.X, y = t.Motion.Y },
                revealing = reveals[i] != null,
                opacity = reveals[i]?.Opacity
            };
        }
        // The recorded error is included, so a report shows the last failure even after its trip
        // has ended.
        return new { players = entries, error = LastError };
    }

    // Application disposal is not a rescue-complete transition; never copy
    // the old actor's position across a migration or pause the new host.
    public void Dispose() => CancelAll(false);
}
