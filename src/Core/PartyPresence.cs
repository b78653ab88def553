/*
 * Keeps a moving player within the shared camera view: one axis at a time, a move may not carry
 * a coordinate past the view's span, and a coordinate already outside may only come back.
 */
using System;

namespace Cyrorix.Silksong.Core;

internal static class PartyPresence
{
    /// <summary>
    /// Moves value by delta within [origin, origin + size]. Example: origin 0, size 20, value 19,
    /// delta 3 gives 20; value 25, delta -2 gives 23; value 25, delta 2 stays 25. Unusable input
    /// leaves the value where it is.
    /// </summary>
    internal static double Leash(double value, double delta, double origin, double size)
    {
        if (!PartyMath.Finite(value) || !PartyMath.Finite(delta) || !PartyMath.Finite(origin) ||
            !PartyMath.Finite(size) || size <= 0) return value;
        double low = Math.Min(value, origin), high = Math.Max(value, origin + size);
        return Math.Clamp(value + delta, low, high);
    }
}
