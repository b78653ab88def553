/*
 * Recognises which bind animation states count as committed or actively drawing, and while drawing
 * paces a repeating pulse and a slowing motion factor from frame deltas.
 */
using System;

namespace Cyrorix.Silksong.Core
{
    internal sealed class SilkFinaleDrain
    {
        const float PulseInterval = 0.700f;
        float pulse;
        float elapsed;

        internal static bool Committed(string state) =>
            state == "To Bind 2" ||
            state == "To Bind 3" ||
            state == "To Bind 4" ||
            state == "Bind 2" ||
            state == "Bind 3" ||
            state == "Bind 4" ||
            state == "Bind Burst 2" ||
            state == "Bind Burst 3" ||
            state == "Bind Burst 4" ||
            state == "Ready 2" ||
            state == "Ready 3" ||
            state == "Ready 4" ||
            state == "Final Bind";

        internal static bool Drawing(string state) =>
            state == "Bind 2" ||
            state == "Bind 3" ||
            state == "Bind 4" ||
            state == "Bind Burst 2" ||
            state == "Bind Burst 3" ||
            state == "Bind Burst 4" ||
            state == "Final Bind";

        /// <summary>
        /// Falls linearly from 1 to 0.45 over the first 3 seconds of drawing time, then stays at
        /// 0.45.
        /// </summary>
        internal float Motion => 1f - 0.550f * Math.Min(1f, elapsed / 3f);

        internal bool Advance(string state, float delta)
        {
            if (!Drawing(state) || !PartyMath.Finite(delta) || delta <= 0f) { return false; }
            // Each call counts at most 0.1 s, so a long stall cannot fire a burst of pulses; any
            // time beyond 0.7 s carries over to the next pulse, and non-drawing states leave both
            // counters unchanged.
            var capped = Math.Min(0.100f, delta); elapsed += capped; pulse += capped;
            if (pulse < PulseInterval) { return false; } pulse -= PulseInterval; return true;
        }
    }
}
