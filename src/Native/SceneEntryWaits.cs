/*
 * Holds WaitForHeroInPosition actions that may not finish on their own, and later finishes them
 * for the owning player. Capture keys a wait by its action, but only when the state has a unique
 * local exit, some slot after the first is requested, and the player's arrival still needs
 * confirming. Positioned stamps the moment a player is in position in the active scene. Tick
 * resumes one captured wait whose player has a current stamp: it sends the event inside that
 * player's context and finishes the action. Tick also prunes entries that no longer match their
 * machine, state or scene; Exit and Reset drop waits.
 */
using System.Collections.Generic;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native;

/// Two transitions arriving close together can leave a source FSM suspended in Wait for
/// hero in position after its own event has been lost. Capture only waits with a local edge,
/// and resume them once the owning player has been reported in position in the current scene.
internal sealed class SceneEntryWaits
{
    /// <summary>
    /// Current needs both the scene handle recorded when stamping and the actor still being
    /// current, so a stamp from an earlier scene or a replaced player no longer counts.
    /// </summary>
    internal readonly struct PositionStamp
    {
        private readonly ActorPreparation actor;
        private readonly int scene;
        internal PositionStamp(LocalSession session, PlayerSlot player, int scene)
        {
            actor = new ActorPreparation(session, player);
            this.scene = scene;
        }
        internal bool Current(int handle) => handle == scene && actor.Current;
    }
    private readonly LocalSession s;
    private readonly Dictionary<WaitForHeroInPosition, Wait> pending = new();
    /// <summary>
    /// One stamp per player index 0–7, overwritten each time Positioned is called for that player.
    /// </summary>
    private readonly PositionStamp[] positioned = new PositionStamp[8];
    internal SceneEntryWaits(LocalSession session) { s = session; }

    internal bool Capture(WaitForHeroInPosition action)
    {
        if (!s.Bound || !s.AcceptsNewWork || action.Fsm is not { } machine || action.State is not { } state
            || machine.ActiveState != state) return false;
        // An empty sendEvent counts as none, so CanResume then requires a FINISHED transition.
        FsmEvent signal = FsmEvent.IsNullOrEmpty(action.sendEvent) ? null : action.sendEvent;
        if (!CanResume(machine, state, signal)) return false;

        var scene = SceneManager.GetActiveScene();
        if (machine.Owner is not { } owner || !owner || owner.gameObject.scene.handle != scene.handle) return false;
        bool remotePrimary = false;
        // With only the first slot requested, nothing is captured.
        for (int i = 1; i < s.Slots.Length; i++) if (s.Slots[i].Requested) { remotePrimary = true; break; }
        if (!remotePrimary) return false;
        // Players are resolved in this order: world FSMs owned by memory wake go to the primary,
        // then the machine's resolved player, then interaction routing, then the primary as
        // fallback.
        var player = s.MemoryWake?.OwnsWorldFsm(machine) == true
            ? s.Primary : s.Resolve(machine) ?? s.InteractionRouting.For(machine) ?? s.Primary;
        if (!s.IsCurrent(player) || !player.Hero) return false;
        bool explicitArrival = s.Manager.GameState == GlobalEnums.GameState.ENTERING_LEVEL
            || s.Manager.GameState == GlobalEnums.GameState.EXITING_LEVEL
            || !s.Manager.HasFinishedEnteringScene || s.Manager.IsInSceneTransition;
        // A hero not yet in position is always captured. One already in position is captured only
        // during a level transition and when it already holds a stamp for this scene.
        if (player.Hero.isHeroInPosition && (!explicitArrival || !HasPosition(player, scene.handle))) return false;
        // Capturing the same action again replaces its earlier entry.
        pending[action] = new Wait(s, action, machine, state, signal, player, scene.handle);
        return true;
    }
    internal bool OwnsWait(FsmState state)
    {
        foreach (Wait wait in pending.Values) if (wait.State == state && wait.Identity.Current) return true;
        return false;
    }
    internal void Exit(WaitForHeroInPosition action) { pending.Remove(action); }
    internal void Positioned(HeroController hero)
    {
        PlayerSlot player = s.Resolve(hero);
        if (player == null || !s.IsCurrent(player) || !hero.isHeroInPosition) return;
        // Recording the active scene means a later scene change invalidates the stamp through
        // PositionStamp.Current.
        positioned[player.Index] = new PositionStamp(s, player, SceneManager.GetActiveScene().handle);
    }
    internal bool HasPosition(PlayerSlot player, int scene)
    {
        var stamp = positioned[player.Index];
        return stamp.Current(scene) && player.Hero && player.Hero.isHeroInPosition && !player.Hero.cState.dead;
    }

    internal bool Tick()
    {
        if (pending.Count == 0 || FsmExecutionStack.StackCount != 0 || !s.Bound || !s.AcceptsNewWork
            || LocalSession.Active != s || s.Context.Current != null) return false;
        int scene = SceneManager.GetActiveScene().handle;
        Wait ready = null;
        // Iterates over a copy because stale entries are removed in the loop; if several waits are
        // ready, the last one enumerated wins, and at most one resumes per Tick.
        foreach (Wait candidate in new List<Wait>(pending.Values))
        {
            if (!Current(candidate, scene)) { pending.Remove(candidate.Action); continue; }
            if (HasPosition(candidate.Player, scene)) ready = candidate;
        }
        if (ready == null) return false;
        var wait = ready;
        // Everything is checked again after entering the player's context; if any check fails, the
        // wait stays pending for a later tick.
        using var lease = s.Context.Enter(wait.Player, false);
        if (!Current(wait, SceneManager.GetActiveScene().handle) || !s.Context.CurrentIdentity
            || !s.NativeIdentityCurrent || !HasPosition(wait.Player, scene)
            || !CanResume(wait.Machine, wait.State, wait.Signal)) return false;
        // Removed before sending, so if the event re-enters the same state, a new capture is not
        // mistaken for this one.
        pending.Remove(wait.Action);
        s.TryReportFlow("entry-position",
            $"resumed {wait.Machine.Name}/{wait.State.Name} event={wait.Signal?.Name ?? "FINISHED"}",
            wait.Player.Index + 1);
        try
        {
            // With no signal, only Finish below runs; CanResume already required a FINISHED edge
            // for that case.
            if (wait.Signal != null) SendLocal(wait.Machine, wait.Signal);
            // Finish the action only while it is still active in the same state and not waiting again.
            if (Current(wait, SceneManager.GetActiveScene().handle) && !pending.ContainsKey(wait.Action))
                wait.Action.Finish();
        }
        catch (System.Exception error)
        {
            s.TryReportFlow("entry-position", $"authored callback failed: {error.GetBaseException().Message}",
                wait.Player.Index + 1);
        }
        // True once a wait was resumed, even if the authored callback threw.
        return true;
    }
    private static bool Current(Wait wait, int scene)
    {
        // Every value saved at Capture must still match, so a wait whose machine has moved on is
        // dropped instead of being finished in the wrong state.
        return wait.Scene == scene && wait.Identity.Current && wait.Player.Requested && wait.Action.Entered
            && wait.Action.Active && !wait.Action.Finished && wait.Action.Fsm == wait.Machine
            && wait.Action.State == wait.State && wait.Machine.ActiveState == wait.State
            && wait.Machine.Owner && wait.Machine.Owner.isActiveAndEnabled;
    }
    /// Without a signal, a wait resumes only on the state's FINISHED transition. A signal must name a
    /// single local transition to another existing state that no global transition shadows.
    internal static bool CanResume(Fsm machine, FsmState state, FsmEvent signal)
    {
        // Example: with no sendEvent, a FINISHED transition to another existing state makes the
        // wait resumable; a state without a FINISHED transition is never resumable.
        if (signal != null) return LocalEdge(machine, state, signal);
        foreach (FsmTransition candidate in state.Transitions ?? System.Array.Empty<FsmTransition>())
            if (candidate?.FsmEvent?.Name == "FINISHED") return LocalEdge(machine, state, candidate.FsmEvent);
        return false;
    }
    internal static bool LocalEdge(Fsm machine, FsmState state, FsmEvent signal)
    {
        if (FsmEvent.IsNullOrEmpty(signal) || machine.States == null || state.Transitions == null) return false;
        // A global transition on the same event name would take precedence, so any match
        // disqualifies the edge.
        foreach (FsmTransition global in machine.GlobalTransitions ?? System.Array.Empty<FsmTransition>())
            if (global?.FsmEvent?.Name == signal.Name) return false;
        FsmTransition match = null;
        foreach (var transition in state.Transitions)
        {
            if (transition?.FsmEvent?.Name != signal.Name) continue;
            // Rejects a second transition with that event name, a same-named but different event
            // instance, or a transition back to this state.
            if (match != null || transition.FsmEvent != signal || transition.ToState == state.Name) return false;
            match = transition;
        }
        // The target state must exist in the machine by name.
        return match != null && System.Array.Exists(machine.States,
            target => target?.Name == match.ToState);
    }
    internal static FsmEvent WakeSignal(Fsm machine, FsmState state)
    {
        // The first WaitForHeroInPosition with a non-empty sendEvent decides the result: its event
        // if that is a local edge, otherwise null. Without such an action, a sole transition is
        // used if it is a local edge.
        if (state.Name != "Wait for hero in position") return null;
        foreach (var action in state.Actions ?? System.Array.Empty<FsmStateAction>())
        {
            if (action is not WaitForHeroInPosition wait) continue;
            var signal = wait.sendEvent;
            if (signal == null || FsmEvent.IsNullOrEmpty(signal)) continue;
            return LocalEdge(machine, state, signal) ? signal : null;
        }
        var transitions = state.Transitions;
        if (transitions != null && transitions.Length == 1 && transitions[0]?.FsmEvent is { } only
            && LocalEdge(machine, state, only)) return only;
        return null;
    }
    /// Sends the event to the machine itself.
    internal static void SendLocal(Fsm machine, FsmEvent signal) { machine.Event((FsmEventTarget)null, signal); }
    internal void Reset()
    {
        pending.Clear();
        // Stamps are cleared too, so no wait can resume from a position recorded before the reset.
        System.Array.Clear(positioned, 0, positioned.Length);
    }
    /// <summary>
    /// Identity is a new ActorPreparation for the player, taken at capture time and checked by
    /// Current and OwnsWait.
    /// </summary>
    private sealed class Wait
    {
        internal readonly WaitForHeroInPosition Action;
        internal readonly Fsm Machine;
        internal readonly FsmState State;
        internal readonly FsmEvent Signal;
        internal readonly PlayerSlot Player;
        internal readonly ActorPreparation Identity;
        internal readonly int Scene;
        internal Wait(LocalSession session, WaitForHeroInPosition action, Fsm machine, FsmState state,
            FsmEvent signal, PlayerSlot player, int scene)
            => (Action, Machine, State, Signal, Player, Identity, Scene)
                = (action, machine, state, signal, player, new ActorPreparation(session, player), scene);
    }
}
