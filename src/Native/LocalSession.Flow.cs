/*
 * Ties an item receptacle's inspect-then-ask sequence to the player whose routed activation
 * started it. Begin stores one Run per receptacle, capturing the session, seat, routing token,
 * current control version and whether the hero was free. Prepared then decides whether a question
 * is pending and writes the receptacle's expected control version. Callback wraps the native
 * question callback so it runs inside that seat's context, and only while the captured state still
 * matches. HoldCompletion, Cancel, BlocksTravel and CanTransferTalk read or end the same run, each
 * first checking its session and token.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GlobalEnums;
using InControl;
using Newtonsoft.Json;

namespace Cyrorix.Silksong.Native
{
    internal static class ReceptaclePrompts
    {
        /// <summary>
        /// ConditionalWeakTable entries do not keep their receptacle alive, and each receptacle
        /// maps to at most one run.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemReceptacle, Run> Runs = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemReceptacle, Run>();
        static readonly FieldAccess.InstanceField<HeroTalkAnimation, NPCControlBase> TalkSource = FieldAccess.Instance<HeroTalkAnimation, NPCControlBase>("sourceAnimNpc");
        static readonly FieldAccess.InstanceField<HeroTalkAnimation, bool> TalkControl = FieldAccess.Instance<HeroTalkAnimation, bool>("hasControl");
        static readonly FieldAccess.InstanceField<ItemReceptacle, bool> QuestionOpened = FieldAccess.Instance<ItemReceptacle, bool>("yesNoOpened");
        static readonly FieldAccess.InstanceField<InteractableBase, bool> Check = FieldAccess.Instance<InteractableBase, bool>("checkControlVersion");
        static readonly FieldAccess.InstanceField<InteractableBase, int> Version = FieldAccess.Instance<InteractableBase, int>("expectedControlVersion");
        static readonly FieldAccess.InstanceField<ItemReceptacle, bool> Skip = FieldAccess.Instance<ItemReceptacle, bool>("skipInspectOnUse");
        sealed class Run
        {
            internal readonly LocalSession Session; internal readonly ItemReceptacle Source; internal readonly PlayerSlot Player;
            internal readonly ActorPreparation Identity; internal readonly object Token; internal readonly int Before; internal readonly int TalkVersion; internal readonly bool Free, TalkOwned;
            internal readonly HeroTalkAnimation Talk;
            internal bool Pending, Delivered, Cancelled, InspectionEnded;
            /// <summary>
            /// Before is the global control version at the start. TalkOwned holds only if the
            /// seat's talk animation is sourced from this receptacle and has control. Free means
            /// the hero has neither relinquished control nor been control-locked.
            /// </summary>
            internal Run(LocalSession s, ItemReceptacle source, PlayerSlot p, object token) { Session = s; Source = source; Player = p; Token = token; Identity = new ActorPreparation(s, p); Before = HeroController.ControlVersion; Talk = p.Talk; TalkVersion = p.Hero.AnimationControlVersion; TalkOwned = !(Talk is null) && ReferenceEquals(TalkSource.Get(Talk), source) && TalkControl.Get(Talk); Free = !p.Hero.controlReqlinquished && !p.Hero.IsBlocked(HeroLockStates.ControlLocked); }
            /// <summary>
            /// The run must still be the table's entry for its receptacle, under the same active
            /// session, seat identity and routing token. Current additionally asks routing whether
            /// the activation is still live for this player.
            /// </summary>
            internal bool Identical => LocalSession.Active == Session && Identity.Current && Runs.TryGetValue(Source, out Run a) && ReferenceEquals(a, this) && Session.InteractionRouting.Token(Source) == Token;
            internal bool Current => Identical && Session.InteractionRouting.CurrentActivation(Source, Token, Player);
            /// <summary>
            /// When the player is the current context it logs the live global control version;
            /// otherwise it logs the seat's saved ControlVersion.
            /// </summary>
            internal void Log(string phase) => Session.Trace?.Record("interaction", "item-handoff " + phase + " pending=" + Pending + " delivered=" + Delivered + " cancelled=" + Cancelled + " request=" + Session.InteractionRouting.Version + " capturedControl=" + Before + " currentControl=" + (Session.Context.Current == Player ? HeroController.ControlVersion : Player.ControlVersion), Player.Index + 1);
        }
        internal static bool CanTransferTalk(LocalSession s, ItemReceptacle source, PlayerSlot p)
        {
            // Every check must pass, including that the hero's animation control version has not
            // changed since the run began.
            if (!Runs.TryGetValue(source, out Run a) || !a.Current || !ReferenceEquals(a.Session, s) || !ReferenceEquals(a.Player, p) || !a.TalkOwned || !ReferenceEquals(p.Talk, a.Talk) || a.Talk is null || !ReferenceEquals(TalkSource.Get(a.Talk), source) || !TalkControl.Get(a.Talk) || a.TalkVersion != p.Hero.AnimationControlVersion) return false;
            return true;
        }
        internal static void Begin(LocalSession s, ItemReceptacle source)
        {
            PlayerSlot p = s.InteractionRouting.BoundFor(source); object token = s.InteractionRouting.Token(source);
            // Nothing is recorded unless routing names both a player and a token, no target
            // selection is running, that player is the current context, and the activation is
            // live.
            if (p == null || token == null || s.Context.IsTargetSelection || !ReferenceEquals(s.Context.Current, p) || !s.InteractionRouting.CurrentActivation(source, token, p)) return;
            Runs.Remove(source); // Ensures every callback from its possible earlier reinspection is stale.
            // ConditionalWeakTable.Add throws on an existing key, so it relies on the Remove
            // above.
            Runs.Add(source, new Run(s, source, p, token));
        }
        internal static void Prepared(ItemReceptacle source, bool hasItem)
        {
            if (!Runs.TryGetValue(source, out Run a) || !a.Current) return;
            // A question is pending only when an item is present and the receptacle does not skip
            // inspection on use.
            a.Pending = hasItem && !Skip.Get(source);
            Check.Set(source, true);
            // This matches the check in Callback: with Before at 7 and a free hero, the expected
            // version is 8, and the callback proceeds only while the global version is exactly 8.
            Version.Set(source, a.Free ? a.Before + 1 : a.Before);
            a.Log(hasItem ? "inspection awaiting question" : "inspection without item");
        }
        internal static bool HoldCompletion(LocalSession s, InteractableBase source)
        {
            // Returns true only for this session's live, uncancelled pending run with a matching
            // token.
            if (!(source is ItemReceptacle receptacle) || !Runs.TryGetValue(receptacle, out Run r) || !ReferenceEquals(r.Session, s) || !r.Identity.Current || s.InteractionRouting.Token(source) != r.Token || !r.Pending || r.Cancelled) return false;
            // Cancel later copies this flag into the receptacle's yesNoOpened field.
            r.InspectionEnded = true;
            return true;
        }
        /// <summary>
        /// Travel is blocked by receptacle unlocks, or while the active routed source is a
        /// receptacle whose run belongs to this session, is current and is not cancelled.
        /// </summary>
        internal static bool BlocksTravel(LocalSession s) => ReceptacleUnlocks.Blocks(s) || s.InteractionRouting?.ActiveSource is ItemReceptacle r && Runs.TryGetValue(r, out Run a) && ReferenceEquals(a.Session, s) && a.Current && !a.Cancelled;
        internal static System.Action Callback(ItemReceptacle source, System.Action callback)
        {
            // Without a pending run, the native callback is handed back unchanged.
            if (!Runs.TryGetValue(source, out Run run) || !run.Pending) return callback;
            return () =>
            {
                if (run.Delivered || run.Cancelled) return;
                // A stale run cancels its activation only while it is still the stored run with
                // the same token, so a newer run's activation is left alone.
                if (!run.Current) { run.Log("rejected unavailable or obsolete callback"); if (run.Identical) run.Session.InteractionRouting.CancelActivation(run.Token); return; }
                // The checks and the callback run with the run's player entered as the context for
                // the using block.
                using (NativeContext.Lease owner = run.Session.Context.Enter(run.Player, false))
                {
                    // The control version must be exactly Before + 1, the hero must have been
                    // free, and the hero must not be locked now; otherwise a newer owner has taken
                    // control.
                    if (!run.Free || HeroController.ControlVersion != run.Before + 1 || run.Player.Hero.IsBlocked(HeroLockStates.ControlLocked)) { run.Log("cancelled after newer control owner"); run.Session.InteractionRouting.CancelActivation(run.Token); return; }
                    // The flags are set before invoking, so a re-entrant call returns at the first
                    // check.
                    run.Delivered = true; run.Pending = false; run.Log("opening owned question");
                    // The failure is reported to routing against this token and then rethrown.
                    try { callback(); } catch (Exception e) { run.Session.InteractionRouting.Failed(run.Token, e); throw; }
                }
            };
        }
        internal static void Cancel(LocalSession s, InteractableBase source)
        {
            if (!(source is ItemReceptacle r) || !Runs.TryGetValue(r, out Run a) || !ReferenceEquals(a.Session, s) || !a.Identity.Current || s.InteractionRouting.Token(source) != a.Token) return;
            // The receptacle's question-opened field is set to whether inspection had already
            // ended when its completion was held.
            a.Cancelled = true; a.Pending = false; QuestionOpened.Set(r, a.InspectionEnded); a.Log("cancelled exact activation");
        }
    }
}
