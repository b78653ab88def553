/*
 * Tracks one scripted wake at a time: when the primary hero enters a known dream, shrine or
 * crest-return gate, it stores an Entry in `current`, and later calls advance that wake. Tick
 * moves the native wake FSM forward in stages: it finishes a captured scene-audio wait, sends the
 * stand-up edge once P1 is in position, drives the screen reveal through the SilkHeartReveal
 * policy, resumes a stalled rise, and finally removes leftover locks. TookControl records the
 * control version of the wake's lock, and ownership checks compare against it; RouteRelease marks
 * the closing footer as seen, which lets guests follow and allows lock recovery. Every entry point
 * first checks Matches, and Tick drops the entry once that check fails.
 */
using System;
using System.Linq;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native;

/// <summary>Tracks a native wake-up FSM at a memory or crest return gate. It
/// waits for the primary hero to reach the entrance point, reveals the screen,
/// and finishes the native hero unlock on P1's behalf.</summary>
internal sealed class SilkHeartWake
{
    /// <summary>
    /// Reads the gate's custom entry FSM through the FieldAccess helper; Entering uses it only when
    /// it sits on the gate's own object and is named "Wake Up".
    /// </summary>
    private static readonly FieldAccess.InstanceField<TransitionPoint, PlayMakerFSM> CustomEntry =
        FieldAccess.Instance<TransitionPoint, PlayMakerFSM>("customEntryFSM");
    /// <summary>
    /// Reads the gate the hero last entered the scene through; StepWakeAudio and ResumeWake compare
    /// it with the armed gate so they act only while P1 stands at that exact gate.
    /// </summary>
    private static readonly FieldAccess.InstanceField<HeroController, TransitionPoint> HeroGate =
        FieldAccess.Instance<HeroController, TransitionPoint>("<sceneEntryGate>k__BackingField");

    /// <summary>
    /// Used both to detect that the rise animation is playing and to pick the matching completion
    /// event in RiseSignal.
    /// </summary>
    private const string RiseClip = "Prostrate Rise Slow";
    /// <summary>
    /// The full input, control and position lock set; WakeUnlockMask releases this same combination
    /// as a whole at the wake's end.
    /// </summary>
    internal const HeroLockStates WakeLocks = HeroLockStates.InputBlocked
        | HeroLockStates.HeroNoControl
        | HeroLockStates.PositionBlocked;

    /// <summary>
    /// Per-wake state: the readonly identity fields are fixed at arming, and the remaining fields
    /// record progress, timers and one-shot flags across ticks.
    /// </summary>
    private sealed class Entry
    {
        internal readonly int Scene;
        internal readonly TransitionPoint Gate;
        internal readonly ActorPreparation Primary;
        internal readonly PlayMakerFSM Wake;
        internal readonly SceneLoad Load;
        internal readonly bool CrestReturn;
        internal readonly bool Needolin;
        /// <summary>
        /// The hero's lock state when the wake was armed; WakeUnlockMask keeps these locks, except
        /// for the whole three-lock release at the wake's end.
        /// </summary>
        internal readonly HeroLockStates InitialLocks;
        /// <summary>
        /// Set only for Memory_Needolin; GuestArrived ignores guests while it is null.
        /// </summary>
        internal NeedolinPartyArrival DreamParty;
        /// <summary>
        /// The three audio fields are set together in CaptureWakeAudio and cleared together in
        /// StepWakeAudio; a non-null AudioWait makes Tick route through StepWakeAudio.
        /// </summary>
        internal global::HutongGames.PlayMaker.Actions.WaitForSceneAudioSnapshotsApplied AudioAction;
        internal CustomSceneManager AudioScene;
        internal NeedolinWakeAudio AudioWait;
        internal FsmState WakeState, FadeState, RiseState;
        /// <summary>
        /// Seconds accumulated across ticks, each tick adding at most 0.1 so one long frame cannot
        /// satisfy a wait on its own.
        /// </summary>
        internal float PositionedFor, VisibleLockTime, ReleaseTime;
        /// <summary>
        /// Control version of the lock the wake FSM took for P1, recorded by TookControl; it stays
        /// null until then, so version checks fail until the wake has taken control.
        /// </summary>
        internal int? WakeLock;
        /// <summary>
        /// ReplayedWake and RiseResumed make each native edge be sent only once; the Diagnostic
        /// flags limit each deferred-state report to a single message.
        /// </summary>
        internal bool ReplayedWake, WakeDiagnostic, FooterSeen, ReleaseDiagnostic, RiseResumed, RiseDiagnostic;
        /// <summary>
        /// Capped at three in RecoverReleasedWake.
        /// </summary>
        internal int ReleaseAttempts;
        /// <summary>
        /// The allowInput argument of the last routed release, reused when recovery calls
        /// RegainControl.
        /// </summary>
        internal bool FooterAllowsInput;
        internal readonly SilkHeartReveal Policy = new SilkHeartReveal();
        internal readonly SilkHeartRise Rise = new SilkHeartRise();

        internal Entry(int scene, TransitionPoint gate, ActorPreparation primary,
            PlayMakerFSM wake, SceneLoad load, HeroLockStates initialLocks,
            bool crestReturn, bool needolin)
        {
            Scene = scene;
            Gate = gate;
            Primary = primary;
            Wake = wake;
            Load = load;
            InitialLocks = initialLocks;
            CrestReturn = crestReturn;
            Needolin = needolin;
        }
    }

    private readonly LocalSession s;
    /// <summary>
    /// The single armed wake, or null. Entering replaces it, and Tick or Reset clears it.
    /// </summary>
    private Entry current;
    /// <summary>
    /// Its Available and RuntimeCanRestore checks decide whether rise resumption and lock recovery
    /// may touch P1's hero.
    /// </summary>
    private readonly WeakRecoveryBackend controls = new WeakRecoveryBackend();

    internal SilkHeartWake(LocalSession session)
    {
        s = session;
    }

    /// <summary>
    /// All three names must match exactly; the scene list covers the three Silk Heart memories,
    /// Memory_Needolin and Belltown_Shrine.
    /// </summary>
    internal static bool IsWakeGate(string scene, string gate, string fsm)
    {
        return (scene == "Memory_Silk_Heart_BellBeast" || scene == "Memory_Silk_Heart_WardBoss"
                || scene == "Memory_Silk_Heart_LaceTower" || scene == "Memory_Needolin"
                || scene == "Belltown_Shrine")
            && gate == "door_wakeOnGround" && fsm == "Wake Up";
    }

    internal static bool IsCrestWakeGate(string scene, string gate)
    {
        return (scene == "Tut_04" || scene == "Tut_05") && gate == "door_memoryEnd";
    }

    internal void Entering(HeroController hero, TransitionPoint gate)
    {
        // Only the bound session's primary hero arms a wake, and a destroyed or null gate is
        // ignored.
        if (!s.Bound || hero != s.Primary.Hero || !gate) return;
        var active = SceneManager.GetActiveScene();
        bool crestReturn = IsCrestWakeGate(active.name, gate.name);
        // The gate must belong to the active scene, which rules out gates in another loaded scene.
        if (gate.gameObject.scene.handle != active.handle
            || (!crestReturn && !IsWakeGate(active.name, gate.name, "Wake Up"))) return;

        PlayMakerFSM wake = CustomEntry.Get(gate);
        // The stored FSM is rejected when it is missing, on another object, or differently named;
        // a component scan of the gate follows.
        if (!wake || wake.gameObject != gate.gameObject || wake.FsmName != "Wake Up")
        {
            wake = null;
            foreach (var fsm in gate.GetComponents<PlayMakerFSM>())
            {
                if (fsm.FsmName != "Wake Up") continue;
                // Two "Wake Up" machines on one gate are ambiguous, so nothing is armed.
                if (wake) return;
                wake = fsm;
            }
        }
        if (!wake) return;

        // Re-entering the same gate while its entry still matches keeps the progress already made
        // instead of re-arming.
        if (current != null && Matches(current, active.handle) && current.Gate == gate) return;

        SceneLoad load = s.Manager.LastSceneLoad;
        // Both Memory_Needolin and Belltown_Shrine take the Needolin path, which waits for the
        // FSM's own reveal states instead of replaying the position edge.
        bool needolin = active.name == "Memory_Needolin" || active.name == "Belltown_Shrine";
        // Require the scene load to identify that exact wake.
        if (needolin && (load == null || load.TargetSceneName != active.name
            || load.SceneLoadInfo.EntryGateName != gate.name)) return;
        // The hero's current lock state is captured as InitialLocks so that later recovery never
        // removes locks that existed before the wake.
        current = new Entry(active.handle, gate, new ActorPreparation(s, s.Primary), wake, load,
            hero.HeroLockState, crestReturn, needolin) {
            DreamParty = active.name == "Memory_Needolin" ? new NeedolinPartyArrival(s.Slots) : null
        };
        s.TryReportFlow(crestReturn ? "crest" : "memory-fade",
            "armed scene=" + active.name + " gate=" + gate.name + " wake=" + wake.FsmName);
    }

    internal void GuestArrived(PlayerSlot player, ActorPreparation identity)
    {
        var entry = current;
        if (entry == null || entry.DreamParty == null) return;
        var active = SceneManager.GetActiveScene();
        // The guest must be the player whose context is currently entered, with a current
        // identity, outside target selection and not in recovery.
        if (!Matches(entry, active.handle) || !identity.Current
            || !s.Context.CurrentIdentity || s.Context.IsTargetSelection
            || s.Context.Current != player || s.Recovery.Active(player)) return;

        // Nothing is reported when the party does not admit the player.
        if (!entry.DreamParty.Admit(player, out bool revived)) return;

        // Player numbers in the report are one-based, so slot index 0 is reported as player 1.
        s.TryReportFlow("needolin-party", string.Format(
            "entered Memory_Needolin generation={0} revived={1} masks={2}",
            player.Handle.Generation, revived, player.Data.health), player.Index + 1);
    }

    internal bool CaptureWakeAudio(global::HutongGames.PlayMaker.Actions.WaitForSceneAudioSnapshotsApplied action)
    {
        var entry = current;
        // Takes over only a non-crest wake whose scene load targeted this exact scene and gate,
        // and only an action of the wake FSM that NeedolinWakeAudio recognises.
        if (entry == null || entry.CrestReturn || entry.Load == null
            || !Matches(entry, SceneManager.GetActiveScene().handle)
            || entry.Load.TargetSceneName != entry.Gate.gameObject.scene.name
            || entry.Load.SceneLoadInfo.EntryGateName != entry.Gate.name
            || !entry.Wake || !ReferenceEquals(entry.Wake.Fsm, action.Fsm)
            || action.Fsm == null || action.State == null
            || !NeedolinWakeAudio.Matches(action.Fsm, action.State, action)) return false;
        var cameras = s.Manager.sm;
        // If the snapshots are already applied, false is returned and the action is not taken
        // over.
        if (!cameras || cameras.gameObject.scene.handle != entry.Scene
            || cameras.IsAudioSnapshotsApplied) return false;

        // From here on Tick calls StepWakeAudio until the wait completes or the captured state
        // goes stale.
        entry.AudioScene = cameras;
        entry.AudioAction = action;
        entry.AudioWait = new NeedolinWakeAudio();
        return true;
    }

    /// <summary>
    /// An entry stays valid only while this session is the active one, bound and accepting work,
    /// P1's identity is current, the scene handle is unchanged and, when a load was recorded, no
    /// newer load has replaced it. For example, a new scene load changes LastSceneLoad, so the next
    /// Tick clears current.
    /// </summary>
    private bool Matches(Entry entry, int scene)
        => ReferenceEquals(LocalSession.Active, s) && s.Bound && s.AcceptsNewWork
            && entry.Primary.Current
            && entry.Scene == scene && (entry.Load == null || ReferenceEquals(entry.Load, s.Manager.LastSceneLoad));

    /// <summary>True while an armed wake has not yet been revealed.</summary>
    internal bool HoldingGuests => current is { CrestReturn: false, Policy.Done: false }
        && Matches(current, SceneManager.GetActiveScene().handle);

    /// <summary>The single wake FSM, or the screen fader it coordinates. This
    /// is provenance only; it grants no game state.</summary>
    internal bool OwnsWorldFsm(Fsm fsm)
    {
        // An entry that no longer matches owns nothing.
        var entry = current;
        if (entry == null || !Matches(entry, SceneManager.GetActiveScene().handle)) return false;
        PlayMakerFSM fade = s.Manager.screenFader_fsm;
        var owner = fsm;
        // Walks up the Host chain, at most 64 levels, so sub-FSMs hosted by the wake or the fader
        // count as well; the fader only counts for a non-crest wake whose reveal is not yet done.
        for (int depth = 0; owner != null && depth < 64; depth++, owner = owner.Host)
        {
            if ((entry.Wake && ReferenceEquals(owner, entry.Wake.Fsm))
                || (!entry.CrestReturn && !entry.Policy.Done && fade && ReferenceEquals(owner, fade.Fsm)))
                return true;
        }
        return false;
    }

    internal Fsm WakeRoot(Fsm source)
    {
        var entry = current;
        // Returns the wake machine only when source runs within it, as judged by
        // SequenceNativeLocks.Within.
        return entry != null && entry.Wake && Matches(entry, SceneManager.GetActiveScene().handle)
            && SequenceNativeLocks.Within(source, entry.Wake.Fsm)
            ? entry.Wake.Fsm : null;
    }

    internal HeroController WakeHero(Fsm source)
        => WakeRoot(source) != null ? s.Primary.Hero : null;

    internal GameObject ActorTarget(Fsm source, GameObject target)
    {
        // Crest-return path: any player's hero object maps to P1's hero, and a child actor maps to
        // its counterpart under P1's hero.
        var crest = CrestReturn(source);
        if (crest != null && SameWakeVersion(crest))
        {
            var crestOwner = s.Resolve(target);
            if (crestOwner != null)
                return target == crestOwner.Hero.gameObject
                    ? s.Primary.Hero.gameObject
                    : ActorReferences.Counterpart(target, crestOwner.Hero, s.Primary.Hero);
        }
        // The wake path needs both a wake that owns source and a target that belongs to some
        // player; otherwise null.
        var hero = WakeHero(source);
        var targetOwner = hero != null ? s.Resolve(target) : null;
        if (targetOwner == null) return null;
        // While this FSM is running a HeroController method call, the target is always P1's native
        // hero.
        if (FsmOrigins.ExecutingAction is CallMethodProper { behaviour.Value: "HeroController" } call
            && call.Fsm == source) return hero.gameObject;
        // P1 is the native hero; other players' actors map onto it.
        return targetOwner.Index == 0 ? null
            : target == targetOwner.Hero.gameObject
                ? hero.gameObject
                : ActorReferences.Counterpart(target, targetOwner.Hero, hero);
    }

    private static bool CallsRegainControl(FsmStateAction action)
        => action is CallMethodProper { behaviour.Value: "HeroController",
            methodName.Value: "RegainControl" };

    /// <summary>
    /// The call counts as a release only while its "Regain Control" state is the machine's active
    /// state, not when another state runs the same action.
    /// </summary>
    internal static bool IsReleaseAction(FsmStateAction action)
        => CallsRegainControl(action) && action.State?.Name == "Regain Control"
            && action.Fsm?.ActiveState == action.State;

    internal static bool IsCrestFooter(string machine, string owner, string state, string method)
        => machine == "Control" && owner == "Crest Get Shrine"
            && state == "End 2" && method == "RegainControl";

    internal static bool IsCrestReturn(string machine, string owner, string state)
        => machine == "Control" && owner == "Crest Get Shrine"
            && (state == "Crest Return Anim" || state == "End 2");

    private Entry CrestReturn(Fsm source)
        => current != null && current.CrestReturn && current.WakeLock.HasValue
            && source.Owner && source.Owner.gameObject.scene.handle == current.Scene
            && IsCrestReturn(source.Name, source.GameObjectName, source.ActiveStateName)
            && Matches(current, SceneManager.GetActiveScene().handle) ? current : null;

    /// <summary>
    /// Matches a SendMessage action in the crest shrine's active End 2 state that names
    /// RegainControl, and returns the crest entry only if that entry still applies.
    /// </summary>
    private Entry CrestFooter(FsmStateAction action)
        => action is SendMessage { functionCall.FunctionName: { } method }
           && action.Fsm is { } machine && action.State is { } state
           && machine.ActiveState == state
           && IsCrestFooter(machine.Name, machine.GameObjectName, state.Name, method)
            ? CrestReturn(machine) : null;

    // Any participant can execute the shared footer. The locks live on P1's
    // body, so the release is routed back to P1.
    internal bool RouteRelease(HeroController receiver, FsmStateAction action, bool allowInput)
    {
        // Returns true when the receiver's own call should proceed, and false when the release is
        // performed here for P1 or is dropped.
        var crest = CrestFooter(action);
        var entry = current;
        // Actions unrelated to the armed wake, or to its crest footer, pass through unchanged.
        if (entry == null || (crest == null && (!IsReleaseAction(action)
            || !entry.Wake || !ReferenceEquals(entry.Wake.Fsm, action.Fsm)
            || WakeHero(action.Fsm) == null))) return true;
        // If P1 no longer holds the recorded lock version, the release is dropped rather than
        // clearing a newer lock.
        if (!OwnsWakeLock(entry)) return false;
        var primary = s.Primary.Hero;
        if (crest != null && !entry.FooterSeen)
            s.TryReportFlow("crest", "wake footer returned to the body that took the lock");
        // Recorded even when P1 is the receiver; FooterSeen enables guest following and recovery,
        // and it stops TookControl from recording later locks.
        entry.FooterSeen = true;
        entry.FooterAllowsInput = allowInput;
        if (receiver == primary) return true;
        // Ownership and identity are checked again inside P1's context before the release is
        // performed on P1's hero.
        using (s.Context.Enter(s.Primary))
        {
            if (entry.Primary.Current && s.Context.CurrentIdentity && OwnsWakeLock(entry))
            {
                s.TryReportFlow("entry-position", "routed the native wake release back to P1");
                primary.RegainControl(allowInput);
            }
        }
        return false;
    }

    /// <summary>
    /// Compares against the static HeroController.ControlVersion when P1, or no player, is the
    /// current context, and otherwise against P1's slot copy of the version.
    /// </summary>
    private bool SameWakeVersion(Entry entry)
        => entry.WakeLock.HasValue
            && entry.WakeLock == (ReferenceEquals(s.Context.Current ?? s.Primary, s.Primary)
                ? HeroController.ControlVersion : s.Primary.ControlVersion);

    /// <summary>
    /// Ownership ends as soon as P1 regains control or a newer lock changes the version.
    /// </summary>
    private bool OwnsWakeLock(Entry entry)
        => s.Primary.Hero.controlReqlinquished && SameWakeVersion(entry);

    /// <summary>True while P1's revealed wake, still holding its lock, is in
    /// one of its closing states with the screen visible.</summary>
    internal bool CompanionClock => current is { Policy.Visible: true } entry
        && Matches(entry, SceneManager.GetActiveScene().handle)
        && entry.Wake && SameWakeVersion(entry)
        && !(ScreenFaderState.Alpha > 0.08f)
        && entry.Wake.Fsm.ActiveStateName is "Get Up" or "Regain Control" or "End";

    /// <summary>
    /// Example: revealed with the lock owned but no footer, a visible time of 2.9 s gives false and
    /// 3.0 s gives true; without the lock or without the reveal, it is always false.
    /// </summary>
    internal static bool MayFollowGuests(bool revealed, bool ownsLock, bool footerSeen,
        float visibleLockTime)
        // If the footer never arrives, guests follow after three visible seconds
        // under the same lock.
        => revealed && ownsLock && (footerSeen || visibleLockTime >= 3f);

    internal bool FollowGuests
    {
        get
        {
            var entry = current;
            return entry != null && entry.Wake
                && Matches(entry, SceneManager.GetActiveScene().handle)
                && MayFollowGuests(entry.Policy.Visible, OwnsWakeLock(entry),
                    entry.FooterSeen, entry.VisibleLockTime);
        }
    }

    /// <summary>
    /// Returns true when it performed a native step this tick, and false when it waited, only
    /// reported, or did nothing.
    /// </summary>
    internal bool Tick(float delta)
    {
        var entry = current;
        if (entry == null) return false;
        var scene = SceneManager.GetActiveScene();
        // A stale entry is dropped on the first tick after it stops matching.
        if (!Matches(entry, scene.handle)) { current = null; return false; }

        // Crest returns are handled only through RouteRelease and ActorTarget, never by Tick.
        if (entry.CrestReturn) return false;

        var cameras = GameCameras.SilentInstance;
        // Waits during loading, pause, menus, the inventory, loss of focus, camera positioning and
        // any cinematic, and while any player context is entered.
        if (!s.RoomReady || !s.NativeIdentityCurrent || s.Context.Current != null
            || !s.Manager.HasFinishedEnteringScene || GameManager.IsWaitingForSceneReady
            || s.Manager.GameState != GameState.PLAYING || s.Manager.isPaused || s.PanelOpen
            || s.Inventory.Active || !Application.isFocused || CameraController.IsPositioningCamera
            || cameras && cameras.IsInCinematic
            || NativeCinematics.Any(s) || CinematicRestoration.AnyActive(s)) return false;

        var fader = s.Manager.screenFader_fsm;
        var machine = entry.Wake ? entry.Wake.Fsm : null;
        if (entry.Wake && entry.Wake.isActiveAndEnabled && machine != null)
        {
            // A captured audio wait takes priority over every other wake step.
            if (entry.AudioWait != null) return StepWakeAudio(entry, machine, cameras, delta);
            if (entry.Needolin)
            {
                // The screen fade is native and concurrent with the wake hold.
                // Do not go on until the wake FSM has reached one of its
                // reveal states or finished.
                if (!entry.Policy.Done
                    && machine.ActiveStateName is not ("Fade Up" or "Get Up Wait" or "Get Up"
                        or "Regain Control" or "Save?" or "End")
                    && !machine.Finished) return false;
            }
            else if (ResumeWake(entry, machine, delta))
            {
                return true;
            }
        }

        if (entry.Policy.Done)
        {
            // After the reveal, a non-Needolin wake first tries to finish a stalled rise; only
            // when that does not act does lock recovery run.
            if (!entry.Needolin && machine != null && entry.Wake
                && entry.Wake.isActiveAndEnabled && ResumeRise(entry, machine, delta)) return true;
            return RecoverReleasedWake(entry, machine, delta);
        }

        float alpha = ScreenFaderState.Alpha;
        var wakeState = machine?.ActiveState;
        var fadeState = fader && fader.isActiveAndEnabled ? fader.Fsm.ActiveState : null;
        // True when either FSM changed state since the previous tick; the current states are
        // stored for the next comparison.
        bool progressed = !ReferenceEquals(entry.WakeState, wakeState)
            || !ReferenceEquals(entry.FadeState, fadeState);
        entry.WakeState = wakeState;
        entry.FadeState = fadeState;
        // The last argument is true only when both the wake and the fader machines currently have
        // an active state.
        var action = entry.Policy.Advance(delta, alpha, progressed, wakeState != null && fadeState != null);
        if (action == SilkHeartReveal.Action.None) return false;
        string observed = "scene=" + scene.name + " alpha=" + alpha.ToString("F3")
            + " wake=" + wakeState?.Name + " fader=" + fadeState?.Name;
        // Revealed and Exhausted are only reported; the tick returns false without further action.
        if (action == SilkHeartReveal.Action.Revealed)
        {
            s.TryReportFlow("memory-fade", "revealed " + observed);
            return false;
        }
        if (action == SilkHeartReveal.Action.Exhausted)
        {
            s.TryReportFlow("memory-fade", "still covered after native reveal requests " + observed);
            return false;
        }

        using (s.Context.Enter(s.Primary))
        {
            // Re-checked inside P1's context, including that the fader is still the manager's
            // current one.
            if (!Matches(entry, SceneManager.GetActiveScene().handle)
                || !fader
                || !ReferenceEquals(fader, s.Manager.screenFader_fsm)
                || !s.NativeIdentityCurrent || !s.Context.CurrentIdentity) return false;
            s.TryReportFlow("memory-fade", action + " " + observed);
            try
            {
                // NativeFade uses the game's own scene fade-in; any other action fades from the
                // current colour to clear over 0.35 seconds.
                if (action == SilkHeartReveal.Action.NativeFade)
                {
                    s.Manager.FadeSceneIn();
                }
                else ScreenFaderUtils.Fade(ScreenFaderUtils.GetColour(), Color.clear, 0.35f);
            }
            catch (Exception ex)
            {
                // A failure is only reported, and the tick still counts as acted.
                s.TryReportFlow("memory-fade", "reveal failed: " + ex.GetBaseException().Message);
            }
            return true;
        }
    }

    private bool StepWakeAudio(Entry entry, Fsm machine, GameCameras cameras, float delta)
    {
        var action = entry.AudioAction;
        var audioScene = entry.AudioScene;
        var state = machine.ActiveState;
        // When the captured action finished or no longer matches the active state, the capture is
        // dropped and later ticks take the normal path.
        if (action == null || state == null || !audioScene || !ReferenceEquals(s.Manager.sm, audioScene)
            || action.Finished || !NeedolinWakeAudio.Matches(machine, state, action))
        {
            entry.AudioWait = null;
            entry.AudioAction = null;
            entry.AudioScene = null;
            return false;
        }

        var primary = s.Primary;
        // Waits until P1 holds the wake lock, stands in position at the armed gate, and no FSM is
        // currently executing.
        if (!OwnsWakeLock(entry) || !primary.Hero.isHeroInPosition
            || HeroGate.Get(primary.Hero) != entry.Gate || FsmExecutionStack.StackCount != 0) return false;
        using (s.Context.Enter(primary))
        {
            if (!Matches(entry, SceneManager.GetActiveScene().handle)
                || !s.NativeIdentityCurrent || !s.Context.CurrentIdentity
                || s.Context.IsTargetSelection
                || s.Context.Current != primary || !OwnsWakeLock(entry)
                || !ReferenceEquals(s.Manager.sm, audioScene)
                || audioScene.gameObject.scene.handle != entry.Scene
                || HeroGate.Get(primary.Hero) != entry.Gate
                || !NeedolinWakeAudio.Matches(machine, state, action)) return false;

            var positioningCamera = cameras ? cameras.cameraController : null;
            // Advance receives whether the snapshots are applied and whether a camera controller
            // exists to reposition.
            var result = entry.AudioWait.Advance(
                delta, audioScene.IsAudioSnapshotsApplied, positioningCamera != null);
            if (result == NeedolinWakeAudio.Action.None) return false;
            if (result == NeedolinWakeAudio.Action.PositionCamera)
            {
                s.TryReportFlow("scene-audio",
                    "repositioning native camera to deliver the scene audio notification");
                try
                {
                    // Instant repositioning is tried once per PositionCamera result, and a failure
                    // is only reported.
                    positioningCamera.PositionToHeroInstant(true);
                }
                catch (Exception exception)
                {
                    s.TryReportFlow("scene-audio",
                        "native camera positioning failed: " + exception.GetBaseException().Message);
                }
                return true;
            }

            // Cleared before completion, so Tick stops routing here whatever the completion does.
            entry.AudioWait = null;
            entry.AudioAction = null;
            entry.AudioScene = null;
            s.TryReportFlow("scene-audio",
                "continuing native wake scene=" + audioScene.gameObject.scene.name
                + " audioReady=" + audioScene.IsAudioSnapshotsApplied + " state=" + state.Name);
            try
            {
                using (FsmOrigins.Enter(state, action, "wake-audio"))
                {
                    // The action's configured event is sent locally first; Finish then runs only
                    // if the machine is still in the same state, since the event may already have
                    // moved it on.
                    if (!FsmEvent.IsNullOrEmpty(action.SendEvent))
                        SceneEntryWaits.SendLocal(machine, action.SendEvent);
                    if (Matches(entry, SceneManager.GetActiveScene().handle)
                        && ReferenceEquals(machine.ActiveState, state)) action.Finish();
                }
            }
            catch (Exception exception)
            {
                s.TryReportFlow("scene-audio",
                    "wake audio completion failed: " + exception.GetBaseException().Message);
            }
            return true;
        }
    }

    internal void TookControl(Fsm source, PlayerSlot player, int before, int version, bool wasFree)
    {
        var entry = current;
        // Only a lock taken for P1 by the wake FSM before the footer is recorded;
        // SequenceControlRecovery.Acquired decides from whether control was free and whether the
        // previous version equals the one already recorded.
        if (entry != null && ReferenceEquals(player, s.Primary)
            && entry.Primary.Current && entry.Wake && ReferenceEquals(entry.Wake.Fsm, source)
            && !entry.FooterSeen && SequenceControlRecovery.Acquired(
                wasFree, entry.WakeLock == before, before, version))
            entry.WakeLock = version;
    }

    private bool RecoverReleasedWake(Entry entry, Fsm machine, float delta)
    {
        // Re-evaluated after each native call, since removing locks or regaining control can
        // change the control version.
        bool Current() => Matches(entry, SceneManager.GetActiveScene().handle)
            && s.Context.CurrentIdentity
            && HeroController.ControlVersion == entry.WakeLock;
        // Requires a revealed wake, an owned lock, and a finite positive delta; a zero or
        // non-finite delta changes no timer.
        if (!entry.Policy.Visible || !OwnsWakeLock(entry) || !PartyMath.Finite(delta) || delta <= 0)
            return false;
        // Visible time builds up even before the footer arrives, which feeds the three-second rule
        // in MayFollowGuests.
        entry.VisibleLockTime += Math.Min(delta, 0.1f);
        bool ended = machine?.Finished ?? false;
        // At most three attempts, and only after the footer was seen or the wake FSM finished.
        if (entry.ReleaseAttempts >= 3 || machine == null || (!entry.FooterSeen && !ended)) return false;
        entry.ReleaseTime += Math.Min(delta, 0.1f);
        // The first attempt waits 0.5 s and later ones wait 1.5 s; at 0.1 s or more per tick, the
        // first attempt comes on the fifth tick.
        if (entry.ReleaseTime < (entry.ReleaseAttempts == 0 ? 0.5f : 1.5f) || FsmExecutionStack.StackCount != 0
            || ScreenFaderState.Alpha > 0.08f) return false;
        var primary = s.Primary;
        var hero = primary.Hero;
        var pending = SequenceNativeLocks.Pending(hero);
        var owned = SequenceNativeLocks.Owned(s, primary, machine);
        var foreign = SequenceNativeLocks.Foreign(s, primary, machine);
        // The mask is computed from the entry locks, the current locks, and the pending, owned and
        // foreign lock sets for P1 and this machine.
        var remove = WakeUnlockMask(entry.InitialLocks, hero.HeroLockState, pending, owned,
            foreign, entry.FooterSeen, ended, machine.ActiveStateName == "End");
        // When the backend cannot restore this mask, recovery waits, and the lock details are
        // reported once.
        if (!controls.Available(primary) || !WeakRecoveryBackend.RuntimeCanRestore(primary, remove))
        {
            if (!entry.ReleaseDiagnostic)
            {
                entry.ReleaseDiagnostic = true;
                s.TryReportFlow("entry-position", string.Format(
                    "wake release deferred state={0} locks={1} pending={2} owned={3} foreign={4} entryLocks={5} cutscene={6}",
                    machine.ActiveStateName, hero.HeroLockState, pending, owned,
                    foreign, entry.InitialLocks, hero.cState.isInCutsceneMovement));
            }
            return false;
        }

        using (s.Context.Enter(primary))
        {
            if (!Matches(entry, SceneManager.GetActiveScene().handle) || !s.Context.CurrentIdentity
                || !OwnsWakeLock(entry)) return false;
            // The attempt is counted and the timer reset before acting, so a throwing attempt
            // still uses one of the three.
            entry.ReleaseAttempts++;
            entry.ReleaseTime = 0;
            s.TryReportFlow("entry-position", string.Format(
                "finishing P1's wake release; clearing={0} pending={1}", remove, pending));
            try
            {
                if (remove != 0) hero.RemoveLockStates(remove);
                if (Current() && hero.controlReqlinquished)
                    hero.RegainControl(!entry.FooterSeen || entry.FooterAllowsInput);
                if (Current()) s.TryReportFlow("entry-position", string.Format(
                    "wake recovery result input={0} relinquished={1} locks={2}",
                    hero.acceptingInput, hero.controlReqlinquished, hero.HeroLockState));
            }
            catch (Exception ex)
            {
                s.TryReportFlow("entry-position", "wake release failed: "
                    + ex.GetBaseException().Message);
            }
            return true;
        }
    }

    /// <summary>Consume only locks acquired during the wake and not held at
    /// entry or by another sequence. At the wake's end, a full pending
    /// input, control and position lock is released as a whole.</summary>
    internal static HeroLockStates WakeUnlockMask(HeroLockStates initial, HeroLockStates current,
        HeroLockStates pending, HeroLockStates owned, HeroLockStates foreign, bool footer,
        bool ended, bool atWakeEnd = false)
    {
        // Nothing is released before the footer or the end of the wake.
        if (!footer && !ended) return 0;
        // With the footer, HeroNoControl is added when it is pending and was not held at entry.
        var added = footer ? pending & HeroLockStates.HeroNoControl & ~initial : 0;
        // Owned locks are taken from the current state once the wake has ended, and from the
        // pending locks before that.
        var owns = owned & (ended ? current : pending);
        // At the End state with the footer, all three locks are released together when all three
        // are pending.
        var ownedEnd = footer && atWakeEnd && (pending & (HeroLockStates.InputBlocked
            | HeroLockStates.HeroNoControl | HeroLockStates.PositionBlocked))
            == (HeroLockStates.InputBlocked | HeroLockStates.HeroNoControl
                | HeroLockStates.PositionBlocked) ? (HeroLockStates.InputBlocked
                | HeroLockStates.HeroNoControl | HeroLockStates.PositionBlocked) : 0;
        // Example: with initial InputBlocked, current InputBlocked|HeroNoControl, pending
        // HeroNoControl, nothing owned or foreign, and footer only, added is HeroNoControl and the
        // result is HeroNoControl. Foreign locks and locks absent from current are always
        // excluded.
        return (owns & ~initial | added | ownedEnd) & current & ~foreign;
    }

    /// <summary>Finish the stalled rise by sending its unique native
    /// completion edge. Never request RegainControl manually, which would add a
    /// second release path on top of the shared wake FSM.</summary>
    private bool ResumeRise(Entry entry, Fsm machine, float delta)
    {
        var state = machine.ActiveState;
        var primary = s.Primary;
        // Acts only once per wake, in "Get Up", with the screen visible, the lock owned, and P1 in
        // position and not dying, respawning, transitioning or waiting to exit.
        if (!entry.Policy.Visible || entry.RiseResumed
            || state?.Name != "Get Up" || !OwnsWakeLock(entry)
            || ScreenFaderState.Alpha > 0.08f
            || !controls.Available(primary) || !primary.Hero.isHeroInPosition
            || primary.WaitingForExit
            || primary.Hero.cState.hazardDeath || primary.Hero.cState.hazardRespawning
            || primary.Hero.cState.transitioning) return false;
        // A new "Get Up" state instance restarts stall tracking.
        if (!ReferenceEquals(entry.RiseState, state))
        {
            entry.RiseState = state;
            entry.Rise.Reset();
        }

        var animator = primary.Hero.GetComponent<tk2dSpriteAnimator>();
        var clip = animator ? animator.CurrentClip : null;
        bool playing = clip?.name == RiseClip;
        var riseClip = playing ? clip : animator ? animator.GetClipByName(RiseClip) : null;
        // Clip length in seconds is frames divided by fps, for example 12 frames at 24 fps gives
        // 0.5; it is 0 when the clip is missing or fps is not positive.
        float duration = riseClip is { fps: > 0 } ? (riseClip.frames?.Length ?? 0) / riseClip.fps : 0f;
        // The frame is -1 when the rise clip is not the one playing.
        int frame = playing ? animator.CurrentFrame : -1;
        if (!entry.Rise.Stalled(delta, frame, duration) || FsmExecutionStack.StackCount != 0) return false;
        var signal = RiseSignal(machine, state);
        if (signal == null)
        {
            if (!entry.RiseDiagnostic)
            {
                entry.RiseDiagnostic = true;
                // The report lists the state's transitions as event->target so the missing edge
                // can be seen.
                s.TryReportFlow("entry-position", "wake rise stalled without a verified closing edge: "
                    + string.Join(",", Array.ConvertAll(state.Transitions ?? Array.Empty<FsmTransition>(),
                        edge => (edge?.FsmEvent?.Name) + "->" + edge?.ToState)));
            }
            return false;
        }

        using (s.Context.Enter(primary))
        {
            if (!Matches(entry, SceneManager.GetActiveScene().handle)
                || machine.ActiveState != state || !OwnsWakeLock(entry)
                || !s.NativeIdentityCurrent || !s.Context.CurrentIdentity) return false;
            // Set before sending, so a throwing send is never retried.
            entry.RiseResumed = true;
            s.TryReportFlow("entry-position", $"resumed stalled wake rise event={signal.Name} clip={clip?.name} frame={frame} scale={Time.timeScale:F3}");
            try { SceneEntryWaits.SendLocal(machine, signal); }
            catch (Exception ex) { s.TryReportFlow("entry-position", "wake rise callback failed: " + ex.GetBaseException().Message); }
            return true;
        }
    }

    /// <summary>The rise state either plays the rise clip with a completion
    /// event, or leaves through a single or FINISHED edge into a state that
    /// calls RegainControl. Returns that edge's event when it is local.</summary>
    internal static FsmEvent RiseSignal(Fsm machine, FsmState state)
    {
        // Only the active "Get Up" state is considered.
        if (machine.ActiveState != state || state.Name != "Get Up") return null;

        // Prefer the played rise animation's completion event; it must be unique.
        FsmEvent dispatch = null;
        // Collects completion events from enabled actions that play the rise clip; two different
        // events make the state ambiguous and yield null.
        foreach (var action in state.Actions ?? Array.Empty<FsmStateAction>())
        {
            if (!action.Enabled) continue;
            var e = action switch
            {
                Tk2dPlayAnimationWait play when play.ClipName?.Value == RiseClip => play.AnimationCompleteEvent,
                Tk2dPlayAnimationWaitV2 play when play.ClipName?.Value == RiseClip => play.AnimationCompleteEvent,
                Tk2dPlayAnimationWithEvents play when play.clipName?.Value == RiseClip => play.animationCompleteEvent,
                Tk2dPlayAnimationWithEventsV2 play when play.clipName?.Value == RiseClip => play.animationCompleteEvent,
                Tk2dPlayAnimationWithEventsV3 play when play.clipName?.Value == RiseClip => play.animationCompleteEvent,
                _ => null
            };
            if (!FsmEvent.IsNullOrEmpty(e))
            {
                if (dispatch != null && dispatch != e) return null;
                dispatch = e;
            }
        }
        if (dispatch != null)
        {
            // The event is accepted only if SceneEntryWaits confirms a local edge from this state.
            return SceneEntryWaits.LocalEdge(machine, state, dispatch) ? dispatch : null;
        }

        // Otherwise verify the exit reaches a real RegainControl.
        var edges = state.Transitions ?? Array.Empty<FsmTransition>();
        // With a single transition its event is used; with several, only FINISHED. The target must
        // be "Regain Control", and that state must contain a RegainControl call.
        foreach (var edge in edges)
        {
            var e = edge?.FsmEvent;
            if (e == null || (edges.Length != 1 && e.Name != "FINISHED")) continue;
            if (edge.ToState == "Regain Control" && SceneEntryWaits.LocalEdge(machine, state, e)
                && Array.Exists(machine.States, footer => footer?.Name == edge.ToState
                    && Array.Exists(footer.Actions ?? Array.Empty<FsmStateAction>(), CallsRegainControl)))
                return e;
        }
        return null;
    }

    /// <summary>Send the native FSM's wake edge once P1 has stood at the
    /// entry gate in position for a short while.</summary>
    private bool ResumeWake(Entry entry, Fsm machine, float delta)
    {
        var primary = s.Primary;
        var state = machine.ActiveState;
        // Any failing condition resets the timer, so P1 must stay in position without
        // interruption.
        if (entry.ReplayedWake || state?.Name != "Wait for hero in position"
            || !primary.Hero.controlReqlinquished || entry.WakeLock != primary.ControlVersion
            || !primary.Hero.isHeroInPosition
            || !ReferenceEquals(entry.Gate, HeroGate.Get(primary.Hero))
            || s.EntryWaits.OwnsWait(state) || FsmExecutionStack.StackCount != 0)
        { entry.PositionedFor = 0; return false; }
        entry.PositionedFor += Math.Min(delta, 0.1f);
        // Example: at 0.1 s per tick, the edge is sent on the fourth consecutive positioned tick.
        if (entry.PositionedFor < 0.4f) return false;

        // SceneEntryWaits picks the edge to send; null means no unique local transition was found.
        var signal = SceneEntryWaits.WakeSignal(machine, state);
        if (signal == null)
        {
            if (!entry.WakeDiagnostic)
            {
                entry.WakeDiagnostic = true;
                s.TryReportFlow("entry-position", "wake still waiting; no unique local transition ("
                    + string.Join(",", Array.ConvertAll(state.Transitions ?? Array.Empty<FsmTransition>(),
                        edge => edge?.FsmEvent?.Name + "->" + edge?.ToState)) + ")");
            }
            return false;
        }
        using (s.Context.Enter(primary))
        {
            // The version is checked against the static control version because P1's context is
            // entered at this point.
            if (!Matches(entry, SceneManager.GetActiveScene().handle)
                || !ReferenceEquals(machine.ActiveState, state)
                || entry.WakeLock != HeroController.ControlVersion
                || !s.NativeIdentityCurrent || !s.Context.CurrentIdentity) return false;
            // Marked before sending, so the wake edge is replayed at most once even if the send
            // throws.
            entry.ReplayedWake = true;
            s.TryReportFlow("entry-position", "resumed wake after primary's native position; event=" + signal.Name);
            try { SceneEntryWaits.SendLocal(machine, signal); }
            catch (Exception ex)
            {
                s.TryReportFlow("entry-position", "wake callback failed: " + ex.GetBaseException().Message);
            }
            return true;
        }
    }

    /// <summary>
    /// Drops the armed wake; later ticks and queries see nothing armed until Entering arms a new
    /// one.
    /// </summary>
    internal void Reset() => current = null;
}
