/*
 * Holds a per-thread current collider: Enter sets it, and disposing the returned lease restores
 * the previous value, so nested scopes unwind in order.
 */
using System;

namespace Cyrorix.Silksong.Native;

// Trigger2DEvent no transporta al emisor y TryGetComponent aceptaría un padre distinto del colisionador evaluado.
internal static class ContactOrigin
{
    [ThreadStatic] internal static object Current;

    internal static Lease Enter(object collider)
    {
        var previous = Current;
        Current = collider;
        return new(previous);
    }

    internal readonly struct Lease(object previous) : IDisposable
    {
        public void Dispose() => Current = previous;
    }
}
