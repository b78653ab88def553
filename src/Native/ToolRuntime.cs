/*
 * Snapshots and restores the tool manager's equipment state, reaching its non-public instance and
 * static fields by name through FieldAccess accessors. Capture copies the live values into this
 * object's fields. Apply writes them back, then clears the tool cache and bumps the manager
 * version. Seed starts from a live capture but blanks the per-manager fields. The waiting-bottle
 * reservation travels separately through CaptureBottle and ApplyBottle, so Capture and Apply never
 * touch it.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace Cyrorix.Silksong.Native;

/// <summary>Transactional ownership of the native tool equipment state.</summary>
internal sealed class ToolRuntime
{
    private static readonly FieldAccess.InstanceField<ToolItemManager, ToolItem[]?> Bound =
        FieldAccess.Instance<ToolItemManager, ToolItem[]?>("boundAttackTools");
    private static readonly FieldAccess.InstanceField<ToolItemManager, bool> Attack =
        FieldAccess.Instance<ToolItemManager, bool>("queueAttackToolsChanged");
    private static readonly FieldAccess.InstanceField<ToolItemManager, bool> Equips =
        FieldAccess.Instance<ToolItemManager, bool>("queueEquipsChanged");
    private static readonly FieldAccess.InstanceField<ToolItemManager, string?> Previous =
        FieldAccess.Instance<ToolItemManager, string?>("previousEquippedCrest");
    private static readonly FieldAccess.InstanceField<ToolItemManager, ToolItem?> Custom =
        FieldAccess.Instance<ToolItemManager, ToolItem?>("customToolOverride");
    private static readonly FieldAccess.InstanceField<ToolItemManager, ToolItem?> Last =
        FieldAccess.Instance<ToolItemManager, ToolItem?>("lastEquippedAttackTool");
    private static readonly FieldAccess.InstanceField<ToolItemManager, int> Amount =
        FieldAccess.Instance<ToolItemManager, int>("customToolAmount");
    private static readonly FieldAccess.InstanceField<ToolItemManager, ControlReminder.ConfigBase?> Reminder =
        FieldAccess.Instance<ToolItemManager, ControlReminder.ConfigBase?>("queuedReminder");
    /// <summary>
    /// These static fields belong to the type rather than to a manager instance, so they are read
    /// and written regardless of which manager is passed.
    /// </summary>
    private static readonly FieldAccess.StaticField<bool> Cursed =
        FieldAccess.Static<bool>(typeof(ToolItemManager), "<IsCursed>k__BackingField");
    private static readonly FieldAccess.StaticField<int> Active =
        FieldAccess.Static<int>(typeof(ToolItemManager), "_activeState");
    private static readonly FieldAccess.StaticField<ToolItemStatesLiquid?> WaitingBottle =
        FieldAccess.Static<ToolItemStatesLiquid?>(typeof(ToolItemStatesLiquid), "_waitingForBottleBreak");
    /// <summary>
    /// Bound once to the static parameterless ClearToolCache; CreateDelegate throws during type
    /// initialization if that method is absent or has another signature.
    /// </summary>
    private static readonly Action Invalidate =
        (Action)Delegate.CreateDelegate(
            typeof(Action),
            typeof(ToolItemManager).GetMethod("ClearToolCache", BindingFlags.NonPublic | BindingFlags.Static)!);

    private ToolItem[]? bound;
    private bool attackChanged;
    private bool equipsChanged;
    private bool cursed;
    private string? previous;
    private ToolItem? custom, last;
    private int amount;
    private int active;
    private ControlReminder.ConfigBase? reminder;
    private ToolItemStatesLiquid? waitingBottle;

    /// <summary>Whether this game build has the audited sleeping-bottle contract.</summary>
    internal static bool SupportsBottleContext =>
        typeof(ToolItemStatesLiquid).Module.ModuleVersionId == new Guid("d09c5986-2b06-4ab7-ac78-73cb41c05fbd");

    /// <summary>
    /// Seed clears the stored reservation, but only ApplyBottle pushes it back to the live static.
    /// </summary>
    internal void CaptureBottle() => waitingBottle = WaitingBottle.Get();
    internal void ApplyBottle() => WaitingBottle.Set(waitingBottle);

    /// <summary>Drops only a bottle reservation that has not become a native break event.</summary>
    internal static void CancelPendingBottle(ToolItemStatesLiquid? item)
    {
        // A null item, or a live reservation held by some other item, leaves the live value
        // untouched.
        if (item is not null && WaitingBottle.Get() == item)
        {
            WaitingBottle.Set(null);
        }
    }

    internal void Capture(ToolItemManager? m)
    {
        bound = Bound.Get(m);
        attackChanged = Attack.Get(m);
        equipsChanged = Equips.Get(m);
        previous = Previous.Get(m);
        custom = Custom.Get(m);
        last = Last.Get(m);
        amount = Amount.Get(m);
        reminder = Reminder.Get(m);
        // The last two values come from type-wide statics, not from m.
        cursed = Cursed.Get();
        active = Active.Get();
    }

    internal void Apply(ToolItemManager? m)
    {
        Bound.Set(m, bound);
        Attack.Set(m, attackChanged);
        Equips.Set(m, equipsChanged);
        Previous.Set(m, previous);
        Custom.Set(m, custom);
        Last.Set(m, last);
        Amount.Set(m, amount);
        Reminder.Set(m, reminder);
        Cursed.Set(cursed);
        Active.Set(active);
        // The cache is cleared only after every field is written, so anything rebuilt from it sees
        // the restored values.
        Invalidate();
        ToolItemManager.IncrementVersion();
    }

    internal void Seed(ToolItemManager? m)
    {
        // Capturing first keeps the live cursed flag and active state; the per-manager fields are
        // then reset to an empty loadout.
        Capture(m);
        bound = null;
        attackChanged = equipsChanged = false;
        previous = null;
        custom = last = null;
        amount = 0;
        reminder = null;
        waitingBottle = null;
        // Example: a live active of 1 seeds as 0, while 0 or any other value is kept as captured.
        ClearSceneReservation();
    }

    /// <summary>Removes an unresolved scene handoff without imposing state on an open inventory.</summary>
    internal void ClearSceneReservation()
    {
        // Only the value 1 is treated as the scene handoff; every other value is left as it is.
        if (active == 1)
        {
            active = 0;
        }
    }

    /// <summary>
    /// Changes only this snapshot, and the live flag follows at the next Apply; SetNativeCursed
    /// instead writes the live static at once.
    /// </summary>
    internal void SetCursed(bool value) => cursed = value;
    /// <summary>Applies a vanilla enabled/lost-legacy toggle without adopting an inventory.</summary>
    internal static void SetNativeCursed(bool value) => Cursed.Set(value);

    /// <summary>Flags the equipped tools as changed and invalidates the native tool cache.</summary>
    internal static void MarkEquipmentChanged(ToolItemManager? m)
    {
        // Both change flags are raised on the live manager, followed by the same cache clear and
        // version bump that Apply ends with.
        Attack.Set(m, true);
        Equips.Set(m, true);
        Invalidate();
        ToolItemManager.IncrementVersion();
    }
}
