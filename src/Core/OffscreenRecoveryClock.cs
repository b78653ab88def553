/*
 * Counts elapsed time for one actor toward a delay, then signals a placement at most every 0.2 s.
 * During the last five seconds it also reports a whole-second countdown. Passing a different actor
 * handle restarts the count.
 */
namespace Cyrorix.Silksong.Core;

internal struct OffscreenRecoveryClock
{
    private ActorHandle actor;
    private double elapsed;
    private double retry;

    internal int? WarningSeconds(ActorHandle current, double delay)
    {
        var remaining = delay - elapsed;
        // With delay 8 and elapsed 4.2, remaining is 3.8 and the result is 4. A remaining time
        // above 5 gives null. The epsilon keeps values like 3.0000001 from showing 4.
        return actor != current || elapsed <= 0.0 || !PartyMath.Finite(delay) || delay <= 0.0 || remaining > 5.000001
            ? null
            : (int)System.Math.Ceiling(System.Math.Max(0.0, remaining - 0.000001));
    }

    internal bool Tick(ActorHandle current, double delta, double delay, bool canPlace = true)
    {
        if (actor != current) { Reset(); actor = current; }
        if (!PartyMath.Finite(delta) || delta <= 0.0 || !PartyMath.Finite(delay) || delay <= 0.0) return false;
        var step = System.Math.Min(0.1, delta);
        // Elapsed is capped at 60 s, so the sum cannot grow without bound while placement stays
        // blocked.
        elapsed = System.Math.Min(60.0, elapsed + step);
        retry = System.Math.Max(0.0, retry - step);
        if (elapsed + 0.000001 < delay || !canPlace || retry > 0.000001) return false;
        retry = 0.2;
        return true;
    }

    internal void Reset() => this = default;
}
