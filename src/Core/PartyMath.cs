/*
 * Shared numeric helpers for finiteness checks, clamping, centring, camera sizing, landing height
 * and arrival easing.
 */
namespace Cyrorix.Silksong.Core;

internal static class PartyMath
{
    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    internal static double Clamp(double value, double lo, double hi) => System.Math.Max(lo, System.Math.Min(hi, value));

    /// <summary>
    /// If the range is at least 2·half wide, this clamps so a half-width window fits; otherwise it
    /// centres. With lo 0, hi 10 and value 9, half 3 gives 7 and half 6 gives 5.
    /// </summary>
    internal static double Center(double value, double lo, double hi, double half) =>
        !(hi - lo < 2.0 * half) ? Clamp(value, lo + half, hi - half) : (hi + lo) * 0.5;

    /// <summary>
    /// Returns a camera half-height that fits the box plus margins at the given aspect. It never
    /// goes below normal and never above normal·limit or half the room. Any bad input returns
    /// normal. For a 20×4 box at aspect 2, needed is max(4.1, 6.4) = 6.4.
    /// </summary>
    internal static double HalfHeight(double minX, double maxX, double minY, double maxY, double aspect, double normal,
        double limit, double roomW, double roomH, double marginX = 2.8, double marginY = 2.1)
    {
        if (!Finite(minX) || !Finite(maxX) || !Finite(minY) || !Finite(maxY) || !Finite(aspect) || !Finite(normal) ||
            !Finite(limit) || !Finite(roomW) || !Finite(roomH) || !Finite(marginX) || !Finite(marginY) ||
            marginX < 0.0 || marginY < 0.0 || maxX < minX || maxY < minY || normal <= 0.0 || roomW <= 0.0 ||
            roomH <= 0.0) return normal;
        aspect = System.Math.Max(0.1, aspect);
        var needed = System.Math.Max((maxY - minY) * 0.5 + marginY, ((maxX - minX) * 0.5 + marginX) / aspect);
        var ceiling = System.Math.Max(normal, System.Math.Min(normal * System.Math.Max(1.0, limit),
            System.Math.Min(roomH * 0.5, roomW * 0.5 / aspect)));
        return Clamp(needed, normal, ceiling);
    }

    internal static double LandingHeight(double ground, double height, double offset) =>
        !Finite(ground) || !Finite(height) || !Finite(offset) || !(height > 0.0)
            ? double.NaN
            : ground + height * 0.5 - offset + 0.06;

    /// <summary>
    /// Assumes 55 units per second, clamped to 0.12..0.45 s.
    /// </summary>
    internal static double ArrivalTime(double distance) => Clamp(distance / 55.0, 0.12, 0.45);

    internal static double ArrivalProgress(double elapsed, double duration)
    {
        var progress = Clamp(elapsed / System.Math.Max(0.001, duration), 0.0, 1.0);
        // Smoothstep easing, which starts and ends with zero slope.
        return progress * progress * (3.0 - 2.0 * progress);
    }
}
