/*
 * Exposes the game-facing checks and actions that party exit logic relies on. These cover whether
 * a player may exit or regroup, whether a door or edge exit is usable, and firing the game's own
 * transition. For an edge exit, a player can be moved back inside the room after crossing its
 * trigger zone. A wait lease snapshots a player's velocity and simulation and hides their
 * renderers, then restores both only if the same hero and body still own the slot. The
 * cutscene-input tracker turns input blockers added by fast-travel cutscenes into one Block per
 * host, linked to the running cutscene step and to a tracker that releases blocks when hosts go
 * inactive, are disabled, lose their player or are cleared.
 */
using GlobalEnums;
using HutongGames.PlayMaker;
using Cyrorix.Silksong.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native
{
    /// <summary>
    /// Pairs a hold with its undo; the NativeWait implementation takes its snapshot when
    /// constructed, so Restore puts back what existed before Hold ran.
    /// </summary>
    internal abstract class TransitionWaitLease
    {
        internal abstract void Hold();
        internal abstract void Restore();
    }
    /// <summary>
    /// Nearly every member is virtual and only forwards to session or game state, so a subclass can
    /// replace any single check or action without touching the others.
    /// </summary>
    internal class TransitionBackend
    {
        protected readonly LocalSession Session;
        internal TransitionBackend(LocalSession session){Session=session;}
        /// <summary>
        /// Reads the private "activated" flag of a gate; Valid rejects a gate that has it set and
        /// Active reports it.
        /// </summary>
        private static readonly FieldAccess.InstanceField<TransitionPoint, bool> Activated=
            FieldAccess.Instance<TransitionPoint, bool>("activated");
        /// <summary>
        /// Binds the non-public TryDoTransition method once, as an open-instance delegate taking
        /// the gate first and the activating collider second, for Dispatch to call on edge exits.
        /// </summary>
        private static readonly Action<TransitionPoint, Collider2D> NativeGate=
            (Action<TransitionPoint, Collider2D>)Delegate.CreateDelegate(
                typeof(Action<TransitionPoint, Collider2D>),
                typeof(TransitionPoint).GetMethod(
                    "TryDoTransition",
                    BindingFlags.Instance|BindingFlags.NonPublic));
        internal virtual int GroupSize=>Session.Count;
        internal virtual bool RoomReady=>Session.RoomReady;
        internal virtual bool GameplayAllowed=>Session.GameplayAllowed;
        internal virtual bool ExitWithdrawHeld(PlayerSlot p)=>Session.Rescue.ExitWithdrawHeld(p);
        /// <summary>
        /// Overlap is tested on axis-aligned bounds, not exact collider shapes, and fails when
        /// either object is gone or the gate's collider is missing or disabled.
        /// </summary>
        internal virtual bool InsideWithdrawnExit(TransitionPoint gate,Collider2D body)
        {
            if(!gate||!body)return false;
            Collider2D zone=gate.GetComponent<Collider2D>();
            return zone&&zone.enabled&&zone.bounds.Intersects(body.bounds);
        }
        internal virtual bool DoorAvailable(TransitionPoint gate)
        {
            return !gate.IsDisabled&&!gate.IsBlocked;
        }
        /// <summary>
        /// Unlike DoorAvailable, this ignores IsDisabled and rejects only a blocked gate.
        /// </summary>
        internal virtual bool InspectedDoorAvailable(TransitionPoint gate)
        {
            return !gate.IsBlocked;
        }
        internal virtual bool DoorContact(TransitionPoint gate,PlayerSlot p)
        {
            return Session.Interactions.Contains(gate,p);
        }
        internal virtual bool LoadingBlock=>TransitionPoint.IsTransitionBlocked;
        /// <summary>
        /// Relies on Unity's object-to-bool conversion, so a destroyed collider reads as false even
        /// though the reference is not null.
        /// </summary>
        internal virtual bool ContactAlive(Collider2D collider)
        {
            return collider;
        }
        internal virtual PlayerSlot ContactOwner(Collider2D collider)
        {
            return Session.Resolve(collider);
        }
        internal virtual bool RetiredContact(Collider2D collider)
        {
            return Session.RetiredSource(collider.gameObject);
        }
        /// <summary>
        /// A gate is usable only if it exists, is active and enabled, is not marked inactive, has
        /// not already fired, and names both a target scene and an entry point.
        /// </summary>
        internal virtual bool Valid(TransitionPoint gate)
        {
            return gate&&gate.isActiveAndEnabled&&!gate.isInactive&&!Activated.Get(gate)
                &&!string.IsNullOrEmpty(gate.targetScene)&&!string.IsNullOrEmpty(gate.entryPoint);
        }
        internal virtual bool CanExit(PlayerSlot p,TransitionPoint gate,Collider2D collider)
        {
            return PartyTransitions.NativeCanExit(p,gate,collider);
        }
        internal virtual void PushInside(PlayerSlot p,TransitionPoint gate,Collider2D collider)
        {
            PartyTransitions.PushInside(p,gate,collider);
        }
        internal virtual bool Active(TransitionPoint gate)
        {
            return gate&&Activated.Get(gate);
        }
        /// <summary>
        /// A missing Transports subsystem counts as "not in transport" because of the !=true
        /// comparison. Relinquished control is tolerated only while NativeLocomotion is tracking
        /// the player; any other cutscene, transition, hazard death or bench state excludes them.
        /// </summary>
        internal virtual bool Available(PlayerSlot p)
        {
            return p.Requested&&p.Error.Length==0&&p.Alive&&p.Connected&&!p.Suspended
                &&Session.Transports?.Has(p)!=true&&!Session.Rescue.IsGhost(p)
                &&!p.Hero.cState.transitioning&&!p.Hero.cState.hazardDeath
                &&!p.Hero.cState.isInCutsceneMovement
                &&(!p.Hero.controlReqlinquished||NativeLocomotion.Tracking(Session,p))
                &&!p.Data.atBench;
        }
        /// <summary>
        /// Needs a ready, current, connected, error-free player plus a travel-ready verdict from
        /// Rescue or Recovery; a null subsystem counts as not ready, so with both null this returns
        /// false.
        /// </summary>
        internal virtual bool Regrouping(PlayerSlot p)
        {
            return p.Requested&&p.Ready&&Session.IsCurrent(p)&&p.Connected&&!p.Suspended
                &&p.Error.Length==0
                &&(Session.Rescue?.TravelReady(p)==true
                ||Session.Recovery?.TravelReady(p)==true);
        }
        /// <summary>
        /// Any current ghost that is not travel-ready, or any current player in a non-fatal
        /// recovery that is not travel-ready, vetoes regrouping. Fatal recoveries never block. With
        /// no current players the answer is true.
        /// </summary>
        internal virtual bool RegroupAllowed
        {
            get
            {
                foreach(PlayerSlot p in Session.Slots)
                {
                    if(!Session.IsCurrent(p))continue;
                    if(Session.Rescue?.IsGhost(p)==true&&
                        !Session.Rescue.TravelReady(p))return false;
                    if(Session.Recovery?.Active(p)==true&&!Session.Recovery.Fatal(p)&&
                        !Session.Recovery.TravelReady(p))return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Recovery is offered only while the inventory reports it can recover, no panel is open,
        /// the game is unpaused and the application has focus.
        /// </summary>
        internal virtual bool RecoverableInventory=>
            Session.Inventory?.CanRecoverForExit==true&&
            !Session.PanelOpen&&!Session.Manager.isPaused&&Application.isFocused;
        /// <summary>
        /// Inventory recovery runs first. If the inventory is still active afterwards, or a
        /// sequence blocks exits beyond rest, benches are left untouched, so PrepareExit runs only
        /// once nothing else holds the exit.
        /// </summary>
        internal virtual void RecoverExitAdmission()
        {
            Session.Inventory?.RecoverForExit();
            if(Session.Inventory?.Active==true)return;
            if(Session.Sequences?.BlocksExitBeyondRest==true)return;
            Session.Benches.PrepareExit();
        }
        /// <summary>
        /// Cancels each current player's rescue and prepares their recovery for travel, then resets
        /// the camera once after the loop.
        /// </summary>
        internal virtual void PrepareTravel()
        {
            foreach(PlayerSlot p in Session.Slots)
                if(Session.IsCurrent(p))
                {
                    Session.Rescue?.Cancel(p,false);
                    Session.Recovery?.PrepareTravel(p);
                }
            Session.Camera?.Reset();
        }
        /// <summary>
        /// Snapshots handle, hero, body, velocity and the simulation flag at construction. The
        /// veil's renderer filter asks Lighting.IsAmbient per player and renderer.
        /// </summary>
        private sealed class NativeWait:TransitionWaitLease
        {
            private readonly LocalSession s;private readonly PlayerSlot p;
            private readonly HeroController hero;private readonly ActorHandle handle;
            private readonly Rigidbody2D body;private readonly ActorVeil veil;
            private readonly Vector2 velocity;private readonly bool simulated;
            internal NativeWait(LocalSession s,PlayerSlot p)
            {
                this.s=s;this.p=p;handle=p.Handle;hero=p.Hero;body=hero.Body;
                // Stores what Simulation.Desired derives from the body's present flag; Restore
                // reapplies this value, not the raw flag.
                velocity=body.linearVelocity;simulated=p.Simulation.Desired(body.simulated);
                veil=new ActorVeil(hero.gameObject,delegate(Renderer renderer)
                {
                    return s.Lighting.IsAmbient(p,renderer);
                });
            }
            /// <summary>
            /// The snapshot is still valid only if the slot still owns the same handle and hero,
            /// both objects are alive, and the hero still points at the captured body.
            /// </summary>
            private bool Current()
            {
                return OwnsWaitBody(s,p,handle,hero)&&hero&&body&&ReferenceEquals(hero.Body,body);
            }
            /// <summary>
            /// Every step can rebind the slot or swap the body, so Current is rechecked after
            /// zeroing velocity, disabling simulation and hiding. A mismatch throws instead of
            /// acting on a stale actor.
            /// </summary>
            internal override void Hold()
            {
                if(!Current())throw new InvalidOperationException(
                    "Exit wait body changed before hold.");
                body.linearVelocity=Vector2.zero;
                if(!Current())throw new InvalidOperationException(
                    "Exit wait body changed during hold.");
                s.SetSimulation(p,false);
                if(!Current())throw new InvalidOperationException(
                    "Exit wait body changed during hold.");
                veil.Hide(Current);
                if(!Current())throw new InvalidOperationException(
                    "Exit wait body changed during hide.");
            }
            /// <summary>
            /// Un-hiding runs inside try so simulation is still restored from finally if it throws.
            /// Velocity comes back only while the player is neither held by simulation nor
            /// suspended, so a held body stays still.
            /// </summary>
            internal override void Restore()
            {
                try{veil.Restore(Current);}
                finally
                {
                    if(Current())
                    {
                        s.SetSimulation(p,simulated);
                        if(Current()&&!p.Simulation.Held&&!p.Suspended)
                            body.linearVelocity=velocity;
                    }
                }
            }
        }
        /// <summary>
        /// The snapshot is taken here, so capture must happen before anything zeroes the velocity
        /// or disables simulation; otherwise Restore would reinstate those altered values.
        /// </summary>
        internal virtual TransitionWaitLease Capture(PlayerSlot p)
        {
            return new NativeWait(Session,p);
        }
        /// <summary>
        /// Doors fire through Interact. Edge exits call the game's TryDoTransition with the
        /// player's own collider as activator, and throw if the hero has no Collider2D.
        /// </summary>
        internal virtual void Dispatch(TransitionPoint gate,PlayerSlot p)
        {
            if(gate.isADoor)gate.Interact();
            else
            {
                Collider2D activator=p.Hero.GetComponent<Collider2D>();
                if(!activator)throw new InvalidOperationException(
                    "El jugador que inició la salida no tiene collider.");
                NativeGate(gate,activator);
            }
        }
        /// <summary>
        /// Works only for edge exits in a ready room with a current player whose body is simulated
        /// and whose gate zone is enabled. It tries candidates in order: the direct retreat point
        /// (never for bottom gates), a supported checkpoint, a landing near a teammate, then an
        /// emergency hazard floor. Each candidate must pass InsideZone. The body moves only if one
        /// succeeds.
        /// </summary>
        internal virtual void ReturnFromExit(TransitionPoint gate,
            PlayerSlot player)
        {
            if(!gate||gate.isADoor||!RoomReady||!Session.IsCurrent(player))return;
            // Captured before any lookups so Current can detect the player being rebound while
            // fallbacks run.
            ActorPreparation identity=new ActorPreparation(Session,player);
            LocalSession activeSession=LocalSession.Active;
            int scene=SceneManager.GetActiveScene().handle;
            HeroController hero=player.Hero;Rigidbody2D body=hero.Body;
            Collider2D zone=gate.GetComponent<Collider2D>();
            if(!body||!body.simulated||!zone||!zone.enabled)return;
            Vector3 position=hero.transform.position;
            Vector2 size,offset;
            // Landing supplies the body size and its offset from the transform. Half the size
            // becomes the radius, and position plus offset is the body centre passed to
            // TryRetreat.
            Session.Landing.Shape(player,out size,out offset);
            GatePosition side=gate.GetGatePosition();
            Bounds bounds=zone.bounds;
            Vector2 radius=size*0.5f;
            Vector3 inside;
            // Gives up when the body is not overlapping or near the zone along the exit axis.
            if(!TryRetreat(position,(Vector2)position+offset,radius,bounds,
                side,out inside))return;
            bool InsideZone(Vector3 candidate)
            {
                return RetreatInside(candidate,offset,radius,bounds,side);
            }
            // Every fact captured above must still hold: same session, scene, hero, body, gate
            // side, zone bounds and exact hero position. The player must not be waiting for exit,
            // and must be either available or an exit participant. Any move by other code aborts
            // the return.
            bool Current()
            {
                return identity.Current&&
                    LocalSession.Active==activeSession&&RoomReady&&
                    SceneManager.GetActiveScene().handle==scene&&
                    hero&&body&&ReferenceEquals(hero.Body,body)&&body.simulated&&
                    !player.WaitingForExit&&(Available(player)||
                    SharedWeakness.ExitParticipant(Session,player))&&
                    gate&&!gate.isADoor&&zone&&zone.enabled&&
                    gate.GetGatePosition()==side&&zone.bounds.Equals(bounds)&&
                    hero.transform.position.Equals(position)&&
                    identity.Current;
            }
            // Landing, checkpoint and teammate queries run between checks, so Current is
            // re-evaluated after each one.
            if(!Current())return;
            // The direct retreat point must clear the zone by RetreatInside's margin and pass
            // Landing.Clear. Bottom gates always skip to the fallbacks.
            bool usable=side!=GatePosition.bottom&&InsideZone(inside)&&
                Session.Landing.Clear(inside,player,true,0f,true);
            if(!Current())return;
            if(!usable)
            {
                Vector3 checkpoint;
                // The predicate restricts checkpoint candidates to points that also clear the
                // zone.
                if(Session.Checkpoints?.TrySupported(player,out checkpoint,
                    (Predicate<Vector3>)InsideZone)==true)
                {
                    inside=checkpoint;usable=true;
                }
            }
            if(!usable&&Current())
            {
                // Only other current, alive, unsuspended players who are not waiting for exit are
                // used as anchors; the first teammate that yields a landing wins.
                foreach(PlayerSlot other in Session.Slots)
                {
                    Vector3 landing;
                    if(!ReferenceEquals(other,player)&&Session.IsCurrent(other)&&
                        other.Alive&&!other.WaitingForExit&&!other.Suspended&&
                        Session.Landing.OffscreenReturnNear(other,player,
                            (Func<Vector3,bool>)InsideZone,out landing)){inside=landing;usable=true;break;}
                }
            }
            Vector3 floor;
            if(!usable&&Current()&&Session.Landing.EmergencyHazardFloor(player,inside,
                out floor,(Predicate<Vector3>)InsideZone))
            {
                inside=floor;usable=true;
            }
            // InsideZone is checked once more because fallback landings come from other systems.
            if(!usable||!Current()||!InsideZone(inside))return;
            // Velocity is zeroed so the player does not keep sliding back into the exit. Body and
            // transform are both set so either one reads the new point immediately.
            body.linearVelocity=Vector2.zero;
            body.position=inside;
            hero.transform.position=inside;
        }
        /// <summary>
        /// Tests whether a body lies on the room side of the zone by at least 0.05. For a right
        /// gate with zone centre x=10 and extents 1, boundary is 9. A body at x=8 with offset 0 and
        /// radius 0.5 has near edge 8.5; since 8.5&lt;=8.95 the test passes. Left and bottom sides
        /// use sign -1, mirroring the test. Non-finite input, non-positive radius or an unknown
        /// side returns false.
        /// </summary>
        internal static bool RetreatInside(Vector3 point,Vector2 offset,
            Vector2 radius,Bounds zone,GatePosition side)
        {
            bool horizontal=side==GatePosition.left||side==GatePosition.right;
            bool vertical=side==GatePosition.top||side==GatePosition.bottom;
            if(!horizontal&&!vertical)return false;
            if(!PartyMath.Finite(point.x)||!PartyMath.Finite(point.y)||
                !PartyMath.Finite(point.z)||!PartyMath.Finite(offset.x)||
                !PartyMath.Finite(offset.y)||!PartyMath.Finite(radius.x)||
                !PartyMath.Finite(radius.y)||radius.x<=0f||radius.y<=0f)
                return false;
            float sign=side==GatePosition.top||side==GatePosition.right?1:-1;
            float halfSpan=vertical?zone.extents.y:zone.extents.x;
            float boundary=sign*(vertical?zone.center.y:zone.center.x)-halfSpan;
            float bodyNear=sign*(vertical
                ?point.y+offset.y:point.x+offset.x)+
                (vertical?radius.y:radius.x);
            return PartyMath.Finite(boundary)&&PartyMath.Finite(bodyNear)&&
                PartyMath.Finite(halfSpan)&&
                halfSpan>0f&&bodyNear<=boundary-0.05f;
        }
        /// <summary>
        /// Shifts the position away from the gate by the body's penetration depth plus 0.18. For a
        /// right gate with zone centre 10 and extents 1 (size 2), a body centre of 9.2 and radius
        /// 0.5, boundary is 9 and near edge 9.7, so depth is 0.7. The span of 3 allows depths up to
        /// 5, and x moves by -0.88. The near edge then sits at 8.82, which passes RetreatInside's
        /// 8.95 limit.
        /// </summary>
        internal static bool TryRetreat(Vector3 position,Vector2 center,
            Vector2 radius,Bounds zone,GatePosition side,out Vector3 inside)
        {
            inside=position;
            bool horizontal=side==GatePosition.left||side==GatePosition.right;
            bool vertical=side==GatePosition.top||side==GatePosition.bottom;
            if(!horizontal&&!vertical)return false;
            float sign=side==GatePosition.top||side==GatePosition.right?1:-1;
            float crossCenter=vertical?center.x:center.y;
            float zoneCross=vertical?zone.center.x:zone.center.y;
            float crossLimit=vertical
                ?zone.extents.x+radius.x:zone.extents.y+radius.y;
            float boundary=sign*(vertical?zone.center.y:zone.center.x)-
                (vertical?zone.extents.y:zone.extents.x);
            float bodyNear=sign*(vertical
                ?center.y:center.x)+(vertical?radius.y:radius.x);
            float span=(vertical?zone.size.y:zone.size.x)+
                2f*(vertical?radius.y:radius.x);
            float depth=bodyNear-boundary;
            // The cross-axis test is written negated so a NaN distance also fails. Depth below
            // -0.05 means the body never reached the zone; depth beyond span+2 means it is too far
            // past the zone to pull back.
            if(!PartyMath.Finite(depth)||!PartyMath.Finite(crossLimit)||
                !PartyMath.Finite(span)||
                !(Mathf.Abs(crossCenter-zoneCross)<=crossLimit)||
                depth<-0.05f||depth>span+2f)return false;
            const float gap=0.18f;
            float adjustment=-sign*(depth+gap);
            if(vertical)inside.y+=adjustment;else inside.x+=adjustment;
            return true;
        }
        /// <summary>
        /// Identity proof for a rebinding wait. Every native dependency,
        /// including body, must match the actor under its current lease.
        /// </summary>
        internal static bool OwnsWaitBody(LocalSession session,PlayerSlot player,
            ActorHandle handle,HeroController hero)
        {
            // The active session may be null or this session. The slot at the player's index must
            // still be this player with the same handle and hero reference, and the registry must
            // map that handle to the same hero.
            HeroController current;
            return (LocalSession.Active==null||
                LocalSession.Active==session)&&session.Slots[player.Index]==player&&
                player.Handle==handle&&ReferenceEquals(player.Hero,hero)&&
                session.Registry.TryGet(handle,out current)&&ReferenceEquals(current,hero);
        }
    }
    /// <summary>
    /// Each game call used by transition control is an assignable delegate field whose default
    /// calls the game directly, so any single call can be swapped. Several bind non-public
    /// InteractableBase methods looked up by name.
    /// </summary>
    internal sealed class TransitionControlBackend
    {
        internal Action<UnityEngine.Events.UnityEvent> InvokeEnter=e=>e.Invoke();
        internal Action<InteractableBase> Disable=
            FieldAccess.OpenMethod<Action<InteractableBase>>(
                typeof(InteractableBase),"DisableInteraction");
        internal Action<InteractableBase> Enable=
            FieldAccess.OpenMethod<Action<InteractableBase>>(
                typeof(InteractableBase),"EnableInteraction");
        internal Action<HeroController> Relinquish=h=>h.RelinquishControl();
        internal Action<HeroController> Ignore=h=>h.IgnoreInput();
        internal Func<HeroController,bool> Animated=h=>h.HasAnimationControl;
        internal Action<HeroController> Stop=h=>h.StopAnimationControl();
        internal Action<HeroController, int> Start=(h,v)=>h.StartAnimationControl(v);
        internal Func<HeroController,bool> Walking=h=>h.ForceWalkingSound;
        internal Action<HeroController,bool> Walk=(h,v)=>h.ForceWalkingSound=v;
        internal Func<HeroController,bool> Locked=h=>h.HeroLockState!=HeroLockStates.None;
        internal Func<InteractableBase> Blocker=()=>InteractManager.BlockingInteractable;
        internal Action<InteractableBase> SetBlocker=b=>InteractManager.BlockingInteractable=b;
        /// <summary>
        /// The bool chooses between FSMs on the object and its children or on the object alone.
        /// </summary>
        internal Func<GameObject,bool,IEnumerable<Fsm>> Readers=
            (g,c)=>(c?g.GetComponentsInChildren<PlayMakerFSM>():
                g.GetComponents<PlayMakerFSM>()).Select(f=>f.Fsm);
        internal Action<GameObject,string,bool> Send=
            (g,n,c)=>FSMUtility.SendEventToGameObject(g,n,c);
        /// <summary>
        /// Reports zero while the application is unfocused, so readiness timers built on it do not
        /// advance in the background.
        /// </summary>
        internal Func<float> ReadinessDelta=
            ()=>Application.isFocused?Time.unscaledDeltaTime:0f;
        internal Func<int> ReadinessFrame=()=>Time.frameCount;
        internal Func<GameManager,bool> ReadinessCutscene=m=>m.GameState==GameState.CUTSCENE;
        internal Func<PlayMakerFSM,Fsm> FadeTarget=f=>f.Fsm;
        internal Func<PlayMakerFSM,bool> FadeAlive=f=>f&&f.isActiveAndEnabled;
        internal Action<PlayMakerFSM,string> FadeEvent=(f,n)=>f.SendEvent(n);
        internal Func<GameManager,bool> Departing=g=>g.IsInSceneTransition;
        internal Action<HeroController> Regain=h=>h.RegainControl(false);
        internal Action<InteractableBase,bool> DeactivateSource=
            FieldAccess.OpenMethod<Action<InteractableBase,bool>>(
                typeof(InteractableBase),"Deactivate",typeof(bool));
    }
    /// <summary>
    /// Owns every input blocker that a fast-travel cutscene adds to a hero, so the blocker can be
    /// removed on time, cancellation, disable, retirement or a full clear.
    /// </summary>
    internal sealed class TravelCutsceneInputs
    {
        /// <summary>
        /// The Run whose step is executing on this thread; Enter sets it and Step.Finish restores
        /// the previous value, so nested steps unwind correctly.
        /// </summary>
        [ThreadStatic]
        private static Run executing;
        /// <summary>
        /// Per-host state lives in a weak table so it disappears with the cutscene object; each
        /// host has at most one current Block.
        /// </summary>
        private static readonly ConditionalWeakTable<FastTravelCutscene,HostState> hosts=
            new ConditionalWeakTable<FastTravelCutscene,HostState>();
        internal sealed class HostState{internal Block Current;}
        /// <summary>
        /// One run of a cutscene. The scheduler records which behaviour may cancel it. After
        /// completion or cancellation the scheduler is frozen, and Abort releases whatever block
        /// the run captured.
        /// </summary>
        internal sealed class Run
        {
            internal readonly FastTravelCutscene Host;
            private Block block;
            private MonoBehaviour scheduler;
            private bool completed;
            private NamedTravelStarts.Group group;
            internal bool Cancelled{get;private set;}
            internal bool Named;internal bool KnownNamed;
            internal Run(FastTravelCutscene host)
            {
                Host=host;scheduler=host;
            }
            internal void Schedule(MonoBehaviour value)
            {
                if(!completed&&!Cancelled)scheduler=value;
            }
            internal bool CanCancel(MonoBehaviour value)
            {
                return !completed&&!Cancelled&&ReferenceEquals(scheduler,value);
            }
            /// <summary>
            /// The field is cleared before Remove, so a second call finds nothing to remove.
            /// </summary>
            private void Unregister()
            {
                NamedTravelStarts.Group retired=group;
                group=null;
                if(retired==null)return;retired.Remove(this);
            }
            /// <summary>
            /// Completion does not release the block; it only unregisters, and any later Cancel
            /// becomes a no-op.
            /// </summary>
            internal void Complete()
            {
                completed=true;Unregister();
            }
            internal void Cancel()
            {
                if(!completed)Abort();
            }
            /// <summary>
            /// Registers with NamedTravelStarts once while the run is live, then makes this run
            /// current. The caller must pass the returned Step to Finish so the previous run is
            /// restored.
            /// </summary>
            internal Step Enter()
            {
                if(group==null&&!completed&&!Cancelled)
                    group=NamedTravelStarts.Register(this);
                Run previous=executing;executing=this;
                return new Step(this,previous);
            }
            internal void Capture(Block value){block=value;}
            internal void Forget(Block value)
            {
                if(block==value)block=null;
            }
            /// <summary>
            /// Marking Cancelled first makes Add ignore further blockers from this run's host while
            /// its step executes. The block field is cleared before Release, so Release's Forget
            /// callback finds nothing.
            /// </summary>
            internal void Abort()
            {
                Cancelled=true;Unregister();Block current=block;block=null;
                if(current!=null)current.Release();
            }
        }
        internal readonly struct Step
        {
            private readonly Run run;
            private readonly Run previous;
            internal Step(Run run,Run previous)
            {
                this.run=run;this.previous=previous;
            }
            /// <summary>
            /// A default Step with no run passes the error through. On error the run is aborted; if
            /// that also throws, both exceptions are returned together. The previous run is
            /// restored in every case.
            /// </summary>
            internal Exception Finish(Exception error)
            {
                if(run==null)return error;
                try
                {
                    if(error!=null)
                    {
                        try{run.Abort();}
                        catch(Exception cleanup)
                        {
                            return new AggregateException(
                                "Travel cinematic step cleanup failed.",
                                error,cleanup);
                        }
                    }
                    return error;
                }
                finally{executing=previous;}
            }
        }
        /// <summary>
        /// One blocker placed by one cutscene host on one hero. Release is idempotent and clears
        /// the host's current slot only if it still points here. It unlinks from the run and the
        /// tracker before removing the blocker from the hero.
        /// </summary>
        internal sealed class Block
        {
            internal readonly FastTravelCutscene Host;internal readonly HeroController Hero;
            private readonly HostState state;private readonly TravelCutsceneInputs owner;
            private readonly Run run;
            private bool released;
            internal Block(FastTravelCutscene host,HostState state,
                HeroController hero,TravelCutsceneInputs owner,Run run)
            {Host=host;this.state=state;Hero=hero;this.owner=owner;this.run=run;}
            internal void Release()
            {
                if(released)return;released=true;
                if(state.Current==this)state.Current=null;
                if(run!=null)run.Forget(this);
                if(owner!=null)owner.Forget(this);
                Hero.RemoveInputBlocker(Host);
            }
        }

        private readonly PartyTransports transports;
        private readonly TransportBackend backend;
        /// <summary>
        /// The snapshot array is rebuilt on every change, so Tick and the Capture methods iterate a
        /// fixed copy while Release removes entries from the set.
        /// </summary>
        private readonly HashSet<Block> blocks=new HashSet<Block>();
        private Block[] snapshot=Array.Empty<Block>();
        internal TravelCutsceneInputs(PartyTransports transports,
            TransportBackend backend)
        {this.transports=transports;this.backend=backend;}
        internal int Count=>blocks.Count;
        /// <summary>
        /// Tokens that are not cutscenes pass straight through. While a cancelled run of the same
        /// host is executing, the add is dropped. Otherwise the host's previous block is released
        /// first, keeping one per host, and the new block is linked to the run only if that run
        /// belongs to this host.
        /// </summary>
        internal static void Add(HeroController hero,object token)
        {
            FastTravelCutscene host=token as FastTravelCutscene;
            if(ReferenceEquals(host,null)){hero.AddInputBlocker(token);return;}
            Run activeRun=ReferenceEquals(executing?.Host,host)?executing:null;
            if(activeRun!=null&&activeRun.Cancelled)return;
            HostState state=hosts.GetValue(host,_=>new HostState());
            if(state.Current!=null)state.Current.Release();
            TravelCutsceneInputs inputs=LocalSession.Active?.Transports
                ?.CutsceneInputs;
            Block block=new Block(host,state,hero,inputs,activeRun);
            state.Current=block;activeRun?.Capture(block);
            try
            {
                hero.AddInputBlocker(token);
                inputs?.Register(block);
            }
            catch(Exception error)
            {
                try{block.Release();}
                catch(Exception cleanup)
                {
                    throw new AggregateException(
                        "Travel cinematic input cleanup failed.",error,cleanup);
                }
                throw;
            }
        }
        internal static void Release(FastTravelCutscene host)
        {
            HostState state;
            if(hosts.TryGetValue(host,out state)&&state.Current!=null)
                state.Current.Release();
        }
        /// <summary>
        /// Any cutscene host that has ever had state here keeps the blocker, because its Block
        /// performs the removal. Other tokens are removed directly.
        /// </summary>
        internal static void NativeRemove(HeroController hero,object token)
        {
            FastTravelCutscene host=token as FastTravelCutscene;
            HostState state;
            if(!ReferenceEquals(host,null)&&hosts.TryGetValue(host,out state))return;
            hero.RemoveInputBlocker(token);
        }
        private void Register(Block block)
        {
            // Also asks transports to track the host, which lets Tick later see whether the host
            // is still active.
            blocks.Add(block);snapshot=blocks.ToArray();
            transports.Track(block.Host);
        }
        private void Forget(Block block)
        {
            if(blocks.Remove(block))snapshot=blocks.ToArray();
        }
        /// <summary>
        /// Releases every block whose host the transport backend no longer reports active.
        /// </summary>
        internal void Tick()
        {
            foreach(Block block in snapshot)
                if(!backend.Active(block.Host))block.Release();
        }
        /// <summary>
        /// The blocks are chosen when the action is captured, not when it runs. Each release is
        /// attempted, and all failures are thrown together after the loop.
        /// </summary>
        internal Action CaptureDisable(object host)
        {
            Block[] closing=
                snapshot.Where(block=>block.Host==host).ToArray();
            return delegate
            {
                RoutineErrors errors=new RoutineErrors();
                foreach(Block block in closing)
                {
                    try{block.Release();}
                    catch(Exception error){errors.Add(error);}
                }
                errors.Throw("Travel cinematic input cleanup failed.");
            };
        }
        internal void Disable(object host)
        {
            CaptureDisable(host)();
        }
        /// <summary>
        /// The hero is read at capture time, so the action releases that hero's blocks even if the
        /// slot later rebinds.
        /// </summary>
        internal Action CaptureRetire(PlayerSlot player)
        {
            HeroController hero=player.Hero;
            return CaptureRelease(
                snapshot.Where(block=>ReferenceEquals(block.Hero,hero)).ToArray());
        }
        internal void Retire(PlayerSlot player)
        {
            CaptureRetire(player)();
        }
        private static Action CaptureRelease(Block[] closing)
        {
            return delegate
            {
                RoutineErrors errors=new RoutineErrors();
                foreach(Block block in closing)
                {
                    try{block.Release();}
                    catch(Exception error){errors.Add(error);}
                }
                errors.Throw("Travel cinematic input cleanup failed.");
            };
        }
        /// <summary>
        /// Passes the current array itself; Register and Forget replace snapshot rather than
        /// editing it, so the captured set stays fixed.
        /// </summary>
        internal Action CaptureClear()
        {
            return CaptureRelease(snapshot);
        }
        internal void Clear()
        {
            CaptureClear()();
        }
    }
}
