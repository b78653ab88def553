/*
 * Routes Unity trigger contacts and PlayMaker state entries so that steam-hazard wounds, pollen,
 * updraft and silk-strand contacts run under the player whose body was touched, and frees a player
 * stuck in the steam wound. `RouteFsmContact`, run as a Harmony prefix, picks a player context for
 * each contact and can push a `SteamContact` onto the `steamContact` chain. `ObserveSteamState`
 * reads that chain when the wound state is entered and `RememberSteam` records the claim in two
 * shared tables: `SteamOwners`, keyed by source machine, and `SteamBodyOwners`, keyed by player.
 * `ObservePendingSteam` later ages those claims and may start a recovery, and
 * `NotifySteamHazardRecovery` sends the wound's exit event. `SlideCancelTranspiler` separately
 * redirects four native calls in a slide method to callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Vector2 = UnityEngine.Vector2;

namespace Cyrorix.Silksong.Native {
    internal sealed partial class NativeHooks : IDisposable {
        // Cover each normal authored method exactly once. Registered callbacks
        // split themselves by exact method.
        internal static IEnumerable<CodeInstruction> SlideCancelTranspiler(IEnumerable<CodeInstruction> instructions) {
            // One counter per redirected call kind. The check after the loop requires each to be
            // exactly one.
            int controls = 0;
            int animations = 0;
            int gravity = 0;
            int colliders = 0;
            // This is an iterator, so the count check below runs only once Harmony has enumerated
            // every instruction, and any exception surfaces at that point.
            foreach (var instruction in instructions) {
                string callback = null;
                // Calls are matched by declaring type, name and parameter list, so an overload
                // with other parameters is left untouched.
                if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(HeroController)
                    && method.Name == "RegainControl" && method.GetParameters().Length == 0) {
                    callback = "SlideRegain"; controls++;
                } else if (instruction.operand is MethodInfo method2 && method2.DeclaringType == typeof(HeroController)
                    && method2.Name == "StartAnimationControl" && method2.GetParameters().Length == 0) {
                    callback = "SlideAnimate"; animations++;
                } else if (instruction.operand is MethodInfo method3 && method3.DeclaringType == typeof(HeroController)
                    && method3.Name == "AffectedByGravity"
                    && method3.GetParameters().Length == 1
                    && method3.GetParameters()[0].ParameterType == typeof(bool)) {
                    callback = "SlideGravity"; gravity++;
                } else if (instruction.operand is MethodInfo method4 && method4.DeclaringType == typeof(Behaviour)
                    && method4.Name == "set_enabled") {
                    callback = "SlideCollider"; colliders++;
                }
                // Unmatched instructions are copied with their labels and blocks unchanged.
                if (callback == null) { yield return new CodeInstruction(instruction); continue; }
                // The matched call becomes `ldarg.0` followed by a call to the callback. The
                // original receiver and arguments stay on the stack, so the callback receives them
                // followed by the patched method's `this`. For example, `AffectedByGravity(bool)`
                // turns into a callback taking the hero, the bool and the instance. The copy keeps
                // the original labels, so branches still land on the start of the replacement.
                var self = new CodeInstruction(instruction) {
                    opcode = OpCodes.Ldarg_0, operand = null
                };
                // Block markers are redistributed: exception-block ends move to the trailing call
                // and all other markers stay on the first instruction, so both replacement
                // instructions sit inside the same try or handler region as the original call.
                self.blocks.Clear();
                var call = new CodeInstruction(OpCodes.Call, Callback(callback));
                foreach (var block in instruction.blocks) {
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock) call.blocks.Add(block);
                    else self.blocks.Add(block);
                }
                yield return self;
                yield return call;
            }
            // For example, a method with two `RegainControl` calls reports "2/1/1/1" and throws
            // instead of redirecting an unexpected layout.
            if (controls != 1 || animations != 1 || gravity != 1 || colliders != 1) {
                throw new InvalidOperationException("Native slope release count changed: " +
                    controls + "/" + animations + "/" + gravity + "/" + colliders);
            }
        }
        /// <summary>
        /// True only when the machine's owner still exists and carries a `DamageHero` whose hazard
        /// type is `STEAM`. A null machine or destroyed owner gives false.
        /// </summary>
        private static bool SteamSource(HutongGames.PlayMaker.Fsm fsm) {
            if (fsm == null || !fsm.Owner) return false;
            var damager = fsm.Owner.GetComponent<DamageHero>();
            return damager && damager.hazardType == GlobalEnums.HazardType.STEAM;
        }
        /// <summary>
        /// The scene handle distinguishes loaded scene instances. The caller must supply a machine
        /// whose owner exists.
        /// </summary>
        private static int SteamScene(HutongGames.PlayMaker.Fsm fsm) { return fsm.Owner.gameObject.scene.handle; }
        /// <summary>
        /// Both conditions are required: relinquished control alone, or the wound state alone, does
        /// not count as being in the steam wound.
        /// </summary>
        private static bool InSteamWound(PlayerSlot p) {
            return p.Hero && p.Hero.controlReqlinquished && SteamWoundStateActive(p);
        }
        /// <summary>
        /// Scans every PlayMaker component on the hero. When `expected` is given, only that exact
        /// machine instance counts as in the wound state.
        /// </summary>
        private static bool SteamWoundStateActive(PlayerSlot p, HutongGames.PlayMaker.Fsm expected = null) {
            if (!p.Hero) return false;
            var machines = p.Hero.GetComponents<PlayMakerFSM>();
            for (int i = 0; i < machines.Length; i++) {
                if (!machines[i]) continue;
                var fsm = machines[i].Fsm;
                if (fsm == null || fsm.Name != PollenWound || fsm.ActiveStateName != SteamWoundState) continue;
                if (expected == null || ReferenceEquals(expected, fsm)) return true;
            }
            return false;
        }
        /// <summary>
        /// Records that `claim.Player` owns the wound raised by `source`. It does nothing unless
        /// the claim's session is the active one, still accepts work and the claim is current for
        /// the source's scene.
        /// </summary>
        private static void RememberSteam(HutongGames.PlayMaker.Fsm source, SteamClaim claim, HutongGames.PlayMaker.Fsm wound) {
            var session = claim.Session;
            if (!session.AcceptsNewWork || !ReferenceEquals(LocalSession.Active, session)
                || !claim.Current(session, SteamScene(source))) return;
            // The per-source claim set is created on first use.
            var claims = SteamOwners.GetValue(source, delegate { return new SteamClaims(); });
            for (int i = 0; i < claims.Owners.Length; i++) {
                var retained = claims.Owners[i];
                // An owner slot is cleared when its claim is no longer current for this session
                // and scene, or its player has left the wound state, so only live owners remain
                // before the new claim is added.
                if (retained != null && (!retained.Current(session, claim.Scene) || !SteamWoundStateActive(retained.Player)))
                    claims.Owners[i] = null;
            }
            claim.Wound = wound;
            claim.SourceDamager = source.Owner.GetComponent<DamageHero>();
            claims.Remember(claim);
            // Removing before adding replaces any earlier claim for this player, so
            // `LatestSteamClaim` sees only this one.
            SteamBodyOwners.Remove(claim.Player);
            SteamBodyOwners.Add(claim.Player, claim);
            session.ReportFlow("steam", "wound owner captured source=" + source.GameObjectName +
                " generation=" + claim.Player.Handle.Generation, claim.Player.Index + 1);
        }
        /// <summary>
        /// Only entry into the steam wound state of the named machine on a resolvable player body
        /// is considered.
        /// </summary>
        private static void ObserveSteamState(LocalSession s, FsmState state) {
            if (state.Name != SteamWoundState) return;
            var wound = state.Fsm;
            if (wound == null || wound.Name != PollenWound) return;
            var body = s.Resolve(wound); if (body == null) return;
            // `executing` is the machine currently running an action. `pending` is the innermost
            // contact pushed by `RouteFsmContact` and still on the chain.
            var executing = FsmOrigins.ExecutingMachine;
            var pending = steamContact;
            bool sourceHazard = SteamSource(executing);
            // A paired contact belongs to the same body, comes from a steam source and is current
            // for that source's scene.
            bool pairedContact = pending != null && ReferenceEquals(pending.Claim.Player, body) && SteamSource(pending.Source)
                && pending.Claim.Current(s, SteamScene(pending.Source));
            // Accepted pending geometry may establish authorship only when the
            // pending contact's collider is still the source's trigger collider.
            bool pendingGeometry = pairedContact && (bool)pending.Collider
                && ReferenceEquals(pending.Source.TriggerCollider2D, pending.Collider);
            // Example traces: a steam source executing with no pending contact gives route 1 and
            // uses the executing machine. A pending contact for another body gives route 0. A
            // pending contact for this body with a non-hazard executing machine and intact
            // geometry gives route 2 and uses the pending source.
            var route = SteamSourceRoute(sourceHazard, pending != null, pendingGeometry,
                pending != null && ReferenceEquals(executing, pending.Source), pairedContact);
            HutongGames.PlayMaker.Fsm source = route == 1 ? executing : route == 2 ? pending.Source : null;
            if (source != null) {
                // With fewer than two players no ownership is kept, and any entry for this source
                // is dropped.
                if (s.Count < 2) { SteamOwners.Remove(source); return; }
                RememberSteam(source, new SteamClaim(s, body, SteamScene(source)), wound); return;
            }
            if (s.Count > 1) {
                // A steam hazard that ran while a contact was pending, but was not that contact's
                // paired source, marks the contact ambiguous.
                if (pending != null && sourceHazard && (!pairedContact || !ReferenceEquals(executing, pending.Source)))
                    pending.Ambiguous = true;
                s.ReportFlow("steam", "wound entered without proven source; " + FsmOrigins.Describe(), body.Index + 1);
            }
        }
        /// <summary>
        /// Pure decision. 0 means no proven source, 1 the executing machine and 2 the pending
        /// contact's source. Example: (direct true, contact true, physical false, sameSource false,
        /// sameActor true) reaches the `direct` check and returns 0, because the executing machine
        /// differs from the contact's source.
        /// </summary>
        internal static int SteamSourceRoute(bool direct, bool contact, bool physical, bool sameSource, bool sameActor) {
            if (!contact) return direct ? 1 : 0;
            if (!sameActor) return 0;
            if (direct) return sameSource ? 1 : 0;
            return physical ? 2 : 0;
        }
        // The wound's unique HERO HAZARD DEATH exit, from its own or the global
        // transitions, leading to exactly one other state of the same machine.
        internal static FsmEvent SteamHazardExitEvent(HutongGames.PlayMaker.Fsm machine, FsmState state) {
            // The state must carry the expected names, belong to this machine and be its active
            // state. Otherwise nothing is resolved.
            if (machine.Name != PollenWound || state.Name != SteamWoundState
                || !ReferenceEquals(state.Fsm, machine) || !ReferenceEquals(machine.ActiveState, state)) return null;
            FsmTransition matched = null;
            // Local and global transitions are searched as one pool, so a second match in either
            // list yields null rather than a choice.
            foreach (var candidates in new[] { state.Transitions, machine.GlobalTransitions }) {
                foreach (var candidate in candidates ?? Array.Empty<FsmTransition>()) {
                    if (candidate?.FsmEvent == null || candidate.FsmEvent.Name != "HERO HAZARD DEATH") continue;
                    if (matched != null) return null;
                    matched = candidate;
                }
            }
            // Its event instance is not compared: authored global events need
            // not be single-instance assets.
            if (matched == null || string.IsNullOrEmpty(matched.ToState) || matched.ToState == state.Name) return null;
            // The target name must resolve to exactly one state, and the transition's cached
            // target must be that same instance.
            FsmState destination = null;
            foreach (var candidate in machine.States ?? Array.Empty<FsmState>()) {
                if (candidate == null || candidate.Name != matched.ToState) continue;
                if (destination != null) return null;
                destination = candidate;
            }
            if (destination == null || !ReferenceEquals(destination.Fsm, machine)
                || !ReferenceEquals(matched.ToFsmState, destination)) return null;
            return matched.FsmEvent;
        }
        /// <summary>
        /// Checks the wound state's action list against a fixed layout: same count, same order,
        /// each action enabled and of the listed type. Selected actions are then checked for their
        /// authored parameters. For example, a list of twelve actions returns false at once.
        /// </summary>
        internal static bool SteamWoundLayoutMatches(FsmStateAction[] actions) {
            string[] expected = { "SendEventByName", "PlayRandomAudioClipTable", "SendEventToRegister",
                "CallMethodProper", "SendMessage", "SendMessage", "SendMessage", "SetVelocity2d",
                "Tk2dPlayAnimation", "SetPlayerDataBool", "Wait", "DoCameraShakeRepeating",
                "SpawnObjectFromGlobalPool" };
            if (actions.Length != expected.Length) return false;
            for (int i = 0; i < expected.Length; i++) {
                // The full-name comparison accepts only types in the
                // `HutongGames.PlayMaker.Actions` namespace, so a same-named type elsewhere fails.
                if (actions[i] == null || !actions[i].Enabled || actions[i].GetType().FullName !=
                    "HutongGames.PlayMaker.Actions." + expected[i]) return false;
            }
            // The indexes below refer to positions in `expected`: 3 is the method call, 4 to 6 the
            // three messages, 7 the velocity, 8 the animation and 10 the wait.
            var methodCall = actions[3] as CallMethodProper;
            if (methodCall == null || methodCall.behaviour?.Value != nameof(HeroController)
                || methodCall.methodName?.Value != nameof(HeroController.TakeQuickDamage)) return false;
            var relinquish = actions[4] as SendMessage;
            if (relinquish == null || relinquish.functionCall?.FunctionName != "RelinquishControl") return false;
            var gravity = actions[5] as SendMessage;
            if (gravity == null || gravity.functionCall?.FunctionName != "AffectedByGravity") return false;
            var animation = actions[6] as SendMessage;
            if (animation == null || animation.functionCall?.FunctionName != "StopAnimationControl") return false;
            var velocity = actions[7] as SetVelocity2d;
            if (velocity == null || !velocity.everyFrame) return false;
            var play = actions[8] as Tk2dPlayAnimation;
            if (play == null || play.clipName?.Value != "Wound") return false;
            var wait = actions[10] as Wait;
            // The float equality requires the authored constant to be exactly `0.35f`, and the
            // time must not come from a variable.
            return wait != null && wait.time != null && !wait.time.UseVariable
                && wait.time.Value == 0.35f && wait.finishEvent?.Name == "FINISHED";
        }
        // The wound's single FINISHED -> Idle transition. FINISHED and HERO
        // HAZARD DEATH must be absent globally and Idle must resolve to exactly
        // one state of the same machine.
        internal static FsmEvent SteamWoundFinishedEvent(HutongGames.PlayMaker.Fsm machine, FsmState state) {
            // Same ownership and active-state guards as `SteamHazardExitEvent`.
            if (machine.Name != PollenWound || state.Name != SteamWoundState
                || !ReferenceEquals(state.Fsm, machine) || !ReferenceEquals(machine.ActiveState, state)) return null;
            var transitions = state.Transitions;
            FsmTransition direct;
            // The assignment inside the condition captures the only local transition. Zero or
            // several transitions give null.
            if (transitions == null || transitions.Length != 1 || (direct = transitions[0]) == null
                || direct.FsmEvent?.Name != "FINISHED" || direct.ToState != "Idle") return null;
            // Either residual global key invalidates local-only provenance.
            foreach (var global in machine.GlobalTransitions ?? Array.Empty<FsmTransition>()) {
                string name = global?.FsmEvent?.Name;
                if (name == "FINISHED" || name == "HERO HAZARD DEATH") return null;
            }
            // `Idle` must name exactly one state, and the transition must point at that instance.
            FsmState idle = null;
            foreach (var candidate in machine.States ?? Array.Empty<FsmState>()) {
                if (candidate == null || candidate.Name != "Idle") continue;
                if (idle != null) return null;
                idle = candidate;
            }
            if (idle == null || !ReferenceEquals(idle.Fsm, machine) || !ReferenceEquals(direct.ToFsmState, idle)) return null;
            return direct.FsmEvent;
        }
        /// <summary>
        /// Sends the wound's exit event for a downed player whose recovery is active, but only when
        /// this player is the current, non-targeting context and native state is current.
        /// </summary>
        internal static void NotifySteamHazardRecovery(LocalSession s, PlayerSlot p) {
            var actor = new ActorPreparation(s, p);
            if (!ReferenceEquals(LocalSession.Active, s) || !s.AcceptsNewWork || !p.Down || !s.Recovery.Active(p)
                || !actor.Current || !s.Context.CurrentIdentity || s.Context.IsTargetSelection
                || !ReferenceEquals(s.Context.Current, p) || !s.NativeStateCurrent || !p.Hero) return;
            HutongGames.PlayMaker.Fsm wound = null;
            var machines = p.Hero.GetComponents<PlayMakerFSM>();
            // Exactly one wound machine may be in the steam wound state. A second match returns
            // without acting.
            for (int i = 0; i < machines.Length; i++) {
                PlayMakerFSM component = machines[i];
                if (!component) continue;
                var candidate = component.Fsm;
                if (candidate != null && candidate.Name == PollenWound
                    && candidate.ActiveStateName == SteamWoundState) {
                    if (wound != null) return;
                    wound = candidate;
                }
            }
            var resolved = wound == null ? null : s.Resolve(wound);
            // The machine must resolve back to this player, otherwise no state is taken.
            FsmState state = resolved != null && ReferenceEquals(resolved, p) ? wound.ActiveState : null;
            if (state == null) return;
            // The `HERO HAZARD DEATH` exit is preferred. The `FINISHED` exit is tried only when
            // that one is absent and the actions match the captured layout.
            FsmEvent terminal = SteamHazardExitEvent(wound, state);
            bool capturedFinish = false;
            if (terminal == null && SteamWoundLayoutMatches(state.Actions ?? Array.Empty<FsmStateAction>())) {
                terminal = SteamWoundFinishedEvent(wound, state);
                capturedFinish = terminal != null;
            }
            if (terminal == null) {
                s.ReportFlow("steam", "hazard recovery: no unique authored HERO HAZARD DEATH exit or captured FINISHED exit", p.Index + 1);
                return;
            }
            // The recovery, down and state conditions are checked again after `actor.Require()`,
            // right before dispatch, and nothing is sent if any of them has changed.
            actor.Require();
            if (!s.AcceptsNewWork || !s.Recovery.Active(p) || !p.Down
                || !ReferenceEquals(wound.ActiveState, state) || !ReferenceEquals(s.Resolve(wound), p)) return;
            // Sending the event makes the machine take the matched transition out of the wound
            // state.
            wound.Event(terminal);
            actor.Require();
            // The report runs only while the actor and session are still current after the
            // transition.
            if (actor.Current && ReferenceEquals(LocalSession.Active, s)) {
                s.ReportFlow("steam", (capturedFinish
                    ? "hazard recovery: captured FINISHED dispatched; state="
                    : "hazard recovery: local HERO HAZARD DEATH dispatched; state=") + wound.ActiveStateName,
                    p.Index + 1);
            }
        }
        /// <summary>
        /// True only when this exact claim instance is the one stored for its player.
        /// </summary>
        private static bool LatestSteamClaim(SteamClaim claim) {
            SteamClaim latest;
            return SteamBodyOwners.TryGetValue(claim.Player, out latest) && ReferenceEquals(latest, claim);
        }
        /// <summary>
        /// The player in the current context, or the primary player when there is none, reads the
        /// static `HeroController.ControlVersion`. Every other player reads its own slot's counter.
        /// </summary>
        private static int SteamControlVersion(LocalSession s, PlayerSlot p) {
            return ReferenceEquals(s.Context.Current ?? s.Primary, p) ? HeroController.ControlVersion : p.ControlVersion;
        }
        /// <summary>
        /// Confirms the stored claim once the wound machine is active, resolves to `p`, control is
        /// relinquished and the claim is current for the active scene. It reports only when
        /// `Confirm` accepts the before and after versions.
        /// </summary>
        private static void ConfirmSteamControl(LocalSession s, PlayerSlot p, HutongGames.PlayMaker.Fsm wound,
            int before, bool wasFree) {
            SteamClaim claim;
            if (wound == null || wound.Name != PollenWound || wound.ActiveStateName != SteamWoundState
                || !ReferenceEquals(s.Resolve(wound), p) || !p.Hero.controlReqlinquished
                || !SteamBodyOwners.TryGetValue(p, out claim) || !ReferenceEquals(claim.Wound, wound)
                || !claim.Current(s, SceneManager.GetActiveScene().handle)) return;
            if (claim.Confirm(before, HeroController.ControlVersion, wasFree))
                s.ReportFlow("steam", "wound lock confirmed version=" + claim.ControlVersion, p.Index + 1);
        }
        /// <summary>
        /// Returns false when there is nothing to do. It returns true once a recovery attempt has
        /// been made this call, whether or not a reservation was won.
        /// </summary>
        internal static bool ObservePendingSteam(LocalSession s, PlayerSlot p, float delta) {
            SteamClaim claim;
            if (!SteamBodyOwners.TryGetValue(p, out claim)) return false;
            // A stale claim, a player no longer in the wound, or a control version that has moved
            // on removes the claim.
            if (!claim.Current(s, SceneManager.GetActiveScene().handle) || !InSteamWound(p) || !claim.VersionMatches(SteamControlVersion(s, p))) {
                SteamBodyOwners.Remove(p);
                return false;
            }
            // While gameplay or the player is blocked, the claim is reported as not ready with no
            // elapsed time and is kept.
            if (!s.GameplayAllowed || !p.Alive || !p.Connected || p.Suspended || p.WaitingForExit
                || s.Transitions.Pending || (s.Arrival?.Holds(p) ?? false) || s.Sequences.SharedCinematic
                || s.Transports.Has(p) || s.Rescue.IsGhost(p)) {
                claim.OrphanReady(false, 0f, false);
                return false;
            }
            if (claim.WarnAfter(delta)) s.ReportFlow("steam", "wound still holds control after 2 gameplay seconds; version=" +
                claim.ControlVersion + " destroyedSource=" + claim.SourceDestroyed, p.Index + 1);
            // `live` selects the mode. A live source uses the captured-wound checks, and a
            // destroyed source uses the destroyed-source checks in `SteamOrphanBodyEligible`.
            bool live = !claim.SourceDestroyed;
            if (!claim.OrphanReady(SteamOrphanEligible(s, p, claim, live), delta, live)) return false;
            // The player's context stays entered for the whole recovery request and is released
            // when the `using` block ends.
            using (var context = s.Context.Enter(p, false)) {
                bool reserved = false;
                try {
                    // The winner callback re-checks eligibility at commit time and tries to
                    // reserve. `reserved` is captured by the lambda so the `finally` block can see
                    // the outcome.
                    s.Recovery.Begin(p, hazard: true, steamOrphan: true, reserveSteam: () => {
                        bool precommit = s.Context.CurrentIdentity && !s.Context.IsTargetSelection
                            && ReferenceEquals(s.Context.Current, p) && s.NativeStateCurrent
                            && SteamOrphanEligible(s, p, claim, live);
                        reserved = claim.TryReserveOrphanRecovery(precommit);
                        return reserved;
                    });
                } finally {
                    // Cancellation and prestart failure release any reservation.
                    // Recovery's commit callback consumes one that started.
                    if (!reserved) claim.TryReserveOrphanRecovery(false);
                }
                // No reservation still counts as handled for this call.
                if (!reserved) return true;
                if (ReferenceEquals(LocalSession.Active, s) && claim.Actor.Current)
                    s.ReportFlow("steam", (live ? "captured live wound timeout" : "destroyed source")
                        + ": individual hazard recovery requested without additional damage; active="
                        + s.Recovery.Active(p), p.Index + 1);
            }
            return true;
        }
        /// <summary>
        /// Adds a session-wide check: other players' sequences must not block, and peers confirmed
        /// as captured steam wounds are passed in for that check.
        /// </summary>
        private static bool SteamOrphanEligible(LocalSession s, PlayerSlot p, SteamClaim claim, bool live) {
            if (!SteamOrphanBodyEligible(s, p, claim, live)) return false;
            return !s.Sequences.OthersBlockSteamRecovery(p, peer => ConfirmedSteamPeer(s, peer));
        }
        /// <summary>
        /// A peer counts only when its claim was taken while control was free, it is body-eligible
        /// in its own live or destroyed mode, and its wound still has the captured layout.
        /// </summary>
        internal static bool ConfirmedSteamPeer(LocalSession s, PlayerSlot peer) {
            SteamClaim peerClaim;
            return SteamBodyOwners.TryGetValue(peer, out peerClaim) && peerClaim.AcquiredFromFree
                && SteamOrphanBodyEligible(s, peer, peerClaim, !peerClaim.SourceDestroyed)
                && CapturedSteamWound(s, peer, peerClaim);
        }
        /// <summary>
        /// The claim's wound machine must resolve to `p`, its active state must match the action
        /// layout, and it must have the `FINISHED` to `Idle` exit.
        /// </summary>
        private static bool CapturedSteamWound(LocalSession s, PlayerSlot p, SteamClaim claim) {
            var wound = claim.Wound;
            if (wound == null) return false;
            var state = wound.ActiveState;
            if (state == null || !ReferenceEquals(s.Resolve(wound), p)) return false;
            var actions = state.Actions ?? Array.Empty<FsmStateAction>();
            return SteamWoundLayoutMatches(actions) && SteamWoundFinishedEvent(wound, state) != null;
        }
        private static bool SteamOrphanBodyEligible(LocalSession s, PlayerSlot p, SteamClaim claim, bool live) {
            // The `live ? SourceDestroyed : !SourceDestroyed` term requires an existing source in
            // live mode and a destroyed one otherwise. The remaining terms require the claim to be
            // confirmed, latest, current and version-matched, and the player to be free of every
            // listed lock.
            if (!ReferenceEquals(LocalSession.Active, s) || !s.AcceptsNewWork || !s.Death.Enabled || s.Death.Active
                || (live ? claim.SourceDestroyed : !claim.SourceDestroyed) || claim.ControlVersion == null
                || !LatestSteamClaim(claim) || !claim.Current(s, SceneManager.GetActiveScene().handle)
                || !claim.VersionMatches(SteamControlVersion(s, p)) || claim.Wound == null
                || !SteamWoundStateActive(p, claim.Wound) || !s.GameplayAllowed || !p.Alive || !p.Connected
                || p.Suspended || p.WaitingForExit || !p.Hero.controlReqlinquished || s.Recovery.Active(p)
                || s.ActionCleanup.IsActive(p) || s.Transitions.Pending || (s.Arrival?.Holds(p) ?? false)
                || s.Sequences.SharedCinematic || s.Transports.Has(p) || s.Rescue.IsGhost(p)
                || p.Data.atBench || p.Data.isInventoryOpen || p.Error.Length != 0) return false;
            // Live mode also needs co-op, a surviving `STEAM` damager in the claim's scene, and
            // the captured wound layout.
            if (live && (s.Count < 2 || !claim.SourceDamager || claim.SourceDamager.hazardType != GlobalEnums.HazardType.STEAM
                || claim.SourceDamager.gameObject.scene.handle != claim.Scene
                || !CapturedSteamWound(s, p, claim))) return false;
            var hero = p.Hero;
            var state = hero.cState;
            // Last, the hero must be positioned and not stunned, recoiling, dying, respawning,
            // transitioning or lock-blocked.
            return hero.isHeroInPosition && !hero.IsStunned && !state.recoiling
                && !state.hazardDeath && !state.hazardRespawning
                && !state.transitioning && !state.isInCutsceneMovement
                && !hero.IsBlocked(GlobalEnums.HeroLockStates.Event)
                && !hero.IsBlocked(GlobalEnums.HeroLockStates.Transition)
                && !hero.IsBlocked(GlobalEnums.HeroLockStates.All);
        }
        /// <summary>
        /// Harmony prefix: a false return skips the original method. The stack boundary is written
        /// into `__state` in `finally` because `RouteFsmContact` overwrites `__state` through its
        /// `out` parameter.
        /// </summary>
        private static bool SteamContactPrefix(HutongGames.PlayMaker.Fsm __instance, MethodBase __originalMethod, object[] __args,
            out SteamContactScope __state) {
            __state = default(SteamContactScope);
            var stack = FsmStackBoundary.Capture();
            try { return RouteFsmContact(__instance, __originalMethod, __args, out __state); }
            finally { __state.Stack = stack; }
        }
        /// <summary>
        /// Tries routes in a fixed order: silk strand, updraft, pollen, trigger exit, steam
        /// template, steam source, non-steam sensor, then a claimed steam contact. The first route
        /// that applies returns.
        /// </summary>
        private static bool RouteFsmContact(HutongGames.PlayMaker.Fsm __instance, MethodBase __originalMethod, object[] __args,
            out SteamContactScope __state) {
            __state = default(SteamContactScope);
            var s = LocalSession.Active;
            // Exit events skip the strand, pollen and template routes.
            bool ended = __originalMethod.Name == "OnTriggerExit2D";
            if (!ended && GrandMotherSilk.Strand(s, __instance) && __args.Length != 0) {
                var strandBody = __args[0] as Collider2D;
                if (strandBody != null && strandBody) {
                    var contacted = s.Resolve(strandBody);
                    // The collider must resolve to a player whose own hero is the collider's
                    // parent.
                    var car = strandBody.GetComponentInParent<HeroController>();
                    if (contacted != null && ReferenceEquals(car, contacted.Hero)) {
                        // An ineligible player skips the original method entirely.
                        if (!PartySwitches.Eligible(s, contacted)) return false;
                        __state = new SteamContactScope(s.Context.Enter(contacted, false), null, null, null, null, null) {
                            SilkStrand = ContactOrigin.Enter(strandBody)
                        };
                        return true;
                    }
                }
            }
            bool updraftExit = false;
            var updraft = FindUpdraftContact(s, __instance, __args, ended, out updraftExit);
            // An updraft exit found by the search skips the original method.
            if (updraftExit) return false;
            if (updraft != null) {
                var leasePending = s.Context.Enter(updraft.Player, false);
                // If the entered context is not that player, the lease is released and the
                // original is skipped.
                if (!s.Context.CurrentIdentity || s.Context.IsTargetSelection
                    || !ReferenceEquals(s.Context.Current, updraft.Player)) { leasePending.Dispose(); return false; }
                // The previous `updraftContact` is kept in the scope before the field is replaced.
                __state = new SteamContactScope(leasePending, null, null, updraft, updraftContact, null);
                updraftContact = updraft;
                return true;
            }
            // One predicate owns both poison prefabs. Per-event actor binding
            // prevents a secondary body from reusing primary-only coordinates,
            // while divergent actors and prefabs may enter concurrently.
            if (!ended && s != null && s.Bound && s.Count > 1) {
                var poison = PollenRoot(((Component)__instance.Owner)?.gameObject);
                if (poison != null && __args.Length != 0) {
                    var body = __args[0] as Collider2D;
                    if (body != null && body) {
                        var owner = s.Resolve(body);
                        // Only the player's own body collider is routed. A collider on a retired
                        // source instead skips the original.
                        if (owner != null && SteamBodyCollider(owner, body)) {
                            if (!PollenActor(s, owner)) return false;
                            var leaseContact = s.Context.Enter(owner, false);
                            if (!s.Context.CurrentIdentity || !ReferenceEquals(s.Context.Current, owner)) { leaseContact.Dispose(); return false; }
                            __state = new SteamContactScope(leaseContact, null, null, null, null, PushPollenContact(s, owner, poison, null, false));
                            return true;
                        } else if (s.RetiredSource(body.gameObject)) return false;
                    }
                }
            }
            // Trigger exits only get the normal scope.
            if (ended) {
                NativeContext.Lease lease;
                bool normal = ScopePrefix(__instance, __originalMethod, out lease);
                __state = new SteamContactScope(lease, null, null, null, null, null);
                return normal;
            }
            bool steam = SteamCoop(s);
            bool template = steam && SteamTemplate(__instance);
            // The template path always skips the original. It routes an impact only when the
            // collider belongs to a player's body.
            if (template) {
                // Authored colliders never begin the hazard here. Retain the complete
                // geometry identity, but route the impact to the exact body at
                // that collider.
                if (__args.Length != 0) {
                    var geometry = __args[0] as Collider2D;
                    if (geometry != null && geometry) {
                        var source = s.Resolve(geometry.gameObject);
                        if (source != null && SteamBodyCollider(source, geometry))
                            RouteSteamImpact(s, source, ((Component)__instance.Owner).GetComponent<DamageHero>(),
                                "template contact");
                    }
                }
                return false;
            }
            bool steamSource = steam && SteamSource(__instance);
            // Reached only in steam co-op for a steam source, and that case gets the normal scope.
            if (steamSource) { NativeContext.Lease lease; bool normal = ScopePrefix(__instance, __originalMethod, out lease); __state = new SteamContactScope(lease, null, null, null, null, null); return normal; }
            // Any steam source reaching this point has `SteamCoop` false, so the plain path
            // handles it.
            if (s == null || !s.Bound || s.Count < 2 || !SteamSource(__instance)) {
                // A non-Steam sensor owned by no player may report a player body;
                // pair it with exactly that body's local geometry.
                PlayerSlot pollenActor = null;
                if (s != null && s.Bound && s.Count > 1 && __args.Length != 0) {
                    var body = __args[0] as Collider2D;
                    // The sensor's owner must not resolve to a player, and the body must be that
                    // player's own collider.
                    if (body != null && body && __instance.Owner && s.Resolve(__instance.Owner.gameObject) == null) {
                        var owner = s.Resolve(body);
                        if (owner != null && SteamBodyCollider(owner, body) && PollenActor(s, owner))
                            pollenActor = owner;
                    }
                }
                NativeContext.Lease lease2; bool normal2 = ScopePrefix(__instance, __originalMethod, out lease2);
                __state = new SteamContactScope(lease2, null, null, null, null,
                    normal2 && pollenActor != null ? PushPollenContact(s, pollenActor, null, null, false) : null);
                return normal2;
            }
            bool rejected;
            var contactOwner = ContactOwner(s, __args, out rejected);
            if (contactOwner == null) {
                // A rejected contact skips the original. No owner otherwise falls back to the
                // normal scope.
                if (rejected) return false;
                NativeContext.Lease plainLease; bool plain = ScopePrefix(__instance, __originalMethod, out plainLease);
                __state = new SteamContactScope(plainLease, null, null, null, null, null);
                return plain;
            }
            var contactBody = __args.Length != 0 ? __args[0] as Collider2D : null;
            // A collider that is neither the hero's object nor one of its children is treated as
            // foreign and gets the normal scope.
            if (contactBody == null || !contactBody
                || (!ReferenceEquals(contactBody.gameObject, contactOwner.Hero.gameObject)
                    && !ReferenceEquals(contactBody.GetComponentInParent<HeroController>(), contactOwner.Hero))) {
                NativeContext.Lease foreignLease; bool foreign = ScopePrefix(__instance, __originalMethod, out foreignLease);
                __state = new SteamContactScope(foreignLease, null, null, null, null, null);
                return foreign;
            }
            if (!s.AcceptsNewWork || !ContactAllowed(s, contactOwner)) return false;
            int scene = SteamScene(__instance);
            // Walks the contact chain outward. The same source already serving another player's
            // current claim blocks this contact, so one source never drives two bodies in a nested
            // dispatch.
            for (var outer = steamContact; outer != null; outer = outer.Parent) {
                if (ReferenceEquals(outer.Source, __instance) && outer.Claim.Current(s, scene)
                    && !ReferenceEquals(outer.Claim.Player, contactOwner)) return false;
            }
            SteamClaims claims;
            // A live claim held by another body blocks this one, and the deferral is reported only
            // on the first block for this player.
            if (SteamOwners.TryGetValue(__instance, out claims) && claims.Blocks(contactOwner, claim =>
                claim.Current(s, scene) && SteamWoundStateActive(claim.Player) && LatestSteamClaim(claim)
                && claim.VersionMatches(SteamControlVersion(s, claim.Player)) && !claim.SourceDestroyed)) {
                if (claims.FirstBlockedReport(contactOwner.Index))
                    s.ReportFlow("steam", "contact deferred; another body owns the pending wound", contactOwner.Index + 1);
                return false;
            }
            // The new contact links to the current chain head as its `Parent`, forming a stack.
            var contact = new SteamContact(__instance, new SteamClaim(s, contactOwner, scene), contactBody, steamContact);
            var contactLease = s.Context.Enter(contactOwner, false);
            try {
                for (var nested = steamContact; nested != null; nested = nested.Parent) {
                    // A contact for the same player under a different source is marked ambiguous,
                    // since two sources now compete for one wound.
                    if (ReferenceEquals(nested.Claim.Player, contactOwner) && !ReferenceEquals(nested.Source, __instance))
                        nested.Ambiguous = true;
                }
                // Armed only when the context is this player, the claim is current, and the hero
                // still has control and is not yet in the wound.
                contact.Armed = s.Context.CurrentIdentity && !s.Context.IsTargetSelection
                    && ReferenceEquals(s.Context.Current, contactOwner) && contact.Claim.Current(s, scene)
                    && !contactOwner.Hero.controlReqlinquished && !SteamWoundStateActive(contactOwner);
                // The control version is recorded before the original runs, so a later change can
                // be measured against it.
                contact.BeforeVersion = SteamControlVersion(s, contactOwner);
                // `PriorClaim` stays null when the player has no stored claim.
                SteamBodyOwners.TryGetValue(contactOwner, out contact.PriorClaim);
                // The scope keeps the previous chain head before this contact is pushed.
                __state = new SteamContactScope(contactLease, steamContact, contact, null, null, null);
                steamContact = contact;
                return true;
            } catch {
                // Any failure before the scope reaches Harmony releases the lease and rethrows.
                contactLease.Dispose();
                throw;
            }
        }
    }
}
