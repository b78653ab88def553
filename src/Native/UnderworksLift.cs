/*
 * Carries secondary players through the collapsing lift ride in room "Under_01" by reacting to
 * state entries of that room's "Understore_lift" PlayMaker "Control" graph. Entering "Break Pause"
 * boards a Ride, stored one per session in a weak table, and places each eligible extra player on
 * the cabin floor with physics simulation off and control relinquished. Each frame Present holds
 * them on the floor and, after "Break Down", at the primary hero's falling height. "Blackout"
 * deals one critical hit, and the ride states have their waits and fades capped. "End", any
 * non-ride state, 30 seconds or a stale ride calls Finish, which restores the timings and lands,
 * returns or releases each passenger.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Cyrorix.Silksong.Native;
internal static class UnderworksLift
{
    const string Room = "Under_01";
    /// <summary>
    /// One ride per session. BlocksTravel and Holds test only for an entry here, and the weak key
    /// lets a dropped session take its ride with it.
    /// </summary>
    static readonly ConditionalWeakTable<LocalSession, Ride> Rides = new();
    internal static bool DirectorGraph(string room, string name, string machine) => room == Room && name == "Understore_lift" && machine == "Control";
    /// <summary>
    /// More than one registered player is needed, so a solo session never boards anyone. The
    /// scene-handle test ties the graph to the room instance the session is in now.
    /// </summary>
    internal static bool Directs(LocalSession s, Fsm fsm) => s.RoomName == Room && s.Registry.Count > 1 && fsm.Name == "Control" && fsm.Owner && DirectorGraph(s.RoomName, fsm.GameObjectName, fsm.Name) && fsm.GameObject.scene.handle == s.RoomHandle;
    internal static bool BlocksTravel(LocalSession s) => s.RoomName == Room && Rides.TryGetValue(s, out _);
    /// <summary>
    /// True only while that player's passenger is still simulation-held, not finished, and its
    /// actor preparation is current.
    /// </summary>
    internal static bool Holds(LocalSession s, PlayerSlot p) => s.RoomName == Room && Rides.TryGetValue(s, out var r) && r.Passengers[p.Index] is { SimulationHeld: true, Finished: false } passenger && passenger.Actor.Current;

    /// <summary>
    /// Leader snapshots the primary's actor and RoomHandle snapshots the room, so Current fails
    /// once either of them changes.
    /// </summary>
    sealed class Ride(LocalSession session, Fsm director, BoxCollider2D floor)
    {
        internal readonly Fsm Director = director;
        internal readonly BoxCollider2D Floor = floor;
        internal readonly int RoomHandle = session.RoomHandle;
        internal readonly ActorPreparation Leader = new(session, session.Primary);
        internal bool Falling;
        internal bool Impacted;
        internal bool Landing;
        internal float Elapsed;
        /// <summary>
        /// Indexed by slot index. Board skips slot 0, so the primary never has an entry.
        /// </summary>
        internal readonly Passenger[] Passengers = new Passenger[8];
        /// <summary>
        /// Each capped float with its original value and its cap, so Finish can undo the cap.
        /// </summary>
        internal readonly List<(FsmFloat Time, float Value, float Maximum)> Timings = new();
        /// <summary>
        /// Needs all of these: the leader is current, the session and the active scene still have
        /// the boarded room handle, and the director owner and floor collider are alive as Unity
        /// objects.
        /// </summary>
        internal bool Current(LocalSession s) => Leader.Current && s.RoomHandle == RoomHandle && SceneManager.GetActiveScene().handle == RoomHandle && Director.Owner && Floor;
    }

    sealed class Passenger(LocalSession session, PlayerSlot player)
    {
        internal readonly PlayerSlot Player = player;
        internal readonly ActorPreparation Actor = new(session, player);
        /// <summary>
        /// Captured when the passenger is created, during boarding. Release moves the player back
        /// here when the ride does not land.
        /// </summary>
        internal readonly Vector3 Origin = player.Hero.transform.position;
        internal float CabinX;
        internal float FallOffsetY;
        internal PartyProtection.Token Protection;
        internal bool SimulationHeld;
        internal bool Simulated;
        internal bool ChangedControl;
        internal bool Damaged;
        internal bool Finished;
        /// <summary>
        /// HeroController.ControlVersion read right after this code relinquished control. Release
        /// regains control only if the version has not moved since.
        /// </summary>
        internal int ControlVersion;
    }

    /// <summary>
    /// States the lift graph passes through during the ride. Present finishes the ride as soon as
    /// the director is in any other state.
    /// </summary>
    internal static bool RideState(string state) => state is "Break Pause" or "Break Shake" or "Break Down" or "Blackout" or "Set Pos" or "Fade Up" or "Get Up" or "End";

    internal static void StateEntered(LocalSession s, FsmState state)
    {
        // Board runs before the lookup, so the ride created on "Break Pause" continues in the same
        // call. The Falling and Impacted flags keep each phase to one run if a state is entered
        // again.
        if (s.RoomName != Room || !RideState(state.Name) || state.Fsm is not { } fsm || !Directs(s, fsm)) return;
        if (state.Name == "Break Pause") Board(s, fsm);
        if (!Rides.TryGetValue(s, out var ride) || !ReferenceEquals(ride.Director, fsm)) return;
        if (!ride.Current(s)) { Clear(s); return; }
        if (state.Name == "Break Down" && !ride.Falling)
        {
            // The primary hero rides the native platform, so its position is the reference height.
            // A passenger at y 3.2 with the primary at 2.9 stores an offset of 0.3.
            Vector3 platform = s.Primary.Hero.transform.position;
            ride.Falling = true;
            foreach (var passenger in ride.Passengers)
            {
                if (passenger is { SimulationHeld: true } && passenger.Actor is { Current: true })
                {
                    Vector3 body = passenger.Player.Hero.transform.position;
                    passenger.CabinX = body.x;
                    passenger.FallOffsetY = body.y - platform.y;
                    s.TryReportFlow("lift", $"following the native falling body at {body}", passenger.Player.Index + 1);
                }
            }
        }
        if (state.Name == "Blackout" && !ride.Impacted)
        {
            ride.Impacted = true;
            foreach (var passenger in ride.Passengers)
            {
                // The critical hit runs native code that may change room or clear the ride, so
                // each iteration checks again and stops.
                if (!ride.Current(s) || !Rides.TryGetValue(s, out var current) || !ReferenceEquals(current, ride)) break;
                if (passenger is { Finished: false, Actor.Current: true } && passenger.Player.Alive && !s.Recovery.Active(passenger.Player)) CriticalDamage(s, passenger);
            }
        }
        // From here Present moves passengers to a standing spot beside the primary, and "End"
        // finishes with landed set to true.
        if (state.Name is "Set Pos" or "Fade Up") ride.Landing = true;
        // Runs for every ride state. RevealTiming returns 0 for all states except "Blackout", "Set
        // Pos" and "Fade Up", so the other states are left alone.
        ShortenBlackout(ride, state);
        if (state.Name == "End") Finish(s, ride, ride.Landing);
    }

    /// <summary>
    /// Caps in seconds. fade selects the ScreenFader duration over the Wait time. The 0 for "Set
    /// Pos" fades leaves them untouched, because Cap ignores caps that are not positive.
    /// </summary>
    internal static float RevealTiming(string state, bool fade) => state switch
    {
        "Blackout" => fade ? .35f : .55f,
        "Set Pos" => fade ? 0 : .65f,
        "Fade Up" => fade ? .75f : .85f,
        _ => 0
    };

    // The blackout belongs to the native transit. Wait only for its terminal
    // delay actions, not the independent second-fader label effects.
    static void ShortenBlackout(Ride ride, FsmState state)
    {
        var maximum = RevealTiming(state.Name, false);
        // Shortens nothing unless at least one passenger is still actively held.
        if (maximum <= 0 || !Array.Exists(ride.Passengers, static passenger => passenger is { SimulationHeld: true, Finished: false, Actor.Current: true })) return;
        void Cap(FsmFloat time, float value)
        {
            // Only lowers constant, finite values above the cap. A Wait of 2.0 in "Blackout"
            // becomes .55 and records (2.0, .55).
            if (value <= 0 || time is not { UseVariable: false } || !PartyMath.Finite(time.Value) || time.Value <= value) return;
            ride.Timings.Add((time, time.Value, value));
            time.Value = value;
        }
        foreach (var action in state.Actions)
        {
            if (action is Wait wait && action.Enabled && wait.finishEvent?.Name == "FINISHED") Cap(wait.time, maximum);
            if (action is ScreenFader fade && action.Enabled) Cap(fade.duration, RevealTiming(state.Name, true));
        }
    }

    static void Board(LocalSession s, Fsm machine)
    {
        // No boarding if a ride already exists, if the primary's data says the lift already broke,
        // or if the primary is dead.
        if (Rides.TryGetValue(s, out _) || s.Primary.Data.understoreLiftBroke || !s.Primary.Alive) return;
        // The cabin floor is the "colliders/terrain collider" child of the graph's object. It must
        // be an active, enabled, non-trigger box.
        var floor = machine.GameObject.transform.Find("colliders/terrain collider")?.GetComponent<BoxCollider2D>();
        if (!floor || !floor.isActiveAndEnabled || floor.isTrigger) return;
        var ride = new Ride(s, machine, floor);
        // The ride is registered before the loop so the per-player checks can confirm it is still
        // the session's ride.
        if (!ride.Current(s)) return; Rides.Add(s, ride);
        foreach (var player in s.Slots)
        {
            if (!ride.Current(s) || !Rides.TryGetValue(s, out var current) || !ReferenceEquals(current, ride)) break;
            // Board each occupant independently; a partial set may continue to
            // the ordinary room arrival once Liftie enters its blackout.
            if (player.Index == 0 || !player.Requested || !player.Ready || !player.Connected || player.Suspended || player.WaitingForExit || !s.IsCurrent(player) || s.Transports.Has(player) || s.Arrival?.Holds(player) is true) continue;
            // The entry is stored even for dead or recovering players, so Finish still handles
            // them. Such players are simply never held.
            var passenger = new Passenger(s, player);
            ride.Passengers[player.Index] = passenger;
            if (!player.Alive || s.Recovery.Active(player)) continue;
            try
            {
                // Runs the cancellations and control changes as this player rather than the
                // primary.
                using var _ = s.Context.Enter(player, false);
                passenger.Actor.Require(); s.Rescue.Cancel(player, false);
                passenger.Actor.Require(); passenger.Actor.CancelActions(false);
                // The cancellations run native code, so the ride and the room are checked again
                // before anything moves.
                if (!Rides.TryGetValue(s, out current) || !ReferenceEquals(current, ride) || !ride.Current(s)) continue;
                var hero = player.Hero;
                // ChangedControl is set only when this code takes control away, so Release never
                // hands back control that the player did not have.
                if (!hero.controlReqlinquished) { passenger.ChangedControl = true; passenger.ControlVersion = HeroController.ControlVersion + 1; hero.RelinquishControl(); passenger.Actor.Require(); passenger.ControlVersion = HeroController.ControlVersion; }
                passenger.Protection = s.Protection.Acquire(player);
                // Keeps the desired simulation state for Release to restore. SimulationHeld is
                // what makes Present pin the body.
                passenger.Simulated = player.Simulation.Desired(hero.Body.simulated); passenger.SimulationHeld = true;
                // Native simulation overlaps the enclosed lift. The complete
                // ride is cached and restored.
                s.SetSimulation(player, false);
                Move(player, CabinPoint(s, ride.Floor.bounds, player));
                s.TryReportFlow("lift", $"boarded at {player.Hero.transform.position} from {passenger.Origin}", player.Index + 1);
            }
            catch (Exception e) { Release(s, passenger, true); s.TryReportFlow("lift", $"boarding: {e.Message}", player.Index + 1); }
        }
    }

    static Vector3 CabinPoint(LocalSession s, Bounds floor, PlayerSlot p)
    {
        s.Landing.Shape(p, out var size, out var offset);
        return CabinPoint(floor, size, offset, p.Index, p.Hero.transform.position.z);
    }

    // Place bodies on distinct points of the native cabin floor. `size` is
    // the player's measured native safety area and `offset` centres its
    // unequal x/y extents on the transform point. Movement restricts every
    // requested area to the floor's narrower horizontal extent.
    internal static Vector3 CabinPoint(Bounds floor, Vector2 size, Vector2 offset, int index, float depth)
    {
        // Odd slots go right and even slots left, in tiers of .7: slot 1 gets +.7, slot 2 gets -.7
        // and slot 3 gets +1.4. With floor half-width 2 and a body 1 wide the free half-width is
        // 1.5, so the orbit is capped at .99. The y value puts the body's bottom .05 above the
        // floor top.
        float side = index % 2 == 0 ? -1 : 1, tier = (index + 1) / 2 * .7f;
        var x = floor.extents.x - size.x * .5f;
        var orbit = Mathf.Min(Mathf.Max(0, x) * .66f, tier);
        return new(floor.center.x + side * orbit - offset.x, floor.max.y + size.y * .5f - offset.y + .05f, depth);
    }

    /// <summary>
    /// Sets both the rigidbody and the transform so they agree this frame. The velocity reset keeps
    /// earlier momentum from carrying over.
    /// </summary>
    static void Move(PlayerSlot p, Vector3 point)
    {
        var hero = p.Hero;
        hero.ResetVelocity();
        hero.Body.position = point;
        hero.transform.position = point;
    }

    /// <summary>
    /// Keeps the boarded x and follows the native platform's y, with the stored offset clamped to
    /// ±.7.
    /// </summary>
    internal static Vector3 FallingPoint(float nativeY, float cabinX, float offsetY, float depth) => new(cabinX, nativeY + Mathf.Clamp(offsetY, -.7f, .7f), depth);

    static void CriticalDamage(LocalSession s, Passenger passenger)
    {
        var player = passenger.Player;
        try
        {
            using var _ = s.Context.Enter(player, false);
            // Damaged is set before the hit, so a second call or a throw cannot hit twice. Finish
            // reads it to apply a hit that was missed.
            passenger.Actor.Require(); if (passenger.Damaged) return; passenger.Damaged = true;
            var before = player.Data.health;
            player.Hero.CriticalDamage();
            if (passenger.Actor.Current) s.TryReportFlow("lift", $"impact masks={before}->{player.Data.health} blue={player.Data.healthBlue}", player.Index + 1);
        }
        catch (Exception e) { s.TryReportFlow("lift", $"impact: {e.Message}", player.Index + 1); }
    }

    internal static void Present(LocalSession s, float delta)
    {
        if (s.RoomName != Room || !Rides.TryGetValue(s, out var ride)) return;
        if (!ride.Current(s)) { Clear(s); return; }
        // Time counts only while unpaused, and each step is capped at .25, so a long hitch adds at
        // most .25 toward the 30 second limit.
        if (!s.Manager.isPaused && PartyMath.Finite(delta) && delta > 0) ride.Elapsed += Mathf.Min(delta, .25f);
        if (ride.Elapsed >= 30 || !RideState(ride.Director.ActiveStateName)) { Finish(s, ride, ride.Landing); return; }
        Vector3 platform = s.Primary.Hero.transform.position;
        foreach (var passenger in ride.Passengers)
        {
            if (passenger is not { SimulationHeld: true, Finished: false }) continue;
            var player = passenger.Player;
            // A passenger who is no longer eligible is released mid-ride, and is sent back to the
            // origin only before the impact.
            if (!passenger.Actor.Current || !player.Connected || player.Suspended || !player.Alive || s.Recovery.Active(player)) { Release(s, passenger, !ride.Impacted); continue; }
            // Between the impact and the landing, passengers are deliberately left where the
            // blackout found them.
            if (ride.Landing)
            {
                if (TryLanding(s, player, out var standing)) Move(player, standing);
            }
            else if (!ride.Impacted)
            {
                var point = ride.Falling ? FallingPoint(platform.y, passenger.CabinX, passenger.FallOffsetY, player.Hero.transform.position.z) : CabinPoint(s, ride.Floor.bounds, player);
                Move(player, point);
            }
        }
    }

    /// <summary>
    /// Tries the primary's exact x and y first, then an emergency hazard floor within 2.25
    /// horizontally and 1.5 vertically of the primary.
    /// </summary>
    static bool TryLanding(LocalSession s, PlayerSlot p, out Vector3 point)
    {
        var origin = s.Primary.Hero.transform.position; point = new(origin.x, origin.y, p.Hero.transform.position.z);
        if (s.Landing.Standing(point, p)) return true;
        return s.Landing.EmergencyHazardFloor(p, origin, out point, landing => Mathf.Abs(landing.x - origin.x) <= 2.25f && Mathf.Abs(landing.y - origin.y) <= 1.5f);
    }

    static void Finish(LocalSession s, Ride ride, bool landed)
    {
        // Removed first, so re-entrant Clear, Holds or BlocksTravel calls see no ride. Timings are
        // restored newest first, and only where the value still equals the cap.
        Rides.Remove(s);
        for (int i = ride.Timings.Count - 1; i >= 0; i--) { var timing = ride.Timings[i]; if (timing.Time.Value == timing.Maximum) timing.Time.Value = timing.Value; }
        foreach (var passenger in ride.Passengers)
        {
            if (passenger is null) continue; var restored = false; var player = passenger.Player;
            try
            {
                // Only a landed ride that is still current places a connected, current passenger.
                // Every other passenger falls through to the finally block.
                if (landed && ride.Current(s) && passenger.Actor.Current && player.Connected && TryLanding(s, player, out var standing))
                {
                    if (s.Recovery.Active(player)) restored = s.Recovery.RestoreAtLift(player, standing);
                    else if (player.Alive && !passenger.Finished)
                    {
                        // Applies the impact hit to a passenger who missed it at "Blackout", then
                        // checks again before moving and setting the safe point.
                        if (ride.Impacted && !passenger.Damaged) CriticalDamage(s, passenger);
                        if (!passenger.Actor.Current) continue; if (!ride.Current(s)) continue; Move(player, standing); player.SafePoint = standing; player.HasSafePoint = true; restored = true;
                    }
                    if (restored) s.TryReportFlow("lift", $"landed at {standing} masks={player.Data.health}", player.Index + 1);
                }
            }
            catch (Exception e) { s.TryReportFlow("lift", $"landing: {e.Message}", player.Index + 1); }
            finally { Release(s, passenger, !restored && ride.Current(s)); }
        }
    }

    static void Release(LocalSession s, Passenger passenger, bool returnToOrigin)
    {
        // Finished makes the release run once. The protection token is disposed in the finally
        // block even when the actor is no longer current.
        if (passenger.Finished) return; passenger.Finished = true;
        try
        {
            if (!passenger.Actor.Current) return; var player = passenger.Player;
            using var _ = s.Context.Enter(player, false);
            if (passenger.SimulationHeld && !s.Recovery.Active(player))
            {
                s.SetSimulation(player, passenger.Simulated);
                if (returnToOrigin && player.Alive) Move(player, passenger.Origin);
            }
            // Gives control back only if this code took it, no other control change has happened,
            // the hero is still relinquished, and the ProxyCompletion lock is off.
            if (passenger.ChangedControl && s.Context.CurrentIdentity && player.Alive && !s.Recovery.Active(player) && HeroController.ControlVersion == passenger.ControlVersion && player.Hero.controlReqlinquished && !player.Hero.IsBlocked(GlobalEnums.HeroLockStates.ProxyCompletion)) player.Hero.RegainControl();
        }
        catch (Exception e) { s.TryReportFlow("lift", $"release: {e.Message}", passenger.Player.Index + 1); }
        finally { passenger.Protection?.Dispose(); }
    }

    /// <summary>
    /// Finishes without landing, so held passengers go back to their origins while the ride is
    /// still current.
    /// </summary>
    internal static void Clear(LocalSession s) { if (Rides.TryGetValue(s, out var ride)) Finish(s, ride, false); }
}
