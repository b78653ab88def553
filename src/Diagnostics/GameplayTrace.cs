/*
 * Records a bounded, timestamped history of gameplay diagnostics for up to eight local player
 * slots and writes it to a rotating journal on disk. The game loop calls Tick once per frame. Tick
 * resets per-scene state, samples world and per-player state, records only changes, and then pumps
 * new buffer entries to the journal. Hook code calls ControlBoundary, ControlDecision,
 * ControlOwner and FsmState as control handoffs and state-machine changes happen; these feed a
 * shared list of recent control lines and machines. ControlIncident dumps that list, and
 * ObserveNoInput raises an incident when a ready player stays in the no-input state too long.
 * Config and Unity log callbacks are attached in the constructor and removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HutongGames.PlayMaker;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Native;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Diagnostics;

/// <summary>
/// Every public entry point returns early unless recording is enabled and the object is not
/// disposed. Hook failures are caught and stored in LastError so that diagnostics do not throw into
/// game code.
/// </summary>
internal sealed class GameplayTrace : IDisposable{
 private readonly ConfigFile config;
 private readonly string directory;
 private readonly ManualLogSource? diagnosticLog;
 /// <summary>
 /// Holds at most 8192 entries within a 2097152-character budget, matching the capacity and
 /// characterBudget that Snapshot reports; evicted entries show up as buffer.Dropped.
 /// </summary>
 private readonly TraceBuffer buffer=new(8192,2097152);
 /// <summary>
 /// One sample per slot index. Record maps player numbers 1..8 onto indexes 0..7, and Sample
 /// indexes by PlayerSlot.Index directly.
 /// </summary>
 private readonly ActorSample[] actors=new ActorSample[8];
 /// <summary>
 /// Last recorded active-state name for each machine, keyed by reference, so only real transitions
 /// are recorded. It is cleared wholesale at 512 entries, on scene change and on enable or disable.
 /// </summary>
 private readonly Dictionary<Fsm,string> machines=new(ReferenceComparer<Fsm>.Instance);
 /// <summary>
 /// For each machine, the last log-mirrored " result=..." suffix and how many times it has been
 /// mirrored. The whole map is cleared once 256 machines are tracked.
 /// </summary>
 private readonly Dictionary<Fsm,(string reason,int count)> decisions=new(ReferenceComparer<Fsm>.Instance);
 /// <summary>
 /// Maps a Unity message key to the time it was last recorded, used to coalesce duplicates for 2 s.
 /// </summary>
 private readonly Dictionary<string,double> errors=new(StringComparer.Ordinal);
 /// <summary>
 /// Maps a kind/player/key identifier to the earliest time it may be recorded again. It is cleared
 /// only on scene change.
 /// </summary>
 private readonly Dictionary<string,double> limitedEvents=new(StringComparer.Ordinal);
 /// <summary>
 /// The 32 most recent control lines, oldest first, replayed at the end of each incident.
 /// </summary>
 private readonly Queue<string> recentControls=new();
 /// <summary>
 /// Up to 8 recently involved machines in least-recently-used order, with the oldest at index 0.
 /// </summary>
 private readonly List<Fsm> controlMachines=[];
 /// <summary>
 /// All timestamps in this class are seconds on this stopwatch, measured from construction. The
 /// static accessors read private fields of game and PlayMaker types by name.
 /// </summary>
 private readonly Stopwatch clock=Stopwatch.StartNew();static readonly FieldAccess.InstanceField<FsmState,FsmStateAction[]> LoadedActions=FieldAccess.Instance<FsmState,FsmStateAction[]>("actions");
 static readonly FieldAccess.InstanceField<FsmStateAction,Fsm> ActionMachine=FieldAccess.Instance<FsmStateAction,Fsm>("fsm");
 static readonly FieldAccess.InstanceField<FsmState,Fsm> StateMachine=FieldAccess.Instance<FsmState,Fsm>("fsm");
 static readonly FieldAccess.InstanceField<HeroController,HashSet<object>> InputBlockers=FieldAccess.Instance<HeroController,HashSet<object>>("inputBlockers");
 static readonly FieldAccess.InstanceField<HeroController,HeroAnimationController> AnimationController=FieldAccess.Instance<HeroController,HeroAnimationController>("animCtrl");
 static readonly FieldAccess.InstanceField<HeroAnimationController,tk2dSpriteAnimator> SpriteAnimator=FieldAccess.Instance<HeroAnimationController,tk2dSpriteAnimator>("animator");
 /// <summary>
 /// scene starts at int.MinValue so the first Tick counts as a scene change. written is the last
 /// journal sequence persisted, and it is passed back when the journal is reopened.
 /// </summary>
 int scene=int.MinValue,incidentCount;string status="";string world="";double nextHeartbeat,nextWorldSample,nextDisk,nextFlush,nextIncident;long written;
 internal string LastError{get;private set;}="";
 /// <summary>
 /// Prefers the machine of the currently executing action, falls back to the executing state's
 /// machine, and returns null when neither is set.
 /// </summary>
 static Fsm? OriginMachine(){FsmStateAction? action=Cyrorix.Silksong.Native.FsmOrigins.Action;return action!=null?ActionMachine.Get(action):Cyrorix.Silksong.Native.FsmOrigins.State is{} state?StateMachine.Get(state):null;}
 void RememberMachine(Fsm? fsm){if(fsm==null)return;controlMachines.Remove(fsm);if(controlMachines.Count==8)controlMachines.RemoveAt(0);controlMachines.Add(fsm);}
 /// <summary>
 /// Runs on scene change, so the four-incident budget and the control context apply per room.
 /// </summary>
 void ResetControlDetails(){decisions.Clear();recentControls.Clear();controlMachines.Clear();incidentCount=0;nextIncident=0;}
 void RememberControl(string line){if(recentControls.Count==32)recentControls.Dequeue();recentControls.Enqueue(line);}
 /// <summary>
 /// Labels an object as "P&lt;n&gt;#&lt;identity hash&gt;" when it is some slot's hero, data or
 /// actions. Otherwise it uses the type name plus the identity hash, so one object gets the same
 /// label across lines even if it overrides GetHashCode.
 /// </summary>
 static string Owner(Cyrorix.Silksong.Native.LocalSession s,object? value){if(value==null)return "none";foreach(Cyrorix.Silksong.Native.PlayerSlot slot in s.Slots)if(ReferenceEquals(value,slot.Hero)||ReferenceEquals(value,slot.Data)||ReferenceEquals(value,slot.Actions))return "P"+(slot.Index+1)+"#"+RuntimeHelpers.GetHashCode(value);return value.GetType().Name+"#"+RuntimeHelpers.GetHashCode(value);}
 /// <summary>
 /// Special-cases three action types to show the method they invoke and the component each has
 /// cached in a private field. For example, a HeroControllerMethods action whose cached controller
 /// is slot 0's hero prints "cached=P1#&lt;hash&gt;".
 /// </summary>
 internal static string ActionDetails(Cyrorix.Silksong.Native.LocalSession session,FsmStateAction action){object? target=Cyrorix.Silksong.Native.SceneHeroBindings.AnimationTarget(action),cached=null;string method="";if(action is HutongGames.PlayMaker.Actions.CallMethodProper call){method=call.behaviour?.Value+"."+call.methodName?.Value;cached=FieldAccess.Field(typeof(HutongGames.PlayMaker.Actions.CallMethodProper),"component").GetValue(call);}else if(action is HutongGames.PlayMaker.Actions.SendMessage send)method=send.functionCall?.FunctionName??"";else if(action is HutongGames.PlayMaker.Actions.HeroControllerMethods heroMethod){method=heroMethod.method.ToString();cached=FieldAccess.Field(typeof(HutongGames.PlayMaker.Actions.HeroControllerMethods),"heroController").GetValue(heroMethod);}return action.GetType().Name+" method="+method+" target="+Owner(session,target)+" cached="+Owner(session,cached);}
 /// <summary>
 /// Each decision goes to the buffer and the recent-control list. It is mirrored to the log only
 /// when its text from " result=" onward differs from the last one mirrored for that machine, and
 /// only 32 times per machine. Because the timestamp comes before " result=", repeats of an
 /// identical decision are not logged again.
 /// </summary>
 internal void ControlDecision(Cyrorix.Silksong.Native.LocalSession session,Fsm fsm,Cyrorix.Silksong.Native.PlayerSlot receiver,string method,FsmStateAction action,string result,string before){if(!Enabled)return;try{string line="CONTROL_ROUTE t="+clock.Elapsed.TotalSeconds.ToString("0.000",CultureInfo.InvariantCulture)+" result="+result+" actual=P"+(receiver.Index+1)+" generation="+receiver.Handle.Generation+" method="+method+" origin="+Cyrorix.Silksong.Native.FsmOrigins.ActionOrigin+" fsm="+Cyrorix.Silksong.Native.ActorFsmOwnership.Id(fsm)+" state="+action.State?.Name+" host="+Cyrorix.Silksong.Native.ActorFsmOwnership.Id(fsm.Host)+" hostBinding={"+Cyrorix.Silksong.Native.ActorFsmOwnership.Describe(session,fsm.Host)+"} before={"+before+"} after={"+Cyrorix.Silksong.Native.ActorFsmOwnership.Describe(session,fsm)+"} "+ActionDetails(session,action)+" "+session.Context.InputSnapshot();Record("control-route",line,receiver.Index+1);RememberControl(line);RememberMachine(fsm);if(decisions.Count>=256)decisions.Clear();decisions.TryGetValue(fsm,out var seen);string suffix=line[line.IndexOf(" result=",StringComparison.Ordinal)..];if(seen.reason!=suffix&&seen.count<32){decisions[fsm]=(suffix,seen.count+1);diagnosticLog?.LogInfo(line);}}catch(Exception ex){LastError="Control route: "+ex.GetBaseException().Message;diagnosticLog?.LogWarning("CONTROL_ROUTE diagnostic failure: "+LastError);}}
 /// <summary>
 /// Incidents are limited to four per scene and at least 5 s apart, and the limit is checked before
 /// any output. Emit flattens line breaks for the log only. Blocker names and body details are read
 /// only for the current player with a live hero, and at most 12 blockers are listed.
 /// </summary>
 internal void ControlIncident(Cyrorix.Silksong.Native.LocalSession session,string reason,Fsm? origin){if(!Enabled||incidentCount>=4||clock.Elapsed.TotalSeconds<nextIncident)return;nextIncident=clock.Elapsed.TotalSeconds+5;int incident=++incidentCount;void Emit(string value){string line="CONTROL_INCIDENT #"+incident+" "+value;Record("control-incident",line);diagnosticLog?.LogWarning(line.Replace('\r',' ').Replace('\n',' '));}try{Emit("begin reason="+reason+" build=0.211.0 "+session.Context.InputSnapshot()+" "+Cyrorix.Silksong.Native.SharedWeakness.Describe(session)+" "+Cyrorix.Silksong.Native.WeakEventRecovery.Describe(session));foreach(Cyrorix.Silksong.Native.PlayerSlot slot in session.Slots){HeroController? hero=slot.Hero;ActorSample s=actors[slot.Index];bool current=session.IsCurrent(slot);string line="P"+(slot.Index+1)+" generation="+slot.Handle.Generation+" current="+current+" requested="+slot.Requested+" ready="+slot.Ready+" connected="+slot.Connected+" suspended="+slot.Suspended+" down="+slot.Down+" waitingExit="+slot.WaitingForExit+" actionsEnabled="+slot.Actions?.Enabled;if(current&&hero!=null){System.Collections.Generic.HashSet<object>? blockers=InputBlockers.Get(hero);List<string> names=[];if(blockers!=null)foreach(object blocker in blockers){if(names.Count==12)break;names.Add(Owner(session,blocker));}line+=" body="+Owner(session,hero)+" data="+Owner(session,slot.Data)+" actions="+Owner(session,slot.Actions)+" state="+hero.hero_state+" relinquished="+hero.controlReqlinquished+" accepts="+hero.acceptingInput+" handlerStored="+slot.AcceptingInput+" versionStored="+slot.ControlVersion+" blockers="+(blockers?.Count??0)+":"+string.Join(",",names)+" "+AnimationState(hero);}Emit(line);Emit("P"+(slot.Index+1)+" lastAcquire="+s.LastAcquire+" lastRelease="+s.LastRelease+" lastFsm="+s.LastFsm);}
 // The origin is remembered first, which may evict the oldest machine. Each remembered machine is
 // followed up its Host chain for at most four machines. The shared set skips machines already
 // printed and stops a chain where it meets one. At most 20 actions of each active state are
 // listed.
 var machines=new HashSet<Fsm>(ReferenceComparer<Fsm>.Instance);RememberMachine(origin);foreach(Fsm? candidate in controlMachines){int d=0;for(Fsm? current=candidate;current!=null&&d++<4;current=current.Host){if(!machines.Add(current))break;Emit("fsm="+Cyrorix.Silksong.Native.ActorFsmOwnership.Id(current)+" state="+current.ActiveStateName+" "+ActorFsmOwnership.Describe(session,current));int a=0;foreach(FsmStateAction action in current.ActiveState is{} state?LoadedActions.Get(state)??[]:[]){if(a++==20)break;Emit("action "+ActionDetails(session,action));}}}
 // The incident always closes with "end" or a failure line carrying the first exception's message.
 foreach(string line in recentControls)Emit("recent "+line);Emit("end");}catch(Exception ex){LastError="Control incident: "+ex.GetBaseException().Message;Emit("diagnostic failure="+LastError);}}
 /// <summary>
 /// disabled stops all recording. diskFailed stops only journal writes, and it stays set once a
 /// write fails.
 /// </summary>
 internal bool Enabled=>enabled&&!disposed;bool enabled,disposed,diskFailed;
 /// <summary>
 /// Shown to the user. When recording is on, it gives the buffer count and any last error.
 /// </summary>
 internal string Status=>enabled?"Historial activo · "+buffer.Count+" registros recientes"+(LastError.Length>0?" · "+LastError:""):"Historial desactivado";
 internal static ConfigEntry<bool> ActivityOption(ConfigFile config)=>ActivityOption(config,false);
 /// <summary>
 /// The default value equals the preview flag, so the detailed option defaults to off and the
 /// preview option to on. The two use different keys.
 /// </summary>
 internal static ConfigEntry<bool> ActivityOption(ConfigFile config,bool preview)=>config.Bind("Diagnostics",preview?"RecordPreviewGameplayHistory":"RecordDetailedGameplayHistory",preview,"Historial local limitado de acciones del juego, estados y errores.");
 /// <summary>
 /// Samples are allocated before Enable runs, because enabling resets them.
 /// </summary>
 internal GameplayTrace(ConfigFile config,string directory,ManualLogSource? diagnosticLog=null){this.config=config;this.directory=directory;this.diagnosticLog=diagnosticLog;for(int i=0;i<actors.Length;i++)actors[i]=new ActorSample();option=ActivityOption(config);config.SettingChanged+=SettingChanged;Application.logMessageReceived+=Message;Enable(option.Value);}
 ConfigEntry<bool> option=null!;
 /// <summary>
 /// On disable, the final "disabled" entry is recorded and forced to disk while enabled is still
 /// true, since Record ignores calls once it is false. The buffer is then cleared. Enabling resets
 /// each sample so the next Sample records full state and edges from zero.
 /// </summary>
 void Enable(bool value){if(value==enabled)return;if(!value){Record("recording","disabled");Pump(true);enabled=false;CloseJournal();buffer.Clear();machines.Clear();errors.Clear();return;}enabled=true;foreach(ActorSample sample in actors){sample.HasState=false;sample.Pressed=0;sample.HasPosition=false;}machines.Clear();Record("recording","start 0.211.0 UTC "+DateTime.UtcNow.ToString("O")+"; edges every LateUpdate; state changes every LateUpdate; movement 4 Hz; owned FSM transitions; Unity warnings/errors");}
 /// <summary>
 /// Changes to this class's own option toggle recording even while disabled. For other sections,
 /// the full value is recorded, except that "Names" and the native control profile sections note
 /// only that something was saved.
 /// </summary>
 void SettingChanged(object sender,SettingChangedEventArgs args){if(disposed)return;if(ReferenceEquals(args.ChangedSetting,option)){Enable(option.Value);return;}if(!Enabled)return;var d=args.ChangedSetting.Definition;if(d.Section=="Combat"||d.Section=="Colors"||d.Section=="Interface"||d.Section=="Camera"||d.Section=="Rescue"||d.Section=="Recovery"||d.Section=="Transitions"||d.Section=="Controllers"||d.Section=="Visuals")Record("setting",d.Section+"."+d.Key+"="+Convert.ToString(args.ChangedSetting.BoxedValue,CultureInfo.InvariantCulture));else if(d.Section=="Names")Record("menu","player name saved");else if(d.Section=="KeyboardNative"||d.Section=="ControllerNative")Record("controls",d.Section+" "+d.Key+" profile saved");}
 /// <summary>
 /// A player of 0, or any value outside 1..8, records without touching per-player context. The
 /// control-related and fsm kinds also update that player's last-seen context, bounded to 900 and
 /// 240 characters. Some kinds are also mirrored to the log with a fixed prefix.
 /// </summary>
 internal void Record(string kind,string detail,int player=0){if(!enabled||disposed)return;if(player is>=1 and<=8){if(kind=="control"||kind=="input-blocker"||kind=="no-input-request")actors[player-1].LastControl=TraceBuffer.Bounded(detail,900);else if(kind=="fsm")actors[player-1].LastFsm=TraceBuffer.Bounded(detail,240);}buffer.Add(clock.Elapsed.TotalSeconds,player,kind,detail);if(kind=="interaction-fsm")diagnosticLog?.LogInfo("COOP_INTERACT P"+player+" "+detail);if(kind=="menu-window")diagnosticLog?.LogInfo("COOP_MENU P"+player+" "+detail);if(kind=="shared-weakness"||kind=="scene-hero"||kind=="weak-recovery")diagnosticLog?.LogInfo("COOP_EVENT P"+player+" "+detail);if(kind=="combat")diagnosticLog?.LogInfo("COOP_DAMAGE "+detail);if(kind=="incoming")diagnosticLog?.LogInfo("COOP_HIT P"+player+" "+detail);if(kind=="appearance-gap")diagnosticLog?.LogInfo("COOP_CLOTH P"+player+" "+detail);if(kind=="pogo")diagnosticLog?.LogInfo("COOP_POGO P"+player+" "+detail);if(kind=="nail-art")diagnosticLog?.LogInfo("COOP_CHARGE P"+player+" "+detail);if(kind=="display")diagnosticLog?.LogInfo("COOP_DISPLAY "+detail);}
 /// <summary>
 /// Allows one record per kind/player/key every 2 s. For example, a record at t=10.0 blocks the
 /// same identifier until t=12.0. Once 256 identifiers are tracked, new ones are dropped until the
 /// next scene change.
 /// </summary>
 internal void RecordLimited(string kind,int player,string key,string detail){if(!Enabled)return;string identifier=kind+"/"+player+"/"+key;double now=clock.Elapsed.TotalSeconds;if(limitedEvents.TryGetValue(identifier,out double next)&&now<next)return;if(limitedEvents.Count>=256&&!limitedEvents.ContainsKey(identifier))return;limitedEvents[identifier]=now+2;Record(kind,detail,player);}
 /// <summary>
 /// Reads the animation controller and its sprite animator from private fields and reports "none"
 /// if either, or the clip, is missing.
 /// </summary>
 internal static string AnimationState(HeroController hero){HeroAnimationController? controller=AnimationController.Get(hero);tk2dSpriteAnimator? animator=controller==null?null:SpriteAnimator.Get(controller);tk2dSpriteAnimationClip? clip=animator?.CurrentClip;return "animation="+(clip?.name??"none")+" fakeHurt="+hero.cState.fakeHurt+" walkZone="+hero.cState.inWalkZone;}
 /// <summary>
 /// "before Relinquish*" is kept as the slot's last acquire and "after RegainControl" as its last
 /// release, each up to 2200 characters. The log mirror allows 64 boundaries per slot, then writes
 /// a single notice; the counter resets on scene or slot change. Heroes not in a slot are recorded
 /// under player 0 and skip the context lists.
 /// </summary>
 internal void ControlBoundary(Cyrorix.Silksong.Native.LocalSession session,HeroController hero,string method,string phase){if(!Enabled)return;try{Cyrorix.Silksong.Native.PlayerSlot? slot=session.Resolve(hero);int index=slot?.Index??-1;string line="CONTROL "+phase+" "+method+" target="+(index<0?"unregistered":("P"+(index+1)))+" generation="+(slot?.Handle.Generation??0)+" state="+hero.hero_state+" relinquished="+hero.controlReqlinquished+" accepts="+hero.acceptingInput+" stunned="+hero.IsStunned+" "+AnimationState(hero)+" controlVersion="+HeroController.ControlVersion+" "+session.Context.InputSnapshot()+" "+Cyrorix.Silksong.Native.FsmOrigins.Describe();if(index>=0){ActorSample sample=actors[index];if(phase=="before"&&method.StartsWith("Relinquish",StringComparison.Ordinal))sample.LastAcquire=TraceBuffer.Bounded(line,2200);if(phase=="after"&&method=="RegainControl")sample.LastRelease=TraceBuffer.Bounded(line,2200);Record("control-boundary",line,index+1);RememberControl(line);RememberMachine(OriginMachine());if(sample.ControlReports<64){sample.ControlReports++;diagnosticLog?.LogInfo(line);}else if(sample.ControlReports==64){sample.ControlReports++;diagnosticLog?.LogInfo("CONTROL P"+(index+1)+" normal-log budget reached; subsequent boundaries remain in Cyrorix-activity-current.jsonl/previous.jsonl");}}else Record("control-boundary",line);}catch(Exception boundary){LastError="Control: "+boundary.GetBaseException().Message;}}
 /// <summary>
 /// Unlike the other control hooks, this always mirrors to the log and has no budget.
 /// </summary>
 internal void ControlOwner(Fsm fsm,Cyrorix.Silksong.Native.PlayerSlot player,string method,string action){if(!Enabled)return;string line="CONTROL_OWNER native receiver=P"+(player.Index+1)+" generation="+player.Handle.Generation+" fsm="+fsm.Name+" state="+fsm.ActiveStateName+" method="+method+" action="+action;Record("control-owner",line,player.Index+1);diagnosticLog?.LogInfo(line);}
 /// <summary>
 /// Samples at most every 0.25 s and records only when the line changes or a 30 s heartbeat passes.
 /// For example, an unchanged line at t=40 with the heartbeat due at 35 is recorded again, and the
 /// next heartbeat moves to 70.
 /// </summary>
 void ObserveWorld(Cyrorix.Silksong.Native.LocalSession session,string sceneName){double now=clock.Elapsed.TotalSeconds;if(now<nextWorldSample)return;nextWorldSample=now+.25;string line="scene="+sceneName+" game="+session.Manager.GameState+" bound="+session.Bound+" roomReady="+session.RoomReady+" paused="+session.Manager.isPaused+" panel="+session.PanelOpen+" inventory="+session.Inventory.Opened+" transition="+session.Manager.IsInSceneTransition+" camera="+session.Camera.TraceState()+" "+session.Context.InputSnapshot();if(line==world&&now<nextHeartbeat)return;world=line;nextHeartbeat=now+30;Record("world",line);diagnosticLog?.LogInfo("WORLD "+line);}
 /// <summary>
 /// Plain log messages are ignored. The key combines the type with the first 240 characters of the
 /// message. Only recorded occurrences update the stored time, so a message repeating every second
 /// is recorded about every 2 s. At 128 keys the whole map is cleared.
 /// </summary>
 void Message(string condition,string stack,LogType type){if(!enabled||disposed||type==LogType.Log)return;double now=clock.Elapsed.TotalSeconds;string key=type+":"+TraceBuffer.Bounded(condition,240);if(errors.TryGetValue(key,out double next)&&now-next<2)return;if(errors.Count>=128)errors.Clear();errors[key]=now;Record("unity-"+type,condition+" | "+TraceBuffer.Bounded(stack,420));}
 /// <summary>
 /// Machines matched by NeedolinFsm are reported whatever their owner. Other machines are recorded
 /// only when they belong to a current player and their state name changed. Machines with a weak
 /// root are also remembered for incidents and logged in full.
 /// </summary>
 internal void FsmState(Cyrorix.Silksong.Native.LocalSession session,Fsm fsm){if(!enabled||disposed)return;if(NeedolinFsm(session,fsm)){RecordNeedolinState(session,fsm);return;}var player=session.Resolve(fsm);if(player==null||!session.IsCurrent(player))return;string state=fsm.ActiveStateName??"";if(machines.TryGetValue(fsm,out string? previous)&&previous==state)return;if(machines.Count>=512)machines.Clear();machines[fsm]=state;Record("fsm",fsm.Name+"/"+fsm.GameObjectName+" -> "+state,player.Index+1);if(Cyrorix.Silksong.Native.SceneHeroBindings.WeakRoot(fsm)!=null){RememberMachine(fsm);diagnosticLog?.LogInfo("COOP_FSM fsm="+Cyrorix.Silksong.Native.ActorFsmOwnership.Id(fsm)+" host="+Cyrorix.Silksong.Native.ActorFsmOwnership.Id(fsm.Host)+" state="+state+" "+Cyrorix.Silksong.Native.ActorFsmOwnership.Describe(session,fsm));}}
 /// <summary>
 /// Matches only while the session is bound: the director graph in one named room, or, in sequence
 /// rooms, the listed machines plus the game's screen fader.
 /// </summary>
 static bool NeedolinFsm(Cyrorix.Silksong.Native.LocalSession session,Fsm fsm){if(!session.Bound)return false;if(session.RoomName=="Coral_Judge_Arena"&&Cyrorix.Silksong.GrandGateControl.DirectorGraph(session.RoomName,fsm.GameObjectName,fsm.Name))return true;if(Cyrorix.Silksong.Native.NeedolinRevealRecovery.SequenceRoom(session.RoomName))return Cyrorix.Silksong.Native.NeedolinRevealRecovery.SequenceFsm(session.RoomName,fsm.GameObjectName,fsm.Name)||ReferenceEquals(session.Manager.screenFader_fsm?.Fsm,fsm);return false;}
 /// <summary>
 /// Shares the state-change map with FsmState but reports through the session's flow reporting
 /// rather than Record. The context prints P0 when no player is current.
 /// </summary>
 void RecordNeedolinState(Cyrorix.Silksong.Native.LocalSession session,Fsm fsm){string state=fsm.ActiveStateName??"";if(machines.TryGetValue(fsm,out string? previous)&&previous==state)return;if(machines.Count>=512)machines.Clear();machines[fsm]=state;session.TryReportFlow("needolin-fsm","scene="+session.RoomName+" object="+fsm.GameObjectName+" fsm="+fsm.Name+" state="+state+" "+$"unlocked={session.Primary.Data!.hasNeedolin} context=P{(session.Context.Current?.Index??-1)+1}");}
 /// <summary>
 /// The limit key includes object, machine, state and action type, so each distinct failing action
 /// is reported at most every 2 s. If the machine has no active state, the previous state is used.
 /// </summary>
 internal void NeedolinFault(Cyrorix.Silksong.Native.LocalSession session,Fsm fsm,FsmState? previous,Exception failure){if(!Enabled||!NeedolinFsm(session,fsm))return;FsmState? state=fsm.ActiveState??previous;FsmStateAction? action=state?.ActiveAction;RecordLimited("needolin-failure",session.Context.Current?.Index+1??0,fsm.GameObjectName+"/"+fsm.Name+"/"+state?.Name+"/"+action?.GetType().Name,"scene="+session.RoomName+" object="+fsm.GameObjectName+" fsm="+fsm.Name+" state="+state?.Name+" action="+action?.GetType().FullName+" error="+failure.GetBaseException().Message);}
 /// <summary>
 /// A change in the active scene handle resets per-scene tracking and per-slot control context.
 /// Sampling errors are recorded as trace-error entries, and Pump still runs after them.
 /// </summary>
 internal void Tick(Cyrorix.Silksong.Native.LocalSession? session){if(!enabled||disposed)return;try{var active=SceneManager.GetActiveScene();if(scene!=active.handle){scene=active.handle;machines.Clear();limitedEvents.Clear();ResetControlDetails();Record("scene",active.name);foreach(ActorSample sample in actors){sample.HasPosition=false;sample.NoInputSince=-1;sample.NoInputReported=false;sample.NoInputReports=0;sample.NextNoInputCheck=0;sample.NoInputContext="";sample.LastControl=sample.LastFsm=sample.LastAcquire=sample.LastRelease="";sample.ControlReports=0;}}if(session!=null){if(session.Bound)ObserveWorld(session,active.name);if(session.Status!=status){status=session.Status;Record("session",status);diagnosticLog?.LogInfo("SESSION "+status);}foreach(Cyrorix.Silksong.Native.PlayerSlot player in session.Slots)Sample(session,player);}}catch(Exception ex){LastError="Muestreo: "+ex.GetBaseException().Message;Record("trace-error",LastError);}Pump(false);}
 /// <summary>
 /// A new handle or a new actions object makes the sample start over. Pressed actions form a
 /// bitmask, and XOR with the previous mask gives the edges. For example, 0101 to 0110 gives 0011:
 /// action 0 released and action 1 pressed. Flag bits follow the list in Snapshot. -1 marks state
 /// and blockers for a non-current slot. Position is checked every 0.25 s and recorded only after a
 /// move of more than 0.25 units (squared distance 0.0625).
 /// </summary>
 void Sample(Cyrorix.Silksong.Native.LocalSession session,Cyrorix.Silksong.Native.PlayerSlot player){ActorSample sample=actors[player.Index];bool current=session.IsCurrent(player);if(sample.Handle!=player.Handle||!ReferenceEquals(sample.Source,player.Actions)){sample.Handle=player.Handle;sample.Source=player.Actions;sample.Actions=player.Actions==null?[]:Silksong.Native.LocalControls.Actions(player.Actions);sample.Pressed=0;sample.HasState=false;sample.HasPosition=false;sample.NoInputSince=-1;sample.NoInputReported=false;sample.NoInputReports=0;sample.NextNoInputCheck=0;sample.NoInputContext="";sample.LastControl=sample.LastFsm=sample.LastAcquire=sample.LastRelease="";sample.ControlReports=0;}uint pressed=0;for(int i=0;i<sample.Actions.Length;i++)if(sample.Actions[i].IsPressed)pressed|=1u<<i;uint changed=pressed^sample.Pressed;for(int i=0;i<sample.Actions.Length;i++)if((changed&(1u<<i))!=0)Record("action",Silksong.Native.LocalControls.Labels[i]+((pressed&(1u<<i))!=0?" pressed":" released"),player.Index+1);sample.Pressed=pressed;int flags=(player.Requested?1:0)|(player.Ready?2:0)|(current?4:0)|(player.Connected?8:0)|(player.Down?16:0)|(player.Suspended?32:0)|(player.WaitingForExit?64:0)|((player.Actions?.Enabled??false)?128:0);if(current&&player.Hero){var state=player.Hero.cState;flags|=(state.onGround?256:0)|(state.dead?512:0)|(state.hazardDeath?1024:0)|(state.transitioning?2048:0)|(player.Data.atBench?4096:0)|(session.Rescue.IsGhost(player)?8192:0)|(player.Hero.controlReqlinquished?16384:0)|(state.swimming?32768:0)|(player.Hero.acceptingInput?65536:0)|(player.AcceptingInput?131072:0)|(state.isInCutsceneMovement?262144:0)|(player.Hero.IsBlocked(GlobalEnums.HeroLockStates.ControlLock)?524288:0);}int health=player.Data?.health??-1,silk=player.Data?.silk??-1;string crest=player.Data?.CurrentCrestID??"";int stateNumber=current&&player.Hero ?(int)player.Hero.hero_state:-1;int blockers=current&&player.Hero ?InputBlockers.Get(player.Hero)?.Count??0:-1;if(!sample.HasState||sample.Flags!=flags||sample.Health!=health||sample.Silk!=silk||sample.Crest!=crest||sample.ActorState!=stateNumber||sample.Blockers!=blockers){sample.HasState=true;sample.Flags=flags;sample.Health=health;sample.Silk=silk;sample.Crest=crest;sample.ActorState=stateNumber;sample.Blockers=blockers;Record("actor","generation="+player.Handle.Generation+" flags="+flags+" state="+stateNumber+" inputBlockers="+blockers+" health="+health+" silk="+silk+" crest="+crest,player.Index+1);}ObserveNoInput(session,player,sample,current,stateNumber);double now=clock.Elapsed.TotalSeconds;if(current&&player.Hero&&now>=sample.NextPosition){sample.NextPosition=now+0.25;var position=player.Hero.transform.position;if(!sample.HasPosition||(position-sample.Position).sqrMagnitude>.0625f){sample.HasPosition=true;sample.Position=position;Record("movement",position.x.ToString("0.00",CultureInfo.InvariantCulture)+","+position.y.ToString("0.00",CultureInfo.InvariantCulture),player.Index+1);}}}
 /// <summary>
 /// Leaving the watched condition resets the timer but not the report count, so each slot gets at
 /// most four reports per scene or slot change. For example, stuck from t=10, the first report
 /// comes at t≥13, and the next check is not before t+2. A new report also needs the weakness phase
 /// or the acquire/release context to differ from the last one. Slot 0 reads input acceptance and
 /// control version from the main handler and controller.
 /// </summary>
 void ObserveNoInput(Cyrorix.Silksong.Native.LocalSession session,Cyrorix.Silksong.Native.PlayerSlot player,ActorSample sample,bool current,int state){bool expected=current&&player.Ready&&session.Registry.Count>1&&state==(int)GlobalEnums.ActorStates.no_input&&session.Manager.GameState==GlobalEnums.GameState.PLAYING&&!session.Manager.isPaused&&!session.PanelOpen&&!session.Inventory.Opened;if(!expected){sample.NoInputSince=-1;sample.NoInputReported=false;return;}double now=clock.Elapsed.TotalSeconds;if(sample.NoInputSince<0){sample.NoInputSince=now;return;}if(sample.NoInputReports>=4||now-sample.NoInputSince<3||now<sample.NextNoInputCheck)return;sample.NextNoInputCheck=now+2;string context=Cyrorix.Silksong.Native.SharedWeakness.DiagnosticPhase(session)+"/"+sample.LastAcquire+"/"+sample.LastRelease;if(sample.NoInputReported&&sample.NoInputContext==context)return;sample.NoInputContext=context;sample.NoInputReported=true;sample.NoInputReports++;var hero=player.Hero!;List<string> blockers=new(4);foreach(object? blocker in InputBlockers.Get(hero)??[])if(blockers.Count==4)break;else blockers.Add(blocker?.GetType().FullName??"null");string line="NO_INPUT snapshot P"+(player.Index+1)+" scene="+SceneManager.GetActiveScene().name+" state="+hero.hero_state+" relinquished="+hero.controlReqlinquished+" heroAccept="+hero.acceptingInput+" handlerAccept="+(player.Index==0?session.Input.acceptingInput:player.AcceptingInput)+" controlVersion="+(player.Index==0?HeroController.ControlVersion:player.ControlVersion)+" blockers="+string.Join(",",blockers)+" transitioning="+hero.cState.transitioning+" dead="+hero.cState.dead+" cutscene="+hero.cState.isInCutsceneMovement+" controlLock="+hero.IsBlocked(GlobalEnums.HeroLockStates.ControlLock)+" "+AnimationState(hero)+" lastAcquire="+sample.LastAcquire+" lastRelease="+sample.LastRelease+" lastFsm="+sample.LastFsm+" lastControl="+sample.LastControl;Record("no-input-snapshot",line,player.Index+1);diagnosticLog?.LogWarning(line.Replace('\n',' ').Replace('\r',' '));ControlIncident(session,"no-input P"+(player.Index+1),OriginMachine());}
 /// <summary>
 /// Runs every 0.25 s unless forced. The journal opens lazily and continues from the last written
 /// sequence. Each pump appends up to 128 new entries, or 8192 when forced, and flushes every 2 s
 /// or when forced. Any exception disables disk writes for the rest of the object's life.
 /// </summary>
 void Pump(bool force){if(!Enabled||diskFailed||(!force&&clock.Elapsed.TotalSeconds<nextDisk))return;nextDisk=clock.Elapsed.TotalSeconds+.25;try{journal??=new TraceJournal(directory,8388608,written);journal.Append(buffer.After(journal.LastSequence,force?8192:128));written=journal.LastSequence;if(force||clock.Elapsed.TotalSeconds>=nextFlush){journal.Flush();nextFlush=clock.Elapsed.TotalSeconds+2;}}catch(Exception ex){diskFailed=true;LastError="Archivo: "+ex.GetBaseException().Message;CloseJournal();}}
 internal void FlushForReport()=>Pump(true);TraceJournal? journal;
 /// <summary>
 /// The journal is nulled even if disposing it throws.
 /// </summary>
 void CloseJournal(){try{journal?.Dispose();}catch(Exception ex){LastError="Cierre: "+ex.GetBaseException().Message;}finally{journal=null;}}
 /// <summary>
 /// The numbers and coverage text repeat limits hard-coded above, so they must be edited together
 /// with them.
 /// </summary>
 internal object Snapshot()=>new{enabled,utc=DateTime.UtcNow.ToString("O"),coverage="Control boundaries include executing FSM/state/action, pointer ownership and before/after; normal log mirrors 64 boundaries per body per scene plus world changes/30 s heartbeat. CONTROL_ROUTE records receiver decisions and body/scene provenance (32 changed decisions per FSM, bounded 256 machines); COOP_FSM covers weak states; up to four CONTROL_INCIDENT blocks per room include all actors, pending shared reactions and 32 recent control records regardless of that ordinary boundary budget. Mapped game action edges every LateUpdate; actor/resource state changes; position changes at up to 4 Hz; owned FSM state transitions; owned interaction/contact edges; selected menu/settings events; Unity warning/error/exception messages (duplicates coalesced for 2 s). Bounded history, not a complete replay or raw OS keyboard capture.",capacity=8192,characterBudget=2097152,droppedFromRecentHistory=buffer.Dropped,diskRotationBytes=8388608,diskFiles=2,actorFlagBits="1 requested; 2 ready; 4 current; 8 connected; 16 down; 32 suspended; 64 waiting exit; 128 actions enabled; 256 on ground; 512 dead; 1024 hazard death; 2048 transitioning; 4096 at bench; 8192 rescue; 16384 relinquished control; 32768 swimming; 65536 hero accepting input; 131072 input handler accepting input; 262144 cutscene movement; 524288 control lock",diskLastSequence=written,diskMissing=journal?.Missing,error=LastError,events=buffer.Snapshot()};
 /// <summary>
 /// "end" is recorded and forced to disk before disposed is set, because both Record and Pump
 /// ignore calls afterwards. A second call does nothing.
 /// </summary>
 public void Dispose(){if(disposed)return;Record("recording","end");Pump(true);disposed=true;config.SettingChanged-=SettingChanged;Application.logMessageReceived-=Message;CloseJournal();}
 /// <summary>
 /// Per-slot cache compared each frame to detect changes. -1 in ActorState, Blockers or
 /// NoInputSince means unknown or not currently timing.
 /// </summary>
 sealed class ActorSample{internal ActorHandle Handle;internal HeroActions? Source;internal uint Pressed;internal int Flags,Health,Silk,NoInputReports,ControlReports;internal double NextNoInputCheck;internal bool HasState,NoInputReported;internal Vector3 Position;internal bool HasPosition;internal double NextPosition;internal InControl.PlayerAction[] Actions=[];internal int ActorState=-1,Blockers=-1;internal string Crest="",LastControl="",LastFsm="",LastAcquire="",LastRelease="",NoInputContext="";internal double NoInputSince=-1;}
}
