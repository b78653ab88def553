/*
 * Builds a sorted list of debug-travel destinations from the game's teleport map, rebuilding it
 * only when the map instance changes. Dropped: scenes starting with Test or Menu, placeholder
 * zones, and scenes left with no valid gate. Gates are deduplicated and sorted ordinally, and
 * rooms are ordered by zone, then by scene. Contains checks a scene-and-gate pair against both the
 * filtered list and the raw map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrorix.Silksong.Native;

// Menú de depuración: escenas jugables con sus puertas de transición válidas.
internal sealed class DebugRoomCatalog
{
    private Dictionary<string, SceneTeleportMap.SceneInfo> data;
    private Room[] rooms = [];

    internal IReadOnlyList<Room> Rooms()
    {
        var value = SceneTeleportMap.GetTeleportMap();
        // A reference comparison skips the rebuild while the same map instance is returned.
        if (ReferenceEquals(value, data)) return rooms;
        rooms = value is null ? [] : value
            .Where(entry => ValidScene(entry.Key) && entry.Value.TransitionGates is not null &&
                entry.Value.MapZone.ToString() is not ("NONE" or "UNKNOWN" or "TEST_AREA" or "MENU"))
            .Select(entry => new Room(entry.Key, entry.Value.MapZone,
                entry.Value.TransitionGates.Where(ValidGate).Distinct(StringComparer.Ordinal).OrderBy(gate => gate, StringComparer.Ordinal).ToArray()))
            .Where(room => room.Gates.Length > 0)
            .OrderBy(room => room.Zone)
            .ThenBy(room => room.Scene, StringComparer.Ordinal)
            .ToArray();
        // A null map produces an empty list, which stays cached until the returned value changes.
        data = value;
        return rooms;
    }

    internal bool Contains(string scene, string gate)
    {
        var rooms = Rooms();
        // The scene must have survived filtering, and the gate must be valid and listed in the raw
        // map entry.
        return data is not null && rooms.Any(room => room.Scene == scene) && data.TryGetValue(scene, out var info) && ValidGate(gate) && info.TransitionGates?.Contains(gate) == true;
    }

    internal static bool ValidScene(string scene) => !string.IsNullOrWhiteSpace(scene) && !scene.StartsWith("Test", StringComparison.OrdinalIgnoreCase) && !scene.StartsWith("Menu", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// "dreamGate" is never offered as a destination.
    /// </summary>
    internal static bool ValidGate(string gate) => !string.IsNullOrWhiteSpace(gate) && gate != "dreamGate";

    internal sealed class Room(string scene, GlobalEnums.MapZone zone, string[] gates)
    {
        internal readonly string Scene = scene;
        internal readonly GlobalEnums.MapZone Zone = zone;
        internal readonly string[] Gates = gates;
    }
}
