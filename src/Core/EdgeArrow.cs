/*
 * Gives an arrow's rotation in degrees from a direction, or 0 for an unusable one, and tests
 * pixels against a triangle centred on column 7.5.
 */
using System;

namespace Cyrorix.Silksong.Core;

internal static class EdgeArrow
{
    internal static double Angle(double x, double y) => PartyMath.Finite(x) && PartyMath.Finite(y) && !(x * x + y * y < 0.000000000001d)
        ? Math.Atan2(y, x) * 180d / Math.PI + 90d : 0d;

    internal static bool Pixel(int x, int y)
    {
        return y >= 2 && y <= 13 && Math.Abs(x - 7.5d) <= (y - 2) * 0.48d;
    }
}
