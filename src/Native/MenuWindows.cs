/*
 * Ties a native menu component, such as a yes/no box or map marker menu, to the player who opened
 * it, so that only that player's input and answers reach it. Begin creates a Run, maps the
 * component and the objects reachable from it to that Run in a weak table, and adds the Run to the
 * session's World. Input hooks then use For, Allows, TryOwner and Enter to find the owner and to
 * run code inside that player's context. Once, Answer, Cleanup and Counter wrap callbacks so they
 * are refused when already used or when the Run is stale. Tick cancels Runs whose owner or origin
 * is gone, Retire cancels one player's Runs, and WorldChanged abandons them all and bumps the
 * epoch so none can be current again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Diagnostics;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal static class MenuWindows
{
    /// <summary>
    /// Delegates for the native operations a Run needs; the defaults reach into game types by
    /// reflection, and Configure can install another set for a session.
    /// </summary>
    internal sealed class Backend
    {
        internal Func<Component, IEnumerable<object>> Readers = NativeReaders;
        /// <summary>
        /// Uses Unity's object truthiness, so a destroyed component counts as dead even though the
        /// reference is not null.
        /// </summary>
        internal Func<Component, bool> Alive = static (Component component) => component;
        internal Action<LocalSession, Component> Prepare = static (LocalSession session, Component component) => session.PrepareInventory(component.gameObject);
        /// <summary>
        /// Reads the static _instance field of the given type and yields null when that value is
        /// not a YesNoBox.
        /// </summary>
        internal Func<Type, YesNoBox> Question = static (Type type) => FieldAccess.Field(type, "_instance").GetValue(null) as YesNoBox;
        internal Action<Component> Close = NativeAbandon;
    }

    /// <summary>
    /// Per-session state. WorldChanged bumps Epoch; a Run captures it at construction and stays
    /// current only while the two still match.
    /// </summary>
    internal sealed class World
    {
        internal readonly Backend Backend;
        internal long Epoch;
        internal readonly List<Run> Runs = [];
        internal World(Backend backend) => Backend = backend;
    }

    /// <summary>
    /// One open menu owned by one player. Its checks are layered: BodyCurrent (epoch, session and
    /// mapping still hold), OriginCurrent (also not abandoned and the FSM still in the opening
    /// state), ActorAvailable (player still usable), Available (component alive, witness true) and
    /// InputAllowed (not closing or answered).
    /// </summary>
    internal sealed class Run
    {
        internal readonly LocalSession Session;
        internal readonly PlayerSlot Player;
        internal readonly Component Source;
        private readonly World world;
        private readonly ActorPreparation identity;
        private readonly long epoch;
        private readonly Func<bool>? witness;
        private readonly Action<Exception>? failed;
        private readonly FsmStateAction? action;
        private readonly FsmState? state;
        /// <summary>
        /// Phases already logged by Reject, so repeated refusals of the same kind are traced only
        /// once per Run.
        /// </summary>
        private readonly HashSet<string> rejected = [];
        private readonly long generation;
        private bool abandoned;
        private bool answered;
        internal bool Closing;
        internal bool Opening;
        /// <summary>
        /// Set while an answered quest box keeps the Run alive after closing; while it is set,
        /// Finish leaves the Run in World.Runs.
        /// </summary>
        private QuestPromptWait? questPrompt;

        internal Run(LocalSession s, PlayerSlot p, Component source, World world, Func<bool>? witness, Action<Exception>? failed)
        {
            this.Session = s;
            this.Player = p;
            this.Source = source;
            this.world = world;
            this.identity = new ActorPreparation(s, p);
            this.epoch = world.Epoch;
            this.witness = witness;
            this.failed = failed;
            // Generation at open time, kept for the trace output of Reject and Cancel.
            this.generation = p.Handle.Generation;
            // Captures the FSM action running right now if it is a YesNoAction, together with its
            // state, so OriginCurrent can tell when that FSM has moved on; menus opened outside
            // such an action keep both null and skip that check.
            this.action = FsmOrigins.ExecutingAction as YesNoAction;
            this.state = this.action?.State;
        }
        /// <summary>
        /// The last lookup makes a Run stale as soon as another Run claims the same source in
        /// Readers, for example when Begin reopens the component.
        /// </summary>
        internal bool BodyCurrent => this.epoch == this.world.Epoch && ReferenceEquals(LocalSession.Active, this.Session) && this.Session.Bound && this.identity.Current && Readers.TryGetValue(this.Source, out Run? run) && ReferenceEquals(run, this);
        internal bool PlaybackCurrent => this.BodyCurrent && !this.abandoned;
        private bool OriginCurrent => !this.abandoned && this.BodyCurrent && (this.action == null || (ReferenceEquals(this.action.State, this.state) && ReferenceEquals(this.action.Fsm?.ActiveState, this.state)));
        private bool ActorAvailable => this.OriginCurrent && this.Player.Requested && this.Player.Ready && this.Player.Connected && !this.Player.Down && !this.Player.Suspended && this.Player.Error.Length == 0;
        /// <summary>
        /// ActorAvailable is evaluated again after Alive and after the witness, so a change those
        /// calls make to the player or origin is still caught.
        /// </summary>
        internal bool Available => this.ActorAvailable && this.world.Backend.Alive(this.Source) && this.ActorAvailable && (this.witness?.Invoke() ?? true) && this.ActorAvailable;
        internal bool InputAllowed => this.Available && !this.Closing && !this.answered;
        /// <summary>
        /// Maps each reader object to this Run, replacing any earlier owner; Remove comes before
        /// Add because ConditionalWeakTable.Add throws on an existing key. The source is remapped
        /// last, and the traced count covers only the reader objects. Then the backend's Prepare
        /// step runs.
        /// </summary>
        internal void Bind()
        {
            var bound = 0;
            foreach (var target in this.world.Backend.Readers(this.Source))
            {
                Readers.Remove(target);
                Readers.Add(target, this);
                bound++;
            }
            Readers.Remove(this.Source);
            Readers.Add(this.Source, this);
            this.world.Backend.Prepare(this.Session, this.Source);
            this.Session.Trace?.Record("menu-window", "bind type=" + this.Source.GetType().Name + " readers=" + bound + " generation=" + this.Player.Handle.Generation + " epoch=" + this.epoch, this.Player.Index + 1);
        }
        internal Scope Enter() => new(this);
        /// <summary>
        /// Returns null for a null callback. The wrapper runs the callback at most once, inside the
        /// owner's context; a second call, or a call after the Run stops being Available, is logged
        /// and dropped. A throwing callback triggers Fail before the exception propagates.
        /// </summary>
        internal Action Once(Action? callback)
        {
            if (callback == null) return null!;
            var used = false;
            return () =>
            {
                if (used || !this.Available) this.Reject("callback");
                else
                {
                    used = true;
                    using var _ = this.Enter();
                    try { callback(); }
                    catch (Exception error) { this.Fail(error); throw; }
                }
            };
        }
        /// <summary>
        /// The answered flag belongs to the Run, so only the first answer across all wrappers from
        /// this Run is accepted. Setting Closing also turns off InputAllowed for the rest of the
        /// close.
        /// </summary>
        internal Action Answer(Action? callback) => () =>
        {
            if (this.answered || !this.Available) this.Reject("answer");
            else
            {
                this.answered = true;
                this.Closing = true;
                this.Session.Trace?.Record("menu-window", "answer type=" + this.Source.GetType().Name + " generation=" + this.Player.Handle.Generation, this.Player.Index + 1);
                using var _ = this.Enter();
                try { callback?.Invoke(); }
                catch (Exception error) { this.Fail(error); throw; }
            }
        };
        /// <summary>
        /// Checks only BodyCurrent, not Available, so the close-fade callback still runs after the
        /// owner or origin became unavailable, as long as epoch, session and mapping hold.
        /// </summary>
        internal Action<bool>? Cleanup(Action<bool> callback)
        {
            var used = false;
            return value =>
            {
                if (used || !this.BodyCurrent) this.Reject("close-fade");
                else
                {
                    used = true;
                    using var _ = this.Enter();
                    callback(value);
                }
            };
        }
        internal void Reject(string phase)
        {
            if (!this.rejected.Add(phase)) return;
            this.Session.Trace?.Record("menu-window", "rejected phase=" + phase + " type=" + this.Source.GetType().Name + " capturedGeneration=" + this.generation + " currentGeneration=" + this.Player.Handle.Generation + " epoch=" + this.epoch + " worldEpoch=" + this.world.Epoch + " bodyCurrent=" + this.BodyCurrent + " abandoned=" + this.abandoned + " closing=" + this.Closing + " answered=" + this.answered +
                " requested=" + this.Player.Requested + " ready=" + this.Player.Ready + " down=" + this.Player.Down + " connected=" + this.Player.Connected + " inventoryVersion=" + this.Session.Inventory.Version + " requestVersion=" + (this.Session.InteractionRouting?.Version ?? 0) + " originAction=" + (this.action?.GetType().Name ?? "native") + " originState=" + (this.state?.Name ?? "none"),
                this.Player.Index + 1);
        }
        /// <summary>
        /// While a quest prompt is held, the Run stays listed so Tick keeps driving it;
        /// ClearQuestPrompt calls Finish again to remove it.
        /// </summary>
        internal void Finish()
        {
            this.Closing = true;
            if (this.questPrompt == null) this.world.Runs.Remove(this);
        }
        internal bool QuestOriginActive => this.action != null && ReferenceEquals(this.action.State, this.state) && ReferenceEquals(this.action.Fsm?.ActiveState, this.state);
        internal bool WaitingForQuestPrompt => this.questPrompt != null;
        /// <summary>
        /// Holding is allowed only after an answer on a QuestYesNoBox opened from a QuestYesNo or
        /// QuestYesNoV2 action, while the Run is still Available.
        /// </summary>
        internal bool CanHoldQuestPrompt => this.answered && this.Closing && this.Source is QuestYesNoBox && this.action is QuestYesNo or QuestYesNoV2 && this.Available;
        internal QuestPromptWait? HoldQuestPrompt(Action? complete, Action? close)
        {
            // Returns null rather than replacing an existing wait, so a Run holds at most one
            // wait.
            if (!this.CanHoldQuestPrompt || this.questPrompt != null) return null;
            return this.questPrompt = new QuestPromptWait(this, complete, close);
        }
        internal void ClearQuestPrompt(QuestPromptWait wait)
        {
            // A wait that is no longer the Run's current one is ignored.
            if (!ReferenceEquals(this.questPrompt, wait)) return;
            this.questPrompt = null;
            this.Finish();
        }
        internal void TickQuestPrompt(float delta) => this.questPrompt?.Tick(delta);
        /// <summary>
        /// Does nothing for an abandoned or stale Run. Otherwise it abandons with close and reports
        /// the error to the failure callback, and both steps run even if the first throws. When
        /// only the original error occurred, Fail returns and the caller rethrows it; cleanup
        /// errors are joined with it and thrown from here.
        /// </summary>
        internal void Fail(Exception error)
        {
            if (this.abandoned || !this.BodyCurrent) return;
            this.Session.Trace?.Record("menu-window", "callback failure type=" + this.Source.GetType().Name + " generation=" + this.Player.Handle.Generation + " error=" + error, this.Player.Index + 1);
            Exception? cleanup = null;
            try { this.Abandon(true); }
            catch (Exception inner) { cleanup = inner; }
            try { this.failed?.Invoke(error); }
            catch (Exception inner) { cleanup = cleanup == null ? inner : RoutineErrors.Join("Menu cleanup failed", cleanup, inner); }
            if (cleanup != null) throw RoutineErrors.Join("Menu callback and cleanup failed", error, cleanup);
        }
        internal void Cancel(string reason)
        {
            if (this.abandoned) return;
            // A stale Run is only marked abandoned: the native menu is not closed and the failure
            // callback is not called.
            if (!this.BodyCurrent) { this.Abandon(false); return; }
            this.Session.Trace?.Record("menu-window", "cancel reason=" + reason + " type=" + this.Source.GetType().Name + " generation=" + this.generation, this.Player.Index + 1);
            // Errors from both steps are gathered, so the failure callback still runs when closing
            // throws.
            var errors = new RoutineErrors();
            try { this.Abandon(true); }
            catch (Exception error) { errors.Add(error); }
            try { this.failed?.Invoke(new OperationCanceledException(reason)); }
            catch (Exception error) { errors.Add(error); }
            errors.Throw("Menu cancellation cleanup failed.");
        }
        /// <summary>
        /// Repeated calls do nothing. Currency is read before the flags change. The native
        /// component is closed only when close is asked and the Run was current, inside the owner's
        /// context, and Close runs even if cancelling the quest wait throws. The Run always leaves
        /// World.Runs, but its Readers entries stay, so those targets keep refusing input until
        /// they are remapped.
        /// </summary>
        internal void Abandon(bool close)
        {
            if (this.abandoned) return;
            var current = this.BodyCurrent;
            this.abandoned = true;
            this.Closing = true;
            try
            {
                if (close && current)
                {
                    using var _ = this.Enter();
                    try { this.questPrompt?.Cancel(true); }
                    finally { this.world.Backend.Close(this.Source); }
                }
                else this.questPrompt?.Cancel(false);
            }
            finally { this.world.Runs.Remove(this); }
        }
    }

    /// <summary>
    /// Makes a Run the thread's executing Run and enters its player's native context; Dispose
    /// undoes both, so nested scopes must be disposed innermost first. A default Scope has no Run
    /// and disposes as a no-op.
    /// </summary>
    internal readonly struct Scope : IDisposable
    {
        internal readonly Run Run;
        private readonly Run? previous;
        private readonly NativeContext.Lease context;
        internal Scope(Run run)
        {
            this.Run = run;
            this.previous = executing;
            this.context = run.Session.Context.Enter(run.Player, false);
            executing = run;
        }
        public void Dispose()
        {
            if (this.Run == null) return;
            try { this.context.Dispose(); }
            finally { executing = this.previous; }
        }
    }

    /// <summary>
    /// Run whose Scope is innermost on this thread; Current exposes it only while it is still
    /// BodyCurrent.
    /// </summary>
    [ThreadStatic]
    private static Run? executing;
    /// <summary>
    /// Weak keys: a mapping does not by itself keep its session or UI object alive.
    /// </summary>
    private static readonly ConditionalWeakTable<LocalSession, World> Worlds = [];
    /// <summary>
    /// Maps the source and each reader object to its owning Run; Find also resolves an Fsm through
    /// its Owner.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Run> Readers = [];
    private static readonly FieldAccess.InstanceField<YesNoBox, bool> Selected = FieldAccess.Instance<YesNoBox, bool>("selectedState");

    /// <summary>
    /// Replaces the session's World, together with its epoch and Runs, with a new one using the
    /// given backend.
    /// </summary>
    internal static void Configure(LocalSession s, Backend backend)
    {
        Worlds.Remove(s);
        Worlds.Add(s, new World(backend));
    }
    /// <summary>
    /// Creates a World with the default backend on first use.
    /// </summary>
    private static World Get(LocalSession s) => Worlds.GetValue(s, _ => new World(new Backend()));
    internal static Run? Current => executing?.BodyCurrent == true ? executing : null;
    /// <summary>
    /// Returns null when the session cannot host a menu, or when the acting player (the context
    /// player, otherwise the primary) is not requested, ready and current. A Run still Opening on
    /// the same source is returned as it is, so a nested open reuses it.
    /// </summary>
    internal static Run? Begin(LocalSession s, Component source)
    {
        if (!s.Bound || !s.NativeStateCurrent || s.Context.IsTargetSelection) return null;
        var current = Current;
        if (current?.Opening == true && ReferenceEquals(current.Source, source)) return current;
        var player = s.Context.Current ?? s.Primary;
        if (!player.Requested || !player.Ready || !s.IsCurrent(player))
        {
            return null;
        }
        var witness = s.InteractionRouting?.MenuWitness(player);
        var failure = s.InteractionRouting?.MenuFailure(player);
        // When the player owns the inventory, the inventory replaces the routing witness. For
        // example, with Version 7 at open, the witness turns false once Version leaves 7 or
        // ownership moves, and Tick then cancels the Run. The failure callback requests a close
        // only if the inventory is still Version 7 and owned by this player.
        if (ReferenceEquals(s.Inventory.Owner, player))
        {
            var inventoryVersion = s.Inventory.Version;
            witness = () => s.Inventory.Version == inventoryVersion && ReferenceEquals(s.Inventory.Owner, player);
            failure = _ =>
            {
                if (s.Inventory.Version == inventoryVersion && ReferenceEquals(s.Inventory.Owner, player)) s.Inventory.RequestClose();
            };
        }
        var world = Get(s);
        var run = new Run(s, player, source, world, witness, failure);
        // An earlier Run on this source is abandoned first, which closes the component if that Run
        // was still current.
        if (Readers.TryGetValue(source, out var previous)) previous.Abandon(true);
        Readers.Remove(source);
        Readers.Add(source, run);
        world.Runs.Add(run);
        // If Bind throws, Fail abandons the new Run and reports the error before it is rethrown.
        try { run.Bind(); }
        catch (Exception error)
        {
            run.Fail(error);
            throw;
        }
        return run;
    }
    internal static YesNoBox? Question(LocalSession s, Type type) => Get(s).Backend.Question(type);
    /// <summary>
    /// Clears the box's private selectedState flag.
    /// </summary>
    internal static void ResetSelection(YesNoBox box) => Selected.Set(box, false);
    private static bool Find(object? target, out Run? run)
    {
        if (Readers.TryGetValue(target!, out run)) return true;
        if (target is Fsm fsm && fsm.Owner is { } owner) return Readers.TryGetValue(owner, out run);
        return false;
    }
    internal static Run? For(LocalSession s, object? target) => s.Bound && Find(target, out var run) && ReferenceEquals(run!.Session, s) && run.BodyCurrent ? run : null;
    /// <summary>
    /// Returns true for any mapped target, even a stale one, and leaves owner null unless the Run
    /// belongs to this session and is current. Callers can thus tell an unowned target from one
    /// whose owner is gone.
    /// </summary>
    internal static bool TryOwner(LocalSession s, object? target, out PlayerSlot? owner)
    {
        owner = null;
        if (!s.Bound || !Find(target, out var run)) return false;
        if (ReferenceEquals(run!.Session, s) && run.BodyCurrent) owner = run.Player;
        return true;
    }
    /// <summary>
    /// Unmapped targets, and every target while the session is unbound, are unrestricted; a mapped
    /// target accepts input only when its Run belongs to this session and allows input.
    /// </summary>
    internal static bool Allows(LocalSession s, object? target) => !s.Bound || !Find(target, out var reader) || (ReferenceEquals(reader!.Session, s) && reader.InputAllowed);
    internal static bool InputFor(LocalSession s, PlayerSlot p)
    {
        foreach (var run in Get(s).Runs)
        {
            if (ReferenceEquals(run.Player, p) && run.InputAllowed) return true;
        }
        return false;
    }
    internal static Scope Enter(LocalSession s, object target) => For(s, target)?.Enter() ?? default;
    internal static void Tick(LocalSession s, float questDelta = 0f)
    {
        // Iterates a copy because Cancel removes Runs from the list. A Run holding a quest prompt
        // is only ticked and is not checked for availability.
        foreach (var run in Get(s).Runs.ToArray())
        {
            if (run.WaitingForQuestPrompt) run.TickQuestPrompt(questDelta);
            else if (!run.Available) run.Cancel("owner or origin unavailable");
        }
    }
    internal static void Retire(LocalSession s, PlayerSlot p)
    {
        foreach (var run in Get(s).Runs.ToArray()) if (ReferenceEquals(run.Player, p)) run.Cancel("actor retiring");
    }
    internal static void WorldChanged(LocalSession s)
    {
        var world = Get(s);
        // The list is cleared and the epoch bumped even if abandoning a Run throws, and the new
        // epoch makes every earlier Run stale.
        try { foreach (var run in world.Runs.ToArray()) run.Abandon(true); }
        finally { world.Epoch++; world.Runs.Clear(); }
    }
    /// <summary>
    /// Outside a current Run the callback is returned unwrapped. The wrapper runs it in the owner's
    /// context until it returns true, which marks it done. Later calls, and calls after the Run
    /// stops being Available, are rejected and return true. A reentrant call while it runs returns
    /// false without invoking it, and an exception marks it done and calls Fail.
    /// </summary>
    internal static Func<T, CurrencyCounterBase.StateEvents, bool> Counter<T>(Func<T, CurrencyCounterBase.StateEvents, bool> callback)
    {
        var run = Current;
        if (run == null) return callback;
        var done = false;
        var busy = false;
        return (value, state) =>
        {
            if (done || !run.Available) { run.Reject("counter"); return true; }
            if (busy) return false;
            busy = true;
            using var _ = run.Enter();
            try { return done = callback(value, state); }
            catch (Exception error) { done = true; run.Fail(error); throw; }
            finally { busy = false; }
        };
    }

    /// <summary>
    /// Yields the source and, for a YesNoBox, its live pane, uiList and yesButton. For each of
    /// these it yields the object itself, its GameObject, every child component including inactive
    /// ones, each PlayMakerFSM's Fsm and each UISelectionList's non-null list items. A
    /// reference-equality set drops duplicates where roots share children.
    /// </summary>
    internal static IEnumerable<object> NativeReaders(Component source)
    {
        var seen = new HashSet<object>(ReferenceComparer<object>.Instance);
        var roots = new List<Component> { source };
        if (source is YesNoBox) foreach (var name in new[] { "pane", "uiList", "yesButton" })
            {
                if (FieldAccess.Field(typeof(YesNoBox), name).GetValue(source) is Component component && component) roots.Add(component);
            }
        foreach (var root in roots)
        {
            if (seen.Add(root)) yield return root;
            if (seen.Add(root.gameObject)) yield return root.gameObject;
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                if (seen.Add(component)) yield return component;
                if (component is PlayMakerFSM fsm && seen.Add(fsm.Fsm)) yield return fsm.Fsm;
                if (component is UISelectionList list && FieldAccess.Field(typeof(UISelectionList), "listItems").GetValue(list) is IEnumerable listItems)
                    foreach (var item in listItems)
                        if (item != null && seen.Add(item)) yield return item;
            }
        }
    }
    /// <summary>
    /// Skips destroyed components. A YesNoBox is cleared through its private Clear method, and its
    /// standalone pane has both animations stopped before it is deactivated. A MapMarkerMenu is
    /// closed, and other types are left alone.
    /// </summary>
    private static void NativeAbandon(Component source)
    {
        if (!source) return;
        if (source is YesNoBox box)
        {
            FieldAccess.OpenMethod<Action<YesNoBox>>(typeof(YesNoBox), "Clear", Array.Empty<Type>())(box);
            if (FieldAccess.Field(typeof(YesNoBox), "pane").GetValue(box) is InventoryPaneStandalone pane && pane)
            {
                FieldAccess.OpenMethod<Action<InventoryPaneStandalone>>(typeof(InventoryPaneStandalone), "StopOpenAnim", Array.Empty<Type>())(pane);
                FieldAccess.OpenMethod<Action<InventoryPaneStandalone>>(typeof(InventoryPaneStandalone), "StopCloseAnim", Array.Empty<Type>())(pane);
                pane.gameObject.SetActive(false);
            }
        }
        else if (source is MapMarkerMenu marker) marker.Close();
    }
}
