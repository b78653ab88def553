/*
 * Tracks the Silk display: SilkHudPulse flashes the meter segments crossed when silk changes,
 * SilkHudState folds raw flags into one display mode and bind eligibility, and SilkHudRefresh asks
 * for a rebuild only after the same mismatch between desired mode and active parents is seen twice
 * in a row.
 */
using System;

namespace Cyrorix.Silksong.Core
{
    internal sealed class SilkHudPulse
    {
        const float Duration = 0.480f;
        long generation;
        int value;
        int capacity;
        bool initialized;
        /// <summary>
        /// Entry i holds the time at which segment i stops flashing.
        /// </summary>
        readonly float[] until = new float[24];

        internal void Reset() { initialized = false; Array.Clear(until, 0, until.Length); }

        internal void Observe(long actor, int current, int maximum, float now)
        {
            // The first call, a new actor or a changed maximum only sets the baseline, so a
            // respawn or capacity change does not flash.
            if (!initialized || actor != generation || capacity != maximum)
            {
                Array.Clear(until, 0, until.Length); generation = actor; capacity = maximum; value = current; initialized = true; return;
            }
            if (value == current) { return; }
            int columns = HudLayout.SilkColumns(maximum);
            double before = HudLayout.Ratio(value, maximum) * columns;
            double after = HudLayout.Ratio(current, maximum) * columns;
            // Every segment the fill edge crosses flashes: before 2.4 and after 4.0 give first 2
            // and end 4, lighting segments 2 and 3.
            int first = (int)Math.Floor(Math.Min(before, after));
            int end = (int)Math.Ceiling(Math.Max(before, after));
            for (int i = first; i < end; i++) { until[i] = now + Duration; }
            value = current;
        }

        internal float Brightness(int segment, float now)
        {
            // Remaining time scaled to 0–1 is eased with smoothstep 3t² - 2t³, so a flash fades
            // smoothly; with half its time left the brightness is 0.5.
            float linear = (float)PartyMath.Clamp((until[segment] - now) / Duration, 0, 1);
            return linear * linear * (3f - 2f * linear);
        }
    }

    internal readonly struct SilkHudState
    {
        internal readonly SilkHudMode Mode;
        internal readonly int Value;
        internal readonly int Maximum;
        internal readonly float BindCost;
        internal readonly bool EndingSilk;

        internal bool Broken => Mode == SilkHudMode.Broken;
        internal bool Cursed => Mode == SilkHudMode.Cursed;
        /// <summary>
        /// A cost that is not a number, infinite, negative or above 10000 locks binding whatever
        /// Value is.
        /// </summary>
        internal bool BindLocked =>
            float.IsNaN(BindCost) || float.IsInfinity(BindCost) || BindCost < 0f || BindCost > 10000f;
        internal bool CanBind => !BindLocked && Value >= BindCost;

        internal SilkHudState(int value, int maximum, bool broken, bool ending, bool cursed,
            float bindCost, int normalCapacity = 9)
        {
            Value = Math.Max(0, value); Maximum = Math.Max(1, maximum);
            // Cursed outranks broken, and broken is ignored while ending silk is active.
            Mode = cursed ? SilkHudMode.Cursed : broken && !ending ? SilkHudMode.Broken : SilkHudMode.Normal;
            EndingSilk = ending && !cursed && Value > normalCapacity;
            BindCost = bindCost;
        }
    }

    internal sealed class SilkHudRefresh
    {
        int pending, observations;

        internal bool Observe(SilkHudMode desired, int activeParents, bool initialized, bool presentable)
        {
            int value = (int)desired;
            // Any matching or absent input resets the counter.
            if (!initialized || !presentable || activeParents == 0 || activeParents == value)
            {
                Reset(); return false;
            }
            // The key packs the mode above three bits of the parent mask, e.g. Broken (2) with
            // parents 1 gives 17; true comes only on the second consecutive call with that key.
            int key = value << 3 | activeParents;
            if (key != pending) { pending = key; observations = 1; return false; }
            if (++observations < 2) { return false; }
            Reset(); return true;
        }

        internal void Reset() { pending = 0; observations = 0; }
    }
}
