/*
 * Tracks shared timed delivery packages for local party members: for each package it keeps who
 * carries it, how many there are, and a countdown, all read from the game's quest and item
 * managers through a backend. Refresh rebuilds these records when the combined manager version
 * changes or a change has marked them dirty. SyncEffects then moves each carry effect onto the
 * current carrier, and BuildTimers publishes a timer list. Tick counts packages down once per
 * frame and turns an expired timer into a hit, while Hit damages every package one player carries.
 * A lifecycle counter, a refresh serial and reentrancy flags let steps abandon work that a nested
 * callback, a departure or Clear has made stale; Clear hands the timers back to the host hero.
 */
namespace Cyrorix.Silksong.Native;
using Cyrorix.Silksong.Core;
using System;
using System.Collections.Generic;

internal sealed class PartyDeliveries {
  /// <summary>
  /// Per-package record. Owner and Identity say who was assigned the package, while EffectOwner and
  /// EffectHandle say which body currently shows the carry effect, so the two can differ until
  /// SyncEffects reconciles them.
  /// </summary>
  sealed class Entry {
    internal DeliveryQuestItem.ActiveItem Item;
    internal PlayerSlot Owner;
    internal Guid Identity;
    /// <summary>
    /// Holds the refresh serial in which the package was last listed by the backend; it stays 0 for
    /// a record created by Collected that no refresh has seen yet.
    /// </summary>
    internal long Seen;
    internal int Amount;
    internal float Duration, Remaining;
    internal PlayerSlot EffectOwner;
    internal ActorHandle EffectHandle;
    internal bool Hitting;
  }
  /// <summary>
  /// Forms a stack of nested Collected calls through Parent, so an inner collection of the same
  /// item can mark the outer, still-running attempt as superseded.
  /// </summary>
  sealed class CollectionAttempt(DeliveryQuestItem item,CollectionAttempt parent) {
    internal readonly DeliveryQuestItem Item = item;
    internal readonly CollectionAttempt Parent = parent;
    internal bool Superseded;
  }
  sealed class NativeBackend : DeliveryBackend {
    static readonly Func<int> QuestVersion=FieldAccess.StaticMethod<Func<int>>(typeof(QuestManager),"get_Version");
    static readonly Func<int> ItemVersion=FieldAccess.StaticMethod<Func<int>>(typeof(CollectableItemManager),"get_Version");
    static readonly Func<IEnumerable<DeliveryQuestItem.ActiveItem>> Read=FieldAccess.StaticMethod<Func<IEnumerable<DeliveryQuestItem.ActiveItem>>>(typeof(DeliveryQuestItem),nameof(DeliveryQuestItem.GetActiveItems));
    static readonly Func<DeliveryQuestItem,int,float> Chunk=FieldAccess.OpenMethod<Func<DeliveryQuestItem,int,float>>(typeof(DeliveryQuestItem),nameof(DeliveryQuestItem.GetChunkDuration),typeof(int));
    static readonly Func<CollectableItem,int> Count=FieldAccess.OpenMethod<Func<CollectableItem,int>>(typeof(CollectableItem),"get_CollectedAmount");
    static readonly Action<DeliveryQuestItem.ActiveItem,bool,int> Damage=FieldAccess.StaticMethod<Action<DeliveryQuestItem.ActiveItem,bool,int>>(typeof(DeliveryQuestItem),nameof(DeliveryQuestItem.TakeHitForItem),typeof(DeliveryQuestItem.ActiveItem),typeof(bool),typeof(int));
    static readonly Action<HeroController,DeliveryQuestItem> Spawn=FieldAccess.OpenMethod<Action<HeroController,DeliveryQuestItem>>(typeof(HeroController),nameof(HeroController.SpawnDeliveryItemEffect),typeof(DeliveryQuestItem));
    static readonly Action<HeroController,DeliveryQuestItem> Remove=FieldAccess.OpenMethod<Action<HeroController,DeliveryQuestItem>>(typeof(HeroController),nameof(HeroController.RemoveDeliveryItemEffect),typeof(DeliveryQuestItem));
    static readonly FieldAccess.InstanceField<HeroController,List<HeroController.DeliveryTimer>> Native=FieldAccess.Instance<HeroController,List<HeroController.DeliveryTimer>>(nameof(HeroController.currentTimedDeliveries));
    /// <summary>
    /// Packs both manager versions into one value; for example, quest 3 and item 5 give
    /// (3&lt;&lt;32)|5. The unchecked uint cast keeps a negative item version inside the low 32
    /// bits instead of sign-extending into the quest half.
    /// </summary>
    internal override long Version=>(long)QuestVersion()<<32|unchecked((uint)ItemVersion());
    internal override IEnumerable<DeliveryQuestItem.ActiveItem> Items()=>Read();
    internal override float Duration(DeliveryQuestItem.ActiveItem item)=>Chunk(item.Item,item.MaxCount);
    internal override int Amount(DeliveryQuestItem item)=>Count(item);
    internal override void Hit(DeliveryQuestItem.ActiveItem item,bool effect,int amount)=>Damage(item,effect,amount);
    /// <summary>
    /// A hero with no timer list yields an empty sequence, so callers can always enumerate the
    /// result.
    /// </summary>
    internal override IEnumerable<HeroController.DeliveryTimer> NativeTimers(PlayerSlot p)=>Native.Get(p.Hero)??(IEnumerable<HeroController.DeliveryTimer>)Array.Empty<HeroController.DeliveryTimer>();
    /// <summary>
    /// Installs the given list as the hero's timer list, then spawns the effect for each timer. It
    /// stops as soon as the caller's check fails, the slot's hero changes or the list is replaced.
    /// It iterates over a copy because spawning can change the list.
    /// </summary>
    internal override void AdoptTimers(PlayerSlot p,List<HeroController.DeliveryTimer> timers,Func<bool> current){
      var h=p.Hero;
      if(!current()||p.Hero!=h)return;
      Native.Set(h,timers);
      foreach(var t in timers.ToArray()){
        // The game's nested iterator still enumerates its original list while the item effect imports Item.Amount. The list-change guard stops that spend only when a destructive import has actually happened.
        if(!current()||p.Hero!=h||Native.Get(h)!=timers)return;
        if(timers.Contains(t))Spawn(h,t.Item.Item);
      }
    }
    internal override void Effect(PlayerSlot p,DeliveryQuestItem item,bool spawn)=>(spawn?Spawn:Remove)(p.Hero,item);
  }
  readonly LocalSession s; readonly DeliveryBackend backend;
  /// <summary>
  /// callbacks counts native calls in progress, and while it is above zero Refresh only marks the
  /// records dirty. lifecycle is bumped by Activate and Clear, so any closure that captured an
  /// older value gives up. serial numbers each full refresh.
  /// </summary>
  bool enabled,activating,refreshing,effectsSync,clearing,ticking; int callbacks,lifecycle; long serial; CollectionAttempt collecting;
  /// <summary>
  /// Keyed by reference identity, so two distinct package objects never share a record even if they
  /// compare equal.
  /// </summary>
  readonly Dictionary<DeliveryQuestItem,Entry> entries=new(ReferenceComparer<DeliveryQuestItem>.Instance);
  readonly List<Entry> active=new(),removed=new(),due=new(); readonly List<HeroController.DeliveryTimer> timers=new();
  /// <summary>
  /// dirty starts true and lastFrame starts at int.MinValue, so the first Refresh always rebuilds
  /// and the first Tick always counts as a new frame.
  /// </summary>
  bool dirty=true; long version=long.MinValue; int lastFrame=int.MinValue; internal string LastError="";
  internal PartyDeliveries(LocalSession session):this(session,new NativeBackend()){}
  internal PartyDeliveries(LocalSession session,DeliveryBackend backend){s=session;this.backend=backend;}
  /// <summary>
  /// Turns the party on lazily: the first read made while no guard is active finds a requested slot
  /// other than index 0 and activates. The read returns false while Clear runs or while an
  /// activation, refresh, effect sync or native callback is in progress.
  /// </summary>
  internal bool Enabled{get{if(clearing)return false;if(enabled)return true;if(activating||refreshing||effectsSync||callbacks>0)return false;foreach(var d in s.Slots)if(d.Index>0&&d.Requested){Activate();return enabled;}return false;}}
  void Activate(){
    activating=true;
    // Snapshot the native timers only while every new-player persistence path is still quiesced. Native runtime failures must surface normally; they must not disable the paired mod or run uninterruptedly from a timer callback.
    enabled=true;lifecycle++;var epoch=lifecycle;var host=s.Primary;var actor=new ActorPreparation(s,host);
    // Activation stays valid only while this lifecycle is current, the host slot is unchanged and
    // the actor preparation still holds.
    bool current(){return enabled&&epoch==lifecycle&&actor.Current&&s.Primary==host;}
    try{
      Refresh();
      if(!current())return;
      // Takes each native countdown as the starting point for a package only if it is finite, not
      // negative and no longer than the package's duration. For example, 4 s left on a 10 s
      // package is kept, while 12 s is ignored and the record keeps the Remaining set by Refresh.
      foreach(var t in backend.NativeTimers(host)){ if(!current())return; if(t.Item.Item is{} item&&entries.TryGetValue(item,out var e)&&Current(e)&&Valid(t.TimeLeft)&&t.TimeLeft<=e.Duration)e.Remaining=t.TimeLeft; }
      if(current())BuildTimers();
    }finally{activating=false;}}
  static bool Valid(float value)=>value>=0f&&!float.IsNaN(value)&&!float.IsInfinity(value);
  /// <summary>
  /// A package falls back to the primary slot when its owner is no longer requested or the slot now
  /// holds a different identity.
  /// </summary>
  PlayerSlot Carrier(Entry e)=>e.Owner.Requested&&e.Owner.Identity==e.Identity?e.Owner:s.Primary;
  /// <summary>
  /// A record counts only if the latest refresh listed it, it is still the record in the dictionary
  /// and its amount is positive.
  /// </summary>
  bool Current(Entry e)=>e.Seen==serial&&entries.TryGetValue(e.Item.Item,out var a)&&e==a&&e.Amount>0;
  internal void Collected(DeliveryQuestItem item,PlayerSlot player){
    var identity=player.Identity;
    bool currentOwner()=>s.AcceptsNewWork&&player.Requested&&player.Identity==identity&&s.Slots[player.Index]==player;
    if(!currentOwner())return;
    // Pushes this attempt onto the collection stack; the finally block pops it again even on an
    // early return.
    var attempt=new CollectionAttempt(item,collecting);collecting=attempt;
    try{
      if(!Enabled||attempt.Superseded||!currentOwner())return;
      // Refresh may run game callbacks, so the lifecycle, the superseded flag and the owner are
      // checked again afterwards.
      var epoch=lifecycle;Refresh();if(!enabled||epoch!=lifecycle||attempt.Superseded||!currentOwner())return;
      // The native manager may not list a new package yet, so a record is created ahead of time.
      // With Seen at 0 and an owner set, it survives the removal pass in Refresh until the package
      // appears.
      if(!entries.TryGetValue(item,out var e))entries[item]=e=new(){Item=new DeliveryQuestItem.ActiveItem{Item=item}};
      e.Owner=player;e.Identity=identity;dirty=true;
      // Outer calls still running for the same item are superseded, so this innermost collection
      // decides the owner.
      for(var ancestor=attempt.Parent;ancestor!=null;ancestor=ancestor.Parent)if(ancestor.Item==item)ancestor.Superseded=true;
      s.Trace?.Record("delivery","package collected",player.Index+1);
    }finally{collecting=attempt.Parent;}
  }
  /// <summary>
  /// Inside a native callback this only marks the records dirty; the refresh then happens on a
  /// later call.
  /// </summary>
  internal void Taken(DeliveryQuestItem item){if(enabled){dirty=true;if(callbacks>0)return;Refresh();SyncEffects();BuildTimers();}}
  void Refresh(){
    if(!enabled)return;
    // The native manager owns the pending collection's inventory write. Rethrow native failures, then publish the discovery only after both callbacks return.
    if(refreshing||callbacks>0){dirty=true;return;}
    refreshing=true;var epoch=lifecycle;
    bool current()=>enabled&&epoch==lifecycle;
    try{
      var v=backend.Version;if(!current())return;
      // Skips the rebuild when nothing marked the records dirty and the combined manager version
      // has not changed since the last rebuild.
      if(!dirty&&version==v)return;
      // Increasing the serial is what makes records that are not listed during this pass count as
      // stale.
      dirty=false;version=v;serial++;active.Clear();
      foreach(var i in backend.Items()){if(!current())return;if(i.Item==null)continue;var amount=backend.Amount(i.Item);if(!current())return;var duration=backend.Duration(i);if(!current())return;if(!Valid(duration))duration=0f;
        // New packages start with the primary slot as carrier. A change in duration or amount
        // restarts the countdown at the full duration; for example, going from 2 to 1 packages on
        // a 30 s chunk resets Remaining to 30.
        if(!entries.TryGetValue(i.Item,out var e))entries[i.Item]=e=new(){Owner=s.Primary,Identity=s.Primary.Identity};if(e.Duration!=duration||e.Amount!=amount)e.Remaining=duration;e.Item=i;e.Item.CurrentCount=amount;e.Duration=duration;e.Amount=amount;e.Seen=serial;var carrier=Carrier(e);if(carrier!=e.Owner){e.Owner=carrier;e.Identity=carrier.Identity;}if(amount>0)active.Add(e);
      }
      if(!current())return;removed.Clear();foreach(var e in entries.Values)if(e.Seen!=serial)removed.Add(e);
      // Drops stale records but keeps ones that Collected created and no refresh has listed yet.
      // It stops if removing an effect caused a re-entry that changed the lifecycle or made the
      // records dirty.
      foreach(var e in removed)if(e.Seen!=0||e.Owner==null){entries.Remove(e.Item.Item);RemoveEffect(e);if(epoch!=lifecycle||!enabled||dirty)return;}
    }catch{dirty=true;throw;}finally{refreshing=false;}
  }
  void RemoveEffect(Entry e){
    // Clears the recorded effect before calling out, so a failure or a re-entry cannot remove the
    // same effect twice.
    var owner=e.EffectOwner;var handle=e.EffectHandle;e.EffectOwner=null;e.EffectHandle=default;
    if(owner==null||owner.Handle!=handle||!s.IsCurrent(owner))return;
    // A failure is stored in LastError rather than thrown, so removing one effect cannot abort a
    // refresh or sync.
    try{callbacks++;try{using var lease=s.Context.Enter(owner);if(owner.Handle==handle&&s.IsCurrent(owner)&&s.Context.Current==owner&&s.Context.CurrentIdentity)backend.Effect(owner,e.Item.Item,false);}finally{callbacks--;}}catch(Exception ex){LastError=ex.GetBaseException().Message;}
  }
  /// <summary>
  /// Requires the package to be current with a positive duration, and the exact carrier body to be
  /// alive, connected and in a settled state.
  /// </summary>
  bool CanSpawnEffect(Entry e,PlayerSlot owner,ActorHandle handle,Guid identity,int epoch)=>enabled&&epoch==lifecycle&&Current(e)&&e.Duration>0&&Carrier(e)==owner&&owner.Requested&&owner.Handle==handle&&owner.Identity==identity&&owner.Ready&&!owner.Initializing&&!owner.Down&&!owner.Suspended&&!owner.WaitingForExit&&owner.Connected&&owner.Data.health>0&&s.IsCurrent(owner);
  void SyncEffects(){
    if(effectsSync||callbacks>0)return;
    effectsSync=true;var epoch=lifecycle;
    try{
      foreach(var e in active){
        if(epoch!=lifecycle||!enabled)return;
        var owner=Carrier(e);var handle=owner.Handle;var identity=owner.Identity;
        // A carrier that cannot show the effect loses it. The loop goes on to the next package
        // only if that removal left the state unchanged.
        if(!CanSpawnEffect(e,owner,handle,identity,epoch)){RemoveEffect(e);if(epoch==lifecycle&&enabled&&!dirty)continue;return;}
        // Respawns only when the effect sits on a different slot or body than the carrier's
        // current one.
        if(e.EffectOwner!=owner||e.EffectHandle!=handle){
          RemoveEffect(e);if(epoch!=lifecycle||!enabled||dirty)return;
          if(CanSpawnEffect(e,owner,handle,identity,epoch)){
            try{
              // The spawn runs inside the carrier's context lease and is checked once more there.
              // It is recorded as the carrier's effect only if the lifecycle survived the call.
              callbacks++;try{using var lease=s.Context.Enter(owner);if(!dirty&&CanSpawnEffect(e,owner,handle,identity,epoch)&&s.Context.Current==owner&&s.Context.CurrentIdentity){backend.Effect(owner,e.Item.Item,true);if(epoch==lifecycle&&enabled){e.EffectOwner=owner;e.EffectHandle=handle;}}}finally{callbacks--;}
              if(epoch!=lifecycle||!enabled)return;if(!CanSpawnEffect(e,owner,handle,identity,epoch))RemoveEffect(e);
            }catch(Exception ex){LastError=ex.GetBaseException().Message;}
            if(epoch!=lifecycle||!enabled||dirty)return;
          }
        }
      }
    }finally{effectsSync=false;}
  }
  internal void Setup(PlayerSlot player){if(!Enabled)return;dirty=true;Refresh();SyncEffects();BuildTimers();}
  /// <summary>
  /// Publishes nothing while a refresh, callback or Clear is in progress or the records are dirty,
  /// leaving the previous list in place.
  /// </summary>
  void BuildTimers(){
    if(!enabled||clearing||refreshing||callbacks>0||dirty)return;
    timers.Clear();foreach(var e in active)if(e.Duration>0&&Current(e))timers.Add(new HeroController.DeliveryTimer{Item=e.Item,TimeLeft=e.Remaining});
  }
  /// <summary>
  /// Callers get a copy, so later rebuilds never change a list they already hold.
  /// </summary>
  internal IEnumerable<HeroController.DeliveryTimer> Timers{get{
    if(!enabled||clearing)return Array.Empty<HeroController.DeliveryTimer>();
    if(!refreshing&&callbacks==0){Refresh();BuildTimers();}
    if(!enabled||clearing)return Array.Empty<HeroController.DeliveryTimer>();return timers.ToArray();}}
  internal void Tick(float delta,int frame,bool advancing){if(activating)return;if(ticking||refreshing||effectsSync||clearing||callbacks>0)return;ticking=true;
    // Deliveries are independent player state. A package manager failure is local to the party member involved, not a reason to stop native rooms, combat, or the HUD.
    try{
      if(!Enabled)return;var epoch=lifecycle;Refresh();if(epoch!=lifecycle||!enabled||dirty)return;SyncEffects();
      // Runs the countdown at most once per frame number, and only after a clean refresh.
      if(epoch!=lifecycle||!enabled||lastFrame==frame)return;if(dirty)Refresh();if(epoch!=lifecycle||!enabled||dirty)return;lastFrame=frame;
      // A paused, negative or non-finite delta only republishes the timers without counting down.
      if(!advancing||!Valid(delta)||delta<=0){BuildTimers();return;}
      // Clamps at zero; for example, 0.3 s left with a 0.5 s delta becomes 0 and the package is
      // queued as due.
      due.Clear();foreach(var e in active)if(e.Duration>0){e.Remaining=Math.Max(0f,e.Remaining-delta);if(e.Remaining<=0f)due.Add(e);}
      // Iterates over a copy because each hit runs Refresh, which can modify the due list.
      foreach(var e in due.ToArray())if(Current(e)&&e.Remaining<=0&&!e.Hitting){DeliverHit(e,false,1);if(epoch!=lifecycle||!enabled)return;}BuildTimers();
    }catch(Exception e){LastError=e.ToString();}finally{ticking=false;}
  }
  /// <summary>
  /// Applies one hit to one package inside the carrier's context. When effects is false it is a
  /// timer expiry; when true it is damage taken by the player.
  /// </summary>
  void DeliverHit(Entry e,bool effects,int hits){
    if(e.Hitting||!enabled||!Current(e))return;var owner=Carrier(e);var handle=owner.Handle;var identity=owner.Identity;var epoch=lifecycle;
    bool same()=>enabled&&epoch==lifecycle&&Current(e);bool owned()=>same()&&Carrier(e)==owner&&owner.Requested&&owner.Handle==handle&&owner.Identity==identity&&s.IsCurrent(owner);bool hit()=>owned()&&s.Context.Current==owner&&s.Context.CurrentIdentity&&!s.Context.IsTargetSelection&&(effects||e.Remaining<=0);
    // Goes ahead only if the live amount still equals the recorded amount, so a package that
    // changed since the last refresh is not hit twice.
    if(!owned())return;e.Hitting=true;callbacks++;try{using var lease=s.Context.Enter(owner);if(!hit())return;var c=backend.Amount(e.Item.Item);if(!hit()||c<=0||c!=e.Amount)return;
      // An expiry restarts the countdown before the hit. If the amount did not drop afterwards,
      // Remaining goes back to 0 so the next tick tries again.
      if(!effects)e.Remaining=e.Duration;try{backend.Hit(e.Item,effects,hits);}finally{if(!effects&&same()){var after=backend.Amount(e.Item.Item);if(same()&&after>=c)e.Remaining=0f;}}
    }catch(Exception ex){LastError=ex.ToString();}finally{callbacks--;e.Hitting=false;if(enabled&&epoch==lifecycle){dirty=true;Refresh();}}
  }
  /// <summary>
  /// Collects the player's packages first, because each hit refreshes the active list.
  /// </summary>
  internal void Hit(PlayerSlot player,int hits){
    if(hits<=0||!Enabled)return;var epoch=lifecycle;var handle=player.Handle;var identity=player.Identity;
    bool same()=>enabled&&epoch==lifecycle&&player.Requested&&player.Handle==handle&&player.Identity==identity&&s.IsCurrent(player);
    Refresh();if(!same())return;due.Clear();
    foreach(var e in active)if(Carrier(e)==player)due.Add(e);
    foreach(var e in due.ToArray()){if(!same())return;if(Current(e)&&Carrier(e)==player)DeliverHit(e,true,hits);}
    if(!same())return;SyncEffects();if(same())BuildTimers();
  }
  /// <summary>
  /// Returns -1 for a package with no record.
  /// </summary>
  internal int CarrierOf(DeliveryQuestItem item)=>entries.TryGetValue(item,out var e)?Carrier(e).Index:-1;
  internal float Remaining(DeliveryQuestItem item)=>entries.TryGetValue(item,out var e)?e.Remaining:0;
  /// <summary>
  /// Hands the leaving player's packages to the primary slot and removes their effects. It stops if
  /// the lifecycle changes or the slot takes on another identity partway through.
  /// </summary>
  internal void Leaving(PlayerSlot player){
    var epoch=lifecycle;var identity=player.Identity;
    dirty=true;foreach(var e in new List<Entry>(entries.Values)){if(epoch!=lifecycle||player.Identity!=identity)return;if(entries.TryGetValue(e.Item.Item,out var current)&&current==e&&e.Owner==player&&e.Identity==identity){e.Owner=s.Primary;e.Identity=s.Primary.Identity;RemoveEffect(e);}}
  }
  /// <summary>
  /// Removes only the effects shown on this exact body handle; package ownership is left as it is.
  /// </summary>
  internal void RetireBody(PlayerSlot player){
    var epoch=lifecycle;var handle=player.Handle;
    foreach(var e in new List<Entry>(entries.Values)){if(epoch!=lifecycle||player.Handle!=handle)return;if(entries.TryGetValue(e.Item.Item,out var current)&&current==e&&e.EffectOwner==player&&e.EffectHandle==handle)RemoveEffect(e);}
  }
  /// <summary>
  /// Rebuilds the host hero's native timer list from the live managers, carrying over known
  /// countdowns, before adoption.
  /// </summary>
  void HandoffTimers(PlayerSlot primary,ActorPreparation actor){
    if(!actor.Current)return;using var lease=s.Context.Enter(primary);
    bool heroCurrent()=>actor.Current&&s.Primary==primary&&s.Context.Current==primary&&s.Context.CurrentIdentity&&!s.Context.IsTargetSelection&&s.NativeIdentityCurrent;
    if(!heroCurrent())return;
    // Delivery item imports may advance native quest plans. The native timer ordering and diagnostics remain host-owned, while every subsequent touch rechecks the exact player, thread, and generic workflow owner.
    for(var pass=0;pass<3;pass++){
      if(!heroCurrent()){LastError="Delivery handoff invalidated";return;}
      var revision=backend.Version;var ordered=new List<HeroController.DeliveryTimer>();var seen=new HashSet<DeliveryQuestItem>(ReferenceComparer<DeliveryQuestItem>.Instance);var interrupted=false;
      bool currentTransaction()=>heroCurrent()&&backend.Version==revision&&heroCurrent();
      if(!currentTransaction()){if(heroCurrent())continue;break;}
      foreach(var i in backend.Items()){
        // Skips repeated items, empty packages and packages without a usable positive duration.
        if(!currentTransaction()){interrupted=true;break;}if(i.Item==null||!seen.Add(i.Item))continue;var amount=backend.Amount(i.Item);if(!currentTransaction()){interrupted=true;break;}if(amount<=0)continue;var duration=backend.Duration(i);if(!currentTransaction()){interrupted=true;break;}if(!Valid(duration)||duration<=0)continue;
        var imported=i;imported.CurrentCount=amount;var remaining=duration;
        // Keeps a tracked countdown only if amount and duration match the live values, capped at
        // the duration.
        if(entries.TryGetValue(i.Item,out var known)&&known.Amount==amount&&known.Duration==duration&&Valid(known.Remaining))remaining=Math.Min(duration,known.Remaining);
        ordered.Add(new HeroController.DeliveryTimer{Item=imported,TimeLeft=remaining});
      }
      // The transaction check is passed on, so the adoption also stops if the managers change.
      if(!interrupted&&currentTransaction()){backend.AdoptTimers(primary,ordered,currentTransaction);return;}
      if(!heroCurrent())break;
    }
    LastError="Delivery handoff invalidated";
  }
  internal void Clear(){
    if(clearing)return;clearing=true;var wasEnabled=enabled;
    try{
      if(wasEnabled){
      var host=s.Primary;var actor=new ActorPreparation(s,host);
      if(!refreshing&&callbacks==0)Refresh();
      // Bumping the lifecycle first invalidates every closure still running before ownership moves
      // to the primary slot and the effects are removed.
      enabled=false;lifecycle++;foreach(var e in new List<Entry>(entries.Values)){e.Owner=s.Primary;e.Identity=s.Primary.Identity;RemoveEffect(e);}
      // An inventory or native-write failure must not retain the paired logical timer owner beyond disposal.
      HandoffTimers(host,actor);
    }
    }
    finally{enabled=false;entries.Clear();active.Clear();removed.Clear();due.Clear();timers.Clear();dirty=true;version=long.MinValue;lastFrame=int.MinValue;clearing=false;}
  }
  /// <summary>
  /// Diagnostic view: the enabled flag, the number of active packages and the last error.
  /// </summary>
  internal object Snapshot()=>new{enabled,packages=active.Count,error=LastError};
}
