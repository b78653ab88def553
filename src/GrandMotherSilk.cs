/*
 * Decides which player the silk boss's graphs act for in multiplayer. A challenge region records
 * its initiator against the boss scene root. A web strand's catch event is forwarded only for the
 * hero whose collider touched it during a burst, and that contact stays valid for a couple of
 * frames. When the strand then signals the attack graph, Capture binds the attack graph to that
 * victim. TryScope opens a player context for each boss graph from these records, and state
 * entries clear the records as the strand or attack resets.
 */
using System;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Native;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong {
    // Grand Mother Silk. A web strand catches the body whose contact opened its burst, and the
    // attack graph binds to that victim while its identity stays current.
    internal static class GrandMotherSilk {
        internal const string Room = "Cradle_03";
        private sealed class Grab {
            internal readonly ActorPreparation Identity;
            internal readonly PlayerSlot Player;
            internal readonly int RoomHandle;

            internal Grab(LocalSession s, PlayerSlot p) {
                Identity = new ActorPreparation(s, p);
                Player = p;
                RoomHandle = s.RoomHandle;
            }

            internal bool Current(LocalSession s) => RoomHandle == s.RoomHandle && Identity.Current;
        }
        /// <summary>
        /// Maps each attack graph to its caught victim. The weak keys let entries vanish along with
        /// their graph.
        /// </summary>
        private static readonly ConditionalWeakTable<Fsm, Grab> grabs = new();
        private sealed class StrandHit {
            internal readonly Grab Victim;
            internal readonly Collider2D Collider;
            /// <summary>
            /// Stamped with the frame of construction, which StrandVictim uses to expire the
            /// observation.
            /// </summary>
            internal readonly int Frame = Time.frameCount;
            internal StrandHit(LocalSession s, PlayerSlot p, Collider2D collider) { Victim = new(s, p); Collider = collider; }
        }
        private static readonly ConditionalWeakTable<Fsm, StrandHit> strandHits = new();

        /// <summary>
        /// Maps the boss scene root object to the player who started the challenge.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, Grab> challenges = new();
        /// <summary>
        /// Requires a bound session still accepting work, in this room, with more than one
        /// registered player, and a machine owned by an object in the session's room scene.
        /// </summary>
        private static bool InRoom(LocalSession s, Fsm fsm) =>
            s != null && s.Bound && s.AcceptsNewWork && s.RoomName == Room && s.Registry.Count > 1 && fsm.Owner &&
            fsm.GameObject.scene.handle == s.RoomHandle;
        internal static bool Strand(LocalSession s, Fsm fsm) =>
            fsm.Name == "Control" && InRoom(s, fsm) && fsm.GameObjectName.StartsWith("Silk Boss WebStrand", StringComparison.Ordinal);
        private static bool Attack(LocalSession s, Fsm fsm) => fsm.Name == "Attack Control" && InRoom(s, fsm) && fsm.GameObjectName == "Silk Boss";
        private static Transform ChallengeRoot(LocalSession s, Fsm fsm) {
            if (!InRoom(s, fsm) || fsm.Name != "Challenge" || fsm.GameObjectName != "Challenge Region") return null;
            // Accepts only a challenge region under the intro sequence under the boss scene, and
            // returns that scene transform.
            Transform sequence = fsm.GameObject.transform.parent, scene = sequence ? sequence.parent : null;
            return sequence && sequence.name == "Intro Sequence" && scene && scene.name == "Boss Scene" ? scene : null;
        }
        internal static bool BeforeChallenge(LocalSession s, Fsm fsm, PlayerSlot initiator) {
            Transform root = ChallengeRoot(s, fsm);
            if (!root) return false;
            // A player who may not initiate still gets true, but nothing is recorded.
            if (!s.Arenas.CanInitiate(initiator)) return true;
            // The first initiator keeps the challenge while their grab stays current. A stale
            // record is replaced, and the arena is notified once per new record.
            if (!(challenges.TryGetValue(root.gameObject, out Grab first) && first.Current(s))) {
                challenges.Remove(root.gameObject);
                challenges.Add(root.gameObject, new Grab(s, initiator));
                s.Arenas.BeforeSilkChallenge(fsm.GameObject, initiator);
            }
            return true;
        }

        /// <summary>
        /// Any receiver other than the attack graph gets true. For the attack graph, the result is
        /// false unless the executing machine is a strand in its catch state with a known victim in
        /// the active room scene. It is also false while an earlier current grab exists, so the
        /// first catch wins.
        /// </summary>
        internal static bool Capture(LocalSession s, Fsm receiver) {
            if (!Attack(s, receiver)) return true;
            Fsm strand = FsmOrigins.ExecutingMachine;
            if (s == null || strand == null || !Strand(s, strand) || strand.ActiveStateName != "Catch Hero" ||
                StrandVictim(s, strand) is not PlayerSlot player || SceneManager.GetActiveScene().handle != s.RoomHandle)
                return false;
            if (grabs.TryGetValue(receiver, out Grab first) && first.Current(s)) return false;
            grabs.Remove(receiver);
            grabs.Add(receiver, new Grab(s, player));
            s.TryReportFlow("silk-boss", "web strand caught this body", player.Index + 1);
            return true;
        }

        private static PlayerSlot ContactBody(LocalSession s, Collider2D collider) =>
            collider && s.Resolve(collider) is PlayerSlot player && collider.GetComponentInParent<HeroController>() == player.Hero &&
            PartySwitches.Eligible(s, player) ? player : null;
        private static PlayerSlot StrandVictim(LocalSession s, Fsm strand) {
            if (strandHits.TryGetValue(strand, out StrandHit hit)) {
                // Example: a hit stamped at frame 100 is honoured on frames 100 to 102, if its
                // victim is still current and the collider still resolves to that player.
                int age = Time.frameCount - hit.Frame;
                if (age >= 0 && age <= 2 && hit.Victim.Current(s) && ContactBody(s, hit.Collider) == hit.Victim.Player)
                    return hit.Victim.Player;
            }
            // Otherwise the contact being processed right now is used, but only if it came from
            // this strand's own trigger.
            return strand.TriggerCollider2D == ContactOrigin.Current ? ContactBody(s, ContactOrigin.Current as Collider2D) : null;
        }

        internal static void SendStrandContact(Fsm strand, FsmEvent signal, Collider2D collider) {
            LocalSession session = LocalSession.Active;
            if (ActThreeWeakness.TryTrigger(session, strand, signal, collider)) return;
            // A signal that is not a catch, or a machine that is not a strand here, passes
            // straight through.
            if (signal?.Name != "CATCH HERO" || !Strand(session, strand)) { strand.Event(signal); return; }
            string state = strand.ActiveStateName;
            if (state != "Burst Start" && state != "Burst") return;
            if (ContactBody(session, collider) is not PlayerSlot sender) return;
            // Once a valid victim is established, contact from a different hero is ignored.
            if (StrandVictim(session, strand) is PlayerSlot established && established != sender) return;
            strandHits.Remove(strand);                              // one catch observation per strand burst; the expiring
            strandHits.Add(strand, new StrandHit(session, sender, collider));  // single slot observation must not survive into the next
            using NativeContext.Lease scope = session.Context.Enter(sender, false);
            if (session.Context.CurrentIdentity && session.Context.Current == sender)
                strand.Event(signal);
        }

        private static PlayerSlot Victim(LocalSession s, Fsm machine) =>
            grabs.TryGetValue(machine, out Grab grab) && grab.Current(s) ? grab.Player : null;
        internal static PlayerSlot CaughtActor(LocalSession s, Fsm machine) =>
            machine != null && Attack(s, machine) ? Victim(s, machine) : null;
        /// <summary>
        /// Reports the challenger only while the boss control graph is in one of the listed intro
        /// or dormant states.
        /// </summary>
        private static PlayerSlot Challenger(LocalSession s, Fsm machine) {
            if (machine.Name != "Control" || machine.ActiveStateName is not ("Ready" or "Intro Up" or "Intro Roar" or
                "Title Up" or "Begin" or "Dormant")) return null;
            Transform root = machine.GameObject.transform.parent;
            return root && challenges.TryGetValue(root.gameObject, out Grab grab) && grab.Current(s) ? grab.Player : null;
        }

        /// <summary>
        /// Picks the player context in priority order: the finale owner, the challenge initiator
        /// for the first-challenge sequence, the strand victim, and then, for the four silk boss
        /// graphs, the caught victim or the challenger. The caller must dispose the lease. False
        /// means no scope applies.
        /// </summary>
        internal static bool TryScope(LocalSession s, Fsm machine, out NativeContext.Lease scope) {
            scope = default;
            if (!InRoom(s, machine)) return false;
            if (s.SilkFinale?.Owner(machine) is PlayerSlot finale) {
                scope = s.Context.Enter(finale, false);
                return true;
            }
            if (machine.Name == "First Challenge" && machine.GameObjectName == "Intro Sequence" &&
                machine.GameObject.transform.parent is Transform root && root &&
                challenges.TryGetValue(root.gameObject, out Grab grab) && grab.Current(s)) {
                scope = s.Context.Enter(grab.Player, false);
                return true;
            }
            if (Strand(s, machine) && StrandVictim(s, machine) is PlayerSlot strandVictim) {
                scope = s.Context.Enter(strandVictim, false);
                return true;
            }
            if (machine.GameObjectName != "Silk Boss" ||
                machine.Name is not ("Attack Control" or "Control" or "Phase Control" or "Stun Control"))
                return false;
            if ((CaughtActor(s, machine) ?? Challenger(s, machine)) is PlayerSlot actor)
                scope = s.Context.Enter(actor, false);
            else if (s.Context.Current is PlayerSlot current && !s.Context.IsTargetSelection &&
                PartySwitches.Eligible(s, current)) return true;
            else if (s.Enemies.For(machine.Owner, false) is PlayerSlot borrower)
                scope = s.Context.Enter(borrower, true);
            return true;
        }

        internal static bool Slash(LocalSession s, Fsm fsm) => fsm.ActiveStateName == "Slash End" && Attack(s, fsm);
        internal static PlayerSlot SlashVictim(LocalSession s, Fsm fsm) =>
            Victim(s, fsm) is PlayerSlot player && player.Alive ? player : null;
        internal static void StateEntered(LocalSession s, FsmState state) {
            if (state.Fsm is not Fsm fsm || !InRoom(s, fsm)) return;
            // The owner comes from interaction routing, else the current player, else the primary
            // player. During target selection, neither fallback is taken.
            if (fsm.Name == "Challenge" && state.Name is "Hornet Voice" or "Take Control") {
                PlayerSlot owner = s.InteractionRouting.For(fsm) ?? (s.Context.IsTargetSelection
                    ? null : s.Context.Current ?? s.Primary);
                if (owner != null) BeforeChallenge(s, fsm, owner);
            }
            if (fsm.Name == "Control" && fsm.GameObjectName == "Death Sequence")
                s.SilkFinale?.StateEntered(fsm, state.Name);
            // When the strand returns to rest or cancels its catch, the contact is forgotten, so
            // each burst starts clean.
            if (Strand(s, fsm) && state.Name is "Inactive" or "Catch Cancel")
                strandHits.Remove(fsm);
            if (fsm.Name == "Attack Control" && fsm.GameObjectName == "Silk Boss" && state.Name is "Idle" or "Attack Stop")
                grabs.Remove(fsm);
        }
    }
}
