/*
 * Wraps the dialogue box's own close-and-end enumerator so it runs in the context of the player
 * who owns the closing conversation, and only while that conversation is still current. Wrap
 * replaces the enumerator's onBoxHidden callback with Close.Hidden, registers the Close per box in
 * the active map and returns an OwnedRoutine around it. Child gives routines started during a
 * Close step to the same player. Two thread-static pointers mark the Close being stepped
 * (executing) and the one delivering its callback (completing); the static footer hooks read the
 * latter. Retire and Clear stop the Close routines of one player or of all players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native {
    internal sealed class DialogueCloseRoutines {
        /// <summary>
        /// Outside a callback delivery every footer is allowed; during one, only the delivering
        /// Close's own NPC is checked, and it passes only while that Close is admitted, the
        /// instigator is cleared and the NPC is alive.
        /// </summary>
        internal static bool NativeFooterAllowed(NPCControlBase npc) { return completing?.FooterAllowed(npc) ?? true; }
        /// <summary>
        /// Gives null outside a delivery or for another NPC; otherwise a check that can be run
        /// later to re-validate the conversation.
        /// </summary>
        internal static Func<bool> CaptureNativeFooter(NPCControlBase npc) { return completing?.CaptureFooter(npc); }
        internal DialogueCloseRoutines(LocalSession s, Func<UnityEngine.Object, bool> alive = null,
                                       Func<IEnumerator, bool> step = null,
                                       Action<DialogueBox> hide = null) {
            // Each hook falls back to live game behaviour when null: Unity's bool conversion
            // (false for destroyed objects), a plain MoveNext, and DialogueBox.HideInstant.
            this.s = s; this.alive = alive ?? (box => (bool)box);
            this.step = step ?? (inner => inner.MoveNext()); this.hide = hide ?? (_ => DialogueBox.HideInstant());
        }
        /// <summary>
        /// One close of one box for one player, handed to OwnedRoutine as its enumerator; Dispose
        /// drives the native close to its end while it is still allowed to advance.
        /// </summary>
        private sealed class Close : IEnumerator, IDisposable {
            internal readonly DialogueCloseRoutines manager;
            internal readonly DialogueBox box;
            internal readonly PlayerSlot player;
            private readonly NPCControlBase npc;
            private readonly object token;
            private readonly ActorPreparation identity;
            private readonly IEnumerator native;
            private readonly System.Action callback;
            private readonly long dialogueSerial;
            internal OwnedRoutine Routine;
            /// <summary>
            /// yielded records whether the native close ever returned true, which Dispose uses to
            /// decide whether the box must be hidden first; callbackDelivered makes the original
            /// callback run at most once.
            /// </summary>
            private bool disposed, finished, finishing, yielded, inStep, callbackDelivered;
            internal bool InStep { get { return inStep; } }
            internal Close(DialogueCloseRoutines manager, DialogueBox box, NPCControlBase npc,
                           PlayerSlot player, object token, IEnumerator native) {
                this.manager = manager; this.box = box; this.npc = npc; this.player = player; this.token = token; this.native = native;
                identity = new ActorPreparation(manager.s, player);
                // A later dialogue raises the serial, which ends admission for this Close.
                dialogueSerial = manager.s.InteractionRouting.DialogueSerial;
                callback = (System.Action)NativeCallback.GetValue(native);
                // From here the native code calls Hidden instead of the original callback, which
                // is kept and delivered by Hidden.
                NativeCallback.SetValue(native, new System.Action(Hidden));
            }
            private bool SessionCurrent { get { return LocalSession.Active == manager.s; } }
            /// <summary>
            /// Every fact captured at construction must still hold, and this Close must still be
            /// the one registered for a box that is alive and is still the static DialogueBox
            /// instance.
            /// </summary>
            internal bool Admitted {
                get {
                    Close current;
                    return !disposed && SessionCurrent && identity.Current &&
                           dialogueSerial == manager.s.InteractionRouting.DialogueSerial &&
                           manager.s.InteractionRouting.ClosingCurrent(token) &&
                           manager.active.TryGetValue(box, out current) && ReferenceEquals(current, this) &&
                           manager.alive(box) && ReferenceEquals(DialogueCloseRoutines.Box.Get(), box);
                }
            }
            private bool MayAdvance {
                // Once the native close clears the box's instigator, this turns false and further
                // stepping stops.
                get { return Admitted && ReferenceEquals(Instigator.Get(box), npc); }
            }
            private void Hidden() {
                // Do not invoke the callback unless the current close step is actually waiting inside
                // the native finish.
                if (!inStep || !Admitted || !ReferenceEquals(Instigator.Get(box), null) || !manager.alive(npc) || callbackDelivered) {
                    return;
                }
                callbackDelivered = true;
                var outer = DialogueCloseRoutines.completing;
                // Footer hooks called by the original callback find this Close through completing;
                // the finally restores the outer value even if the callback throws.
                DialogueCloseRoutines.completing = this;
                try {
                    callback?.Invoke();
                    if (Admitted) manager.s.InteractionRouting.FaultedDialogueFooter(token);
                } finally { DialogueCloseRoutines.completing = outer; }
            }
            internal bool FooterAllowed(NPCControlBase candidate) {
                return !ReferenceEquals(candidate, npc) || (Admitted && ReferenceEquals(Instigator.Get(box), null) && manager.alive(npc));
            }
            internal Func<bool> CaptureFooter(NPCControlBase candidate) {
                if (!ReferenceEquals(candidate, npc)) return null;
                return DeferredFooterCurrent;
            }
            /// <summary>
            /// Unlike Admitted, this does not require the Close to be undisposed or still
            /// registered, so a footer deferred past disposal still passes while the conversation
            /// itself is unchanged.
            /// </summary>
            private bool DeferredFooterCurrent() {
                return callbackDelivered && SessionCurrent && identity.Current && dialogueSerial ==
                    manager.s.InteractionRouting.DialogueSerial && manager.s.InteractionRouting.ClosingCurrent(token)
                    && manager.alive(npc) && manager.alive(box) && ReferenceEquals(DialogueCloseRoutines.Box.Get(), box)
                    && ReferenceEquals(Instigator.Get(box), null);
            }
            public object Current { get { return native.Current; } }
            private bool Advance() {
                // Child recognises nested routines through executing, which is restored in the
                // finally so nested Advance calls unwind correctly.
                var outer = DialogueCloseRoutines.executing;
                DialogueCloseRoutines.executing = this;
                inStep = true;
                try { using (manager.s.Context.Enter(player)) {
                    bool more = manager.step(native);
                    yielded |= more;
                    if (!more) finished = true;
                    return more;
                } } catch { finished = true; throw; }
                finally { inStep = false; DialogueCloseRoutines.executing = outer; }
            }
            public bool MoveNext() {
                if (disposed || finished) return false;
                // The first failed check ends the routine for good.
                if (!MayAdvance) { finished = true; return false; }
                return Advance();
            }
            public void Reset() { throw new NotSupportedException(); }
            public void Dispose() {
                // finishing blocks re-entry from the native code's own finally during the steps
                // below.
                if (disposed || finishing) return;
                finishing = true;
                try {
                    bool calledBack = false;
                    // At most two passes. Example: the native close yielded once; pass 0 hides the
                    // box in the player's context, then Advance returns false, finished is set and
                    // the loop ends.
                    for (int phase = 0; !finished && MayAdvance && phase < 2; phase++) {
                        if (yielded && !calledBack) {
                            calledBack = true;
                            using (manager.s.Context.Enter(player)) {
                                manager.hide(box);
                                if (!MayAdvance) break;
                            }
                        }
                        Advance();
                    }
                    // Still advancing after two passes means the native close did not end in the
                    // expected steps, so this stops with an error instead of looping.
                    if (!finished && MayAdvance) {
                        throw new InvalidOperationException(
                            "El cierre nativo de diálogo cambió su contrato de finalización.");
                    }
                } finally {
                    disposed = true;
                    Close current;
                    // Only this Close's own entry is removed, never one that has replaced it.
                    if (manager.active.TryGetValue(box, out current) && ReferenceEquals(current, this))
                        manager.active.Remove(box);
                    (native as IDisposable)?.Dispose();
                }
            }
        }
        /// <summary>
        /// Single throws during type initialisation if there is not exactly one such nested type,
        /// so the whole class becomes unusable.
        /// </summary>
        private static readonly Type NativeType = typeof(DialogueBox).GetNestedTypes(BindingFlags.NonPublic)
            .Single(t => t.Name.StartsWith("<CloseAndEnd>", StringComparison.Ordinal));
        private static readonly FieldInfo NativeHost = FieldAccess.Field(NativeType, "<>4__this");
        private static readonly FieldInfo NativeCallback = FieldAccess.Field(NativeType, "onBoxHidden");
        private static readonly FieldAccess.InstanceField<DialogueBox, NPCControlBase> Instigator = FieldAccess.Instance<DialogueBox, NPCControlBase>("instigator");
        private static readonly FieldAccess.StaticField<DialogueBox> Box = FieldAccess.Static<DialogueBox>(typeof(DialogueBox), "_instance");
        /// <summary>
        /// Keyed by reference identity; at most one Close per box.
        /// </summary>
        private readonly Dictionary<DialogueBox, Close> active = new Dictionary<DialogueBox, Close>(ReferenceComparer<DialogueBox>.Instance);
        [ThreadStatic] private static Close executing;
        [ThreadStatic] private static Close completing;
        static DialogueCloseRoutines() {
            if (NativeHost.FieldType != typeof(DialogueBox) || NativeCallback.FieldType != typeof(System.Action))
                throw new NotSupportedException("El cierre nativo de diálogo necesita revisar su contrato antes de usar este ensamblado del juego.");
        }
        private readonly LocalSession s;
        private readonly Func<UnityEngine.Object, bool> alive;
        private readonly Func<IEnumerator, bool> step;
        private readonly Action<DialogueBox> hide;
        /// <summary>
        /// While above zero, Wrap returns every native enumerator unchanged, so closes begun during
        /// cleanup are not wrapped again.
        /// </summary>
        private int clearing;
        internal IEnumerator Wrap(DialogueBox box, IEnumerator native) {
            // Only the exact close enumerator bound to this box is wrapped; anything else passes
            // through.
            if (clearing > 0 || native.GetType() != NativeType || NativeHost.GetValue(native) != (object)box)
                return native;
            var npc = Instigator.Get(box);
            object token;
            var player = s.InteractionRouting.ClosingOwner(box, npc, out token);
            if (player == null || token == null) {
                // With no owner but a routing binding on the box or its NPC, the native close is
                // disposed and an empty routine runs in its place; with no binding the game's
                // close runs untouched.
                if (s.InteractionRouting.HasBinding(box) || (object)npc != null && s.InteractionRouting.HasBinding(npc)) {
                    (native as IDisposable)?.Dispose();
                    return PartyDeath.Empty();
                }
                return native;
            }
            var routine = new Close(this, box, npc, player, token, native);
            // The new Close is registered before the previous routine is disposed, so the previous
            // Close's finally sees it is no longer current and leaves the new entry in place.
            Close previous; active.TryGetValue(box, out previous); active[box] = routine;
            // If disposing the previous routine throws, the new Close is disposed too and the
            // error propagates.
            try { if (previous != null) previous.Routine?.Dispose(); } catch { routine.Dispose(); throw; }
            try { routine.Routine = new OwnedRoutine(s, player, routine); return routine.Routine; }
            catch { routine.Dispose(); throw; }
        }
        internal IEnumerator Child(DialogueBox box, IEnumerator native) {
            var running = executing;
            // Only a routine started during an admitted step of this manager's Close for the same
            // box is taken over; any other passes through.
            if (running == null || running.manager != this || !ReferenceEquals(running.box, box) || !running.Admitted) return native;
            return new OwnedRoutine(s, running.player, native);
        }
        /// <summary>
        /// Disposing the OwnedRoutine disposes the Close, and the finally then drops the map entry
        /// if it still points at this Close.
        /// </summary>
        private void Stop(Close close) {
            try { close.Routine?.Dispose(); }
            finally {
                // Once Dispose enters the native machine, its own finally may observe its own box
                // identity and remove the active Close as `finishing` completes—even before
                // OwnedRoutine.Dispose returns. Never mutate the shared dictionary while in that step.
                Close current; if (!close.InStep && active.TryGetValue(close.box, out current) && ReferenceEquals(current, close)) active.Remove(close.box);
            }
        }
        internal void Retire(PlayerSlot p) {
            var errors = new List<Exception>();
            // The values are copied first because Stop removes entries; errors are collected so
            // one failure does not skip the remaining closes.
            foreach (var close in active.Values.ToArray()) if (ReferenceEquals(close.player, p)) {
                try { Stop(close); } catch (Exception exception) { errors.Add(exception); }
            }
            if (errors.Count > 0) throw new AggregateException("Dialogue retirement cleanup failed.", errors);
        }
        internal void Clear() {
            // Raising clearing first makes any Wrap triggered while stopping return its native
            // enumerator unchanged.
            clearing++;
            try {
                var errors = new List<Exception>();
                foreach (var close in active.Values.ToArray()) // native Dispose may remove entries
                    try { Stop(close); } catch (Exception exception) { errors.Add(exception); }
                if (errors.Count > 0) throw new AggregateException("Dialogue close cleanup failed.", errors);
            } finally { clearing--; }
        }
    }
}
