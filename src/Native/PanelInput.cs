/*
 * Keeps up to eight slots of per-slot gameplay input blocking, each bound to one HeroActions set.
 * While a panel is open, a slot is marked waiting and its lease is held on those actions. After
 * the panel closes, the slot stays waiting until the window has focus and no non-directional
 * button is down. It then clears input, bumps a release counter and lets the lease go. Blocked and
 * ReleaseVersion answer only for the actions instance currently bound to a slot. TickPrimary feeds
 * slot 0 from the game's own input handler.
 */
using System;
using System.Collections.Generic;
using InControl;

namespace Cyrorix.Silksong.Native;

/// <summary>One native pointer's synthetic button state while its panel is open.</summary>
internal sealed class PanelInput : IDisposable {
  private sealed class Entry {
    internal HeroActions Actions;
    internal bool Waiting;
    /// <summary>
    /// Rises by one each time a wait ends normally; Forget does not reset it, so the version keeps
    /// growing across rebinds.
    /// </summary>
    internal long Releases;
    /// <summary>
    /// The setter clears input state only on an enabled-to-disabled change, so presses held at that
    /// moment are dropped rather than carried over.
    /// </summary>
    internal readonly Core.InputFlagLease<HeroActions> Lease = new(
      a => a.Enabled,
      (a, enabled) => {
        if (!enabled && a.Enabled) a.ClearInputState();
        a.Enabled = enabled;
      });
  }

  private readonly Entry[] entries = new Entry[8];

  internal PanelInput() {
    for (int i = 0; i < entries.Length; i++) entries[i] = new Entry();
  }

  /// <summary>
  /// A different actions instance in the same slot, such as one set after a rebind, is never
  /// reported as blocked.
  /// </summary>
  internal bool Blocked(int index, HeroActions actions) =>
    entries[index].Waiting && ReferenceEquals(entries[index].Actions, actions);

  /// <summary>
  /// Returns 0 for a mismatched instance, so a caller comparing versions sees no release that
  /// belongs to another actions set.
  /// </summary>
  internal long ReleaseVersion(int index, HeroActions actions)
    => ReferenceEquals(entries[index].Actions, actions) ? entries[index].Releases : 0;

  internal int WaitingCount {
    get {
      int count = 0;
      foreach (Entry entry in entries) if (entry.Waiting) count++;
      return count;
    }
  }

  /// <summary>
  /// Unity's implicit bool makes a destroyed manager or handler count as missing; the device falls
  /// back from Device to ActiveDevice to InputDevice.Null.
  /// </summary>
  internal void TickPrimary(bool open) {
    GameManager manager = GameManager.UnsafeInstance;
    InputHandler input = manager ? manager.inputHandler : null;
    HeroActions actions = input ? input.inputActions : null;
    Sync(0, actions, actions?.Device ?? actions?.ActiveDevice ?? InputDevice.Null,
      open, UnityEngine.Application.isFocused);
  }

  internal void Sync(int index, HeroActions actions, InputDevice device, bool open,
                     bool focused) {
    Entry entry = entries[index];
    // Binding new actions first clears and releases the old set, so a lease never stays held on
    // actions the slot no longer tracks.
    if (!ReferenceEquals(entry.Actions, actions)) {
      Forget(index);
      entry.Actions = actions;
    }
    if (actions is null) return;
    if (open) {
      entry.Waiting = true;
      entry.Lease.Hold(actions);
    } else if (entry.Waiting) {
      // Closing keeps the block while unfocused or while a button is still down, so the press that
      // closed the panel does not reach gameplay.
      if (!focused || HeldButton(actions, device)) entry.Lease.Hold(actions);
      else {
        // Input is cleared before the lease is released, so any leftover pressed state is gone
        // when the actions are enabled again.
        actions.ClearInputState();
        entry.Waiting = false;
        entry.Releases++;
        entry.Lease.Release();
      }
    }
  }

  internal static bool HeldButton(HeroActions actions, InputDevice device) {
    var actionsList = actions.Actions;
    for (int i = 0; i < actionsList.Count; i++) {
      PlayerAction action = actionsList[i];
      // Both sticks' directions are skipped, so holding a direction after closing never extends
      // the wait; only other buttons do.
      if (!ReferenceEquals(action, actions.Left) &&
          !ReferenceEquals(action, actions.Right) &&
          !ReferenceEquals(action, actions.Up) &&
          !ReferenceEquals(action, actions.Down) &&
          !ReferenceEquals(action, actions.RsLeft) &&
          !ReferenceEquals(action, actions.RsRight) &&
          !ReferenceEquals(action, actions.RsUp) &&
          !ReferenceEquals(action, actions.RsDown) &&
          LocalControls.Pressed(action, device))
        return true;
    }
    return false;
  }

  internal void Forget(int index) {
    Entry entry = entries[index];
    HeroActions actions = entry.Actions;
    entry.Actions = null;
    entry.Waiting = false;
    // The lease is released in finally, so it is let go even if ClearInputState throws.
    try {
      actions?.ClearInputState();
    } finally {
      entry.Lease.Release();
    }
  }

  /// <summary>
  /// Every slot is tried even if one fails; the failures are gathered and thrown together at the
  /// end.
  /// </summary>
  public void Dispose() {
    List<Exception> errors = null;
    for (int i = 0; i < entries.Length; i++)
      try { Forget(i); } catch (Exception exception) { (errors ??= new List<Exception>()).Add(exception); }
    if (errors is not null) throw new AggregateException("Cyrorix menu input cleanup", errors);
  }
}
