/*
 * Keeps the last 600 valid frame times in milliseconds in a ring buffer and reports their median,
 * 95th percentile and maximum by sorting a scratch copy.
 */
using System;

namespace Cyrorix.Silksong.Diagnostics;

internal sealed class FrameWindow
{
    private readonly float[] samples = new float[600];
    private readonly float[] sorted = new float[600];
    private int index;
    private int count;

    internal void Add(float seconds)
    {
        // Zero, negative, NaN and infinite times are dropped.
        if (seconds <= 0 || float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
        samples[index] = seconds * 1000;
        index = (index + 1) % samples.Length;
        count = Math.Min(count + 1, samples.Length);
    }

    internal FrameSummary Describe()
    {
        // Before the buffer wraps, the first count slots are exactly the filled ones.
        Array.Copy(samples, sorted, count);
        Array.Sort(sorted, 0, count);
        // With 600 samples, the indices are 299 for the median (the lower middle value), floor(599
        // × 0.95) = 569 for p95 and 599 for the maximum; an empty window gives zeros.
        return new FrameSummary(count, count == 0 ? 0 : sorted[(count - 1) / 2], count == 0 ? 0 : sorted[(int)Math.Floor((count - 1) * .95D)], count == 0 ? 0 : sorted[count - 1]);
    }
}

internal sealed class FrameSummary
{
    public int count { get; }
    public float medianFrameDeltaMs { get; }
    public float p95FrameDeltaMs { get; }
    public float maxFrameDeltaMs { get; }
    public string note => "Recent frame deltas before capture; no claim about Cyrorix cooperative performance.";
    internal FrameSummary(int count, float median, float p95, float max) { this.count = count; medianFrameDeltaMs = median; p95FrameDeltaMs = p95; maxFrameDeltaMs = max; }
}
