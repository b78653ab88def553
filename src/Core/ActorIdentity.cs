/*
 * Holds up to eight player bodies in fixed slots and issues handles that carry the registry's
 * session id, the slot and a per-slot generation. TryGet resolves a handle only while all three
 * still match a live body. Retire and Clear free slots but keep the generations, so handles issued
 * earlier stay stale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Cyrorix.Silksong.Core;

internal sealed class ActorRegistry<T> : IActorLifetime where T : class
{
    private readonly Guid session = Guid.NewGuid();
    private readonly T[] bodies = new T[Capacity];
    private readonly Guid[] identities = new Guid[Capacity];
    /// <summary>
    /// Last generation issued per slot. A slot's first body gets 1 and its next gets 2, after which
    /// the handle holding 1 fails TryGet.
    /// </summary>
    private readonly uint[] generations = new uint[Capacity];
    private readonly Dictionary<T, ActorHandle> owners =
        new Dictionary<T, ActorHandle>(ReferenceComparer<T>.Instance);

    internal const int Capacity = 8;
    internal int Count { get; private set; }

    /// <summary>
    /// All checks run before any write, so a throw leaves the registry unchanged. The identity scan
    /// covers live slots only, so a retired identity can register again.
    /// </summary>
    internal ActorHandle Register(int slot, Guid identity, T actor)
    {
        if ((uint)slot >= Capacity)
            throw new ArgumentOutOfRangeException(nameof(slot));
        if (identity == Guid.Empty)
            throw new ArgumentException("A player needs a stable identity.", nameof(identity));
        if (actor == null)
            throw new ArgumentNullException(nameof(actor));
        if (bodies[slot] != null)
            throw new InvalidOperationException("Slot already occupied.");
        if (owners.ContainsKey(actor))
            throw new InvalidOperationException("Body already registered.");
        for (var i = 0; i < Capacity; i++)
            if (bodies[i] != null && identities[i] == identity)
                throw new InvalidOperationException("Player identity already active.");
        if (generations[slot] == uint.MaxValue)
            throw new InvalidOperationException("Body generation exhausted.");

        // Generation zero remains an invalid canonic null handle.
        var handle = new ActorHandle(session, slot, generations[slot] + 1);
        owners.Add(actor, handle);
        generations[slot] = handle.Generation;
        identities[slot] = identity; bodies[slot] = actor; Count++;
        return handle;
    }

    /// <summary>
    /// The slot bound guards the array reads. The null check rejects retired slots, whose
    /// generation stays unchanged after Retire.
    /// </summary>
    internal bool TryGet(ActorHandle handle, out T actor)
    {
        if (handle.Session == session && (uint)handle.Slot < Capacity &&
            handle.Generation == generations[handle.Slot] && bodies[handle.Slot] != null)
        {
            actor = bodies[handle.Slot];
            return true;
        }
        actor = null;
        return false;
    }

    internal bool TryResolve(T body, out ActorHandle handle)
    {
        return owners.TryGetValue(body, out handle);
    }

    public bool IsCurrent(ActorHandle actor)
    {
        return TryGet(actor, out _);
    }

    internal bool Retire(ActorHandle handle)
    {
        if (!TryGet(handle, out var actor))
            return false;
        owners.Remove(actor);
        bodies[handle.Slot] = null;
        identities[handle.Slot] = Guid.Empty;
        Count--;
        return true;
    }

    internal void Clear()
    {
        owners.Clear();
        // Generations survive Clear, so a handle issued before it no longer matches once its slot
        // is registered again.
        Array.Clear(bodies, 0, bodies.Length);
        Array.Clear(identities, 0, identities.Length);
        Count = 0;
    }
}

/// <summary>
/// Matches bodies by object identity, ignoring any Equals or GetHashCode override on the body type.
/// </summary>
internal sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
{
    internal static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();
    public bool Equals(T x, T y) { return ReferenceEquals(x, y); }
    public int GetHashCode(T value)
    {
        return RuntimeHelpers.GetHashCode(value);
    }
}
