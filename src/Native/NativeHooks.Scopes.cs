/*
 * Declares the nested helper types that the NativeHooks partial class uses around hooked game
 * calls. Most are small scope structs or classes: a hook captures leases, snapshots and identity
 * checks in one before the native call, then consults or disposes it afterwards. Identity checks
 * compare a captured session, room handle and ActorPreparation against the current ones, so
 * delayed or stale work can tell that its actor or room has gone. Reflection accessors reach
 * private game fields and methods, and a few trackers hold state across calls: steam claims,
 * pollen-pulse deduplication, hit windows and rosary reservations. Several constructors link to
 * the class-level trapWitness, clashContact or pollenContact value, forming a chain back to the
 * earlier entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace Cyrorix.Silksong.Native
{
    // Hero entry points only. Native arguments, commands, effects, and animations remain host-owned.
    // Hooks intentionally outlast sessions; live behavior checks the active session's lifecycle and primary actor at callback time.
    internal sealed partial class NativeHooks : IDisposable
    {
        /// <summary>
        /// Each accessor is static readonly, so the lookup by name runs once when the class is
        /// first used and every hook then shares it.
        /// </summary>
        private static class BreakableRangeFields
        {
            // Break-prompt range is HeroController.col2d plus this projection trigger list. The trigger admits
            // players and instantiated clones; native accessors already skip ignored and inactive objects.
            internal static readonly FieldAccess.InstanceField<HeroController, Collider2D> Body =
                FieldAccess.Instance<HeroController, Collider2D>("col2d");
            /// <summary>
            /// The mask and both tag lists are read from the projection tracker so the same filters
            /// can be applied to players and clones.
            /// </summary>
            internal static readonly FieldAccess.InstanceField<TrackTriggerObjects, int> Layers =
                FieldAccess.Instance<TrackTriggerObjects, int>("layerMask");
            internal static readonly FieldAccess.InstanceField<TrackTriggerObjects, List<string>> Include =
                FieldAccess.Instance<TrackTriggerObjects, List<string>>("tagIncludeList");
            internal static readonly FieldAccess.InstanceField<TrackTriggerObjects, List<string>> Exclude =
                FieldAccess.Instance<TrackTriggerObjects, List<string>>("tagExcludeList");
            /// <summary>
            /// These delegates take the tracker as their first argument and the candidate object as
            /// their second, so one delegate serves every TrackTriggerObjects instance.
            /// </summary>
            internal static readonly Func<TrackTriggerObjects, GameObject, bool> Ignored =
                FieldAccess.OpenMethod<Func<TrackTriggerObjects, GameObject, bool>>(typeof(TrackTriggerObjects), "IsIgnored", typeof(GameObject));
            internal static readonly Func<TrackTriggerObjects, GameObject, bool> Counted =
                FieldAccess.OpenMethod<Func<TrackTriggerObjects, GameObject, bool>>(typeof(TrackTriggerObjects), "IsCounted", typeof(GameObject));
        }

        /// <summary>
        /// Pairs the effect scope entered for an animation with the callback run that belongs to
        /// it, so both can be ended together.
        /// </summary>
        private readonly struct AnimationScope
        {
            internal readonly EffectScope Effect;
            internal readonly AnimationCallbacks.Run Run;

            internal AnimationScope(EffectScope effect, AnimationCallbacks.Run run) { Effect = effect; Run = run; }
        }

        /// <summary>
        /// Active is set only by the constructor, so default(BattleContactScope) reads as false and
        /// lets a caller tell that no context, origin or source lease was taken.
        /// </summary>
        private readonly struct BattleContactScope
        {
            internal readonly NativeContext.Lease Context;
            internal readonly ContactOrigin.Lease Origin;
            internal readonly PartyArenas.ContactLease Source;
            internal readonly bool Active;

            internal BattleContactScope(
                NativeContext.Lease context, ContactOrigin.Lease origin, PartyArenas.ContactLease source)
            {
                Context = context;
                Origin = origin;
                Source = source;
                Active = true;
            }
        }

        /// <summary>
        /// The ActorPreparation is built at construction, so it records the actor as it was when
        /// the cocoon opened and can later show whether that actor is still current.
        /// </summary>
        private readonly struct CocoonOpening
        {
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Actor;
            internal readonly ActorPreparation Identity;
            internal readonly NativeContext.Lease Scope;

            internal CocoonOpening(LocalSession session, PlayerSlot actor, NativeContext.Lease scope)
            {
                Session = session;
                Actor = actor;
                Identity = new ActorPreparation(session, actor);
                Scope = scope;
            }
        }

        /// <summary>
        /// Keeps the FSM together with the DamageHeroDirectly action found in it, so later code can
        /// act on that action within its own FSM.
        /// </summary>
        private sealed class GrinderHit
        {
            internal readonly DamageHeroDirectly Action;
            internal readonly Fsm Control;

            internal GrinderHit(Fsm control, DamageHeroDirectly action)
            {
                Control = control;
                Action = action;
            }
        }

        /// <summary>
        /// Carries the pooled spawn source alongside the object prepared for it.
        /// </summary>
        private readonly struct CombatPoolSpawn
        {
            internal readonly PooledSpawnSource Source;
            internal readonly GameObject Prepared;

            internal CombatPoolSpawn(PooledSpawnSource source, GameObject prepared)
            {
                Source = source;
                Prepared = prepared;
            }
        }

        /// <summary>
        /// Native records whether the native path was taken, alongside the context lease to
        /// release.
        /// </summary>
        private readonly struct DeathScope
        {
            internal readonly NativeContext.Lease Lease;
            internal readonly bool Native;

            internal DeathScope(NativeContext.Lease lease, bool native)
            {
                Lease = lease; Native = native;
            }
        }

        /// <summary>
        /// Before snapshots the primary player's stored-memory flag when the scope is built.
        /// Comparing it with the value after the native call shows whether that call changed it.
        /// The constructor needs a session with a primary player and data.
        /// </summary>
        private readonly struct MemoryScope
        {
            internal readonly NativeContext.Lease Lease;
            internal readonly LocalSession Session;
            internal readonly bool Before;

            internal MemoryScope(LocalSession session, NativeContext.Lease lease)
            {
                Session = session;
                Lease = lease;
                Before = session.Primary.Data.HasStoredMemoryState;
            }
        }

        /// <summary>
        /// Holds the context lease together with the story-equipment change to apply or undo when
        /// the scope ends.
        /// </summary>
        private readonly struct StoryScope
        {
            internal readonly NativeContext.Lease Lease;
            internal readonly PartyStoryEquipment.Change Change;

            internal StoryScope(NativeContext.Lease lease, PartyStoryEquipment.Change change)
            {
                Lease = lease; Change = change;
            }
        }

        /// <summary>
        /// Accepted is true for any constructed value and false only for
        /// default(InteractionRequestScope). Session and request are optional and stay null when
        /// not given.
        /// </summary>
        private readonly struct InteractionRequestScope
        {
            internal readonly NativeContext.Lease Lease;
            internal readonly bool Accepted;
            internal readonly LocalSession Session;
            internal readonly object Request;

            internal InteractionRequestScope(
                NativeContext.Lease lease, LocalSession session = null, object request = null)
            {
                Lease = lease;
                Accepted = true;
                Session = session;
                Request = request;
            }
        }

        /// <summary>
        /// Couples the camera's instant-position request with the context lease that was active
        /// when it was made.
        /// </summary>
        private readonly struct CameraInstantScope
        {
            internal readonly NativeContext.Lease Context;
            internal readonly CameraPositioning.InstantRequest Request;

            internal CameraInstantScope(NativeContext.Lease context, CameraPositioning.InstantRequest request)
            {
                Context = context;
                Request = request;
            }
        }

        /// <summary>
        /// The array is allocated once per instance and reused, so each query overwrites the
        /// results of the one before.
        /// </summary>
        private sealed class CameraQuery
        {
            // CameraController scans a fixed 256 slots. Do not use TriggerEnterEvent masks, transitions, or
            // update circles: they are coarser and would change native delay/release semantics.
            internal readonly Collider2D[] Buffer = new Collider2D[256];
        }

        /// <summary>
        /// Mutable holder for one payout, filled in step by step: the receiving player, their data
        /// and handle, the starting value and the amount.
        /// </summary>
        private sealed class BindPayout
        {
            internal LocalSession Session;
            internal PlayerSlot Player;
            internal PlayerData Data;
            internal ActorHandle Handle;
            internal int Before;
            internal int Amount;
        }

        /// <summary>
        /// Records which interactable was enabled under which session and request.
        /// </summary>
        private sealed class InteractionEnableFrame
        {
            internal readonly InteractableBase Source;
            internal readonly LocalSession Session;
            internal readonly object Request;

            internal InteractionEnableFrame(InteractableBase source, LocalSession session, object request)
            {
                Source = source; Session = session; Request = request;
            }

            /// <summary>
            /// True for any other source, or when no request was recorded. For the recorded source
            /// with a request, it is true only while that session is still the active one and its
            /// routing reports that it is closing this request. Example: the same source with a
            /// live request that is not closing yields false.
            /// </summary>
            internal bool Allows(InteractableBase source) { return !ReferenceEquals(Source, source) || Request == null ||
                    (ReferenceEquals(LocalSession.Active, Session) &&
                     Session.InteractionRouting.ClosingCurrent(Request)); }
        }

        /// <summary>
        /// Stores both the activation being entered and the one before it, so the earlier
        /// activation can be put back when the scope ends.
        /// </summary>
        private readonly struct TravelMenuScope
        {
            internal readonly NativeContext.Lease Lease;
            internal readonly TravelMenus.Activation Entry;
            internal readonly TravelMenus.Activation Previous;

            internal TravelMenuScope(
                NativeContext.Lease lease, TravelMenus.Activation entry, TravelMenus.Activation previous)
            {
                Lease = lease;
                Entry = entry;
                Previous = previous;
            }
        }

        /// <summary>
        /// Groups the routine to dispose, its cutscene input run and an optional coroutine handle,
        /// which may be null.
        /// </summary>
        private readonly struct RoutineStop
        {
            internal readonly IDisposable Routine;
            internal readonly TravelCutsceneInputs.Run Cutscene;
            internal readonly Coroutine Handle;

            internal RoutineStop(IDisposable routine, TravelCutsceneInputs.Run cutscene, Coroutine handle = null)
            {
                Routine = routine; Cutscene = cutscene; Handle = handle;
            }
        }

        /// <summary>
        /// ownsOrigin is true only for a constructed value, so disposing
        /// default(PlateCollisionLease) does nothing.
        /// </summary>
        private readonly struct PlateCollisionLease : IDisposable
        {
            internal readonly NativeContext.Lease Context;
            private readonly ContactOrigin.Lease origin;
            private readonly bool ownsOrigin;

            internal PlateCollisionLease(NativeContext.Lease context, ContactOrigin.Lease origin)
            {
                Context = context;
                this.origin = origin;
                ownsOrigin = true;
            }

            public void Dispose()
            {
                if (!ownsOrigin) return;
                // The finally makes the origin lease end even when disposing the context throws.
                // The context is released first.
                try { Context.Dispose(); }
                finally { origin.Dispose(); }
            }
        }

        /// <summary>
        /// Net is an int count, while Debit is a long so that summed debits have more room than the
        /// int net.
        /// </summary>
        private sealed class RosaryDebitState
        {
            internal int Net;
            internal long Debit;
        }

        /// <summary>
        /// Reservations form a stack: Previous is the reservation in effect before this one, and
        /// each entry pairs a wallet with the amount held against it.
        /// </summary>
        private sealed class RosaryReservation
        {
            internal readonly PlayerData Wallet;
            internal readonly long Amount;
            internal readonly RosaryReservation Previous;

            internal RosaryReservation(PlayerData wallet, long amount, RosaryReservation previous)
            {
                Wallet = wallet;
                Amount = amount;
                Previous = previous;
            }
        }

        /// <summary>
        /// RefreshClaimed marks whether the refresh step has been taken, and Stage names the phase
        /// reached. It starts at its default label until a later step changes it.
        /// </summary>
        private sealed class CurrencyDrainPhase
        {
            internal bool RefreshClaimed;
            // This names the currency-owned boundary or the absence of any observation, not a proved injury.
            internal string Stage = "before-refresh-or-unobserved";
        }

        /// <summary>
        /// HealthBefore records health before the hit, so the result can be found by comparing it
        /// with health afterwards. Allowed carries the decision made before the call.
        /// </summary>
        private readonly struct CombatHitScope
        {
            internal readonly NativeContext.Lease Lease;
            internal readonly PartyDamage.Observation Observation;
            internal readonly bool Allowed;
            internal readonly int HealthBefore;

            internal CombatHitScope(
                NativeContext.Lease lease, PartyDamage.Observation observation, bool allowed, int healthBefore)
            {
                Lease = lease;
                Observation = observation;
                Allowed = allowed;
                HealthBefore = healthBefore;
            }
        }

        /// <summary>
        /// Scans one FSM for the delayed-spike pattern. It finds a guarded "Hit" state, a state
        /// that collides into it, and exactly one spike-damage action in "Hazard Hit". Verified is
        /// true only when a collision state and a single damage action were found.
        /// </summary>
        private sealed class DelayedSpikeGraph
        {
            internal readonly FsmState CollisionState;
            internal readonly FsmState HitState;
            internal readonly FsmState DamageState;
            internal readonly DamageHeroDirectly Damage;
            internal readonly SendEventByName Wound;

            internal DelayedSpikeGraph(Fsm source)
            {
                // A state counts as Hit only when it is named "Hit", has a HAZARD edge to "Hazard
                // Hit" and has an enabled CanHeroTakeDamage action. If several match, the last one
                // wins.
                foreach (var state in source.States ?? Array.Empty<FsmState>())
                {
                    if (state.Name == "Hit" && HasEdge(state, "HAZARD", "Hazard Hit") &&
                        Array.Exists(state.Actions ?? Array.Empty<FsmStateAction>(), action => action is CanHeroTakeDamage && action.Enabled))
                        HitState = state;
                }
                // Without a Hit state the scan stops with every field null, so Verified is false.
                if (HitState == null) return;
                // States is non-null here because HitState was taken from it.
                foreach (var state in source.States)
                {
                    // A collision state needs a COLLIDE edge to "Hit" plus an action accepted by
                    // IsSpikeContactAction. The last matching state wins.
                    if (HasEdge(state, "COLLIDE", "Hit") &&
                        Array.Exists(state.Actions ?? Array.Empty<FsmStateAction>(), IsSpikeContactAction))
                        CollisionState = state;
                    if (state.Name != "Hazard Hit") continue;
                    foreach (var action in state.Actions ?? Array.Empty<FsmStateAction>())
                    {
                        var send = action as SendEventByName;
                        // Only the first enabled SendEventByName across the Hazard Hit states is
                        // kept as the wound sender.
                        if (send != null && action.Enabled && Wound == null) Wound = send;
                        var harm = action as DamageHeroDirectly;
                        if (harm != null && action.Enabled && harm.spikeHazard && !harm.sinkHazard)
                        {
                            // A second qualifying damage action makes the graph ambiguous: Damage
                            // is cleared and scanning stops, so Verified is false even though
                            // DamageState stays set.
                            if (Damage != null) { Damage = null; return; }
                            DamageState = state; Damage = harm;
                        }
                    }
                }
            }

            internal bool Verified { get { return CollisionState != null && Damage != null; } }

            /// <summary>
            /// True when some transition fires the named event into the named target state.
            /// Transitions with no event never match.
            /// </summary>
            private static bool HasEdge(FsmState state, string signal, string target)
            {
                return Array.Exists(state.Transitions ?? Array.Empty<FsmTransition>(),
                    edge => edge.FsmEvent?.Name == signal && edge.ToState == target);
            }
        }

        /// <summary>
        /// Snapshots the session, player, actor identity and room handle when a delayed spike
        /// contact begins. Hit and UsedOrdinarySpike are then set while that contact plays out.
        /// </summary>
        private sealed class DelayedSpikeContact
        {
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Player;
            internal readonly ActorPreparation Actor;
            internal readonly int Room;
            internal bool Hit;
            internal bool UsedOrdinarySpike;

            internal DelayedSpikeContact(LocalSession session, PlayerSlot p)
            {
                Session = session; Player = p; Actor = new ActorPreparation(session, p); Room = session.RoomHandle;
            }

            // Delayed work may race with a reload. Require the originating room and current actor before sound,
            // Damage Hero, camera shake, wound events, or the explicit native Deactivate clears the handoff.
            internal bool Current(LocalSession s, Fsm fsm)
            { return ReferenceEquals(Session, s) && Room == s.RoomHandle && fsm.Owner != null &&
                     fsm.GameObject.scene.handle == Room && Actor.Current && Player.Connected &&
                     ContactAllowed(s, Player); }
        }

        /// <summary>
        /// Captures the state present when an NPC's end action starts, so that saving and sending
        /// events can be refused later if any of it has moved on. That state covers the session,
        /// routing serials, room, actors, game manager and dialogue footer.
        /// </summary>
        private sealed class NpcEndActionFrame
        {
            internal readonly NPCControlBase Source;
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Player;
            private readonly long serial;
            private readonly long dialogueSerial;
            private readonly int room;
            private readonly ActorPreparation actor;
            private readonly ActorPreparation primary;
            private readonly Func<bool> footerCurrent;
            private readonly GameManager manager;
            internal bool SourceDestroyed;

            internal NpcEndActionFrame(NPCControlBase source, LocalSession session)
            {
                Source = source;
                Session = session;
                // With no session only Source is set, and both SaveAllowed and EventAllowed then
                // return true.
                if (session == null) return;
                serial = session.InteractionRouting.ActivationSerial;
                manager = session.Manager;
                dialogueSerial = session.InteractionRouting.DialogueSerial;
                room = session.RoomHandle;
                // The player is the routing's cleanup owner for this source if there is one,
                // otherwise the current context player, otherwise the primary player.
                Player = session.InteractionRouting.CleanupOwner(source) ?? session.Context.Current ?? session.Primary;
                actor = new ActorPreparation(session, Player);
                primary = new ActorPreparation(session, session.Primary);
                footerCurrent = DialogueCloseRoutines.CaptureNativeFooter(source);
            }

            /// <summary>
            /// Saving needs the captured session to still be active, the primary player to be the
            /// same actor and the session to keep the same GameManager.
            /// </summary>
            internal bool SaveAllowed { get { return Session == null || (ReferenceEquals(LocalSession.Active, Session) &&
                primary.Current && ReferenceEquals(Session.Manager, manager)); } }
            /// <summary>
            /// Events additionally need the source to be intact, the same room, the same actor,
            /// unchanged activation and dialogue serials, and a footer check that passes. A missing
            /// footer check counts as passing.
            /// </summary>
            internal bool EventAllowed { get {
                    return SaveAllowed && (Session == null || (!SourceDestroyed && room == Session.RoomHandle &&
                           actor.Current && Session.InteractionRouting.ActivationSerial == serial &&
                           Session.InteractionRouting.DialogueSerial == dialogueSerial && (footerCurrent?.Invoke() ?? true)));
                } }
        }

        // One local action is in flight at a time. Save and restore both the replaced and original selection.
        private readonly struct HeroActionScope : IDisposable
        {
            private readonly HeroControllerMethods action;
            private readonly HeroController hero;
            private readonly bool hasHero;
            internal readonly NativeContext.Lease Lease;
            private readonly FsmOrigins.Lease origin;

            /// <summary>
            /// Reads the action's current hero and hasHero values before any replacement, so
            /// Dispose can write back exactly what the native action held.
            /// </summary>
            internal HeroActionScope(HeroControllerMethods action, NativeContext.Lease lease)
            {
                this.action = action;
                Lease = lease;
                hero = ActionHero.Get(action);
                hasHero = ActionHasHero.Get(action);
                origin = FsmOrigins.Enter(null, action, "hero-action");
            }

            /// <summary>
            /// Restores the hero fields first, then releases the lease and then the origin. The
            /// nested finally blocks make each later release run even if an earlier step throws.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (action != null)
                    {
                        ActionHero.Set(action, hero);
                        ActionHasHero.Set(action, hasHero);
                    }
                }
                finally { try { Lease.Dispose(); } finally { if (action != null) origin.Dispose(); } }
            }
        }

        /// <summary>
        /// active is true only for a constructed value, so disposing default(EffectScope) is a
        /// no-op. Dispose releases the context before the FSM origin.
        /// </summary>
        private readonly struct EffectScope : IDisposable
        {
            private readonly NativeContext.Lease context;
            private readonly FsmOrigins.Lease origin;
            private readonly bool active;

            internal EffectScope(NativeContext.Lease context, FsmState state, FsmStateAction action, string phase)
            {
                this.context = context;
                origin = FsmOrigins.Enter(state, action, phase);
                active = true;
            }

            public void Dispose()
            {
                if (!active) return;
                try { context.Dispose(); }
                finally { origin.Dispose(); }
            }
        }

        /// <summary>
        /// Keeps the context lease with the shared-weakness view that was taken under it.
        /// </summary>
        private readonly struct WeakHeroLoopScope
        {
            internal readonly NativeContext.Lease Context;
            internal readonly SharedWeakness.NativeView View;

            internal WeakHeroLoopScope(NativeContext.Lease context, SharedWeakness.NativeView view)
            {
                Context = context;
                View = view;
            }
        }

        /// <summary>
        /// Confirm is the callback to run for the stop, kept next to the lease that scopes it.
        /// </summary>
        private readonly struct WeakAnimationStop
        {
            internal readonly NativeContext.Lease Scope;
            internal readonly Action Confirm;

            internal WeakAnimationStop(NativeContext.Lease scope, Action confirm)
            { Scope = scope; Confirm = confirm; }
        }

        /// <summary>
        /// The check runs in three stages. A destroyed or inactive body never reaches. The sensor
        /// bounds are then grown by 0.12 in size, which is 0.06 per side, and must overlap the
        /// body's bounds. After that, either physics contact or a measured gap of at most 0.06
        /// counts. Example: a body 0.05 away passes every stage, while one 0.07 away fails the
        /// bounds test.
        /// </summary>
        internal static bool ColliderReaches(Collider2D sensor, Collider2D body)
        {
            if (!body || !body.isActiveAndEnabled) return false;
            var area = sensor.bounds;
            area.Expand(0.12f);
            if (!area.Intersects(body.bounds)) return false;
            if (sensor.IsTouching(body)) return true;
            var measured = sensor.Distance(body);
            return measured.isValid && (measured.isOverlapped || measured.distance <= 0.06f);
        }

        /// <summary>
        /// True only when the frame's session is still the active one and accepts new work, its
        /// source FSM still has an owner, and both the FSM's active state and the action's state
        /// are the frame's captured state.
        /// </summary>
        private static bool ActionFrameCurrent(ref hz frame)
        {
            return ReferenceEquals(LocalSession.Active, frame.session) && frame.session.AcceptsNewWork &&
                frame.source.Owner && ReferenceEquals(frame.source.ActiveState, frame.state) && ReferenceEquals(frame.action.State, frame.state);
        }

        /// <summary>
        /// Ties a receiver to the player who touched it. The identity is captured when the contact
        /// is made.
        /// </summary>
        internal sealed class HarvestContact
        {
            internal readonly MonoBehaviour Receiver;
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Player;
            private readonly ActorPreparation identity;

            internal HarvestContact(MonoBehaviour receiver, LocalSession session, PlayerSlot player)
            {
                Receiver = receiver; Session = session; Player = player;
                identity = new ActorPreparation(session, player);
            }

            /// <summary>
            /// Current needs the same active session, the same actor, and the player still both
            /// requested and ready.
            /// </summary>
            internal bool Current { get { return ReferenceEquals(LocalSession.Active, Session) && identity.Current &&
                        Player.Requested && Player.Ready; } }
        }

        /// <summary>
        /// Until is the time the flash should end. Identity lets a late restore confirm that the
        /// actor is unchanged.
        /// </summary>
        private sealed class HitFlash
        {
            internal readonly ActorPreparation Identity;
            internal readonly Coroutine Routine;
            internal readonly double Until;

            internal HitFlash(ActorPreparation identity, Coroutine routine, double until)
            {
                Identity = identity; Routine = routine; Until = until;
            }
        }

        /// <summary>
        /// Block is a single shared instance, so values set by one use remain in it for the next
        /// use unless they are overwritten or cleared.
        /// </summary>
        private static class FlashProperties
        {
            // Shader ids are Unity process-global. Materials and renderers remain scene-owned, so stale flashes
            // are tracked by renderer and restored only if the same room and actor are still current.
            internal static readonly int Amount = Shader.PropertyToID("_FlashAmount");
            internal static readonly int Color = Shader.PropertyToID("_FlashColor");
            internal static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Holds the recoil and invulnerability windows of one hit together with the actor, room
        /// handle and end time of that hit.
        /// </summary>
        private sealed class HitWindows
        {
            internal HitWindow Recoil;
            internal HitWindow Invulnerability;
            internal ActorPreparation HitActor;
            internal int HitRoom;
            internal double HitUntil;
        }

        // Foreign coroutine wrappers own their native enumerator. Disposing that foreign wrapper stops the
        // inner enumerator too, so hitstop/recoil cannot release or advance the next actor early.
        private sealed class HitWindow : IEnumerator, IDisposable
        {
            private readonly IEnumerator native;
            internal readonly ActorPreparation Actor;
            private bool started;
            private bool ended;
            internal bool Interrupted { get; private set; }

            internal HitWindow(LocalSession session, PlayerSlot p, IEnumerator native)
            {
                Actor = new ActorPreparation(session, p);
                this.native = native;
            }

            public object Current { get { return native.Current; } }
            /// <summary>
            /// The first call marks the window as started. ended is set only once the native
            /// enumerator reports that it is exhausted.
            /// </summary>
            public bool MoveNext()
            {
                started = true;
                if (native.MoveNext()) return true;
                ended = true;
                return false;
            }
            /// <summary>
            /// The wrapped native routine cannot be rewound, so Reset always throws.
            /// </summary>
            public void Reset() { throw new NotSupportedException(); }

            // hitstop and recoil share this wrapper. Dispose is their first common foreign event, whether the
            // owner forgets the yielded wrapper or stops it directly. Native wound/spinner continuations stay
            // attached to their original timeline; calling their cleanup here would change native timing.
            public void Dispose()
            {
                // Interrupted is true only when Dispose comes after at least one step and before
                // the native enumerator finished. Disposing before the first step, or after
                // completion, leaves it false.
                Interrupted = started && !ended;
                (native as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Previous holds the witness that was current when this one was made, so that earlier
        /// witness stays reachable. CentipedeImpact is only set when an impact point is passed.
        /// </summary>
        private sealed class TrapWitness
        {
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Target;
            internal readonly ActorPreparation Identity;
            internal readonly TrapWitness Previous;
            internal readonly Vector2? CentipedeImpact;

            internal TrapWitness(LocalSession session, PlayerSlot target, Vector2? impact = null)
            {
                Session = session;
                Target = target;
                Identity = new ActorPreparation(session, target);
                Previous = trapWitness;
                CentipedeImpact = impact;
            }
        }

        /// <summary>
        /// Names the session and player that own an invincibility period, with an identity snapshot
        /// to check later.
        /// </summary>
        private sealed class InvincibilityOwner
        {
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Player;
            internal readonly ActorPreparation Actor;

            internal InvincibilityOwner(LocalSession session, PlayerSlot player)
            {
                Session = session; Player = player; Actor = new ActorPreparation(session, player);
            }
        }

        /// <summary>
        /// Previous links to the clash contact current at construction, and Current checks that the
        /// session is still active and the actor unchanged.
        /// </summary>
        private sealed class ClashContact
        {
            internal readonly DamageHero Host;
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Player;
            internal readonly ActorPreparation Actor;
            internal readonly ClashContact Previous;

            internal ClashContact(DamageHero host, LocalSession session, PlayerSlot player)
            {
                Host = host;
                Session = session;
                Player = player;
                Actor = new ActorPreparation(session, player);
                Previous = clashContact;
            }

            internal bool Current { get { return ReferenceEquals(LocalSession.Active, Session) && Actor.Current; } }
        }

        private sealed class PartySpinner
        {
            // Native spinner cocoons use this until the group finishes loading.
            internal bool Preparing;
            /// <summary>
            /// NativeGroupLoad is a separate flag, kept next to Preparing.
            /// </summary>
            internal bool NativeGroupLoad;
        }

        /// <summary>
        /// Deduplicates pollen contacts within one rendered frame of one session, treating contacts
        /// as a bit set of recipients.
        /// </summary>
        internal sealed class PollenPulse
        {
            // PollenHero keeps meter/heal/FSM behavior Local 1 only. Native emits one pulse for the whole
            // retained raid, so expose the same non-Local-1 damage contacts that PollenHero cannot see.
            // One native pulse reaches each spawned player once. Same-frame duplicates arise when two players
            // share a native trigger, the native broadcast and local forwarding both run, or a participant uses
            // both retained pollen FSMs. Distinct frames must produce separate healing contacts.
            private Guid session;
            private int frame;
            private int delivered;

            internal int NewRecipients(Guid current, int renderedFrame, int contacts)
            {
                // A new session or frame clears the delivered set, so contacts in a later frame
                // count again.
                if (session != current || frame != renderedFrame)
                {
                    session = current;
                    frame = renderedFrame;
                    delivered = 0;
                }
                // Returns only the bits not yet delivered in this frame. Example: in frame 10,
                // contacts 0b011 returns 0b011 and a later 0b110 returns 0b100; in frame 11, 0b010
                // returns 0b010.
                int added = contacts & ~delivered;
                delivered |= contacts;
                return added;
            }
        }

        /// <summary>
        /// Records one pollen contact: the player, the root and trigger involved, and whether it
        /// arrived by forwarding. Previous links to the pollen contact current at construction.
        /// </summary>
        private sealed class PollenContact
        {
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Player;
            internal readonly ActorPreparation Identity;
            internal readonly PollenContact Previous;
            internal readonly Transform Root;
            internal readonly Trigger2dEventLayer Trigger;
            internal readonly bool Forwarded;

            internal PollenContact(
                LocalSession session, PlayerSlot player, Transform root, Trigger2dEventLayer trigger, bool forwarded)
            {
                Session = session;
                Player = player;
                Identity = new ActorPreparation(session, player);
                Previous = pollenContact;
                Root = root;
                Trigger = trigger;
                Forwarded = forwarded;
            }
        }

        /// <summary>
        /// Pairs the lease with the pollen contact active under it.
        /// </summary>
        private readonly struct PollenScope
        {
            internal readonly NativeContext.Lease Lease;
            internal readonly PollenContact Contact;

            internal PollenScope(NativeContext.Lease lease, PollenContact contact)
            { Lease = lease; Contact = contact; }
        }

        // Expose the same untouched replenish path as a remote-event recipient, then restore its builder.
        // The arrays are thread-static and each native path finishes building plus eventing before returning,
        // so nested localized owners can never observe another operation's unsaved economy state.
        private static class ReplenishScratch
        {
            /// <summary>
            /// ThreadStatic gives each thread its own counter, starting at zero, for how deeply
            /// replenish work is nested.
            /// </summary>
            [ThreadStatic] internal static int Depth;
            /// <summary>
            /// Accessors for ToolItemManager's private static scratch arrays and liquid-cost
            /// dictionary, which a nested scope saves and puts back.
            /// </summary>
            internal static readonly FieldAccess.StaticField<float[]> Start =
                FieldAccess.Static<float[]>(typeof(ToolItemManager), "_startingCurrencyAmounts");
            internal static readonly FieldAccess.StaticField<float[]> End =
                FieldAccess.Static<float[]>(typeof(ToolItemManager), "_endingCurrencyAmounts");
            internal static readonly FieldAccess.StaticField<Dictionary<ToolItemStatesLiquid, int>> Liquid =
                FieldAccess.Static<Dictionary<ToolItemStatesLiquid, int>>(
                    typeof(ToolItemManager), "_liquidCostsTemp");
        }

        /// <summary>
        /// Entered distinguishes a constructed scope from default. When nested, the constructor
        /// saves the current scratch references so Restore can reinstate them.
        /// </summary>
        private readonly struct ReplenishScratchScope
        {
            internal readonly bool Entered;
            internal readonly bool Nested;
            internal readonly float[] Start;
            internal readonly float[] End;
            internal readonly Dictionary<ToolItemStatesLiquid, int> Liquid;

            internal ReplenishScratchScope(bool nested)
            {
                Entered = true;
                Nested = nested;
                Start = nested ? ReplenishScratch.Start.Get() : null;
                End = nested ? ReplenishScratch.End.Get() : null;
                Liquid = nested ? ReplenishScratch.Liquid.Get() : null;
            }

            /// <summary>
            /// Restore puts back the saved references, not copies, so it undoes a replaced array
            /// but not edits made inside the same array. A non-nested scope restores nothing.
            /// </summary>
            internal void Restore()
            {
                if (!Nested) return;
                ReplenishScratch.Start.Set(Start);
                ReplenishScratch.End.Set(End);
                ReplenishScratch.Liquid.Set(Liquid);
            }
        }

        /// <summary>
        /// Records the exact hero instance that subscribed, so removal targets only that instance's
        /// subscription.
        /// </summary>
        private sealed class TrackerSubscription
        {
            // TrackerIcons may replace the instance behind Hero_Hornet.Instance after its first probe, but
            // control events emitted by the old hero must still reach its register hook. Remove only this life.
            internal readonly HeroController Hero;

            internal TrackerSubscription(HeroController hero)
            {
                Hero = hero;
            }
        }

        /// <summary>
        /// StackDepth records the FSM execution stack depth at entry. Room is the session's room
        /// handle, or 0 when there is no session.
        /// </summary>
        private readonly struct FsmPulse
        {
            internal readonly NativeContext.Lease Lease;
            internal readonly int StackDepth;
            internal readonly LocalSession Session;
            internal readonly FsmState State;
            internal readonly Fsm Previous;
            internal readonly int Room;

            internal FsmPulse(
                NativeContext.Lease lease, int depth, LocalSession session = null, FsmState state = null, Fsm previous = null)
            {
                Lease = lease;
                StackDepth = depth;
                Session = session;
                State = state;
                Previous = previous;
                Room = session?.RoomHandle ?? 0;
            }
        }

        // Local scene-setup owners can throw paths that skip scoped restores. Unwind only to this entry
        // boundary instead of clearing the process-wide stack stored in older PlayMaker builds.
        private readonly struct FsmStackBoundary
        {
            /// <summary>
            /// depth has no value when no bound session was active at capture, and in that case
            /// RestoreOnFailure does nothing.
            /// </summary>
            private readonly int? depth;

            private FsmStackBoundary(int depth) { this.depth = depth; }

            internal static FsmStackBoundary Capture()
            {
                if (LocalSession.Active?.Bound != true) return default(FsmStackBoundary);
                return new FsmStackBoundary(FsmExecutionStack.StackCount);
            }

            internal void RestoreOnFailure(Exception failure)
            {
                // Unwinds to the captured depth only when a failure actually occurred, and leaves
                // normal exits untouched.
                if (failure != null && depth.HasValue) NativeHooks.RestoreFsmStack(depth.Value);
            }
        }

        private static class ShopRosaryQueue
        {
            /// <summary>
            /// GetValue(null) is used because the queue is a static field of CurrencyManager.
            /// </summary>
            internal static readonly FieldInfo Queue = FieldAccess.Field(typeof(CurrencyManager), "currencyQueue");
            // Shop purchases use a private queue struct. Resolve its single int field explicitly; the seed
            // accessor already checks that this native graph still exposes the documented field type.
            internal static readonly FieldInfo Amount = FieldAccess.Field(
                typeof(CurrencyManager).GetNestedType("CurrencyQueue", BindingFlags.NonPublic), "amount");

            internal static long Pending()
            {
                // Native purchases still queue this credit before confirmation. Until the host transaction
                // succeeds, the Save Wallet drain subtracts it so the wallet may remain locally debited.
                var first = ((System.Collections.IList)Queue.GetValue(null))[0];
                // Reads the first queued entry, so the queue must be non-empty. That entry and its
                // int amount are passed to PendingRosaryDebit.
                return PendingRosaryDebit(first, (int)Amount.GetValue(first));
            }
        }

        /// <summary>
        /// Accessors for SimpleShopMenu's private state, selected index, item list, confirm list
        /// and transition coroutine, resolved once by name.
        /// </summary>
        private static class ShopConfirmation
        {
            internal static readonly FieldAccess.InstanceField<SimpleShopMenu, int> State =
                FieldAccess.Instance<SimpleShopMenu, int>("state");
            internal static readonly FieldAccess.InstanceField<SimpleShopMenu, int> Selection =
                FieldAccess.Instance<SimpleShopMenu, int>("selectedIndex");
            internal static readonly FieldAccess.InstanceField<SimpleShopMenu, List<ISimpleShopItem>> Items =
                FieldAccess.Instance<SimpleShopMenu, List<ISimpleShopItem>>("shopItems");
            internal static readonly FieldAccess.InstanceField<SimpleShopMenu, UISelectionList> Dialog =
                FieldAccess.Instance<SimpleShopMenu, UISelectionList>("confirmList");
            internal static readonly FieldAccess.InstanceField<SimpleShopMenu, Coroutine> Transition =
                FieldAccess.Instance<SimpleShopMenu, Coroutine>("transitionStateRoutine");
        }

        /// <summary>
        /// Routing, view and closing are optional and default to null or false when only a lease is
        /// given.
        /// </summary>
        private readonly struct StockScope
        {
            internal readonly NativeContext.Lease Lease;
            internal readonly PartyInteractionRouting Routing;
            internal readonly PartyInteractionRouting.StockView View;
            internal readonly bool Closing;

            internal StockScope(
                NativeContext.Lease lease, PartyInteractionRouting routing = null,
                PartyInteractionRouting.StockView view = null, bool closing = false)
            {
                Lease = lease;
                Routing = routing;
                View = view;
                Closing = closing;
            }
        }

        /// <summary>
        /// Tracks one player's claim during a steam hazard in a given scene. It records the control
        /// version it acquired, timers for warning and for orphan recovery, and the damager that
        /// caused it.
        /// </summary>
        internal sealed class SteamClaim
        {
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Player;
            internal readonly ActorPreparation Actor;
            internal readonly int Scene;
            // Cleared when the virtual node is destroyed without retaining that native object.
            internal Fsm Wound;
            /// <summary>
            /// Null until Confirm records the version seen after control was relinquished. It is
            /// set at most once.
            /// </summary>
            internal int? ControlVersion;
            private float waiting;
            private bool warned;
            private bool initiallyFree;
            private bool orphanAttempted;
            private float orphanWaiting;
            private bool liveTimeout;
            internal const float LiveTimeoutSeconds = 5f;
            internal DamageHero SourceDamager;

            internal bool SourceDestroyed
            {
                // True only when a damager was recorded and Unity now reports that object
                // destroyed. A never-set damager gives false.
                get { return !ReferenceEquals(SourceDamager, null) && !SourceDamager; }
            }

            internal bool Confirm(int before, int after, bool wasFree = false)
            {
                // Fails if a version is already recorded or the before/after versions do not match
                // the RelinquishControl change.
                if (ControlVersion.HasValue || !PartyFleaGames.ControlVersionMatches("RelinquishControl", before, after))
                    return false;
                ControlVersion = after;
                initiallyFree = wasFree;
                return true;
            }

            /// <summary>
            /// Switching between live and non-live timing restarts the wait.
            /// </summary>
            internal bool OrphanReady(bool eligible, float delta, bool live = false)
            {
                if (live != liveTimeout)
                { orphanWaiting = 0f; liveTimeout = live; }
                // Any failed condition resets the wait, so recovery needs an unbroken eligible
                // stretch.
                if (orphanAttempted || !initiallyFree || !ControlVersion.HasValue || !eligible)
                {
                    orphanWaiting = 0f;
                    return false;
                }
                // Only positive finite deltas count, and live frames add at most 0.25. Example: in
                // live mode with one-second deltas, the wait reaches 5 seconds after 20 calls.
                if (delta > 0f && !float.IsInfinity(delta) && !float.IsNaN(delta))
                    orphanWaiting += live ? Math.Min(delta, 0.25f) : delta;
                return orphanWaiting >= (liveTimeout ? LiveTimeoutSeconds : 2f);
            }

            // The caller must revalidate the hero, room, session, player, and claim before this local-only
            // failed sequence mutates the wound FSM.
            internal bool TryReserveOrphanRecovery(bool contextValidated)
            {
                // An unvalidated context restarts the wait. A validated one reserves recovery once
                // and then never again.
                if (!contextValidated) { orphanWaiting = 0f; return false; }
                if (orphanAttempted || !initiallyFree || !ControlVersion.HasValue ||
                    orphanWaiting < (liveTimeout ? LiveTimeoutSeconds : 2f)) return false;
                orphanAttempted = true;
                return true;
            }

            internal bool AcquiredFromFree
            {
                get { return initiallyFree && ControlVersion.HasValue; }
            }

            internal bool VersionMatches(int version)
            {
                // With no version recorded yet, any version is accepted.
                return !ControlVersion.HasValue || ControlVersion.Value == version;
            }

            /// <summary>
            /// Starts timing only after a version is recorded, and returns true exactly once, when
            /// 2 seconds have built up.
            /// </summary>
            internal bool WarnAfter(float delta)
            {
                if (warned || !ControlVersion.HasValue) return false;
                if (delta > 0f && !float.IsInfinity(delta) && !float.IsNaN(delta)) waiting += delta;
                if (waiting < 2f) return false;
                warned = true;
                return true;
            }

            internal SteamClaim(LocalSession session, PlayerSlot p, int scene)
            {
                Session = session;
                Player = p;
                Actor = new ActorPreparation(session, p);
                Scene = scene;
            }

            /// <summary>
            /// Current needs the same session, the same scene, an unchanged actor and a player who
            /// is ready and requested.
            /// </summary>
            internal bool Current(LocalSession s, int scene)
            {
                return ReferenceEquals(Session, s) && Scene == scene && Actor.Current &&
                       Player.Ready && Player.Requested;
            }
        }

        internal sealed partial class SteamClaims
        {
            /// <summary>
            /// One bit per player index, marking which indices have already reported being blocked.
            /// </summary>
            private int reportedBlocked;

            /// <summary>
            /// Blocks when any other player's claim passes the pending test. The incoming player's
            /// own claim never blocks them.
            /// </summary>
            internal bool Blocks(PlayerSlot incoming, Func<SteamClaim, bool> pending)
            {
                foreach (var claim in Owners)
                    if (claim != null && !ReferenceEquals(claim.Player, incoming) && pending(claim)) return true;
                return false;
            }

            internal bool FirstBlockedReport(int index)
            {
                // The shift takes the index modulo 32, so indices 0 to 31 each get their own bit.
                // Example: index 3 reports once and then returns false until the mask is cleared.
                int mask = 1 << index;
                if ((reportedBlocked & mask) != 0) return false;
                reportedBlocked |= mask;
                return true;
            }

            internal void Remember(SteamClaim claim)
            {
                // A claim replaces any earlier one at the same player index, and the block reports
                // reset so every index can report again.
                Owners[claim.Player.Index] = claim;
                reportedBlocked = 0;
            }
        }
    }
}
