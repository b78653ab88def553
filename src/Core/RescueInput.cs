/*
 * Builds a short procedural rustle as float samples and turns a steering vector into per-frame
 * displacement with bounded acceleration. It also eases a reveal opacity. The sound is 11520
 * samples at 24000 Hz, which is 0.48 s.
 */
namespace Cyrorix.Silksong.Core;

internal static class RescueClothSound
{
    internal const int Rate = 24000;
    internal const int Length = 11520;

    internal static float[] Samples()
    {
        var samples = new float[Length];
        // The fixed seed makes each call return identical samples.
        var noise = 0x8c21_a735u;
        var low = 0.0;
        var high = 0.0;
        for (var i = 0; i < samples.Length; i++)
        {
            noise ^= noise << 13;
            noise ^= noise >> 17;
            noise ^= noise << 5;
            // Maps the low 24 bits of the xorshift state to roughly -1..1.
            var white = (noise & 0xffffff) / 8388607.5 - 1.0;
            // Two one-pole low-pass filters. Subtracting the slower one from the faster one leaves
            // a band of mid frequencies.
            low += 0.28 * (white - low);
            high += 0.035 * (low - high);
            var time = i / (double)Rate;
            // The envelope rises linearly over the first 25 ms and falls over the final 1560
            // samples, which is 65 ms.
            var envelope = System.Math.Min(1.0, time / 0.025) *
                           System.Math.Min(1.0, (Length - 1 - i) / 1560.0);
            // The amplitude swells between 0.58 and 1.0 with a 0.095 s period.
            var cloth = 0.58 + 0.42 * System.Math.Pow(System.Math.Sin(System.Math.PI * time / 0.095), 2.0);
            samples[i] = (float)((1.1 * (low - high) + 0.1 * (white - low)) * envelope * cloth * 0.62);
        }
        return samples;
    }
}

internal struct RescueMotion
{
    internal const double RampSeconds = 0.35;
    internal const double RevealSeconds = 0.4;
    internal double X;
    internal double Y;

    internal void Reset() { X = Y = 0.0; }
    internal void StopX() => X = 0.0;
    internal void StopY() => Y = 0.0;

    /// <summary>
    /// Input is clamped to unit length and scaled to target velocity. Speed is also capped at 0.85
    /// of sqrt(2·a·distance), so motion slows to brake near the goal. Velocity changes by at most
    /// a·dt per step, and the output averages old and new velocity. With maximum 7, a is 20. From
    /// rest, full input reaches 7 after 0.35 s, and a distance of 0.1 caps speed at 1.7.
    /// </summary>
    internal void Step(double x, double y, double maximum, double dt, out double dx, out double dy,
        double distance = double.PositiveInfinity)
    {
        dx = dy = 0.0;
        if (!PartyMath.Finite(maximum) || maximum <= 0.0 || !PartyMath.Finite(dt) || dt <= 0.0) return;
        // The step is capped at 0.05 s, so a long frame cannot jump velocity or displacement far.
        dt = System.Math.Min(dt, 0.05);
        if (!PartyMath.Finite(x) || !PartyMath.Finite(y)) x = y = 0.0;
        var length = System.Math.Sqrt(x * x + y * y);
        if (length > 1.0) { x /= length; y /= length; }
        var acceleration = maximum / RampSeconds;
        var speed = maximum;
        if (PartyMath.Finite(distance))
            speed = System.Math.Min(speed, System.Math.Sqrt(2.0 * acceleration * System.Math.Max(0.0, distance)) * 0.85);
        var targetX = x * speed;
        var targetY = y * speed;
        var oldX = X; var oldY = Y;
        var deltaX = targetX - X;
        var deltaY = targetY - Y;
        var changed = System.Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        var limit = acceleration * dt;
        if (changed > limit) { deltaX *= limit / changed; deltaY *= limit / changed; }
        X += deltaX;
        Y += deltaY;
        var integral = System.Math.Sqrt(X * X + Y * Y);
        if (integral > maximum) { X *= maximum / integral; Y *= maximum / integral; }
        var commanded = System.Math.Sqrt(oldX * oldX + oldY * oldY);
        if (commanded > maximum) { oldX *= maximum / commanded; oldY *= maximum / commanded; }
        dx = (oldX + X) * 0.5 * dt;
        dy = (oldY + Y) * 0.5 * dt;
    }

    internal static double Opacity(double elapsed)
    {
        // A non-finite elapsed value counts as fully revealed. Otherwise this is smoothstep over
        // 0.4 s, so 0.2 s gives 0.5.
        var progress = PartyMath.Finite(elapsed) ? PartyMath.Clamp(elapsed / RevealSeconds, 0.0, 1.0) : 1.0;
        return progress * progress * (3.0 - 2.0 * progress);
    }
}
