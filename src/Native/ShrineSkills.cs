/*
 * Copies a shrine skill that the current player unlocks to the other seats, and lifts a shrine's
 * full-black fade once nobody holds it. When the shrine's "Auto Equip" state runs for the current
 * player, Record queues a Grant for each other requested seat. Tick later equips each queued skill
 * inside that seat's context if the seat's crest has an empty required slot. ObserveFade records a
 * Blackout when "Fade Pause" fades to opaque, and Tick fades back in after half a second of
 * ordinary play without a live owner. Clear drops both the fade record and the queue.
 */
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Cyrorix.Silksong.Core;
using System.Linq;
using UnityEngine;
using TeamCherry.Cinematics;
using TeamCherry.Localization;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Cyrorix.Silksong.Native
{
    internal sealed class ShrineSkills
    {
        private readonly LocalSession session;
        private Blackout blackout;
        /// <summary>
        /// Pending copies, each keyed by seat, the seat's PlayerData object at queue time, and the
        /// skill.
        /// </summary>
        private readonly List<Grant> grants = new List<Grant>();
        internal ShrineSkills(LocalSession session) { this.session = session; }
        internal static bool Matches(string source, string machine, string state, string expectedState)
        { return source == "Shrine Weaver Ability" && machine == "Inspection" && state == expectedState; }
        /// <summary>
        /// Returns the acting player only when the session is bound with at least two players,
        /// state is current, no target selection runs, the action's FSM is the shrine in the named
        /// and currently active state, its scene is the active scene, and the routed player is the
        /// context player (or the primary when none).
        /// </summary>
        private PlayerSlot Initiator(FsmStateAction action, string state)
        {
            if (!session.Bound || session.Count < 2 || !session.NativeStateCurrent || session.Context.IsTargetSelection) return null;
            HutongGames.PlayMaker.Fsm fsm = action.Fsm; if (fsm == null || !fsm.GameObject || !Matches(fsm.GameObjectName, fsm.Name, action.State?.Name, state) ||
              !ReferenceEquals(fsm.ActiveState, action.State) || fsm.GameObject.scene.handle != SceneManager.GetActiveScene().handle) return null;
            PlayerSlot player = session.InteractionRouting.BoundFor(fsm);
            if (player == null || !ReferenceEquals(session.Context.Current ?? session.Primary, player)) return null;
            return player;
        }
        internal void Record(ToolItemSkill skill, FsmStateAction action)
        {
            PlayerSlot initiator = Initiator(action, "Auto Equip");
            // A skill that is already unlocked queues nothing, so only the first unlock spreads to
            // the other seats.
            if (initiator == null || !skill || skill.IsUnlocked) return;
            // The duplicate test includes Data, so a seat whose PlayerData object was replaced can
            // be queued again.
            foreach (PlayerSlot seat in session.Slots)
                if (!ReferenceEquals(seat, initiator) && seat.Requested && seat.Data != null &&
                    !grants.Exists(g => ReferenceEquals(g.Player, seat) && ReferenceEquals(g.Data, seat.Data) && ReferenceEquals(g.Skill, skill)))
                    grants.Add(new Grant(skill, seat));
            session.TryReportFlow("shrine-skill", "native auto-equip started for " + skill.name, initiator.Index + 1);
        }
        /// <summary>
        /// Checks only the first slot that EquipmentEdit.Required accepts. A missing saved entry
        /// reads as default SlotData; for example, with two slots, the second required, and one
        /// saved entry, index 1 uses default data, which has no equipped tool. Returns false when
        /// no slot is required.
        /// </summary>
        internal static bool EmptyNeutralSkillSlot(ToolCrest.SlotInfo[] slots, List<ToolCrestsData.SlotData> saved)
        {
            for (int i = 0; i < slots.Length; ++i)
                if (EquipmentEdit.Required(slots[i]))
                {
                    ToolCrestsData.SlotData data = saved != null && i < saved.Count ? saved[i] : default(ToolCrestsData.SlotData);
                    return EquipmentEdit.SlotUnlocked(slots[i], data) && string.IsNullOrEmpty(data.EquippedTool);
                }
            return false;
        }
        internal void ObserveFade(Color end, FsmStateAction action)
        {
            // Cleared first, so a fade that fails any check below leaves no earlier record behind.
            blackout = null;
            if (end.a < 0.995f || !(action is ScreenFader)) return;
            PlayerSlot initiator = Initiator(action, "Fade Pause"); if (initiator == null) return;
            Func<bool> request = session.InteractionRouting.MenuWitness(initiator); if (request == null) return;
            // Storing the room handle, scene load and fader FSM lets SameFade notice when any of
            // them is replaced.
            blackout = new Blackout(session, action.Fsm, initiator, request, SceneManager.GetActiveScene().handle);
            session.TryReportFlow("shrine-skill", "native shrine faded to black", initiator.Index + 1);
        }
        private bool SameFade(Blackout run)
        {
            // A change of fader, room or scene load, a transition in progress, or a fader state
            // outside these three all end the record.
            bool current = run.Fader && ReferenceEquals(session.Manager.screenFader_fsm, run.Fader) && run.Room == SceneManager.GetActiveScene().handle &&
              ReferenceEquals(session.Manager.LastSceneLoad, run.Load) && !session.Manager.IsInSceneTransition &&
              (run.Fader.Fsm.ActiveStateName == "Custom Fade" || run.Fader.Fsm.ActiveStateName == "Instant" || run.Fader.Fsm.ActiveStateName == "Idle");
            FsmColor end = current ? run.Fader.FsmVariables.FindFsmColor("End Colour") : null;
            return end != null && end.Value.a >= 0.995f;
        }
        private static bool HasShrineOwner(Blackout run)
        {
            return run.Actor.Current && run.Request() && run.Owner.Connected && !run.Owner.Down && !run.Owner.Suspended && run.Owner.Data.health > 0 &&
              run.Machine.Owner && run.Machine.Owner.isActiveAndEnabled;
        }
        internal bool Protects(PlayerSlot player)
        { Blackout run = blackout; return run != null && session.IsCurrent(player) && SameFade(run) && ScreenFaderState.Alpha >= .98f && (HasShrineOwner(run) || run.Abandoned < .5f); }
        internal void Tick(float delta)
        {
            Blackout run = blackout;
            if (run != null)
            {
                // A live owner resets the timer, so only an unbroken run of abandonment can clear
                // the fade.
                if (!SameFade(run)) blackout = null;
                else if (HasShrineOwner(run)) run.Abandoned = 0;
                else if (session.RoomReady && session.Manager.GameState == GlobalEnums.GameState.PLAYING && !session.Manager.isPaused && !session.PanelOpen &&
                  !session.Inventory.Active && HutongGames.PlayMaker.FsmExecutionStack.StackCount == 0 && !UiMessages.BlocksTravel(session) &&
                  !NativeCinematics.Any(session) && !CinematicRestoration.AnyActive(session) && PartyMath.Finite(delta) && delta > 0)
                {
                    // Each frame adds at most 0.1 s: five frames of 0.2 s reach 0.5 and clear,
                    // while one long frame cannot.
                    run.Abandoned += Math.Min(delta, .1f);
                    if (run.Abandoned >= .5f && ScreenFaderState.Alpha >= .98f)
                    { blackout = null; session.TryReportFlow("shrine-skill", "cleared the abandoned shrine fade", run.Owner.Index + 1); ScreenFaderUtils.Fade(ScreenFaderUtils.GetColour(), Color.clear, .25f); if (GameCameras.SilentInstance) GameCameras.SilentInstance.HUDIn(); }
                }
            }
            // Grants wait while any player context is open, or any menu, pause, inventory or
            // sequence blocks play.
            if (grants.Count == 0 || !session.RoomReady || session.Context.Current != null || session.Manager.isPaused || session.PanelOpen ||
              session.Inventory.Active || session.Sequences.BlocksInventory || !session.NativeIdentityCurrent) return;
            // Iterates a copy because the loop removes grants.
            foreach (Grant grant in grants.ToArray())
            {
                if (!ReferenceEquals(LocalSession.Active, session) || !session.RoomReady) break;
                // Grants are dropped for seats that left, whose PlayerData changed, or whose skill
                // object is gone.
                PlayerSlot player = grant.Player; if (!player.Requested || !ReferenceEquals(player.Data, grant.Data) || !grant.Skill) { grants.Remove(grant); continue; }
                // An unavailable player or a hidden skill keeps the grant for a later frame.
                if (!grant.Skill.IsUnlockedNotHidden || !player.Ready || player.Down || player.Suspended || player.Data.health <= 0 || !session.IsCurrent(player)) continue;
                ActorPreparation actor = new ActorPreparation(session, player); using (NativeContext.Lease ignored = session.Context.Enter(player))
                {
                    if (!actor.Current || !session.NativeIdentityCurrent) continue; ToolCrest crest = ToolItemManager.GetCrestByName(player.Data.CurrentCrestID); if (!crest) continue;
                    // Removed before the slot check, so each grant gets one attempt; if the slot
                    // is occupied, the skill is not equipped and not retried.
                    var saved = player.Data.ToolEquips.GetData(crest.name).Slots; grants.Remove(grant);
                    if (!EmptyNeutralSkillSlot(crest.Slots, saved)) continue;
                    ToolItemManager.AutoEquip(grant.Skill); if (actor.Current) session.TryReportFlow("shrine-skill", "equipped " + grant.Skill.name + " in the empty native skill slot", player.Index + 1); }
            }
        }
        internal void Unloading() { blackout = null; }
        internal void Clear() { blackout = null; grants.Clear(); }
        private sealed class Grant { internal readonly ToolItemSkill Skill; internal readonly PlayerSlot Player; internal readonly PlayerData Data; internal Grant(ToolItemSkill skill, PlayerSlot player) { Skill = skill; Player = player; Data = player.Data; } }
        /// <summary>
        /// Abandoned counts seconds of eligible play with no live owner.
        /// </summary>
        private sealed class Blackout { internal readonly HutongGames.PlayMaker.Fsm Machine; internal readonly PlayerSlot Owner; internal readonly ActorPreparation Actor; internal readonly Func<bool> Request; internal readonly int Room; internal readonly SceneLoad Load; internal readonly PlayMakerFSM Fader; internal float Abandoned;
            internal Blackout(LocalSession s, HutongGames.PlayMaker.Fsm machine, PlayerSlot p, Func<bool> request, int room) { Machine = machine; Owner = p; Actor = new ActorPreparation(s, p); Request = request; Room = room; Load = s.Manager.LastSceneLoad; Fader = s.Manager.screenFader_fsm; } }
    }

}
