/*
 * Maps InControl control types to Spanish on-screen button names for each controller family, and
 * builds one-line menu help. Sony styles are a contiguous enum range, Nintendo Switch is a single
 * style, and everything else gets Xbox-style names. Switch face buttons are relabelled so that
 * Action1 reads "B" and Action2 reads "A", which the Switch help text matches.
 */
using InControl;

namespace Cyrorix.Silksong.Native;

internal static class ControllerLabels
{
    /// <summary>
    /// Relies on PlayStation2 through PlayStationMove being declared consecutively in
    /// InputDeviceStyle. A style outside that range is not treated as Sony.
    /// </summary>
    private static bool Sony(InputDeviceStyle style) => style >= InputDeviceStyle.PlayStation2 &&
        style <= InputDeviceStyle.PlayStationMove;

    internal static string Name(InputControlType control, InputDeviceStyle style)
    {
        // Both flags are false for any other style, including unknown ones, which then get
        // Xbox-style names.
        var sony = Sony(style);
        var nintendo = style == InputDeviceStyle.NintendoSwitch;
        // Sticks, D-pad and stick clicks have one name for every family. Start becomes "Options"
        // on PlayStation 4 and 5, "Start" on other Sony styles, "+" on Switch and "Menú"
        // otherwise. Back and Select share a label, such as "Share" on PlayStation 4 or "−" on
        // Switch. Any unlisted control falls back to its enum name.
        return control switch
        {
            InputControlType.Action1 => sony ? "Cruz" : nintendo ? "B" : "A",
            InputControlType.Action2 => sony ? "Círculo" : nintendo ? "A" : "B",
            InputControlType.Action3 => sony ? "Cuadrado" : nintendo ? "Y" : "X",
            InputControlType.Action4 => sony ? "Triángulo" : nintendo ? "X" : "Y",
            InputControlType.LeftBumper => sony ? "L1" : nintendo ? "L" : "LB",
            InputControlType.RightBumper => sony ? "R1" : nintendo ? "R" : "RB",
            InputControlType.LeftTrigger => sony ? "L2" : nintendo ? "ZL" : "LT",
            InputControlType.RightTrigger => sony ? "R2" : nintendo ? "ZR" : "RT",
            InputControlType.LeftStickButton => "L3",
            InputControlType.RightStickButton => "R3",
            InputControlType.DPadUp => "Cruceta arriba",
            InputControlType.DPadDown => "Cruceta abajo",
            InputControlType.DPadLeft => "Cruceta izq.",
            InputControlType.DPadRight => "Cruceta der.",
            InputControlType.LeftStickUp => "Palanca izq. arriba",
            InputControlType.LeftStickDown => "Palanca izq. abajo",
            InputControlType.LeftStickLeft => "Palanca izq. izquierda",
            InputControlType.LeftStickRight => "Palanca izq. derecha",
            InputControlType.RightStickUp => "Palanca der. arriba",
            InputControlType.RightStickDown => "Palanca der. abajo",
            InputControlType.RightStickLeft => "Palanca der. izquierda",
            InputControlType.RightStickRight => "Palanca der. derecha",
            InputControlType.Start => style is InputDeviceStyle.PlayStation4 or InputDeviceStyle.PlayStation5 ? "Options" : sony ? "Start" : nintendo ? "+" : "Menú",
            InputControlType.Back or InputControlType.Select => style == InputDeviceStyle.PlayStation4 ? "Share" :
                style == InputDeviceStyle.PlayStation5 ? "Create" : sony ? "Select" : nintendo ? "−" : "Vista",
            InputControlType.Options => "Options",
            InputControlType.Share => "Share",
            InputControlType.TouchPadButton => "Panel táctil",
            InputControlType.Plus => "+",
            InputControlType.Minus => "−",
            _ => control.ToString(),
        };
    }

    /// <summary>
    /// With slider true, the first item becomes left/right to adjust and up/down to choose, and the
    /// confirm hint is dropped.
    /// </summary>
    internal static string MenuHelp(InputDeviceStyle style, bool slider)
    {
        // Uses the same Sony range as Name, so Círculo goes back and Cruz confirms.
        if (Sony(style)) return slider
            ? "Izq. / dcha.: ajustar  ·  Arriba / abajo: elegir  ·  Círculo: volver  ·  L1 / R1: pestañas"
            : "Cruceta / palanca: elegir  ·  Cruz: confirmar  ·  Círculo: volver  ·  L1 / R1: pestañas";
        // Confirm is B and back is A here, the same pairs Name gives Action1 and Action2 on
        // Switch.
        if (style == InputDeviceStyle.NintendoSwitch) return slider
            ? "Izq. / dcha.: ajustar  ·  Arriba / abajo: elegir  ·  A: volver  ·  L / R: pestañas"
            : "Cruceta / palanca: elegir  ·  B: confirmar  ·  A: volver  ·  L / R: pestañas";
        // Applies to every other style, including unrecognised ones.
        return slider
            ? "Izq. / dcha.: ajustar  ·  Arriba / abajo: elegir  ·  B: volver  ·  LB / RB: pestañas"
            : "Cruceta / palanca: elegir  ·  A: confirmar  ·  B: volver  ·  LB / RB: pestañas";
    }
}
