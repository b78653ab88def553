/*
 * Watches the game's cinematic iterators and players and, once a bounded wait expires under stable
 * conditions, completes them through the player's own finish routines. TryFinish receives a
 * startup iterator. If that iterator stays in a preparing or starting state for StartupLimit
 * seconds of eligible time, TryFinish schedules the finish routine and parks the iterator at state
 * -1. AfterPlayback receives a player. Standalone endings that have no media, or that have reached
 * their end, run FinishVideo directly. In-game videos are finished through ScheduleFinish once
 * playback has sat at its end for about a second. ReportMissingMedia records scripted
 * StartCinematic actions that fired without media, so that AfterPlayback can recover them later.
 * Wait state lives in ConditionalWeakTables keyed by iterator or by run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Cyrorix.Silksong.Core;
using HutongGames.PlayMaker;
using TeamCherry.Cinematics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

namespace Cyrorix.Silksong.Native;

internal static class CinematicStartupRecovery
{
    /// <summary>
    /// Values of the startup iterator's state field for preparing media (in-game or standalone) and
    /// for starting playback; TryFinish only acts in these states.
    /// </summary>
    private const int Preparing = 3;
    private const int PreparingStandalone = 8;
    private const int Starting = 10;
    /// <summary>
    /// Seconds of eligible, still-waiting time StartupWait must accumulate before a startup is
    /// forced to finish; with each step capped at 0.1 s this takes at least 80 calls.
    /// </summary>
    private const double StartupLimit = 8;

    /// <summary>
    /// Nested iterator types of CinematicPlayer for StartVideo, FinishInGameVideo and Skip;
    /// IsWorldRoutine recognises routines by exact type match against these.
    /// </summary>
    private static readonly Type StartIterator = typeof(CinematicPlayer).GetNestedType(
        "<StartVideo>d__71", BindingFlags.NonPublic)!;
    private static readonly Type FinishIterator = typeof(CinematicPlayer).GetNestedType(
        "<FinishInGameVideo>d__78", BindingFlags.NonPublic)!;
    private static readonly Type SkipIterator = typeof(CinematicPlayer).GetNestedType(
        "<Skip>d__67", BindingFlags.NonPublic)!;

    /// <summary>
    /// Reflected startup-iterator fields: its state number, its owning player, and the captured
    /// frame-ready closure whose video and earlier sendFrameReadyEvents value DetachFrame needs.
    /// </summary>
    private static readonly FieldInfo Phase = FieldAccess.Field(StartIterator, "<>1__state");
    private static readonly FieldInfo Source = FieldAccess.Field(StartIterator, "<>4__this");
    private static readonly FieldInfo FrameClosure = FieldAccess.Field(StartIterator, "<>8__1");
    private static readonly FieldInfo FrameVideo = FieldAccess.Field(FrameClosure.FieldType, "unityVideo");
    private static readonly FieldInfo FrameEventsWereEnabled = FieldAccess.Field(FrameClosure.FieldType, "wasSendingEvent");
    /// <summary>
    /// Handler method on the closure type; DetachFrame binds it to the closure instance so the new
    /// delegate equals the subscribed one and can be removed.
    /// </summary>
    private static readonly MethodInfo FrameReady = FrameClosure.FieldType.GetMethod(
        "<StartVideo>g__UnityVideoOnframeReady|0", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Private CinematicPlayer state read and written by reflection; Waiting and NativePlaying are
    /// cleared before a finish, and a non-null Finishing marks a finish already under way.
    /// </summary>
    private static readonly FieldAccess.InstanceField<CinematicPlayer, CinematicVideoPlayer> Media =
        FieldAccess.Instance<CinematicPlayer, CinematicVideoPlayer>("cinematicVideoPlayer");
    private static readonly FieldAccess.InstanceField<CinematicPlayer, bool> Triggered =
        FieldAccess.Instance<CinematicPlayer, bool>("videoTriggered");
    private static readonly FieldAccess.InstanceField<CinematicPlayer, bool> Skipped =
        FieldAccess.Instance<CinematicPlayer, bool>("isSkipped");
    private static readonly FieldAccess.InstanceField<CinematicPlayer, bool> Waiting =
        FieldAccess.Instance<CinematicPlayer, bool>("isWaitingToPlay");
    private static readonly FieldAccess.InstanceField<CinematicPlayer, bool> NativePlaying =
        FieldAccess.Instance<CinematicPlayer, bool>("videoIsPlaying");
    private static readonly FieldAccess.InstanceField<CinematicPlayer, Coroutine?> Finishing =
        FieldAccess.Instance<CinematicPlayer, Coroutine?>("finishRoutine");
    private static readonly FieldAccess.InstanceField<CinematicPlayer, bool> LoadingScene =
        FieldAccess.Instance<CinematicPlayer, bool>("loadingLevel");
    private static readonly FieldAccess.InstanceField<CinematicPlayer, GameManager?> MovieManager =
        FieldAccess.Instance<CinematicPlayer, GameManager?>("gm");
    private static readonly FieldAccess.InstanceField<CinematicPlayer, PlayerData?> MovieCampaign =
        FieldAccess.Instance<CinematicPlayer, PlayerData?>("pd");
    /// <summary>
    /// Open delegates over private CinematicPlayer methods, called with the player as first
    /// argument; FinishVideo yields the in-game finish iterator while FinishStandalone runs the
    /// standalone finish at once.
    /// </summary>
    internal static readonly Func<CinematicPlayer, bool> IsInGameVideo =
        FieldAccess.OpenMethod<Func<CinematicPlayer, bool>>(typeof(CinematicPlayer), "IsInGameVideo");
    private static readonly Func<CinematicPlayer, IEnumerator> FinishVideo =
        FieldAccess.OpenMethod<Func<CinematicPlayer, IEnumerator>>(typeof(CinematicPlayer), "FinishInGameVideo");
    private static readonly Action<CinematicPlayer> FinishStandalone =
        FieldAccess.OpenMethod<Action<CinematicPlayer>>(typeof(CinematicPlayer), "FinishVideo");

    /// <summary>
    /// Each ending type matches only its own scene names, so a Credits player in
    /// Cinematic_Ending_A, for example, is not treated as an ending.
    /// </summary>
    internal static bool EndingScene(string scene, CinematicPlayer.VideoType type) =>
        type switch
        {
            CinematicPlayer.VideoType.PureVideo =>
                scene is "Cinematic_Ending_A" or "Cinematic_Ending_B" or
                    "Cinematic_Ending_C" or "Cinematic_Ending_D",
            CinematicPlayer.VideoType.Credits => scene is "Cinematic_Ending_E",
            CinematicPlayer.VideoType.MrMushroom => scene is "Cinematic_MrMushroom",
            _ => false,
        };

    /// <summary>
    /// True only for the three ending video types, and only when the scene name fits that type per
    /// EndingScene.
    /// </summary>
    internal static bool IsEndingSource(CinematicPlayer source) =>
        source.videoType is CinematicPlayer.VideoType.MrMushroom or
            CinematicPlayer.VideoType.Credits or CinematicPlayer.VideoType.PureVideo &&
        (UnityEngine.Object)source != null &&
        EndingScene(source.gameObject.scene.name, source.videoType);

    /// <summary>
    /// An ending counts only when it runs against the session's own campaign: the same GameManager
    /// and PlayerData as the session primary and the global instances, in the active scene, outside
    /// a scene transition. In-game ending videos must also be in the session's room.
    /// </summary>
    internal static bool EndingOwnsCampaign(LocalSession session, CinematicPlayer source)
    {
        if (!IsEndingSource(source) || !session.Bound || !session.AcceptsNewWork ||
            !source.isActiveAndEnabled)
            return false;
        Scene scene = source.gameObject.scene;
        GameManager? manager = session.Manager;
        PlayerData? campaign = MovieCampaign.Get(source);
        return scene == SceneManager.GetActiveScene() &&
               (!IsInGameVideo(source) || scene.handle == session.RoomHandle) &&
               ReferenceEquals(manager, MovieManager.Get(source)) &&
               ReferenceEquals(manager, GameManager.UnsafeInstance) &&
               campaign is not null && ReferenceEquals(campaign, session.Primary.Data) &&
               ReferenceEquals(campaign, manager!.playerData) &&
               ReferenceEquals(campaign, PlayerData.instance) &&
               !manager.IsInSceneTransition;
    }

    /// <summary>
    /// Standalone startups prepare in PreparingStandalone and in-game ones in Preparing; both share
    /// Starting, so a standalone iterator at Preparing is rejected.
    /// </summary>
    internal static bool StartupPhase(int phase, bool standalone) =>
        phase == Starting || phase == (standalone ? PreparingStandalone : Preparing);

    internal static bool IsWorldRoutine(IEnumerator routine)
    {
        Type type = routine.GetType();
        return type == StartIterator || type == FinishIterator || type == SkipIterator;
    }

    /// <summary>
    /// Guards every in-game finish: the entry must belong to this player and be current, active and
    /// not completed, and the player must have triggered its video without being skipped or already
    /// finishing.
    /// </summary>
    internal static bool MayFinish(CinematicRestoration.Entry entry, CinematicPlayer source) =>
        ReferenceEquals(entry.Run.Source, source) && entry.SourceCurrent && entry.RestoreCurrent &&
        entry.Active && !entry.Completed && IsInGameVideo(source) &&
        Triggered.Get(source) && !Skipped.Get(source) && Finishing.Get(source) is null;

    /// <summary>
    /// Returns true only after a finish has been scheduled and the iterator parked at -1; every
    /// unmet condition returns false and leaves the iterator running.
    /// </summary>
    internal static bool TryFinish(IEnumerator routine)
    {
        int phase = (int)Phase.GetValue(routine)!;
        // At state 0 the iterator is recorded against its player, so later calls can find its run
        // through ObservedRun.
        if (phase == 0 &&
            Source.GetValue(routine) is CinematicPlayer constructedSource
        )
            NativeCinematics.ObserveStartup(routine, constructedSource);
        // Outside the three startup states there is nothing to recover.
        if (phase != Preparing && phase != PreparingStandalone &&
            phase != Starting) return false;
        NativeCinematics.Run? owner = NativeCinematics.ObservedRun(routine);
        LocalSession? ownerSession = owner?.Session;
        if (ownerSession is null || !ownerSession.Bound ||
            owner!.Source is not CinematicPlayer source) return false;
        // Endings not played as in-game videos take the standalone path, which finishes the player
        // directly instead of through the in-game finish iterator.
        bool wildEnding = IsEndingSource(source);
        bool standalone = wildEnding && !IsInGameVideo(source);
        CinematicRestoration.Entry? entry = standalone ?
            CinematicRestoration.ObserveStandaloneEnding(owner, source) :
            CinematicRestoration.For(owner);
        if (entry is null || !StartupPhase(phase, standalone))
            return false;
        if (standalone)
            return TryFinishEndingStartup(routine, phase, entry, source);
        // Ordinary in-game videos are recovered only when the session registry holds at least two
        // entries; endings are recovered regardless.
        bool ordinaryInGame = !wildEnding &&
            ownerSession.Registry.Count >= 2;
        if ((!wildEnding && !ordinaryInGame) || !MayFinish(entry, source))
            return false;

        // The wait applies while there is no media, or while the media is still loading in
        // Preparing or not yet playing in Starting.
        CinematicVideoPlayer? video = Media.Get(source);
        bool initialPlayback = video is null ||
            (phase == Preparing ? video.IsLoading : !video.IsPlaying);
        bool ready = wildEnding ? EndingReady(entry, source) : Eligible(ownerSession, source);
        // Continues once the wait has expired, or immediately when conditions are ready and the
        // player has no media at all; otherwise keeps waiting.
        if (!waits.GetOrCreateValue(routine).Expired(phase, UnityEngine.Time.unscaledDeltaTime, ready,
                initialPlayback) &&
            (!ready || video is not null))
            return false;

        // Ordinary videos run the rest of this method with the session primary entered as context.
        // Endings skip this because EndingReady requires no current context.
        using var exit = wildEnding ? default : ownerSession.Context.Enter(ownerSession.Primary);
        // After entering the context, everything is checked again, including that the media object
        // is unchanged and still in the state the wait observed.
        if (!(wildEnding ?
                EndingReady(entry, source) :
                ownerSession.NativeIdentityCurrent && ReferenceEquals(ownerSession.Context.Current, ownerSession.Primary)) ||
            !MayFinish(entry, source) || !ReferenceEquals(video, Media.Get(source)) ||
            (video is not null && !(phase == Preparing ? video.IsLoading : !video.IsPlaying)))
            return false;

        void Detach()
        {
            DetachFrame(routine);
        }
        // The starter first unhooks the abandoned iterator's frame handler and then runs the
        // finish routine on the player itself.
        if (!ScheduleFinish(entry, source, videoTail =>
            {
                Detach();
                return source.StartCoroutine(videoTail);
            }))
            return false;
        // State -1 is one a C# iterator treats as finished, so the startup cannot continue over
        // the finish and TryFinish ignores it from now on.
        Phase.SetValue(routine, -1);
        ownerSession.TryReportFlow("cinematic",
            $"native startup recovered in {ownerSession.RoomName}; stage=" +
            (phase == Preparing ? "preparing video" : "starting playback"),
            ownerSession.Primary.Index + 1);
        return true;
    }

    /// <summary>
    /// requireFocus lets the playback-end checks in AfterPlayback keep counting while the
    /// application is unfocused; startup and missing-media checks always require focus.
    /// </summary>
    private static bool EndingReady(CinematicRestoration.Entry entry, CinematicPlayer source, bool requireFocus = true)
    {
        LocalSession session = entry.Session;
        return entry.SourceCurrent && !entry.Completed && EndingOwnsCampaign(session, source) &&
               session.Context.Current is null && session.Manager.GameState == GlobalEnums.GameState.CUTSCENE &&
               !session.Manager.isPaused && !session.PanelOpen &&
               !session.Inventory.Active && (!requireFocus || UnityEngine.Application.isFocused) &&
               Triggered.Get(source) && !Skipped.Get(source) &&
               !LoadingScene.Get(source) && Finishing.Get(source) is null;
    }

    /// <summary>
    /// Runs the standalone finish once StartupWait has seen the ending ready, and still loading or
    /// not yet playing, for StartupLimit seconds. It then rechecks readiness and that the media
    /// object is unchanged.
    /// </summary>
    private static bool TryFinishEndingStartup(IEnumerator routine, int phase, CinematicRestoration.Entry entry,
        CinematicPlayer source)
    {
        CinematicVideoPlayer? video = Media.Get(source);
        bool initialPlayback = video is null ||
            (phase == PreparingStandalone ? video.IsLoading : !video.IsPlaying);
        bool live = EndingReady(entry, source);
        if (!waits.GetOrCreateValue(routine).Expired(phase, UnityEngine.Time.unscaledDeltaTime, live,
                initialPlayback) ||
            !EndingReady(entry, source) || !ReferenceEquals(video, Media.Get(source)))
            return false;
        FinishEnding(entry, source, phase == PreparingStandalone ? "preparing media" : "starting media");
        return true;
    }

    /// <summary>
    /// If the run's startup iterator is still alive and past state 0, its frame handler is unhooked
    /// and it is parked at -1 before the player's own FinishVideo runs directly.
    /// </summary>
    private static void FinishEnding(CinematicRestoration.Entry entry, CinematicPlayer source,
        string evidence)
    {
        if (entry.Run.Startup?.TryGetTarget(out IEnumerator? startup) == true &&
            (int)CinematicStartupRecovery.Phase.GetValue(startup)! > 0)
        {
            DetachFrame(startup);
            CinematicStartupRecovery.Phase.SetValue(startup, -1);
        }

        Waiting.Set(source, false);
        NativePlaying.Set(source, false);
        entry.Session.TryReportFlow("cinematic",
            $"running native credits footer in {entry.Session.RoomName} after {evidence}");
        FinishStandalone(source);
    }

    private static bool Eligible(LocalSession session, CinematicPlayer source) =>
        StableWorld(session, source) && session.Manager.GameState == GlobalEnums.GameState.CUTSCENE;

    /// <summary>
    /// Conditions for scheduling an in-game finish: no context entered, native identity current,
    /// the session room is the active scene, the player enabled, and no transition, pause, panel,
    /// inventory or lost focus.
    /// </summary>
    private static bool StableWorld(LocalSession session, CinematicPlayer source) =>
        session.AcceptsNewWork && session.Context.Current is null && session.NativeIdentityCurrent &&
        session.RoomHandle == SceneManager.GetActiveScene().handle && source.isActiveAndEnabled &&
        !session.Manager.IsInSceneTransition && !session.Manager.isPaused && !session.PanelOpen &&
        !session.Inventory.Active && UnityEngine.Application.isFocused;

    /// <summary>
    /// Loading or looping media is never at its end, and stopped media always is. While playing,
    /// the end is reached when a finite position reaches a positive duration (12.0 s of 12.0 s), or
    /// when the decoder reaches its last frame (frame 299 of 300).
    /// </summary>
    private static bool AtPlaybackEnd(CinematicVideoPlayer video, CinematicPlayer source)
    {
        if (video.IsLoading || video.IsLooping)
            return false;
        if (!video.IsPlaying)
            return true;

        float duration = source.Duration, position = video.CurrentTime;
        if (PartyMath.Finite(duration) && PartyMath.Finite(position) && duration > 0 &&
            position >= duration)
            return true;

        // Some native endings set the writer to its last frame before the declared duration elapses.
        // Use the decoder's last frame instead of waiting for a cutscene-specific authored cue.
        if (source.GetComponent<VideoPlayer>() is not { isLooping: false, isPrepared: true } native)
            return false;
        // Negative frames and counts of 0 or 1 are rejected, so the unsigned count - 1 cannot wrap
        // and a one-frame clip never counts as ended at once.
        long frame = native.frame;
        ulong count = native.frameCount;
        return frame >= 0 && count > 1 && (ulong)frame >= count - 1;
    }

    /// <summary>
    /// Yields the position only for media that is playing, not loading or looping, and only if it
    /// is finite and non-negative; otherwise position stays 0 and false is returned.
    /// </summary>
    internal static bool TryPlaybackTime(CinematicPlayer? source, out float position)
    {
        position = 0;
        if (source == null || !source.isActiveAndEnabled ||
            Media.Get(source) is not { IsLoading: false, IsPlaying: true, IsLooping: false } video)
            return false;
        position = video.CurrentTime;
        return PartyMath.Finite(position) && position >= 0;
    }

    /// <summary>
    /// Records the executing StartCinematic action's FSM and state when an in-game video has
    /// neither triggered nor received media while that state is active. GetValue keeps only the
    /// first record per run.
    /// </summary>
    internal static void ReportMissingMedia(CinematicPlayer source)
    {
        NativeCinematics.Run? run = NativeCinematics.PlaybackRun(source);
        LocalSession? session = run?.Session;
        if (session is null || !session.Bound || session.Registry.Count < 2 ||
            !IsInGameVideo(source) || Triggered.Get(source) ||
            Media.Get(source) is not null ||
            FsmOrigins.ExecutingAction is not HutongGames.PlayMaker.Actions.StartCinematic
            {
                Fsm: { } fsm, State: { } state,
            } ||
            !ReferenceEquals(fsm.ActiveState, state))
            return;
        missingMedia.GetValue(run, _ => new MissingMedia(fsm, state));
    }

    /// <summary>
    /// Recovery needs about one second of settled calls. The recorded FSM must still be owned in
    /// the session room and sit in the recorded state, and the player must still lack media and a
    /// trigger. The world must be stable, with no other restoration or native cinematic active, and
    /// the screen fader alpha at 0.995 or more.
    /// </summary>
    private static void RecoverMissingMedia(CinematicPlayer source,
        CinematicRestoration.Entry entry, MissingMedia failure)
    {
        LocalSession session = entry.Session;
        bool SourceCurrent() => entry.SourceCurrent && entry.RestoreCurrent && !entry.Completed &&
            failure.Source.Owner is { } owner && owner != null &&
            owner.gameObject.scene.handle == session.RoomHandle &&
            ReferenceEquals(failure.Source.ActiveState, failure.State) && Media.Get(source) is null &&
            !Triggered.Get(source) && !Skipped.Get(source) && Finishing.Get(source) is null;
        bool commandSettled = SourceCurrent() &&
            StableWorld(session, source) &&
            session.Manager.GameState is GlobalEnums.GameState.CUTSCENE or
                GlobalEnums.GameState.PLAYING &&
            !CinematicRestoration.AnyActive(session) &&
            !NativeCinematics.Any(session) &&
            ScreenFaderState.Alpha >= 0.995f;
        if (!failure.Wait.Ready(UnityEngine.Time.unscaledDeltaTime, commandSettled, true, commandSettled)) return;

        // Conditions are checked again under the primary context. Commit after a successful
        // schedule stops this run's wait from firing again.
        using var exit = session.Context.Enter(session.Primary);
        if (!SourceCurrent() || !session.NativeIdentityCurrent ||
            !session.Context.CurrentIdentity ||
            !ReferenceEquals(session.Context.Current, session.Primary) ||
            CinematicRestoration.AnyActive(session) || NativeCinematics.Any(session) ||
            ScreenFaderState.Alpha < 0.995f)
            return;

        if (!ScheduleFinish(entry, source, source.StartCoroutine))
            return;
        failure.Wait.Commit();
        session.TryReportFlow("cinematic",
            $"scripted in-game video had no media; ran the native footer in {session.RoomName}");
    }

    internal static void AfterPlayback(CinematicPlayer source)
    {
        NativeCinematics.Run? run = NativeCinematics.PlaybackRun(source);
        LocalSession? session = run?.Session;
        if (session is null || !session.Bound)
            return;
        // Standalone endings are finished directly by FinishEnding, while in-game videos, endings
        // included, go through ScheduleFinish.
        bool wildEnding = IsEndingSource(source);
        bool standalone = wildEnding && !IsInGameVideo(source);
        CinematicRestoration.Entry? entry = standalone ?
            CinematicRestoration.ObserveStandaloneEnding(run!, source) :
            CinematicRestoration.For(run);
        // Ordinary in-game videos need at least two registry entries, the same threshold TryFinish
        // uses.
        if (entry is null || entry.Completed || !entry.SourceCurrent ||
            (!wildEnding && session.Registry.Count < 2))
            return;
        CinematicVideoPlayer? video = Media.Get(source);
        if (standalone)
        {
            bool mediaReady = EndingReady(entry, source);
            // A standalone ending with no media is finished after StartupLimit seconds of
            // continuous readiness; phase 0 and waiting true make Expired count only on
            // EndingReady.
            if (video is null)
            {
                if (missingEndings.GetOrCreateValue(run!).Expired(0,
                        UnityEngine.Time.unscaledDeltaTime, mediaReady, true) &&
                    EndingReady(entry, source))
                    FinishEnding(entry, source, "missing media");
                return;
            }
            // Focus is not required here, so losing focus does not reset the playback-end wait.
            mediaReady = EndingReady(entry, source, false);
            // Media must be seen past time 0 once before PlaybackEndWait starts counting its
            // second of ready, at-end calls.
            bool progressed = !video.IsLoading && video.CurrentTime > 0;
            PlaybackEndWait wait = playbackEnds.GetOrCreateValue(run!);
            bool completePlayback = wait.Ready(UnityEngine.Time.unscaledDeltaTime, mediaReady,
                progressed, mediaReady && AtPlaybackEnd(video, source));
            if (completePlayback && EndingReady(entry, source, false) &&
                ReferenceEquals(video, Media.Get(source)) && AtPlaybackEnd(video, source))
            {
                wait.Commit();
                FinishEnding(entry, source, "confirmed playback end");
            }
            return;
        }
        // In-game videos without media are recovered only if ReportMissingMedia recorded a failure
        // for this run.
        if (video is null)
        {
            if (missingMedia.TryGetValue(run!, out MissingMedia? failure))
                RecoverMissingMedia(source, entry, failure);
            return;
        }

        bool eligible = (wildEnding ? EndingReady(entry, source) :
            Eligible(session, source)) && MayFinish(entry, source);
        // showingMedia also needs the player's own playing flag, so a video that never visibly
        // started cannot be finished as ended.
        bool showingMedia = NativePlaying.Get(source) &&
            !video.IsLoading && video.IsPlaying && video.CurrentTime > 0;
        PlaybackEndWait waits = playbackEnds.GetOrCreateValue(run!);

        if (!waits.Ready(UnityEngine.Time.unscaledDeltaTime, eligible,
                showingMedia, eligible && AtPlaybackEnd(video, source))) return;

        // The primary context applies to ordinary videos only, as in TryFinish.
        using var exit = wildEnding ? default :
            session.Context.Enter(session.Primary);
        if (!(wildEnding ? EndingReady(entry, source) :
                  session.NativeIdentityCurrent && session.Context.CurrentIdentity &&
                  ReferenceEquals(session.Context.Current, session.Primary)) ||
            !MayFinish(entry, source) || !ReferenceEquals(video, Media.Get(source)) ||
            !AtPlaybackEnd(video,source))
            return;

        // Like FinishEnding, the starter parks the run's startup iterator if it is still past
        // state 0, and only then starts the finish on the player.
        if (!ScheduleFinish(entry, source, tail =>
            {
                if (run!.Startup?.TryGetTarget(out IEnumerator? startup) == true &&
                    (int)CinematicStartupRecovery.Phase.GetValue(startup)! > 0)
                {
                    DetachFrame(startup);
                    CinematicStartupRecovery.Phase.SetValue(startup, -1);
                }
                return source.StartCoroutine(tail);
            }))
            return;

        // After Commit, Ready always returns false, so a run's playback end is scheduled once.
        waits.Commit();
        session.TryReportFlow("cinematic",
            $"playback ended; ran the native footer in {session.RoomName}");
    }

    // UnityVideo subscribes one compiler-generated closure object to the source VideoPlayer. The enclosing
    // startup iterator may be abandoned while that writer is still subscribed.
    private static void DetachFrame(IEnumerator routine)
    {
        // Returns when no closure was captured or its VideoPlayer is gone. Removing a delegate
        // bound to the same closure and method drops the original subscription, then
        // sendFrameReadyEvents gets back its pre-startup value.
        if (FrameClosure.GetValue(routine) is not { } closure ||
            FrameVideo.GetValue(closure) is not VideoPlayer native || native == null)
            return;
        var handler = (VideoPlayer.FrameReadyEventHandler)FrameReady.CreateDelegate(
            typeof(VideoPlayer.FrameReadyEventHandler), closure);
        native.frameReady -= handler;
        native.sendFrameReadyEvents = (bool)FrameEventsWereEnabled.GetValue(closure)!;
    }

    /// <summary>
    /// Clears the waiting and playing flags, queues a skip-without-input action on the entry, and
    /// starts the finish iterator through start. With a coroutine, or once the entry has completed,
    /// it stores the coroutine as finishRoutine if the entry is still current and returns true.
    /// Otherwise it withdraws the queued action, restores both flags, and returns true only when
    /// the entry is no longer current.
    /// </summary>
    internal static bool ScheduleFinish(CinematicRestoration.Entry entry, CinematicPlayer source,
        Func<IEnumerator, Coroutine?> start)
    {
        bool waitingBefore = Waiting.Get(source), playingBefore = NativePlaying.Get(source);
        Waiting.Set(source, false);
        NativePlaying.Set(source, false);
        IEnumerator skip = CreateFinish(source);
        Action immediate = () => CinematicBackend.SkipWithoutInput(entry.Session.Input, GlobalEnums.SkipPromptMode.NOT_SKIPPABLE);
        entry.Queue(CinematicRestoration.Part.Skip, immediate);
        Coroutine? scheduled = start(skip);
        if (scheduled is not null || entry.Completed)
        {
            if (entry.SourceCurrent)
                Finishing.Set(source, scheduled);
            return true;
        }
        entry.RemovePending(immediate);
        if (entry.SourceCurrent)
        {
            Waiting.Set(source, waitingBefore);
            NativePlaying.Set(source, playingBefore);
        }
        return !entry.SourceCurrent;
    }

    /// <summary>
    /// The finish iterator is registered with NativeCinematics before it is returned for the caller
    /// to start.
    /// </summary>
    internal static IEnumerator CreateFinish(CinematicPlayer source)
    {
        IEnumerator skip = FinishVideo(source);
        NativeCinematics.Start(source, skip, true);
        return skip;
    }

    /// <summary>
    /// Counts time only while eligible and waiting. Any ineligible or non-waiting call, non-finite
    /// or non-positive delta, or change of phase restarts the count from 0. Steps are capped at 0.1
    /// s so one long hitch cannot expire it; with the 1e-6 tolerance, 80 steps of 0.1 s reach 8.
    /// </summary>
    internal sealed class StartupWait
    {
        private int phase;
        private double elapsed;

        internal bool Expired(int currentPhase, float delta, bool eligible, bool waiting)
        {
            if (!eligible || !waiting || !PartyMath.Finite(delta) || delta <= 0f)
            {
                phase = currentPhase;
                elapsed = 0;
                return false;
            }
            if (phase != currentPhase)
            {
                phase = currentPhase;
                elapsed = 0;
            }
            elapsed += Math.Min(0.1, delta);
            return elapsed + 1e-6 >= StartupLimit;
        }
    }
    /// <summary>
    /// Needs media to have been shown at least once (sawMedia never clears), then one second of
    /// eligible, at-end calls in steps capped at 0.1 s. A failing call resets the time but not
    /// sawMedia, and after Commit it never reports ready again.
    /// </summary>
    internal sealed class PlaybackEndWait
    {
        private double elapsed;
        private bool sawMedia, scheduled;

        internal bool Ready(float delta, bool eligible, bool showingMedia, bool atEnd)
        {
            if (scheduled) return false;
            sawMedia |= showingMedia;
            if (!sawMedia || !eligible || !atEnd || !PartyMath.Finite(delta) || delta <= 0)
            {
                elapsed = 0;
                return false;
            }
            elapsed += Math.Min(0.1, delta);
            return elapsed + 1e-6 >= 1;
        }

        internal void Commit() => scheduled = true;
    }

    /// <summary>
    /// The FSM and state of a StartCinematic action that ran without media, plus the wait that
    /// gates its recovery.
    /// </summary>
    private sealed class MissingMedia
    {
        internal readonly Fsm Source;
        internal readonly FsmState State;
        internal readonly PlaybackEndWait Wait = new();

        internal MissingMedia(Fsm source, FsmState state)
        {
            Source = source;
            State = state;
        }
    }
    /// <summary>
    /// ConditionalWeakTable entries do not keep their keys alive, so each wait is dropped together
    /// with its iterator or run.
    /// </summary>
    private static readonly ConditionalWeakTable<IEnumerator, StartupWait> waits = new();
    private static readonly ConditionalWeakTable<NativeCinematics.Run, PlaybackEndWait> playbackEnds = new();
    private static readonly ConditionalWeakTable<NativeCinematics.Run, MissingMedia> missingMedia = new();
    private static readonly ConditionalWeakTable<NativeCinematics.Run, StartupWait> missingEndings = new();
}
