/*
 * Harmony patches and IL rewrites that route native hero-lock writes, shop currency checks, shop
 * stock views, inventory panes, silk-strand trigger contacts and slope-slide control through the
 * active LocalSession. Lock writes are recorded by SequenceNativeLocks before they reach
 * HeroController, using the FSM that issued them as owner. Shop code reads a reduced rosary
 * balance, and the confirm and close paths re-check cost against that balance. Stock prefixes open
 * a routed view and pass a StockScope in Harmony state; StockViewFinalizer closes the view and
 * releases the lease. Every transpiler except the silk-strand one throws when the native IL no
 * longer matches, so a changed game fails at patch time.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Reflection;using System.Reflection.Emit;using HarmonyLib;using HutongGames.PlayMaker;using HutongGames.PlayMaker.Actions;using UnityEngine;using static Cyrorix.Silksong.Native.FieldAccess;
namespace Cyrorix.Silksong.Native;
sealed partial class NativeHooks:IDisposable{
#if REPEATED_IN_NATIVEHOOKS // these repeat NativeHooks.cs (s) and NativeHooks.Reflection.cs (the shop fields), which are built
readonly LocalSession s;
/// <summary>
/// Reflection accessors for private game fields, found by name; the generic arguments give owner
/// and value type, and ExistingShop reads a static field.
/// </summary>
static readonly InstanceField<SimpleShopMenu,int> ShopPurchasedIndex=new("purchasedIndex");
static readonly StaticField<ShopMenuStock> ExistingShop=new("existingShop");
static readonly InstanceField<ShopMenuStock,List<ShopItemStats>> AvailableStock=new("availableStock");
static readonly InstanceField<ShopSubItemSelection,PlayMakerFSM> StockList=new("stockList");
static readonly InstanceField<ShopSubItemSelection,float> StockCloseTimer=new("stockCloseTimer");
#endif
void InstallSequenceLocks(){
// One prefix serves all three writers, so every native lock write on a hero is recorded before it
// happens.
foreach(var m in new[]{"AddLockStates","RemoveLockStates","SetLockStates"})Named(typeof(HeroController),m,nameof(NativeLockWritePrefix));
foreach(var m in new[]{"Add","Remove"})Patch(typeof(HeroLockState).GetMethod(m,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic),null,null,null,nameof(HeroLockActionTranspiler));
}
/// <summary>
/// Maps the patched method's name to a write kind; any name other than Add or Remove, here
/// SetLockStates, becomes Set.
/// </summary>
static void NativeLockWritePrefix(HeroController __instance,GlobalEnums.HeroLockStates __0,MethodBase __originalMethod)=>RecordSequenceLock(__instance,__0,__originalMethod.Name switch{"AddLockStates"=>SequenceNativeLocks.Write.Add,"RemoveLockStates"=>SequenceNativeLocks.Write.Remove,_=>SequenceNativeLocks.Write.Set});
static void RecordSequenceLock(HeroController hero,GlobalEnums.HeroLockStates flags,SequenceNativeLocks.Write change){
// Unbound sessions record nothing, and a hero that Resolve cannot match to a party player is
// skipped.
var s=NativeSession();if(s is not{Bound:true})return;
try{var player=s.Resolve(hero);if(player is null)return;
// During target selection the write has no owning FSM; otherwise the FSM now executing owns it,
// and for the primary player MemoryWake may swap in its root machine.
var owner=s.Context.IsTargetSelection?null:FsmOrigins.ExecutingMachine;
if(owner is not null&&player==s.Primary)owner=s.MemoryWake?.WakeRoot(owner)??owner;
// Receives the hero's current lock state, which is still the value before the write because
// callers run this before AddLockStates or RemoveLockStates.
SequenceNativeLocks.Record(s,player,change,hero.HeroLockState,flags,owner);
}catch(Exception e){s.TryReportFlow("sequence","could not observe native lock: "+e.GetBaseException().Message);}
}
static void HeroLockActionAdd(HeroController hero,GlobalEnums.HeroLockStates flags,HeroLockState action)=>
ApplyHeroLockAction(hero,flags,action,true);
static void HeroLockActionRemove(HeroController hero,GlobalEnums.HeroLockStates flags,HeroLockState action)=>
ApplyHeroLockAction(hero,flags,action,false);
/// <summary>
/// Replaces the removed native call inside HeroLockState, so it must perform the write itself; the
/// prefix on the native writer records it. The FsmOrigins scope makes the action's state the
/// executing origin while recording. If MemoryWake maps the action's FSM to another hero, that hero
/// is written instead, inside a context scope entered for the primary player.
/// </summary>
static void ApplyHeroLockAction(HeroController hero,GlobalEnums.HeroLockStates flags,HeroLockState action,bool add){
var s=LocalSession.Active;
using(var origin=FsmOrigins.Enter(action.State,action,add?"AddLockStates":"RemoveLockStates")){
var slot=s?.MemoryWake?.WakeHero(action.Fsm);using var c=slot is null?default:s!.Context.Enter(s.Primary,false);
if(slot is not null)hero=slot;
if(add)hero.AddLockStates(flags);else hero.RemoveLockStates(flags);
}
}
/// <summary>
/// Each AddLockStates or RemoveLockStates call becomes ldarg_0 (the HeroLockState action) plus a
/// static call. The hero and flags already on the stack become the callback's first two arguments.
/// </summary>
internal static IEnumerable<CodeInstruction> HeroLockActionTranspiler(IEnumerable<CodeInstruction> instructions){
var add=typeof(HeroController).GetMethod("AddLockStates")!;
var remove=typeof(HeroController).GetMethod("RemoveLockStates")!;
int additions=0,removals=0;
foreach(var i in instructions){
string? name=null;if(i.Calls(add)){name=nameof(HeroLockActionAdd);additions++;}if(i.Calls(remove)){name=nameof(HeroLockActionRemove);removals++;}
if(name is null){yield return i;continue;}
// Copies the call's labels onto ldarg_0 so branches still land before the callback's extra
// argument is pushed.
var instance=new CodeInstruction(i){opcode=OpCodes.Ldarg_0,operand=null};
var call=new CodeInstruction(OpCodes.Call,Callback(name));
// An end-of-exception-block marker must stay on the last instruction, so it moves to the new call;
// every other block marker stays on ldarg_0.
instance.blocks.Clear();foreach(var b in i.blocks)(b.blockType==ExceptionBlockType.EndExceptionBlock?call.blocks:instance.blocks).Add(b);
yield return instance;yield return call;
}
// The action must contain exactly one add and one remove call, or the rewrite is refused.
if(additions!=1||removals!=1)throw new InvalidOperationException("The native hero-lock action contract changed.");
}
/// <summary>
/// Selects the native methods whose single PlayerData.geo read ShopBalanceTranspiler redirects.
/// </summary>
static bool ShopBalanceReader(MethodBase method)=>
method.DeclaringType==typeof(ShopItemStats)&&method.Name is"CanBuy"or"BuyFail"||
method.DeclaringType==typeof(SimpleShopMenu)&&method.Name=="OnSubmitPressed"||
method.DeclaringType==typeof(SimpleShopItemDisplay)&&method.Name=="RefreshCostOpacity";
/// <summary>
/// Returns geo minus queued shop debits and the primary player's in-flight debit, floored at zero;
/// with co-op drain off, or nothing pending, the raw value passes through. Example: geo 500 with
/// 120 queued and 80 in flight gives 300; with 600 pending it gives 0. The result never exceeds
/// geo, so the int cast cannot overflow.
/// </summary>
static int ShopAvailableGeo(PlayerData data)=>AvailableRosaries(data.geo);
/// <summary>
/// A rosary amount less what the party still has queued or in flight, never below zero.
/// </summary>
static int AvailableRosaries(int native){
if(!CoopCurrencyDrain())return native;
long pending=ShopRosaryQueue.Pending()+InFlightRosaryDebit(LocalSession.Active.Primary.Data);
return pending==0?native:(int)Math.Max(0L,native-pending);
}
/// <summary>
/// Turns ldfld geo into a static call; the PlayerData reference already on the stack becomes
/// ShopAvailableGeo's argument.
/// </summary>
static IEnumerable<CodeInstruction> ShopBalanceTranspiler(IEnumerable<CodeInstruction> instructions){
var geo=Field(typeof(PlayerData),"geo");int changed=0;
foreach(var source in instructions){
var row=new CodeInstruction(source);
if(row.opcode==OpCodes.Ldfld&&Equals(row.operand,geo)){
row.opcode=OpCodes.Call;row.operand=Callback(nameof(ShopAvailableGeo));changed++;
}
yield return row;
}
if(changed!=1)throw new InvalidOperationException("Native shop rosary balance read changed: "+changed);
}
static bool ShopCloseTarget(MethodBase method)=>method.DeclaringType==typeof(SimpleShopMenu)&&method.Name=="OnPaneEnd";
/// <summary>
/// Filters the didPurchase value passed to the owner's ClosedMenu. It re-checks only when the flag
/// is set, co-op drain is on and the confirmation state is -2. An out-of-range or empty purchased
/// slot reports no purchase. Example: cost 300 against an available 250 returns false.
/// </summary>
static bool ShopClosePurchase(bool didPurchase,SimpleShopMenu menu){
if(!didPurchase||!CoopCurrencyDrain()||ShopConfirmation.State.Get(menu)!=-2)return didPurchase;
var items=ShopConfirmation.Items.Get(menu);var purchased=ShopPurchasedIndex.Get(menu);
if(items is null||purchased<0||purchased>=items.Count||items[purchased]is null)return false;
var player=PlayerData.instance;return player is not null&&items[purchased].GetCost()<=ShopAvailableGeo(player);
}
static IEnumerable<CodeInstruction> ShopCloseTranspiler(IEnumerable<CodeInstruction> instructions){
var rows=instructions.Select(i=>new CodeInstruction(i)).ToList();
var did=Field(typeof(SimpleShopMenu),"didPurchase");var purchased=Field(typeof(SimpleShopMenu),"purchasedIndex");var owner=Field(typeof(SimpleShopMenu),"owner");
var closed=typeof(SimpleShopMenuOwner).GetMethod("ClosedMenu",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,new[]{typeof(bool),typeof(int)},null);
// Requires OnPaneEnd to begin by loading owner, didPurchase and purchasedIndex, then calling
// ClosedMenu(bool,int). None of those rows may carry labels or blocks, so the insertion cannot
// split a branch target.
if(rows.Count<8||rows[0].opcode!=OpCodes.Ldarg_0||rows[1].opcode!=OpCodes.Ldfld||!Equals(rows[1].operand,owner)||
rows[2].opcode!=OpCodes.Ldarg_0||rows[3].opcode!=OpCodes.Ldfld||!Equals(rows[3].operand,did)||
rows[4].opcode!=OpCodes.Ldarg_0||rows[5].opcode!=OpCodes.Ldfld||!Equals(rows[5].operand,purchased)||
rows[6].opcode!=OpCodes.Callvirt||!Equals(rows[6].operand,closed)||rows.Skip(1).Take(6).Any(i=>i.labels.Count!=0||i.blocks.Count!=0))
throw new InvalidOperationException("Native deferred shop close shape changed.");
// Inserted right after didPurchase is loaded: ldarg_0 plus the call consumes that bool and the
// menu, and leaves the filtered bool in its place.
rows.InsertRange(4,new[]{new CodeInstruction(OpCodes.Ldarg_0),new CodeInstruction(OpCodes.Call,Callback(nameof(ShopClosePurchase)))});
return rows;
}
static bool ShopConfirmationTarget(MethodBase method)=>method.DeclaringType==typeof(SimpleShopMenu)&&method.Name=="ConfirmYes";
/// <summary>
/// With co-op drain off, always allows; otherwise the confirmation state must be 0 or 1, the
/// selected index must point at an item, and its cost must fit ShopAvailableGeo.
/// </summary>
static bool ShopConfirmAllowed(SimpleShopMenu menu){
if(!CoopCurrencyDrain())return true;
var state=ShopConfirmation.State.Get(menu);if(state!=0&&state!=1)return false;
var items=ShopConfirmation.Items.Get(menu);var selected=ShopConfirmation.Selection.Get(menu);
if(items is null||selected<0||selected>=items.Count||items[selected]is null)return false;
var player=PlayerData.instance;return player is not null&&items[selected].GetCost()<=ShopAvailableGeo(player);
}
/// <summary>
/// A refused confirmation is cancelled only in state 1 with a dialog present and no transition
/// running.
/// </summary>
static bool ShopConfirmShouldCancel(SimpleShopMenu menu)=>
ShopConfirmation.State.Get(menu)==1&&ShopConfirmation.Dialog.Get(menu)is not null&&ShopConfirmation.Transition.Get(menu)is null;
static IEnumerable<CodeInstruction> ShopConfirmTranspiler(IEnumerable<CodeInstruction> instructions,ILGenerator generator){
var rows=instructions.Select(i=>new CodeInstruction(i)).ToList();
var did=Field(typeof(SimpleShopMenu),"didPurchase");var purchased=Field(typeof(SimpleShopMenu),"purchasedIndex");var selected=Field(typeof(SimpleShopMenu),"selectedIndex");
// Requires ConfirmYes to open by setting didPurchase to true and copying selectedIndex into
// purchasedIndex; the first row must be free of labels so the new label is its only target.
if(rows.Count<8||rows[0].opcode!=OpCodes.Ldarg_0||rows[1].opcode!=OpCodes.Ldc_I4_1||rows[2].opcode!=OpCodes.Stfld||!Equals(rows[2].operand,did)||
rows[3].opcode!=OpCodes.Ldarg_0||rows[4].opcode!=OpCodes.Ldarg_0||rows[5].opcode!=OpCodes.Ldfld||!Equals(rows[5].operand,selected)||
rows[6].opcode!=OpCodes.Stfld||!Equals(rows[6].operand,purchased)||rows[0].labels.Count!=0||rows[0].blocks.Count!=0)
throw new InvalidOperationException("Native shop confirmation entry changed.");
var method=typeof(SimpleShopMenu).GetMethod("ConfirmNo",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic,null,Type.EmptyTypes,null);
// A refused call either runs ConfirmNo and returns, or jumps straight to the same ret via cleanup;
// in both cases didPurchase is never set.
var original=generator.DefineLabel();var cleanup=generator.DefineLabel();rows[0].labels.Add(original);
var ret=new CodeInstruction(OpCodes.Ret);ret.labels.Add(cleanup);
rows.InsertRange(0,new[]{new CodeInstruction(OpCodes.Ldarg_0),new CodeInstruction(OpCodes.Call,Callback(nameof(ShopConfirmAllowed))),new CodeInstruction(OpCodes.Brtrue,original),
new CodeInstruction(OpCodes.Ldarg_0),new CodeInstruction(OpCodes.Call,Callback(nameof(ShopConfirmShouldCancel))),new CodeInstruction(OpCodes.Brfalse,cleanup),
new CodeInstruction(OpCodes.Ldarg_0),new CodeInstruction(OpCodes.Call,method!),ret});
return rows;
}
void InstallOrdinaryShop(){
// Each stock method is paired with a prefix that opens a scope and with StockViewFinalizer, which
// closes it even when the method throws.
Named(typeof(ShopMenuStock),"DisplayCurrencyCounters",nameof(StockShowPrefix),null,nameof(StockViewFinalizer));
Named(typeof(ShopMenuStock),"HideCurrencyCounters",nameof(StockHidePrefix),null,nameof(StockViewFinalizer));
Named(typeof(ShopSubItemSelection),"SetItem",nameof(StockItemPrefix),null,nameof(StockViewFinalizer));
Named(typeof(ShopSubItemSelection),"Update",nameof(StockUpdatePrefix),null,nameof(StockViewFinalizer));
Named(typeof(ShopSubItemSelection),"OnEnable",null,nameof(StockEnabledPostfix));
}
/// <summary>
/// Before a shop getter runs, any shop already open is captured for the executing FSM; the postfix
/// captures the stock on the returned object.
/// </summary>
static void ShopGetterPrefix(){
var s=LocalSession.Active;if(s is not{Bound:true})return;
var stock=ExistingShop.Get();
if(stock)s.InteractionRouting.CaptureShop(FsmOrigins.ExecutingMachine,stock);
}
static void ShopGetterPostfix(GameObject? __result){
var s=LocalSession.Active;
if(s is{Bound:true}&&__result&&__result.TryGetComponent(out ShopMenuStock stock))
s.InteractionRouting.CaptureShop(FsmOrigins.ExecutingMachine,stock);
}
/// <summary>
/// Same capture for the GetShopObject action, keyed by the action's own Fsm rather than the
/// executing machine.
/// </summary>
static void ShopObjectPrefix(GetShopObject __instance){
var s=LocalSession.Active;if(s is not{Bound:true})return;
var stock=ExistingShop.Get();
if(stock)s.InteractionRouting.CaptureShop(__instance.Fsm,stock);
}
static void ShopObjectPostfix(GetShopObject __instance){
var s=LocalSession.Active;var target=__instance.StoreObject?.Value;
if(s is{Bound:true}&&target&&target.TryGetComponent(out ShopMenuStock stock))
s.InteractionRouting.CaptureShop(__instance.Fsm,stock);
}
/// <summary>
/// Opens a view keyed by this stock; the view stays valid while the component is active, and
/// closing it hides the currency counters.
/// </summary>
static bool StockShowPrefix(ShopMenuStock __instance,out StockScope __state){
var active=LocalSession.Active;var routing=active?.InteractionRouting;
var view=routing?.OpenStockView(__instance,__instance,null,()=>__instance&&__instance.isActiveAndEnabled,__instance.HideCurrencyCounters);
return EnterStockScope(__instance,active,routing,view,out __state);
}
/// <summary>
/// Opens a view only for an item in the captured stock's available list; closing that view
/// deactivates this selection object.
/// </summary>
static bool StockItemPrefix(ShopSubItemSelection __instance,GameObject itemObj,out StockScope __state){
var active=LocalSession.Active;var routing=active?.InteractionRouting;PartyInteractionRouting.StockView? view=null;
var stock=routing?.CapturedStock;
if(stock&&itemObj&&itemObj.TryGetComponent(out ShopItemStats item)&&HasStockItem(stock,item)){
var list=StockList.Get(__instance);
view=routing!.OpenStockView(stock,__instance,list?list.Fsm:null,()=>__instance&&__instance.isActiveAndEnabled,()=>__instance.gameObject.SetActive(false));
}
return EnterStockScope(__instance,active,routing,view,out __state);
}
internal static bool HasStockItem(ShopMenuStock stock,ShopItemStats item){
// Compares as object so the match is by reference and skips Unity's overloaded equality; a null
// stock list counts as empty.
foreach(var candidate in AvailableStock.Get(stock)??[])if((object)candidate==item)return true;
return false;
}
/// <summary>
/// Without a session or a view, falls back to the plain inventory scope. Otherwise enters the view
/// player's context and always lets the original run. If Enter throws, the view just opened is
/// closed before rethrowing.
/// </summary>
static bool EnterStockScope(Component reader,LocalSession? s,PartyInteractionRouting? routing,PartyInteractionRouting.StockView? view,out StockScope state){
if(s is null||view is null){
var entered=InventoryScopePrefix(reader,out var lease);
state=new StockScope(lease,null,null,false);
return entered;
}
try{state=new StockScope(s.Context.Enter(view.Player,false),routing,view,false);return true;}
catch{routing!.CloseStockView(view);throw;}
}
/// <summary>
/// Hiding an existing view runs in that view's player context and marks it Closing, so the
/// finalizer closes it after the hide.
/// </summary>
static bool StockHidePrefix(ShopMenuStock __instance,out StockScope __state){
var s=LocalSession.Active;var routing=s?.InteractionRouting;
if(s is not null&&routing?.CurrentStockView(__instance)is{} view)
{__state=new StockScope(s.Context.Enter(view.Player,false),routing,view,true);return true;}
var entered=InventoryScopePrefix(__instance,out var lease);__state=new StockScope(lease,null,null,false);return entered;
}
/// <summary>
/// While the close timer is positive, Update counts as closing under the view's player. Otherwise
/// input scope is used, but the view is still kept so an exception can close it.
/// </summary>
static bool StockUpdatePrefix(ShopSubItemSelection __instance,out StockScope __state){
var s=LocalSession.Active;var routing=s?.InteractionRouting;var view=routing?.CurrentStockView(__instance);
if(s is not null&&view is not null&&StockCloseTimer.Get(__instance)>0f)
{__state=new StockScope(s.Context.Enter(view.Player,false),routing,view,true);return true;}
var entered=InventoryInputScopePrefix(__instance,out var lease);__state=new StockScope(lease,routing,view,false);return entered;
}
static Exception? StockViewFinalizer(Exception? __exception,StockScope __state){
// Closes on any exception, or when closing and the reader is not a selection list or its timer has
// run out. Example: with the timer at 0.3 after Update, the view stays open for a later frame. The
// lease is released in finally even if closing throws.
try{if(__state.View is{} view&&(__exception!=null||(__state.Closing&&(__state.View.Reader is not ShopSubItemSelection list||StockCloseTimer.Get(list)<=0f))))__state.Routing!.CloseStockView(view);}
finally{ScopeFinalizer(__exception,__state.Lease);}
// Returning the exception lets Harmony rethrow it unchanged.
return __exception;
}
static void StockEnabledPostfix(ShopSubItemSelection __instance)
{var routing=LocalSession.Active?.InteractionRouting;if(routing?.CurrentStockView(__instance)is{} view)routing.CloseStockView(view);}
static bool InteractionPaneStartPrefix(InventoryPaneBase __instance,out NativeContext.Lease __state){
var s=LocalSession.Active;
if(s is{Bound:true}){
var players=new List<object>();
// Collects every child component, including inactive ones, plus each PlayMakerFSM's inner Fsm, so
// routing can match any of them to this pane.
foreach(var component in __instance.GetComponentsInChildren<Component>(true)){
players.Add(component);if(component is PlayMakerFSM fsm)players.Add(fsm.Fsm);
}
if(__instance is InventoryPaneStandalone)
{var input=Field(typeof(InventoryPaneStandalone),"paneInput").GetValue(__instance)as InventoryPaneInput;if(input&&input)players.Add(input);}
s.InteractionRouting.PaneOpened(__instance,FsmOrigins.ExecutingMachine,players);
}
return InventoryScopePrefix(__instance,out __state);
}
static bool InteractionPaneEndPrefix(InventoryPaneBase __instance,out NativeContext.Lease __state){
var s=LocalSession.Active;
// A standalone pane whose menu owner refuses BeginPaneClose skips the native end and enters no
// scope.
if(__instance is InventoryPaneStandalone standalone&&s?.Transports?.Menus.PaneOwner(standalone)is{}owner&&!owner.BeginPaneClose())
{__state=default;return false;}
bool entered=InventoryScopePrefix(__instance,out __state);
// Routing forgets the pane only when the scope was entered and the original end will run.
if(entered&&s!=null)s.InteractionRouting.PaneClosed(__instance);
return entered;
}
static void SimpleShopStockPostfix(SimpleShopMenu __instance){
var s=LocalSession.Active;if(s is not{Bound:true})return;
var fsm=FsmOrigins.ExecutingMachine;
s.InteractionRouting.CaptureMenu(fsm,__instance.gameObject);
// The pane and the confirmation list are captured too, so input on either one resolves to the same
// FSM.
foreach(var field in new[]{"pane","confirmList"}){
if(Field(typeof(SimpleShopMenu),field).GetValue(__instance)is Component component&&component)
s.InteractionRouting.CaptureMenu(fsm,component.gameObject);
}
}
void InstallSilkStrand(){
foreach(var m in new[]{"TriggerEnter2D","TriggerStay2D"})
Patch(typeof(Trigger2dEvent).GetMethod(m,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic),null,null,null,nameof(SilkStrandContactTranspiler));
}
/// <summary>
/// Swaps the single Fsm.Event(FsmEvent) dispatch for GrandMotherSilk.SendStrandContact. It pushes
/// ldarg_1, the collider, after the Fsm and event already on the stack. If there is no such call,
/// more than one, or it carries block markers, the IL is returned unchanged.
/// </summary>
static IEnumerable<CodeInstruction> SilkStrandContactTranspiler(IEnumerable<CodeInstruction> instructions){
var rows=new List<CodeInstruction>(instructions);
var dispatch=typeof(Fsm).GetMethod("Event",new[]{typeof(FsmEvent)});
int i=rows.FindIndex(row=>row.Calls(dispatch));
if(i<0||rows.FindLastIndex(row=>row.Calls(dispatch))!=i||rows[i].blocks.Count!=0)return rows;
var collider=new CodeInstruction(OpCodes.Ldarg_1);
// The inserted load takes over the original call's labels so jumps reach the full argument
// sequence.
collider.labels.AddRange(rows[i].labels);
rows[i]=new CodeInstruction(OpCodes.Call,typeof(GrandMotherSilk).GetMethod("SendStrandContact",BindingFlags.NonPublic|BindingFlags.Static));
rows.Insert(i,collider);
return rows;
}
static void SlideAcquiredControl(SlideSurface surface)=>NativeSession()?.Slides?.Observe(surface,true);
static void SlideAcquiredAnimation(SlideSurface surface)=>NativeSession()?.Slides?.Observe(surface,false);
/// <summary>
/// After each parameterless RelinquishControl or StopAnimationControl call on HeroController,
/// inserts ldarg_0 and an observer call. The original call stays in place.
/// </summary>
internal static IEnumerable<CodeInstruction> SlideAcquireTranspiler(IEnumerable<CodeInstruction> instructions){
int controls=0,animations=0;
foreach(var source in instructions){
var instruction=new CodeInstruction(source);yield return instruction;
if(instruction.operand is not MethodInfo method||method.DeclaringType!=typeof(HeroController))continue;
string? name=method.Name==nameof(HeroController.RelinquishControl)?nameof(SlideAcquiredControl):method.Name==nameof(HeroController.StopAnimationControl)?nameof(SlideAcquiredAnimation):null;
if(name is null)continue;
if(method.GetParameters().Length!=0)throw new InvalidOperationException("Native slope acquisition signature changed.");
if(method.Name==nameof(HeroController.RelinquishControl))controls++;else animations++;
var observe=new CodeInstruction(OpCodes.Call,Callback(name));
// End-of-exception-block markers move from the native call to the observer call, so the observer
// still runs inside the protected region.
for(int b=instruction.blocks.Count-1;b>=0;b--)if(instruction.blocks[b].blockType==ExceptionBlockType.EndExceptionBlock)
{observe.blocks.Insert(0,instruction.blocks[b]);instruction.blocks.RemoveAt(b);}
yield return new CodeInstruction(OpCodes.Ldarg_0);yield return observe;
}
// Exactly one call of each kind must be found, or patching fails.
if(controls!=1||animations!=1)throw new InvalidOperationException("Native slope acquisition count changed: "+controls+"/"+animations);
}
static bool SlideRelease(SlideSurface surface,SlideReleaseKind kind)
{var s=LocalSession.Active;return s is not{Bound:true}||s.Slides==null||s.Slides.AllowRelease(surface,kind);}
/// <summary>
/// Each wrapper skips destroyed Unity objects and performs the native release only when
/// SlideRelease allows that kind.
/// </summary>
static void SlideRegain(HeroController hero,SlideSurface surface){if(hero&&SlideRelease(surface,SlideReleaseKind.Control))hero.RegainControl();}
static void SlideAnimate(HeroController hero,SlideSurface surface){if(hero&&SlideRelease(surface,SlideReleaseKind.Animation))hero.StartAnimationControl();}
static void SlideGravity(HeroController hero,bool enabled,SlideSurface surface){if(hero&&SlideRelease(surface,SlideReleaseKind.Gravity))hero.AffectedByGravity(enabled);}
static void SlideCollider(Behaviour collider,bool enabled,SlideSurface surface){if(collider&&SlideRelease(surface,SlideReleaseKind.Collider))collider.enabled=enabled;}
}
