/*
 * Records, per session, which player took hero control in the closing state of an NPC's Dialogue
 * FSM, so the conversation and the later control release can be tied to that player. Observe
 * recognises the control call and calls Remember, which stores a Take in a per-player array and a
 * Conversation keyed by the host FSM. ClaimConversation, LinkConversation and ConversationActor
 * mark a conversation started, attach its NPC and look up its player, and EndConversation marks it
 * finished. Tick drops stale entries and, once the native dialogue sequence has ended, makes the
 * hero regain control for slots whose Take is still valid.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native {
    internal static class DialogueHandoff {
        private static readonly WeakRecoveryBackend Controls = new WeakRecoveryBackend();
        /// <summary>
        /// A snapshot of the player, the dialogue FSM, its host and the control version at the
        /// moment of the handoff.
        /// </summary>
        private sealed class Take {
            internal readonly ActorPreparation Identity;
            internal readonly Fsm Source;
            internal readonly Fsm Host;
            internal readonly PlayerSlot Player;
            internal readonly int Version;
            internal Take(LocalSession session, PlayerSlot player, Fsm source, Fsm host, int version) {
                Identity = new ActorPreparation(session, player); Player = player; Source = source; Host = host; Version = version;
            }
        }
        /// <summary>
        /// Weak tables drop a session's entries once the session itself is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<LocalSession, Take[]> Takes = new ConditionalWeakTable<LocalSession, Take[]>();
        private sealed class Conversation {
            internal readonly Take Handoff;
            internal NPCControlBase Npc;
            internal bool Started, Ended;
            /// <summary>
            /// Seconds spent waiting to be claimed; only grows before Started.
            /// </summary>
            internal double Waiting;
            internal Conversation(Take handoff) { Handoff = handoff; }
        }
        private static readonly ConditionalWeakTable<LocalSession, Dictionary<Fsm, Conversation>> Conversations =
            new ConditionalWeakTable<LocalSession, Dictionary<Fsm, Conversation>>();
        internal static PlayerSlot ClaimConversation(LocalSession session, Fsm host) {
            // Gives null unless a live, unfinished conversation exists for this host; a successful
            // claim marks it started.
            if (host == null || !Conversations.TryGetValue(session, out var all) ||
                !all.TryGetValue(host, out var current) || current.Ended || !Current(session, current)) return null;
            current.Started = true; return current.Handoff.Player;
        }
        internal static void LinkConversation(LocalSession session, Fsm host, NPCControlBase npc) {
            if (host == null || !Conversations.TryGetValue(session, out var all) ||
                !all.TryGetValue(host, out var current) || !Current(session, current) ||
                !current.Started || current.Ended) return;
            current.Npc = npc;
        }
        internal static PlayerSlot ConversationActor(LocalSession session, object source) {
            if (source == null || !Conversations.TryGetValue(session, out var all)) return null;
            // Matches either the host FSM or the linked NPC; the first match in dictionary order
            // wins.
            foreach (var value in all.Values)
                if (value.Started && !value.Ended && Current(session, value) &&
                    (value.Handoff.Host == source || value.Npc == source)) return value.Handoff.Player;
            return null;
        }
        internal static void EndConversation(LocalSession session, Fsm host) {
            if (Conversations.TryGetValue(session, out var all) && all.TryGetValue(host, out var current)) current.Ended = true;
        }
        private static bool Current(LocalSession session, Conversation conversation) {
            var handoff = conversation.Handoff;
            // The player must be requested and not down, the dialogue FSM must still be hosted by
            // the recorded host, and a host owner that existed must not be destroyed; the object
            // cast tells a real null apart from Unity's destroyed-object check.
            return handoff.Identity.Current && handoff.Player.Requested && !handoff.Player.Down &&
                   (handoff.Source.Host == null || handoff.Source.Host == handoff.Host) &&
                   ((object)handoff.Host.Owner == null || handoff.Host.Owner);
        }
        internal static bool IsHandoff(FsmStateAction action, string method) {
            var control = action as HeroControllerMethods;
            // Only AcquireControl or RegainControl calls whose name equals the given method string
            // count.
            if (control == null || (control.method != HeroControllerMethods.Method.AcquireControl &&
                                    control.method != HeroControllerMethods.Method.RegainControl) ||
                control.method.ToString() != method) return false;
            var source = action.Fsm;
            if (source == null || source.Name != "Dialogue" || source.Host == null) return false;
            var state = action.State;
            if (state == null || (state.Name != "End On Ground" && state.Name != "End Land")) return false;
            // The state must be the active one and end with an enabled FinishFSM action, so only
            // the final step of a Dialogue FSM counts.
            if (source.ActiveState != state || state.Actions == null || state.Actions.Length == 0) return false;
            var finish = state.Actions[state.Actions.Length - 1];
            return finish is FinishFSM && finish.Enabled;
        }
        internal static void Observe(LocalSession session, HeroController hero, string method, FsmStateAction action) {
            // Recorded only if the hero has actually given up control.
            if (!hero.controlReqlinquished || !IsHandoff(action, method)) return;
            var player = session.Resolve(hero);
            // Slot 0 is never recorded, and the call must run in the player's own context.
            if (player == null || player.Index == 0 || session.Context.Current != player || !session.IsCurrent(player)) return;
            var source = action.Fsm;
            Remember(session, player, source, source.Host, HeroController.ControlVersion);
        }
        internal static void Remember(LocalSession session, PlayerSlot player, Fsm source, Fsm host, int version) {
            // Eight slots indexed by player.Index; a newer Take for the same player, or a new
            // conversation on the same host, replaces the older one.
            var offers = Takes.GetValue(session, _ => new Take[8]);
            var take = new Take(session, player, source, host, version);
            offers[player.Index] = take;
            Conversations.GetOrCreateValue(session)[host] = new Conversation(take);
        }
        internal static void Tick(LocalSession session, double delta) {
            if (Conversations.TryGetValue(session, out var conversations)) {
                List<Fsm> expiredConversations = null;
                foreach (var item in conversations) {
                    var conversation = item.Value;
                    // Each tick adds at most 0.1 s, so an unclaimed conversation expires only
                    // after more than 6 s counted across at least 61 ticks; at about 0.033 s per
                    // frame that takes about 182 ticks.
                    if (!conversation.Started) conversation.Waiting += Math.Min(0.1, Math.Max(0.0, delta));
                    if (!Current(session, conversation) || conversation.Ended ||
                        (!conversation.Started && conversation.Waiting > 6.0)) {
                        (expiredConversations ?? (expiredConversations = new List<Fsm>())).Add(item.Key);
                    }
                }
                // Removal waits until after the loop because changing a Dictionary during foreach
                // throws.
                if (expiredConversations != null) foreach (var host in expiredConversations) conversations.Remove(host);
            }
            if (!Takes.TryGetValue(session, out var offers)) return;
            for (int i = 1; i < offers.Length; i++) {
                var take = offers[i];
                if (take == null) continue;
                var player = take.Player;
                // The Take is dropped if the player's identity changed, the hero already has
                // control back, or the control version moved on.
                if (!take.Identity.Current || !player.Hero.controlReqlinquished || player.ControlVersion != take.Version) { offers[i] = null; continue; }
                if (!NativeHandoffEnded(take.Source, take.Host)) continue; // do not recover a live native sequence
                using (session.Context.Enter(player)) {
                    // The static control version is compared inside the player's context; on a
                    // mismatch or a refused restore the Take stays for a later tick.
                    if (HeroController.ControlVersion != take.Version || !Controls.CanRestore(player)) continue;
                    offers[i] = null; player.Hero.RegainControl();
                    session.ReportFlow("interaction", "released completed native dialogue handoff; control version=" + take.Version.ToString(), player.Index + 1);
                }
            }
        }
        internal static bool NativeHandoffEnded(Fsm source, Fsm host) {
            // Ended when the FSM finished, has no active state, moved to another host, or its
            // owner was destroyed.
            return source.Finished || string.IsNullOrEmpty(source.ActiveStateName) ||
                   source.Host != host || ((object)source.Owner != null && !source.Owner); // Owner == false is a real vanilla async completion.
        }
        /// <summary>
        /// Forgets every Take and conversation of the session.
        /// </summary>
        internal static void Clear(LocalSession session) { Takes.Remove(session); Conversations.Remove(session); }
    }
}
