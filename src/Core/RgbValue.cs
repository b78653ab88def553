/*
 * Stores an 8-bit RGB colour built from clamped integers, 0..1 floats, or six-digit hex text.
 * Equality and hashing use the packed 24-bit value.
 */
namespace Cyrorix.Silksong.Core;

using System.Globalization;

internal readonly struct RgbValue : System.IEquatable<RgbValue>
{
    internal readonly byte R;
    internal readonly byte G;
    internal readonly byte B;

    internal RgbValue(int r, int g, int b)
    {
        // Out-of-range channels are clamped, so 300 becomes 255 and -5 becomes 0.
        R = (byte)System.Math.Max(0, System.Math.Min(255, r));
        G = (byte)System.Math.Max(0, System.Math.Min(255, g));
        B = (byte)System.Math.Max(0, System.Math.Min(255, b));
    }

    internal static RgbValue From(float r, float g, float b) => new(Channel(r), Channel(g), Channel(b));
    /// <summary>
    /// NaN and infinity become 0. Otherwise the value is clamped to 0..1 and rounded half away from
    /// zero, so 0.5 gives 128.
    /// </summary>
    private static int Channel(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0 :
        (int)System.Math.Round(System.Math.Max(0f, System.Math.Min(1f, v)) * 255f, System.MidpointRounding.AwayFromZero);

    internal int Packed => (R << 16) | (G << 8) | B;
    /// <summary>
    /// Always six upper-case hex digits with no leading '#'.
    /// </summary>
    internal string Hex => Packed.ToString("X6", CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims whitespace and accepts one optional '#' followed by exactly six hex digits, so "
    /// #ff8000 " gives 255, 128, 0. Six digits always fit in an int.
    /// </summary>
    internal static bool TryHex(string text, out RgbValue color)
    {
        color = default;
        if (text == null) return false;
        text = text.Trim();
        if (text.StartsWith("#", System.StringComparison.Ordinal)) text = text.Substring(1);
        if (text.Length != 6 || !int.TryParse(text, NumberStyles.AllowHexSpecifier,
            CultureInfo.InvariantCulture, out var packed)) return false;
        color = new RgbValue((packed >> 16) & 0xff, (packed >> 8) & 0xff, packed & 0xff);
        return true;
    }

    public bool Equals(RgbValue other) => Packed == other.Packed;
    public override bool Equals(object value) => value is RgbValue c && Equals(c);
    public override int GetHashCode() => Packed;
}
