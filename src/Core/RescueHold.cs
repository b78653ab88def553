/*
 * Detects a held rescue button. It fires once the hold time is reached, then needs a release
 * before firing again and respects a cooldown set by Cooldown.
 */
namespace Cyrorix.Silksong.Core;

internal sealed class RescueHold
{
    private double held;
    private double until;
    private bool released = true;

    internal bool Tick(bool pressed, bool eligible, double dt, double now, double hold = 0.35)
    {
        // While ineligible the hold restarts, and a release is required after eligibility returns.
        if (!eligible || !PartyMath.Finite(dt) || !PartyMath.Finite(now))
        {
            held = 0.0;
            released = false;
            return false;
        }
        if (!pressed)
        {
            released = true;
            held = 0.0;
            return false;
        }
        if (!released || now < until)
        {
            held = 0.0;
            return false;
        }
        held += PartyMath.Clamp(dt, 0.0, 0.1);
        // The hold is clamped to 0.15..1 s. At the default 0.35 with 0.1 s frames, it fires on the
        // fourth pressed frame.
        if (held < PartyMath.Clamp(PartyMath.Finite(hold) ? hold : 0.35, 0.15, 1.0)) return false;
        held = 0.0;
        released = false;
        return true;
    }

    internal void Cooldown(double now, bool success, double seconds = 25.0)
    {
        // A success sets a 5..60 s cooldown (25 s by default); a failure always sets 3 s.
        if (PartyMath.Finite(now))
            until = now + (success ? PartyMath.Clamp(PartyMath.Finite(seconds) ? seconds : 25.0, 5.0, 60.0) : 3.0);
    }

    internal double Remaining(double now) => System.Math.Max(0.0, until - now);

    /// <summary>
    /// Passing true makes the next press count only after the button has been released.
    /// </summary>
    internal void Reset(bool requireRelease = false)
    {
        held = 0.0;
        released = !requireRelease;
    }
}
