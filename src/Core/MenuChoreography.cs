/*
 * Defines an RGB tint that can be blended and printed as hex, plus the menu palette, text sizes
 * and a vertical background gradient built from it.
 */
using System;

namespace Cyrorix.Silksong.Core
{
    internal readonly struct MenuTint
    {
        internal readonly byte R;
        internal readonly byte G;
        internal readonly byte B;

        internal MenuTint(byte r, byte g, byte b) { R = r; G = g; B = b; }
        internal string Hex => R.ToString("x2") + G.ToString("x2") + B.ToString("x2");

        /// <summary>
        /// Linear blend with t clamped to 0–1 and any t that PartyMath.Finite refuses treated as 0;
        /// channels are rounded with Math.Round's default round-half-to-even.
        /// </summary>
        internal static MenuTint Blend(MenuTint a, MenuTint b, double t)
        {
            t = PartyMath.Finite(t) ? Math.Max(0, Math.Min(1, t)) : 0;
            return new MenuTint((byte)Math.Round(a.R + (b.R - a.R) * t),
                (byte)Math.Round(a.G + (b.G - a.G) * t),
                (byte)Math.Round(a.B + (b.B - a.B) * t));
        }
    }

    internal static class SilkMenuStyle
    {
        internal const double Veil = 0.280;
        internal static readonly MenuTint Paper = new MenuTint(255, 248, 232);
        internal static readonly MenuTint Muted = new MenuTint(210, 216, 225);
        internal static readonly MenuTint Gold = new MenuTint(248, 216, 161);
        internal static readonly MenuTint Thread = new MenuTint(182, 194, 211);
        internal static readonly MenuTint Top = new MenuTint(39, 43, 51);
        internal static readonly MenuTint Bottom = new MenuTint(18, 22, 30);
        internal static readonly MenuTint Well = new MenuTint(15, 18, 24);
        internal static readonly MenuTint Selected = new MenuTint(58, 69, 84);
        internal static readonly MenuTint Hover = new MenuTint(46, 55, 68);
        internal const int TitleSize = 32, BodySize = 18, SecondarySize = 14, ButtonSize = 17, SmallSize = 15,
            RosterNameSize = 18, RosterStateSize = 12;

        /// <summary>
        /// y runs from Top at 0 to Bottom at 1; at 0.5 the channels 28.5, 32.5 and 40.5 round to
        /// 28, 32 and 40, giving hex 1c2028.
        /// </summary>
        internal static MenuTint Background(double y) => MenuTint.Blend(Top, Bottom, y);
    }
}
