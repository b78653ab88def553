/*
 * Decides which local player owns the game's inventory menu. It either adopts the game's own
 * inventory (native) or opens the equipment view without it (direct). Claim records the owner and
 * its handle, and Owner stays valid only while that handle and the session still match. Version
 * increments on each Claim and Release, so callbacks can tell whether the menu changed under them.
 * Tick drives closing: AdvanceClose releases the pause and cancels the native pane, and after a
 * grace period RecoverNativeClose forces the pane list and state machine back to rest. Both close
 * paths end in Release, which resets the fields and the owner's input.
 */
using HutongGames.PlayMaker;
using InControl;
using Cyrorix.Silksong.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Cyrorix.Silksong.Native {
internal sealed class PartyInventory {
 /// <summary>
 /// createPause defaults to a NativePause, so callers can supply another pause factory while the
 /// real time control is used otherwise.
 /// </summary>
 readonly LocalSession s; private readonly Func<IDisposable> createPause;
 /// <summary>
 /// pause is non-null only while the menu holds time; nativeDepth counts the NativeCall scopes
 /// currently open.
 /// </summary>
 IDisposable pause; int nativeDepth;
 /// <summary>
 /// Accessors for the fields named here; Blocker's object is what the game adds to a hero's
 /// inputBlockers set while its inventory is open.
 /// </summary>
 static readonly FieldAccess.StaticField<InventoryPaneList> Instance=FieldAccess.Static<InventoryPaneList>(typeof(InventoryPaneList),"_instance");
 static readonly FieldAccess.StaticField<object> Blocker=FieldAccess.Static<object>(typeof(GameManager),"_inventoryInputBlocker");
 static readonly FieldAccess.InstanceField<HeroController,HashSet<object>> InputBlockers=FieldAccess.Instance<HeroController,HashSet<object>>("inputBlockers");
 /// <summary>
 /// The time control is created when the instance is constructed, with scale 0; Dispose nulls the
 /// field before releasing it, so a second Dispose does nothing.
 /// </summary>
 sealed class NativePause:IDisposable { public void Dispose(){var c=control;control=null;if(c!=null)c.Release();} TimeManager.TimeControlInstance control=TimeManager.CreateTimeControl(0f,TimeManager.TimeControlInstance.Type.NoPause); }
 /// <summary>
 /// Dispose does nothing for a default instance (menu null) or for a level already unwound. It
 /// throws if an inner call is still open; for example, with levels 1 and 2 open, disposing level 1
 /// first sees depth 2. The context is disposed before the depth is decremented, and the decrement
 /// happens even if disposing the context throws.
 /// </summary>
 internal readonly struct NativeCall:IDisposable { readonly PartyInventory menu; readonly int level; internal readonly NativeContext.Lease Context; internal NativeCall(PartyInventory menu,int level,NativeContext.Lease context){this.menu=menu;this.level=level;Context=context;} public void Dispose(){if(menu==null||menu.nativeDepth<level)return;if(menu.nativeDepth!=level)throw new InvalidOperationException("Inventory native calls must close in reverse order.");try{Context.Dispose();}finally{menu.nativeDepth--;}} }
 PlayerSlot owner; ActorHandle handle;
 /// <summary>
 /// closedIdentity and lastClosedOwner survive a normal native close so that late opens and
 /// leftover input blockers can be matched to the player who just closed; NativeCloseGrace is
 /// seconds between the cancel event and forced recovery.
 /// </summary>
 ActorPreparation closedIdentity; PlayerSlot lastClosedOwner; const float NativeCloseGrace=0.65f;
 /// <summary>
 /// closeStarted is NaN until AdvanceClose starts a close; the pending fields hold a pane start
 /// seen before any owner existed.
 /// </summary>
 InventoryPaneList root,prepared; bool opened,closing,closeRequested,crestPane,crestDismissed,direct; float closeStarted=float.NaN; int lastNativeCloseFrame=-10; HutongGames.PlayMaker.Fsm restingMachine; string restingState; InventoryPaneList pendingPaneList; InventoryPane activePane,pendingPane; bool nativeClosingNotified,pendingTools; float requestedAt; int closedFrame;
 readonly List<Renderer> hiddenRenderers=new List<Renderer>(); readonly List<Canvas> hiddenCanvases=new List<Canvas>();
 int pendingPaneFrame=-1;
 /// <summary>
 /// Caches Contains results per component by reference; it is emptied on Claim and Release because
 /// the root can change.
 /// </summary>
 readonly Dictionary<Component,bool> members=new Dictionary<Component,bool>(ReferenceComparer<Component>.Instance);
 internal string LastError=""; internal PartyInventory(LocalSession session,Func<IDisposable> createPause=null){s=session;this.createPause=createPause??(()=>new NativePause());}
 internal bool Active=>owner!=null; internal bool Opened=>owner!=null&&opened; internal bool Closing=>closing; internal bool EquipmentOpen=>Opened&&!closing&&!closeRequested&&!s.PanelOpen&&Owner!=null&&crestPane&&!crestDismissed; internal bool Direct=>direct; internal bool EquipmentVisible=>EquipmentOpen; internal bool NativePaneVisible=>Opened&&!closing&&!closeRequested&&!direct&&activePane!=null; internal bool SuppressListener=>direct||closeRequested||closing;
 internal bool CanRecoverForExit=>!direct&&(closeRequested||closing||(Opened&&activePane==null))||HasOrphanedBlocker;
 /// <summary>
 /// The unchecked cast turns a negative frame difference into a huge value, so only 0 to 2 frames
 /// after a close reject; close at frame 100 rejects frames 100 to 102 and allows 103.
 /// </summary>
 internal bool RejectLateOpen(int frame)=>!Active&&closedIdentity.Current&&unchecked((uint)(frame-lastNativeCloseFrame))<=2;
 /// <summary>
 /// True only with no owner and a still-current closed identity: either the last owner's data still
 /// says the inventory is open, or its hero still holds the game's inventory blocker.
 /// </summary>
 internal bool HasOrphanedBlocker{get{
  if(Active||!closedIdentity.Current||lastClosedOwner==null)return false;
  if(!lastClosedOwner.Data.isInventoryOpen){var z=Blocker.Get();if(z!=null)return InputBlockers.Get(lastClosedOwner.Hero)?.Contains(z)==true;return false;}
  return true;
 }}
 /// <summary>
 /// A leftover blocker is repaired first; otherwise a close is requested and one Tick is run at
 /// once.
 /// </summary>
 internal void RecoverForExit(){if(HasOrphanedBlocker){RepairClosedOwner();return;}if(!CanRecoverForExit)return;RequestClose();Tick();}
 void RepairClosedOwner(){if(!HasOrphanedBlocker)return;var p=lastClosedOwner;if(p==null)return;using(s.Context.Enter(p)){ClearNativeInput(p);s.ReportFlow("equipment","released late inventory input after close",p.Index+1);}}
 /// <summary>
 /// In direct mode the whole menu closes; in native mode only the crest overlay is marked dismissed
 /// and the inventory stays open.
 /// </summary>
 internal void DismissEquipment(){if(direct)RequestClose();else crestDismissed=true;}
 internal void PaneBegan(InventoryPaneList list,InventoryPane pane,InventoryPane resolved=null,int frame=0){
  // Without an owner only the live pane list is accepted, with an owner only root. The crest flag
  // is set when the pane, its resolved pane or that pane's root pane is the Tools pane.
  if(owner==null?list!=Instance.Get():list!=root)return; var tools=list.GetPane(InventoryPaneList.PaneTypes.Tools); bool pane2=tools!=null&&(pane==tools||resolved==tools||(resolved!=null&&resolved.RootPane==tools));
  // Before any owner exists the pane start is stored with its frame for ClaimNativeOpen to adopt;
  // afterwards the active pane is updated and nothing more happens unless the crest state changed.
  if(owner==null){pendingPaneList=list;pendingPane=resolved??pane;pendingPaneFrame=frame;pendingTools=pane2;return;} activePane=resolved??pane;if(crestPane==pane2)return;
  // A change of crest pane clears an earlier dismissal so the overlay shows again.
  crestPane=pane2;crestDismissed=false;s.ReportFlow("equipment","native crest pane="+pane2,owner.Index+1);
 }
 internal long Version{get;private set;}
 /// <summary>
 /// Returns null once the slot's handle differs from the one captured in Claim or the slot is no
 /// longer current, even though owner is still set.
 /// </summary>
 internal PlayerSlot Owner=>owner!=null&&owner.Handle==handle&&s.IsCurrent(owner)?owner:null;
 internal bool InputFor(PlayerSlot p)=>Owner==p&&!closeRequested;
 /// <summary>
 /// For example, owner index 1 with the inventory open and a close requested gives
 /// "P2:open:cancel-requested".
 /// </summary>
 internal string State=>owner!=null?"P"+(owner.Index+1)+":"+(closing?"closing":opened?"open":"opening")+(closeRequested?":cancel-requested":""):"closed";
 internal bool Claim(PlayerSlot p,float now){
  // An existing owner is never replaced; the call then only reports whether p is that owner. A
  // successful claim resets every open/close and crest flag and empties the containment cache.
  if(owner!=null)return Owner==p;if(s.Sequences?.BlocksInventory==true)return false;if(!p.Ready||!s.IsCurrent(p))return false;owner=p;handle=p.Handle;Version++;requestedAt=now;opened=closing=closeRequested=false;crestPane=crestDismissed=direct=false;members.Clear();
  // Pending nail art input is cleared for every slot, not just the new owner.
  foreach(var w in s.Slots)w.ClearNailArtInput();return true;
 }
 /// <summary>
 /// Runs the session preparation once per pane list instance.
 /// </summary>
 internal void Prepare(){var l=Instance.Get();if(!l||prepared==l)return;s.PrepareInventory(l.gameObject);prepared=l;}
 internal bool TrySeatedPrimaryShortcut(){
  // Applies only with two or more players while the primary sits at a bench and presses any
  // inventory button; the menu then opens in direct mode.
  if(Active||s.Count<2||!s.GameplayAllowed||s.Transitions.Pending)return false;var p=s.Primary;if(!p.Alive||!p.Connected||p.Suspended||p.WaitingForExit||!p.Data.atBench||p.Data.disableInventory||s.Rescue.IsGhost(p)||s.Sequences.BlocksInventory)return false;var a=p.Actions;if(!a.OpenInventory.WasPressed&&!a.OpenInventoryTools.WasPressed&&!a.SwipeInventoryTools.WasPressed)return false;
  // A blocking interactable is accepted only when it is the bench's own rest blocker.
  using(s.Context.Enter(p)){var interactable=InteractManager.BlockingInteractable;if(interactable&&!s.Benches.OwnsRestBlocker(interactable)||GenericMessageCanvas.IsActive||!s.MenuInput.Allows(p))return false;if(!OpenDirect(p,Time.unscaledTime))return false;s.ReportFlow("equipment","opened party equipment while P1 was seated",p.Index+1);return true;}
 }
 internal bool TryDirectShortcut(){
  // Returns true while a direct menu is already open.
  if(direct)return true; if(owner!=null||s.Count<2||!s.GameplayAllowed||s.Transitions.Pending)return false;var any=false;
  foreach(var p in s.Slots){
   if(!p.Alive||!p.Connected||p.Suspended||p.WaitingForExit||s.Rescue.IsGhost(p)||InventoryPaneInput.GetInventoryInputPressed(p.Actions)!=InventoryPaneList.PaneTypes.Tools)continue;
   any=true;
   // A player whose input maps to the Tools pane makes the result true even when neither tools
   // button was pressed this frame, so the caller treats the input as handled.
   if(!p.Actions.OpenInventoryTools.WasPressed&&!p.Actions.SwipeInventoryTools.WasPressed)continue;
   using(s.Context.Enter(p)){if(!p.Hero.CanOpenInventory())continue;if(OpenDirect(p,Time.unscaledTime)){s.ReportFlow("equipment","opened direct without the native inventory",p.Index+1);return true;}}
  }
  // any is true if some eligible player's input mapped to Tools, even when nothing opened.
  return any;
 }
 /// <summary>
 /// Direct mode marks the menu opened on the crest pane at once; if creating the pause throws, the
 /// claim is released before rethrowing.
 /// </summary>
 internal bool OpenDirect(PlayerSlot p,float now){ if(Active||!Claim(p,now))return false; crestPane=opened=true;direct=true;try{ApplyPause(0f);return true;}catch{Release();throw;} }
 /// <summary>
 /// True for the game manager's inventory state machine or for any state machine on the pane list's
 /// object; the explicit null checks plus the Unity boolean cover destroyed objects.
 /// </summary>
 internal bool NativeListener(HutongGames.PlayMaker.Fsm f){ var m=s.Manager.inventoryFSM; var pane=Instance.Get(); return m!=null&&m && m.Fsm==f||pane!=null&&pane && f.Owner&&f.GameObject==pane.gameObject; }
 internal void RememberRestingState(){
  var m=s.Manager.inventoryFSM;if(Active||s.Primary.Data.isInventoryOpen||!m)return;
  // Records the inventory machine's state only while nobody owns the menu and the primary's
  // inventory is closed, so later recovery can return the machine to it.
  var fsm=m.Fsm;if(string.IsNullOrEmpty(fsm.ActiveStateName))return;restingMachine=fsm;restingState=fsm.ActiveStateName;
 }
 internal PlayerSlot Listen(HutongGames.PlayMaker.Fsm f){
  // root is refreshed on every accepted call, even when an owner already exists.
  var l=Instance.Get();if(!l||!NativeListener(f))return null;root=l;if(owner!=null)return Owner;
  if(s.Count<2||!s.GameplayAllowed||s.Transitions.Pending)return null;
  foreach(var p in s.Slots){
   if(!p.Alive||!p.Connected||p.Suspended||p.WaitingForExit||s.Rescue.IsGhost(p)||InventoryPaneInput.GetInventoryInputPressed(p.Actions)<0)continue;
   // The first eligible slot, in slot order, that presses any inventory input and may open it
   // claims the menu; presentation hidden by an earlier forced close is restored.
   using(s.Context.Enter(p)){if(!p.Hero.CanOpenInventory())continue;RememberRestingState();Prepare();if(Claim(p,Time.unscaledTime)){RestoreNativePresentation();return p;}}
  }
  return null;
 }
 internal void ClaimNativeOpen(bool value){
  // Runs only when the game reports the inventory opening with no owner, two or more players and
  // no panel or target selection active.
  if(!value||owner!=null||!s.Bound||s.Count<2||!s.RoomReady||s.PanelOpen||s.Context.IsTargetSelection)return;
  var p=s.Context.Current??s.Primary;if(!p.Alive||!p.Connected||p.Suspended||p.WaitingForExit||s.Rescue.IsGhost(p))return;
  var l=Instance.Get();if(!l||!Claim(p,Time.unscaledTime))return;root=l;RestoreNativePresentation();
  // A stored pane start is adopted only on the same list within two frames; a pane begun at frame
  // 50 is used when opened at 52 but dropped at 53.
  if(l==pendingPaneList&&Time.frameCount-pendingPaneFrame<=2){crestPane=pendingTools;activePane=pendingPane;}
  pendingPaneList=null;pendingPane=null;pendingPaneFrame=-1;
  Prepare();s.ReportFlow("equipment","adopted native inventory opening crest="+crestPane,p.Index+1);
 }
 /// <summary>
 /// A component belongs when it is root itself or any descendant; the first answer per component is
 /// cached.
 /// </summary>
 internal bool Contains(Component component){if(!root||!component)return false;bool r;if(members.TryGetValue(component,out r))return r;r=component.transform==root.transform||component.transform.IsChildOf(root.transform);members[component]=r;return r;}
 /// <summary>
 /// Maps a state machine or component to the owner when it belongs to the native inventory; direct
 /// mode never maps anything.
 /// </summary>
 internal PlayerSlot For(object value){var p=Owner;if(p==null||direct)return null;var f=value as HutongGames.PlayMaker.Fsm;if(f!=null&&NativeListener(f))return p;var c=f!=null?f.Owner:value as Component;return c&&Contains(c)?p:null;}
 internal NativeContext.Lease Enter()=>s.Context.Enter(Owner);
 internal bool ApplyingNativePause=>nativeDepth>0;
 /// <summary>
 /// With no owner or in direct mode a default NativeCall is returned, whose Dispose does nothing;
 /// otherwise the depth rises by one and the owner's context is entered.
 /// </summary>
 internal NativeCall BeginNativeCall(){var p=Owner;if(p==null||direct)return default(NativeCall);var context=s.Context.Enter(p);return new NativeCall(this,++nativeDepth,context);}
 /// <summary>
 /// A pause is created only for a scale at or below 0.01, with no close requested and no pause
 /// held, so repeated calls keep one pause.
 /// </summary>
 internal void ApplyPause(float scale){using(s.Context.Enter(s.Primary))if(scale<=0.01f&&!closeRequested&&pause==null)pause=createPause();}
 /// <summary>
 /// The field is cleared before disposing so a throwing Dispose cannot be retried on the same
 /// pause.
 /// </summary>
 void ReleasePause(){var control=pause;pause=null;control?.Dispose();}
 /// <summary>
 /// Checks run in fixed priority: Submit, then Cancel, then Extra, then Super; continuous reads
 /// held buttons instead of fresh presses, and ignoreAttack stops Attack from cancelling.
 /// </summary>
 internal static Platform.MenuActions MenuAction(HeroActions actions,bool ignoreAttack,bool continuous){
  bool Press(PlayerAction action)=>continuous?action.IsPressed:action.WasPressed;
  if(Press(actions.MenuSubmit)||Press(actions.Jump))return Platform.MenuActions.Submit;
  if(Press(actions.MenuCancel)||!ignoreAttack&&Press(actions.Attack)||Press(actions.Cast))return Platform.MenuActions.Cancel;
  if(Press(actions.MenuExtra)||Press(actions.Dash))return Platform.MenuActions.Extra;
  if(Press(actions.MenuSuper)||Press(actions.DreamNail))return Platform.MenuActions.Super;
  return Platform.MenuActions.None;
 }
 internal void Observe(bool value,int frame){
  if(owner==null||direct)return;
  // A false report marks closing only if the menu had opened or a pause is held, and stamps the
  // frame for CanRelease.
  if(value){opened=true;closing=false;}
  else if(opened||pause!=null){opened=true;closing=true;closedFrame=frame;}
 }
 /// <summary>
 /// Before opening, release is allowed 2 seconds after the request (never for NaN time); after
 /// opening, only while closing, at least 2 frames after the close frame, with the data showing the
 /// inventory shut.
 /// </summary>
 internal bool CanRelease(float now,int frame)=>owner!=null&&(!opened?!float.IsNaN(now)&&now-requestedAt>=2f:closing&&frame-closedFrame>=2&&!owner.Data.isInventoryOpen);
 internal void RequestClose(){if(owner==null)return;closeRequested=true;}
 /// <summary>
 /// Records that the game already ran its closing callback for root, so RecoverNativeClose does not
 /// run it again.
 /// </summary>
 internal void ClosingNotification(InventoryPaneList list){ if(Owner!=null&&root==list)nativeClosingNotified=true; }
 internal void AdvanceClose(float now,Action cancel,Action finish){
  // Does nothing for direct menus, without a close request, while a panel is open or for a
  // non-finite time.
  if(owner==null||direct||!closeRequested||s.PanelOpen||!PartyMath.Finite(now))return;
  var activation=Version;
  if(float.IsNaN(closeStarted)){
   // The first call stamps the start, releases the pause and invokes cancel; errors are stored in
   // LastError so the close still proceeds.
   closeStarted=now;try{using(s.Context.Enter(s.Primary))ReleasePause();}catch(Exception ex){LastError=ex.ToString();}
   s.ReportFlow("equipment","native close requested",owner.Index+1);try{cancel();}catch(Exception ex){LastError=ex.ToString();}
  }
  // finish runs only if cancel did not release or reclaim the menu; with a start at 10.0 it fires
  // on the first tick at or after 10.65.
  if(Version==activation&&owner!=null&&now-closeStarted>=NativeCloseGrace)finish();
 }
 void CancelNativePane(){
  var p=Owner;if(p==null)return;
  using(s.Context.Enter(p)){var m=s.Manager.inventoryFSM;if(!m)return;
   // The cancel event is sent even if hiding throws.
   try{HideNativePresentation();}
   finally{m.SendEvent("INVENTORY CANCEL");}
  }
 }
 void HideNativePresentation(){
  var m=s.Manager.inventoryFSM;
  // Nothing happens while anything is still hidden; only renderers and canvases actually switched
  // off are recorded, so restoring leaves already-hidden ones alone.
  if(!m || hiddenRenderers.Count>0 || hiddenCanvases.Count>0)return;
  foreach(var renderer in m.GetComponentsInChildren<Renderer>(true))
   if(renderer && !renderer.forceRenderingOff){hiddenRenderers.Add(renderer);renderer.forceRenderingOff=true;}
  foreach(var canvas in m.GetComponentsInChildren<Canvas>(true))
   if(canvas && canvas.enabled){hiddenCanvases.Add(canvas);canvas.enabled=false;}
 }
 void RestoreNativePresentation(){
  foreach(var renderer in hiddenRenderers)if(renderer)renderer.forceRenderingOff=false;
  foreach(var canvas in hiddenCanvases)if(canvas)canvas.enabled=true;
  hiddenRenderers.Clear();hiddenCanvases.Clear();
 }
 void RecoverNativeClose(){
  // Owner, root, pane and Version are captured first; Current then stops each step if a callback
  // released or reclaimed the menu.
  var p=Owner;var list=root;var body=activePane;var activation=Version;
  bool Current()=>Version==activation&&Owner==p;
  if(p==null)return;
  try{using(s.Context.Enter(p)){
    if(list&&list==Instance.Get()){
     // Runs the game's closing callback only if it has not run yet and the menu had opened.
     if(!nativeClosingNotified&&opened)list.OnClosingInventory();
     if(Current()&&body&&Contains(body)&&body.IsPaneActive){
      body.PaneEnd(); if(Current()&&body)body.gameObject.SetActive(false);
     }
    }
    var m=s.Manager.inventoryFSM;
    // The machine is forced back to the recorded resting state only when it is the same machine
    // and sits elsewhere.
    if(Current()&&m&&m.Fsm==restingMachine&&restingState!=null&&!string.Equals(restingMachine.ActiveStateName,restingState,StringComparison.Ordinal)) restingMachine.SetState(restingState);
   }
  }catch(Exception ex){LastError=ex.ToString();}finally{
   if(Current()){
    // The game's open flag is cleared, then the close finishes as forced even if clearing threw.
    try{using(s.Context.Enter(p)){ if(p.Data.isInventoryOpen)s.Manager.SetIsInventoryOpen(false); }}catch(Exception ex){LastError=ex.ToString();}
    finally{if(Current())FinishNativeClose(p,true);}
   }
  }
 }
 bool NativeGraphIdle(){
  var m=s.Manager.inventoryFSM;
  // True with no machine, or when the machine and its state equal the recorded resting pair; with
  // nothing recorded it is false.
  return !m||m.Fsm==restingMachine&&string.Equals(m.Fsm.ActiveStateName,restingState,StringComparison.Ordinal);
 }
 void FinishNativeClose(PlayerSlot p,bool forced){
  try{if(forced)HideNativePresentation();}catch(Exception ex){LastError=ex.ToString();}
  finally{
   // The closed owner and frame are recorded before Clear, which keeps them because rememberClose
   // is true.
   lastClosedOwner=p;closedIdentity=new ActorPreparation(s,p);lastNativeCloseFrame=Time.frameCount;
   try{Clear(forced,true);}catch(Exception ex){LastError=ex.ToString();}
   s.ReportFlow("equipment",forced?"inventory close recovered after missing native footer":"native inventory close completed",p.Index+1);
  }
  // Only non-primary players are saved here.
  if(p.Index!=0)s.Save(p);
 }
 internal void FinishDirectClose(){if(!direct||!closeRequested)return;var p=Owner;Release();if(p!=null&&p.Index!=0)s.Save(p);}
 internal void Tick() {
  if(owner==null){RepairClosedOwner();return;}
  var p=Owner; if(p==null){Clear();return;}
  // A disconnected, downed or failed owner forces a close request; direct menus finish as soon as
  // the request exists.
  if(!p.Connected||p.Down||p.Error.Length>0)RequestClose();if(direct){FinishDirectClose();return;}
  var now=Time.unscaledTime;var idle=closing&&CanRelease(now,Time.frameCount)&&NativeGraphIdle();
  if(idle){FinishNativeClose(p,false);return;}
  // A close is also requested when the game has started closing, when it opened but showed no pane
  // for 0.85 seconds, or when it never opened within 2 seconds.
  if(closing||(opened&&activePane==null&&now-requestedAt>=0.85f)||(!opened&&CanRelease(now,Time.frameCount)))RequestClose();
  if(closeRequested)AdvanceClose(now,CancelNativePane,RecoverNativeClose);
 }
 internal void Release(){
  var p=Owner;
  try{
   // Menu routines are disposed over a copy of the list, skipping the routine that is executing
   // now; a failure is stored and shown as a status message.
   if(p!=null)foreach(var r in p.Routines.ToArray())if(r.Menu&&r!=OwnedRoutine.Executing){try{r.Dispose();}catch(Exception e){LastError=e.ToString();s.Status="Inventario: error al liberar una animación. Captura el informe desde F8.";}}
  }finally{try{using(s.Context.Enter(s.Primary))ReleasePause();}catch(Exception e){LastError=e.ToString();s.Status="Inventario: error al liberar su pausa. Captura el informe desde F8.";}finally{
   // The nested finally blocks make this reset run even if routine disposal or pause release
   // throws.
   owner=null;Version++;root=null;members.Clear();crestPane=crestDismissed=direct=false;opened=closing=closeRequested=nativeClosingNotified=false;activePane=null;closeStarted=float.NaN;
   // The former owner's input is cleared and the next dream input must be pressed again.
   if(p!=null){p.Actions.ClearInputState();Array.Clear(p.Queue,0,p.Queue.Length);p.ForceDreamRepress=true;}
  }}
 }
 internal void Clear()=>Clear(false,false);
 /// <summary>
 /// Clears the open flag and removes the game's inventory blocker from the hero's input blockers.
 /// </summary>
 static void ClearNativeInput(PlayerSlot p){p.Data.isInventoryOpen=false;var b=Blocker.Get();if(b!=null)InputBlockers.Get(p.Hero)?.Remove(b);}
 void Clear(bool keepPresentationHidden,bool rememberClose){
  var p=Owner;
  try{
    // Native input is cleared only for native menus that opened or whose data still says open.
    if(p!=null&&!direct&&(opened||p.Data.isInventoryOpen))using(s.Context.Enter(p))ClearNativeInput(p);
  }finally{try{Release();}finally{prepared=null;pendingPaneList=null;pendingPane=null;pendingPaneFrame=-1;if(!keepPresentationHidden)RestoreNativePresentation();if(!rememberClose){restingMachine=null;restingState=null;closedIdentity=default;lastClosedOwner=null;}}}
 }
}}
