/*
 * Routes every game and engine access a rescue needs through virtual members: clocks, the rescue
 * button, eligibility checks, hero position and physics, silk spending, landing and flight
 * queries, input clearing, and the veil, reveal and visual objects. Rescue logic therefore runs
 * only against this class, and a subclass can replace any part. CanStart and CanWakeForRescue both
 * need more than one player in the session. CanPlace, CanReturn and NativeOwnsBody only check
 * whether the game currently lets the body be moved.
 */
using System;
using InControl;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal class RescueWorld(LocalSession s)
{
    protected readonly LocalSession s = s;
    /// <summary>
    /// Bound once for the hero type and invoked after every silk spend.
    /// </summary>
    private static readonly Action<HeroController> ResetRegen =
        FieldAccess.OpenMethod<Action<HeroController>>(typeof(HeroController), "ResetSilkRegen");

    internal virtual float Now => Time.unscaledTime;
    internal virtual float Delta => Time.deltaTime;
    /// <summary>
    /// Unscaled, so hold progress does not depend on Time.timeScale.
    /// </summary>
    internal virtual float HoldDelta => Time.unscaledDeltaTime;
    /// <summary>
    /// Slots other than the first read only PaneRight on their own device. The first slot checks
    /// the keyboard bindings from the controls, or the configured rescue key when there are none.
    /// It then checks controller bindings on its device, if that device is attached.
    /// </summary>
    internal virtual bool Held(PlayerSlot p)
    {
        if (p.Index != 0) return LocalControls.Pressed(p.Actions.PaneRight, p.Device);
        var device = EquipmentPanelInput.DeviceFor(s, p);
        var keyboard = s.Controls?.PrimaryRescueBindings(false);
        if (keyboard != null ? AnyHeld(keyboard, InputDevice.Null) :
            Input.GetKey(s.Settings.RescueKey.Value)) return true;
        if (device != InputDevice.Null && device.IsAttached)
        {
            var controller = s.Controls?.PrimaryRescueBindings(true);
            if (controller != null && AnyHeld(controller, device)) return true;
        }
        return false;
    }
    private static bool AnyHeld(BindingSource[] bindings, InputDevice device)
    {
        foreach (var binding in bindings)
            if (binding.GetState(device)) return true;
        return false;
    }
    internal virtual bool Alive(PlayerSlot p) => p.Requested && p.Ready && p.Alive;
    /// <summary>
    /// Besides a living player who is free to act, this needs no active shared weakness, at least
    /// two players, gameplay allowed, no bench or open inventory, and a simulated body whose input
    /// is not blocked.
    /// </summary>
    internal virtual bool CanStart(PlayerSlot p) => !SharedWeakness.Active(s) &&
        Alive(p) &&
        p.Connected && !p.Suspended && !p.WaitingForExit && s.Count > 1 &&
        s.GameplayAllowed && !p.Data.atBench && !p.Data.isInventoryOpen &&
        !p.Hero.cState.transitioning && !p.Hero.cState.hazardDeath &&
        !p.Hero.cState.hazardRespawning && !p.Hero.cState.isInCutsceneMovement &&
        !p.Hero.controlReqlinquished && p.Hero.Body.simulated &&
        !p.Hero.IsInputBlocked();
    /// <summary>
    /// Only for a player sitting at a bench; it also waits out pending transitions, sequences that
    /// block return placement, and busy transports.
    /// </summary>
    internal virtual bool CanWakeForRescue(PlayerSlot p) => (p.Data?.atBench ?? false) &&
        !p.Data.isInventoryOpen && s.IsCurrent(p) && Alive(p) && p.Connected &&
        !p.Suspended && !p.WaitingForExit && s.Count > 1 &&
        s.GameplayAllowed && !s.Transitions.Pending && !SharedWeakness.Active(s) &&
        s.Sequences?.BlocksReturnPlacement() != true &&
        s.Transports?.Busy != true && !p.Hero.cState.transitioning &&
        !p.Hero.cState.hazardDeath && !p.Hero.cState.hazardRespawning &&
        !p.Hero.cState.isInCutsceneMovement;
    internal virtual bool WakeForRescue(PlayerSlot p) => s.Benches.TryStandForRescue(p);
    internal virtual bool CanPlace(PlayerSlot p) => s.GameplayAllowed &&
        p.Connected && !p.Suspended && !p.WaitingForExit &&
        s.Sequences?.Cinematic != true && s.Transports?.Has(p) != true &&
        !p.Hero.controlReqlinquished && !p.Hero.cState.isInCutsceneMovement &&
        !p.Hero.cState.transitioning && !p.Hero.cState.hazardDeath &&
        !p.Hero.cState.hazardRespawning && !p.Hero.IsBlocked(GlobalEnums.HeroLockStates.All);
    /// <summary>
    /// Unlike CanPlace, this needs a ready room instead of gameplay allowed, and it does not check
    /// WaitingForExit.
    /// </summary>
    internal virtual bool CanReturn(PlayerSlot p) => s.RoomReady && p.Connected &&
        !p.Suspended && s.Sequences?.Cinematic != true &&
        s.Transports?.Has(p) != true && !p.Hero.controlReqlinquished &&
        !p.Hero.cState.isInCutsceneMovement && !p.Hero.cState.transitioning &&
        !p.Hero.cState.hazardDeath && !p.Hero.cState.hazardRespawning &&
        !p.Hero.IsBlocked(GlobalEnums.HeroLockStates.All);
    internal virtual Vector3 Position(PlayerSlot p) => p.Hero.transform.position;
    internal virtual void Position(PlayerSlot p, Vector3 at) => p.Hero.transform.position = at;
    internal virtual bool Simulated(PlayerSlot p) => p.Hero.Body.simulated;
    internal virtual void Simulation(PlayerSlot p, bool value) => s.SetSimulation(p, value);
    /// <summary>
    /// True while a transport, cutscene movement, a transition, relinquished control or a full hero
    /// lock holds the body.
    /// </summary>
    internal virtual bool NativeOwnsBody(PlayerSlot p) =>
        s.Transports?.Has(p) == true || p.Hero.controlReqlinquished ||
        p.Hero.cState.isInCutsceneMovement || p.Hero.cState.transitioning ||
        p.Hero.IsBlocked(GlobalEnums.HeroLockStates.All);

    /// <summary>
    /// Amounts of zero or less do nothing. After the silk is taken, the spool display is refreshed
    /// when the cameras and spool exist, and then regeneration is reset.
    /// </summary>
    internal virtual void SpendSilk(PlayerSlot p, int amount)
    {
        if (amount <= 0) return;
        p.Data.TakeSilk(amount);
        var cameras = GameCameras.SilentInstance;
        if (cameras && cameras.silkSpool)
            cameras.silkSpool.RefreshSilk(SilkSpool.SilkAddSource.First,
                SilkSpool.SilkTakeSource.First);
        ResetRegen(p.Hero);
    }

    internal virtual void Freeze(PlayerSlot p) => p.Hero.ResetVelocity();
    internal virtual Vector2 Steering(PlayerSlot p) =>
        (Vector2)p.Actions.MoveVector;
    internal virtual void Prepare(ActorPreparation identity)
    {
        identity.CancelActions(true);
    }
    internal virtual RescueVeil Capture(PlayerSlot p) =>
        new ActorVeil(p.Hero.gameObject, null);
    internal virtual bool Near(PlayerSlot target, PlayerSlot actor,
        out Vector3 point, float preferred = float.NaN) =>
        s.Landing.RescueNear(target, actor, out point, preferred);
    internal virtual bool Supported(Vector3 point, PlayerSlot p) =>
        s.Landing.Supported(point, p);
    internal virtual bool Route(PlayerSlot p, Vector3 from, Vector3 to) =>
        s.Landing.Flight(from, to, p);
    /// <summary>
    /// With a camera view, each axis moves through PartyPresence.Leash against that view; without
    /// one, the delta applies freely. Both cases then clamp to 0.75 inside the scene edges, and Max
    /// keeps the range valid for scenes narrower than 1.5. For example, width 40 and x 45 give
    /// 39.25.
    /// </summary>
    internal virtual Vector3 Bound(Vector3 from, Vector2 delta)
    {
        var point = from;
        if (s.Camera.TryView(out var origin, out var size))
        {
            point.x = (float)PartyPresence.Leash(point.x, delta.x, origin.x, size.x);
            point.y = (float)PartyPresence.Leash(point.y, delta.y, origin.y, size.y);
        }
        else point += (Vector3)delta;
        point.x = Mathf.Clamp(point.x, .75f, Mathf.Max(.75f, s.Manager.sceneWidth - .75f));
        point.y = Mathf.Clamp(point.y, .75f, Mathf.Max(.75f, s.Manager.sceneHeight - .75f));
        return point;
    }
    internal virtual void Restore(PlayerSlot p)
    {
        s.RestoreActor(p, true, false);
    }
    internal virtual void ClearInput(PlayerSlot p)
    {
        p.Actions.ClearInputState();
        Array.Clear(p.Queue, 0, p.Queue.Length);
        p.ForceDreamRepress = true;
    }
    internal virtual RescueReveal Reveal(PlayerSlot p) => new NativeRescueReveal(s, p);
    internal virtual RescueVisual Visual(PlayerSlot p, Vector3 at) =>
        new NativeRescueVisual(s, p, at);
}
