/*
 * Replays the scene manager's pending camera callback once after a level load, so that the scene's
 * audio snapshots get applied for the primary player. Tick takes the active scene and a frame
 * delta. It tracks one scene manager, scene load and room handle at a time, and resets whenever
 * any of them changes. Settle time builds up only while Ready holds. PendingCallback then finds
 * the manager's own closure in the camera controller's PositionedAtHero delegate, and Tick invokes
 * it inside the primary's context lease. Report logs the resulting actor and environment snapshot
 * names.
 */
using System.Reflection;
using HutongGames.PlayMaker;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native;

/// Applies the scene audio of a freshly loaded level for the primary player. Once the scene, primary,
/// session and camera have settled, the scene manager's pending camera callback is invoked at most once
/// under the native context, and the resulting snapshot state is reported.
internal sealed class SceneAudioArrival
{
    /// <summary>
    /// Nested non-public type of CustomSceneManager whose instances carry their owning manager,
    /// read through OwnerField, which is how a callback is tied to one specific manager.
    /// </summary>
    private static readonly System.Type CallbackType = typeof(CustomSceneManager)
        .GetNestedType("<>c__DisplayClass103_0",
            BindingFlags.NonPublic);
    private static readonly FieldInfo OwnerField = FieldAccess.Field(CallbackType, "<>4__this");
    private static readonly MethodInfo PositionCallback = CallbackType.GetMethod("<Start>b__0",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    internal static readonly MethodInfo ActorSnapshotCallback = CallbackType.GetMethod("<Start>b__1",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly FieldAccess.InstanceField<CameraController, System.Action> Positioned =
        FieldAccess.Instance<CameraController, System.Action>("PositionedAtHero");
    private static readonly FieldAccess.InstanceField<CustomSceneManager, AudioMixerSnapshot> ActorSnapshot =
        FieldAccess.Instance<CustomSceneManager, AudioMixerSnapshot>("actorSnapshot");
    private static readonly FieldAccess.InstanceField<CustomSceneManager, AudioMixerSnapshot> EnvironmentSnapshot =
        FieldAccess.Instance<CustomSceneManager, AudioMixerSnapshot>("enviroSnapshot");
    /// <summary>
    /// Static flag on AudioManager, read only for the Report log line.
    /// </summary>
    private static readonly FieldAccess.StaticField<bool> ActorsWaiting =
        FieldAccess.Static<bool>(typeof(AudioManager), "waitingToUnpause");

    private readonly LocalSession session;
    /// <summary>
    /// The audio, load and room fields identify the tracked transition; if any of them changes in
    /// Tick, tracking starts over.
    /// </summary>
    private CustomSceneManager audio;
    private SceneLoad load;
    private ActorPreparation primary;
    private int room;
    /// <summary>
    /// Seconds of ready time, each frame capped at 0.1 s, reset to zero whenever Ready fails, the
    /// delta is unusable or a cinematic is active.
    /// </summary>
    private float settled;
    /// <summary>
    /// attempted stops further callback attempts for this transition; reported stops repeated
    /// reports while the snapshots stay applied.
    /// </summary>
    private bool attempted;
    private bool reported;
    internal SceneAudioArrival(LocalSession session) { this.session = session; }

    /// Returns the single pending camera closure that belongs to the given scene manager, or null when
    /// there is none or more than one.
    internal static System.Action PendingCallback(System.Action subscribers, CustomSceneManager owner)
    {
        System.Action pending = null;
        if (subscribers == null) return null;
        // A subscriber counts only if its method is PositionCallback and its closure's owner is
        // the given manager; two matching closures give null rather than a pick, so the callback
        // never runs ambiguously.
        foreach (System.Delegate invocation in subscribers.GetInvocationList())
        {
            if (!PositionCallback.Equals(invocation.Method) || CallbackOwner(invocation.Target) != owner) continue;
            if (pending != null) return null;
            pending = (System.Action)invocation;
        }
        return pending;
    }
    private static CustomSceneManager CallbackOwner(object target)
    {
        // Any target that is not exactly the closure type, including null, yields null, so
        // unrelated delegates never match.
        return target?.GetType() == CallbackType ? (CustomSceneManager)OwnerField.GetValue(target) : null;
    }

    internal bool Tick(UnityEngine.SceneManagement.Scene scene, float delta)
    {
        var manager = session.Manager;
        var audioManager = manager.sm;
        var load = manager.LastSceneLoad;
        // Drops tracking when the manager is missing or lives in another scene, the scene is not
        // the session's room, or the last load targeted a different scene name.
        if (!audioManager || audioManager.gameObject.scene.handle != scene.handle || scene.handle != session.RoomHandle
            || load == null || load.TargetSceneName != scene.name) { Reset(); return false; }
        if (this.audio != audioManager || this.load != load || room != scene.handle)
        {
            Reset();
            this.audio = audioManager;
            this.load = load;
            room = scene.handle;
            // Fresh ActorPreparation for the primary, whose Current is checked in Ready and again
            // inside the lease.
            primary = new ActorPreparation(session, session.Primary);
        }
        // Once the applied snapshots have been reported there is nothing left to do for this scene.
        if (reported && audioManager.IsAudioSnapshotsApplied) return false;
        // A zero, negative or non-finite delta is treated like an unsettled frame and restarts the
        // settle timer.
        if (!Ready(scene, audioManager, load) || !PartyMath.Finite(delta) || delta <= 0f) { settled = 0; return false; }
        // If the snapshots were applied without this class, it reports once and never invokes the
        // callback.
        if (audioManager.IsAudioSnapshotsApplied)
        {
            reported = true;
            Report(audioManager, scene.name, "ready");
            return false;
        }
        if (attempted) return false;

        const float MinimumSettle = 0.25f;
        const float RetryWindow = 0.75f;
        // Capping each frame at 0.1 s keeps a single long hitch from satisfying the settle time;
        // with 0.4 s frames, three frames are needed (0.1, 0.2, 0.3) to pass 0.25.
        settled += System.Math.Min(delta, 0.1f);
        if (settled < MinimumSettle) return false;
        var cameras = GameCameras.SilentInstance;
        var camera = cameras ? cameras.cameraController : null;
        if (!camera || cameras.IsInCinematic || NativeCinematics.Any(session)
            || CinematicRestoration.AnyActive(session)) { settled = 0; return false; }
        var pending = PendingCallback(Positioned.Get(camera), audioManager);
        if (pending == null)
        {
            // Between 0.25 and 0.75 settled seconds, a missing callback is simply looked for again
            // on the next tick.
            if (settled < RetryWindow) return false;
            // No owned callback appeared in time; report it once and stop trying for this scene.
            attempted = true;
            Report(audioManager, scene.name, "no unique pending camera callback");
            return false;
        }
        if (!Ready(scene, audioManager, load) || audioManager.IsAudioSnapshotsApplied) return false;

        // The lease enters the primary's context until Tick returns; if the checks after it fail,
        // attempted stays false and a later tick retries.
        using var lease = session.Context.Enter(session.Primary, false);
        if (!session.Context.CurrentIdentity || session.Context.IsTargetSelection || !session.NativeIdentityCurrent
            || !primary.Current || SceneManager.GetActiveScene().handle != room) return false;
        // Set before invoking, so a callback that throws is not run a second time.
        attempted = true;
        try
        {
            pending();
            // Reports only if the callback left the same manager and room in place; reported
            // becomes true only when snapshots ended up applied.
            if (session.Manager.sm == audioManager && SceneManager.GetActiveScene().handle == room && audioManager)
            {
                reported = audioManager.IsAudioSnapshotsApplied;
                Report(audioManager, scene.name, reported ? "restored" : "callback ended without audio readiness");
            }
        }
        catch (System.Exception error)
        {
            session.TryReportFlow("scene-audio", $"{scene.name} native callback failed: {error.GetBaseException().Message}", 1);
        }
        // True means the callback was invoked, even if it threw.
        return true;
    }

    /// The primary, session, game state and camera are settled, and the scene, scene manager and
    /// scene load are still the ones being tracked.
    private bool Ready(UnityEngine.SceneManagement.Scene scene, CustomSceneManager current, SceneLoad currentLoad)
    {
        // Tick zeroes the settle time whenever this fails, so the 0.25 s minimum counts only
        // uninterrupted ready frames.
        return LocalSession.Active == session && session.RoomReady && primary.Current
            && session.Primary.Hero.isHeroInPosition && !session.Primary.Hero.cState.dead
            && !session.Primary.Hero.cState.transitioning
            && session.NativeIdentityCurrent && session.Context.Current == null
            && !session.Context.IsTargetSelection && session.Manager.GameState == GlobalEnums.GameState.PLAYING
            && !session.Manager.isPaused && !session.PanelOpen && !GameManager.IsWaitingForSceneReady
            && !CameraController.IsPositioningCamera
            && Application.isFocused
            && FsmExecutionStack.StackCount == 0
            && SceneManager.GetActiveScene().handle == scene.handle && session.Manager.sm == current
            && session.Manager.LastSceneLoad == currentLoad;
    }

    private void Report(CustomSceneManager owner, string scene, string result)
    {
        // A missing snapshot is logged as "-".
        AudioMixerSnapshot actor = ActorSnapshot.Get(owner), environment = EnvironmentSnapshot.Get(owner);
        session.TryReportFlow("scene-audio",
            $"scene={scene} {result} actor={(actor ? actor.name : "-")} environment={(environment ? environment.name : "-")} waitingActor={ActorsWaiting.Get()}", 1);
    }

    /// Allows an actor snapshot callback unless it belongs to a scene manager of another scene while the
    /// current scene manager sits in the active scene.
    internal static bool AllowActorSnapshot(LocalSession session, object callbackTarget)
    {
        var owner = CallbackOwner(callbackTarget);
        var current = session.Manager.sm;
        // Example: if the current manager is in the active scene and the callback's owner is in
        // another scene, or has been destroyed, the callback is logged and refused. Non-closure
        // targets and a missing or off-scene current manager pass.
        if (owner is null || !current || current.gameObject.scene.handle != SceneManager.GetActiveScene().handle ||
            owner == current || (owner && owner.gameObject.scene.handle == current.gameObject.scene.handle))
            return true;
        session.TryReportFlow("scene-audio", "discarded actor snapshot from a previous scene; current="
            + current.gameObject.scene.name, 1);
        return false;
    }

    /// Clears the tracked scene transition.
    internal void Reset()
    {
        // Clearing audio makes the next matching Tick rebuild the primary's ActorPreparation.
        audio = null; load = null; primary = default; room = 0; settled = 0;
        attempted = reported = false;
    }
}
