/*
 * Tracks, per local player, which game interactables and item pickups that player's colliders
 * overlap, and answers which one each player should act on. Trigger events go through Contact into
 * per-object occupancy sets. Select and Door read those sets to pick a target for one player, and
 * PickupOwner and UpdatePickup read the pickup's own trigger contents instead. Disable,
 * DisablePickup, Retire and Clear drop state when objects, players or the whole session go away.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Cyrorix.Silksong.Core;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Cyrorix.Silksong.Native;
internal sealed class PartyInteractions
{
    private readonly LocalSession s;
    /// <summary>
    /// Both maps key by object identity through ReferenceComparer, so each entry belongs to one
    /// instance.
    /// </summary>
    private readonly Dictionary<InteractableBase,ContactOccupancy> contacts=new(ReferenceComparer<InteractableBase>.Instance);
    private readonly Dictionary<CollectableItemPickup,PresenceEdges> pickups=new(ReferenceComparer<CollectableItemPickup>.Instance);
    /// <summary>
    /// Scratch buffer indexed by player index, cleared on every UpdatePickup so slots of players
    /// who left hold no handle.
    /// </summary>
    private readonly ActorHandle[] present=new ActorHandle[8];
    /// <summary>
    /// These accessors read and write private fields of the game's types by name.
    /// </summary>
    private static readonly FieldAccess.InstanceField<CollectableItemPickup,TrackTriggerObjects> PickupSensor=FieldAccess.Instance<CollectableItemPickup,TrackTriggerObjects>("pickupTrigger"); private static readonly FieldAccess.InstanceField<CollectableItemPickup,bool> WasInside=FieldAccess.Instance<CollectableItemPickup,bool>("wasInsidePickupTrigger"); private static readonly FieldAccess.InstanceField<CollectableItemPickup,bool> Collected=FieldAccess.Instance<CollectableItemPickup,bool>("activatedRead"); private static readonly FieldAccess.InstanceField<InteractableBase,bool> Queueing=FieldAccess.Instance<InteractableBase,bool>("isQueueing"); internal PartyInteractions(LocalSession session){s=session;}
    /// <summary>
    /// Colliders that resolve to no player return true unless their object is a retired source.
    /// Occupancy is recorded per player handle and collider instance id. The return value is true
    /// only for player index 0.
    /// </summary>
    internal bool Contact(InteractableBase source,Collider2D col,bool enter,bool local){var p=s.Resolve(col);if(p==null)return!s.RetiredSource(col?col.gameObject:null);if(!local||!source.EnterDetector){if(!contacts.TryGetValue(source,out var c))contacts[source]=c=new(s.Registry);if(enter)c.Enter(p.Handle,col.GetInstanceID());else c.Exit(p.Handle,col.GetInstanceID());}return p.Index==0;}
    internal bool Contains(InteractableBase source,PlayerSlot p)=>contacts.TryGetValue(source,out var c)&&c.Contains(p.Handle);
    /// <summary>
    /// Picks the nearest eligible player whose item context can take more. On equal squared
    /// distance the lower index wins: if index 1 is taken at distance 4, index 0 at 4 still
    /// replaces it.
    /// </summary>
    internal PlayerSlot PickupOwner(CollectableItemPickup pickup){var t=PickupSensor.Get(pickup);if(!t)return null;PlayerSlot r=null;float d=float.PositiveInfinity;foreach(var o in t.InsideGameObjects){var p=s.Resolve(o);if(p==null||!p.Alive||!p.Connected||p.Suspended||p.WaitingForExit||s.Rescue.IsGhost(p))continue;var sq=(p.Hero.transform.position-pickup.transform.position).sqrMagnitude;if(sq>d)continue;if(!(sq==d&&r!=null&&p.Index>=r.Index))using(var _=s.Context.Enter(p,false))if(!pickup.Item||pickup.Item.CanGetMore()){r=p;d=sq;}}return r;}
    /// <summary>
    /// A nonzero result from the edge tracker resets the pickup's inside flag to false.
    /// </summary>
    internal void UpdatePickup(CollectableItemPickup pickup){if(Collected.Get(pickup)){pickups.Remove(pickup);return;}var t=PickupSensor.Get(pickup);if(!t)return;if(!pickups.TryGetValue(pickup,out var e))pickups[pickup]=e=new(s.Registry);Array.Clear(present,0,present.Length);foreach(var o in t.InsideGameObjects){var p=s.Resolve(o);if(p!=null&&p.Alive&&p.Connected&&!p.Suspended&&!p.WaitingForExit&&!s.Rescue.IsGhost(p))present[p.Index]=p.Handle;}if(e.Update(present)!=0)WasInside.Set(pickup,false);}
    internal void DisablePickup(CollectableItemPickup pickup)=>pickups.Remove(pickup);
    internal InteractableBase Select(PlayerSlot p)
    {
        if(contacts.Count==0)return null;var origin=p.Hero.transform.position;InteractableBase best=null;float distance=float.PositiveInfinity;int rank=-1;
        // Higher rank always beats distance. Within the same rank the smaller squared distance to
        // the prompt marker, or else the transform, wins. Disabled objects count only while
        // queueing.
        foreach(var pair in contacts){var o=pair.Key;if(!pair.Value.Contains(p.Handle)||!o||!o.isActiveAndEnabled)continue;if(o.IsDisabled&&!Queueing.Get(o))continue;if(o.IsBlocked)continue;float d=((o.PromptMarker?o.PromptMarker:o.transform).position-origin).sqrMagnitude;int r=PartyInteractionRouting.Rank(o.Priority);if(!PartyMath.Finite(d)||d<0)continue;if(r>rank||r==rank&&d<distance){best=o;distance=d;rank=r;}}
        return best;
    }
    internal TransitionPoint Door(PlayerSlot p)
    {
        TransitionPoint best=null;float distance=float.PositiveInfinity;
        // Only rank-free nearest doors are considered, measured from the door's transform.
        foreach(var pair in contacts){if(pair.Key is not TransitionPoint t||!t||!t.isADoor||t.isInactive||t.IsDisabled||t.IsBlocked||!pair.Value.Contains(p.Handle))continue;float d=(t.transform.position-p.Hero.transform.position).sqrMagnitude;if(d<distance){best=t;distance=d;}}return best;
    }
    internal void Disable(InteractableBase source)=>contacts.Remove(source);
    /// <summary>
    /// Removes the player's handle from every contact set but keeps the sets themselves.
    /// </summary>
    internal void Retire(PlayerSlot p){foreach(var c in contacts.Values)c.Retire(p.Handle);}
    internal void Clear(){contacts.Clear();pickups.Clear();Array.Clear(present,0,present.Length);}
}
