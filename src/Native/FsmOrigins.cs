/*
 * Keeps a per-thread record of the state machine state, action and phase being run, so other code
 * can ask which action or machine is executing. Enter returns a Lease that saves the previous
 * values and installs new ones. Disposing the Lease puts the saved values back, so nested scopes
 * unwind in reverse order. The lookups fall back from the scoped action, to the scoped state's
 * active action, to PlayMaker's execution stack.
 */
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace Cyrorix.Silksong.Native {
    internal static class FsmOrigins {
        [System.ThreadStatic]
        internal static FsmState State;

        [System.ThreadStatic]
        internal static FsmStateAction Action;

        [System.ThreadStatic]
        internal static string Phase;

        internal static Lease Enter(FsmState state, FsmStateAction action, string phase) =>
            new(state, action, phase);

        internal static FsmStateAction ExecutingAction =>
            Action ?? State?.ActiveAction ?? FsmExecutionStack.ExecutingAction;

        internal static Fsm ExecutingMachine =>
            ExecutingAction?.Fsm ?? State?.Fsm ?? FsmExecutionStack.ExecutingFsm;

        /// <summary>
        /// Labels which source ExecutingAction drew on, in the same order. When neither scoped
        /// value is set it gives the last label, whether or not the stack holds an action.
        /// </summary>
        internal static string ActionOrigin =>
            Action != null ? "action-scope" :
            State?.ActiveAction != null ? "state-active-action" :
            "native-execution-stack";

        /// <summary>
        /// Builds a one-line diagnostic. The state name prefers the scoped state, then the action's
        /// own state, then the machine's active state.
        /// </summary>
        internal static string Describe() {
            FsmStateAction action = ExecutingAction;
            Fsm machine = action?.Fsm ?? State?.Fsm ?? FsmExecutionStack.ExecutingFsm;
            return "fsm=" + (machine?.Name ?? "none") +
                " object=" + (machine?.GameObjectName ?? "none") +
                " state=" + (State?.Name ?? action?.State?.Name ?? machine?.ActiveStateName ?? "none") +
                " phase=" + (Phase ?? "native") +
                " action=" + (action?.GetType().FullName ?? "none") +
                (action is HeroControllerMethods active ? " method=" + active.method : "");
        }

        internal readonly struct Lease : System.IDisposable {
            private readonly FsmState state;
            private readonly FsmStateAction action;
            private readonly string phase;

            /// <summary>
            /// Saves the outgoing values before overwriting them, so leases must be disposed in the
            /// reverse order they were taken, as a using block does.
            /// </summary>
            internal Lease(FsmState next, FsmStateAction nextAction, string nextPhase) {
                state = State;
                action = Action;
                phase = Phase;
                State = next;
                Action = nextAction;
                Phase = nextPhase;
            }

            public void Dispose() {
                State = state;
                Action = action;
                Phase = phase;
            }
        }
    }
}
