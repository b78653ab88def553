/*
 * Gives the station's map to the player who is opening it. Prepare only acts when the station
 * graph sits in its "Open map" state with no map spawned. It then checks that the routing ticket
 * still names this rider, and tries to clone the map prefab from the graph's own creation action,
 * placed and rotated the way that action would place it. If no map can be made, it reports this,
 * sends the graph's closed event with no location chosen, and cancels the rider's request.
 * stillCurrent is checked again after every step that changes state.
 */
using System;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Gives the Bell Beast station map to the actor who is currently opening
/// the station.
/// </summary>
internal static class BellwayMapOpening {
    private static readonly FieldAccess.InstanceField<OpenFastTravelUI, FastTravelMap>
        Cached = FieldAccess.Instance<OpenFastTravelUI, FastTravelMap>("spawnedMap");

    /// <summary>
    /// Matches only a live GameObject, since Unity's bool conversion is false for destroyed
    /// objects, whose graph is "Interaction" on the object named "Bone Beast NPC".
    /// </summary>
    internal static bool IsStationGraph(Fsm machine) {
        return machine.Name == "Interaction" && machine.GameObject &&
               machine.GameObjectName == "Bone Beast NPC";
    }

    /// <summary>
    /// Returns a rider only while routing holds a pending bellway opening for this graph and the
    /// session resolves no owner for the object; the ticket is dropped here. The "?." and "== true"
    /// make a null machine or null routing yield null.
    /// </summary>
    internal static PlayerSlot ActiveRider(LocalSession s, Fsm machine) {
        PlayerSlot rider; object ticket;
        return machine?.Name == "Interaction" &&
               s.InteractionRouting?.TryBellwayOpening(machine, out rider, out ticket) == true &&
               IsStationGraph(machine) && s.Resolve(machine.GameObject) == null
            ? rider : null;
    }

    /// <summary>Only the graph's own creation action can be adapted.</summary>
    internal static CreateObject AuthoredSpawn(Fsm machine, FsmGameObject variable) {
        // The variable must point at the graph's own "Spawned Map" variable, not at a constant or
        // another name.
        if (!variable.UseVariable || variable.Name != "Spawned Map") return null;
        if (machine.Variables?.FindFsmGameObject(variable.Name) == null) return null;
        CreateObject found = null;
        // Looks only in states named "Instantiate" and takes enabled CreateObject actions of this
        // same graph that store into "Spawned Map"; none, or more than one, gives null.
        foreach (FsmState state in machine.States ?? Array.Empty<FsmState>())
            if (state.Name == "Instantiate")
                foreach (FsmStateAction source in state.Actions ?? Array.Empty<FsmStateAction>()) {
                    CreateObject create = source as CreateObject;
                    FsmGameObject target = create?.storeObject;
                    if (create == null || !create.Enabled || target == null ||
                        !target.UseVariable || target.Name != "Spawned Map" ||
                        create.Fsm != machine) continue;
                    if (found != null) return null;
                    found = create;
                }
        return found;
    }

    internal static bool Prepare(LocalSession s, OpenFastTravelUI open, PlayerSlot rider) {
        Fsm machine = open?.Fsm;
        // True means "not handled here, go on as usual"; it is returned for every case this method
        // does not apply to.
        if (machine == null || !IsStationGraph(machine)) return true;
        FsmState state = open.State;
        // Acts only when this action's state is the active "Open map" and neither the cached
        // spawnedMap field nor SpawnedUI already holds a map.
        if (state == null || state.Name != "Open map" || machine.ActiveState != state ||
            Cached.Get(open) || open.SpawnedUI?.Value) return true;

        PlayerSlot current; object ticket;
        // The rider must be the owner that routing currently records; the ticket is kept so later
        // checks can tell this request from a newer one.
        if (rider == null ||
            !s.InteractionRouting.TryBellwayOpening(machine, out current, out ticket) ||
            !ReferenceEquals(rider, current)) return true;

        Scene room = SceneManager.GetActiveScene(),
              graph = machine.GameObject.scene;
        // The graph's scene must be loaded, and must be the active scene unless the pair is active
        // "Bone_05" with graph scene "Bone_05_bellway".
        if (!graph.isLoaded ||
            graph.handle != room.handle && (room.name != "Bone_05" ||
            graph.name != "Bone_05_bellway")) return true;

        ActorPreparation actor = new ActorPreparation(s, rider);
        bool closed = false;
        // Re-run before each side effect, because Instantiate or a reported flow can change the
        // session, the scene or the graph's state. Comparing the ticket by reference makes a later
        // request by the same rider fail this check.
        bool stillCurrent() =>
            actor.Current && ReferenceEquals(LocalSession.Active, s) &&
            s.AcceptsNewWork && !s.Manager.IsInSceneTransition &&
            room.handle == SceneManager.GetActiveScene().handle &&
            (closed || machine.ActiveState == state) &&
            s.InteractionRouting.TryBellwayOpening(machine, out PlayerSlot owner, out object live) &&
            ReferenceEquals(owner, rider) && ReferenceEquals(live, ticket);

        if (!stillCurrent()) return false;
        CreateObject spawn = open.SpawnedUI == null ?
            null : AuthoredSpawn(machine, open.SpawnedUI);
        GameObject authored = spawn?.gameObject?.Value;
        // The null check tests the C# reference and the bool test checks that the Unity object is
        // still alive; the prefab must carry FastTravelMap.
        if (authored != null && authored && authored.GetComponent<FastTravelMap>()) {
            GameObject spawnPoint = spawn.spawnPoint?.Value;
            // Placement follows the creation action. Spawn point (10,2,0) plus position (1,0,0)
            // gives (11,2,0); with no spawn point the offset is taken from the origin.
            Vector3 position = spawnPoint ? spawnPoint.transform.position : Vector3.zero;
            FsmVector3 relative = spawn.position;
            if (relative != null && !relative.IsNone) position += relative.Value;
            Vector3 euler;
            FsmVector3 fixedEuler = spawn.rotation;
            // A set rotation replaces the spawn point's angles; with neither, the map is
            // unrotated.
            if (fixedEuler != null && !fixedEuler.IsNone) euler = fixedEuler.Value;
            else euler = spawnPoint ? spawnPoint.transform.eulerAngles : Vector3.zero;

            GameObject map = UnityEngine.Object.Instantiate(
                authored, position, Quaternion.Euler(euler));
            // The clone is kept only if the request is still current, the slot is still empty and
            // the clone has FastTravelMap; otherwise it is destroyed below so that no stray map
            // remains.
            if (stillCurrent() && !open.SpawnedUI.Value && map &&
                map.GetComponent<FastTravelMap>()) {
                open.SpawnedUI.Value = map;
                s.TryReportFlow("travel",
                    "restored this station's authored map after arrival",
                    rider.Index + 1);
                return true;
            }
            if (map) UnityEngine.Object.Destroy(map);
        }
        if (!stillCurrent()) return false;

        // If this station has no usable map, cancel only this actor's current
        // station request.
        s.TryReportFlow("travel",
            "station has no usable map; cancelling the current request",
            rider.Index + 1);
        // The event is sent inside the rider's context, and only when the closed event is a local
        // edge of this state leading to "Choose Scene".
        using (s.Context.Enter(rider))
            if (stillCurrent() && open.StoreLocation != null &&
                !FsmEvent.IsNullOrEmpty(open.ClosedEvent) &&
                SceneEntryWaits.LocalEdge(machine, state, open.ClosedEvent) &&
                Array.Exists(state.Transitions,
                             edge => ReferenceEquals(edge.FsmEvent, open.ClosedEvent) &&
                                     edge.ToState == "Choose Scene")) {
                // The location is cleared before the event fires, so the next state sees no
                // destination.
                open.StoreLocation.Value = FastTravelLocations.None;
                SceneEntryWaits.SendLocal(machine, open.ClosedEvent);
                closed = true;
            }
        // The ticket is cancelled only if it is still the live one, which leaves a newer request
        // alone.
        if (stillCurrent()) s.InteractionRouting.CancelActivation(ticket);
        return false;
    }
}
