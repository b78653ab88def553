// Native travel-menu adapters and UI message tracking.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    internal static class TravelMenuViews
    {
        /// <summary>
        /// Resolves the standalone inventory pane behind either travel map type by reading the
        /// map's private "pane" field; any other object yields null.
        /// </summary>
        internal static InventoryPaneStandalone Pane(object map) =>
            map is FastTravelMap a ? PaneOf(a) :
            map is TubeTravelMap b ? PaneOf(b) :
            null;

        /// <summary>
        /// Shared by both map kinds because each derives from FastTravelMapBase with its own
        /// location enum.
        /// </summary>
        private static InventoryPaneStandalone PaneOf<T>(FastTravelMapBase<T> map)
            where T : struct, Enum =>
            FieldAccess.Instance<FastTravelMapBase<T>, InventoryPaneStandalone>("pane").Get(map);

        /// <summary>
        /// Matches the menu's cancel entry: the item must carry the button type for this map kind,
        /// be a live Unity object, point back to this exact map through "parentMap", and have a
        /// target location of zero. The &amp;&amp; groups bind tighter than ||, so the fast-travel
        /// and tube-travel cases are separate alternatives.
        /// </summary>
        internal static bool CancelItem(object map, UISelectionListItem item) =>
            map is FastTravelMap a &&
            item.GetComponent<FastTravelMapButton>() is FastTravelMapButton fast &&
            fast &&
            (object)FieldAccess.Instance<FastTravelMapButtonBase<GlobalEnums.FastTravelLocations>,
                FastTravelMapBase<GlobalEnums.FastTravelLocations>>("parentMap").Get(fast) == a &&
            FieldAccess.Instance<FastTravelMapButtonBase<GlobalEnums.FastTravelLocations>,
                GlobalEnums.FastTravelLocations>("targetLocation").Get(fast) == 0 ||
            map is TubeTravelMap b &&
            item.GetComponent<TubeTravelMapButton>() is TubeTravelMapButton tube &&
            tube &&
            (object)FieldAccess.Instance<FastTravelMapButtonBase<GlobalEnums.TubeTravelLocations>,
                FastTravelMapBase<GlobalEnums.TubeTravelLocations>>("parentMap").Get(tube) == b &&
            FieldAccess.Instance<FastTravelMapButtonBase<GlobalEnums.TubeTravelLocations>,
                GlobalEnums.TubeTravelLocations>("targetLocation").Get(tube) == 0;

        /// <summary>
        /// Gathers every object whose reads belong to this menu: the map, its pane, its list and
        /// what hangs beneath them. Unknown map types give an empty sequence.
        /// </summary>
        internal static IEnumerable<object> Readers(object map)
        {
            if (map is FastTravelMap a) return Readers(a);
            if (map is TubeTravelMap b) return Readers(b);
            return Array.Empty<object>();
        }

        private static IEnumerable<object> Readers<T>(FastTravelMapBase<T> map)
            where T : struct, Enum
        {
            // Reference comparison keeps distinct objects apart even if their types override
            // equality, and lets Add stop at anything already visited.
            var result = new HashSet<object>(ReferenceComparer<object>.Instance);
            Add(map, result);
            Add(FieldAccess.Instance<FastTravelMapBase<T>, InventoryPaneStandalone>("pane").Get(map), result);
            Add(FieldAccess.Instance<FastTravelMapBase<T>, UISelectionList>("list").Get(map), result);
            return result;
        }

        private static readonly FieldAccess.InstanceField<InventoryPaneStandalone, InventoryPaneInput> PaneInput =
            FieldAccess.Instance<InventoryPaneStandalone, InventoryPaneInput>("paneInput");

        /// <summary>
        /// Walks outward from one component and records it plus related UI pieces. A destroyed or
        /// null root is skipped, and a root already in the set returns at once, which stops the
        /// mutual recursion through children from looping.
        /// </summary>
        private static void Add(Component root, HashSet<object> result)
        {
            // HashSet.Add returns false for a repeat, so each object is expanded once.
            if (!root || !result.Add(root)) return;
            // The pane's input handler is not necessarily a child of the pane, so it is followed
            // through the private field.
            if (root is InventoryPaneStandalone pane) Add(PaneInput.Get(pane), result);
            // List items are taken from the list's own collection as well as the hierarchy, so
            // items parented elsewhere are still included.
            if (root is UISelectionList list &&
                FieldAccess.Instance<UISelectionList, List<UISelectionListItem>>("listItems").Get(list) is { } items)
                foreach (var item in items)
                    if (item) Add(item, result);
            // Passing true includes inactive children, so hidden parts of the menu are collected
            // too; the root's own components come back here but are already in the set.
            foreach (var component in root.GetComponentsInChildren<Component>(true)) {
                // State machines are stored as their Fsm object rather than the PlayMakerFSM
                // component.
                if (component is InventoryPaneInput or InventoryPaneBase or UISelectionList or UISelectionListItem)
                    Add(component, result);
                else if (component is PlayMakerFSM fsm)
                    result.Add(fsm.Fsm);
            }
        }

        /// <summary>
        /// Ends either travel menu; other objects are ignored.
        /// </summary>
        internal static void Close(object map)
        {
            if (map is FastTravelMap fast) Close(fast);
            else if (map is TubeTravelMap tube) Close(tube);
        }

        private static void Close<T>(FastTravelMapBase<T> map) where T : struct, Enum
        {
            // The list is deactivated before the pane is ended, and each step is skipped if its
            // field is null or the object was destroyed.
            if (FieldAccess.Instance<FastTravelMapBase<T>, UISelectionList>("list").Get(map) is { } list && list)
                list.SetActive(false);
            if (FieldAccess.Instance<FastTravelMapBase<T>, InventoryPaneStandalone>("pane").Get(map) is { } pane && pane)
                pane.PaneEnd();
        }
    }

    internal static class UiMessages
    {
        /// <summary>
        /// Every outside effect a message run needs goes through these replaceable delegates;
        /// Configure installs a different set per session, and Get falls back to these defaults.
        /// </summary>
        internal sealed class Backend
        {
            /// <summary>
            /// Relies on Unity's implicit bool, so a destroyed proxy counts as not alive.
            /// </summary>
            internal Func<UIMsgProxy, bool> Alive = x => x;
            internal Func<bool> PickupGet =
                FieldAccess.StaticMethod<Func<bool>>(typeof(CollectableItemPickup), "get_IsPickupPaused");
            internal Func<bool> InputGet =
                FieldAccess.StaticMethod<Func<bool>>(typeof(InventoryPaneInput), "get_IsInputBlocked");
            internal Action<bool> PickupSet =
                FieldAccess.StaticMethod<Action<bool>>(typeof(CollectableItemPickup), "set_IsPickupPaused",
                    typeof(bool));
            internal Action<bool> InputSet =
                FieldAccess.StaticMethod<Action<bool>>(typeof(InventoryPaneInput), "set_IsInputBlocked",
                    typeof(bool));
            /// <summary>
            /// Yields null when there is no camera rig, and Prevent then does nothing.
            /// </summary>
            internal Func<object> Rumble = () => GameCameras.SilentInstance
                ? GameCameras.SilentInstance.worldRumbleManager
                : null;
            internal Action<object, UIMsgProxy, bool> Prevent = (manager, source, add) => {
                if (manager is WorldRumbleManager m && m) {
                    if (add) m.AddPreventer(source);
                    else m.RemovePreventer(source);
                }
            };
            internal Action<HeroController, object> Remove = (hero, token) => hero.RemoveInputBlocker(token);
            internal Action<UIMsgProxy> Hide = source => {
                if (source) source.gameObject.SetActive(false);
            };
            /// <summary>
            /// Reuses an existing lifetime component, so tracking the same proxy twice does not add
            /// a second one; the component reports disable and destroy back to Disabled.
            /// </summary>
            internal Action<UIMsgProxy> Track = source => {
                var life = source.GetComponent<UiMessageLifetime>() ??
                    source.gameObject.AddComponent<UiMessageLifetime>();
                life.Source = source;
            };
        }

        /// <summary>
        /// Per-PlayerData pause hold: Before is disablePause as it was before the first hold, Count
        /// is how many runs hold it, Control is the hero control version when it was taken.
        /// </summary>
        internal sealed class Pause
        {
            internal bool Before;
            internal int Count;
            internal int Control;
        }

        /// <summary>
        /// Per-session shared state. Held counts runs that currently hold the proxy, PickupBefore
        /// and InputBefore keep the shared flags' outside values, and Writing marks this class's
        /// own writes so ForeignFlag ignores them.
        /// </summary>
        internal sealed class World
        {
            internal readonly LocalSession Session;
            internal readonly Backend Engine;
            /// <summary>
            /// Bumped by WorldChanged; runs compare their captured copy, so older runs stop
            /// counting as current.
            /// </summary>
            internal long Epoch;
            internal long NextId;
            internal int Held;
            internal bool PickupBefore;
            internal bool InputBefore;
            internal bool Writing;
            internal readonly List<Run> Runs = new();
            internal readonly Dictionary<PlayerData, Pause> Pauses =
                new(ReferenceComparer<PlayerData>.Instance);

            internal World(LocalSession s, Backend engine)
            {
                Session = s;
                Engine = engine;
            }

            /// <summary>
            /// Sets both shared flags to true while any run holds, otherwise to their saved values.
            /// Example: Held 1 with InputBefore false writes true; after release Held 0 writes
            /// false.
            /// </summary>
            internal void Write()
            {
                if (LocalSession.Active != Session) return;
                Writing = true;
                RoutineErrors errors = default;
                try {
                    // Each setter has its own try, so a failing pickup write still lets the input
                    // write run; failures are raised together afterwards.
                    try { Engine.PickupSet(Held > 0 || PickupBefore); } catch (Exception ex) { errors.Add(ex); }
                    try {
                        // The session is checked again because the pickup setter runs other code
                        // that may change which session is active.
                        if (LocalSession.Active == Session) Engine.InputSet(Held > 0 || InputBefore);
                    } catch (Exception ex) { errors.Add(ex); }
                } finally { Writing = false; }
                errors.Throw("Message shared flags cleanup failed.");
            }
        }

        internal sealed class Run
        {
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Player;
            internal readonly UIMsgProxy Source;
            private readonly World world;
            private readonly ActorPreparation identity;
            private readonly PlayerData data;
            private readonly long epoch;
            private readonly long id;
            private readonly uint generation;
            private readonly Func<bool> witness;
            private readonly Action<Exception> failed;
            private readonly Action releaseToolMessage;
            private OwnedRoutine routine;
            private Pause pause;
            private object rumble;
            private bool proxy;
            private bool blocker;
            private bool closed;
            private bool delivered;
            internal bool NativeEnded;

            /// <summary>
            /// Captures the player's data, handle generation and the world epoch at creation, so
            /// later checks can tell whether the same body in the same world still owns the
            /// message.
            /// </summary>
            private Run(LocalSession s, PlayerSlot p, UIMsgProxy source, World w)
            {
                Session = s;
                Player = p;
                Source = source;
                world = w;
                identity = new ActorPreparation(s, p);
                data = p.Data;
                epoch = w.Epoch;
                generation = p.Handle.Generation;
                // Ids start at 1 per world and are used only in trace lines.
                id = ++w.NextId;
                witness = s.InteractionRouting?.MenuWitness(p);
                failed = s.InteractionRouting?.MenuFailure(p);
                // Only tool tutorials take a hold from interaction routing; Close releases it.
                if (source is ToolTutorialMsg)
                    releaseToolMessage = s.InteractionRouting?.HoldToolMessage(p);
            }

            private bool ForeignSession => LocalSession.Active is { } active && active != Session;
            /// <summary>
            /// False after a world change, a session switch, an unbound session, or when the
            /// captured player identity no longer matches.
            /// </summary>
            internal bool BodyCurrent =>
                epoch == world.Epoch && LocalSession.Active == Session && Session.Bound && identity.Current;
            /// <summary>
            /// A newer run for the same proxy replaces this one in Sources, so the older run no
            /// longer owns it.
            /// </summary>
            private bool OwnsSource =>
                Sources.TryGetValue(Source, out var active) && active == this;
            internal bool Live => !closed && BodyCurrent && OwnsSource;
            internal bool Closed => closed;
            private bool ActorAvailable =>
                Live && Player.Requested && Player.Ready && Player.Connected && !Player.Down &&
                !Player.Suspended && Player.Error.Length == 0;
            internal bool Available =>
                ActorAvailable && world.Engine.Alive(Source) && ActorAvailable &&
                (witness?.Invoke() ?? true) && ActorAvailable;

            /// <summary>
            /// Tracing errors are swallowed so logging can never break a close or callback.
            /// </summary>
            private void Log(string phase, Exception failure = null)
            {
                try {
                    var trace = Session.Trace;
                    if (trace is { Enabled: true })
                        trace.Record("menu-window",
                            "message " + phase + (failure != null ? " " + failure : "") +
                            " id=" + id + " type=" + Source.GetType().Name +
                            " capturedGeneration=" + generation +
                            " currentGeneration=" + Player.Handle.Generation +
                            " epoch=" + epoch +
                            " bodyCurrent=" + BodyCurrent +
                            " held=" + world.Held +
                            " nativeEnd=" + NativeEnded +
                            " delivered=" + delivered +
                            " control=" + Player.ControlVersion,
                            Player.Index + 1);
                } catch (Exception) { }
            }

            internal void Bind(OwnedRoutine owned)
            {
                routine = owned;
                owned.BindMessage(this);
            }

            /// <summary>
            /// Wraps the native after-message callback. It runs at most once: a stale run is closed
            /// as cancelled instead, and a live run runs the callback in the player's context and
            /// then closes normally.
            /// </summary>
            internal Action Complete(Action callback) =>
                () => {
                    if (delivered) return;
                    if (!Available) {
                        if (!delivered) Close(true, "stale callback");
                        return;
                    }
                    if (delivered) return;
                    delivered = true;
                    using (Session.Context.Enter(Player)) {
                        try {
                            callback?.Invoke();
                            Close(false, "completed");
                        } catch (Exception ex) {
                            Log("callback failure", ex);
                            try { Close(true, "callback failed"); }
                            catch (Exception secondary) {
                                throw RoutineErrors.Join("Message callback and cleanup failed.", ex, secondary);
                            }
                            throw;
                        }
                    }
                };

            /// <summary>
            /// Records whether the native code added this proxy as an input blocker on this
            /// player's hero, so Close can remove it. Calls for another hero or a stale body are
            /// only logged.
            /// </summary>
            internal void Blocker(HeroController hero, bool add)
            {
                if (!BodyCurrent || (object)hero != Player.Hero) {
                    Log("rejected token target add=" + add, null);
                    return;
                }
                blocker = add;
                // A blocker added after the run closed would never be removed by Close, so it is
                // taken off again at once.
                if (add && closed) {
                    blocker = false;
                    world.Engine.Remove(hero, Source);
                }
            }

            /// <summary>
            /// Called when the message shows (true) or ends (false). Ending marks NativeEnded,
            /// which makes a later disable close without cancelling.
            /// </summary>
            internal void State(bool value)
            {
                if (!value) {
                    NativeEnded = true;
                    ReleaseProxy();
                    return;
                }
                // Unavailable runs take no hold, and the proxy flag stops a second acquire from
                // counting twice.
                if (!Available || proxy) return;
                using (Session.Context.Enter(Player)) {
                    // The outside flag values are saved only by the first holder; later holders
                    // would otherwise save the forced true.
                    if (world.Held == 0) {
                        world.PickupBefore = world.Engine.PickupGet();
                        world.InputBefore = world.Engine.InputGet();
                    }
                    // Runs of the same player share one Pause. Example: two runs give Count 2, and
                    // only the release that brings it to 0 restores disablePause.
                    if (!world.Pauses.TryGetValue(data, out pause)) {
                        pause = new Pause { Before = data.disablePause, Control = HeroController.ControlVersion };
                        world.Pauses.Add(data, pause);
                    }
                    // The proxy's own saved pause flag is given the current value so its native
                    // restore agrees with what was there before.
                    WasPause.Set(Source, data.disablePause);
                    pause.Count++;
                    proxy = true;
                    world.Held++;
                    rumble = world.Engine.Rumble();
                    world.Engine.Prevent(rumble, Source, true);
                    data.disablePause = true;
                    world.Write();
                    Log("acquired");
                }
            }

            /// <summary>
            /// Undoes State(true) in reverse: drops the world hold and rumble preventer, restores
            /// disablePause when the last run for this data releases, then rewrites the shared
            /// flags. Failures are collected so every step runs before they are raised.
            /// </summary>
            private void ReleaseProxy()
            {
                if (!proxy) return;
                proxy = false;
                world.Held--;
                RoutineErrors errors = default;
                // Skipped while another session is active, since the rumble manager then belongs
                // to that session.
                try { if (!ForeignSession) world.Engine.Prevent(rumble, Source, false); }
                catch (Exception ex) { errors.Add(ex); }
                rumble = null;
                if (pause != null && --pause.Count == 0) {
                    world.Pauses.Remove(data);
                    if (BodyCurrent) {
                        using (Session.Context.Enter(Player)) {
                            // The old pause value comes back only if hero control was not reset in
                            // between and the flag is still set, so a value another system wrote
                            // is not overwritten.
                            if (HeroController.ControlVersion == pause.Control &&
                                data.disablePause) data.disablePause = pause.Before;
                        }
                    }
                }
                pause = null;
                try { world.Write(); } catch (Exception ex) { errors.Add(ex); }
                Log("released");
                errors.Throw("Message locks cleanup failed.");
            }

            /// <summary>
            /// Idempotent: closed is set first, so reentrant or repeated calls return. Steps are
            /// ordered so the routine stops before locks are released, the blocker and proxy are
            /// cleared, and only then is the failure reported to routing.
            /// </summary>
            internal void Close(bool cancel, string reason)
            {
                if (closed) return;
                closed = true;
                RoutineErrors errors = default;
                try { routine?.Dispose(); } catch (Exception ex) { errors.Add(ex); }
                try { ReleaseProxy(); } catch (Exception ex) { errors.Add(ex); }
                if (blocker && BodyCurrent) {
                    blocker = false;
                    try {
                        using (Session.Context.Enter(Player))
                            world.Engine.Remove(Player.Hero, Source);
                    } catch (Exception ex) { errors.Add(ex); }
                }
                // Hiding only happens while this run still owns the proxy, so a close from a
                // replaced run does not hide the message of its successor.
                if (!ForeignSession && OwnsSource) {
                    try { world.Engine.Hide(Source); }
                    catch (Exception ex) { errors.Add(ex); }
                }
                releaseToolMessage?.Invoke();
                // A failure is reported only for cancellations of a still-current body and only if
                // routing supplied a handler.
                if (cancel && BodyCurrent && failed != null) {
                    try {
                        using (Session.Context.Enter(Player))
                            failed(new OperationCanceledException(reason));
                    } catch (Exception ex) { errors.Add(ex); }
                }
                world.Runs.Remove(this);
                Log("closed reason=" + reason);
                errors.Throw("Message cancellation cleanup failed.");
            }

            internal static Run Create(LocalSession s, PlayerSlot p, UIMsgProxy source, World w) =>
                new(s, p, source, w);
        }

        private static readonly ConditionalWeakTable<LocalSession, World> Worlds = new();
        private static readonly ConditionalWeakTable<UIMsgProxy, Run> Sources = new();
        private static readonly ConditionalWeakTable<IEnumerator, OwnedRoutine> Iterators = new();
        private static readonly FieldAccess.InstanceField<UIMsgProxy, bool> WasPause =
            FieldAccess.Instance<UIMsgProxy, bool>("wasDisablePause");
        /// <summary>
        /// Only these exact message types are wrapped; subclasses do not match, because the lookup
        /// uses the host's runtime type.
        /// </summary>
        private static readonly HashSet<Type> Families = new()
        {
            typeof(ToolTutorialMsg), typeof(SkillGetMsg), typeof(PowerUpGetMsg),
            typeof(ToolCrestUIMsg), typeof(ExtraToolSlotUIMsg)
        };

        private static World Get(LocalSession s) =>
            Worlds.GetValue(s, x => new World(x, new Backend()));

        /// <summary>
        /// Replaces any world already made for the session, which also drops its runs and counts.
        /// </summary>
        internal static void Configure(LocalSession s, Backend engine)
        {
            Worlds.Remove(s);
            Worlds.Add(s, new World(s, engine));
        }

        /// <summary>
        /// Replaces a message proxy's native coroutine with a routine owned by the current player.
        /// It returns false to leave the native coroutine untouched, and true when the iterator was
        /// swapped.
        /// </summary>
        internal static bool TryWrap(LocalSession s, MonoBehaviour host, ref IEnumerator iterator)
        {
            if (!s.Bound || !s.NativeIdentityCurrent || s.Context.IsTargetSelection ||
                host is not UIMsgProxy source || !Families.Contains(host.GetType()))
                return false;
            var instanceType = iterator.GetType();
            // Only the message base class's own display coroutine, running for this same proxy, is
            // wrapped.
            if (!instanceType.IsGenericType ||
                instanceType.GetGenericTypeDefinition() != typeof(UIMsgBase<>).GetNestedType(
                    "<DoMsg>d__10", BindingFlags.NonPublic) ||
                FieldAccess.Field(instanceType, "<>4__this").GetValue(iterator) != source)
                return false;
            // An iterator seen before yields the same owned routine, so it is not wrapped twice.
            if (Iterators.TryGetValue(iterator, out var existing)) {
                iterator = existing;
                return true;
            }
            // Without a current player in context, the primary player owns the message.
            var player = s.Context.Current ?? s.Primary;
            if (!player.Requested || !player.Ready || !s.IsCurrent(player)) return false;
            // A proxy shown again cancels its previous run before the new one is registered.
            if (Sources.TryGetValue(source, out var old) && Sources.Remove(source)) old.Close(true, "source reused");
            var world = Get(s);
            var run = Run.Create(s, player, source, world);
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first.
            Sources.Remove(source);
            Sources.Add(source, run);
            world.Runs.Add(run);
            try {
                var after = FieldAccess.Field(instanceType, "afterMsg");
                // The native after-message callback is swapped for the guarded one from Complete.
                after.SetValue(iterator, run.Complete((Action)after.GetValue(iterator)));
                var owned = new OwnedRoutine(s, player, iterator, true);
                run.Bind(owned);
                Iterators.Add(iterator, owned);
                world.Engine.Track(source);
                iterator = owned;
                return true;
            } catch (Exception primary) {
                try { run.Close(true, "preparation failed"); }
                catch (Exception secondary) {
                    throw RoutineErrors.Join("Message preparation and cleanup failed.", primary, secondary);
                }
                throw;
            }
        }

        /// <summary>
        /// Returns true when the proxy is untracked, so native handling continues; false means the
        /// run has handled the state change.
        /// </summary>
        internal static bool State(UIMsgProxy source, bool value)
        {
            if (!Sources.TryGetValue(source, out var run) || run.Closed) return true;
            run.State(value);
            return false;
        }

        internal static void Blocker(HeroController hero, object token, bool add)
        {
            if (token is UIMsgProxy source && Sources.TryGetValue(source, out var run))
                run.Blocker(hero, add);
        }

        /// <summary>
        /// A disable or destroy cancels the run unless the message had already ended natively.
        /// </summary>
        internal static void Disabled(UIMsgProxy source)
        {
            if (Sources.TryGetValue(source, out var run))
                run.Close(!run.NativeEnded, "host disabled or stopped");
        }

        /// <summary>
        /// Intercepts outside writes to a shared flag while any run holds it: the written value is
        /// saved as the value to restore, and the write is forced to true. Own writes, marked by
        /// Writing, pass unchanged.
        /// </summary>
        internal static void ForeignFlag(LocalSession s, bool pickup, ref bool value)
        {
            if (s == null || !Worlds.TryGetValue(s, out var world) ||
                world.Writing || world.Held == 0) return;
            if (pickup) world.PickupBefore = value; else world.InputBefore = value;
            value = true;
        }

        /// <summary>
        /// True if this player has any usable message run.
        /// </summary>
        internal static bool InputFor(LocalSession s, PlayerSlot p)
        {
            if (Worlds.TryGetValue(s, out var world))
                foreach (var run in world.Runs)
                    if (run.Player == p && run.Available) return true;
            return false;
        }

        internal static bool BlocksTravel(LocalSession s)
        {
            if (Worlds.TryGetValue(s, out var world))
                foreach (var run in world.Runs)
                    if (run.Live) return true;
            return false;
        }

        /// <summary>
        /// Closes every run that is no longer available; the list is copied because Close removes
        /// from it.
        /// </summary>
        internal static void Tick(LocalSession s)
        {
            if (Worlds.TryGetValue(s, out var world))
                foreach (var run in world.Runs.ToArray())
                    if (!run.Available) run.Close(true, "owner or origin unavailable");
        }

        internal static void Retire(LocalSession s, PlayerSlot p)
        {
            if (Worlds.TryGetValue(s, out var world))
                foreach (var run in world.Runs.ToArray())
                    if (run.Player == p) run.Close(true, "actor retiring");
        }

        /// <summary>
        /// Cancels all runs, then always bumps the epoch and clears the list, even if a close
        /// failed, so no run survives into the new world.
        /// </summary>
        internal static void WorldChanged(LocalSession s)
        {
            if (!Worlds.TryGetValue(s, out var world)) return;
            RoutineErrors errors = default;
            try {
                foreach (var run in world.Runs.ToArray()) {
                    try { run.Close(true, "world changing"); }
                    catch (Exception ex) { errors.Add(ex); }
                }
            } finally {
                world.Epoch++;
                world.Runs.Clear();
            }
            errors.Throw("Message world cleanup failed.");
        }
    }

    /// <summary>
    /// Attached by Backend.Track; both hooks may fire for one proxy, and the second call finds the
    /// run already closed.
    /// </summary>
    internal sealed class UiMessageLifetime : MonoBehaviour
    {
        internal UIMsgProxy Source;
        private void OnDisable() { if (Source is not null) UiMessages.Disabled(Source); }
        private void OnDestroy() { if (Source is not null) UiMessages.Disabled(Source); }
    }
}
