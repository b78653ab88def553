/*
 * Declares small enums shared by menu, HUD and transition code. SilkHudMode uses distinct bits 1,
 * 2 and 4, so SilkHudRefresh can compare a desired mode against a parent mask and pack it into a
 * key.
 */
namespace Cyrorix.Silksong.Core
{
    internal enum CameraFrameMode { Yield, Hold, Track }

    internal enum EquipmentGlyph
    {
        Title = 0,
        Crown = 1,
        Corner = 2,
        Pointer = 3,
        Lock = 4,
        Ready = 5,
        Socket = 6,
        Bench = 7,
        Back = 8,
        Divider = 9,
        Backdrop = 10,
        Hover = 11,
        ButtonRail = 12,
        Needle = 13,
        SilkKnot = 14,
        PartyMark = 15,
        Camera = 16,
        Interface = 17,
        Settings = 18,
        Reports = 19,
        RemotePlay = 20,
        Debug = 21,
        YesOn = 22,
        NoOff = 23
    }

    internal enum MenuControlKind { Button, Slider, Text }

    /// <summary>Closed interface-audio vocabulary.</summary>
    internal enum MenuSound { Select, Submit, Cancel, Slider, Open, Close }

    internal enum PartyNoticeKind { Joined, Left, Disconnected, Reconnected }

    /// <summary>Visibly distinct states of the Silk display.</summary>
    internal enum SilkHudMode { Normal = 1, Broken = 2, Cursed = 4 }

    /// <summary>
    /// Idle is the default value, so a new TransitionGate starts idle; Advance only moves Preparing
    /// to Loading and Loading to Arriving.
    /// </summary>
    internal enum TransitionPhase { Idle, Preparing, Loading, Arriving }
}
