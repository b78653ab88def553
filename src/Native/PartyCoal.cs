/*
 * Applies coal-hazard damage to each eligible player slot in a multi-player session, keeps
 * joystick devices on their ports across legacy rescans, and gates guest controllers until their
 * input returns to neutral. PartyCoal finds coal damage state machines in the current room and
 * reads their timings, then keeps those machines idle. It tracks per-slot exposure timers and
 * calls the hero's own damage, flash and lava bell methods. PartyControllers records joystick
 * names before a rescan and afterwards detaches only devices whose port changed. It also decides
 * which devices the first player may use. DamageBackend is an abstract base whose defaults apply
 * no multiplier and record nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using HutongGames.PlayMaker;
using GlobalEnums;
using Cyrorix.Silksong.Core;


namespace Cyrorix.Silksong.Native {
internal sealed class PartyCoal {
  /// <summary>
  /// Seconds between coal flashes on a hero standing in coal.
  /// </summary>
  private const float FlashPeriod=.25f;
  /// <summary>
  /// Settings read once from one coal damage state machine, plus the colliders used for touch
  /// tests.
  /// </summary>
  private sealed class Zone { internal readonly HutongGames.PlayMaker.Fsm Machine;internal readonly Collider2D[] Colliders;internal readonly GameObject Source;
  internal readonly int Amount;internal readonly HazardType Hazard;internal readonly float Delay,ShieldTime,PassThroughSpeed;
  internal Zone(HutongGames.PlayMaker.Fsm machine,Collider2D[] colliders,GameObject source,int amount,HazardType hazard,float delay,float shieldTime,float passThroughSpeed){
    Machine=machine;Colliders=colliders;Source=source;Amount=amount;Hazard=hazard;Delay=delay;ShieldTime=shieldTime;PassThroughSpeed=passThroughSpeed;}}
  /// <summary>
  /// Per-slot timers: Elapsed counts toward Delay, Pulse counts down to the next flash, Shielded
  /// counts toward ShieldTime; Handle lets a different actor in the same slot restart them.
  /// </summary>
  private struct Exposure { internal ActorHandle Handle;internal Zone Zone;internal float Elapsed,Pulse,Shielded;}
  private readonly LocalSession session;
  private int room; private bool ready;
  /// <summary>
  /// Keyed by reference so each machine is examined and stored once; sources keeps the accepted
  /// zones in insertion order for iteration.
  /// </summary>
  private readonly Dictionary<HutongGames.PlayMaker.Fsm,Zone> zones=new Dictionary<HutongGames.PlayMaker.Fsm,Zone>(ReferenceComparer<HutongGames.PlayMaker.Fsm>.Instance);
  private readonly List<Zone> sources=new List<Zone>();
  /// <summary>
  /// Indexed by slot index, so it holds timers for slot indexes 0 to 7.
  /// </summary>
  private readonly Exposure[] exposures=new Exposure[8];

  internal PartyCoal(LocalSession session)=>this.session=session;
  /// <summary>
  /// Coal handling runs only for a bound session with more than one player.
  /// </summary>
  private bool Active=>session.Bound&&session.Count>1;

  internal bool Owns(HutongGames.PlayMaker.Fsm machine) {
    // Rejects machines that are not coal damage or belong to another scene; a room change clears
    // stale zones before tracking.
    if(!Active||machine==null||!machine.Owner||!NativeHooks.IsCoalDamage(machine.GameObjectName,machine.Name)||machine.Owner.gameObject.scene.handle!=session.RoomHandle)return false;
    if(room!=session.RoomHandle)Reset();
    return Track(machine)!=null;
  }

  /// <summary>
  /// Returns the cached zone, or builds one from the "Damage", "Sizzle Short" and "No Sizzle"
  /// states. Rejected machines are not cached, so they are examined again on later calls.
  /// </summary>
  private Zone Track(HutongGames.PlayMaker.Fsm machine) {
    if(zones.TryGetValue(machine,out Zone zone))return zone;
    GameObject source=machine.GameObject;if(!source||!source.TryGetComponent(out DamageHero damageHero)||damageHero.hazardType!=HazardType.COAL)return null;
    FsmState active=machine.GetState("Damage"),short1=machine.GetState("Sizzle Short"),still=machine.GetState("No Sizzle");
    if(active==null||short1==null||still==null)return null;
    HutongGames.PlayMaker.Actions.DamageHeroDirectlyV2 hit=null;
    foreach(FsmStateAction action in active.Actions)
      if(action is HutongGames.PlayMaker.Actions.DamageHeroDirectlyV2 candidate&&action.Enabled){if(hit!=null)return null;hit=candidate;}
    int amount=hit?.damageAmount?.Value??0;
    float delay=WaitTime(short1),shieldTime=WaitTime(still),passThroughSpeed=0f;
    // When several enabled comparisons exist, the last one sets the pass-through speed.
    foreach(FsmStateAction action in short1.Actions)
      if(action is HutongGames.PlayMaker.Actions.FloatCompare compare&&action.Enabled)passThroughSpeed=compare.float2?.Value??0f;
    // Any missing, non-finite or non-positive value rejects the machine.
    if(!(hit?.hazardType?.Value is HazardType hazard)||amount<=0||!PartyMath.Finite(delay)||delay<=0f
      ||!PartyMath.Finite(shieldTime)||shieldTime<=0f||!PartyMath.Finite(passThroughSpeed)||passThroughSpeed<=0f)return null;
    Collider2D[] colliders=source.GetComponents<Collider2D>();
    // Without colliders no slot could ever touch the zone.
    if(colliders.Length==0)return null;
    zone=new Zone(machine,colliders,source,amount,hazard,delay,shieldTime,passThroughSpeed);zones.Add(machine,zone);sources.Add(zone);return zone;
  }

  /// <summary>
  /// Returns 0 when the state has no enabled Wait or more than one, which Track treats as invalid.
  /// </summary>
  private static float WaitTime(FsmState state) {
    HutongGames.PlayMaker.Actions.Wait wait=null;
    foreach(FsmStateAction action in state.Actions)
      if(action is HutongGames.PlayMaker.Actions.Wait candidate&&action.Enabled){if(wait!=null)return 0f;wait=candidate;}
    return wait?.time?.Value??0f;
  }

  private void Reset() { room=session.RoomHandle;ready=false;zones.Clear();sources.Clear();System.Array.Clear(exposures,0,exposures.Length); }

  internal void Tick() {
    if(room!=session.RoomHandle)Reset();
    // Leaving multi-player clears state once, then does nothing until active again.
    if(!Active){if(ready||zones.Count!=0)Reset();return;}
    if(!session.GameplayAllowed)return;
    // On the first gameplay tick in a room, all coal hazards are scanned, inactive ones included,
    // so zones exist before any machine calls Owns.
    if(!ready) {
      ready=true;
      foreach(DamageHero damageHero in UnityEngine.Object.FindObjectsByType<DamageHero>(FindObjectsInactive.Include,FindObjectsSortMode.None)) {
        if(!damageHero||damageHero.hazardType!=HazardType.COAL||damageHero.gameObject.scene.handle!=room||!NativeHooks.IsCoalDamage(damageHero.name,"Damage Hero"))continue;
        foreach(PlayMakerFSM fsm in damageHero.GetComponents<PlayMakerFSM>())if(fsm&&fsm.FsmName=="Damage Hero")Track(fsm.Fsm);
      }
    }
    if(zones.Count==0)return;
    int current=room;
    // Stops early if the room changes mid-loop.
    for(int i=0;i<sources.Count&&session.RoomHandle==current;i++) {
      Zone zone=sources[i];bool sizzling=false;
      // Machines in any sizzle, damage or bell state are sent back to Idle each tick; timing and
      // damage are applied per slot below.
      if(zone.Source)switch(zone.Machine.ActiveStateName) {
        case "Lava Bell?":case "Break Bell":case "Sizzle Start":case "Sizzle Short":case "Damage":
        case "Frame 2":case "Check Still Inside":case "No Sizzle":case "Sprinting":case "Lava Bell End":
          sizzling=true;break;
      }
      if(sizzling)zone.Machine.SetState("Idle");
    }
    foreach(PlayerSlot slot in session.Slots) {
      // Damage to an earlier slot can change the room or pause gameplay, so each slot rechecks
      // before acting.
      if(session.RoomHandle!=current||!session.GameplayAllowed)return;
      ref Exposure exposure=ref exposures[slot.Index];
      // Ineligible slots lose their timers, so exposure restarts from zero when they return.
      if(!session.IsCurrent(slot)||!slot.Alive||!slot.Connected||!NativeHooks.ContactAllowed(session,slot)){exposure=default;continue;}
      Zone touched=null;
      // Takes the last touching zone, but keeps the zone already tracked if it still touches.
      foreach(Zone zone in sources) {
        if(!zone.Source||zone.Source.scene.handle!=room||!NativeHooks.CoalTouches(zone.Colliders,slot))continue;
        touched=zone;if(zone==exposure.Zone)break;
      }
      if(touched==null){exposure=default;continue;}
      if(exposure.Handle!=slot.Handle)exposure=new Exposure{Handle=slot.Handle};
      exposure.Zone=touched;
      ActorPreparation preparation=new ActorPreparation(session,slot);
      // The lease is disposed in finally, so each continue inside the try still releases it.
      NativeContext.Lease lease=session.Context.Enter(slot,false);
      try {
        // Contact is tested again after entering the slot's context.
        if(!preparation.Current||!session.Context.CurrentIdentity||session.Context.IsTargetSelection||session.Context.Current!=slot||!NativeHooks.CoalTouches(touched.Colliders,slot))continue;
        // A long frame adds at most 0.1 s; a 0.5 s hitch advances the timers by only 0.1.
        float step=Mathf.Clamp(Time.deltaTime,0f,.1f);
        // Moving at or above the pass-through speed clears all timers, so fast movement across
        // coal never accumulates damage.
        if(slot.Hero.Body.linearVelocity.magnitude>=touched.PassThroughSpeed){exposure.Elapsed=exposure.Pulse=exposure.Shielded=0f;continue;}
        // With the lava bell active, damage timers reset; after ShieldTime of continuous contact
        // the bell is used once and the shield timer starts over.
        if(slot.Hero.IsLavaBellActive()) {
          exposure.Elapsed=exposure.Pulse=0f;exposure.Shielded+=step;
          if(exposure.Shielded>=touched.ShieldTime){exposure.Shielded=0f;slot.Hero.UseLavaBell();}
          continue;
        }
        exposure.Shielded=0f;exposure.Elapsed+=step;exposure.Pulse-=step;
        // Pulse starts at 0, so the first frame of contact flashes at once, then every 0.25 s.
        if(exposure.Pulse<=0f) {
          exposure.Pulse=FlashPeriod;
          SpriteFlash flash=slot.Hero.GetComponent<SpriteFlash>();
          if(flash&&session.Resolve(flash)==slot)flash.FlashCoal();
        }
        // Elapsed keeps growing while the hero cannot take damage, so the hit lands on the first
        // frame it can.
        if(exposure.Elapsed<touched.Delay||!slot.Hero.CanTakeDamage())continue;
        exposure.Elapsed=0f;
        // Health is captured first so a report is made only when the hit actually landed.
        int health=slot.Data.health,blue=slot.Data.healthBlue;
        slot.Hero.TakeDamage(touched.Source,CollisionSide.bottom,touched.Amount,touched.Hazard,DamagePropertyFlags.None,true);
        if(preparation.Current&&(slot.Data.health<health||slot.Data.healthBlue<blue||slot.Down))
          session.TryReportFlow("trap","coal contact from "+touched.Source.name,slot.Index+1);
      } finally { lease.Dispose(); }
    }
  }
}

internal static class PartyControllers {
  /// <summary>
  /// Joystick names captured before a rescan, for comparison with the list after it.
  /// </summary>
  private sealed class JoystickRefresh { internal string[] Before=System.Array.Empty<string>(); }
  /// <summary>
  /// Falls back to an empty list when InControl has no device list.
  /// </summary>
  internal static ReadOnlyCollection<InControl.InputDevice> Devices=>InControl.InputManager.Devices??NoDevices;
  private static readonly ReadOnlyCollection<InControl.InputDevice> NoDevices=
    new ReadOnlyCollection<InControl.InputDevice>(System.Array.Empty<InControl.InputDevice>());
  /// <summary>
  /// Weakly keyed per manager, so a discarded manager does not keep its name snapshot alive.
  /// </summary>
  private static readonly ConditionalWeakTable<InControl.UnityInputDeviceManager,JoystickRefresh> Joysticks
    =new ConditionalWeakTable<InControl.UnityInputDeviceManager,JoystickRefresh>();
  private static readonly FieldAccess.InstanceField<InControl.UnityInputDeviceManager,string[]> Names
    =FieldAccess.Instance<InControl.UnityInputDeviceManager,string[]>("joystickNames");
  private static readonly FieldAccess.InstanceField<InControl.UnityInputDeviceManager,List<InControl.InputDevice>> LegacyDevices
    =FieldAccess.Instance<InControl.UnityInputDeviceManager,List<InControl.InputDevice>>("devices");
  private static readonly System.Action<InControl.UnityInputDeviceManager> NativeDetachAll
    =FieldAccess.OpenMethod<System.Action<InControl.UnityInputDeviceManager>>(typeof(InControl.UnityInputDeviceManager),
      "DetachDevices");
  private static readonly InControl.InputControlType[] JoinControls={
    InControl.InputControlType.Start, InControl.InputControlType.Menu, InControl.InputControlType.Options,
    InControl.InputControlType.Plus, InControl.InputControlType.RightCommand
  };
  /// <summary>
  /// Must run before the scan; a null name list is stored as empty.
  /// </summary>
  internal static void BeforeLegacyScan(InControl.UnityInputDeviceManager manager)=>Joysticks.GetOrCreateValue(manager).Before=Names.Get(manager)??System.Array.Empty<string>();

  /// <summary>
  /// number is a 1-based joystick id. Same name before and after at that index keeps the port when
  /// lengths match. Otherwise the name's count must match or stay unique. Example:
  /// ["Pad","Pad","Stick"] to ["Pad","Pad"] keeps port 1; ["Pad","Pad"] to ["Pad"] does not.
  /// </summary>
  internal static bool KeepLegacyPort(string[] before,string[] after,int number) {
    int index=number-1;if(index<0||index>=before.Length||index>=after.Length)return false;
    string previous=before[index];if(string.IsNullOrEmpty(previous)||!string.Equals(previous,after[index],StringComparison.Ordinal))return false;
    if(before.Length==after.Length)return true;
    int count=0,retained=0;
    foreach(string name in before)if(string.Equals(name,previous,StringComparison.Ordinal))count++;
    foreach(string name in after)if(string.Equals(name,previous,StringComparison.Ordinal))retained++;
    return count==retained||(count<2&&retained<2);
  }

  internal static void DetachChangedLegacyPorts(InControl.UnityInputDeviceManager manager) {
    string[] after=Names.Get(manager);
    // Without a snapshot or a new name list, every device is detached by the manager's own method.
    if(!Joysticks.TryGetValue(manager,out JoystickRefresh refresh)||after==null){NativeDetachAll.Invoke(manager);return;}
    List<InControl.InputDevice> devices=LegacyDevices.Get(manager);
    // Iterates a copy because devices are removed from the live list.
    foreach(InControl.InputDevice device in devices.ToArray()) {
      if(!(device is InControl.UnityInputDevice slot)||!device.IsAttached||!KeepLegacyPort(refresh.Before,after,slot.JoystickId)) {
        devices.Remove(device);InControl.InputManager.DetachDevice(device);
      }
    }
  }

  internal static bool PrimaryCanUse(LocalSession session,InControl.InputDevice device) {
    // No device is always allowed for the first player.
    if(device is null||device==InControl.InputDevice.Null)return true;
    HeroActions actions=session.Primary.Actions;
    if(!device.IsAttached||actions==null||actions.ExcludeDevices.Contains(device)||actions.Device!=null&&actions.Device!=device
      ||session.Lobby?.PrimaryReservation is InControl.InputDevice reserved&&reserved!=device||(session.Lobby?.PrimaryPadDisconnected??false))return false;
    PartyLobby lobby=session.Lobby;if(lobby!=null&&(lobby.Reserved(device)||lobby.RememberedGuest(device)))return false;
    // A device held by a guest who is joining or leaving stays with that guest.
    foreach(PlayerSlot p in session.Slots)if(p.Index!=0&&(p.Requested||p.ExitPending)&&p.Device==device)return false;
    return true;
  }

  internal static void ClearOwnInput(PlayerSlot p) {
    p.Actions.ClearInputState();System.Array.Clear(p.Queue,0,p.Queue.Length);
    p.ForceDreamRepress=true;
    p.ClearNailArtInput();p.Rescue.Reset(true);p.RescueTaunt.Cancel();
  }

  /// <summary>
  /// A squared magnitude under 0.09 means each stick is deflected less than 0.3.
  /// </summary>
  internal static bool IsNeutral(InControl.InputDevice device)
    =>!device.AnyButtonIsPressed&&device.LeftStick.Vector.sqrMagnitude<.09f&&device.RightStick.Vector.sqrMagnitude<.09f;

  /// <summary>
  /// Prefers the style's right command control, then the first present entry of JoinControls; null
  /// when none exists.
  /// </summary>
  internal static InControl.InputControl JoinControl(InControl.InputDevice device) {
    InControl.InputControlType right=device.DeviceStyle.RightCommandControl();
    if(right!=InControl.InputControlType.None&&device.HasControl(right))return device.GetControl(right);
    foreach(InControl.InputControlType type in JoinControls)if(device.HasControl(type))return device.GetControl(type);
    return null;
  }

  internal static void Sync(LocalSession session) {
    // A device the first player may not use is replaced by the Null device in both places.
    if(!PrimaryCanUse(session,session.Input.gameController)) {
      session.Input.gameController=InControl.InputDevice.Null;session.Primary.NativeController=InControl.InputDevice.Null;
    }
    foreach(PlayerSlot p in session.Slots)if(p.Index!=0&&p.Requested&&p.OwnsActions&&p.Device!=InControl.InputDevice.Null)CanPoll(session,p);
  }

  private static bool HasHeldBinding(HeroActions actions,InControl.InputDevice device) {
    foreach(InControl.PlayerAction action in actions.Actions)
      foreach(InControl.BindingSource binding in action.UnfilteredBindings)
        if(binding is InControl.DeviceBindingSource&&binding.GetState(device))return true;
    return false;
  }

  internal static bool CanPoll(LocalSession session,PlayerSlot p) {
    InControl.InputDevice device=p.Device;bool none=device==InControl.InputDevice.Null,connected=p.Connected;
    // A change in connection or device rebinds actions, clears queued input and, if a device
    // exists, demands neutral input first.
    if(p.ControllerAttached!=connected||p.Actions.Device!=device) {
      p.ControllerAttached=connected;p.ControllerNeedsNeutral=!none;p.Actions.Device=device;ClearOwnInput(p);
      if(!none)session.ReportFlow("input",connected?"controller restored to its reserved seat":"controller detached; seat kept available for reconnect",p.Index+1);
    }
    // Neutral is reached only when the join control is released and no bound device input is held.
    if(connected&&p.ControllerNeedsNeutral&&JoinControl(device)?.IsPressed!=true&&!HasHeldBinding(p.Actions,device))p.ControllerNeedsNeutral=false;
    return connected&&!p.ControllerNeedsNeutral;
  }
}

/// <summary>
/// Abstract damage settings; by default the multiplier is 1, diagnostics are off, nothing is
/// recorded, the source player is 0, and tags go straight to the target.
/// </summary>
internal abstract class DamageBackend {
  internal abstract bool Active{get;}
  internal abstract LocalSettings Settings{get;}
  internal abstract int Living{get;}
  internal virtual int DebugMultiplier=>1;
  internal virtual bool DiagnosticEnabled=>false;
  internal abstract bool Owned(object source);
  internal abstract bool Retired(object source);
  internal virtual void RecordCombat(string detail) {}
  internal virtual string TargetName(HealthManager target)=>target.GetType().Name;
  internal virtual int SourcePlayer(object source)=>0;
  internal virtual void AddTag(TagDamageTaker target,DamageTag tag,int amount)=>target.AddDamageTagToStack(tag,amount);
}
}
