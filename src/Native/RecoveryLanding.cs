/*
 * Picks where a player reappears after a hazard hit or a knockout, and keeps a label for each slot
 * naming which source supplied the point; Source reads that label back. Try walks an ordered
 * chain. For a hazard it tries the personal footstep checkpoint, the native hazard marker, the
 * personal safe point, then the nearest companion. For a knockout it tries the locked-battle
 * arena, a companion's floor or checkpoint, the safe point, then the native respawn location.
 * AwayFromCentipede and Emergency are separate chains. ActorPreparation snapshots are taken before
 * each lookup and checked with Current afterwards, and a stale snapshot of the player ends the
 * search.
 */
using System;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal class RecoveryLanding(LocalSession s)
{
    protected readonly LocalSession s = s;
    /// <summary>
    /// One label per slot index, so indexes must stay below 8; an entry that was never set reads as
    /// "none".
    /// </summary>
    private readonly string[] sources = new string[8];
    internal string Source(PlayerSlot p) => sources[p.Index] ?? "none";

    internal bool Try(PlayerSlot p, bool hazard, out Vector3 point)
    {
        // Set before any lookup, so a failed search shows this label rather than one left over
        // from an earlier success.
        sources[p.Index] = "waiting for safe ground";
        if (hazard && Footstep(p, out point))
        {
            sources[p.Index] = "latest verified personal footstep";
            return true;
        }
        if (hazard && NativeHazard(p, out point))
        {
            sources[p.Index] = "native personal hazard marker";
            return true;
        }
        // Any non-null answer from the arena is final: false returns at once, without trying
        // companions or floors.
        if (!hazard && s.Arenas?.RevivalLanding(p, out point) is { } arenaLanding)
        {
            if (arenaLanding) sources[p.Index] = "inside the locked battle";
            return arenaLanding;
        }
        if (!hazard)
        {
            // Taken before the companion search; if it is no longer current afterwards, the
            // knockout gives up instead of falling back to the player's own floors.
            var preparation = new ActorPreparation(s, p);
            if (RevivalCompanion(p, out point)) return true;
            if (!preparation.Current) return false;
        }
        point = p.SafePoint;
        if (p.HasSafePoint && Supported(p, point, hazard))
        {
            sources[p.Index] = "personal safe floor";
            return true;
        }
        if (hazard && ClosestCompanion(p, false, out point))
        {
            sources[p.Index] = "hazard emergency companion";
            return true;
        }
        if (!hazard)
        {
            // Knockouts fall back to the native respawn location, checked with shareFloor false,
            // whereas the hazard checks pass true.
            point = p.Data.hazardRespawnLocation;
            if (Supported(p, point, false))
            {
                sources[p.Index] = "knockout native fallback";
                return true;
            }
        }
        point = default;
        return false;
    }

    private bool Companion(PlayerSlot p, PlayerSlot ally) => ally != p &&
        ally.Requested && ally.Ready && ally.Connected && !ally.Down &&
        !ally.Suspended && !ally.WaitingForExit && ally.Error.Length == 0 &&
        ally.Data.health > 0 && s.IsCurrent(ally);

    /// <summary>
    /// Makes two passes over the allies: first a live floor beside each one, then each one's
    /// checkpoint. Allies are visited from the next slot onward and wrap around, so with 4 slots
    /// and p.Index 2 the order is 3, 0, 1. The ally is checked again after its lookup, and the
    /// label numbers it from one, so index 3 gives "knockout beside P4".
    /// </summary>
    private bool RevivalCompanion(PlayerSlot p, out Vector3 point)
    {
        var identity = new ActorPreparation(s, p);
        for (int mode = 0; mode < 2; mode++)
            for (int step = 1; step < s.Slots.Length; step++)
            {
                var ally = s.Slots[(p.Index + step) % s.Slots.Length];
                if (!Companion(p, ally)) continue;
                var allyIdentity = new ActorPreparation(s, ally);
                bool found = mode == 0
                    ? LiveCompanionFloor(ally, p, out point)
                    : CompanionCheckpoint(ally, p, out point);
                // If the player's own snapshot goes stale, the whole search ends, not just the
                // turn for this ally.
                if (!identity.Current) { point = default; return false; }
                if (found && allyIdentity.Current && Companion(p, ally))
                {
                    sources[p.Index] =
                        (mode == 0 ? "knockout beside P" : "knockout at checkpoint of P") +
                        (ally.Index + 1);
                    return true;
                }
            }
        point = default;
        return false;
    }

    internal virtual bool LiveCompanionFloor(PlayerSlot ally, PlayerSlot p,
        out Vector3 point) => s.Landing.RevivalNear(ally, p, out point);

    /// <summary>
    /// Tries the ally's checkpoint, taking only candidates that Supported accepts for p. Then it
    /// tries the ally's safe point, then a landing built from the ally's native hazard marker.
    /// </summary>
    internal virtual bool CompanionCheckpoint(PlayerSlot ally, PlayerSlot p,
        out Vector3 point)
    {
        if (s.Checkpoints?.TrySupported(ally, out point,
            step => Supported(p, step, true)) == true) return true;
        if (ally.HasSafePoint && Supported(p, ally.SafePoint, true))
        {
            point = ally.SafePoint;
            return true;
        }
        return s.Landing.Hazard(ally.Data.hazardRespawnLocation, p, out point);
    }

    /// <summary>
    /// Finite x and y, and at least 4 units away horizontally or 3 vertically. With the impact at
    /// (10, 5), the point (13, 7.5) is rejected (3 and 2.5), while (14, 5) is accepted.
    /// </summary>
    internal static bool OutsideCentipedeContact(Vector2 impact, Vector3 point) =>
        PartyMath.Finite(point.x) &&
        PartyMath.Finite(point.y) &&
        (Mathf.Abs(point.x - impact.x) >= 4f ||
            Mathf.Abs(point.y - impact.y) >= 3f);

    /// <summary>
    /// Every candidate must pass OutsideCentipedeContact. Setting emergency also lets companions
    /// share a floor and adds the room entrance and a floor search around the impact.
    /// </summary>
    internal bool AwayFromCentipede(PlayerSlot p, Vector2 impact, bool emergency,
        out Vector3 point)
    {
        sources[p.Index] = "waiting for safe ground clear of centipede contact";
        // Assigned first because the null-conditional checkpoint call may not run, which would
        // leave point unset.
        point = default;
        if (s.Checkpoints?.TrySupported(p, out point,
            candidate => OutsideCentipedeContact(impact, candidate)) == true)
        {
            sources[p.Index] = "personal footstep clear of centipede contact";
            return true;
        }
        if (NativeHazard(p, out point) &&
            OutsideCentipedeContact(impact, point))
        {
            sources[p.Index] = "native marker clear of centipede contact";
            return true;
        }
        if (p.HasSafePoint && OutsideCentipedeContact(impact, p.SafePoint) &&
            Supported(p, p.SafePoint, true))
        {
            point = p.SafePoint;
            sources[p.Index] = "personal floor clear of centipede contact";
            return true;
        }
        if (ClosestCompanion(p, emergency, out point,
            candidate => OutsideCentipedeContact(impact, candidate)))
        {
            sources[p.Index] = "companion clear of centipede contact";
            return true;
        }
        if (emergency && NativeRoomEntrance(p, out point,
            candidate => OutsideCentipedeContact(impact, candidate)))
        {
            sources[p.Index] = "room entrance clear of centipede contact";
            return true;
        }
        if (emergency && s.Landing.EmergencyHazardFloor(
            p, impact, out point,
            candidate => OutsideCentipedeContact(impact, candidate)))
        {
            sources[p.Index] = "local floor clear of centipede contact";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Timed fallback with no contact filter: the nearest companion on a shared floor, then the
    /// room entrance, then a floor near the player's current position.
    /// </summary>
    internal bool Emergency(PlayerSlot p, out Vector3 point)
    {
        if (ClosestCompanion(p, true, out point))
        {
            sources[p.Index] = "timed hazard companion fallback";
            return true;
        }
        if (RoomEntrance(p, out point))
        {
            sources[p.Index] = "verified floor at native room entrance";
            return true;
        }
        if (LocalFloor(p, out point))
        {
            sources[p.Index] = "verified emergency floor near impact";
            return true;
        }
        return false;
    }

    internal virtual bool LocalFloor(PlayerSlot player, out Vector3 point)
    {
        point = default;
        return s.Landing != null &&
            s.Landing.EmergencyHazardFloor(
                player, player.Hero.transform.position, out point);
    }
    internal virtual bool RoomEntrance(PlayerSlot player, out Vector3 point) =>
        NativeRoomEntrance(player, out point);

    /// <summary>
    /// Probes 21 spots around the camera's entry point at the player's depth, alternating sides in
    /// steps of 1.5: offsets 0, +1.5, -1.5, +3, -3, out to ±15. Each spot is raised by 1.8 before
    /// the hazard landing query, and the first result that accept allows wins.
    /// </summary>
    private bool NativeRoomEntrance(PlayerSlot player, out Vector3 point,
        Predicate<Vector3> accept = null)
    {
        point = default;
        var entry = s.Camera?.EntryPoint() ?? default;
        if (!entry.Valid) return false;
        var origin = new Vector3((float)entry.X, (float)entry.Y, player.Hero.transform.position.z);
        for (int i = 0; i < 21; i++)
        {
            var candidate = origin;
            candidate.x += i == 0 ? 0 : ((i + 1) / 2) * 1.5f * (i % 2 == 1 ? 1 : -1);
            candidate.y += 1.8f;
            if (s.Landing.Hazard(candidate, player, out point) &&
                (accept == null || accept(point))) return true;
        }
        return false;
    }
    /// <summary>
    /// Scans every other slot, including allies that fail Companion, and keeps the point with the
    /// smallest EmergencyDistance; on a tie the earlier slot stays. A point is skipped if the
    /// ally's snapshot went stale during the lookup. A stale player snapshot aborts with false. The
    /// result is whether the chosen ally's snapshot is still current.
    /// </summary>
    private bool ClosestCompanion(PlayerSlot p, bool shareFloor, out Vector3 point,
        Predicate<Vector3> accept = null)
    {
        var identity = new ActorPreparation(s, p);
        point = default;
        double best = double.PositiveInfinity;
        ActorPreparation allyIdentity = default;
        foreach (var ally in s.Slots)
        {
            if (ally == p) continue;
            var preparation = new ActorPreparation(s, ally);
            bool near = shareFloor ? EmergencyNear(ally, p, out var allyPoint) :
                Near(ally, p, out allyPoint);
            if (!identity.Current) return false;
            if (near && preparation.Current && (accept == null || accept(allyPoint)))
            {
                double distance = EmergencyDistance(p, allyPoint);
                if (!PartyMath.Finite(distance) || distance >= best) continue;
                best = distance;
                point = allyPoint;
                allyIdentity = preparation;
            }
        }
        return allyIdentity.Current;
    }
    internal virtual bool EmergencyNear(PlayerSlot ally, PlayerSlot p,
        out Vector3 point) => s.Landing.RescueNear(ally, p, out point);
    /// <summary>
    /// Squared planar distance that ignores z: an offset of (3, 4, 9) gives 25.
    /// </summary>
    internal virtual double EmergencyDistance(PlayerSlot p, Vector3 point) =>
        ((Vector2)(point - p.Hero.transform.position)).sqrMagnitude;

    internal virtual bool NativeHazard(PlayerSlot p, out Vector3 point) =>
        s.Landing.Hazard(p.Data.hazardRespawnLocation, p, out point);
    internal virtual bool Footstep(PlayerSlot p, out Vector3 point)
    {
        point = default;
        return s.Checkpoints != null && s.Checkpoints.TrySupported(p, out point);
    }
    internal virtual bool Supported(PlayerSlot p, Vector3 point, bool shareFloor) =>
        s.Landing.Supported(point, p, shareFloor);
    internal virtual bool Near(PlayerSlot ally, PlayerSlot p,
        out Vector3 point) => s.Landing.Near(ally, p, out point);
    /// <summary>
    /// True stands for right, since Left gives false and Right gives true. None gives true when
    /// fromX is at least toX, so 5 and 2 give true. Any other value keeps current.
    /// </summary>
    internal static bool Facing(HazardRespawnMarker.FacingDirection facing,
        float fromX, float toX, bool current) =>
        facing switch
        {
            HazardRespawnMarker.FacingDirection.Left => false,
            HazardRespawnMarker.FacingDirection.Right => true,
            HazardRespawnMarker.FacingDirection.None => fromX >= toX,
            _ => current
        };
}
