/*
 * Records which local player owns a PlayMaker state machine once an active state explicitly calls
 * RelinquishControl, RelinquishControlNotVelocity or RegainControl on that player's hero. Capture
 * passes the call through a series of checks and reports each outcome by name to the session
 * trace. TryOwner finds the owner by walking from an Fsm up through its hosts. Bindings sit in a
 * table keyed weakly by Fsm, so they do not keep a state machine alive.
 */
using System;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;

namespace Cyrorix.Silksong.Native;

internal static class NativeControlOwners
{
    /// <summary>
    /// Same as Capture, with FsmOrigins.ExecutingAction as the action.
    /// </summary>
    internal static void CaptureCurrent(
        LocalSession session,
        PlayerSlot receiver,
        string method,
        Func<object, PlayerSlot> resolve = null) =>
        Capture(session, receiver, method, FsmOrigins.ExecutingAction, resolve);

    private static readonly ConditionalWeakTable<Fsm, Binding> owners =
        new ConditionalWeakTable<Fsm, Binding>();

    /// <summary>
    /// Owner record; Identity lets a later lookup tell whether the slot was replaced after binding.
    /// </summary>
    private sealed class Binding
    {
        internal readonly LocalSession Session;
        internal readonly PlayerSlot Player;
        internal readonly ActorPreparation Identity;
        internal Binding(LocalSession session, PlayerSlot player)
        {
            Session = session;
            Player = player;
            Identity = new ActorPreparation(session, player);
        }
    }

    /// <summary>
    /// Walks from fsm up through its hosts, at most 64 levels. The first machine with any binding
    /// ends the search and returns true. player is set only if that binding is this session's and
    /// its slot is still current, so a stale nearest binding hides any binding higher up.
    /// </summary>
    internal static bool TryOwner(LocalSession session, Fsm fsm, out PlayerSlot player)
    {
        player = null;
        for (int i = 0; fsm != null && i < 64; i++, fsm = fsm.Host)
        {
            if (!owners.TryGetValue(fsm, out var owner)) continue;
            if (ReferenceEquals(session, owner.Session) && owner.Identity.Current) player = owner.Player;
            return true;
        }
        return false;
    }

    internal static void Capture(
        LocalSession session,
        PlayerSlot receiver,
        string method,
        FsmStateAction action,
        Func<object, PlayerSlot> resolve = null)
    {
        // Only these three method names are tracked; other calls, an unbound session, a
        // non-current receiver or an action without an Fsm are dropped without a report.
        if (!session.Bound || !session.IsCurrent(receiver) || action?.Fsm == null ||
            method != "RelinquishControl" &&
            method != "RelinquishControlNotVelocity" && method != "RegainControl") return;
        Fsm fsm = action.Fsm;
        string before = ActorFsmOwnership.Describe(session, fsm);
        void Report(string result) =>
            session.Trace?.ControlDecision(session, fsm, receiver, method, action, result, before);
        if (action.State == null || fsm.ActiveState != action.State)
        {
            Report("inactive-action");
            return;
        }
        var call = action as HutongGames.PlayMaker.Actions.CallMethodProper;
        var send = action as HutongGames.PlayMaker.Actions.SendMessage;
        // && binds tighter than ||: either a CallMethodProper naming HeroController and this
        // method, or a SendMessage whose function is this method.
        bool explicitCall = call != null && call.behaviour?.Value == "HeroController" &&
            call.methodName?.Value == method || send != null && send.functionCall?.FunctionName == method;
        if (!explicitCall)
        {
            Report("not-explicit-call");
            return;
        }
        object target = SceneHeroBindings.AnimationTarget(action);
        if (target == null)
        {
            Report("no-explicit-target");
            return;
        }
        var owner = resolve == null ? session.Resolve(target) : resolve(target);
        if (!ReferenceEquals(owner, receiver))
        {
            Report("target-receiver-mismatch");
            if (owner != null && session.TestTools?.Probe.Recording == true)
                session.TestTools.Probe.Observe(
                    "control-receiver", owner, receiver, "fsm=" + fsm.Name + " method=" + method);
            return;
        }
        // Machines with an interaction routing binding anywhere in their host chain, up to 64
        // levels, are left to that routing.
        int hops = 0;
        for (Fsm registration = fsm; registration != null && hops < 64; hops++, registration = registration.Host)
        {
            if (session.InteractionRouting.HasBinding(registration))
            {
                Report("interaction-registration");
                return;
            }
        }
        if (!ActorFsmOwnership.ReconcileReceiver(session, fsm, receiver, out string reconciliation))
        {
            Report(reconciliation);
            return;
        }
        if (owners.TryGetValue(fsm, out var current) &&
            ReferenceEquals(current.Session, session) &&
            ReferenceEquals(current.Player, receiver) && current.Identity.Current)
        {
            Report(reconciliation + "/unchanged");
            return;
        }
        // ConditionalWeakTable.Add throws when the key is already present, so any old binding is
        // removed first.
        owners.Remove(fsm);
        owners.Add(fsm, new Binding(session, receiver));
        Report(reconciliation);
        session.Trace?.ControlOwner(fsm, receiver, method, action.GetType().Name);
    }
}
