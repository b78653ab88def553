/*
 * Wraps the sprite-animator callbacks that tk2d animation actions subscribe, so each firing runs
 * under the player its FSM belongs to and is dropped once its run goes stale. Begin creates a Run
 * for an action, retiring any earlier one, and indexes it by action, session and state.
 * OwnComplete and OwnEvent swap the action's callback for the run's wrapper, which checks the run
 * is still current before entering that player's context. Retire unsubscribes the wrappers and
 * removes the run from the indexes, reached directly, per state, per session on a world change, on
 * a failure, or when a callback throws.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace Cyrorix.Silksong.Native;

/// Owns the two animator callbacks subscribed by PlayMaker actions. Runs are
/// retired per action, per state and per session.
internal static class AnimationCallbacks {
    /// <summary>
    /// The six action types handled; Begin returns null for any other action type.
    /// </summary>
    internal static readonly Type[] Types = [typeof(Tk2dPlayAnimationWithEvents),
        typeof(Tk2dPlayAnimationWithEventsV2), typeof(Tk2dPlayAnimationWithEventsV3),
        typeof(Tk2dWatchAnimationEvents), typeof(Tk2dWatchAnimationEventsV2),
        typeof(Tk2dWatchAnimationEventsV3)];

    internal sealed class Fields(Type type) {
        internal readonly FieldInfo Sprite = FieldAccess.Field(type, "_sprite");
        /// <summary>
        /// Types without an expectedClip field get null here, and Accept then skips the clip match.
        /// </summary>
        internal readonly FieldInfo? Clip = type.GetField("expectedClip",
            BindingFlags.Instance | BindingFlags.NonPublic);
    }

    private static Dictionary<Type, Fields> MakeFields() {
        Dictionary<Type, Fields> fields = new();
        foreach (var type in Types) fields.Add(type, new(type));
        return fields;
    }

    private static readonly Dictionary<Type, Fields> fields = MakeFields();
    /// <summary>
    /// Keyed weakly, so each entry lives only as long as its action, session or state object.
    /// </summary>
    private static readonly ConditionalWeakTable<FsmStateAction, Run> runs = new();
    private static readonly ConditionalWeakTable<LocalSession, HashSet<Run>> sessions = new();
    private static readonly ConditionalWeakTable<FsmState, HashSet<Run>> states = new();

    internal sealed class Run {
        internal readonly LocalSession Session;
        internal readonly PlayerSlot Player;
        internal readonly FsmStateAction Action;
        internal readonly Fsm Fsm;
        internal readonly FsmState State;
        /// <summary>
        /// Token shared by a run and the replays that replace it; Failed compares it so a failure
        /// retires only the chain it came from.
        /// </summary>
        internal readonly object Entry;
        private readonly ActorPreparation identity;
        private readonly Fields fields;
        private readonly bool roomOutro;
        /// <summary>
        /// The unwrapped callbacks, kept so Replay can wrap them again on a replacement run.
        /// </summary>
        private Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip>? nativeComplete;
        private Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int>? nativeTrigger;
        /// <summary>
        /// active becomes false on Retire; reported limits the discard trace to one per run.
        /// </summary>
        private bool active = true, reported;
        private tk2dSpriteAnimator? sprite;
        private tk2dSpriteAnimationClip? clip;
        private Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip>? complete;
        private Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int>? trigger;

        internal Run(LocalSession session, PlayerSlot player, FsmStateAction action, Fields fields,
            object entry, bool roomOutro) {
            Session = session; Player = player; Action = action; Fsm = action.Fsm;
            State = action.State; this.fields = fields; Entry = entry;
            this.roomOutro = roomOutro;
            // Room dialogue outros are tied to the primary player's identity.
            identity = new(session, roomOutro ? session.Primary : player);
        }

        /// <summary>
        /// A callback is honoured only while this run is the live entry for its action, the session
        /// is active and bound, the action still sits in the same FSM and state, that state is
        /// active, and the bound player still owns the FSM.
        /// </summary>
        private bool Current =>
            active && Session.Bound && ReferenceEquals(LocalSession.Active, Session) &&
            identity.Current && runs.TryGetValue(Action, out var live) && ReferenceEquals(live, this) &&
            WeakWalkGraph.Permitted(Fsm) && ReferenceEquals(Action.Fsm, Fsm) &&
            ReferenceEquals(Action.State, State) && ReferenceEquals(Fsm.ActiveState, State) &&
            // Other runs must still belong to the player they were bound to.
            (roomOutro || OwnerCurrent);

        /// <summary>
        /// Room outros run under whichever player is routed to the FSM, falling back to the primary
        /// player.
        /// </summary>
        private PlayerSlot CallbackPlayer => roomOutro
            ? Session.InteractionRouting.For(Fsm) ?? Session.Primary : Player;

        private bool OwnerCurrent {
            get {
                // A wake sequence takes precedence: the run is current only if the wake hero is
                // this player's hero.
                if (Session.MemoryWake?.WakeHero(Fsm) is { } wake) return ReferenceEquals(wake, Player.Hero);
                // With no recorded owner, ownership falls back to scene resolution, then
                // interaction routing.
                if (!ActorFsmOwnership.TryOwner(Session, Fsm, out var owner))
                    return ReferenceEquals(Session.Resolve(Fsm) ?? Session.InteractionRouting?.For(Fsm),
                        Player);
                return ReferenceEquals(owner, Player);
            }
        }

        private bool Accept(tk2dSpriteAnimator source, tk2dSpriteAnimationClip? animation) {
            // Rejects callbacks from any other animator and, where an expected clip is tracked,
            // from any clip other than the one captured at subscription.
            bool acceptable = Current && ReferenceEquals(source, sprite) &&
                              (fields.Clip == null || ReferenceEquals(clip, animation));
            // Only the first discarded callback is reported.
            if (!acceptable && !reported) {
                reported = true;
                Trace("discarded retired/mismatched callback");
            }
            return acceptable;
        }

        private void Capture() {
            // Read when the wrapper is made, so the sprite and clip are those the action holds as
            // it subscribes.
            sprite = (tk2dSpriteAnimator?)fields.Sprite.GetValue(Action);
            clip = (tk2dSpriteAnimationClip?)fields.Clip?.GetValue(Action);
        }

        internal Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip>? Complete(
            Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip>? callback) {
            nativeComplete = callback;
            Capture();
            // The wrapper is stored so Retire can unsubscribe the same delegate instance.
            return complete = (source, animation) => {
                if (!Accept(source, animation)) return;
                // Any exception from the callback retires the run before rethrowing, so the
                // failing action cannot fire through it again.
                try {
                    var player = CallbackPlayer;
                    using (Session.Context.Enter(player))
                    using (FsmOrigins.Enter(State, Action, "animation-complete")) {
                        Trace("complete");
                        callback!.Invoke(source, animation);
                    }
                    // Report failures are swallowed here, so diagnostics cannot retire a run whose
                    // callback succeeded.
                    if (roomOutro && Session.FlowDiagnosticsEnabled) {
                        try { Session.TryReportFlow("dialogue",
                            "NPC turn-back animation completed; fsm=" + Fsm.Name, player.Index + 1); }
                        catch (Exception) { }
                    }
                }
                catch { Retire(); throw; }
            };
        }

        internal Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int>? Trigger(
            Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int>? callback) {
            nativeTrigger = callback;
            Capture();
            return trigger = (source, animation, frame) => {
                if (!Accept(source, animation)) return;
                try {
                    using (Session.Context.Enter(CallbackPlayer))
                    using (FsmOrigins.Enter(State, Action, "animation-event")) callback!.Invoke(source, animation, frame);
                }
                catch { Retire(); throw; }
            };
        }

        internal void Retire() {
            if (!active) return;
            // Cleared first, so a second Retire does nothing and Current is false for every later
            // callback.
            active = false;
            if (sprite != null) {
                sprite.AnimationCompleted -= complete;
                sprite.AnimationEventTriggered -= trigger;
            }
            if (sessions.TryGetValue(Session, out var owned)) owned.Remove(this);
            if (states.TryGetValue(State, out var owners)) owners.Remove(this);
        }

        /// Re-arms the native callbacks on a fresh run for the same action and sprite.
        internal bool Replay(tk2dSpriteAnimator source) {
            if (!Current || !ReferenceEquals(sprite, source)) return false;
            // Begin retires this run, unsubscribing its wrappers, and reuses its Entry; the stored
            // callbacks are then subscribed again through the replacement's wrappers.
            var replacement = Begin(Session, Action, false);
            if (replacement == null) return false;
            if (nativeTrigger != null) source.AnimationEventTriggered += replacement.Trigger(nativeTrigger);
            if (nativeComplete != null) source.AnimationCompleted += replacement.Complete(nativeComplete);
            replacement.Trace("replay");
            return true;
        }
        internal void Trace(string phase) =>
            Session.Trace?.Record("animation-callback",
                $"{phase} fsm={Fsm.Name} state={State.Name} action={Action.GetType().Name} clip={clip?.name ?? "watch"} generation={Player.Handle.Generation}",
                Player.Index + 1);
    }

    /// <summary>
    /// Any previous run is retired before any check, even when no new run can be made. The player
    /// is the primary during a wake, else the recorded owner, where an owner entry with no player
    /// gives null, else scene resolution, then interaction routing.
    /// </summary>
    internal static Run? Begin(LocalSession session, FsmStateAction action, bool newEntry) {
        runs.TryGetValue(action, out var previous);
        // With newEntry false and a previous run, its token is reused; otherwise a new token
        // starts a new chain.
        object entry = !newEntry && previous != null ? previous.Entry : new();
        previous?.Retire();
        runs.Remove(action);
        if (!session.Bound || action.Fsm == null || action.State == null ||
            !fields.TryGetValue(action.GetType(), out var fieldSet)) return null;
        PlayerSlot? player;
        if (session.MemoryWake?.WakeHero(action.Fsm) != null) player = session.Primary;
        else {
            SceneHeroBindings.Discover(session, action.Fsm);
            if (ActorFsmOwnership.TryOwner(session, action.Fsm, out player) && player == null)
                return null;
            player ??= session.Resolve(action.Fsm) ??
                session.InteractionRouting?.For(action.Fsm);
        }
        if (player == null) return null;
        bool roomOutro = session.InteractionRouting?.IsRoomDialogueOutro(action) ?? false;
        Run run = new(session, player, action, fieldSet, entry, roomOutro);
        // Remove comes before Add because ConditionalWeakTable.Add throws on an existing key.
        runs.Remove(action);
        runs.Add(action, run);
        sessions.GetOrCreateValue(session).Add(run);
        states.GetOrCreateValue(action.State).Add(run);
        return run;
    }

    /// <summary>
    /// Without an active bound session or a run for the action, the callback is returned unwrapped.
    /// </summary>
    internal static Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip>? OwnComplete(
        Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip>? callback, FsmStateAction action) =>
        LocalSession.Active is { Bound: true } session && runs.TryGetValue(action, out var run)
            ? run.Complete(callback) : callback;

    internal static Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int>? OwnEvent(
        Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int>? callback, FsmStateAction action) =>
        LocalSession.Active is { Bound: true } session && runs.TryGetValue(action, out var run)
            ? run.Trigger(callback) : callback;

    /// <summary>
    /// True when no run is tracked; false only when the tracked run refuses to replay.
    /// </summary>
    internal static bool Replay(FsmStateAction action, tk2dSpriteAnimator source) =>
        !runs.TryGetValue(action, out var run) || run.Replay(source);

    internal static void Retire(FsmStateAction action) {
        if (runs.TryGetValue(action, out var run)) run.Retire();
    }

    internal static void Failed(Run? run) {
        // Retires only if the run now registered for the action shares the failing run's Entry, so
        // a failure from an older chain cannot retire a newer one.
        if (run != null && runs.TryGetValue(run.Action, out var current) && current.Entry == run.Entry)
            current.Retire();
    }

    internal static void RetireState(FsmState state) {
        // The set is copied first because each Retire removes itself from it during the loop.
        if (states.TryGetValue(state, out var owned))
            foreach (var run in new List<Run>(owned)) run.Retire();
    }
    internal static void WorldChanged(LocalSession session) {
        if (sessions.TryGetValue(session, out var owned))
            foreach (var run in new List<Run>(owned)) run.Retire();
    }
}
