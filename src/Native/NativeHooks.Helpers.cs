/*
 * Nested helpers and a Harmony transpiler for NativeHooks. Steam contacts pick a single owning
 * claim. Steam damage and physical impacts use re-entry gates. Damage-tag visits iterate a
 * snapshot and check each entry against the live collections. Tool-unlock callbacks run once,
 * under the buying player's context. Updraft and wind records check that their player and machine
 * are still valid. DoorMoveTranspiler swaps door-transition calls and PlayerData field writes for
 * static TransitionLifetimes methods, and throws unless it finds exactly the expected number of
 * each kind.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using HutongGames.PlayMaker;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native {
    internal sealed partial class NativeHooks : IDisposable {
        internal sealed partial class SteamClaims {
            /// <summary>
            /// One slot per player, eight in all; empty slots stay null and Select skips them.
            /// </summary>
            internal readonly SteamClaim[] Owners=new SteamClaim[8];
            /// <summary>
            /// Counts the non-null claims that pass eligible and reports a selection only when
            /// exactly one passes. hadClaim is true if any slot is filled, even when none pass. For
            /// example, with claims in slots 0 and 3 that both pass, it returns 2 with selected
            /// null; with neither passing, it returns 0 with hadClaim true.
            /// </summary>
            internal int Select(Func<SteamClaim,bool> eligible,out SteamClaim selected,out bool hadClaim){
                selected=null;
                hadClaim=false;
                int count=0;
                foreach(var owner in Owners)if(owner!=null){
                    hadClaim=true;
                    if(!eligible(owner))continue;
                    selected=owner;
                    count++;
                }
                // Several eligible claims make the choice ambiguous, so the last one assigned in
                // the loop is discarded instead of winning by array order.
                if(count!=1)selected=null;
                return count;
            }
        }
        internal sealed class SteamDamageGate {
            private readonly HashSet<FsmStateAction> running=new HashSet<FsmStateAction>(ReferenceComparer<FsmStateAction>.Instance);
            /// <summary>
            /// HashSet.Add returns false when the action is already running, so a nested entry for
            /// the same action is refused; each true result must be matched by Exit.
            /// </summary>
            internal bool Enter(FsmStateAction action)=>running.Add(action);
            internal void Exit(FsmStateAction action)=>running.Remove(action);
            internal bool Contains(FsmStateAction action)=>running.Contains(action);
        }
        /// <summary>
        /// Parent links a contact to the one that was active when it was created, so contacts form
        /// a chain. The fields after Collider are mutable and are set after construction.
        /// </summary>
        private sealed class SteamContact {
            internal readonly Fsm Source;
            internal readonly SteamClaim Claim;
            internal readonly SteamContact Parent;
            internal readonly Collider2D Collider;
            internal SteamClaim PriorClaim;
            internal int BeforeVersion;
            internal bool Armed;
            internal bool Ambiguous;
            internal SteamContact(Fsm source,SteamClaim claim,Collider2D collider,SteamContact parent){Source=source;Claim=claim;Collider=collider;Parent=parent;}
        }
        /// <summary>
        /// Keeps the contact and updraft that were current before this scope, next to the new ones.
        /// Stack and SilkStrand start empty and are filled in after construction.
        /// </summary>
        private struct SteamContactScope {
            internal readonly NativeContext.Lease Lease;
            internal readonly SteamContact Previous,Contact;
            internal readonly UpdraftContact Updraft,PreviousUpdraft;
            internal readonly PollenContact Pollen;
            internal FsmStackBoundary Stack;
            internal ContactOrigin.Lease? SilkStrand;
            internal SteamContactScope(NativeContext.Lease lease,SteamContact previous,SteamContact contact,UpdraftContact updraft=null,UpdraftContact previousUpdraft=null,PollenContact pollen=null){Lease=lease;Previous=previous;Contact=contact;Updraft=updraft;PreviousUpdraft=previousUpdraft;Pollen=pollen;Stack=default(FsmStackBoundary);SilkStrand=null;}
        }
        private readonly struct SteamDamageScope {
            internal readonly NativeContext.Lease Lease;
            internal readonly SteamClaim Claim;
            internal readonly int Health,Blue;
            internal readonly SteamDamageGate Gate;
            internal readonly FsmStateAction Action;
            /// <summary>
            /// Scope with no claim: Claim, Gate and Action are null and both health values are
            /// zero.
            /// </summary>
            internal SteamDamageScope(NativeContext.Lease lease){Lease=lease;Claim=null;Gate=null;Action=null;Health=Blue=0;}
            /// <summary>
            /// Dereferences claim.Player, so claim must not be null. It records the player's health
            /// and healthBlue as they are when the scope is built.
            /// </summary>
            internal SteamDamageScope(NativeContext.Lease lease,SteamClaim claim,SteamDamageGate gate,FsmStateAction action){
                Lease=lease;Claim=claim;Gate=gate;Action=action;Health=claim.Player.Data.health;Blue=claim.Player.Data.healthBlue;
            }
        }
        internal sealed class PhysicalImpactGate {
            private readonly ActorHandle[] handles=new ActorHandle[8];
            private readonly int[] frames=new int[8];
            private readonly bool[] seen=new bool[8];
            private readonly bool[] running=new bool[8];
            /// <summary>
            /// Refuses a slot outside 0..7, a slot that is still running, and a repeat of the
            /// handle and frame last seen in that slot. For example, handle A in slot 2 on frame
            /// 100 enters; after Exit, A on frame 100 is refused, A on frame 101 enters, and a
            /// different handle in slot 2 on frame 100 enters and replaces A.
            /// </summary>
            internal bool Enter(ActorHandle handle,int frame){
                int slot=handle.Slot;
                if(slot<0||slot>=8||running[slot]||seen[slot]&&handles[slot]==handle&&frames[slot]==frame)return false;
                handles[slot]=handle;
                frames[slot]=frame;
                seen[slot]=running[slot]=true;
                return true;
            }
            internal void Exit(ActorHandle handle){
                int slot=handle.Slot;
                // Clears running only when the stored handle matches, so an Exit for a handle that
                // has since been replaced leaves the newer entry running.
                if(slot>=0&&slot<8&&handles[slot]==handle)running[slot]=false;
            }
        }
        private static class WaterExitEffect {
            /// <summary>
            /// GetMethod returns null when no DoSplashOut method is found.
            /// </summary>
            internal static readonly MethodInfo Method=typeof(SurfaceWaterRegion).GetMethod("DoSplashOut",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
            /// <summary>
            /// The delegate takes the region first, then the Transform, Vector2 and bool arguments.
            /// </summary>
            internal static readonly Action<SurfaceWaterRegion,Transform,Vector2,bool> Play=FieldAccess.OpenMethod<Action<SurfaceWaterRegion,Transform,Vector2,bool>>(typeof(SurfaceWaterRegion),"DoSplashOut",new[]{typeof(Transform),typeof(Vector2),typeof(bool)});
        }
        /// <summary>
        /// Call order is Begin, then Capture, then Current per entry, then End. While Busy, Begin
        /// refuses a nested visit, and Busy stays set until End runs.
        /// </summary>
        internal sealed class TagTickVisit {
            private Dictionary<DamageTag,DamageTagInfo> snapshot;
            internal bool Busy{get;private set;}
            internal bool Begin(){
                if(Busy)return false;
                Busy=true;
                return true;
            }
            /// <summary>
            /// Copies the source into a reused dictionary and enumerates the copy. The source can
            /// then change during the visit without invalidating the Dictionary enumerator, which
            /// would otherwise throw.
            /// </summary>
            internal Dictionary<DamageTag,DamageTagInfo>.Enumerator Capture(Dictionary<DamageTag,DamageTagInfo> source){
                // The buffer is rebuilt only when the comparer differs, so lookups in the copy
                // match the source's key equality.
                if(snapshot==null||!ReferenceEquals(snapshot.Comparer,source.Comparer))snapshot=new Dictionary<DamageTag,DamageTagInfo>(source.Comparer);
                snapshot.Clear();
                foreach(var pair in source)snapshot.Add(pair.Key,pair.Value);
                return snapshot.GetEnumerator();
            }
            /// <summary>
            /// An entry counts as current only if the live dictionary still maps its key to the
            /// same info instance and the key is not queued in pending. For example, a tag removed
            /// or replaced during the visit fails the TryGetValue or reference test and is skipped.
            /// </summary>
            internal static bool Current(Dictionary<DamageTag,DamageTagInfo> source,KeyValuePair<DamageTag,DamageTagInfo> pair,Queue<DamageTag> pending=null){
                DamageTagInfo info;
                if(!source.TryGetValue(pair.Key,out info)||!ReferenceEquals(info,pair.Value))return false;
                if(pending!=null&&pending.Count!=0)foreach(var tag in pending)if(source.Comparer.Equals(tag,pair.Key))return false;
                return true;
            }
            internal void End(){
                // Emptying the buffer drops its references to tags and infos between visits; the
                // buffer itself is kept for reuse.
                snapshot?.Clear();
                Busy=false;
            }
        }
        private static class TagRemovalFields {
            /// <summary>
            /// Private fields of TagDamageTaker: the live tag map and the queue of tags waiting for
            /// removal, which have the types Capture and Current take.
            /// </summary>
            internal static readonly FieldAccess.InstanceField<TagDamageTaker,Dictionary<DamageTag,DamageTagInfo>> Entries=FieldAccess.Instance<TagDamageTaker,Dictionary<DamageTag,DamageTagInfo>>("taggedDamage");
            internal static readonly FieldAccess.InstanceField<TagDamageTaker,Queue<DamageTag>> Pending=FieldAccess.Instance<TagDamageTaker,Queue<DamageTag>>("taggedDamageRemove");
        }
        private sealed class ToolUnlockOrigin {
            internal readonly LocalSession Session;internal readonly PlayerSlot Buyer;
            /// <summary>
            /// interaction stays null when the session has no InteractionRouting, and Current
            /// treats that as satisfied.
            /// </summary>
            internal ToolUnlockOrigin(LocalSession session,PlayerSlot buyer){Session=session;Buyer=buyer;identity=new ActorPreparation(session,buyer);interaction=session.InteractionRouting?.MenuWitness(buyer);}
            internal bool Current{get{
                // The session must still be the active and bound one, and the buyer must still be
                // requested, ready, connected, not down, not suspended and with an empty error.
                return LocalSession.Active==Session && Session.Bound && Session.NativeStateCurrent && identity.Current && Buyer.Requested && Buyer.Ready && Buyer.Connected && !Buyer.Down && !Buyer.Suspended && Buyer.Error.Length==0 && (interaction?.Invoke()??true);
            }}
            /// <summary>
            /// A call made while Current is false is dropped but leaves delivered false, so a later
            /// call can still deliver. After one delivery, all further calls do nothing. The
            /// callback runs inside a context lease for the buyer.
            /// </summary>
            internal Action Bind(Action callback){bool delivered=false;return (Action)(()=>{if(delivered||!Current)return;delivered=true;using(NativeContext.Lease lease=Session.Context.Enter(Buyer,false))callback();});}
            private readonly ActorPreparation identity;
            private readonly Func<bool> interaction;
        }
        private readonly struct ToolUnlockScope {
            /// <summary>
            /// Previous is the origin that was active before this scope; World is the context lease
            /// held during it.
            /// </summary>
            internal readonly ToolUnlockOrigin Previous;internal readonly NativeContext.Lease World;
            internal ToolUnlockScope(ToolUnlockOrigin previous,NativeContext.Lease world){Previous=previous;World=world;}
        }
        private readonly struct TravelPaneScope {
            internal readonly NativeContext.Lease Lease;
            internal readonly TravelMenus.PaneFooter Footer;
            internal TravelPaneScope(NativeContext.Lease lease,TravelMenus.PaneFooter footer){Lease=lease;Footer=footer;}
        }
        internal sealed class UpdraftContact {
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Player;
            internal readonly Fsm Source;
            internal readonly bool Exit;
            internal readonly Collider2D Collider;
            private readonly ActorPreparation actor;
            internal UpdraftContact(LocalSession s,PlayerSlot player,Fsm source,bool exit,Collider2D collider=null){
                Session=s;Player=player;Source=source;Exit=exit;Collider=collider;
                actor=new ActorPreparation(s,player);
            }
            internal bool Current(LocalSession s,Fsm source){
                // Session and source must be the same instances. Exit contacts skip the
                // UpdraftMovementAvailable check, so an exit stays valid after movement becomes
                // unavailable.
                return ReferenceEquals(Session,s) && ReferenceEquals(Source,source) && actor.Current && Player.Ready && Player.Requested && (Exit || UpdraftMovementAvailable(Player));
            }
            internal bool Matches(LocalSession s,Fsm source,FsmStateAction action){
                // Also requires the action to belong to the same Fsm, and UpdraftMethod must
                // return ExitUpdraft for an exit contact or EnterUpdraft for an enter contact.
                return Current(s,source) && ReferenceEquals(action?.Fsm,source) && UpdraftMethod(action)==(Exit?"ExitUpdraft":"EnterUpdraft");
            }
        }
        private sealed class UpdraftProfile {
            internal readonly bool Enter;
            internal readonly bool Exit;
            internal UpdraftProfile(bool enter,bool exit){Enter=enter;Exit=exit;}
        }
        private sealed class WindDiagnostic {
            internal bool Inside;
            internal bool Seen;
            internal bool RiseReported;
            internal Fsm NativeSource;
        }
        private sealed class WindVolume {
            internal readonly PlayMakerFSM Machine;
            internal readonly Collider2D Sensor;
            internal float Speed;
            internal bool TracksChild;
            internal WindVolume(PlayMakerFSM machine,Collider2D sensor){Machine=machine;Sensor=sensor;}
            /// <summary>
            /// Machine is tested first because Machine.Fsm is read next. The Unity bool conversion
            /// also rejects destroyed objects. For TracksChild volumes, the active state name must
            /// pass TrackedWindActive before the sensor overlap is tested.
            /// </summary>
            internal bool Contains(Collider2D body){
                if(!Machine || !Machine.isActiveAndEnabled)return false;
                if(TracksChild && !TrackedWindActive(Machine.Fsm.ActiveStateName))return false;
                if(!body || !body.isActiveAndEnabled)return false;
                return WindOverlap(Sensor,body);
            }
        }
        private sealed class WindActor {
            internal readonly ActorPreparation Body;
            internal readonly PlayerSlot Player;
            internal bool Entered;
            internal bool ExitSent;
            internal WindActor(LocalSession session,PlayerSlot player){Body=new ActorPreparation(session,player);Player=player;}
        }
        private sealed class WindRoom {
            internal bool Syncing;
            internal float NextScan;
            /// <summary>
            /// Volumes are keyed by Fsm with ReferenceComparer; Actors has one entry per player
            /// slot, eight in all.
            /// </summary>
            internal readonly Dictionary<Fsm,WindVolume> Volumes=new Dictionary<Fsm,WindVolume>(ReferenceComparer<Fsm>.Instance);
            internal readonly WindActor[] Actors=new WindActor[8];
        }
        /// <summary>
        /// Each rewritten instruction becomes a static call. Whatever the original left on the
        /// stack, the receiver and arguments or, for stfld, the object and value, is passed to the
        /// TransitionLifetimes method in the same order. The copy constructor keeps the row's
        /// labels and blocks.
        /// </summary>
        internal static IEnumerable<CodeInstruction> DoorMoveTranspiler(IEnumerable<CodeInstruction> instructions){
            // Returns null when TransitionLifetimes has no non-public static method of that name.
            MethodInfo Lifetime(string name)=>typeof(TransitionLifetimes).GetMethod(name,BindingFlags.NonPublic|BindingFlags.Static);
            // Maps six HeroController and InteractableBase members, including the
            // ForceWalkingSound setter, to the TransitionLifetimes method that replaces each.
            var controls=new Dictionary<MethodInfo,string>{
                [typeof(InteractableBase).GetMethod("DisableInteraction",BindingFlags.Instance|BindingFlags.NonPublic)]="Disable",
                [typeof(HeroController).GetMethod("RelinquishControl",Type.EmptyTypes)]="Relinquish",
                [typeof(HeroController).GetMethod("IgnoreInput",Type.EmptyTypes)]="IgnoredInput",
                [typeof(HeroController).GetMethod("StopAnimationControl",Type.EmptyTypes)]="StopAnimation",
                [typeof(HeroController).GetMethod("StartAnimationControl",Type.EmptyTypes)]="StartAnimation",
                [typeof(HeroController).GetProperty("ForceWalkingSound").SetMethod]="Walking"
            };
            // Counted per kind and checked once the whole method has been rewritten.
            int writes=0,edges=0,enters=0;
            foreach(var row in instructions){
                if(row.Calls(typeof(UnityEngine.Events.UnityEvent).GetMethod("Invoke",Type.EmptyTypes))){
                    yield return new CodeInstruction(row){opcode=OpCodes.Call,operand=Lifetime("InvokeEnterEvent")};
                    enters++;
                    continue;
                }
                if(row.Calls(typeof(PlayMakerFSM).GetMethod("SendEvent",new[]{typeof(string)}))){
                    yield return new CodeInstruction(row){opcode=OpCodes.Call,operand=Lifetime("SceneFade")};
                    edges++;
                    continue;
                }
                if(row.Calls(typeof(InteractableBase).GetMethod("Deactivate",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public))){
                    yield return new CodeInstruction(row){opcode=OpCodes.Call,operand=Lifetime("Deactivate")};
                    edges++;
                    continue;
                }
                // Matched by MethodInfo equality, so a call or callvirt to any mapped member is
                // replaced.
                if(row.operand is MethodInfo method && controls.TryGetValue(method,out var control)){
                    yield return new CodeInstruction(row){opcode=OpCodes.Call,operand=Lifetime(control)};
                    writes++;
                    continue;
                }
                // Only stores into PlayerData.disablePause or isInvincible are rerouted; the field
                // name picks Pause or Invincible.
                if(row.opcode==OpCodes.Stfld && row.operand is FieldInfo field && field.DeclaringType==typeof(PlayerData) && (field.Name=="disablePause"||field.Name=="isInvincible")){
                    yield return new CodeInstruction(row){opcode=OpCodes.Call,operand=Lifetime(field.Name=="disablePause"?"Pause":"Invincible")};
                    writes++;
                    continue;
                }
                if(row.Calls(typeof(FSMUtility).GetMethod("SendEventToGameObject",new[]{typeof(GameObject),typeof(string),typeof(bool)}))){
                    yield return new CodeInstruction(row){opcode=OpCodes.Call,operand=Lifetime("Send")};
                    // Rerouted but not counted, so any number of these sends is accepted.
                    continue;
                }
                yield return row;
            }
            // The iterator is lazy, so these checks run only after every instruction has been
            // yielded. For example, if the door method drops one RelinquishControl call, writes
            // ends at 8 and the patch fails with that number, instead of applying an incomplete
            // rewrite.
            if(writes!=9)throw new InvalidOperationException("Door native control/animation writes changed: "+writes.ToString());
            if(edges!=2)throw new InvalidOperationException("Door native fade/deactivation edges changed: "+edges.ToString());
            if(enters!=1)throw new InvalidOperationException("Door native enter event edge changed: "+enters.ToString());
        }
    }
}
