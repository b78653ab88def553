/*
 * Turns one gamepad's state into menu commands, with button presses reported only on the frame
 * they start. Tick chooses the owning device: the first attached device in list order that was
 * seen at rest and then pressed. Losing focus, a capture request or a detached owner resets
 * everything, so ownership must be won again. Read merges d-pad and left stick into one direction
 * passed through a repeat timer. It reads bumpers as page steps and the right stick as a scroll
 * amount scaled by frame time. It keeps last frame's button states for edge detection.
 */
using System;

namespace Cyrorix.Silksong.Native;

/// <summary>One coalesced navigation action.</summary>
internal readonly struct PanelCommand {
  /// <summary>
  /// X and Y are single steps of -1, 0 or 1; Page is +1 for the right bumper and -1 for the left.
  /// </summary>
  internal readonly int X, Y, Page;
  internal readonly bool Submit, Cancel;
  internal readonly float Scroll;

  internal PanelCommand(int x, int y, bool submit, bool cancel, int page, float scroll) {
    X = x; Y = y; Submit = submit; Cancel = cancel; Page = page; Scroll = scroll;
  }

  internal bool Any => X != 0 || Y != 0 || Submit || Cancel || Page != 0 || Scroll != 0f;
}

internal sealed class PanelNavigationInput {
  internal InControl.InputDevice Owner => owner;
  private InControl.InputDevice owner;
  private readonly Core.MenuRepeat repeat = new();
  /// <summary>
  /// Indexed by position in InputManager.Devices and capped at 32, so devices past index 31 are
  /// never scanned.
  /// </summary>
  private readonly bool[] ready = new bool[32];
  private readonly InControl.InputDevice[] known = new InControl.InputDevice[32];
  /// <summary>
  /// Last frame's button states, used so Submit, Cancel and Page fire once per press.
  /// </summary>
  private bool submit, cancel, leftPage, rightPage;

  internal PanelCommand Tick(bool focused, bool capture, double now, float delta) {
    // Any of these resets the owner, so regaining focus needs a fresh rest-then-press.
    if (!focused || capture || InControl.InputManager.Devices is null) {
      Reset();
      return default;
    }

    if (owner != null && !owner.IsAttached) Reset();
    if (owner is null) {
      for (int i = 0; i < InControl.InputManager.Devices.Count && i < ready.Length; i++) {
        InControl.InputDevice device = InControl.InputManager.Devices[i];
        // A new device at a position loses readiness, so one that appears already pressed cannot
        // claim ownership.
        if (known[i] != device) { known[i] = device; ready[i] = false; }
        if (!device.IsAttached) continue;
        bool neutral = Neutral(device);
        if (neutral) ready[i] = true;
        // Ownership needs a change from rest to pressed; a stick already pushed during the scan
        // must first return to centre, then move again.
        if (ready[i] && !neutral) { owner = device; break; }
      }
      if (owner is null) return default;
    }

    return Read(owner, now, delta);
  }

  internal PanelCommand Read(InControl.InputDevice device, double now, float delta) {
    // A non-finite clock resets state instead of feeding the repeat timer.
    if (!Core.PartyMath.Finite(now)) {
      Reset();
      return default;
    }
    int analogX = Axis(device, InControl.InputControlType.DPadLeft, InControl.InputControlType.DPadRight,
      InControl.InputControlType.LeftStickLeft, InControl.InputControlType.LeftStickRight);
    int analogY = Axis(device, InControl.InputControlType.DPadUp, InControl.InputControlType.DPadDown,
      InControl.InputControlType.LeftStickUp, InControl.InputControlType.LeftStickDown);
    // On a diagonal the larger left-stick axis wins, for example X 0.7 and Y 0.65 keeps
    // horizontal. A d-pad diagonal with the stick centred has equal magnitudes, so vertical wins.
    if (analogX != 0 && analogY != 0) {
      if (Math.Abs(device.LeftStickX.Value) > Math.Abs(device.LeftStickY.Value)) analogY = 0;
      else analogX = 0;
    }
    // Horizontal goes in as ±1 and vertical as ±2 in one stream, so only one direction repeats at
    // a time; the decode below expects ±1 or ±2 back.
    int vertical = repeat.Tick(analogX != 0 ? analogX : analogY != 0 ? analogY * 2 : 0, now);
    bool accept = device.GetControl(InControl.InputControlType.Action1).IsPressed;
    bool back = device.GetControl(InControl.InputControlType.Action2).IsPressed;
    bool leftShoulder = device.GetControl(InControl.InputControlType.LeftBumper).IsPressed;
    bool rightShoulder = device.GetControl(InControl.InputControlType.RightBumper).IsPressed;
    float wheel = device.RightStickDown.Value - device.RightStickUp.Value;
    // Dead zone 0.25 with linear remap, so 0.625 gives (0.625 − 0.25) / 0.75 = 0.5; pushing down
    // gives a positive value.
    wheel = float.IsNaN(wheel) || float.IsInfinity(wheel) || Math.Abs(wheel) <= .25f ? 0
      : Math.Sign(wheel) * Math.Min(1, (Math.Abs(wheel) - .25f) / .75f);
    // If both bumpers are newly pressed in one frame, the right one wins.
    var command = new PanelCommand(Math.Abs(vertical) == 1 ? vertical : 0,
      Math.Abs(vertical) == 2 ? vertical / 2 : 0,
      accept && !submit, back && !cancel,
      rightShoulder && !rightPage ? 1 : leftShoulder && !leftPage ? -1 : 0,
      float.IsNaN(delta) || float.IsInfinity(delta) ? 0
        : wheel * Math.Max(0, Math.Min(.05f, delta)) * 640);
    // Stored after the command is built, so the next frame compares against this frame.
    submit = accept; cancel = back; leftPage = leftShoulder; rightPage = rightShoulder;
    return command;
  }

  private static int Axis(InControl.InputDevice d, InControl.InputControlType negative,
                          InControl.InputControlType positive,
                          InControl.InputControlType analogNegative,
                          InControl.InputControlType analogPositive) {
    // A stick direction counts when past 0.6, matching the threshold Neutral uses for the right
    // stick.
    bool low = d.GetControl(negative).IsPressed || d.GetControl(analogNegative).Value > .6f;
    bool high = d.GetControl(positive).IsPressed || d.GetControl(analogPositive).Value > .6f;
    // Both or neither side pressed gives 0.
    return low == high ? 0 : high ? 1 : -1;
  }

  internal static bool Neutral(InControl.InputDevice d) => Axis(d, InControl.InputControlType.DPadLeft,
    InControl.InputControlType.DPadRight, InControl.InputControlType.LeftStickLeft,
    InControl.InputControlType.LeftStickRight) == 0
    && Axis(d, InControl.InputControlType.DPadUp, InControl.InputControlType.DPadDown,
      InControl.InputControlType.LeftStickUp, InControl.InputControlType.LeftStickDown) == 0
    && !d.GetControl(InControl.InputControlType.Action1).IsPressed
    && !d.GetControl(InControl.InputControlType.Action2).IsPressed
    && !d.GetControl(InControl.InputControlType.LeftBumper).IsPressed
    && !d.GetControl(InControl.InputControlType.RightBumper).IsPressed
    && Math.Abs(d.RightStickUp.Value) < .6f && Math.Abs(d.RightStickDown.Value) < .6f;

  internal void Reset() {
    owner = null; repeat.Reset();
    submit = cancel = leftPage = rightPage = false;
    // Clearing known makes every device earn readiness again on the next scan.
    Array.Clear(known, 0, known.Length);
    Array.Clear(ready, 0, ready.Length);
  }
}
