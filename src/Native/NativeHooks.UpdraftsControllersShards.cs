/*
 * Lets several local players share wind updrafts, game controllers and shell shards through
 * Harmony hooks on the game's input, PlayMaker and currency code. When a PlayMaker updraft action
 * fires during a session of two or more players, RouteAuthoredWind records its trigger collider as
 * a wind volume per session in Winds. TickUpdraftVolumes then pushes each volume's speed onto
 * every player's hero, and ClearUpdraftVolumes undoes any updraft entries still counted when the
 * session's wind state is dropped. The controller hooks gate device detection, the primary
 * InputHandler and per-slot action polling by the bound session's slot ownership. The shard prefix
 * replaces the native currency change so shards go through PartyShards while the on-screen counter
 * follows the primary's total.
 */
using BepInEx;
using HarmonyLib;
using HutongGames.PlayMaker;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Cyrorix.Silksong.Native
{
    internal sealed partial class NativeHooks : IDisposable
    {
        /// <summary>
        /// Picks the single trigger collider that stands for one authored updraft and stores it in
        /// the room keyed by its Fsm. With a tracked region it is resolved from the variable's
        /// value, then by variable name, then by a child of that name; it must be a real descendant
        /// distinct from the machine's own object. With exactly one trigger on the region that
        /// trigger wins; otherwise the one trigger touching body wins, so two triggers with both
        /// touching, or a null body, yield no volume.
        /// </summary>
        private static bool RegisterWind(LocalSession session, WindRoom room,
            PlayMakerFSM machine, float speed, Collider2D body)
        {
            var tracked = TrackedWindRegion(machine.Fsm);
            var region = machine.gameObject;
            if (tracked != null)
            {
                GameObject child = tracked.Value;
                if (!child)
                    child = machine.Fsm.Variables?.FindFsmGameObject(
                        tracked.Name)?.Value;
                if (!child)
                    child = machine.transform.Find(tracked.Name)?.gameObject;
                if (!child || child == region ||
                    !child.transform.IsChildOf(machine.transform))
                    return false;
                region = child;
            }

            Collider2D selected = null;
            Collider2D touching = null;
            int triggers = 0;
            int touches = 0;
            foreach (var collider in region.GetComponents<Collider2D>())
            {
                if (!collider || !collider.isTrigger)
                    continue;
                ++triggers;
                selected = collider;
                if (body &&
                    (collider.IsTouching(body) ||
                     WindOverlap(collider, body)))
                {
                    ++touches;
                    touching = collider;
                }
            }
            if (triggers != 1)
                selected = touches == 1 ? touching : null;
            if (!selected)
                return false;

            room.Volumes.Add(machine.Fsm, new WindVolume(machine, selected)
            {
                Speed = speed,
                TracksChild = tracked != null
            });
            session.TryReportFlow("updraft", "registered " +
                machine.gameObject.name + "/" + machine.Fsm.Name +
                " sensor=" + region.name + " speed=" +
                speed, 0);
            return true;
        }

        private static bool RememberWind(LocalSession session, Fsm fsm,
            Collider2D body, float speed)
        {
            // The FSM must be live, in the session's current room scene, and pass both
            // UpdraftAuthored checks before anything is stored.
            if (!fsm.Owner || fsm.Owner.gameObject.scene.handle != session.RoomHandle ||
                !UpdraftAuthored(fsm, false) || !UpdraftAuthored(fsm, true))
                return false;
            var room = Winds.GetOrCreateValue(session);
            // An already known volume only refreshes its speed, and an invalid new speed leaves
            // the old one in place.
            if (room.Volumes.TryGetValue(fsm, out var retained))
            {
                if (WindSpeedValid(speed))
                    retained.Speed = speed;
                return true;
            }
            if (!WindSpeedValid(speed))
                return false;

            // Only the PlayMakerFSM component that owns this exact Fsm instance can be registered;
            // other machines on the same object are passed over.
            foreach (var machine in fsm.Owner.GetComponents<PlayMakerFSM>())
                if (machine &&
                    ReferenceEquals(machine.Fsm, fsm))
                    return RegisterWind(session, room, machine, speed,
                        body);
            return false;
        }

        private static bool RouteAuthoredWind(LocalSession session,
            UpdraftContact contact, string method, object[] args)
        {
            // Acts only while the PlayMaker action calling the given hero method is executing, so
            // direct calls from mod code fall through with false.
            var action = FsmOrigins.ExecutingAction;
            if (action == null || UpdraftMethod(action) != method ||
                action.Fsm == null)
                return false;

            if (Winds.TryGetValue(session, out var audited))
            {
                // While TickUpdraftVolumes is running it calls EnterUpdraft and ExitUpdraft
                // itself; returning false here keeps those calls from being re-recorded.
                if (audited.Syncing)
                    return false;
                // A volume already recorded is reported as handled on every call, taking the
                // latest valid EnterUpdraft speed.
                if (audited.Volumes.TryGetValue(action.Fsm, out var retained))
                {
                    if (method == "EnterUpdraft" && args is { Length: 1 } &&
                        args[0] is float remembered &&
                        WindSpeedValid(remembered))
                        retained.Speed = remembered;
                    return true;
                }
            }
            if (session.Count < 2)
                return false;
            // Tracked-region updrafts are remembered with no body, so RegisterWind accepts them
            // only when the region has exactly one trigger.
            if (TrackedWindRegion(action.Fsm) != null)
            {
                if (method == "EnterUpdraft" && args is { Length: 1 } &&
                    args[0] is float child)
                    return RememberWind(session, action.Fsm, null,
                        child);
                return false;
            }
            if (method != "EnterUpdraft" || args is not { Length: 1 } ||
                args[0] is not float speed)
                return false;
            var collider = action.Fsm.TriggerCollider2D;
            // Covers both a missing collider and a Unity object that has been destroyed.
            if (collider == null || !collider)
                return false;
            // The trigger counts as proved when the supplied contact matches this action and
            // collider, or when the collider resolves to a player slot whose steam body it is.
            bool proved = contact != null &&
                contact.Matches(session, action.Fsm, action) &&
                ReferenceEquals(contact.Collider, collider);
            if (!proved)
            {
                var slot = session.Resolve(collider);
                proved = slot != null && ContactAllowed(session, slot) &&
                    SteamBodyCollider(slot, collider);
            }
            return proved &&
                RememberWind(session, action.Fsm, collider, speed);
        }

        private static Fsm WindGraph(HeroController hero)
        {
            // Returns null when the hero has no wind machine, and callers then skip that hero.
            var machine = WindMachine.Get(hero);
            return machine ? WindFsm.Get(machine) : null;
        }

        /// <summary>
        /// Runs once per update for the session, reconciling each player's updraft state with the
        /// recorded volumes.
        /// </summary>
        internal static void TickUpdraftVolumes(LocalSession session)
        {
            if (!session.GameplayAllowed)
                return;

            // A room is created here only with two or more players; a single player with no
            // existing room does nothing.
            var room = Winds.TryGetValue(session, out var current)
                ? current
                : session.Count >= 2
                    ? Winds.GetOrCreateValue(session)
                    : null;
            if (room == null || room.Syncing)
                return;

            // The flag is reset in finally, so an exception in one slot cannot leave
            // RouteAuthoredWind ignoring updrafts for the rest of the session.
            room.Syncing = true;
            try
            {
                if (session.Count > 1)
                    DiscoverWind(session, room);
                foreach (var slot in session.Slots)
                {
                    // Stops the loop if the session was replaced or shut down mid-tick, and
                    // abandons the tick entirely if the room stops being ready.
                    if (!ReferenceEquals(LocalSession.Active, session) ||
                        !session.AcceptsNewWork)
                        break;
                    if (!session.RoomReady)
                        return;
                    var actor = room.Actors[slot.Index];
                    // An actor whose body is no longer current is discarded so a fresh one is
                    // built for the new body.
                    if (actor != null && !actor.Body.Current)
                        actor = room.Actors[slot.Index] = null;
                    if (!slot.Ready || !slot.Connected ||
                        !ContactAllowed(session, slot))
                        continue;
                    var machine = WindGraph(slot.Hero);
                    if (machine == null)
                        continue;
                    // A native entry counts as seen when the hero's diagnostic source is a
                    // recorded volume and its updraft count is above zero.
                    bool steam = WindDiagnostics.TryGetValue(
                        slot.Hero, out var diagnostic) &&
                        diagnostic.NativeSource != null &&
                        room.Volumes.ContainsKey(diagnostic.NativeSource) &&
                        WindCount.Get(slot.Hero) > 0;
                    float speed = 0f;
                    if (room.Volumes.Count > 0)
                    {
                        var body = slot.Hero.GetComponent<Collider2D>();
                        var herobox = SteamHeroBox.Get(slot.Hero);
                        var steambox = herobox
                            ? herobox.GetComponent<Collider2D>()
                            : null;
                        // The strongest volume wins: a body inside volumes of speed 6 and 9 gets
                        // 9, and either the hero collider or its steam hero box counts as inside.
                        foreach (var volume in room.Volumes.Values)
                            if (volume.Contains(body) || volume.Contains(steambox))
                                speed = Math.Max(speed, volume.Speed);
                    }
                    // Heroes with no wind, no actor, no native entry, no count and no rising state
                    // are skipped without building an actor.
                    if (speed <= 0f && actor == null && !steam &&
                        WindCount.Get(slot.Hero) <= 0 &&
                        machine.ActiveStateName != "Updraft Rise")
                        continue;
                    actor ??= room.Actors[slot.Index] =
                        new WindActor(session, slot);
                    // The lease makes this slot the current context for the hero calls below; the
                    // checks after it skip the slot if that switch did not take.
                    using var lease = session.Context.Enter(slot);
                    if (!actor.Body.Current ||
                        !session.Context.CurrentIdentity ||
                        !ReferenceEquals(session.Context.Current, slot))
                        continue;

                    var hero = slot.Hero;
                    var value = machine.Variables
                        .FindFsmFloat("Target Updraft Speed");
                    if (value == null)
                        continue;
                    // After a native entry the source is cleared so it is handled once; if the
                    // actor had already entered and the count is above one, one is taken off so
                    // the same actor is not counted twice.
                    if (steam)
                    {
                        diagnostic.NativeSource = null;
                        if (actor.Entered &&
                            WindCount.Get(hero) > 1)
                            WindCount.Set(hero, WindCount.Get(hero) - 1);
                        actor.Entered = true;
                    }

                    if (WindSpeedValid(speed))
                    {
                        actor.ExitSent = false;
                        // EnterUpdraft is sent only on the first entry or when the count has
                        // fallen to zero, not every tick; later ticks only refresh the target
                        // speed.
                        if (!actor.Entered ||
                            WindCount.Get(hero) <= 0)
                        {
                            actor.Entered = true;
                            hero.EnterUpdraft(speed);
                        }
                        if (actor.Body.Current)
                            value.Value = speed;
                        continue;
                    }

                    // Leaving the wind sends ExitUpdraft once; ExitSent stops a repeat when the
                    // hero is still rising with a zero count.
                    if (actor.Entered)
                    {
                        actor.Entered = false;
                        actor.ExitSent = true;
                        hero.ExitUpdraft();
                    }
                    else if (!actor.ExitSent &&
                        WindCount.Get(hero) == 0 &&
                        machine.ActiveStateName == "Updraft Rise")
                    {
                        actor.ExitSent = true;
                        hero.ExitUpdraft();
                    }
                    // The rest runs only when no updraft still counts for this hero, and zeroes
                    // the target speed.
                    if (!actor.Body.Current || WindCount.Get(hero) > 0)
                        continue;
                    value.Value = 0f;
                    // A hero still in the rising state gets gravity back unless a cutscene, a
                    // transition or a gravity lock holds it; once it has left that state its actor
                    // is dropped.
                    if (machine.ActiveStateName == "Updraft Rise" &&
                        hero.cState != null &&
                        !hero.cState.isInCutsceneMovement &&
                        !hero.cState.transitioning &&
                        !hero.IsBlocked(GlobalEnums.HeroLockStates.GravityLocked))
                        hero.AffectedByGravity(true);
                    else if (machine.ActiveStateName != "Updraft Rise")
                        room.Actors[slot.Index] = null;
                }
            }
            finally
            {
                room.Syncing = false;
            }
        }

        internal static void ClearUpdraftVolumes(LocalSession session)
        {
            // The room is removed before heroes are touched, so later ticks start from nothing.
            if (!Winds.TryGetValue(session, out var room))
                return;
            Winds.Remove(session);
            foreach (var actor in room.Actors)
            {
                if (actor is not { Entered: true } || !actor.Body.Current ||
                    !actor.Player.Hero)
                    continue;
                var hero = actor.Player.Hero;
                // Each entered actor gives back one count, floored at zero: a count of 2 leaves 1
                // and the hero stays in updraft, while 1 or 0 leaves 0 and clears inUpdraft.
                int remaining = Math.Max(0, WindCount.Get(hero) - 1);
                WindCount.Set(hero, remaining);
                hero.cState.inUpdraft = remaining > 0;
            }
        }

        /// <summary>
        /// Hooks InControl's legacy joystick manager and the game's InputHandler and
        /// PlayerActionSet, so device detection, primary controller handling and action polling
        /// follow the party's controller ownership.
        /// </summary>
        private void InstallPartyControllers()
        {
            Named(typeof(InControl.UnityInputDeviceManager), "QueryJoystickInfo",
                "LegacyScanPrefix");
            foreach (string name in new[] { "Update", "ReloadDevices" })
            {
                var method = typeof(InControl.UnityInputDeviceManager).GetMethod(
                    name, System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.DeclaredOnly);
                // The transpiler is applied to both Update and ReloadDevices, found only among
                // methods declared on the manager itself.
                Patch(method, null, null, null, "LegacyRefreshTranspiler");
            }
            Named(typeof(InControl.UnityInputDeviceManager), "DetectJoystickDevice",
                "LegacyRealPort");
            foreach (string name in new[] {
                "ControllerAttached", "ControllerActivated" })
                Named(typeof(InputHandler), name, "PrimaryControllerPrefix");
            Named(typeof(InputHandler), "SetActiveGamepadType", "PrimaryPadTypePrefix");
            Named(typeof(InputHandler), "MapControllerButtons", "PrimaryButtonMapPrefix");
            Named(typeof(InControl.PlayerActionSet), "Update", "OwnedActionPoll",
                "OwnedActionSample");
        }

        private static void LegacyScanPrefix(
            InControl.UnityInputDeviceManager __instance)
        {
            // Lets PartyControllers inspect the manager before each joystick query.
            PartyControllers.BeforeLegacyScan(__instance);
        }

        private static bool LegacyRealPort(string unityJoystickName)
        {
            // Returning false skips native detection, so while a session is bound only ports with
            // a non-empty joystick name become devices.
            return LocalSession.Active is not { Bound: true } ||
                unityJoystickName != null && unityJoystickName.Length > 0;
        }

        private static IEnumerable<CodeInstruction> LegacyRefreshTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var native = typeof(InControl.UnityInputDeviceManager).GetMethod(
                "DetachDevices", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);
            int rewrites = 0;
            foreach (var instruction in instructions)
            {
                // Each call to the native detach becomes a static call to RefreshLegacyPorts; the
                // manager already on the stack becomes its argument, and copying the instruction
                // keeps its labels and blocks.
                if (instruction.Calls(native))
                {
                    ++rewrites;
                    yield return new CodeInstruction(instruction)
                    {
                        opcode = OpCodes.Call,
                        operand = Callback("RefreshLegacyPorts")
                    };
                    continue;
                }
                yield return instruction;
            }
            // The check runs when Harmony enumerates the rewritten body, so a method holding no
            // detach call, or more than one, fails to patch instead of running with the wrong
            // routing.
            if (rewrites != 1)
                throw new InvalidOperationException(
                    "The native legacy joystick refresh changed.");
        }

        private static void RefreshLegacyPorts(
            InControl.UnityInputDeviceManager manager)
        {
            PartyControllers.DetachChangedLegacyPorts(manager);
        }

        private static bool PrimaryControllerPrefix(InputHandler __instance,
            InControl.InputDevice inputDevice)
        {
            var session = LocalSession.Active;
            // Only the bound session's own InputHandler is gated; it may attach or activate a
            // device only when PartyControllers lets the primary use it.
            return session is not { Bound: true } ||
                !ReferenceEquals(__instance, session.Input) ||
                PartyControllers.PrimaryCanUse(session, inputDevice);
        }

        private static bool PrimaryPadTypePrefix(InputHandler __instance,
            InControl.InputDevice __0)
        {
            var session = LocalSession.Active;
            // The pad type changes only when the button-map rule allows it and the primary may use
            // the device passed as the first argument.
            return session is not { Bound: true } ||
                !ReferenceEquals(session.Input, __instance) ||
                (PrimaryButtonMapPrefix(__instance) &&
                    PartyControllers.PrimaryCanUse(session, __0));
        }

        private static bool PrimaryButtonMapPrefix(InputHandler __instance)
        {
            var session = LocalSession.Active;
            // Remapping is allowed only while the handler still holds the primary's actions and no
            // target selection is running.
            return session is not { Bound: true } ||
                !ReferenceEquals(session.Input, __instance) ||
                (ReferenceEquals(session.Primary.Actions,
                        __instance.inputActions) &&
                    !session.Context.IsTargetSelection);
        }

        private static bool OwnedActionPoll(InControl.PlayerActionSet __instance)
        {
            var session = LocalSession.Active;
            if (session is not { Bound: true })
                return true;
            // The primary's action set always polls, and each poll also refreshes the lobby's view
            // of it.
            if (ReferenceEquals(session.Primary.Actions, __instance))
                session.Lobby?.RefreshPrimary(__instance);
            foreach (var slot in session.Slots)
            {
                // For a requested slot other than slot 0 that owns this action set,
                // PartyControllers decides whether native polling runs; unowned sets poll as
                // usual.
                if (slot.Index != 0 && slot.Requested &&
                    ReferenceEquals(slot.Actions, __instance))
                    return PartyControllers.CanPoll(session, slot);
            }
            return true;
        }

        private static void OwnedActionSample(InControl.PlayerActionSet __instance,
            bool __runOriginal)
        {
            var session = LocalSession.Active;
            // Runs only after a real poll, so a poll skipped by OwnedActionPoll never feeds nail
            // input.
            if (!__runOriginal || session is not { Bound: true } ||
                __instance is not HeroActions actions)
                return;
            foreach (var slot in session.Slots)
            {
                // The first requested, ready slot that owns these actions and is current receives
                // the attack sample; the loop stops there.
                if (slot.Requested && slot.Ready &&
                    ReferenceEquals(slot.Actions, actions) &&
                    session.IsCurrent(slot))
                {
                    ObserveNailInput(session, slot, actions.Attack);
                    return;
                }
            }
        }

        private static void ToolShardNoticePostfix(bool __runOriginal)
        {
            var session = NativeSession();
            if (!__runOriginal || session is not { Bound: true } ||
                session.Context.IsTargetSelection ||
                !SharedWeakness.RequestedParty(session))
                return;
            // The notice goes to the current slot, falling back to the primary, and is skipped for
            // players not requested, not ready or down.
            var result = session.Context.Current ?? session.Primary;
            if (!result.Requested || !result.Ready || result.Down)
                return;
            // The notice holds the player's handle and an unscaled-time deadline 2.25 seconds
            // ahead, so at time 10 it lasts until 12.25 even while the game is paused or slowed.
            result.ToolShardNotice = (result.Handle,
                Time.unscaledTime + 2.25f);
        }

        private static bool ShardCurrencyPrefix(int amount, CurrencyType type,
            bool showCounter)
        {
            var session = LocalSession.Active;
            if (type != CurrencyType.Shard || session is not { Bound: true } ||
                !SharedWeakness.RequestedParty(session))
                return true;
            // A zero change is dropped, and native code never runs for party shards because every
            // branch below returns false.
            if (amount == 0)
                return false;
            var actor = session.Context.IsTargetSelection
                ? session.Primary
                : session.Context.Current ?? session.Primary;
            int cap = GlobalSettings.Gameplay.GetCurrencyCap(type);
            // A spend by a non-primary player changes that player's shards alone and leaves the
            // counter untouched.
            if (amount < 0 && actor != session.Primary)
            {
                PartyShards.Apply(session, actor, amount, cap);
                return false;
            }
            // The primary's total is read in the primary's context before and after Apply; going
            // from 100 to 130 shows +30 and from 100 to 80 shows -20, and a change that leaves it
            // unchanged shows nothing.
            using var lease = session.Context.Enter(session.Primary);
            int oldTotal = session.Primary.Data.ShellShards;
            CurrencyCounter.RefreshStartCount(type);
            PartyShards.Apply(session, actor, amount, cap);
            int delta = session.Primary.Data.ShellShards - oldTotal;
            if (showCounter && delta != 0)
            {
                if (delta > 0)
                    CurrencyCounter.Add(delta, type);
                else
                    CurrencyCounter.Take(-delta, type);
            }
            return false;
        }
    }
}
