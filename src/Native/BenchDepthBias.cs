/*
 * Returns distance + 0.02 inside [-0.01, 0.11) and 0 otherwise; for example, 0.05 gives 0.07.
 */
namespace Cyrorix.Silksong.Native;

internal static class BenchDepthBias
{
    internal static float AtTie(float distance)
    {
        return distance is >= -0.01f and < 0.11f ? distance + 0.02f : 0f;
    }
}
