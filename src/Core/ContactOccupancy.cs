/*
 * Tracks which actors touch a shared area by keeping, for each actor, the set of collider ids it
 * is inside. Every call returns the actor count before and after, so callers can react to the
 * change from zero to some actors, or from some to zero.
 */
using System;
using System.Collections.Generic;

namespace Cyrorix.Silksong.Core;

internal readonly struct OccupancyChange
{
    internal readonly int Before, After;
    internal bool BecameOccupied => Before == 0 && After > 0;
    internal bool BecameEmpty => Before > 0 && After == 0;

    internal OccupancyChange(int before, int after)
    {
        Before = before;
        After = after;
    }
}

internal sealed class ContactOccupancy
{
    private readonly Dictionary<ActorHandle, HashSet<int>> contacts = new Dictionary<ActorHandle, HashSet<int>>();
    private readonly IActorLifetime lifetime;

    internal int PlayerCount => contacts.Count;
    internal ContactOccupancy(IActorLifetime lifetime)
    {
        this.lifetime = lifetime ?? throw new ArgumentNullException("lifetime");
    }

    internal OccupancyChange Enter(ActorHandle actor, int colliderId)
    {
        // A handle with an empty session, generation 0 or a slot outside 0..7 throws. A
        // well-formed but stale handle is ignored and reports no change.
        if (actor.Session == Guid.Empty || actor.Generation == 0 || actor.Slot < 0 || actor.Slot >= 8)
            throw new ArgumentException("Invalid body handle.", "actor");
        int before = contacts.Count;
        if (!lifetime.IsCurrent(actor)) return new OccupancyChange(before, before);
        HashSet<int> colliders;
        // A repeated collider id is absorbed by the set, so two Enter calls for it need only one
        // Exit.
        if (!contacts.TryGetValue(actor, out colliders)) contacts.Add(actor, colliders = new HashSet<int>());
        colliders.Add(colliderId);
        return new OccupancyChange(before, contacts.Count);
    }

    internal OccupancyChange Exit(ActorHandle actor, int colliderId)
    {
        int before = contacts.Count;
        HashSet<int> colliders;
        // An actor leaves only when its last collider exits: with two colliders entered, the first
        // Exit reports 1 to 1 and the second 1 to 0. Exit skips the lifetime check, so stale
        // handles can still be cleared.
        if (contacts.TryGetValue(actor, out colliders) && colliders.Remove(colliderId) && colliders.Count == 0) contacts.Remove(actor);
        return new OccupancyChange(before, contacts.Count);
    }

    internal OccupancyChange Retire(ActorHandle actor)
    {
        int before = contacts.Count;
        contacts.Remove(actor);
        return new OccupancyChange(before, contacts.Count);
    }

    internal bool Contains(ActorHandle actor) => lifetime.IsCurrent(actor) && contacts.ContainsKey(actor);
    internal void Clear() { contacts.Clear(); }
}
