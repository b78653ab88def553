/*
 * Decides when to show a join hint for a controller and builds the hint's text. Three presses on
 * separate frames, each within two seconds of the previous one, raise a seven-second notice. After
 * a notice starts, no new one can start for fifteen seconds. Tick drops the notice when joining is
 * disallowed, the device detaches or time runs out. The text names the join button for each
 * controller family.
 */
using System;
using System.Collections.Generic;
using InControl;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Cyrorix.Silksong.Native;

internal sealed class ControllerJoinHelp
{
    private const float NoticeDuration = 7f;
    private float showUntil, nextNotice;
    internal InputDevice Device { get; private set; }
    internal bool ChooseSeat { get; private set; }

    /// <summary>
    /// The notice fades in over 0.15 s from its start (showUntil minus 7) and fades out over its
    /// last 0.25 s, clamped to 0..1. Example: 0.075 s after the start gives 0.5.
    /// </summary>
    internal float Opacity(float now) => Device is not null && PartyMath.Finite(now) ?
        Math.Max(0, Math.Min(1, Math.Min((now - showUntil + NoticeDuration) / .15f, (showUntil - now) / .25f))) : 0;

    internal void Tick(float now, bool allowed)
    {
        // Disallowing also discards partial press counts.
        if (!allowed) { attempts.Clear(); Device = null; return; }
        if (Device is { } device && (!device.IsAttached || now >= showUntil)) Device = null;
    }

    internal void Press(InputDevice device, float now, int frame, bool chooseSeat)
    {
        if (Device is not null || now < nextNotice) return;
        // The tracker is capped at 16 devices by clearing it completely.
        if (!attempts.TryGetValue(device, out var activity)) { if (attempts.Count >= 16) attempts.Clear(); attempts[device] = activity = new(); }
        // A second report of a press in the same frame is ignored.
        if (activity.Frame == frame) return;
        // A gap over 2 s, or a clock that went backwards, restarts the count.
        if (now - activity.Last > 2 || now < activity.Last) activity.Presses = 0;
        activity.Frame = frame; activity.Last = now;
        if (++activity.Presses < 3) return;
        (Device, ChooseSeat, showUntil, nextNotice) = (device, chooseSeat, now + NoticeDuration, now + 15);
        // Counts restart from zero after a notice is raised.
        attempts.Clear();
    }

    internal void Dismiss(InputDevice device)
    {
        attempts.Remove(device);
        if (Device == device) Device = null;
    }

    private sealed class Activity { internal int Presses; internal float Last; internal int Frame = -1; }
    private readonly Dictionary<InputDevice, Activity> attempts = [];
}

internal static class ControllerJoinNotice
{
    internal const string JoinText = "Pulsa [{0}] para unirte con mando";
    internal const string ChooseSeatText = "Elige tu plaza en el menú cooperativo";
    internal static string Text(InputDevice device, bool chooseSeat)
    {
        var control = PartyControllers.JoinControl(device);
        // Falls back to the seat prompt when asked to, or when the device has no known join
        // control.
        if (chooseSeat || control is null) return Cyrorix.Silksong.UI.LocalText.T(ChooseSeatText);
        string button;
        switch (control.Target)
        {
            case InputControlType.Menu:
                button = device.DeviceStyle == InputDeviceStyle.AppleMFi
                    ? "MENU" : "START"; break;
            case InputControlType.Options: button = "OPTIONS"; break;
            case InputControlType.Plus: button = "+"; break;
            default: button = ButtonName(device.DeviceStyle, control.Handle); break;
        }
        return Cyrorix.Silksong.UI.LocalText.F(JoinText, button);
    }

    /// <summary>
    /// The device style decides before the handle does. Example: an Xbox-style pad with handle
    /// "Plus" gives "+", and an unknown handle gives "START".
    /// </summary>
    internal static string ButtonName(InputDeviceStyle style, string handle) =>
        style is InputDeviceStyle.PlayStation4 or InputDeviceStyle.PlayStation5 ? "OPTIONS"
            : style == InputDeviceStyle.AppleMFi ? "MENU"
            : style == InputDeviceStyle.NintendoSwitch ? "+"
            : string.Equals(handle, "Options", StringComparison.OrdinalIgnoreCase) ? "OPTIONS"
            : handle == "+" || handle == "Plus" ? "+" : "START";
}
