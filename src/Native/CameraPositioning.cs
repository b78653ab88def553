/*
 * Wraps each camera-repositioning enumerator in a Run. A Run steps only while it is the single
 * current run, the session and primary player still match what it captured, and no outside mode
 * change has raised the camera's revision. Writes of camera mode, the positioning flag and the
 * coroutine handle reach static entry points. These find the run by its native enumerator and
 * apply the write only for that exact run. Mode 0 writes take a per-camera ownership claim, which
 * later writes, abandonment or release give back, possibly restoring an earlier mode. A new run or
 * instant request replaces the current one before the old wrapper is disposed, and cleanup errors
 * surface through LastError and the session status.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
namespace Cyrorix.Silksong.Native;

internal sealed class CameraPositioning
{
 /// <summary>
 /// Keyed weakly by the wrapped game enumerator, so callers that only hold the native iterator can
 /// find their run; entries go once the enumerator is collected, and the table is shared by every
 /// instance.
 /// </summary>
 private static readonly ConditionalWeakTable<IEnumerator,Run> natives=new();
 /// <summary>
 /// Keyed by the WorldRoutine wrapper, which is what Bind receives.
 /// </summary>
 private static readonly ConditionalWeakTable<IEnumerator,Run> worlds=new();
 private readonly LocalSession s;
 private readonly CameraPositioningBackend backend;
 /// <summary>
 /// One State per camera object, made lazily and shared by every run and instant request on that
 /// camera, so they all see one revision and one ownership record.
 /// </summary>
 private readonly ConditionalWeakTable<object,State> states=new();
 /// <summary>
 /// The only run allowed to step or write; Wrap replaces it, and Instant, Abandon and Release clear
 /// it.
 /// </summary>
 private Run current;
 /// <summary>
 /// Raised by Wrap and Instant; an InstantRequest keeps its value as serial and acts only while no
 /// later request has raised it.
 /// </summary>
 private long requests;
 internal string LastError="";
 /// <summary>
 /// Changed raises Revision, so any run whose saved Revision lags fails CanStep.
 /// </summary>
 private sealed class State{internal long Revision;readonly Core.CameraModeOwnership o=new();internal Core.CameraModeOwnership Ownership=>o;internal void Changed(){Revision++;Ownership.Changed();}}
 /// <summary>
 /// Handed to the game in place of the native routine; MoveNext forwards only while CanStep holds,
 /// so a replaced or invalidated run just ends.
 /// </summary>
 private sealed class Run:IEnumerator,IDisposable
 {
  internal readonly CameraPositioning Owner;internal readonly object Camera,Scene;internal readonly IEnumerator Native;
  internal readonly Core.ActorHandle Primary;internal readonly PlayerData Data;internal readonly LocalSession Active;
  internal readonly State State;internal readonly bool Flag;
  internal WorldRoutine World;internal object Handle;internal Core.CameraModeOwnership.Claim Claim;internal long Revision;internal bool Releasing,Finished;
  internal Run(CameraPositioning owner,object camera,IEnumerator native,State state)
  {
   Owner=owner;Camera=camera;Native=native;State=state;Revision=state.Revision;
   // Scene, primary player and active session are captured here; Exact compares against them to
   // notice a session or player swap.
   Scene=owner.backend.Scene(camera);Primary=owner.s.Primary.Handle;Data=owner.s.Primary.Data;Active=LocalSession.Active;
   // True only if the positioning flag was already up for this camera at wrap time; Flag and
   // Release touch the flag only in that case.
   Flag=owner.backend.Positioning&&owner.backend.Positioner==camera;
  }
  public object Current=>Native.Current;
  public bool MoveNext()=>Owner.CanStep(this)&&Native.MoveNext();
  public void Reset()=>throw new NotSupportedException();
  public void Dispose()=>(Native as IDisposable)?.Dispose();
 }
 internal CameraPositioning(LocalSession s):this(s,new NativeBackend(s)){}
 internal CameraPositioning(LocalSession s,CameraPositioningBackend backend){this.s=s;this.backend=backend;}
 /// <summary>
 /// Exact also needs Finished to be false, so after Release or Abandon the run fails every check.
 /// </summary>
 private bool Exact(Run r)=>current==r&&!r.Finished&&LocalSession.Active==r.Active&&s.Primary.Handle==r.Primary&&s.Primary.Data==r.Data;
 private bool CanStep(Run r)=>Exact(r)&&r.State.Revision==r.Revision&&backend.Current(r.Camera,r.Scene);
 internal WorldRoutine Wrap(object camera,IEnumerator native)
 {
  // A native enumerator may be wrapped once; wrapping the same iterator again throws instead of
  // giving it two runs.
  if(natives.TryGetValue(native,out _))throw new InvalidOperationException("La recolocación de cámara ya se ha programado.");
  var state=states.GetValue(camera,_=>new State());
  var run=new Run(this,camera,native,state);
  run.World=new WorldRoutine(s,run,true,()=>Release(run)){Host=camera,OnAbandoned=()=>Abandon(run)};
  natives.Add(native,run);worlds.Add(run.World,run);
  // Passes the old run's mode 0 hold to the new run when both target the same camera, then makes
  // the new run current before disposing the old wrapper, so any cleanup reached from that
  // disposal fails Exact for the old run.
  var old=current;if(old!=null)TransferFreeze(old,run);
  requests++;current=run;
  try{old?.World.Dispose();}
  catch(Exception original){try{run.World.Dispose();}catch(Exception cleanup){throw RoutineErrors.Join("Camera positioning replacement failed.",original,cleanup);}throw;}
  return run.World;
 }
 private void TransferFreeze(Run from,Run to)
 {
  // Does nothing unless the old run holds a claim on the same camera and state and Ownership still
  // reports the present mode as controlled.
  if(from.Claim==null||from.Camera!=to.Camera||from.State!=to.State||!from.State.Ownership.Controlled(backend.Mode(from.Camera)))return;
  var request=from.State.Ownership.Prepare(backend.Mode(from.Camera));
  // Raising the revision invalidates the old run while the new run is resynced, so only the
  // receiver keeps stepping.
  from.State.Changed();to.Revision=from.State.Revision;
  to.Claim=from.State.Ownership.Capture(request,backend.Mode(from.Camera));
 }
 internal void Observe(object camera)
 {
  // Raising the revision makes that camera's current run fail CanStep; cameras never wrapped have
  // no state and are ignored.
  if(states.TryGetValue(camera,out var state))state.Changed();
 }
 internal static void Bind(IEnumerator routine,object handle)
 {if(routine!=null&&worlds.TryGetValue(routine,out var run)&&run.Owner.Exact(run))run.Handle=handle;}
 internal static bool Mode(object camera,int mode,object iterator)
 {
  // Returns false for iterators that are not wrapped, and true for wrapped ones whether or not
  // WriteMode applied the mode.
  if(iterator is not IEnumerator native||!natives.TryGetValue(native,out var run))return false;
  run.Owner.WriteMode(run,camera,mode);
  return true;
 }
 private void WriteMode(Run run,object camera,int mode)
 {
  // Writes from a stale, replaced or other-camera run are dropped.
  if(run.Camera!=camera||!CanStep(run))return;
  if(mode==0)
  {
   var request=run.State.Ownership.Prepare(backend.Mode(camera));
   // If SetMode leads to Observe, the revision rises; resyncing in finally, even when SetMode
   // throws, keeps the run's own write from halting it.
   try{backend.SetMode(camera,mode);}
   finally
   {
    run.Revision=run.State.Revision;
    // A claim is taken only when the camera really ended at mode 0, and a new claim replaces and
    // releases any older one this run held.
    if(backend.Mode(camera)==mode)
    {
     var claim=run.State.Ownership.Capture(request,mode);
     if(claim!=null)
     {
      var previous=run.Claim;run.Claim=claim;
      if(previous!=null)run.State.Ownership.Release(previous,mode,out _);
      // If another run became current meanwhile, the fresh claim is handed to it when that run is
      // in step with the revision.
      if(!Exact(run)){var replacement=current;if(replacement!=null&&replacement.Revision==run.State.Revision)TransferFreeze(run,replacement);}
     }
    }
   }
  }
  else
  {
   // A non-zero mode first gives up this run's claim; it is written only when Release allows a
   // restore, the run is still exact and MayRestore holds, so a run without a claim cannot set it.
   var claim=run.Claim;run.Claim=null;
   if(claim!=null&&run.State.Ownership.Release(claim,backend.Mode(camera),out _)&&Exact(run)&&backend.MayRestore(camera,run.Scene))
   {try{backend.SetMode(camera,mode);}finally{run.Revision=run.State.Revision;}}
  }
 }
 internal static bool Flag(bool value,object iterator)
 {
  if(iterator is not IEnumerator native||!natives.TryGetValue(native,out var run))return false;
  var owner=run.Owner;
  // Only the run that saw the flag raised at wrap time may change it, and only while this camera
  // is still the last positioner.
  if(owner.Exact(run)&&run.Flag&&owner.backend.Positioner==run.Camera&&owner.backend.Current(run.Camera,run.Scene))owner.backend.Positioning=value;
  return true;
 }
 internal static bool Handle(object camera,object value,object iterator)
 {
  if(iterator is not IEnumerator native||!natives.TryGetValue(native,out var run))return false;
  var owner=run.Owner;
  // Only clearing is carried out: a null write by the exact run on its own camera whose stored
  // handle is still the one Bind recorded.
  if(value==null&&ReferenceEquals(camera,run.Camera)&&owner.Exact(run)&&owner.backend.Current(camera,run.Scene)&&owner.backend.Handle(camera)==run.Handle)owner.backend.ClearHandle(camera);
  return true;
 }
 private void Abandon(Run run)
 {
  var claim=run.Claim;run.Claim=null;
  // The claim goes back at the mode it was applied, without reading or setting the camera, so
  // abandoning never changes the camera mode.
  if(claim!=null)run.State.Ownership.Release(claim,claim.Applied,out _);
  run.Finished=true;if(ReferenceEquals(current,run))current=null;
 }
 private void Release(Run run)
 {
  // Returns at once when cleanup is re-entered from inside Release or follows Abandon.
  if(run.Releasing||run.Finished)return;
  run.Releasing=true;RoutineErrors errors=new();
  try
  {
   // Each of the three cleanup steps has its own try, so one failure does not skip the others;
   // errors are gathered and thrown only after current is cleared.
   var claim=run.Claim;run.Claim=null;
   if(claim!=null)
   {
    try
    {
     // RestoreMode may adjust the mode Ownership hands back; for example, a previous 2 with no
     // lock area becomes 1.
     if(run.State.Ownership.Release(claim,backend.Mode(run.Camera),out var restore)
      &&Exact(run)&&backend.MayRestore(run.Camera,run.Scene))
     {backend.SetMode(run.Camera,backend.RestoreMode(run.Camera,restore));run.Revision=run.State.Revision;backend.Restored();}
    }
    catch(Exception exception){errors.Add(exception);}
   }
   try
   {
    if(Exact(run)&&run.Flag&&backend.Current(run.Camera,run.Scene)&&backend.Positioner==run.Camera&&backend.Positioning)
     backend.Positioning=false;
   }
   catch(Exception exception){errors.Add(exception);}
   try
   {
    // Clears the handle only if it is still the one bound to this run, so a newer coroutine's
    // handle is kept.
    if(Exact(run)&&backend.Current(run.Camera,run.Scene)&&backend.Handle(run.Camera)==run.Handle)backend.ClearHandle(run.Camera);
   }
   catch(Exception exception){errors.Add(exception);}
  }
  finally{run.Finished=true;if(ReferenceEquals(current,run))current=null;}
  var result=errors.Result("Camera positioning cleanup failed.");
  // Stores the joined error for Snapshot and shows a status message before rethrowing.
  if(result!=null){LastError=result.ToString();s.Status="No se pudo recuperar la cámara. Captura un informe desde F8.";errors.Throw("Camera positioning cleanup failed.");}
 }
 /// <summary>
 /// The request captures scene, flag, handle and an ownership request before current is cleared;
 /// its serial is the raised request count.
 /// </summary>
 internal InstantRequest Instant(object camera){var serial=++requests;var request=new InstantRequest(this,camera,serial);var old=current;current=null;
  try{old?.World.Dispose();}
  catch(Exception original){try{request.Finish(original);}catch(Exception cleanup){throw RoutineErrors.Join("Instant camera replacement failed.",original,cleanup);}throw;}
  return request;}
 internal sealed class InstantRequest
 {
  private CameraPositioning owner;
  private readonly object camera,scene,handle;private readonly bool clear;private readonly long serial;
  private readonly State state;private readonly Core.CameraModeOwnership.Request request;
  private readonly Core.ActorHandle primary;private readonly PlayerData data;private readonly LocalSession active;

  internal InstantRequest(CameraPositioning owner,object camera,long serial)
  {
   this.owner=owner;this.camera=camera;this.serial=serial;
   scene=owner.backend.Scene(camera);clear=owner.backend.Positioning&&owner.backend.Positioner==camera;
   handle=owner.backend.Handle(camera);state=owner.states.GetValue(camera,_=>new State());
   request=state.Ownership.Prepare(owner.backend.Mode(camera));
   primary=owner.s.Primary.Handle;data=owner.s.Primary.Data;active=LocalSession.Active;
  }
  internal void Finish(Exception original)
  {
   var value=owner;
   // Holds only while no run became current and no newer Wrap or Instant came since this request,
   // with the same session and primary player.
   bool Exact()=>value.current==null&&value.requests==serial&&LocalSession.Active==active&&value.s.Primary.Handle==primary&&value.s.Primary.Data==data;
   // Works once, because owner is nulled on the first call.
   if(value==null)return;owner=null;RoutineErrors errors=new();
   // Only on the failure path with the camera at mode 0 is a claim captured and released at once,
   // letting Ownership restore the earlier mode.
   if(original!=null&&Exact()&&value.backend.Mode(camera)==0)
   {
    var claim=state.Ownership.Capture(request,0);
    if(claim!=null)
    {
     try
     {
      if(state.Ownership.Release(claim,0,out var restore)
       &&Exact()&&value.backend.MayRestore(camera,scene))
      {value.backend.SetMode(camera,value.backend.RestoreMode(camera,restore));value.backend.Restored();}
     }
     catch(Exception exception){errors.Add(exception);}
    }
   }
   try{if(Exact()&&clear&&value.backend.Current(camera,scene)&&ReferenceEquals(value.backend.Positioner,camera)&&value.backend.Positioning)value.backend.Positioning=false;}catch(Exception exception){errors.Add(exception);}
   // The handle is cleared only if it is the same object captured when the request was made.
   try{if(Exact()&&value.backend.Current(camera,scene)&&ReferenceEquals(value.backend.Handle(camera),handle))value.backend.ClearHandle(camera);}catch(Exception exception){errors.Add(exception);}
   errors.Throw("Instant camera positioning cleanup failed.");
  }
 }
 internal object Snapshot()=>new{active=current!=null,error=LastError};
 private sealed class NativeBackend:CameraPositioningBackend
 {
  /// <summary>
  /// Accessors for CameraController's positioning flag backing field, last positioner, hero
  /// coroutine and followed hero.
  /// </summary>
  private static readonly FieldAccess.StaticField<bool>PositioningFlag=FieldAccess.Static<bool>(typeof(CameraController),"<IsPositioningCamera>k__BackingField");
  private static readonly FieldAccess.StaticField<CameraController>LastPositioner=FieldAccess.Static<CameraController>(typeof(CameraController),"lastPositioner");
  private static readonly FieldAccess.InstanceField<CameraController,UnityEngine.Coroutine>Coroutine=FieldAccess.Instance<CameraController,UnityEngine.Coroutine>("positionToHeroCoroutine");
  private static readonly FieldAccess.InstanceField<CameraController,HeroController>CameraHero=FieldAccess.Instance<CameraController,HeroController>("hero_ctrl");
  private readonly LocalSession s;
  internal NativeBackend(LocalSession s)=>this.s=s;
  internal override int Mode(object camera)=>(int)((CameraController)camera).mode;
  internal override void SetMode(object camera,int mode)=>((CameraController)camera).SetMode((CameraController.CameraMode)mode);
  internal override bool Positioning{get=>CameraController.IsPositioningCamera;set=>PositioningFlag.Set(value);}
  internal override object Positioner=>LastPositioner.Get();
  internal override object Handle(object camera)=>Coroutine.Get((CameraController)camera);
  internal override void ClearHandle(object camera)=>Coroutine.Set((CameraController)camera,null);
  internal override object Scene(object camera)=>s.Manager.sceneName??"";
  internal override bool Current(object camera,object scene)
  {
   var cameras=GameCameras.SilentInstance;
   // True only while the session state is live, a campaign is selected, this camera is the game's
   // controller following the primary hero with the primary's data, and the scene matches the one
   // captured.
   return s.NativeStateCurrent&&s.Profiles.CampaignSelected&&cameras!=null
    &&ReferenceEquals(cameras.cameraController,camera)
    &&ReferenceEquals(CameraHero.Get((CameraController)camera),s.Primary.Hero)
    &&ReferenceEquals(s.Primary.Hero.playerData,s.Primary.Data)
    &&Equals(scene,s.Manager.sceneName??"");
  }
  /// <summary>
  /// Restores are also held back during scene transitions and cinematics.
  /// </summary>
  internal override bool MayRestore(object camera,object scene)
   =>Current(camera,scene)&&!s.Manager.IsInSceneTransition&&!GameCameras.SilentInstance.IsInCinematic;
  /// <summary>
  /// A previous 2 with no current lock area maps to 1; every other value is returned unchanged.
  /// </summary>
  internal override int RestoreMode(object camera,int previous)
   =>previous==2&&((CameraController)camera).CurrentLockArea==null?1:previous;
  internal override void Restored()=>s.Camera.Reset();
 }
}
