/*
 * Runs one recovery entry per player slot, for up to eight slots: it hides the downed body, runs a
 * clock, searches for floor, then places the player and restores health or releases the hold.
 * Begin creates the entry and prepares the body, Tick advances clocks and landing searches, and
 * RestoreTimed, RestoreDonation or RestoreAtLift complete it. Endings go through Finish, which
 * waits until no Step is open on the entry before running Release, except where a deferred cleanup
 * is discarded. The shared counter clearing refuses new work while cleanup runs. Knockouts can be
 * saved on the slot before a room change and resumed later, and a completed hazard recovery ends
 * with a timed blink.
 */
using System;
using System.Collections.Generic;
using Cyrorix.Silksong.Core;
using UnityEngine;
namespace Cyrorix.Silksong.Native {
sealed class PartyRecovery {
  private readonly LocalSession s;
  private readonly RecoveryBackend backend;
  /// <summary>
  /// Indexed by PlayerSlot.Index. A null element means that slot has no recovery in progress.
  /// </summary>
  private readonly Entry[] entries=new Entry[8];
  /// <summary>
  /// Set while Release re-enters Begin for a queued restart. A second restart that arrives during
  /// that nested Begin fails instead of recursing again.
  /// </summary>
  private readonly bool[] restarting=new bool[8];
  private readonly BlinkState[] blinks=new BlinkState[8];
  /// <summary>
  /// Reentrancy guard, so a Tick reached from inside a backend call returns at once.
  /// </summary>
  private bool ticking;
  /// <summary>
  /// Counts open admission barriers and protected cleanups. While it is above zero, Begin, Tick,
  /// Revive, TryStoryRevival, RestoreAtLift and TickDeferredCleanup start nothing.
  /// </summary>
  private int clearing;
  internal string LastError="";
  /// <summary>
  /// Seconds of landing search a hazard needs before emergency landing and leaving are allowed. The
  /// 1e-6 tolerance in the comparisons lets twenty 0.1 steps count as reaching 2.
  /// </summary>
  internal const double HazardSearchLimit=2;
  /// <summary>
  /// A centipede hazard falls back to ordinary verified hazard floor only after this longer search.
  /// </summary>
  private const double CentipedeSearchLimit=4;
  /// <summary>
  /// Each call raises clearing by one, and disposing the result lowers it once, so callers wrap
  /// cleanup in using.
  /// </summary>
  internal IDisposable BlockAdmissions() => new AdmissionBarrier(this);
  private sealed class AdmissionBarrier:IDisposable {
    private PartyRecovery owner;
    internal AdmissionBarrier(PartyRecovery recovery) {owner=recovery;recovery.clearing++;}
    /// <summary>
    /// Clearing owner first turns a second Dispose into a no-op, which keeps clearing balanced.
    /// </summary>
    public void Dispose(){var value=owner;owner=null;if(value!=null)value.clearing--;}
  }
  internal PartyRecovery(LocalSession session):this(session,new NativeBackend(session)){}
  internal PartyRecovery(LocalSession session,RecoveryBackend backend){s=session;this.backend=backend;}
  private sealed class BlinkState{
    internal ActorPreparation Identity;
    internal RecoveryBlink Visual;
    internal double Elapsed;
    internal double Duration;
  }
  /// <summary>
  /// Identity binds the entry to the actor present at Begin, and Stepping counts open Step scopes.
  /// Ending marks that Finish ran and Releasing guards Release. The three Restart fields queue a
  /// fresh Begin after release. DeferredCleanup keeps the entry in its slot until Release can be
  /// retried.
  /// </summary>
  private sealed class Entry {
    internal PlayerSlot Player;internal ActorPreparation Identity;internal ActorPreparation RestartIdentity;
    internal RecoveryBody Body;internal PartyProtection.Token Protection;internal bool Hazard;
    internal bool SteamOrphan,ReportedWakeClock,ReportedWakeFloor;
    internal double SearchElapsed;internal Vector2? CentipedeImpact;
    internal ActorPreparation BenchIdentity;
    internal PlayerSlot Bench;
    internal int Donated;
    internal double ReviveRetry;
    internal Vector3 LandingPoint;
    internal string LandingSource="not selected";
    internal int Stepping;
    internal bool Ending,Releasing,Completed,Leaving,Restart,RestartHazard,DeferredCleanup,BlockLateAdmission;
  }
  internal bool Active(PlayerSlot p) {var e=entries[p.Index];return e!=null&&!e.Ending&&Current(e);}
  internal bool HazardActive(PlayerSlot p) {var e=entries[p.Index];return e!=null&&e.Hazard&&!e.Ending&&Current(e);}
  /// <summary>
  /// True only for a plain hazard: not SteamOrphan or centipede, with a body, positive health,
  /// still seeking ground, and at least HazardSearchLimit seconds searched. After that the backend
  /// decides.
  /// </summary>
  internal bool CanLeaveAfterHazard(PlayerSlot p) {
    var e=entries[p.Index];if(e==null||!e.Hazard||e.SteamOrphan||e.CentipedeImpact!=null||e.Ending||
       e.Body==null||!Current(e)||p.Data.health<=0||!p.Recovery.Seeking||
       e.SearchElapsed+1e-6<HazardSearchLimit)return false;
    return backend.AdvancingHazard(p);
  }
  /// <summary>
  /// Knockouts need the knockout clock to be advancing. Hazards pass if they may leave early or if
  /// the general Advancing check holds.
  /// </summary>
  internal bool TravelReady(PlayerSlot p) {
    return Active(p)&&entries[p.Index]?.Body!=null&&backend.Available(p)&&
      (Fatal(p)?backend.AdvancingKnockout(p):CanLeaveAfterHazard(p)||backend.Advancing(p));
  }
  /// <summary>
  /// A knockout differs from a hazard here: the entry is not a hazard, the slot is Down and health
  /// is zero or less.
  /// </summary>
  internal bool Fatal(PlayerSlot p) {var e=entries[p.Index];return e!=null&&!e.Ending&&Current(e)&&!e.Hazard&&p.Down&&p.Data.health<=0;}
  /// <summary>
  /// Missing settings count as off. A missing Death object counts as enabled.
  /// </summary>
  internal bool Manual=>(s.Settings?.ManualRevival.Value??false)&&(s.Death?.Enabled??true);
  internal bool WaitingForRevival(PlayerSlot p) {var e=entries[p.Index];return Manual&&Fatal(p)&&e!=null&&e.Donated==0&&e.Bench==null;}
  /// <summary>
  /// Masks that can still be donated. For example, a maximum of 5 with 3 donated gives 2. The
  /// result never goes below zero.
  /// </summary>
  internal int DonationRoom(PlayerSlot p) {return Math.Max(0,p.Data.CurrentMaxHealth-(entries[p.Index]?.Donated??0));}
  /// <summary>
  /// The donor claims each knockout that has no bench, whose bench identity went stale, or whose
  /// bench player has left the bench. A valid existing claim is kept.
  /// </summary>
  internal void RestAtBench(PlayerSlot donor) {
    if(!ValidBenchDonor(donor)||!s.IsCurrent(donor)||(s.Death?.Active??false))return;
    foreach(var claim in s.Slots)if(Fatal(claim)){var e=entries[claim.Index];if(e!=null&&(e.Bench==null||!e.BenchIdentity.Current||!e.Bench.Data.atBench)){e.Bench=donor;e.BenchIdentity=new ActorPreparation(s,donor);}}
  }
  private static bool ValidBenchDonor(PlayerSlot p) {return p.Data.atBench&&p.Connected&&!p.Suspended&&!p.Down&&!p.WaitingForExit&&p.Data.health>0;}
  internal void CaptureKnockouts() {
    if(s.Death?.Active??false)return;
    foreach(var p in s.Slots)CaptureKnockout(p);
  }
  /// <summary>
  /// Saves the clock progress and donated masks on the slot, so Begin can resume the same knockout
  /// after a room change.
  /// </summary>
  private void CaptureKnockout(PlayerSlot p) {
    if(s.Death?.Active??false)return;
    if(!Fatal(p))return;var e=entries[p.Index];if(e==null)return;
    var clock=p.Recovery.Capture();
    p.CarriedKnockout=new RoomKnockout(clock,e.Donated);
  }
  /// <summary>
  /// Anything that can neither travel as a knockout nor leave after a hazard is torn down as
  /// leaving the scene.
  /// </summary>
  internal void PrepareTravel(PlayerSlot p){if(!Fatal(p)&&!CanLeaveAfterHazard(p))LeavingScene(p);}
  /// <summary>
  /// Begin picks up p.CarriedKnockout for non-hazard entries and resumes its clock instead of
  /// starting a new one.
  /// </summary>
  internal void RestoreCarriedKnockout(PlayerSlot p) {
    if(p.CarriedKnockout==null||!p.Ready||!s.IsCurrent(p))return;
    Begin(p,false);
  }
  /// <summary>
  /// Gives 60 percent of the maximum, rounded half up, with a floor of 1. A maximum of 5 gives
  /// (5*60+50)/100 = 3. A maximum of 0 gives 0, which is raised to 1.
  /// </summary>
  static internal int RevivalMasks(int maximum){return Math.Max(1,RevivalAmount(maximum,60));}
  /// <summary>
  /// Gives 40 percent, rounded half up. A capacity of 9 gives (360+50)/100 = 4.
  /// </summary>
  static internal int RevivalSilk(int maximum){return RevivalAmount(maximum,40);}
  static internal void RefillVitals(PlayerData data,int masks,int silk) {
    data.health=data.prevHealth=masks;
    data.silk=silk;
  }
  static private int RevivalAmount(int maximum,int percent){
    // The long product avoids int overflow, a negative maximum is treated as zero, and adding 50
    // before dividing rounds to the nearest whole number.
    long scaled=(long)Math.Max(0,maximum)*percent+50;return (int)(scaled/100);
  }
  private bool Current(Entry e){return e.Identity.Current;}
  /// <summary>
  /// NativeBackend.Restore calls this between its steps and stops once the entry has ended or the
  /// actor identity has changed.
  /// </summary>
  internal bool RestorationCurrent(PlayerSlot p,ActorPreparation identity) {
    if(!identity.Current||!Active(p))return false;
    identity.Require();return true;
  }
  /// <summary>
  /// Backend and session calls can re-enter and cancel this entry, so callers check this after each
  /// one. It finishes a stale entry as not completed and returns false.
  /// </summary>
  private bool Continue(Entry e) {
    if(!e.Ending&&entries[e.Player.Index]==e&&Current(e))return true;
    Finish(e,false);return false;
  }
  /// <summary>
  /// Queues a new Begin for when this ending entry finishes releasing. A deferred cleanup ignores
  /// the request.
  /// </summary>
  private void Restart(Entry e,PlayerSlot p,bool hazard) {
    if(e.DeferredCleanup)return;
    e.Restart=true;e.RestartHazard=hazard;e.RestartIdentity=new ActorPreparation(s,p);
  }
  /// <summary>
  /// A live entry for the same actor is left alone, or given a restart if it is ending. A stale
  /// entry is cancelled first, and the guards are checked again because that cancellation can run
  /// arbitrary cleanup.
  /// </summary>
  internal void Begin(PlayerSlot p,bool hazard,bool steamOrphan=false,Func<bool> reserveSteam=null) {
    if(clearing>0||!p.Requested||!p.Ready||!s.IsCurrent(p))return;
    var identity=new ActorPreparation(s,p);
    if(!backend.Available(p)||!identity.Current)return;
    // reserveSteam is accepted only for a SteamOrphan hazard on an empty slot.
    if(reserveSteam!=null&&(!hazard||!steamOrphan||entries[p.Index]!=null))return;
    var active=entries[p.Index];
    if(active!=null&&Current(active)){if(active.Ending)Restart(active,p,hazard);return;}
    Cancel(p);
    if(clearing>0||!identity.Current||!p.Requested||!p.Ready)return;
    var finishing=entries[p.Index];
    // If the stale entry is still ending because a step is open, the new request becomes its
    // restart. The reserving path just stops.
    if(finishing!=null){if(reserveSteam==null&&finishing.Ending)Restart(finishing,p,hazard);return;}
    if(reserveSteam!=null&&(clearing>0||!backend.Available(p)||!p.Requested||!p.Ready||!s.IsCurrent(p)||entries[p.Index]!=null))return;
    if(!identity.Current)return;
    // The centipede impact point is taken now, so later landing searches can place the player away
    // from it.
    var e=new Entry{Player=p,Identity=identity,Hazard=hazard,SteamOrphan=hazard&&steamOrphan,
      CentipedeImpact=hazard?NativeHooks.CurrentCentipedeImpact(s,p):null};
    // The reservation is taken last, after every other guard, so it is made only when the entry is
    // about to be stored.
    if(reserveSteam!=null&&!reserveSteam())return;
    var carried=hazard?null:p.CarriedKnockout;
    // The entry is stored before the Step opens so that Continue treats it as current.
    entries[p.Index]=e;
    // While this Step is open, a Finish only marks the entry as ending. Release runs when the step
    // disposes.
    try{using(new Step(this,e)) {
      p.Down=true;var clock=p.Recovery;
      if(carried!=null)p.CarriedKnockout=null;
      // Health is forced to zero so Fatal holds for the resumed knockout, and banked donations
      // carry over.
      if(carried!=null){p.Data.health=0;e.Donated=carried.Donated;p.Recovery.Resume(carried.Clock);
        s.TryReportFlow("recovery","continued room knockout; remaining="+clock.Remaining.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture),p.Index+1);}
      else clock.Start(hazard?s.Settings?.HazardRecovery.Value??0.75f:s.Settings?.DeathRecovery.Value??20f);
      using(s.Context.Enter(p)) {
        // Each cancellation can end this entry by re-entering, so the body is prepared only if the
        // entry is still live.
        s.Rescue.Cancel(p,false);if(!Continue(e))return;
        s.Transitions.Cancel(p);if(!Continue(e))return;
        s.Transports?.Retire(p);if(!Continue(e))return;
        PrepareBody(e);
      }
    }}catch(Exception error){Fail(e,error);}
  }
  private void PrepareBody(Entry e) {
    // While a transport blocks recovery, Body stays null, and Tick calls this again on later
    // frames.
    var p=e.Player;if(!Continue(e)||(s.Transports?.BlocksRecovery(p)??false))return;
    s.Protection.Clear(p);if(!Continue(e))return;
    e.Body=backend.Prepare(p);
    if(!Continue(e))return;
    if(e.Hazard){backend.NotifyHazardPrepared(p);if(!Continue(e))return;}
    // The protection token is taken after the body exists, and Hold then hides and freezes it.
    e.Protection=s.Protection.Acquire(p);if(!Continue(e))return;e.Body.Hold();if(!Continue(e))return;
    LastError="";s.Trace?.Record("recovery",e.Hazard?"hazard started":"knockout started",p.Index+1);
    s.ReportFlow("recovery",(e.Hazard?"hazard":"knockout")+" started; native marker="+p.Data.hazardRespawnLocation+
      "; "+s.Checkpoints?.Describe(p),p.Index+1);
  }
  internal void Tick() {Tick(Time.deltaTime,Time.unscaledDeltaTime);}
  /// <summary>
  /// Entries that are ending or already inside a Step are skipped, which keeps their release order
  /// intact.
  /// </summary>
  internal void Tick(float delta,float unscaledDelta=0) {
    if(ticking||clearing>0)return;
    ticking=true;
    try{
      TickBlinks(delta);
      foreach(var p in s.Slots) {
        var e=entries[p.Index];
        if(e==null||e.Ending||e.Stepping>0)continue;
        try{using(new Step(this,e)) {
          // A stale actor, a missing hero or a slot that is no longer requested ends the entry as
          // not completed.
          if(!Current(e)||!backend.Available(p)||!p.Requested){Finish(e,false);continue;}if(!Continue(e))continue;
          if(e.Body==null) {
            if(s.Transports?.BlocksRecovery(p)??false)continue;
            using(s.Context.Enter(p)){PrepareBody(e);continue;}
          }
          e.Body.Hold();if(!Continue(e))continue;
          bool memoryWake=!e.Hazard&&backend.VisibleWakeClock(p);
          // Knockouts use unscaled time when it is supplied, so their clock runs at real speed
          // under time scaling. Hazards use scaled time.
          float sourceDelta=!e.Hazard&&unscaledDelta>0?unscaledDelta:delta;
          // For a knockout this is false while a sequence blocks return placement. For a hazard it
          // is replaced by advancing.
          bool travelPlacement=!e.Hazard&&(s.Sequences==null||
            !s.Sequences.BlocksReturnPlacement(memoryWake?s.Primary:null));
          // Nothing advances while transports are busy. Hazards also need their sequence clock
          // unblocked (SteamOrphan checks the confirmed peer) plus the backend hazard check.
          // Knockouts use the knockout check.
          bool advancingBase=s.Transports?.Busy!=true&&(e.Hazard?
            ((e.SteamOrphan?!(s.Sequences?.BlocksSteamRecoveryClock(backend.ConfirmedSteamPeer)??false):
              !(s.Sequences?.BlocksHazardRecoveryClock??false))&&backend.AdvancingHazard(p)):
            backend.AdvancingKnockout(p));
          bool advancing=advancingBase;
          if(e.Hazard)travelPlacement=advancing;
          if(!Continue(e))continue;
          if(memoryWake&&advancing&&!e.ReportedWakeClock){
            e.ReportedWakeClock=true;
            s.TryReportFlow("recovery",$"continued knockout during visible memory wake; remaining={p.Recovery.Remaining:F2}; scaledDelta={delta:F4}",p.Index+1);
          }
          // Manual, bench or donation knockouts try an authorized revival. In manual mode the
          // timed clock never runs. In other modes the timer continues unless the revival ended
          // the entry.
          if(!e.Hazard&&(Manual||e.Bench!=null||e.Donated>0)) {
            if(advancing&&travelPlacement)TryAuthorizedRevival(e,sourceDelta);
            if(Manual||e.Ending)continue;
          }
          // Each tick adds at most 0.1 seconds, so one long frame cannot skip past the limits. A
          // 0.25 second frame adds 0.1.
          if(advancing&&p.Recovery.Seeking&&PartyMath.Finite(sourceDelta)&&
             sourceDelta>0)
            e.SearchElapsed+=Math.Min(0.1,sourceDelta);
          if(!p.Recovery.Tick(sourceDelta,advancing,travelPlacement))continue;
          // The landing search escalates. First comes the centipede-away or normal landing, then
          // an emergency landing after 2 seconds for hazards, then ordinary hazard floor after 4
          // seconds for centipede entries.
          bool found=e.CentipedeImpact is Vector2 impact?backend.CentipedeLanding(p,impact,false,out var point):
            backend.Landing(p,e.Hazard,out point);
          if(!Continue(e))continue;
          if(!found&&e.Hazard&&e.SearchElapsed+1e-6>=HazardSearchLimit) {
            found=e.CentipedeImpact is Vector2 emergency?
              backend.CentipedeLanding(p,emergency,true,out point):
              backend.EmergencyLanding(p,out point);
            if(!Continue(e))continue;
          }
          if(!found&&e.CentipedeImpact!=null&&e.SearchElapsed+1e-6>=CentipedeSearchLimit){
            found=backend.Landing(p,true,out point);
            if(!Continue(e))continue;
            if(found)s.TryReportFlow("centipede","used verified hazard floor after the wider search",p.Index+1);
          }
          // Without floor the entry stays held, and the search repeats on the next tick.
          if(!found){
            if(memoryWake&&!e.ReportedWakeFloor){
              e.ReportedWakeFloor=true;
              s.TryReportFlow("recovery","memory knockout expired; waiting for verified floor",p.Index+1);
            }
            continue;
          }
          RestoreTimed(e,point);
        }}catch(Exception error){Fail(e,error);}
      }
    }finally{ticking=false;}
  }
  /// <summary>
  /// Knockouts get 60 percent masks, 40 percent silk and forgotten checkpoints. Hazards keep their
  /// health, which Restore raises to at least 1. Both paths set the safe point, grant protection
  /// and finish as completed.
  /// </summary>
  private void RestoreTimed(Entry e,Vector3 point) {
    var p=e.Player;
    e.LandingPoint=point;e.LandingSource=backend.LandingSource(p);
    if(!Continue(e))return;
    using(s.Context.Enter(p)) {
      backend.Restore(p,point,e.Hazard);
      if(!Continue(e))return;
      if(!e.Hazard){p.Data.health=RevivalMasks(p.Data.CurrentMaxHealth);
        p.Data.silk=RevivalSilk(backend.SilkCapacity(p));
        s.Checkpoints?.Forget(p);}
      p.SafePoint=point;p.HasSafePoint=true;
      s.Protection.Grant(p,s.Settings?.RecoveryProtection.Value??1);
      if(!Continue(e))return;Finish(e,true);
      s.Trace?.Record("recovery",$"{(e.Hazard?"hazard":"knockout")} restored via {e.LandingSource} at {point}; native marker={p.Data.hazardRespawnLocation} facing={p.Data.hazardRespawnFacing}",p.Index+1);
      s.ReportFlow("recovery",$"restored via {e.LandingSource} at {point}; search={e.SearchElapsed}; {s.Checkpoints?.Describe(p)}",p.Index+1);
    }
  }
  /// <summary>
  /// Only a primary player who is knocked out and has a living companion can revive early here, at
  /// a normal landing point.
  /// </summary>
  internal bool TryStoryRevival(PlayerSlot p) {
    if(clearing>0||p!=s.Primary||!Fatal(p)||(s.Death?.Active??false)||!p.Connected||p.Suspended||
       (s.Transports?.Busy??false)||!HasLivingCompanion(p))return false;
    var e=entries[p.Index];if(e.Stepping>0||e.Body==null)return false;
    try{
      using(new Step(this,e)) {
        if(!backend.Available(p)||!Continue(e))return false;
        if(!backend.Landing(p,false,out var point)||!Continue(e)||!HasLivingCompanion(p))return false;
        RestoreTimed(e,point);
      }
      // Checked after the step has closed, because Release, which clears Down, runs only then.
      bool revived=e.Identity.Current&&!p.Down&&p.Data.health>0;
      if(revived)s.TryReportFlow("recovery","early revival for the native Silk Heart pickup",
        p.Index+1);
      return revived;
    }catch(Exception error){Fail(e,error);return false;}
  }
  private bool HasLivingCompanion(PlayerSlot p){
    foreach(var c in s.Slots)if(c!=p&&c.Requested&&c.Ready&&!c.Down&&c.Connected&&!c.Suspended&&
       s.IsCurrent(c)&&backend.Available(c)&&!c.Hero.cState.dead&&c.Data.health>0)return true;
    return false;
  }
  /// <summary>
  /// Stale bench claims are dropped first. Attempts are spaced by ReviveRetry: after a failure it
  /// is 0.2, two 0.1-capped ticks bring it to zero, and the next tick tries again. A bench revival
  /// comes before banked donations.
  /// </summary>
  private void TryAuthorizedRevival(Entry e,float delta) {
    if((s.Death?.Active??false)||!PartyMath.Finite(delta)||delta<=0) return;
    var bench=e.Bench;
    if(bench!=null&&(!e.BenchIdentity.Current||!bench.Ready||!ValidBenchDonor(bench)))bench=e.Bench=null;
    if(bench==null&&e.Donated==0)return;
    e.ReviveRetry-=Math.Min(0.1,(double)delta);
    if(e.ReviveRetry>1e-6)return;
    e.ReviveRetry=.2;
    if(bench!=null&&RestoreDonation(e,e.Player.Data.CurrentMaxHealth,bench))return;
    if(e.Donated>0)RestoreDonation(e,e.Donated,null);
  }
  /// <summary>
  /// In manual mode masks are only banked, up to DonationRoom, and the retry timer is cleared so
  /// the next Tick attempts at once. Otherwise the restore happens immediately.
  /// </summary>
  internal bool Revive(PlayerSlot p,int masks) {
    if(clearing>0||masks<=0||!Fatal(p)||(s.Death?.Active??false)||
      !p.Connected||p.Suspended||(s.Transports?.Busy??false)||(s.Sequences?.Cinematic??false))return false;
    var e=entries[p.Index];
    if(e.Stepping>0||e.Body==null)return false;
    if(Manual){
      int amount=Math.Min(masks,DonationRoom(p));
      if(amount<=0)return false;
      e.Donated+=amount;e.ReviveRetry=0;return true;
    }
    try{using(new Step(this,e))return RestoreDonation(e,masks,null);}
    catch(Exception error){Fail(e,error);return false;}
  }
  /// <summary>
  /// A bench revival searches around the bench player and checks the claim again after the search.
  /// It refills health up to the donated masks and silk to full capacity. A donation sets only
  /// health, capped at the maximum.
  /// </summary>
  private bool RestoreDonation(Entry e,int masks,PlayerSlot bench) {
    var p=e.Player;
    if(!backend.Available(p)||!Continue(e))return false;
    bool found=bench==null?backend.Landing(p,false,out var point):backend.BenchLanding(bench,p,out point);
    if(!Continue(e)||!found||(bench!=null&&(!e.BenchIdentity.Current||!bench.Data.atBench)))return false;
    using(s.Context.Enter(p)) {
      backend.Restore(p,point,false);
      if(!Continue(e))return false;
      s.Checkpoints?.Forget(p);
      if(bench==null)p.Data.health=Math.Min(masks,p.Data.CurrentMaxHealth);
      else RefillVitals(p.Data,Math.Min(masks,p.Data.CurrentMaxHealth),
        backend.SilkCapacity(p));
      p.SafePoint=point;p.HasSafePoint=true;
      s.Protection.Grant(p,s.Settings?.RecoveryProtection.Value??1);
      if(!Continue(e))return false;Finish(e,true);
      s.Trace?.Record("revive",(bench==null?"bind donation: ":"bench rest: ")+p.Data.health+" masks",
        p.Index+1);return true;
    }
  }
  /// <summary>
  /// Places the player at the given point with exactly one mask and no blue health. Success is
  /// judged after the step closes and Release has run.
  /// </summary>
  internal bool RestoreAtLift(PlayerSlot p,Vector3 landing) {
    if(clearing>0||s.Death?.Active==true)return false;var e=entries[p.Index];
    if(e==null||e.Ending||e.Stepping>0||e.Body==null||!Current(e)||!backend.Available(p))return false;
    try{using(new Step(this,e))using(s.Context.Enter(p)) {
      if(!Continue(e))return false;
      backend.Restore(p,landing,e.Hazard);if(!Continue(e))return false;
      p.Data.health=p.Data.prevHealth=1;p.Data.healthBlue=0;s.Checkpoints?.Forget(p);
      p.SafePoint=landing;p.HasSafePoint=true;
      s.Protection.Grant(p,s.Settings?.RecoveryProtection.Value??1);if(!Continue(e))return false;
      Finish(e,true);
    }
    return Current(e)&&!p.Down&&p.Data.health==1;}
    catch(Exception error){Fail(e,error);return false;}
  }
  /// <summary>
  /// Any queued restart is cancelled, and cleanup errors are added to LastError. Player-facing
  /// messages are set only if the entry still owns its slot and is neither deferred nor stale.
  /// </summary>
  private void Fail(Entry e,Exception error) {
    LastError=error.ToString();e.Restart=false;
    try{Finish(e,false);}catch(Exception cleanup){LastError+="\nCleanup: "+cleanup;}
    var p=e.Player;
    if(e.DeferredCleanup||!Current(e)||(entries[p.Index]!=null&&entries[p.Index]!=e))return;
    p.Error="No se pudo recuperar esta Hornet: "+error.GetBaseException().Message;
    s.Status=s.Settings.Name(p.Index)+": revisa la plaza y captura el informe desde F8.";
  }
  /// <summary>
  /// Marks the entry as ending once. Release waits while a Step is open. During clearing, the
  /// release raises a barrier of its own so re-entered Begin calls are refused.
  /// </summary>
  private void Finish(Entry e,bool completed) {
    if(clearing>0)e.BlockLateAdmission=true;
    if(e.Ending)return;
    e.Ending=true;e.Completed=completed;
    if(e.Stepping==0)Release(e);
  }
  private void ReleaseProtection(Entry e) {
    var token=e.Protection;e.Protection=null;
    if(token!=null)token.Dispose();
  }
  /// <summary>
  /// Nested try/finally blocks run every teardown step even if an earlier one throws: leaving-scene
  /// health, body release, dropping the body, disposing protection and resetting the slot. The tail
  /// then clears the slot and reveals, blinks or restarts.
  /// </summary>
  private void Release(Entry e) {
    if(e.Releasing)return;
    e.Releasing=true;
    var p=e.Player;var captured=false;
    // Leaving entries use protectedCleanup instead of a barrier. Either way clearing is raised for
    // the release.
    using(e.BlockLateAdmission&&!e.Leaving?BlockAdmissions():null) {
      bool protectedCleanup=e.Leaving;
      if(protectedCleanup)clearing++;
      try{
        // Set when work is accepted on the owner thread but another session is active or the
        // entered context fails its identity check. The teardown still runs, but the entry stays
        // in its slot and the tail is skipped until TickDeferredCleanup retries it.
        e.DeferredCleanup=clearing==0&&!e.Leaving&&s.AcceptsNewWork&&
          e.Body!=null&&Current(e)&&s.Context.IsOwnerThread&&
          ((LocalSession.Active!=null&&LocalSession.Active!=s)||
           (s.Context.Current!=null&&!s.Context.CurrentIdentity));
        try{
        using(Current(e)?s.Context.Enter(p):default) {
          try{if(Current(e)&&e.Leaving)backend.LeavingScene(p,e.Hazard);}finally{
          try{if(Current(e))e.Body?.Release(e.Completed);}finally{e.Body=null;
          try{ReleaseProtection(e);}finally{
            // Slot state is reset only while this entry still owns the slot and the actor is
            // unchanged.
            if(Current(e)&&entries[p.Index]==e) {
              p.Down=false;p.Recovery.Reset();
              p.Actions.ClearInputState();Array.Clear(p.Queue,0,p.Queue.Length);
              p.ForceDreamRepress=true;
            }
          }}}
        }captured=true;return;}catch(Exception error){LastError=error.ToString();throw;}
        finally{
          // Runs again in case an earlier step threw before disposal. Nulling the token first
          // makes a repeat a no-op.
          try{ReleaseProtection(e);}catch(Exception cleanup){
            LastError+="\nProtection cleanup: "+cleanup;
          }
          if(!e.DeferredCleanup) {
            // A restart needs a clean release, an identity that is still current at restart, and
            // the entry still holding the slot.
            var again=captured&&e.Restart&&e.RestartIdentity.Current&&entries[p.Index]==e;
            e.Restart=false;
            if(entries[p.Index]==e)entries[p.Index]=null;
            // The reveal or blink happens only for a completed recovery that is not leaving and
            // not restarting, with no clearing, and a current actor that is up.
            if(captured&&e.Completed&&!e.Leaving&&!again&&clearing==0&&Current(e)&&!p.Down&&entries[p.Index]==null) {
              if(e.Hazard)StartBlink(p);else backend.Reveal(p);
            }
            // Begin can cancel and release, which can call Begin again. The restarting flag turns
            // a second nested restart into a failure.
            if(again){
              if(restarting[p.Index])
                Fail(e,new InvalidOperationException("La recuperación se canceló repetidamente durante su limpieza."));
              else {
                restarting[p.Index]=true;
                try{Begin(p,e.RestartHazard);}
                finally{restarting[p.Index]=false;}
              }
            }
          } else e.Restart=false;
        }
      } finally{if(protectedCleanup)clearing--;}
    }
  }
  private bool DeferredContextReady() {
    return s.AcceptsNewWork&&s.Context.IsOwnerThread&&s.Context.Current==null&&
      (LocalSession.Active==null||LocalSession.Active==s)&&s.NativeStateCurrent;
  }
  /// <summary>
  /// Retries at most one deferred entry per call and returns true when it did. Stale deferred
  /// entries are dropped without running Release again.
  /// </summary>
  internal bool TickDeferredCleanup() {
    if(clearing>0)return false;
    foreach(var p in s.Slots) {
      var e=entries[p.Index];
      if(e==null||!e.DeferredCleanup)continue;
      if(!Current(e)) DiscardDeferred(e);
      else if(DeferredContextReady()) {
        try{RetryDeferred(e);}catch(Exception error){Fail(e,error);}
        return true;
      }
    }
    return false;
  }
  /// <summary>
  /// Clearing both flags lets Release run in full again.
  /// </summary>
  private void RetryDeferred(Entry e){e.DeferredCleanup=false;e.Releasing=false;Release(e);}
  private void DiscardDeferred(Entry e) {
    e.DeferredCleanup=false;e.Body=null;e.Restart=false;
    if(entries[e.Player.Index]==e)entries[e.Player.Index]=null;
  }
  /// <summary>
  /// The visual is owned by the local until it is stored in blinks. The finally block disposes it
  /// after an early return or an exception. The duration equals the protection time.
  /// </summary>
  private void StartBlink(PlayerSlot p) {
    StopBlink(p);
    var identity=new ActorPreparation(s,p);
    RecoveryBlink visual=null;
    try{
      using(s.Context.Enter(p)){
        visual=backend.Blink(p);
        if(visual==null)return;
        if(!identity.Current||!p.Requested||!p.Ready||p.Down||entries[p.Index]!=null||clearing>0)return;
        double duration=s.Settings?.RecoveryProtection.Value??1;
        if(!PartyMath.Finite(duration)||duration<=0)return;
        blinks[p.Index]=new BlinkState{Identity=identity,Visual=visual,Duration=duration};
        visual=null;
        blinks[p.Index].Visual.Show(HazardBlink.Opacity(0,duration));
      }
    }catch(Exception error){LastError="Hazard blink: "+error;
      s.Trace?.Record("recovery","hazard blink unavailable: "+error.GetBaseException().Message,p.Index+1);
      StopBlink(p);
    }finally{if(visual!=null)visual.Dispose();}
  }
  /// <summary>
  /// Time counts only while Advancing holds, at most 0.1 seconds per tick, and the blink stops once
  /// elapsed reaches the duration. A 1 second duration at 0.016 second frames lasts about 63
  /// frames.
  /// </summary>
  private void TickBlinks(float delta) {
    foreach(var p in s.Slots) {
      var state=blinks[p.Index];if(state==null)continue;
      try{
        if(!state.Identity.Current||!state.Visual.Current||!p.Requested||!p.Ready||
           p.Down||!p.Connected||p.Suspended||p.WaitingForExit||!backend.BlinkAllowed(p)){
          StopBlink(p);continue;
        }
        if(!backend.Advancing(p)||!PartyMath.Finite(delta)||delta<=0)continue;
        // Advancing may re-enter and replace the blink, so a state that is no longer stored is
        // left alone.
        if(blinks[p.Index]!=state||!state.Identity.Current)continue;
        state.Elapsed+=Math.Min(0.1,delta);
        if(state.Elapsed+1e-6>=state.Duration){StopBlink(p);continue;}
        using(s.Context.Enter(p))
          state.Visual.Show(HazardBlink.Opacity(state.Elapsed,state.Duration));
      }catch(Exception error){LastError="Hazard blink: "+error;StopBlink(p);}
    }
  }
  private void StopBlink(PlayerSlot p) {
    // The slot is cleared before disposal, so a failed dispose leaves no stale blink behind.
    var state=blinks[p.Index];blinks[p.Index]=null;
    try{if(state!=null)state.Visual.Dispose();}
    catch(Exception error){LastError="Hazard blink cleanup: "+error;
      s.Trace?.Record("recovery","hazard blink cleanup failed: "+error.GetBaseException().Message,p.Index+1);
    }
  }
  /// <summary>
  /// A deferred entry is retried when the context is ready. It is dropped under clearing, when
  /// stale, or once the session stops accepting work. Otherwise it is kept for later.
  /// </summary>
  internal void Cancel(PlayerSlot p) {
    var e=entries[p.Index];StopBlink(p);
    if(e==null||entries[p.Index]!=e)return;
    e.Restart=false;
    if(e.DeferredCleanup) {
      e.Completed=false;
      if(Current(e)&&DeferredContextReady())RetryDeferred(e);
      else if(clearing>0||!Current(e)||!s.AcceptsNewWork)DiscardDeferred(e);
    } else Finish(e,false);
  }
  /// <summary>
  /// The knockout is saved first so its clock carries to the next room. The raised clearing keeps
  /// the release from revealing, blinking or restarting, and Leaving makes Release apply the
  /// backend's leaving-scene health.
  /// </summary>
  internal void LeavingScene(PlayerSlot p) {
    var e=entries[p.Index];
    CaptureKnockout(p);
    clearing++;
    try{StopBlink(p);
    if(e==null||entries[p.Index]!=e||!Current(e))return;
    e.Restart=false;e.Leaving=true;
    if(e.DeferredCleanup) {
      e.Completed=false;
      if(DeferredContextReady()) RetryDeferred(e);
      else DiscardDeferred(e);
    } else Finish(e,false);
    }finally{clearing--;}
  }
  /// <summary>
  /// Every slot is attempted even if one throws. The collected failures are raised only after
  /// clearing is restored.
  /// </summary>
  internal void CancelAll() {
    List<Exception> failures=null;
    clearing++;
    try{foreach(var p in s.Slots){
      try{Cancel(p);}catch(Exception error){(failures??(failures=new List<Exception>())).Add(error);}
    }}finally{clearing--;}
    if(failures!=null)throw new AggregateException("Party recovery cleanup",failures);
  }
  internal object Snapshot() {
    var values=new object[8];
    for(int i=0;i<8;i++) {
      var e=entries[i];var clock=s.Slots[i].Recovery;
      values[i]=new{player=i+1,active=e!=null,deferredCleanup=e?.DeferredCleanup??false,
        hazard=e?.Hazard,steamOrphan=e?.SteamOrphan,
        remaining=clock.Remaining,seekingGround=clock.Seeking,searchElapsed=e?.SearchElapsed,
        blinking=blinks[i]!=null,
        personalPoint=s.Slots[i].HasSafePoint?(Vector3?)s.Slots[i].SafePoint:null,
        footsteps=s.Checkpoints?.Describe(s.Slots[i]),
        landingSource=e?.LandingSource,landingPoint=e?.LandingPoint,
        nativeMarker=s.Slots[i].Data?.hazardRespawnLocation,
        nativeFacing=s.Slots[i].Data?.hazardRespawnFacing};
    }
    return new{players=values,error=LastError};
  }
  /// <summary>
  /// Raises Stepping on creation. Disposal lowers it, and when the last step closes on an ending
  /// entry, it runs Release.
  /// </summary>
  private readonly struct Step:IDisposable {
    private readonly PartyRecovery owner;private readonly Entry entry;
    internal Step(PartyRecovery owner,Entry entry){this.owner=owner;this.entry=entry;entry.Stepping++;}
    public void Dispose() {
      var e=entry;int next=--e.Stepping;
      if(next==0&&entry.Ending)owner.Release(entry);
    }
  }
  internal sealed class RoomKnockout {
    internal readonly Cyrorix.Silksong.Core.RecoveryClock.Progress Clock;
    internal readonly int Donated;
    internal RoomKnockout(Cyrorix.Silksong.Core.RecoveryClock.Progress clock,int donated){
      Clock=clock;Donated=donated;
    }
  }
  private sealed class NativeBackend:RecoveryBackend {
    private static readonly System.Action<HeroController> ResetRegen=FieldAccess.OpenMethod<System.Action<HeroController>>(typeof(HeroController),"ResetSilkRegen");
    private readonly LocalSession s;private readonly RecoveryLanding landing;
    internal NativeBackend(LocalSession s){this.s=s;landing=new RecoveryLanding(s);}
    internal override bool Available(PlayerSlot p){return p.Hero;}
    internal override int SilkCapacity(PlayerSlot p){
      return p.Data.CurrentSilkMax;
    }
    internal override RecoveryBody Prepare(PlayerSlot p){
      var identity=new ActorPreparation(s,p);
      identity.StopCoroutines();identity.CancelActions(false);
      ResetRegen(p.Hero);identity.Require();
      s.Platforms?.Detach(p);identity.Require();
      s.Benches.Retire(p);identity.Require();
      p.Actions.ClearInputState();identity.Require();
      Array.Clear(p.Queue,0,p.Queue.Length);
      p.Hero.ResetVelocity();identity.Require();
      return new Hidden(s,p);
    }
    internal override void NotifyHazardPrepared(PlayerSlot p){NativeHooks.NotifySteamHazardRecovery(s,p);}
    internal override bool ConfirmedSteamPeer(PlayerSlot p){return NativeHooks.ConfirmedSteamPeer(s,p);}
    /// <summary>
    /// Unlike AdvancingKnockout, this also stops while the hero is dazed or locked out of attacks.
    /// </summary>
    internal override bool Advancing(PlayerSlot p) {
      return s.Death?.Active!=true&&s.GameplayAllowed&&p.Connected&&!p.Suspended&&
        !p.Hero.IsBlocked(GlobalEnums.HeroLockStates.Dazed)&&
        !p.Hero.IsBlocked(GlobalEnums.HeroLockStates.Attacks);
    }
    internal override bool AdvancingKnockout(PlayerSlot p) {
      return s.Death?.Active!=true&&s.GameplayAllowed&&p.Connected&&!p.Suspended;
    }
    internal override bool VisibleWakeClock(PlayerSlot p){return p.Index!=0&&(s.MemoryWake?.CompanionClock??false);}
    internal override bool AdvancingHazard(PlayerSlot p) {
      return s.Death?.Active!=true&&s.GameplayAllowed&&p.Connected&&!p.Suspended&&
        !(s.Arrival?.Holds(p)==true)&&!p.Hero.cState.isInCutsceneMovement;
    }
    internal override bool Landing(PlayerSlot p,bool hazard,out Vector3 point){return landing.Try(p,hazard,out point);}
    internal override bool CentipedeLanding(PlayerSlot p,Vector2 impact,bool emergency,out Vector3 point) {
      return landing.AwayFromCentipede(p,impact,emergency,out point);
    }
    internal override bool BenchLanding(PlayerSlot bench,PlayerSlot actor,out Vector3 point) {
      // Tries 12 offsets that alternate sides and widen: ring 0 is +1.2, ring 1 is -1.2, ring 2 is
      // +2.4, up to ring 11 at -7.2. The starting ring shifts by actor index so players spread
      // out. The bench centre is the last resort.
      for(int step=0;step<12;step++) {
        int ring=(step+actor.Index)%12;
        float x=(ring/2+1)*1.2f*(ring%2==0?1:-1);
        if(s.Landing.BenchPoint(bench,actor,x,out point)&&s.Landing.Supported(point,actor))return true;
      }
      return s.Landing.BenchPoint(bench,actor,0,out point)&&s.Landing.Supported(point,actor);
    }
    internal override void Reveal(PlayerSlot p){s.Rescue.PresentReveal(p);}
    internal override bool EmergencyLanding(PlayerSlot p,out Vector3 point){return landing.Emergency(p,out point);}
    internal override RecoveryBlink Blink(PlayerSlot p){return NativeRecoveryBlink.Create(s,p);}
    internal override bool BlinkAllowed(PlayerSlot p){
      return p.Alive&&!p.Hero.cState.hazardDeath&&!p.Hero.cState.hazardRespawning&&
        !p.Hero.cState.transitioning&&!p.Hero.cState.isInCutsceneMovement&&
        !p.Hero.controlReqlinquished&&s.Sequences?.Cinematic!=true&&
        s.Transports?.Busy!=true&&!s.Rescue.IsGhost(p);
    }
    internal override string LandingSource(PlayerSlot p) { return landing.Source(p); }
    /// <summary>
    /// Hazards face along the respawn facing, then body and transform are moved and health is set
    /// before RestoreActor. Each step checks RestorationCurrent and stops once the entry has ended.
    /// </summary>
    internal override void Restore(PlayerSlot p,Vector3 point,bool hazard){
      var identity=new ActorPreparation(s,p);
      bool Current(){return s.Recovery.RestorationCurrent(p,identity);}
      if(!Current())return;
      if(hazard) {
        if(RecoveryLanding.Facing(p.Data.hazardRespawnFacing,p.Hero.transform.position.x,
           point.x,p.Hero.cState.facingRight))p.Hero.FaceRight();
        else p.Hero.FaceLeft();
        if(!Current())return;
      }
      p.Hero.Body.position=point;if(!Current())return;
      p.Hero.transform.position=point;if(!Current())return;
      p.Data.health=hazard?Math.Max(1,p.Data.health):
        PartyRecovery.RevivalMasks(p.Data.CurrentMaxHealth);
      s.RestoreActor(p,false,hazard,Current);
    }
    /// <summary>
    /// Knockouts leave with full health, and hazards leave with at least one mask.
    /// </summary>
    internal override void LeavingScene(PlayerSlot p,bool hazard){
      p.Data.health=hazard?Math.Max(1,p.Data.health):p.Data.CurrentMaxHealth;
      p.Data.disablePause=false;
    }
    /// <summary>
    /// Hides the hero behind a veil and turns off physics simulation. The desired simulation value
    /// is recorded once, so an incomplete release can put it back.
    /// </summary>
    private sealed class Hidden:RecoveryBody {
      private readonly LocalSession s;private readonly PlayerSlot p;
      private readonly ActorPreparation identity;private readonly HeroController hero;
      private readonly UnityEngine.Rigidbody2D body;private readonly Func<bool> current;
      private ActorVeil veil;
      private bool simulated,simulationHeld,released;
      internal Hidden(LocalSession s,PlayerSlot p) {
        this.s=s;this.p=p;identity=new ActorPreparation(s,p);
        hero=p.Hero;body=hero.Body;
        current=Current;
      }
      /// <summary>
      /// Also fails if the hero's Rigidbody2D was swapped after construction.
      /// </summary>
      private bool Current() {
        return identity.Current&&(LocalSession.Active==null||LocalSession.Active==s)&&
          s.Slots[p.Index]==p&&hero&&body&&ReferenceEquals(hero.Body,body);
      }
      private void RequireBody() {if(released||!Current())throw new InvalidOperationException("Recovery body changed during hold.");}
      internal override void Hold() {
        RequireBody();
        if(veil==null)veil=new ActorVeil(hero.gameObject);
        RequireBody();veil.Hide(current);RequireBody();
        body.linearVelocity=UnityEngine.Vector2.zero;RequireBody();
        // Recorded only on the first Hold, because later Holds would see simulation already turned
        // off.
        if(!simulationHeld){simulated=p.Simulation.Desired(body.simulated);RequireBody();simulationHeld=true;}
        s.SetSimulation(p,false);RequireBody();
      }
      /// <summary>
      /// Visibility is always restored. Simulation is put back only when the recovery did not
      /// complete.
      /// </summary>
      internal override void Release(bool completed){
        if(released)return;
        released=true;
        try{
          if(veil!=null)veil.Restore(current);
        }finally{if(!completed&&simulationHeld&&Current())s.SetSimulation(p,simulated);}
      }
    }
  }
}
}
