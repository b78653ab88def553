/*
 * Finds the weakened-walk part of a character's PlayMaker state machine, copies it into a private
 * machine for one player, and decides whether that copy may run. Discover keeps only states whose
 * enabled actions pass ActorState. It picks an entry state that listens for left and right, walks
 * transitions among the kept states, and rejects the graph unless every owner-default target
 * resolves to the owning slot. Create has Build deep-copy the kept actions through Value and
 * registers a Permission for the new machine, which Permitted and ReportFailure read. It then
 * starts the machine and returns a Walker whose Stop closes that Permission and tears the machine
 * down.
 */
using Cyrorix.Silksong.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace Cyrorix.Silksong.Native;

internal sealed class WeakWalkGraph
{
    /// <summary>
    /// Keyed by machines made in Create; a machine with no entry is always allowed by Permitted.
    /// The weak table does not keep a machine alive after nothing else references it.
    /// </summary>
    private static readonly ConditionalWeakTable<Fsm, Permission> permissions = new();
    /// <summary>
    /// Allowed action types, matched by exact runtime type through GetType, so a subclass of a
    /// listed type is not accepted.
    /// </summary>
    private static readonly HashSet<Type> actions = new()
    {
        typeof(ListenForLeft),
        typeof(ListenForRight),
        typeof(ListenForJump),
        typeof(ListenForAttack),
        typeof(SetVelocity2d),
        typeof(SetVelocityByScale),
        typeof(GetVelocity2d),
        typeof(FloatCompare),
        typeof(SendEventByScale),
        typeof(UmbrellaMotionX),
        typeof(CheckIsCharacterGrounded),
        typeof(Wait),
        typeof(Tk2dPlayAnimation),
        typeof(Tk2dPlayFrame),
        typeof(Tk2dPlayAnimationWithEvents),
        typeof(Tk2dPlayAnimationWithEventsV2),
        typeof(Tk2dPlayAnimationWithEventsV3)
    };
    /// <summary>
    /// Animation clips a kept state may play. Any enabled animation action naming a clip outside
    /// this set makes ActorState reject the whole state.
    /// </summary>
    private static readonly HashSet<string> clips = new(StringComparer.Ordinal) { "Weak Walk", "Weak Walk Idle", "Weak Idle", "Weak Walk To Idle", "TurnWalk", "Weak TryAttack", "Weak TryJumpAntic", "Airborne" };
    /// <summary>
    /// Source states reachable from Entry, each mapped to its filtered, enabled actions; Build
    /// copies only these.
    /// </summary>
    private readonly Dictionary<FsmState, FsmStateAction[]> states;
    /// <summary>
    /// Maps a target object to a player slot; Discover and Value both require it to return owner
    /// for every target.
    /// </summary>
    private readonly Func<object, PlayerSlot> resolve;
    private readonly PlayerSlot owner;
    internal readonly Fsm Source;
    internal readonly FsmState Entry;

    /// <summary>
    /// Unregistered machines pass; a registered one passes only while its Permission is open and
    /// its callback returns true.
    /// </summary>
    internal static bool Permitted(Fsm machine) => !permissions.TryGetValue(machine, out Permission allowance) || (!allowance.Closed && allowance.Current());
    /// <summary>
    /// Logs at most one failure per registered machine, and returns quietly when there is no trace,
    /// no machine, or no registration.
    /// </summary>
    internal static void ReportFailure(LocalSession session, Fsm machine, Exception failure)
    {
        if (session?.Trace is null || machine is null || !permissions.TryGetValue(machine, out Permission allowance) ||
            allowance.FailureReported)
            return;
        // The flag is set before recording, so a later failure is not logged again even if Record
        // itself throws.
        allowance.FailureReported = true;
        FsmStateAction action = FsmOrigins.ExecutingAction;
        // Only a SendMessage action adds its function name to the record; every other action adds
        // nothing.
        string detail = action is SendMessage message ? " functionCall=" + (message.functionCall?.FunctionName ?? "null") : "";
        // The final argument is a one-based player number: an Index of 0 gives 1, and no current
        // context gives 0.
        session.Trace.Record("shared-weakness", "WEAK_MOTOR_FAILURE machine=" + ActorFsmOwnership.Id(machine) +
            " state=" + machine.ActiveStateName + " " + ActorFsmOwnership.Describe(session, machine) +
            " origin=" + FsmOrigins.ActionOrigin + " phase=" + FsmOrigins.Phase +
            " action=" + (action?.GetType().FullName ?? "none") + detail + " exception=" + failure, session.Context.Current?.Index + 1 ?? 0);
    }

    /// <summary>
    /// Private so that graphs come only from Discover, after its reachability and ownership checks.
    /// </summary>
    private WeakWalkGraph(Fsm source, FsmState entry, Dictionary<FsmState, FsmStateAction[]> states, PlayerSlot owner, Func<object, PlayerSlot> resolve)
    {
        this.Source = source; Entry = entry; this.states = states; this.owner = owner; this.resolve = resolve;
    }

    internal bool Contains(FsmState state) => state != null && states.ContainsKey(state);

    /// <summary>
    /// Returns the clip of the four clip-playing animation types and null for every other action,
    /// Tk2dPlayFrame included.
    /// </summary>
    private static string Clip(FsmStateAction a) => a switch
    {
        Tk2dPlayAnimation animation => animation.clipName?.Value,
        Tk2dPlayAnimationWithEvents animation => animation.clipName?.Value,
        Tk2dPlayAnimationWithEventsV2 animation => animation.clipName?.Value,
        Tk2dPlayAnimationWithEventsV3 animation => animation.clipName?.Value,
        _ => null
    };
    /// <summary>
    /// A turn is a SendMessage to FlipSprite with no parameter type, either empty or "None".
    /// </summary>
    private static bool Turn(FsmStateAction a) => a is SendMessage message && message.functionCall?.FunctionName == "FlipSprite" &&
        (string.IsNullOrEmpty(message.functionCall.ParameterType) || message.functionCall.ParameterType == "None");
    internal static bool MovementAction(FsmStateAction action) => actions.Contains(action.GetType()) || Turn(action);
    /// <summary>
    /// Detects calls that hand hero control over or take it back, made either through SendMessage
    /// or through CallMethodProper on HeroController. Any other method name gives false.
    /// </summary>
    internal static bool ControlAction(FsmStateAction action)
    {
        string name = action switch
        {
            SendMessage message => message.functionCall?.FunctionName,
            CallMethodProper call when call.behaviour?.Value == "HeroController" => call.methodName?.Value,
            _ => null
        };
        return name is "RelinquishControl" or "RelinquishControlNotVelocity" or "RegainControl" or "StopAnimationControl" or "StartAnimationControl";
    }
    /// <summary>
    /// Both an enabled ListenForLeft and an enabled ListenForRight with an isPressed output are
    /// required; a single side, or disabled listeners, give false.
    /// </summary>
    internal static bool ListensForWalk(FsmStateAction[] actions) =>
        Array.Exists(actions, a => a.Enabled && a is ListenForLeft left && left.isPressed != null) &&
        Array.Exists(actions, a => a.Enabled && a is ListenForRight right && right.isPressed != null);

    /// <summary>
    /// A state that listens for walking always counts. When walking is already true, wider cues
    /// also count: a state playing "TurnWalk", or one holding SendEventByScale, counts only then,
    /// while "Weak Walk" counts either way.
    /// </summary>
    internal static bool WalkPhase(FsmState state, bool walking)
    {
        FsmStateAction[] actions = state.Actions ?? Array.Empty<FsmStateAction>();
        if (ListensForWalk(actions))
            return true;
        foreach (FsmStateAction action in actions)
        {
            if (!action.Enabled) continue;
            string clip = Clip(action);
            if (clip == "Weak Walk" ||
                (walking && (clip is "Weak Walk To Idle" or "Weak Walk Idle" or "TurnWalk" or "Weak TryJumpAntic" or "Weak TryAttack" ||
                action is SendEventByScale or UmbrellaMotionX)))
                return true;
        }
        return false;
    }
    /// <summary>
    /// Returns false with an empty array as soon as an enabled action plays a foreign clip or is a
    /// HeroControllerMethods, non-turn SendMessage or CallMethodProper. Enabled actions of other
    /// unlisted types are dropped without rejecting the state.
    /// </summary>
    private static bool ActorState(FsmState state, out FsmStateAction[] kept)
    {
        List<FsmStateAction> actions = new List<FsmStateAction>();
        bool motion = false;
        foreach (FsmStateAction action in state.Actions ?? Array.Empty<FsmStateAction>())
        {
            if (!action.Enabled) continue;
            string clip = Clip(action);
            if (clip != null && !clips.Contains(clip)) { kept = Array.Empty<FsmStateAction>(); return false; }
            if (action is HeroControllerMethods || (action is SendMessage && !Turn(action)) || action is CallMethodProper)
            { kept = Array.Empty<FsmStateAction>(); return false; }
            if (WeakWalkGraph.actions.Contains(action.GetType()) || Turn(action))
            {
                actions.Add(action);
                // A state holding only Wait, FloatCompare or GetVelocity2d keeps its actions but
                // still returns false, so Discover leaves it out.
                if (action is not (Wait or FloatCompare or GetVelocity2d)) motion = true;
            }
        }
        kept = actions.ToArray();
        return motion;
    }

    /// <summary>
    /// Two or more kept walk-listening states make the entry ambiguous, and the result is null.
    /// This holds unless entered is itself a kept walk-listening state: with states A and B both
    /// listening, entered = null returns null, while entered = B uses B.
    /// </summary>
    internal static WeakWalkGraph Discover(Fsm source, PlayerSlot owner, Func<object, PlayerSlot> resolve, FsmState entered = null)
    {
        FsmState[] states = source.States ?? Array.Empty<FsmState>();
        Dictionary<FsmState, FsmStateAction[]> kept = new Dictionary<FsmState, FsmStateAction[]>();
        FsmState entry = null;
        bool ambiguous = false;
        foreach (FsmState state in states)
            if (ActorState(state, out FsmStateAction[] actions))
            {
                kept.Add(state, actions);
                if (ListensForWalk(actions))
                {
                    if (entry != null) ambiguous = true;
                    entry = state;
                }
            }
        if (entered != null && kept.TryGetValue(entered, out FsmStateAction[] enteredActions) && ListensForWalk(enteredActions))
            entry = entered;
        else if (ambiguous)
            return null;
        if (entry == null) return null;

        // Breadth-first search from the entry that passes only through kept states, so a
        // transition into a rejected state cuts that branch.
        Dictionary<FsmState, FsmStateAction[]> reachable = new Dictionary<FsmState, FsmStateAction[]>();
        Queue<FsmState> queue = new Queue<FsmState>();
        queue.Enqueue(entry);
        while (queue.Count > 0)
        {
            FsmState state = queue.Dequeue();
            // A state can be queued more than once before it is visited; this skips the repeats.
            if (reachable.ContainsKey(state) || !kept.TryGetValue(state, out FsmStateAction[] actions)) continue;
            reachable.Add(state, actions);
            foreach (FsmTransition transition in state.Transitions ?? Array.Empty<FsmTransition>())
            {
                // Targets are matched by name, and the first state with that name wins.
                FsmState next = states.FirstOrDefault(s => s.Name == transition.ToState);
                if (next != null && kept.ContainsKey(next) && !reachable.ContainsKey(next)) queue.Enqueue(next);
            }
        }
        // At least one reachable state must both set velocity by scale and play "Weak Walk";
        // otherwise there is no walk to copy.
        if (!reachable.Values.Any(a => a.Any(x => x is SetVelocityByScale) && a.Any(x => Clip(x) == "Weak Walk"))) return null;
        // Only public instance fields declared on the concrete action type are checked, the same
        // fields Build copies. UseOwner stands for the source machine's owner.
        foreach (FsmStateAction[] actions in reachable.Values)
            foreach (FsmStateAction action in actions)
                foreach (FieldInfo field in action.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (field.GetValue(action) is FsmOwnerDefault target)
                    {
                        object option = target.OwnerOption == OwnerDefaultOption.UseOwner
                            ? source.Owner
                            : WeakActorTargets.Stored(target);
                        if (resolve(option) != owner) return null;
                    }
        return new WeakWalkGraph(source, entry, reachable, owner, resolve);
    }

    /// <summary>
    /// Fills the given machine with copies of the kept states. Named variables are shared through
    /// one dictionary, so two actions naming the same variable share a single copy.
    /// </summary>
    internal Fsm Build(Fsm machine, GameObject body)
    {
        var variables = new Dictionary<string, NamedVariable>(System.StringComparer.Ordinal);
        machine.Name = "Cyrorix weak movement";
        machine.Owner = owner.Hero;
        // ManualUpdate means the machine runs only when Walker calls Update and FixedUpdate.
        machine.ManualUpdate = true;
        machine.RestartOnEnable = true;
        machine.StartState = Entry.Name;
        machine.GlobalTransitions = Array.Empty<FsmTransition>();
        List<FsmState> outputStates = new List<FsmState>();
        Dictionary<string, FsmEvent> events = new Dictionary<string, FsmEvent>(StringComparer.Ordinal);
        foreach (var pair in states)
        {
            FsmState output = new FsmState(machine) { Name = pair.Key.Name, IsSequence = pair.Key.IsSequence };
            List<FsmStateAction> actions = new List<FsmStateAction>();
            foreach (FsmStateAction action in pair.Value)
            {
                // Each action type needs a public parameterless constructor; each copied field
                // goes through Value, which throws on anything it cannot copy.
                var copy = (FsmStateAction)Activator.CreateInstance(action.GetType());
                foreach (var field in action.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    field.SetValue(copy, Value(field.GetValue(action), variables, body));
                copy.Enabled = action.Enabled;
                actions.Add(copy);
            }
            output.Actions = actions.ToArray();
            List<FsmTransition> transitions = new List<FsmTransition>();
            // A transition is kept only if it has an event and its target name is in the graph.
            // Events are collected by name, and a later one with the same name replaces an earlier
            // one.
            foreach (FsmTransition transition in pair.Key.Transitions ?? Array.Empty<FsmTransition>())
                if (transition.FsmEvent != null && states.Keys.Any(x => x.Name == transition.ToState))
                {
                    events[transition.FsmEvent.Name] = transition.FsmEvent;
                    transitions.Add(new FsmTransition { FsmEvent = transition.FsmEvent, ToState = transition.ToState });
                }
            output.Transitions = transitions.ToArray();
            outputStates.Add(output);
        }
        machine.States = outputStates.ToArray();
        machine.Events = events.Values.ToArray();
        // Only named variables are in the dictionary; unnamed copies stay attached to their
        // actions but are not listed here.
        machine.Variables = new FsmVariables { FloatVariables = variables.Values.OfType<FsmFloat>().ToArray(), IntVariables = variables.Values.OfType<FsmInt>().ToArray(), BoolVariables = variables.Values.OfType<FsmBool>().ToArray(), StringVariables = variables.Values.OfType<FsmString>().ToArray(), Vector2Variables = variables.Values.OfType<FsmVector2>().ToArray(), Vector3Variables = variables.Values.OfType<FsmVector3>().ToArray() };
        return machine;
    }

    /// <summary>
    /// Copies one action field for the private machine and throws on any kind of data it does not
    /// handle. In Create this happens before registration, so a throw leaves nothing registered.
    /// </summary>
    private object Value(object value, Dictionary<string, NamedVariable> variables, GameObject body)
    {
        if (value is null) return null;
        if (value is NamedVariable variable)
        {
            if (variable is not (FsmFloat or FsmInt or FsmBool or FsmString or FsmVector2 or FsmVector3))
                throw new InvalidOperationException("Unsupported native weak variable: " + variable.GetType().Name);
            if (variable.Name.StartsWith("global/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A weak movement action references a global variable.");
            // The type is part of the key, so a float and an int both named "speed" stay separate.
            string key = variable.GetType().FullName + "|" + variable.Name;
            // Unnamed variables are never shared, and each one gets its own copy.
            if (variable.Name.Length > 0 && variables.TryGetValue(key, out NamedVariable existing))
                return existing;
            NamedVariable copy = variable.Copy();
            // The current value is set explicitly after Copy, so the private variable starts from
            // the source's live value.
            switch (variable)
            {
                case FsmFloat number: ((FsmFloat)copy).Value = number.Value; break;
                case FsmInt integer: ((FsmInt)copy).Value = integer.Value; break;
                case FsmBool flag: ((FsmBool)copy).Value = flag.Value; break;
                case FsmString text: ((FsmString)copy).Value = text.Value; break;
                case FsmVector2 plane: ((FsmVector2)copy).Value = plane.Value; break;
                case FsmVector3 space: ((FsmVector3)copy).Value = space.Value; break;
            }
            if (variable.Name.Length > 0) variables.Add(key, copy);
            return copy;
        }
        // Ownership is checked again at build time, and the copy then targets the given body
        // directly instead of its owner option.
        if (value is FsmOwnerDefault target)
        {
            object option = target.OwnerOption == OwnerDefaultOption.UseOwner
                ? Source.Owner
                : WeakActorTargets.Stored(target);
            if (resolve(option) != owner)
                throw new InvalidOperationException("The native weak movement target changed.");
            return new FsmOwnerDefault { OwnerOption = OwnerDefaultOption.SpecifyGameObject, GameObject = new FsmGameObject { Value = body } };
        }
        // Only self-targeted events are allowed, which keeps every sent event inside the private
        // machine.
        if (value is FsmEventTarget targetRef)
        {
            if (targetRef.target != FsmEventTarget.EventTarget.Self)
                throw new InvalidOperationException("A weak movement action sends outside its private graph.");
            return new FsmEventTarget { target = FsmEventTarget.EventTarget.Self };
        }
        if (value is FsmEvent) return value;
        Type type = value.GetType();
        // Primitives, enums, strings and other value types are returned as they are, so copy and
        // source share these values.
        if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType) return value;
        if (value is FunctionCall function)
        {
            if (function.FunctionName != "FlipSprite")
                throw new InvalidOperationException("Non-actor call in weak movement graph.");
            // The turn call is rebuilt with no parameter and an empty object parameter.
            return new FunctionCall { FunctionName = function.FunctionName, ParameterType = "None", ObjectParameter = new FsmObject() };
        }
        throw new InvalidOperationException("Unsupported native weak action data: " + type.FullName);
    }

    /// <summary>
    /// Builds, binds ownership and registers the Permission before Init and Start. If starting
    /// fails, Stop(true) tears the machine down and the original exception is rethrown; if cleanup
    /// fails too, both failures are joined.
    /// </summary>
    internal IWeakWalker Create(LocalSession session, PlayerSlot player, Func<bool> current)
    {
        Fsm machine = Build(new Fsm(), player.Hero.gameObject);
        // Replaces the owner.Hero set by Build with this player's hero.
        machine.Owner = player.Hero;
        foreach (FsmState state in machine.States)
            state.SaveActions();
        ActorFsmOwnership.Bind(session, player, machine);
        Permission allowance = new Permission(current);
        permissions.Add(machine, allowance);
        Walker walker = new Walker(session, player, machine, allowance);
        try
        {
            machine.Init(player.Hero);
            machine.Start();
        }
        catch (Exception failure)
        {
            try { walker.Stop(true); }
            catch (Exception cleanupFailure) { throw RoutineErrors.Join("Native weak graph preparation and cleanup failed.", failure, cleanupFailure); }
            throw;
        }
        return walker;
    }

    /// <summary>
    /// Shared between the permissions table and the Walker. Closed is set once by Stop, and
    /// FailureReported limits ReportFailure to one log.
    /// </summary>
    private sealed class Permission
    {
        internal readonly Func<bool> Current;
        internal bool Closed;
        internal bool FailureReported;

        internal Permission(Func<bool> current) => Current = current;
    }

    /// <summary>
    /// Once stopped, Update and FixedUpdate do nothing.
    /// </summary>
    private sealed class Walker : IWeakWalker
    {
        private readonly LocalSession session;
        private readonly PlayerSlot player;
        private readonly Permission permission;
        private bool closed;
        public Fsm Machine { get; }

        internal Walker(LocalSession session, PlayerSlot player, Fsm machine, Permission permission)
        {
            this.session = session; this.player = player; Machine = machine; this.permission = permission;
        }
        public void Update() { if (!closed) Machine.Update(); }
        public void FixedUpdate() { if (!closed) Machine.FixedUpdate(); }
        /// <summary>
        /// A repeated call returns at once. The Permission closes first, so Permitted refuses the
        /// machine during teardown. With ownsMotion false, windObject is cleared on each
        /// UmbrellaMotionX copy before disabling.
        /// </summary>
        public void Stop(bool ownsMotion)
        {
            if (closed) return;
            closed = true; permission.Closed = true;
            if (!ownsMotion)
                foreach (FsmState state in Machine.States)
                    foreach (FsmStateAction action in state.Actions)
                        if (action is UmbrellaMotionX)
                            FieldAccess.Field(typeof(UmbrellaMotionX), "windObject").SetValue(action, null);
            ActorFsmOwnership.Bind(session, player, Machine);
            // The active state is read before OnDisable, so its animation callbacks can be retired
            // afterwards.
            FsmState active = Machine.ActiveState;
            // Each cleanup step runs even if an earlier one threw, and all failures are thrown
            // together at the end.
            RoutineErrors errors = default;
            try { Machine.OnDisable(); } catch (Exception failure) { errors.Add(failure); }
            if (active != null) { try { AnimationCallbacks.RetireState(active); } catch (Exception failure) { errors.Add(failure); } }
            try { Machine.OnDestroy(); } catch (Exception failure) { errors.Add(failure); }
            errors.Throw("Native weak graph cleanup failed.");
        }
    }
}
