/*
 * Gives players 1 to 8 one of eight seat indices and computes each seat's signed horizontal
 * offset, counting seats 0 and 1 as on the bench. Reach checks limit both the height difference
 * and the straight-line distance.
 */
using System;

namespace Cyrorix.Silksong.Core;

internal sealed class BenchSeatLayout
{
    internal const float EquipmentRadius = 4f, EquipmentHeight = 1.65f;
    internal const float SharedSeatRadius = 3.4f, SharedSeatHeight = 1.25f;

    internal static bool InReach(double dx, double dy, double radius, double height)
    {
        return PartyMath.Finite(dx) && PartyMath.Finite(dy) &&
            Math.Abs(dy) <= height && dx * dx + dy * dy <= radius * radius;
    }

    private readonly int[] occupants = new int[8];

    internal int Reserve(int player, Func<int, bool> fits = null)
    {
        if (player < 1 || player > 8) return -1;
        // A player who is already seated gets the same seat back.
        for (var i = 0; i < 8; i++) if (occupants[i] == player) return i;
        for (var i = 0; i < 8; i++)
            if (occupants[i] == 0 && (fits == null || fits(i)))
            {
                occupants[i] = player; return i;
            }
        return -1;
    }

    internal void Release(int player)
    {
        for (var i = 0; i < 8; i++)
            if (occupants[i] == player) occupants[i] = 0;
    }

    internal static double Offset(int seat, double width)
    {
        if (seat < 0 || seat > 7 || !PartyMath.Finite(width) || width <= 0d) return double.NaN;
        // The sign alternates sides, and seat / 2 is integer division. With width 1 (step 1.18),
        // seat 0 is +0.59, seat 1 is -0.59, seat 2 is -1.77 and seat 3 is +1.77.
        var band = seat == 0 || (seat >= 3 && seat % 2 != 0) ? 1 : -1;
        return band * (0.5 + seat / 2) * (width + 0.18);
    }

    internal static double FirstSeatX(double liveX, double centerX, double width)
    {
        var offset = Offset(0, width);
        // The result stays between liveX and liveX + offset. For example, liveX 10, centerX 9 and
        // width 1 give min(10.59, 9.59) = 9.59, which is raised to 10.
        return Math.Max(liveX, Math.Min(liveX + offset, centerX + offset));
    }

    internal static bool OnBench(int seat) { return seat >= 0 && seat < 2; }
}
