/*
 * Converts an RGB colour into hue, a boosted saturation and value, and resolves cloth mask indexes
 * with fallbacks for textures whose names miss the catalog.
 */
using System;

namespace Cyrorix.Silksong.Core;

internal readonly struct ClothColor
{
    internal readonly float Hue, Saturation, Value;

    internal ClothColor(float red, float green, float blue)
    {
        double r = Channel(red), g = Channel(green), b = Channel(blue);
        double high = Math.Max(r, Math.Max(g, b)), low = Math.Min(r, Math.Min(g, b));
        double chroma = high - low, hue = 0d;
        // Example: (1, 0.5, 0) has chroma 1 with red highest, giving hue 0.5 / 6 ≈ 0.083. (1, 0,
        // 0.5) gives -0.5 / 6, which wraps to ≈ 0.917. Greys keep hue 0.
        if (chroma > 0.00000001d)
        {
            if (high == r) hue = (g - b) / chroma;
            else if (high == g) hue = 2d + (b - r) / chroma;
            else hue = 4d + (r - g) / chroma;
            hue /= 6d;
            if (hue < 0d) hue += 1d;
        }
        Hue = (float)hue;
        // Saturation is divided by 0.78 and capped at 2, so it can exceed 1. For example, (1, 0.5,
        // 0) yields ≈ 1.28.
        Saturation = (float)Math.Min(2d, high <= 0.00000001d ? 0d : chroma / high / 0.78d);
        Value = (float)high;
    }

    private static double Channel(float value) => float.IsNaN(value) || float.IsInfinity(value)
        ? 0d : PartyMath.Clamp(value, 0d, 1d);

    internal static int Mask(string collection, string texture, int width, int height)
        => ClothCatalog.Resolve(collection, texture, width, height);

    /// <summary>
    /// Tries the exact key first. For Texture2D it retries with the sprite name; otherwise it
    /// retries with the material name's first word, which must begin with "atlas". For example, "
    /// atlas1 (Instance)" becomes "atlas1".
    /// </summary>
    internal static int Mask(string collection, string texture, int width, int height,
        string spriteName, string materialName)
    {
        int exact = Mask(collection, texture, width, height);
        if (exact >= 0) return exact;
        if (collection == "Texture2D")
            return string.IsNullOrEmpty(spriteName) ? -1 : Mask(collection, spriteName, width, height);
        if (string.IsNullOrWhiteSpace(materialName)) return -1;
        string atlas = materialName.Trim();
        int separator = atlas.IndexOf(' ');
        if (separator >= 0) atlas = atlas.Substring(0, separator);
        if (!atlas.StartsWith("atlas", StringComparison.Ordinal)) return -1;
        return Mask(collection, atlas, width, height);
    }
}
