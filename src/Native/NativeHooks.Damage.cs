/*
 * Rewrites game methods through Harmony so that damage, damage tags, contact cooldowns and spike
 * contacts consult the active LocalSession and its party damage tracker instead of acting only on
 * the game's single hero. Each transpiler finds a fixed call or field load and requires an exact
 * number of sites, throwing otherwise. It then swaps in a static callback from this class that
 * receives the original stack operands plus chosen arguments of the patched method. The tag and
 * cooldown callbacks shown here keep the game's own behaviour when no session or party damage is
 * active. Spike contacts are checked against a per-FSM DelayedSpikeGraph and are accepted only for
 * a player whose registered body touched the volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native;
internal sealed partial class NativeHooks:IDisposable{
/// <summary>
/// Targets the HP subtraction fed by SpellFluke.damage. The dup and HP load before it become
/// no-ops, a dup is inserted ahead of the damage load, the subtraction becomes a call to
/// DamageFlukeHit, and the HP store becomes a pop of its result. Any
/// mismatch in the surrounding instructions throws instead of patching unknown IL.
/// </summary>
private static IEnumerable<CodeInstruction>DamageFlukeTranspiler(IEnumerable<CodeInstruction>instructions){
List<CodeInstruction>rows=instructions.Select(r=>new CodeInstruction(r)).ToList();
FieldInfo hp=typeof(HealthManager).GetField(nameof(HealthManager.hp))!;
FieldInfo amount=FieldAccess.Field(typeof(SpellFluke),"damage");
int[]sources=Enumerable.Range(0,rows.Count).Where(i=>rows[i].LoadsField(amount)).ToArray();
// Finds each place where a sub is directly followed by a store to hp. The range stops one short of
// the end so that the i+1 look-ahead stays in bounds; with 10 rows, i runs from 0 to 8.
int[]writes=Enumerable.Range(0,Math.Max(0,rows.Count-1)).Where(i=>rows[i].opcode==OpCodes.Sub&&rows[i+1].StoresField(hp)).ToArray();
if(sources.Length!=1||writes.Length!=1)throw new InvalidOperationException("Native projectile damage/tail changed");
int source=sources[0];int write=writes[0];
int load=source-1;
// An optional castclass to SpellFluke may sit between ldarg.0 and the damage load. Stepping back
// over it lets the same shape check apply with or without the cast.
if(load>=0&&rows[load].opcode==OpCodes.Castclass&&Equals(rows[load].operand,typeof(SpellFluke)))load--;
// The expected order is dup, ldfld hp, ldarg.0, an optional cast, ldfld damage, sub, stfld hp, so
// the one write is the subtraction right after the damage load.
if(load<2||source+1!=write||rows[load].opcode!=OpCodes.Ldarg_0
||rows[load-1].opcode!=OpCodes.Ldfld||!Equals(rows[load-1].operand,hp)
||rows[load-2].opcode!=OpCodes.Dup||rows[source+1].opcode!=OpCodes.Sub
||rows[source+2].opcode!=OpCodes.Stfld||!Equals(rows[source+2].operand,hp))throw new InvalidOperationException("Native projectile HP write changed");
// Takes the slice from the dup through the HP store. For example, with load at 5 and source at 6
// it takes rows 3 to 8.
CodeInstruction[]sequence=rows.Skip(load-2).Take(source+3-(load-2)).ToArray();
// Gathers every label any instruction branches to, including the label tables of switch
// instructions.
HashSet<Label>targets=rows.SelectMany(r=>r.operand is Label label?new[]{label}
as IEnumerable<Label>:r.operand is Label[]labels?labels:Array.Empty<Label>()).ToHashSet();
// If an instruction in the slice is a jump target, replacing it would change where that jump
// lands, so the rewrite refuses.
if(sequence.Any(r=>r.labels.Any(targets.Contains)))throw new InvalidOperationException("Native projectile HP write control flow changed");
// The read-only source value shares the ordinary write subtraction. A
// replica changes HP separately before skipping that write.
rows[load-2]=new(OpCodes.Nop);rows[load-1]=new(OpCodes.Nop);
// The inserted dup copies the reference loaded by ldarg.0 (or its cast) so the damage load still
// has an operand. Every index after the insertion point moves up by one.
rows.Insert(source,new(OpCodes.Dup));source++;write++;
rows[source+1]=new(OpCodes.Call,Callback(nameof(DamageFlukeHit)));
// The callback has already written HP when it applies the hit, and a false result means no hit,
// so either way its result is dropped in place of the old store.
rows[source+2]=new(OpCodes.Pop);
return rows;
}
/// <summary>
/// Keeps every value load of field (address loads are ignored), then appends the given argument
/// opcode and a call to callback. The callback therefore receives the loaded value plus that
/// argument, and its return value replaces the field value. Exactly one site must exist.
/// </summary>
private static IEnumerable<CodeInstruction>DamageFieldRewrite(IEnumerable<CodeInstruction>instructions,
FieldInfo field,OpCode argument,string callback){
List<CodeInstruction>rows=[];int replacements=0;
foreach(CodeInstruction current in instructions){
if(!current.LoadsField(field,false)){rows.Add(current);continue;}
// The copy keeps the load's labels, so branches into this site still start at the load.
CodeInstruction row=new(current);row.blocks.Clear();
CodeInstruction call=new(OpCodes.Call,Callback(callback));
// Preserve the source instruction's own catch membership while
// keeping its finally work after the callback's pending return.
foreach(ExceptionBlock block in current.blocks){
if(block.blockType==ExceptionBlockType.BeginFinallyBlock)call.blocks.Add(block);
else row.blocks.Add(block);}
rows.Add(row);rows.Add(new(argument));rows.Add(call);replacements++;}
if(replacements!=1)throw new InvalidOperationException(
$"Native damage operand changed: {field} sites={replacements}");
return rows;}
/// <summary>
/// Replaces the single call to ApplyExtraDamage(int) with the instructions DamageCall builds from
/// ldarg.0 and DamageTickerHit. Zero call sites throw, and so do several.
/// </summary>
private static IEnumerable<CodeInstruction>DamageTickerTranspiler(IEnumerable<CodeInstruction>instructions){
MethodInfo native=typeof(HealthManager).GetMethod(nameof(HealthManager.ApplyExtraDamage),new[]{typeof(int)})!;
List<CodeInstruction>rows=[];int replacements=0;
foreach(CodeInstruction current in instructions){
if(!current.Calls(native)){rows.Add(current);continue;}
rows.AddRange(DamageCall(current,OpCodes.Ldarg_0,nameof(DamageTickerHit)));
replacements++;}
if(replacements!=1)throw new InvalidOperationException(
$"Native damage ticker changed: {replacements}");
return rows;}
// With several players a bounce cooldown applies only to the actor that
// bounced; a down attack resolves that actor from its own component.
private static void SetBounceCooldown(DamageHero damager,float seconds,Component bounce){
LocalSession? s=LocalSession.Active;
PlayerSlot? player=bounce is HeroDownAttack?s?.Resolve(bounce):s?.Context.Current;
// The game's shared cooldown is kept when there is no session, no resolved player, only one
// player, or an actor other than the current one.
if(s==null||player==null||s.Count<2||!s.IsCurrent(player)){
damager.SetCooldown(seconds);return;}
BounceCooldowns.GetValue(damager,_=>new ActorDamageCooldown()).Set(player.Handle,
Time.timeAsDouble+seconds);}
private static bool CanContactDamage(DamageHero damager,HeroBox body){
// The native cooldown still applies to everyone; a personal bounce
// cooldown blocks only the actor that set it.
bool native=damager.CanCauseDamage;
LocalSession? s=LocalSession.Active;
PlayerSlot? player=s?.Resolve(body);
bool personal=player!=null&&BounceCooldowns.TryGetValue(damager,out ActorDamageCooldown? value)
&&value.Blocks(player.Handle,Time.timeAsDouble);
// Only blocked contacts are traced. When the native cooldown is off, the native label is reported
// even if a personal cooldown also applies. Tracing errors are swallowed so logging cannot change
// the result.
if((!native||personal)&&player!=null&&s!=null&&s.Trace?.Enabled==true){try{
string label=native?"personal bounce cooldown":"native damager cooldown";
s.Trace.RecordLimited("incoming",player.Index+1,
$"{label}/{damager.GetInstanceID()}",
label+" source="+SourceName(damager.gameObject)+" hazard="+damager.hazardType);
}catch(Exception){}}
// Contact is allowed only when both checks pass; native true with personal true gives false.
return native&&!personal;}
private static IEnumerable<CodeInstruction>BounceCooldownTranspiler(
IEnumerable<CodeInstruction>instructions)=>ReplaceDamageCooldownCall(instructions,
typeof(DamageHero).GetMethod(nameof(DamageHero.SetCooldown),new[]{typeof(float)})!
,nameof(SetBounceCooldown));
private static IEnumerable<CodeInstruction>ContactCooldownTranspiler(
IEnumerable<CodeInstruction>instructions)=>ReplaceDamageCooldownCall(instructions,
typeof(DamageHero).GetProperty(nameof(DamageHero.CanCauseDamage))!.GetMethod!,
nameof(CanContactDamage));
/// <summary>
/// Each matching call becomes ldarg.0 followed by a static call, so the replacement receives the
/// call's original operands followed by argument 0 of the patched method. The ldarg.0 takes over
/// the call's labels. Because this is an iterator, the exactly-one check throws only after the
/// caller has consumed every instruction.
/// </summary>
private static IEnumerable<CodeInstruction>ReplaceDamageCooldownCall(
IEnumerable<CodeInstruction>instructions,MethodInfo native,string replacement){
int count=0;
foreach(CodeInstruction current in instructions){
if(!current.Calls(native)){yield return current;continue;}
count++;
CodeInstruction row=new(current){opcode=OpCodes.Ldarg_0,operand=null};
CodeInstruction call=new(OpCodes.Call,Callback(replacement));
row.blocks.Clear();
foreach(ExceptionBlock block in current.blocks){
if(block.blockType==ExceptionBlockType.BeginFinallyBlock)call.blocks.Add(block);
else row.blocks.Add(block);}
yield return row;yield return call;}
if(count!=1)throw new InvalidOperationException(
"Native damage cooldown call changed: "+replacement);}
// Observe each native tag addition so party damage can complete it after
// the original runs or discard it when the original fails.
private static void DamageTagAddPrefix(TagDamageTaker __instance,DamageTag damageTag,out PartyDamage.TagAddition? __state){
// A null tag leaves the state null, so the postfix and finalizer do nothing. Pending removal is
// settled before ObserveTag sees the addition.
__state=null;if(damageTag==null)return;
SettleTagRemovalBeforeAdd(__instance,damageTag);
__state=LocalSession.Active?.Damage?.ObserveTag(__instance,damageTag);}
private static void DamageTagAddPostfix(PartyDamage.TagAddition? __state)=>__state?.Complete();
/// <summary>
/// Harmony runs this finalizer whether or not the original threw. Returning the same exception
/// rethrows it unchanged, and null means a normal return.
/// </summary>
private static Exception? DamageTagAddFinalizer(Exception? __exception,PartyDamage.TagAddition? __state){
__state?.Dispose();return __exception;}
// A routed refresh still hits the tag natively, but skips the rest of the
// refresh when the tracker's entry is no longer current.
private static bool DamageTagRefreshHit(DamageTag tag,ITagDamageTakerOwner owner,
TagDamageTaker tracker,DamageTagInfo info){
LocalSession? s=NativeSession();
// The && binds tighter than ||, so either a busy visit on this tracker or a bound owner-thread
// session that requested the party routes the refresh.
bool routed=TagVisits.TryGetValue(tracker,out TagTickVisit? visit)&&visit.Busy
||(s!=null&&s.Bound&&s.Context.IsOwnerThread&&SharedWeakness.RequestedParty(s));
PartyDamage? damage=routed?LocalSession.Active?.Damage:null;
// The native hit always runs; routing only decides whether the rest of the refresh is skipped.
tag.OnHit(owner);
return !routed||TagRefreshCurrent(tracker,tag,info,damage);}
internal static bool TagRefreshCurrent(TagDamageTaker tracker,DamageTag tag,
DamageTagInfo info,PartyDamage? damage){
// Returns true while the tracker's entries and pending removals still hold this exact tag/info
// pair. Otherwise the pending addition for the tag is invalidated when a damage tracker was
// passed, and false ends the refresh.
if(TagTickVisit.Current(TagRemovalFields.Entries.Get(tracker),new KeyValuePair<DamageTag,DamageTagInfo>(tag,info),TagRemovalFields.Pending.Get(tracker)))return true;
damage?.InvalidateTagAddition(tracker,tag);
return false;}
internal static IEnumerable<CodeInstruction>DamageTagRefreshTranspiler(
IEnumerable<CodeInstruction>instructions,ILGenerator generator){
List<CodeInstruction>rows=[.. instructions];
MethodInfo hit=typeof(DamageTag).GetMethod(nameof(DamageTag.OnHit))!;
int[]sites=Enumerable.Range(0,rows.Count).Where(i=>rows[i].Calls(hit)).ToArray();
if(sites.Length!=1)throw new InvalidOperationException("Changed tag refresh hit sites.");
int site=sites[0];
// Expects ldarg.1 (the tag), the owner field loaded from this, the OnHit call, then ldloc.0. The
// method must end in ret and contain no exception blocks, because the new branch jumps straight to
// that ret.
if(site<3||site+1>=rows.Count||rows![site-3].opcode!=OpCodes.Ldarg_1
||rows[site-2].opcode!=OpCodes.Ldarg_0||rows[site-1].opcode!=OpCodes.Ldfld
||!Equals(rows[site-1].operand,FieldAccess.Field(typeof(TagDamageTaker),"owner"))
||rows[site+1].opcode!=OpCodes.Ldloc_0||rows[^1].opcode!=OpCodes.Ret||rows.Any(r=>r.blocks.Count!=0))throw new InvalidOperationException("Changed native tag refresh layout.");
Label done=generator.DefineLabel();rows[^1].labels.Add(done);
// One call becomes four instructions, which is why three extra slots are reserved.
List<CodeInstruction>output=new(rows.Count+3);
// The call turns into ldarg.0 (the tracker, inheriting the call's labels) and ldloc.0. These are
// followed by a call to DamageTagRefreshHit, with tag and owner still on the stack, and a brfalse
// to the final ret.
for(int i=0;i<rows.Count;i++)if(i!=site)output.Add(rows[i]);
else{output.Add(new(rows[i]){opcode=OpCodes.Ldarg_0,operand=null});output.Add(new(OpCodes.Ldloc_0));output.Add(new(OpCodes.Call,Callback(nameof(DamageTagRefreshHit))));output.Add(new(OpCodes.Brfalse,done));}
return output;}
private static void DamageAddHitTag(TagDamageTaker target,DamageTag tag,
int amount,HitInstance hit){
PartyDamage? damage=LocalSession.Active?.Damage;
// Without party damage, the tag is stacked natively.
if(damage==null)target.AddDamageTagToStack(tag,amount);
else damage.AddTag(target,tag,amount,hit,null);}
private static void DamageAddImbuedTag(HealthManager target,DamageTag tag,
int amount,HitInstance hit,DamageEnemies source){
PartyDamage? damage=LocalSession.Active?.Damage;
if(damage==null)target.AddDamageTagToStack(tag,amount);
else damage.AddTag(target,tag,amount,hit,source);}
private static void DamageAddContactTag(TagDamageTaker target,DamageTag tag,
int amount,TagDamager source){
PartyDamage? damage=LocalSession.Active?.Damage;
if(damage==null)target.AddDamageTagToStack(tag,amount);
else damage.AddTag(target,tag,amount,default,source);}
private static bool DamageTagCall(ITagDamageTakerOwner target,
DamageTag.DamageTagInstance value,DamageTag tag)
{using(LocalSession.Active?.Damage?.EnterTag(target,tag))return target.ApplyTagDamage(value);}
private static void DamageTaggedExtra(HealthManager target,HitInstance hit)=>
target.ApplyExtraDamage(LocalSession.Active?.Damage?.QualifyTag(target,hit)??hit);
/// <summary>
/// After DamageFinalTranspiler runs, both AddDamageTagToStack calls get argument 1 of the patched
/// method appended as the hit.
/// </summary>
private static IEnumerable<CodeInstruction>DamageNormalTranspiler(IEnumerable<CodeInstruction>instructions)
=>DamageTagCalls(DamageFinalTranspiler(instructions),
typeof(TagDamageTaker).GetMethod(nameof(TagDamageTaker.AddDamageTagToStack)),
nameof(DamageAddHitTag),2,OpCodes.Ldarg_1);
/// <summary>
/// Appends argument 2 as the hit and argument 0 as the source, matching DamageAddImbuedTag's
/// parameter order.
/// </summary>
private static IEnumerable<CodeInstruction>DamageImbueTranspiler(IEnumerable<CodeInstruction>instructions)
=>DamageTagCalls(instructions,typeof(HealthManager).GetMethod(
nameof(HealthManager.AddDamageTagToStack)),nameof(DamageAddImbuedTag),1,
OpCodes.Ldarg_2,OpCodes.Ldarg_0);
private static IEnumerable<CodeInstruction>DamageContactTagTranspiler(
IEnumerable<CodeInstruction>instructions)=>DamageTagCalls(instructions,
typeof(TagDamageTaker).GetMethod(nameof(TagDamageTaker.AddDamageTagToStack)),
nameof(DamageAddContactTag),1,OpCodes.Ldarg_0);
/// <summary>
/// The target and value of ApplyTagDamage stay on the stack, and argument 0 of the patched method
/// is appended as the tag.
/// </summary>
private static IEnumerable<CodeInstruction>DamageTagTickTranspiler(
IEnumerable<CodeInstruction>instructions)=>DamageTagCalls(instructions,
typeof(ITagDamageTakerOwner).GetMethod(nameof(ITagDamageTakerOwner.ApplyTagDamage)),
nameof(DamageTagCall),1,OpCodes.Ldarg_0);
// Tag damage extras pass through the party damage qualifier before the
// native call.
private static IEnumerable<CodeInstruction>DamageTagTerminalTranspiler(
IEnumerable<CodeInstruction>instructions){
MethodInfo native=typeof(HealthManager).GetMethod(nameof(HealthManager.ApplyExtraDamage),
BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public,null,
[typeof(HitInstance)],null)!;
List<CodeInstruction>rows=[];int replacements=0;
foreach(CodeInstruction current in instructions){
if(current.Calls(native)){
// The instruction keeps its labels and blocks but becomes a static call. The instance and hit
// already on the stack become DamageTaggedExtra's two parameters.
rows.Add(new(current){opcode=OpCodes.Call,operand=Callback(nameof(DamageTaggedExtra))});
replacements++;}else rows.Add(current);}
if(replacements!=1)throw new InvalidOperationException(
$"Native tag terminal changed: {replacements}");
return rows;}
/// <summary>
/// arguments[0] takes the call's place and labels, the later opcodes follow it, and the callback
/// comes last. At least one opcode is needed, and expected must equal the number of matches.
/// </summary>
private static IEnumerable<CodeInstruction>DamageTagCalls(
IEnumerable<CodeInstruction>instructions,MethodInfo? target,string callback,
int expected,params OpCode[]arguments){
List<CodeInstruction>rows=[];int replacements=0;
foreach(CodeInstruction current in instructions){
if(!current.Calls(target)){rows.Add(current);continue;}
CodeInstruction row=new(current){opcode=arguments[0],operand=null};
CodeInstruction call=new(OpCodes.Call,Callback(callback));
row.blocks.Clear();
foreach(ExceptionBlock block in current.blocks){
if(block.blockType==ExceptionBlockType.BeginFinallyBlock)call.blocks.Add(block);
else row.blocks.Add(block);}
rows.Add(row);
for(int i=1;i<arguments.Length;i++)rows.Add(new(arguments[i]));
rows.Add(call);replacements++;}
if(replacements!=expected)throw new InvalidOperationException(
$"Native tag producer changed: {target} sites={replacements}");
return rows;}
static DelayedSpikeGraph SpikeGraph(HutongGames.PlayMaker.Fsm fsm)=>
SpikeGraphs.GetValue(fsm,f=>new(f));
internal static bool IsSpikeContactAction(HutongGames.PlayMaker.FsmStateAction action)
=>action.Enabled&&(action is HutongGames.PlayMaker.Actions.Trigger2dEventLayer t
?t.sendEvent?.Name=="COLLIDE":action is HutongGames.PlayMaker.Actions.Collision2dEvent c
&&c.sendEvent?.Name=="COLLIDE");
internal static bool IsDelayedSpikeVolume(Collider2D collider)=>
collider.TryGetComponent(out PlayMakerFSM controller)&&controller.Fsm!=null
&&controller.Fsm.Initialized&&SpikeGraph(controller.Fsm).Verified;
private void InstallDelayedSpikes(){
// Physical collision events are forwarded to the spike dispatcher; trigger
// proxies are inspected after their original has run.
foreach(string name in new[]{"CollisionEnter2D","CollisionStay2D"})
Patch(typeof(HutongGames.PlayMaker.Actions.Collision2dEvent).GetMethod(name,
BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic),
null,null,null,nameof(PhysicalCollisionTranspiler));
foreach(string name in new[]{"OnTriggerEnter2D","OnTriggerStay2D"})
Patch(typeof(PlayMakerUnity2DProxy).GetMethod(name,
BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic),
null,nameof(SpikeProxyPostfix),null,null);
}
// Collision events from either Unity callback reach the dispatcher together
// with their collision.
internal static IEnumerable<CodeInstruction>PhysicalCollisionTranspiler(
IEnumerable<CodeInstruction>instructions)=>ForwardSpikeContact(instructions,
nameof(DispatchPhysicalCollision));
// Layered trigger events reach the spike dispatcher together with their
// collider.
internal static IEnumerable<CodeInstruction>LayeredSpikeTranspiler(
IEnumerable<CodeInstruction>instructions)=>ForwardSpikeContact(
instructions,nameof(DispatchLayeredSpike));
/// <summary>
/// Replaces the single Fsm.Event(FsmEvent) call with ldarg.1 plus a call to route. Route therefore
/// receives the fsm, the event and argument 1 of the patched method, which is the collision or
/// collider. The check for exactly one site runs only once the sequence is fully enumerated.
/// </summary>
private static IEnumerable<CodeInstruction>ForwardSpikeContact(
IEnumerable<CodeInstruction>instructions,string route){
MethodInfo dispatch=typeof(HutongGames.PlayMaker.Fsm).
GetMethod(nameof(HutongGames.PlayMaker.Fsm.Event),[typeof(HutongGames.PlayMaker.FsmEvent)])!;
int replacements=0;
foreach(CodeInstruction current in instructions){
if(!current.Calls(dispatch)){yield return current;continue;}
CodeInstruction collider=new(OpCodes.Ldarg_1);
collider.labels.AddRange(current.labels);
yield return collider;yield return new CodeInstruction(OpCodes.Call,Callback(route));
replacements++;}
if(replacements!=1)throw new InvalidOperationException(
$"Native PlayMaker contact dispatch changed: {replacements}");}
private static void DispatchPhysicalCollision(HutongGames.PlayMaker.Fsm fsm,
HutongGames.PlayMaker.FsmEvent signal,Collision2D collision){
LocalSession? physicalSession=LocalSession.Active;
// A blocked hatch contact returns without dispatching the event at all.
if((physicalSession!=null&&physicalSession.Bound&&SharedWeakness.RequestedParty(physicalSession)
&&ActThreeWeakness.BlockHatchContact(physicalSession,fsm,signal?.Name,collision.collider)))return;
DispatchLayeredSpike(fsm,signal,collision.collider);}
private static void SpikeProxyPostfix(PlayMakerUnity2DProxy __instance,MethodBase __originalMethod,
Collider2D __0,bool __runOriginal){
// Only an original trigger in the verified collision state hands the
// contact to the ordinary spike for the player it resolves to.
LocalSession? s=LocalSession.Active;
// A false __runOriginal means a prefix skipped the original trigger, so nothing is forwarded.
if(!__runOriginal||s==null||!s.Bound||!SharedWeakness.RequestedParty(s)
||__0==null||!__instance.TryGetComponent(out PlayMakerFSM controller)
||controller.Fsm is not HutongGames.PlayMaker.Fsm fsm||!fsm.Initialized)return;
DelayedSpikeGraph graph=SpikeGraph(fsm);
if(!graph.Verified||fsm.ActiveState!=graph.CollisionState
||!UsesOrdinarySpike(fsm,graph))return;
var phase=__originalMethod.Name=="OnTriggerEnter2D"
?PlayMakerUnity2d.Trigger2DType.OnTriggerEnter2D
:PlayMakerUnity2d.Trigger2DType.OnTriggerStay2D;
// Only the first matching trigger action is handled. The method returns after it even when no
// player resolves or the actor context rejects the contact.
foreach(HutongGames.PlayMaker.FsmStateAction action in graph.CollisionState.Actions)
if(action is HutongGames.PlayMaker.Actions.Trigger2dEventLayer trigger
&&LayeredSpikeContact(trigger,phase)&&MatchesLayeredTrigger(trigger,__0)){
if(TrySpikeBody(s,fsm,__0,out PlayerSlot? player))
using(s.Context.Enter(player!,false)){
if(!HazardContext(s,player!,__0,fsm.GameObject)){
SpikeRejected(s,fsm,player!.Index+1,"actor context");break;}
ApplyOrdinarySpike(s,fsm,graph,player!,"physics proxy");}
return;}}
// A trigger action counts only for its own phase and when it sends the
// contact event.
internal static bool LayeredSpikeContact(
HutongGames.PlayMaker.Actions.Trigger2dEventLayer trigger,
PlayMakerUnity2d.Trigger2DType phase)=>
trigger.trigger==phase&&IsSpikeContactAction(trigger);
// The collider must belong to the resolved player's registered body, and
// that body must be available for hazard contact.
private static bool TrySpikeBody(LocalSession s,HutongGames.PlayMaker.Fsm fsm,
Collider2D? collider,out PlayerSlot? player){
player=s.Resolve(collider);
// An unresolved player or a destroyed collider fails quietly, without a trace entry.
if(player==null||!collider)return false;
// The collider is accepted if SteamBodyCollider accepts it or its attached rigidbody is the
// player's Hero.Body.
if(!SteamBodyCollider(player,collider)
&&collider.attachedRigidbody!=player.Hero.Body){
SpikeRejected(s,fsm,player.Index+1,"collider is outside the registered body");
return false;}
if(!HazardBody(s,player,collider,fsm.GameObject)){
SpikeRejected(s,fsm,player.Index+1,"body is unavailable for contact");
return false;}
return true;}
private static void SpikeRejected(LocalSession s,
HutongGames.PlayMaker.Fsm fsm,int player,string reason){
// Nothing is recorded while tracing is off. The key combines the volume's instance id with the
// reason.
if(s.Trace?.Enabled!=true)return;
Transform volume=fsm.GameObject.transform;
s.Trace.RecordLimited("trap",player,
volume.GetInstanceID()+":"+reason,
(volume.parent?volume.parent.name+"/" : "")+volume.name
+" contact skipped: "+reason);}
}
