/*
 * Harmony patch bodies that send the game's native coroutine starts and stops, pooled spawns,
 * PlayMaker reads and events, hits, pickups, enemy alerts, lift cameras and vibration to the local
 * co-op player slot that should own each call. They all work through the active LocalSession.
 * StartRoutinePrefix may wrap an iterator in an OwnedRoutine or WorldRoutine, start it on another
 * host, or skip the start. StartRoutinePostfix then stores the returned Coroutine handle in
 * per-kind tables, so a later stop by iterator or by handle can find and dispose the wrapper. Many
 * prefixes enter a NativeContext lease for the resolved player and hand it on as Harmony state, so
 * the player context covers the original call. Finalizers return the original exception, or join
 * it with any cleanup failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal sealed partial class NativeHooks : IDisposable
{
    /// <summary>
    /// Harmony prefix for a coroutine start that takes an IEnumerator. Returning true starts
    /// whatever `routine` holds at that point, which may be a wrapper swapped in here. Returning
    /// false skips the start, and `__result` becomes the handle the caller gets. The checks run in
    /// order, so an earlier match always wins over the session-based routing below.
    /// </summary>
    private static bool StartRoutinePrefix(MonoBehaviour __instance, ref IEnumerator routine,
                                           ref Coroutine __result)
    {
        // A travel cutscene iterator has a run scheduled against its host and is still started
        // natively, even when no session is active.
        if (routine?.GetType() == TravelStartIterator)
        {
            TravelCutsceneRun(routine).Schedule(__instance);
            return true;
        }
        // These native iterator types start untouched, whether or not a session exists.
        if (__instance is CinematicPlayer && routine is not null
            && CinematicStartupRecovery.IsWorldRoutine(routine)) return true;
        if (routine?.GetType() == AbyssIterator) return true;
        if (__instance is SpriteFlash && routine?.GetType() == SpriteFlashIterator) return true;
        if (__instance is RequestFadeSceneIn && routine?.GetType() == SceneRevealIterator) return true;
        if (__instance is DamageHero clash && routine?.GetType() == ClashIterator)
            return PrepareClashRoutine(clash, routine, ref __result);

        LocalSession s = LocalSession.Active;
        if (s is null) return true;
        // Nothing starts on an inactive guest's host. An OwnedRoutine passed in is disposed here
        // because it will never run, and the caller receives a null handle.
        if (InactiveGuestCoroutine(__instance, s))
        {
            if (routine is OwnedRoutine inactive) inactive.Dispose();
            __result = null;
            return false;
        }
        // Camera and battle-scene coroutines run natively until the session is bound and its
        // native state is current.
        if ((__instance is CameraController or BattleScene) && (!s.Bound || !s.NativeStateCurrent))
            return true;
        // A receptacle unlock routine that belongs to the manager but is started from another host
        // is scheduled through ReceptacleUnlocks, and that handle is returned instead.
        if (routine is not null && ReceptacleUnlocks.OnManager(s, routine)
            && !ReferenceEquals(__instance, s.Manager))
        {
            __result = ReceptacleUnlocks.Schedule(s, routine);
            return false;
        }
        // Transport and native-death routines are already wrapped, so they start as they are. The
        // postfix tracks the transport handles.
        if (routine is ITransportRoutine or INativeDeathRoutine) return true;
        if (routine is not null)
        {
            // The native iterator is kept so that a wrapper made by UiMessages is mapped back to
            // it. A later stop by the native iterator can then find the wrapper.
            IEnumerator native = routine;
            if (UiMessages.TryWrap(s, __instance, ref routine))
            {
                if (routine is OwnedRoutine wrapped
                    && !RoutineMap.TryGetValue(native, out _)) RoutineMap.Add(native, wrapped);
                return true;
            }
        }
        if (routine is WorldRoutine world)
        {
            // A WorldRoutine without KeepHost is moved onto the session manager. That nested start
            // re-enters this prefix with the manager as host and returns true there, so the
            // postfix of the nested call records the handle.
            if (!world.KeepHost && !ReferenceEquals(__instance, s.Manager))
            {
                __result = s.Manager.StartCoroutine(routine);
                return false;
            }
            return true;
        }
        // A camera position iterator is wrapped only when the camera stored inside it is this same
        // CameraController.
        if (routine?.GetType() == CameraPositionIterator
            && __instance is CameraController camera
            && ReferenceEquals(CameraPositionHost.GetValue(routine), camera)
            && s.CameraPositions is not null)
        {
            routine = s.CameraPositions.Wrap(camera, routine);
            return true;
        }
        if (routine is not null
            && SharedWorldHost(__instance.GetType()))
        {
            // On shared world hosts the wrapper is keyed by the native iterator. Starting the same
            // iterator again reuses one WorldRoutine with its first Host.
            routine = SharedRoutineMap.GetValue(routine, r => new(s, r, true)
            {
                Host = __instance
            });
            return true;
        }
        // A routine that is already owned keeps its player and only picks up the menu window of
        // this host, if it has one.
        if (routine is OwnedRoutine existingOwned)
        {
            MenuWindows.Run windowRun = MenuWindows.For(s, __instance);
            if (windowRun is not null) existingOwned.BindWindow(windowRun);
            return true;
        }

        PlayerSlot context = s.Context.Current;
        // Without a current player, during target selection, or with a null routine, the start is
        // left native.
        if (context is null || s.Context.IsTargetSelection || routine is null) return true;
        MenuWindows.Run menuRun = MenuWindows.For(s, __instance);
        bool inventoryMenu = menuRun is null
            && ReferenceEquals(s.Inventory.For(__instance), context);
        // The primary player's routines start unwrapped unless they come from a menu window, the
        // primary's inventory, or, with death handling enabled, a host resolving to the primary.
        // For example, an ordinary host under player index 1 gets an OwnedRoutine, and under index
        // 0 it does not.
        if (context.Index == 0 && menuRun is null && !inventoryMenu
            && !(s.Death?.Enabled == true && ReferenceEquals(s.Resolve(__instance), context)))
            return true;
        bool menu = menuRun is not null || inventoryMenu;

        // The wrapper is cached per native iterator. StopRoutinePrefix uses that cache to swap a
        // stop by the native iterator over to the wrapper that is actually running.
        routine = RoutineMap.GetValue(routine, r => new OwnedRoutine(s, context, r, menu));
        if (menuRun is not null && routine is OwnedRoutine owned) owned.BindWindow(menuRun);
        return true;
    }

    /// <summary>
    /// Records each started handle against its wrapper, so that stops by Coroutine handle can
    /// dispose it. Every table entry is removed before it is added, because Add rejects a key that
    /// is already present.
    /// </summary>
    private static void StartRoutinePostfix(MonoBehaviour __instance, IEnumerator routine,
                                            Coroutine __result)
    {
        // Travel cutscene handles are recorded before the session check, so they are tracked with
        // or without a session.
        if (__result is not null && routine is not null
            && TravelCutsceneRuns.TryGetValue(routine, out TravelCutsceneInputs.Run run))
        {
            TravelCutsceneHandles.Remove(__result);
            TravelCutsceneHandles.Add(__result, run);
            return;
        }
        LocalSession s = LocalSession.Active;
        if (s is null || __result is null) return;
        CameraPositioning.Bind(routine, __result);
        if (routine is ITransportRoutine transport)
        {
            TransportRoutineHandles.Remove(__result);
            TransportRoutineHandles.Add(__result, (IDisposable)transport);
            return;
        }
        if (routine is OwnedRoutine owned) { OwnedRoutineHandles.Remove(__result); OwnedRoutineHandles.Add(__result, owned); return; }
        // A WorldRoutine is tracked only on the start that actually runs it. For a moved
        // non-KeepHost routine, the outer call returns here and only the nested start on the
        // manager is recorded.
        if (routine is not WorldRoutine world || (!world.KeepHost && !ReferenceEquals(__instance, s.Manager))) return;
        // Host lets StopWorldHostPrefix find and dispose the routines that belong to a host being
        // disabled.
        world.Host = __instance;
        WorldRoutineHandles.Remove(__result);
        WorldRoutineHandles.Add(__result, world);
        // For KeepHost routines the host is tracked by Transports. If that host is already
        // inactive in the hierarchy, the routine is disposed right after it is recorded.
        if (world.KeepHost)
        {
            s.Transports.Track(__instance);
            if (!__instance.gameObject.activeInHierarchy) world.Dispose();
        }
    }

    /// <summary>
    /// When the start throws, a travel cutscene run is cancelled, or a wrapper the prefix created
    /// or passed through is disposed. Returning the exception rethrows it, joined with the cleanup
    /// error if cleanup also failed.
    /// </summary>
    private static Exception StartRoutineFinalizer(Exception __exception, IEnumerator routine)
    {
        if (__exception is not null && routine is not null
            && TravelCutsceneRuns.TryGetValue(routine, out TravelCutsceneInputs.Run run))
        {
            try { run.Cancel(); }
            catch (Exception cleanup)
            { return new AggregateException("Travel cinematic start cleanup failed.",
                __exception, cleanup); }
            return __exception;
        }
        if (__exception is not null && (routine is WorldRoutine or OwnedRoutine
            or ITransportRoutine))
            try { (routine as IDisposable)?.Dispose(); }
            catch (Exception cleanup)
            { return RoutineErrors.Join("Coroutine start and cleanup failed.",
                __exception, cleanup); }
        return __exception;
    }

    /// <summary>
    /// A stop by iterator matches the enumerator the coroutine was started with, which may be a
    /// wrapper rather than the caller's native iterator. So `routine` is replaced with the mapped
    /// wrapper for the original stop. The wrapper is also captured for disposal in the postfix.
    /// </summary>
    private static void StopRoutinePrefix(MonoBehaviour __instance, ref IEnumerator routine,
                                          out RoutineStop __state)
    {
        __state = default;
        if (routine is null) return;
        // Named cutscene runs are left to the named-stop patches, and a run is only taken when it
        // may be cancelled from this host.
        TravelCutsceneInputs.Run cutscene = TravelCutsceneRuns.TryGetValue(
            routine, out TravelCutsceneInputs.Run value) && !value.Named
            && value.CanCancel(__instance) ? value : null;
        IDisposable disposable = null;
        if (routine is INativeDeathRoutine or ITransportRoutine or OwnedRoutine or WorldRoutine)
            disposable = (IDisposable)routine;
        else if (RoutineMap.TryGetValue(routine, out OwnedRoutine mapped))
        {
            routine = mapped;
            disposable = mapped;
        }
        else if (SharedRoutineMap.TryGetValue(routine, out WorldRoutine shared))
        {
            routine = shared;
            disposable = shared;
        }
        __state = new(disposable, cutscene);
    }

    /// <summary>
    /// A stop by handle looks the handle up in the transport, owned and world tables, in that
    /// order, and passes the handle on so the postfix can remove its entry.
    /// </summary>
    private static void StopRoutineHandlePrefix(MonoBehaviour __instance, Coroutine routine,
                                                out RoutineStop __state)
    {
        __state = default;
        if (routine is null) return;
        TravelCutsceneInputs.Run cutscene = TravelCutsceneHandles.TryGetValue(
            routine, out TravelCutsceneInputs.Run value) && value.CanCancel(__instance)
            ? value : null;
        IDisposable disposable = null;
        if (TransportRoutineHandles.TryGetValue(routine, out IDisposable transport))
            disposable = transport;
        else if (OwnedRoutineHandles.TryGetValue(routine, out OwnedRoutine owned))
            disposable = owned;
        else if (WorldRoutineHandles.TryGetValue(routine, out WorldRoutine world))
            disposable = world;
        __state = new(disposable, cutscene, routine);
    }

    private static void StopRoutinePostfix(RoutineStop __state, bool __runOriginal)
    {
        // When another prefix skipped the original stop, nothing was stopped, so nothing is
        // disposed.
        if (!__runOriginal) return;
        var disposable = __state.Routine;
        if (__state.Handle is Coroutine handle)
        {
            // A handle entry is removed only if it still points at the captured wrapper, so a
            // newer mapping for the same handle is kept.
            if (TransportRoutineHandles.TryGetValue(handle, out var known)
                && ReferenceEquals(known, disposable)) TransportRoutineHandles.Remove(handle);
            if (OwnedRoutineHandles.TryGetValue(handle, out var owned)
                && ReferenceEquals(owned, disposable)) OwnedRoutineHandles.Remove(handle);
            if (WorldRoutineHandles.TryGetValue(handle, out var known2)
                && ReferenceEquals(known2, disposable)) WorldRoutineHandles.Remove(handle);
        }
        // Disposal and cutscene cancellation are both attempted even if one throws. The collected
        // errors are then raised together.
        RoutineErrors errors = new();
        try { disposable?.Dispose(); }
        catch (Exception exception) { errors.Add(exception); }
        try { __state.Cutscene?.Cancel(); }
        catch (Exception exception)
        { errors.Add(exception); }
        errors.Throw("Coroutine stop cleanup failed.");
    }

    private static void StopCutsceneRoutinePostfix(TravelCutsceneInputs.Run __state,
                                                   bool __runOriginal)
    {
        // The run returned by StopNamedCutscenePrefix is cancelled only if the named stop really
        // ran.
        if (__runOriginal) __state?.Cancel();
    }

    private static void StartNamedCutscenePrefix(MonoBehaviour __instance, string methodName,
                                                 object value,
                                                 out NamedTravelStarts.Scope __state)
    {
        // The scope created here is passed to the postfix, which maps the new handle to its run,
        // and to the finalizer, which always ends the scope.
        __state = NamedTravelStarts.Begin(__instance, methodName, value);
    }

    private static void StartNamedCutscenePostfix(Coroutine __result,
                                                  NamedTravelStarts.Scope __state)
    {
        if (__result is not null && __state.Run is { } run)
        {
            TravelCutsceneHandles.Remove(__result);
            TravelCutsceneHandles.Add(__result, run);
        }
    }

    private static Exception StartNamedCutsceneFinalizer(Exception __exception,
                                                         NamedTravelStarts.Scope __state)
    {
        // Finish receives any exception from the start and returns the exception Harmony rethrows.
        return __state.Finish(__exception);
    }

    private static void StopNamedCutscenePrefix(MonoBehaviour __instance, string methodName,
                                                out TravelCutsceneInputs.Run __state)
    {
        __state = NamedTravelStarts.Stopping(__instance, methodName);
    }

    /// <summary>
    /// Cleanup when a coroutine host stops or is disabled. Each step has its own try block, so one
    /// failure does not skip the rest. The errors are kept in `__state` and merged by the
    /// finalizer, so this prefix never throws.
    /// </summary>
    private static void StopWorldHostPrefix(MonoBehaviour __instance,
                                            out Exception __state)
    {
        __state = null;
        RoutineErrors errors = new();
        LocalSession s = LocalSession.Active;
        if (s is not null)
        {
            try { if (__instance is UIMsgProxy message) UiMessages.Disabled(message); }
            catch (Exception exception) { errors.Add(exception); }
            try
            {
                if (__instance is TransitionPoint transition)
                    TransitionLifetimes.Stop(transition);
            }
            catch (Exception exception) { errors.Add(exception); }
            try
            {
                if (__instance is AbyssWater water)
                    s.AbyssWater?.Disable(water);
            }
            catch (Exception exception) { errors.Add(exception); }
            try { s.Transports?.Disable(__instance); }
            catch (Exception exception) { errors.Add(exception); }
            // The loop runs over a copy, so it is unaffected if disposing a routine changes the
            // session's collection. Only routines whose Host is this instance are disposed.
            foreach (var world in s.WorldRoutines.ToArray())
            {
                if (ReferenceEquals(world.Host, __instance))
                    try { world.Dispose(); }
                    catch (Exception exception) { errors.Add(exception); }
            }
        }
        // The FastTravelCutscene cleanup runs even when no session is active.
        try { if (__instance is FastTravelCutscene cutscene) NamedTravelStarts.Disable(cutscene); }
        catch (Exception exception) { errors.Add(exception); }
        __state = errors.Result("Coroutine host cleanup failed.");
    }

    private static Exception StopWorldHostFinalizer(Exception __exception, Exception __state)
    {
        // A null `__state` means cleanup succeeded, and the original exception, if any, passes
        // through unchanged.
        return __state is null ? __exception : RoutineErrors.Join(
            "Coroutine host stop and cleanup failed.", __exception, __state);
    }

    /// <summary>
    /// IsAssignableFrom means subclasses of these types also count as shared world hosts.
    /// StartRoutinePrefix gives their coroutines one shared WorldRoutine instead of a per-player
    /// wrapper.
    /// </summary>
    internal static bool SharedWorldHost(Type type)
        => typeof(CinematicPlayer).IsAssignableFrom(type)
            || typeof(OpeningSequence).IsAssignableFrom(type)
            || typeof(BattleScene).IsAssignableFrom(type)
            || typeof(CameraController).IsAssignableFrom(type)
            || typeof(HarpoonRingSlider).IsAssignableFrom(type)
            || typeof(HarpoonRingSlideLock).IsAssignableFrom(type)
            || typeof(TriggerEnterEvent).IsAssignableFrom(type)
            || typeof(BounceShroom).IsAssignableFrom(type)
            || typeof(PressurePlateBase).IsAssignableFrom(type)
            || typeof(SimpleButton).IsAssignableFrom(type)
            || typeof(TrapPressurePlate).IsAssignableFrom(type)
            || typeof(ManualLift).IsAssignableFrom(type)
            || typeof(LiftControl).IsAssignableFrom(type)
            || typeof(LiftPlatform).IsAssignableFrom(type)
            || typeof(HitSlidePlatform).IsAssignableFrom(type)
            || typeof(BellBench).IsAssignableFrom(type);

    private static void LiftRoutinePostfix(LiftControl __instance, ref IEnumerator __result)
    {
        LocalSession s = NativeSession();
        // An iterator that is already a WorldRoutine is not wrapped again by LiftCameras.
        if (s is not null && __result is not WorldRoutine)
            __result = s.LiftCameras.Wrap(__instance, __result);
    }

    /// <summary>
    /// Runs after camera mode changes, even when they throw, so that lift and position tracking see
    /// the camera's current state. The exception is returned unchanged.
    /// </summary>
    private static Exception CameraModeFinalizer(CameraController __instance, Exception __exception)
    {
        LocalSession s = NativeSession();
        s?.LiftCameras?.Observe(__instance);
        s?.CameraPositions?.Observe(__instance);
        return __exception;
    }

    /// <summary>
    /// The transpiler calls this in place of CameraController.SetMode inside lift iterators.
    /// Without a session it performs the native SetMode.
    /// </summary>
    private static void LiftCameraMode(CameraController camera, CameraController.CameraMode mode,
                                       LiftControl lift, IEnumerator native)
    {
        LocalSession s = NativeSession();
        if (s is null) { camera.SetMode(mode); return; }
        s.LiftCameras.SetIteratorMode(lift, camera, (int)mode, native);
    }

    /// <summary>
    /// Weaver lift variant: `entering` is true for the first SetMode call in the iterator and false
    /// for the second.
    /// </summary>
    private static void WeaverCameraMode(CameraController camera, CameraController.CameraMode mode,
                                         WeaverLift lift, bool entering)
    {
        LocalSession s = NativeSession();
        if (s is null) { camera.SetMode(mode); return; }
        s.LiftCameras.WeaverMode(lift, camera, (int)mode, entering);
    }

    internal static IEnumerable<CodeInstruction> LiftCameraTranspiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        => CameraModeTranspiler(instructions, __originalMethod, typeof(LiftControl),
            nameof(LiftCameraMode), false);

    internal static IEnumerable<CodeInstruction> WeaverCameraTranspiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        => CameraModeTranspiler(instructions, __originalMethod, typeof(WeaverLift),
            nameof(WeaverCameraMode), true);

    /// <summary>
    /// Rewrites each SetMode(mode) call in an iterator. The camera and mode are already on the
    /// stack. The rewrite loads the iterator, reads its owning lift, then pushes either the
    /// iterator itself or a phase flag, and calls `callback`. Exactly two calls must be found,
    /// otherwise patching throws.
    /// </summary>
    private static IEnumerable<CodeInstruction> CameraModeTranspiler(
        IEnumerable<CodeInstruction> instructions, MethodBase original, Type owner,
        string callback, bool phase)
    {
        MethodInfo setMode = typeof(CameraController).GetMethod(nameof(CameraController.SetMode),
            new[] { typeof(CameraController.CameraMode) });
        MethodInfo replacement = typeof(NativeHooks).GetMethod(callback,
            BindingFlags.NonPublic | BindingFlags.Static);
        // The iterator's field holding its owning instance must have the expected lift type, or
        // patching fails.
        FieldInfo lift = FieldAccess.Field(original.DeclaringType, "<>4__this");
        if (lift.FieldType != owner)
            throw new InvalidOperationException("Lift iterator owner changed.");
        List<CodeInstruction> patched = new();
        int calls = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(setMode))
            {
                // The copy keeps the original call's labels, so jumps to it land on the inserted
                // load. Its exception-block markers are split: end markers move onto the new call
                // and all others stay on the first inserted instruction.
                CodeInstruction target = new(instruction)
                        { opcode = OpCodes.Ldarg_0, operand = null };
                target.blocks.Clear();
                CodeInstruction call = new(OpCodes.Call, replacement);
                foreach (ExceptionBlock block in instruction.blocks)
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                        call.blocks.Add(block);
                    else
                        target.blocks.Add(block);
                patched.Add(target);
                patched.Add(new(OpCodes.Ldfld, lift));
                // For the weaver path, the first replaced call pushes 1 (true) and the second
                // pushes 0 (false).
                if (phase)
                    patched.Add(new(calls == 0 ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0));
                else patched.Add(new(OpCodes.Ldarg_0));
                patched.Add(call);
                calls++;
            }
            else patched.Add(instruction);
        }
        if (calls != 2)
            throw new InvalidOperationException("Lift camera call contract changed: " + calls);
        return patched;
    }

    /// <summary>
    /// The session picks a mixer from the current player, target selection and its active haptics.
    /// A null mixer falls back to the native one.
    /// </summary>
    private static bool VibrationMixerPrefix(ref VibrationMixer __result)
    {
        LocalSession s = LocalSession.Active;
        VibrationMixer mixer = s?.Haptics.SelectMixer(s.Context.Current,
            s.Context.IsTargetSelection, s.Haptics.Active);
        if (mixer is null) return true;
        __result = mixer;
        return false;
    }

    private static bool VibrationUpdatePrefix(PlatformVibrationHelper __instance)
        => LocalSession.Active?.Haptics.TryUpdate(__instance) != true;

    /// <summary>
    /// Enters the player context of the player the animator resolves to. When none resolves,
    /// `__state` is a default lease.
    /// </summary>
    private static void AnimatorOwnerPrefix(Animator animator,
                                            out NativeContext.Lease __state)
    {
        LocalSession s = LocalSession.Active;
        PlayerSlot player = s?.Resolve(animator);
        __state = player is null ? default : s.Context.Enter(player);
    }

    private static void StopVibrationPostfix()
    {
        LocalSession s = LocalSession.Active;
        // Session emissions stop when no player context is current, during target selection, or
        // when vibration is set to none.
        if (s is not null && (s.Context.Current is null || s.Context.IsTargetSelection
            || VibrationManager.VibrationSetting == VibrationManager.VibrationSettings.NoVibration))
            s.Haptics.StopEmissions();
    }

    private static void StopVibrationTagPostfix(string tag)
    {
        LocalSession s = LocalSession.Active;
        // The tagged stop uses the same rule, but without the vibration setting check.
        if (s is not null && (s.Context.Current is null || s.Context.IsTargetSelection))
            s.Haptics.StopEmissions(tag);
    }

    private static void SpawnPrefix(out PooledSpawnSource __state)
    {
        // The capture is pushed onto a stack and the counter goes up. SpawnFinalizer, which runs
        // even when the spawn throws, pops the stack and lowers the counter, so nested spawns stay
        // balanced.
        __state = PooledSpawnSource.Capture(LocalSession.Active);
        (poolSpawns ??= new()).Push(new(__state, null));
        spawning++;
    }

    private static void SpawnPostfix(GameObject prefab, GameObject __result,
                                     PooledSpawnSource __state)
    {
        // Every spawned object is reported to PartyAbyssWater, even when it is not bound to a
        // player.
        if (__result)
            PartyAbyssWater.Spawned(prefab, __result);
        // Binding is skipped when the captured source is no longer current, when nothing spawned,
        // or when the result is the spawn currently being prepared.
        if (!__state.Current || !__result
            || ReferenceEquals(CurrentPoolSpawn.Prepared, __result))
            return;
        LocalSession s = __state.Session;
        PlayerSlot player = __state.Player;
        // Currency objects, objects with a HealthManager, and objects that damage the hero but not
        // enemies are never bound to a player.
        if (__result.GetComponent<CurrencyObjectBase>() || __result.GetComponent<HealthManager>())
            return;
        if (__result.GetComponent<DamageHero>() && !__result.GetComponent<DamageEnemies>())
            return;
        s.BindPooled(__result, player, ClothBodyPrefabs.Matches(player.Hero, prefab));
    }

    private static Exception SpawnFinalizer(Exception __exception)
    {
        if (poolSpawns?.Count > 0) poolSpawns.Pop();
        // Clamped so that an unmatched finalizer cannot push the counter below zero.
        spawning = Math.Max(0, spawning - 1);
        return __exception;
    }

    private static void RecyclePrefix(GameObject obj)
        => LocalSession.Active?.ForgetPooled(obj);

    /// <summary>
    /// Answers only for reads of the PlayMaker global Hero variable itself. It uses the current
    /// player, or the primary when none is current, and returns null unless that player is current
    /// in the session and any current context has its own identity.
    /// </summary>
    internal static PlayerSlot GlobalHeroReader(LocalSession session, FsmGameObject variable,
                                                FsmGameObject global)
    {
        if (global is null || !ReferenceEquals(variable, global)) return null;
        PlayerSlot current = session.Context.Current ?? session.Primary;
        return session.IsCurrent(current)
            && (session.Context.Current is null || session.Context.CurrentIdentity)
            ? current : null;
    }

    private static GameObject ResolveGlobalHero(LocalSession session, FsmGameObject variable,
                                                GameObject result)
    {
        // Only applies to non-null reads of a variable named Hero with at least two players.
        if (variable?.Name != "Hero" || !result
            || session.Count < 2) return result;
        PlayMakerGlobals globals = PlayMakerGlobals.Instance;
        PlayerSlot global = globals ? GlobalHeroReader(session, variable,
            globals.Variables.FindFsmGameObject("Hero")) : null;
        if (global is null || !global.Hero) return result;
        PlayerSlot player = session.Resolve(result);
        // The result is swapped only when it is some player's hero object. For example, if the
        // global read gives player 1 while the value holds the primary's hero, player 1's hero is
        // returned.
        return player is not null && player.Hero
            && ReferenceEquals(player.Hero.gameObject, result)
            ? global.Hero.gameObject : result;
    }

    private static void GameObjectPostfix(FsmGameObject __instance, ref GameObject __result)
    {
        LocalSession s = LocalSession.Active;
        if (s is null || !__result) return;
        if (s.Bound) __result = ResolveGlobalHero(s, __instance, __result);
        PlayerSlot player = s.Context.Current;
        // For non-primary players the reference is remapped. A remap that is not a GameObject
        // turns the result into null.
        if (player is not null && player.Index != 0)
            __result = ActorReferences.Remap(s, player, __result) as GameObject;
    }

    private static void ObjectPostfix(ref UnityEngine.Object __result)
    {
        LocalSession s = LocalSession.Active;
        PlayerSlot player = s?.Context.Current;
        if (s is not null && player is not null && player.Index != 0 && __result)
            __result = ActorReferences.Remap(s, player, __result);
    }

    private static bool FindPrefix(FindGameObject __instance)
    {
        LocalSession s = LocalSession.Active;
        if (s is null) return true;
        // Finds by the Player tag or by the primary hero's name are answered directly. They store
        // the hero of the upgrade cinematic's owner, or of the primary, and the native search is
        // skipped.
        if (__instance.withTag.Value == "Player"
            || __instance.objectName.Value == s.Primary.Hero.gameObject.name)
        {
            __instance.store.Value = (UpgradeCinematics.Owner(s, __instance.Fsm)
                ?? s.Primary).Hero.gameObject;
            return false;
        }
        return true;
    }

    private static bool ReceivePrefix(EventRegister __instance, out NativeContext.Lease __state)
    {
        __state = default;
        LocalSession s = LocalSession.Active;
        if (s is null) return true;
        // The event's owner is looked up in this order: trap bench damage owner, then the resolved
        // player, then the inventory owner.
        PlayerSlot player = s.Benches?.TrapBenchDamageOwner(__instance)
            ?? s.Resolve(__instance) ?? s.Inventory.For(__instance);
        // For cancel and hero-damaged events, an unresolved register on a slide surface takes the
        // surface's notification owner.
        if (player is null && s.Slides is not null
            && __instance.SubscribedEvent is "FSM CANCEL" or "HERO DAMAGED")
        {
            SlideSurface surface = __instance.GetComponent<SlideSurface>();
            if (surface) player = s.Slides.NotificationOwner(surface);
        }
        PlayerSlot context = s.Context.Current;
        // Death handling may block the event for this owner, judged against the current player or
        // the primary.
        if (s.Death?.BlockNotification(player, context ?? s.Primary, __instance.SubscribedEvent) == true)
            return false;
        if (PersonalEvents.Contains(__instance.SubscribedEvent)
            && !PersonalNotificationAllowed(s, player))
            return false;
        // Registers that resolve to no player but belong to the HUD run as the primary player.
        if (player is not null) __state = s.Context.Enter(player);
        else if (s.IsHud(__instance)) __state = s.Context.Enter(s.Primary);
        return true;
    }

    private static bool HitPrefix(HitInstance hitInstance, out NativeContext.Lease __state)
    {
        LocalSession s = LocalSession.Active;
        __state = default;
        if (s is null) return true;
        PlayerSlot source = s.Resolve(hitInstance.Source);
        // Hits from a retired source that no longer resolves to a player are dropped. Hits from
        // resolved sources run inside that player's context.
        if (source is null && s.RetiredSource(hitInstance.Source)) return false;
        __state = source is null ? default : s.Context.Enter(source);
        return true;
    }

    private static bool HitSourcePrefix(HitInstance damageInstance,
                                        out NativeContext.Lease __state)
    {
        LocalSession s = LocalSession.Active;
        __state = default;
        if (s is null) return true;
        PlayerSlot source = s.Resolve(damageInstance.Source);
        // Same rule for the hit method that passes its instance as `damageInstance`.
        if (source is null && s.RetiredSource(damageInstance.Source)) return false;
        __state = source is null ? default : s.Context.Enter(source);
        return true;
    }

    private static bool PickupContactPrefix(Collider2D collision,
                                           out NativeContext.Lease __state)
    {
        LocalSession s = LocalSession.Active;
        PlayerSlot player = s?.Resolve(collision);
        __state = default;
        // A collider that resolves to no player may still touch pickups, unless it comes from a
        // retired source.
        if (player is null)
            return s is null || !s.RetiredSource(
                collision ? collision.gameObject : null);
        // Players who are dead, suspended, waiting to exit or ghosts cannot collect.
        if (!player.Alive || player.Suspended || player.WaitingForExit || s.Rescue.IsGhost(player))
            return false;
        __state = s.Context.Enter(player);
        return true;
    }

    private static bool AutomaticPickupPrefix(CollectableItemPickup __instance,
                                              out NativeContext.Lease __state)
    {
        LocalSession s = LocalSession.Active;
        __state = default;
        // With fewer than two players the native pickup runs. Otherwise it runs only for the owner
        // chosen by Interactions, inside that owner's context.
        if (s is null || s.Count < 2) return true;
        PlayerSlot player = s.Interactions.PickupOwner(__instance);
        if (player is null) return false;
        __state = s.Context.Enter(player);
        return true;
    }

    private static void PickupUpdatePrefix(CollectableItemPickup __instance)
    {
        LocalSession s = LocalSession.Active;
        if (s?.Count > 1) s.Interactions.UpdatePickup(__instance);
    }

    private static void PickupDisabledPrefix(CollectableItemPickup __instance)
        => LocalSession.Active?.Interactions.DisablePickup(__instance);

    private static void AlertPrefix(AlertRange __instance, out EnemyTargetScope __state)
    {
        LocalSession s = LocalSession.Active;
        PlayerSlot player = s?.Enemies.For(__instance, false);
        // The scope is created before the alert fields are written. If writing them throws, the
        // scope is disposed and the error is rethrown, so a failed prefix leaves no live scope.
        __state = player is null ? default : new(s, __instance, player);
        try
        {
            if (player is not null)
            {
                AlertHero.Set(__instance, player.Hero);
                AlertHasHero.Set(__instance, true);
            }
        }
        catch { __state.Dispose(); __state = default; throw; }
    }

    private static void AlertPostfix(AlertRange __instance, EnemyTargetScope __state)
    {
        PlayerSlot record = __state.Player;
        // Sight is recorded only if the player's handle is unchanged and the alert still points at
        // that player's hero after the original ran.
        if (record is not null && record.Handle == __state.Handle
            && ReferenceEquals(AlertHero.Get(__instance), record.Hero))
            __state.RecordSight();
    }

    private static void AlertSightPrefix(AlertRange __instance, out EnemyTargetScope __state)
    {
        AlertPrefix(__instance, out __state);
        // When the session is bound and no player was chosen, a stale has-hero flag whose hero
        // reference is gone is cleared.
        if (LocalSession.Active?.Bound != true || __state.Player is not null
            || !AlertHasHero.Get(__instance)) return;
        if (!AlertHero.Get(__instance)) AlertHasHero.Set(__instance, false);
    }

    private static void AlertQueryPrefix(AlertRange __instance)
    {
        LocalSession session = LocalSession.Active;
        PlayerSlot player = session?.Enemies.For(__instance, false);
        // The native sight check is rerun only when Enemies reports that this alert needs a
        // refresh for the player. It runs after the alert is pointed at that player's hero.
        if (player is null || !session.Enemies.NeedsRefresh(__instance, player)) return;
        session.Enemies.Refresh(__instance, player, () =>
        {
            AlertHero.Set(__instance, player.Hero);
            AlertHasHero.Set(__instance, true);
            NativeAlertSight(__instance);
        });
    }
}
