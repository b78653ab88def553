/*
 * Ties each native message canvas to a Run owned by the session player who opened it. Each session
 * has a World whose counters (epoch, UI revision, per-player input revision) a Run copies when it
 * opens and compares later to decide whether it still owns the UI and may restore what it saved.
 * Begin opens a Run, Bind and Click send the OK action through Run.Confirm, and Hiding, Disabled,
 * Tick, Retire and WorldChanged close it. The thread-static editing and nativeHidePermission
 * fields mark calls the mod makes itself so the hooks let them through. The file also maps charge
 * effects to their player and holds replaceable delegates for cutscene calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cyrorix.Silksong;
using UnityEngine;
using Cyrorix.Silksong.Diagnostics;

namespace Cyrorix.Silksong.Native
{
    internal static class CanvasMessages
    {
        /// <summary>
        /// Per-session state. Epoch only grows on WorldChanged; Revision grows on any outside UI or
        /// input change. InputRevision is indexed by player slot, so slot indexes must stay below
        /// 8.
        /// </summary>
        internal sealed class World
        {
            internal long Epoch;
            internal long Revision;
            internal Run Current;
            internal readonly long[] InputRevision = new long[8];
            internal CanvasBackend Engine = new CanvasBackend();
        }
        /// <summary>
        /// Weak tables, so sessions and canvases that are no longer referenced elsewhere can be
        /// collected along with their entries.
        /// </summary>
        private static readonly ConditionalWeakTable<LocalSession, World> worlds = new ConditionalWeakTable<LocalSession, World>();
        private static readonly ConditionalWeakTable<GenericMessageCanvas, Run> runs = new ConditionalWeakTable<GenericMessageCanvas, Run>();
        private static readonly FieldAccess.InstanceField<GenericMessageCanvas, Action> Callback = FieldAccess.Instance<GenericMessageCanvas, Action>("okButtonCallback");
        private static readonly FieldAccess.InstanceField<GenericMessageCanvas, bool> Active = FieldAccess.Instance<GenericMessageCanvas, bool>("isActive");
        private static readonly FieldAccess.InstanceField<HeroController, HashSet<object>> Blockers = FieldAccess.Instance<HeroController, HashSet<object>>("inputBlockers");
        /// <summary>
        /// Set while a Run restores its own UI or runs inside a Scope, so UiChanged, InputChanged
        /// and AcquireBlocker can tell the mod's own changes apart from outside ones.
        /// </summary>
        [ThreadStatic] private static Run editing;
        /// <summary>
        /// Set only for the span of the engine Hide call inside Run.Close, so Hiding lets that one
        /// hide through.
        /// </summary>
        [ThreadStatic] private static Run nativeHidePermission;

        internal static void UseBackend(LocalSession session, CanvasBackend backend) => worlds.GetOrCreateValue(session).Engine = backend;

        internal static Run Begin(LocalSession session, GenericMessageCanvas source, Action onOk)
        {
            // In target selection the primary player always owns the dialog; otherwise the current
            // context player does, falling back to primary.
            var requester = session.Context.IsTargetSelection ? session.Primary : session.Context.Current ?? session.Primary;
            if (!session.IsCurrent(requester))
                return null;
            var world = worlds.GetOrCreateValue(session);
            // Any earlier dialog is closed with restore before a new one opens; if world.Current
            // is still unclosed after that call, no new run is opened.
            world.Current?.Close(true);
            if (world.Current is { Closed: false })
                return null;
            // Bumped before the Run copies it, so the new Run owns the UI until the next outside
            // change.
            world.Revision++;
            var run = new Run(session, requester, source, onOk, world);
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first; the replaced run then fails OwnsSource.
            runs.Remove(source);
            runs.Add(source, run);
            world.Current = run;
            try
            {
                world.Engine.Track(source);
                run.Log(true);
                return run;
            }
            catch (Exception e)
            {
                // If tracking fails, the half-opened run is closed and the original exception
                // rethrown; if cleanup also fails, both exceptions are joined into one.
                try { run.Close(true); } catch (Exception c) { throw RoutineErrors.Join("Native message preparation and cleanup failed.", e, c); }
                throw;
            }
        }

        /// <summary>
        /// A canvas shown without going through Begin drops its run without restoring, since the
        /// saved state no longer matches the screen.
        /// </summary>
        internal static void UnownedShow(GenericMessageCanvas source)
        {
            if (runs.TryGetValue(source, out var run))
                run.Close(false);
            runs.Remove(source);
        }
        /// <summary>
        /// Only a call made while a run edits its own canvas, with that canvas as token, goes
        /// through the run, so it can record a blocker it added itself.
        /// </summary>
        internal static void AcquireBlocker(HeroController hero, object token)
        {
            if (editing is { } run && ReferenceEquals(run.Source, token))
                run.AcquireBlocker(hero, token);
            else
                hero.AddInputBlocker(token);
        }
        /// <summary>
        /// A live run replaces the native OK callback with Confirm, which checks ownership again
        /// before running onOk.
        /// </summary>
        internal static Action Bind(Action native, GenericMessageCanvas source) => runs.TryGetValue(source, out var run) && run.Live ? run.Confirm : native;
        internal static bool Click(GenericMessageCanvas source)
        {
            // Returns true when the session is not active and bound, or the canvas has no run;
            // otherwise it confirms through the run and returns false.
            if (LocalSession.Active?.Bound != true || !runs.TryGetValue(source, out var run)) return true;
            run.Confirm();
            return false;
        }
        internal static bool Hiding(GenericMessageCanvas source)
        {
            // The permission is used up on first check and allowed only if the canvas still maps
            // to the run that granted it.
            if (nativeHidePermission is { } permitted && ReferenceEquals(permitted.Source, source))
            {
                nativeHidePermission = null;
                return runs.TryGetValue(source, out var matching) && ReferenceEquals(matching, permitted);
            }
            // Any other hide of a canvas that has a run closes that run with restore and returns
            // false.
            if (!runs.TryGetValue(source, out var active)) return true;
            active.Close(true);
            return false;
        }
        internal static void Disabled(GenericMessageCanvas source) { if (runs.TryGetValue(source, out var run)) run.Close(true); }
        internal static void UiChanged(LocalSession session)
        {
            if (session == null || !worlds.TryGetValue(session, out var world)) return;
            // Changes made by the run restoring its own UI do not count against it.
            if (editing is { Session: var edited, OwnsUi: true } && ReferenceEquals(edited, session)) return;
            world.Revision++;
        }
        internal static void InputChanged(LocalSession session, string method)
        {
            if (session == null || !worlds.TryGetValue(session, out var world)) return;
            // The first StartUIInput a run makes for itself is let through once, through
            // NativeStart; any later one counts as an outside change.
            if (method == "StartUIInput" && editing is { Session: var software } && ReferenceEquals(software, session) && editing.NativeStart()) return;
            world.Revision++;
            // The input revision of the player who would own a dialog now is bumped, so an open
            // run for that player skips restoring acceptingInput.
            var requester = session.Context.IsTargetSelection ? session.Primary : session.Context.Current ?? session.Primary;
            world.InputRevision[requester.Index]++;
        }
        /// <summary>
        /// Returns the owning player only when the current run is Available, still owns the UI and
        /// captured this same input module; otherwise null.
        /// </summary>
        internal static PlayerSlot ForModule(LocalSession session, InControl.HollowKnightInputModule module) => session != null && worlds.TryGetValue(session, out var world) && world.Current is { Available: true, OwnsUi: true } active && ReferenceEquals(active.Module, module) ? active.Player : null;
        /// <summary>
        /// Returns a default Scope, which leaves editing untouched, when ForModule finds no owner.
        /// </summary>
        internal static Scope EnterModule(LocalSession session, InControl.HollowKnightInputModule module) => ForModule(session, module) is { } player && worlds.TryGetValue(session, out var world) ? new Scope(world.Current) : default;
        /// <summary>
        /// Closes the current run once its player is down, suspended or no longer requested, or the
        /// run is no longer live.
        /// </summary>
        internal static void Tick(LocalSession session) { if (worlds.TryGetValue(session, out var world) && world.Current is { Available: false } active) active.Close(true); }
        internal static void Retire(LocalSession session, PlayerSlot player) { if (worlds.TryGetValue(session, out var world) && world.Current is { } active && ReferenceEquals(active.Player, player)) active.Close(true); }
        internal static void WorldChanged(LocalSession session)
        {
            if (!worlds.TryGetValue(session, out var world)) return;
            // The finally runs even if Close throws: the epoch bump makes every run opened earlier
            // fail BodyCurrent, and Current is cleared.
            try { if (world.Current is { } active) active.Close(false); }
            finally { world.Epoch++; world.Revision++; world.Current = null; }
        }
        /// <summary>
        /// One open dialog, with the input, navigation, mouse, selection and module state copied at
        /// opening so they can be put back on close.
        /// </summary>
        internal sealed class Run
        {
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Player;
            internal readonly GenericMessageCanvas Source;
            internal readonly InControl.HollowKnightInputModule Module;
            private readonly World world;
            private readonly ActorPreparation identity;
            private readonly long epoch;
            private readonly long revision;
            private readonly long inputRevision;
            private readonly uint generation;
            private readonly bool accepting;
            private readonly bool navigation;
            private readonly bool mouse;
            private readonly object selected;
            private readonly int control;
            private readonly Action onOk;
            private bool closed;
            private bool delivered;
            private HashSet<object> acquiredBlockers;
            private bool awaitingNativeStart = true;
            internal Run(LocalSession session, PlayerSlot player, GenericMessageCanvas source, Action onOk, World world)
            {
                Session = session; Player = player; Source = source; this.onOk = onOk; this.world = world; identity = new ActorPreparation(session, player);
                // generation is only written to the trace.
                epoch = world.Epoch; revision = world.Revision; generation = player.Handle.Generation; inputRevision = world.InputRevision[player.Index];
                // The current context player's state lives on the shared InputHandler and
                // HeroController; other players keep their own copies.
                accepting = ReferenceEquals(session.Context.Current, player) ? session.Input.acceptingInput : player.AcceptingInput;
                control = ReferenceEquals(session.Context.Current, player) ? HeroController.ControlVersion : player.ControlVersion;
                navigation = world.Engine.NavigationGet();
                mouse = world.Engine.MouseGet();
                selected = world.Engine.SelectionGet();
                Module = world.Engine.ModuleGet();
            }
            /// <summary>
            /// False once the identity is stale, another session is active, the session is unbound,
            /// or WorldChanged has run since opening.
            /// </summary>
            private bool BodyCurrent => identity.Current && ReferenceEquals(LocalSession.Active, Session) && Session.Bound
                && Session.NativeIdentityCurrent && epoch == world.Epoch;
            private bool OwnsSource => runs.TryGetValue(Source, out var current) && ReferenceEquals(current, this);
            internal bool Closed => closed;
            /// <summary>
            /// Live needs the run to be unclosed. OwnsUi ignores closed but needs an unchanged
            /// revision, so Close can still restore after setting closed.
            /// </summary>
            internal bool Live => !closed && BodyCurrent && OwnsSource && ReferenceEquals(world.Current, this);
            internal bool OwnsUi => BodyCurrent && OwnsSource && world.Revision == revision && ReferenceEquals(world.Current, this);
            internal bool Available => Live && Player.Requested && !Player.Down && !Player.Suspended;
            /// <summary>
            /// Returns true at most once per run, and only while it owns the UI.
            /// </summary>
            internal bool NativeStart()
            {
                if (!awaitingNativeStart || !OwnsUi) return false;
                awaitingNativeStart = false;
                return true;
            }
            internal void AcquireBlocker(HeroController hero, object token)
            {
                if (!Live || !ReferenceEquals(hero, Player.Hero) || !ReferenceEquals(token, Source)) return;
                var set = Blockers.Get(hero);
                // The set is recorded only if this call added the token and it is still in the
                // hero's current set, so Close removes only a blocker the run added. The finally
                // records it even if AddInputBlocker throws after inserting.
                bool existed = set.Contains(token);
                try { hero.AddInputBlocker(token); }
                finally { if (!existed && Live && ReferenceEquals(Blockers.Get(hero), set) && set.Contains(token)) acquiredBlockers = set; }
            }
            /// <summary>
            /// Player numbers are written 1-based; any exception is swallowed so tracing cannot
            /// break opening or closing.
            /// </summary>
            internal void Log(bool opened, bool restore = false)
            {
                try
                {
                    var trace = Session.Trace;
                    if (trace is not { Enabled: true }) return;
                    trace.Record("canvas-message", opened
                        ? "opened generation=" + generation + " world=" + epoch + " ui=" + revision
                        : "closed generation=" + generation + " restore=" + restore + " confirmed=" + delivered,
                        Player.Index + 1);
                }
                catch (Exception) { }
            }
            internal void Confirm()
            {
                // A second or stale confirm closes the run with restore and does not run onOk.
                if (delivered || !Available || !OwnsUi) { if (!closed) Close(true); return; }
                delivered = true;
                // Closing first hides the canvas and restores state before onOk runs; if Close
                // throws, onOk never runs.
                Close(true);
                // Checked again because the engine calls inside Close may have changed the world
                // or UI.
                if (!BodyCurrent || world.Revision != revision) return;
                using var _ = Session.Context.Enter(Player, false);
                onOk?.Invoke();
            }
            /// <summary>
            /// Setting closed first makes calls that re-enter from the engine hooks return at once.
            /// Each engine step's error is collected, so later steps still run; the errors are
            /// thrown together after Current is cleared and the close is logged.
            /// </summary>
            internal void Close(bool restore)
            {
                if (closed) return;
                closed = true;
                RoutineErrors errors = default;
                var context = BodyCurrent ? Session.Context.Enter(Player, false) : default;
                try
                {
                    // The blocker is removed only if the hero still holds the same set object the
                    // run recorded and it still contains the canvas.
                    if (BodyCurrent && OwnsSource && acquiredBlockers is not null && ReferenceEquals(Blockers.Get(Player.Hero), acquiredBlockers) && acquiredBlockers.Contains(Source))
                        try { world.Engine.Remove(Player.Hero, Source); } catch (Exception e) { errors.Add(e); }
                    acquiredBlockers = null;
                    if (OwnsSource)
                    {
                        // The callback and active flag are cleared before hiding, so a late click
                        // cannot reach the old callback.
                        Callback.Set(Source, null); Active.Set(Source, false);
                        var permission = nativeHidePermission;
                        nativeHidePermission = this;
                        try { world.Engine.Hide(Source); } catch (Exception e) { errors.Add(e); } finally { nativeHidePermission = permission; }
                    }
                    // editing makes UiChanged ignore these writes. OwnsUi is checked before each
                    // step because an earlier step can still bump the revision through
                    // InputChanged.
                    if (restore && OwnsUi)
                    {
                        var previous = editing;
                        editing = this;
                        try
                        {
                            if (OwnsUi) try { world.Engine.NavigationSet(navigation); } catch (Exception e) { errors.Add(e); }
                            if (OwnsUi) try { world.Engine.MouseSet(mouse); } catch (Exception e) { errors.Add(e); }
                            if (OwnsUi) try { world.Engine.SelectionSet(selected); } catch (Exception e) { errors.Add(e); }
                        }
                        finally { editing = previous; }
                    }
                    // For example, with inputRevision 3 at opening, one outside StartUIInput
                    // raises it to 4 and acceptingInput is left as the newer code set it.
                    if (restore && BodyCurrent && OwnsSource && world.InputRevision[Player.Index] == inputRevision && HeroController.ControlVersion == control)
                        Session.Input.acceptingInput = accepting;
                    if (ReferenceEquals(world.Current, this)) world.Current = null;
                    Log(false, restore);
                    errors.Throw("Native message cleanup failed.");
                }
                finally { context.Dispose(); }
            }
        }
        /// <summary>
        /// Enters the player's context and marks the run as editing; Dispose puts back the previous
        /// editing value, so nested scopes must be disposed in reverse order.
        /// </summary>
        internal readonly struct Scope : IDisposable
        {
            private readonly NativeContext.Lease context;
            private readonly Run previous;
            internal readonly Run Run;
            internal Scope(Run run) { Run = run; previous = editing; context = run.Session.Context.Enter(run.Player, false); editing = run; }
            public void Dispose() { try { context.Dispose(); } finally { if (Run != null) editing = previous; } }
        }
    }

    /// <summary>
    /// Closes the canvas's run with restore when this component is disabled or destroyed.
    /// </summary>
    internal sealed class CanvasMessageLifetime : MonoBehaviour
    {
        internal GenericMessageCanvas Source;
        /// <summary>
        /// The object cast skips Unity's overloaded null check, so a destroyed canvas still finds
        /// its run.
        /// </summary>
        private void OnDisable() { if ((object)Source != null) CanvasMessages.Disabled(Source); }
        private void OnDestroy() { if ((object)Source != null) CanvasMessages.Disabled(Source); }
    }

    /// <summary>
    /// Maps a charge effect object to the session and player it was bound for.
    /// </summary>
    internal static class ChargeEffectsOwnership
    {
        private static readonly ConditionalWeakTable<HeroChargeEffects, Binding> owners = new ConditionalWeakTable<HeroChargeEffects, Binding>();
        private sealed class Binding
        {
            internal readonly LocalSession Session;
            internal readonly PlayerSlot Player;
            internal readonly ActorPreparation Identity;
            internal Binding(LocalSession session, PlayerSlot player) { Session = session; Player = player; Identity = new ActorPreparation(session, player); }
        }
        internal static void Bind(LocalSession session, PlayerSlot player, HeroChargeEffects effect)
        {
            // Rebinding replaces the old owner, since Add throws on an existing key.
            owners.Remove(effect);
            owners.Add(effect, new Binding(session, player));
        }
        internal static bool Enter(LocalSession session, HeroChargeEffects effect, out NativeContext.Lease scope)
        {
            scope = default;
            if (!owners.TryGetValue(effect, out var binding)) return false;
            // Refuses if another session asks, the player's identity is stale, or the player's
            // Charge is now a different effect; the caller must dispose the returned lease.
            if (!ReferenceEquals(session, binding.Session) || !binding.Identity.Current || !ReferenceEquals(binding.Player.Charge, effect)) return false;
            scope = session.Context.Enter(binding.Player, false);
            return true;
        }
        /// <summary>
        /// True for any effect ever bound, even if Enter would now refuse it.
        /// </summary>
        internal static bool Known(HeroChargeEffects effect) => owners.TryGetValue(effect, out _);
    }

    /// <summary>
    /// Instance fields default to the engine's own calls and can be reassigned to replace them.
    /// </summary>
    internal sealed class CinematicBackend
    {
        internal Action<GameManager, GlobalEnums.GameState> State = (manager, state) => manager.SetState(state);
        internal Action<InputHandler> Accept = input => input.StartAcceptingInput();
        internal Action<int, GameObject> Event = (id, target) => EventRegister.SendEvent(id, target);
        private static readonly FieldAccess.InstanceField<UIManager, CinematicSkipPopup> SkipPopup = FieldAccess.Instance<UIManager, CinematicSkipPopup>("cinematicSkipPopup");
        private static readonly FieldAccess.InstanceField<InputHandler, bool> ReadyToSkip = FieldAccess.Instance<InputHandler, bool>("readyToSkipCutscene");
        private static readonly FieldAccess.InstanceField<InputHandler, GlobalEnums.SkipPromptMode> SkipMode = FieldAccess.Instance<InputHandler, GlobalEnums.SkipPromptMode>("<SkipMode>k__BackingField");
        private static void HidePrompt(UIManager ui, bool instant, Action done)
        {
            var popup = SkipPopup.Get(ui);
            // With no popup, done is invoked at once so callers waiting on it are not left
            // waiting.
            if (!popup) { done?.Invoke(); return; }
            // An inactive popup is hidden instantly.
            ui.HideCutscenePrompt(instant || !popup.gameObject.activeInHierarchy, done);
        }
        /// <summary>
        /// Writes the skip mode field directly instead of calling SetSkipMode, and clears
        /// readyToSkipCutscene only for SKIP_PROMPT and NOT_SKIPPABLE_DUE_TO_LOADING.
        /// </summary>
        internal static void SkipWithoutInput(InputHandler input, GlobalEnums.SkipPromptMode mode)
        {
            if (mode is GlobalEnums.SkipPromptMode.SKIP_PROMPT or GlobalEnums.SkipPromptMode.NOT_SKIPPABLE_DUE_TO_LOADING) ReadyToSkip.Set(input, false);
            SkipMode.Set(input, mode);
        }
        internal System.Action<UIManager, bool, System.Action> Hide = HidePrompt;
        internal Action<InputHandler, GlobalEnums.SkipPromptMode> Skip = (input, mode) => input.SetSkipMode(mode);
        internal Action<GameCameras, bool> MainCamera = (camera, active) => camera.SetMainCameraActive(active);
        internal System.Action<UnityEngine.Audio.AudioMixerSnapshot, float> Master = (snapshot, duration) => snapshot.TransitionTo(duration);
        internal System.Action<global::Platform.ResolutionModes, bool> ScreenSnapshot = (mode, vsync) =>
        {
            if (vsync) global::Platform.Current.RestoreFrameRate();
            // A default resolution mode means none to apply; only another value is set, followed
            // by a graphics tier refresh.
            if (mode != default(global::Platform.ResolutionModes)) { global::Platform.Current.ResolutionMode = mode; global::Platform.Current.RefreshGraphicsTier(); }
        };
        internal System.Action<bool> VsyncSnapshot = needed => { if (needed) global::Platform.Current.RestoreFrameRate(); };
        /// <summary>
        /// Private CinematicPlayer method found by name. It is kept static so Tail can be replaced
        /// while the native method stays callable.
        /// </summary>
        internal static readonly Action<CinematicPlayer> NativeTail = FieldAccess.OpenMethod<Action<CinematicPlayer>>(typeof(CinematicPlayer), "<FinishVideo>g__End|77_0");
        internal Action<CinematicPlayer> Screen = FieldAccess.OpenMethod<Action<CinematicPlayer>>(typeof(CinematicPlayer), "RestoreScreen");
        internal Action<CinematicPlayer> Vsync = FieldAccess.OpenMethod<Action<CinematicPlayer>>(typeof(CinematicPlayer), "RestoreVsync");
        internal Action<CinematicPlayer> Tail = NativeTail;
        /// <summary>
        /// true calls OnCinematicBegin and false calls OnCinematicEnd.
        /// </summary>
        internal Action<GameCameras, bool> Invoke = (camera, begin) => { if (begin) camera.OnCinematicBegin(); else camera.OnCinematicEnd(); }; 
    }
}
