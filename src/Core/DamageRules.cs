/*
 * Scales damage values by a clamped user multiplier and, when automatic, by the number of living
 * players and the difficulty.
 */
using System;

namespace Cyrorix.Silksong.Core;

internal static class DamageRules
{
    internal const float Minimum = 0.01f, Maximum = 100f;

    internal static float Multiplier(float value)
        => float.IsNaN(value) || float.IsInfinity(value) ? 1f : Math.Max(Minimum, Math.Min(Maximum, value));

    internal static double Factor(float multiplier, bool automatic, int difficulty, int living)
    {
        double perAlly;
        switch (Math.Max(0, Math.Min(3, difficulty)))
        {
            case 0: perAlly = 0.45d; break;
            case 1: perAlly = 0.65d; break;
            case 2: perAlly = 0.85d; break;
            default: perAlly = 1d; break;
        }
        // Example: difficulty 1 with four living players and multiplier 1 gives 1 / (1 + 0.65 * 3)
        // ≈ 0.339.
        return Multiplier(multiplier) / (automatic ? 1d + perAlly * (Math.Max(1, Math.Min(8, living)) - 1) : 1d);
    }

    internal static double PartyFactor(int difficulty, int living)
        => Factor(1f, true, Math.Max(0, Math.Min(3, difficulty)), living);

    internal static int Scale(int damage, double factor)
    {
        if (damage <= 0 || factor == 1d || double.IsNaN(factor) || double.IsInfinity(factor) || factor <= 0d) return damage;
        // Rounds half to even and never lets positive damage fall below 1. For example, 1 * 0.339
        // rounds to 0 and is raised to 1.
        return (int)Math.Max(1d, Math.Min(2147482647d, Math.Round(damage * factor, MidpointRounding.ToEven)));
    }
}
