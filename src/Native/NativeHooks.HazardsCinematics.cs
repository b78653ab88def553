/*
 * Routes hazard damage, cutscene begin/end handling and death-cocoon breaking through the local
 * party session, using Harmony patches that call into the session and cinematic helper classes.
 * When a session is bound with at least two players, centipede and coal damage is applied only to
 * the player whose own colliders touch the hazard; otherwise the native behaviour runs. Cinematic
 * patches send each begin, end, flag change and footer step through NativeCinematics and
 * CinematicRestoration, which are passed the owning enumerator or player so restoration can be
 * queued and done in order. Each transpiler counts the call sites it rewrites and throws if the
 * count differs, so patching fails when the target code is not shaped as expected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Cyrorix.Silksong.Native;

internal sealed partial class NativeHooks : IDisposable
{
    /// <summary>
    /// Finds the one Control FSM that can deliver the named signal in the given scene. Registers
    /// are first looked up by hash and then compared by exact string, so a hash collision cannot
    /// match the wrong signal. The owner name must equal authoredOwner or start with it plus " (",
    /// so "Damager" and "Damager (1)" match but "Damager2" does not. Zero matches and ambiguous
    /// matches both return null.
    /// </summary>
    private static PlayMakerFSM DamageReceiver(int room, string signal, string authoredOwner, bool requiresSink = true)
    {
        PlayMakerFSM result = null;
        if (!DamageRegisters.Get().TryGetValue(signal.GetHashCode(), out List<EventRegister> matches)) return null;
        foreach (EventRegister register in matches)
        {
            if (!register || !register.isActiveAndEnabled || register.SubscribedEvent != signal) continue;
            if (register.gameObject.scene.handle != room) continue;
            if (register.name != authoredOwner && !register.name.StartsWith(authoredOwner + " (", StringComparison.Ordinal)) continue;
            PlayMakerFSM receiver = DamageTarget.Get(register);
            if (!receiver || receiver.gameObject != register.gameObject) continue;
            Fsm model = receiver.Fsm;
            if (model == null || model.Name != "Control") continue;
            if (requiresSink && CentipedeHitAction(model) == null) continue;

            // A second valid receiver means the target is ambiguous, so null is returned rather
            // than picking one.
            if (result) return null;
            result = receiver;
        }

        return result;
    }

    /// <summary>
    /// Replaces the centipede event broadcast with damage to the single player whose collider
    /// triggered it. Any other signal, or a session with fewer than two players, falls through to
    /// the native SendEvent.
    /// </summary>
    private static void DispatchRangeDamage(string signal, GameObject ignore, Collider2D collider)
    {
        LocalSession session = LocalSession.Active;
        if (signal != CentipedeEvent || session == null || !session.Bound || session.Count < 2)
        {
            EventRegister.SendEvent(signal, ignore);
            return;
        }

        // From here on, the event is dropped rather than broadcast, so no other player is hit by
        // this signal.
        if (!session.AcceptsNewWork || !session.NativeStateCurrent) return;
        PlayerSlot sensor = session.Resolve(collider);
        // The sensing player must already be the current native context; damage is skipped during
        // target selection, scene transitions or when the party switches rule the player out.
        if (sensor == null || session.Context.Current != sensor || session.Context.IsTargetSelection ||
            !PartySwitches.Eligible(session, sensor) || session.Manager.IsInSceneTransition) return;
        Scene scene = SceneManager.GetActiveScene();
        if (scene.handle != session.RoomHandle) return;
        PlayMakerFSM receiver = DamageReceiver(scene.handle, CentipedeEvent, CentipedeDamager);
        DamageHeroDirectly action = receiver ? CentipedeHitAction(receiver.Fsm) : null;
        Fsm model = action?.Fsm;
        // Covers no receiver, an ambiguous receiver or a receiver without the hit action; the
        // condition is reported instead of guessed.
        if (model == null)
        {
            session.TryReportFlow("centipede", "no unique native damage receiver in " + scene.name, sensor.Index + 1);
            return;
        }

        GameObject recipient = model.GetOwnerDefaultTarget(action.damager);
        // A missing damage amount counts as 0, which returns on the next line without hurting
        // anyone.
        int damage = action.damageAmount?.Value ?? 0;
        if (!recipient || damage <= 0 || session.ShrineSkills?.Protects(sensor) == true) return;
        HeroController hero = sensor.Hero;
        // Side comes from comparing x positions: damager at x=5 and hero at x=3 gives right; equal
        // positions give left.
        GlobalEnums.CollisionSide side = recipient.transform.position.x > hero.transform.position.x
            ? GlobalEnums.CollisionSide.right : GlobalEnums.CollisionSide.left;
        // Invulnerability and parry state are cleared first so TakeDamage is not skipped by them.
        hero.CancelDownspikeInvulnerability();
        sensor.Data.isInvincible = false;
        hero.cState.parrying = false;
        hero.TakeDamage(recipient, side, damage, (GlobalEnums.HazardType)9, GlobalEnums.DamagePropertyFlags.None, true);
        session.TryReportFlow("centipede", "delivered native sink damage to its physical body", sensor.Index + 1);
    }

    /// <summary>
    /// Installs every cinematic patch. Patch takes prefix, postfix, finalizer and transpiler in
    /// that order, as the calls here show. The enumerator-returning methods in the emitters table
    /// also get their MoveNext patched.
    /// </summary>
    private void InstallCinematicEmitters()
    {
        Named(typeof(GameCameras), "OnCinematicBegin", nameof(CinematicBeginPrefix), null, nameof(CinematicCallFinalizer));
        Named(typeof(GameCameras), "OnCinematicEnd", nameof(CinematicEndPrefix), null, nameof(CinematicCallFinalizer));
        Patch(typeof(GameCameras).GetProperty(nameof(GameCameras.IsInCinematic))!.SetMethod, nameof(CinematicFlagPrefix), nameof(CinematicFlagPostfix));
        Named(typeof(GameCameras), "OnDestroy", nameof(CinematicCameraDestroyed));
        Named(typeof(CinematicPlayer), "TriggerStartVideo", nameof(CinematicTriggerPrefix));
        Named(typeof(CinematicPlayer), "Update", null, nameof(CinematicPlaybackPostfix));
        Named(typeof(CinematicPlayer), "OnVideoBecameNull", nameof(CinematicMissingMediaPrefix));
        Patch(typeof(CinematicPlayer).GetMethod("TestFinish", BindingFlags.Instance | BindingFlags.NonPublic), null, null, null, nameof(CinematicTestFinishTranspiler));
        Named(typeof(GameManager), nameof(GameManager.SetState), nameof(CinematicStateChanging));
        Patch(typeof(CinematicPlayer).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic), nameof(CinematicDestroyPrefix), null, nameof(CinematicDestroyFinalizer), nameof(CinematicDestroyTranspiler));
        Patch(typeof(CinematicPlayer).GetMethod("FinishVideo", BindingFlags.Instance | BindingFlags.NonPublic), nameof(CinematicFinishPrefix), null, nameof(CinematicEmissionFinalizer), nameof(CinematicFinishTranspiler));
        (Type Player, string Name)[] emitters =
        [
            (typeof(CinematicPlayer), nameof(CinematicPlayer.StartVideo)),
            (typeof(CinematicPlayer), "FinishInGameVideo"),
            (typeof(OpeningSequence), nameof(OpeningSequence.StartAsync)),
            (typeof(OpeningSequence), nameof(OpeningSequence.StartSync))
        ];
        // Every emitter gets a postfix on the method that returns the enumerator.
        // FinishInGameVideo gets the finish variant, which passes true to NativeCinematics.Start.
        foreach ((Type player, string name) in emitters)
        {
            const string callback = nameof(CinematicFactoryPostfix);
            Named(player, name, null, name == "FinishInGameVideo"
                ? nameof(CinematicFinishFactoryPostfix) : callback);
            const string iterator = nameof(CinematicIteratorTranspiler);
            // Single throws if no nested type, or more than one, starts with "<name>", which stops
            // installation instead of patching the wrong MoveNext.
            Type machine = player.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public)
                .Single(t => t.Name.StartsWith("<" + name + ">", StringComparison.Ordinal));
            const string startEdge = nameof(CinematicStartupMovePrefix);
            const string footerEdge = nameof(CinematicFinishMovePrefix);
            // StartVideo gets the startup prefix. FinishInGameVideo gets the footer prefix and
            // finalizer. All four get the iterator transpiler.
            Patch(machine.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
                name == nameof(CinematicPlayer.StartVideo) ? startEdge : name == "FinishInGameVideo" ? footerEdge : null,
                null, name == "FinishInGameVideo" ? nameof(CinematicFinishMoveFinalizer) : null, iterator);
        }
    }

    /// <summary>
    /// The scope returned by Call is handed to CinematicCallFinalizer through __state, so it is
    /// disposed even when OnCinematicBegin throws.
    /// </summary>
    private static void CinematicBeginPrefix(GameCameras __instance, out NativeCinematics.CallScope __state)
        => __state = NativeCinematics.Call(__instance, true);

    /// <summary>
    /// Returning EndAllowed false skips the native OnCinematicEnd body; the finalizer still
    /// disposes the scope.
    /// </summary>
    private static bool CinematicEndPrefix(GameCameras __instance, out NativeCinematics.CallScope __state)
    {
        __state = NativeCinematics.Call(__instance, false);
        return __state.EndAllowed;
    }

    /// <summary>
    /// Returning the exception unchanged lets Harmony rethrow it; the scope is disposed on every
    /// exit path.
    /// </summary>
    private static Exception CinematicCallFinalizer(Exception __exception, NativeCinematics.CallScope __state)
    {
        __state?.Dispose();
        return __exception;
    }

    /// <summary>
    /// When CanSet returns false, the IsInCinematic setter is skipped; the postfix learns this
    /// through __runOriginal.
    /// </summary>
    private static bool CinematicFlagPrefix(GameCameras __instance, bool value)
        => NativeCinematics.CanSet(__instance, value);

    private static void CinematicFlagPostfix(GameCameras __instance, bool value, bool __runOriginal)
    {
        NativeCinematics.FlagChanged(__instance, value, __runOriginal);

        // Restoration is flushed only for flag changes made outside a begin/end call. Changes made
        // inside a call are left to that call's own scope.
        if (!NativeCinematics.InCall)
        {
            LocalSession session = LocalSession.Active;
            if (session != null) CinematicRestoration.Flush(session);
        }
    }

    private static void CinematicCameraDestroyed(GameCameras __instance)
        => NativeCinematics.CameraDestroyed(__instance);

    private static void CinematicTriggerPrefix(CinematicPlayer __instance)
    {
        NativeCinematics.Triggered(__instance);
        CinematicStartupRecovery.ReportMissingMedia(__instance);
    }

    private static void CinematicPlaybackPostfix(CinematicPlayer __instance)
        => CinematicStartupRecovery.AfterPlayback(__instance);

    private static void CinematicMissingMediaPrefix(CinematicPlayer __instance)
        => CinematicStartupRecovery.ReportMissingMedia(__instance);

    /// <summary>
    /// Redirects the single call to FinishInGameVideo in TestFinish to
    /// CinematicStartupRecovery.CreateFinish. The player instance already on the stack becomes
    /// CreateFinish's first argument.
    /// </summary>
    internal static IEnumerable<CodeInstruction> CinematicTestFinishTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo factory = typeof(CinematicPlayer).GetMethod("FinishInGameVideo", BindingFlags.Instance | BindingFlags.NonPublic)!;
        MethodInfo bind = typeof(CinematicStartupRecovery).GetMethod(nameof(CinematicStartupRecovery.CreateFinish),
            BindingFlags.Static | BindingFlags.NonPublic)!;
        int count = 0;
        foreach (CodeInstruction row in instructions)
        {
            if (!row.Calls(factory)) { yield return row; continue; }
            count++;
            yield return new(row) { opcode = OpCodes.Call, operand = bind };
        }
        // Runs after all instructions are yielded, so a changed target fails patching instead of
        // silently skipping the redirect.
        if (count != 1) throw new InvalidOperationException("The native in-game cinematic finish factory changed: " + count);
    }

    private static void CinematicFactoryPostfix(object __instance, IEnumerator __result)
    {
        if (__result != null) NativeCinematics.Start(__instance, __result, false);
    }

    private static void CinematicFinishFactoryPostfix(object __instance, IEnumerator __result)
    {
        if (__result != null) NativeCinematics.Start(__instance, __result, true);
    }

    private static void CinematicFinishPrefix(CinematicPlayer __instance, out NativeCinematics.EmissionScope __state)
        => __state = NativeCinematics.Finish(__instance);

    /// <summary>
    /// Disposes the emission scope from Finish on every exit, then rethrows any original exception.
    /// </summary>
    private static Exception CinematicEmissionFinalizer(Exception __exception, NativeCinematics.EmissionScope __state)
    {
        __state?.Dispose();
        return __exception;
    }

    private static void CinematicBeginIterator(GameCameras camera, IEnumerator iterator)
        => NativeCinematics.FromIterator(camera, iterator, true);

    private static void CinematicEndIterator(GameCameras camera, IEnumerator iterator)
        => NativeCinematics.FromIterator(camera, iterator, false);

    private static void CinematicEndSource(GameCameras camera, CinematicPlayer source)
        => NativeCinematics.FromSource(camera, source);

    private static void CinematicStateChanging(GameManager __instance)
    {
        CanvasMessages.UiChanged(LocalSession.Active);
        CinematicRestoration.StateChanging(__instance);
    }

    /// <summary>
    /// When TryFinish claims the startup enumerator, MoveNext is skipped and reports false, which
    /// ends the enumeration.
    /// </summary>
    private static bool CinematicStartupMovePrefix(IEnumerator __instance, ref bool __result)
    {
        if (!CinematicStartupRecovery.TryFinish(__instance)) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// A step that is not allowed skips the footer body and makes MoveNext return false.
    /// </summary>
    private static bool CinematicFinishMovePrefix(IEnumerator __instance, ref bool __result, out CinematicRestoration.Step __state)
    {
        __state = CinematicRestoration.Enter(__instance);
        if (!__state.Allowed) __result = false;
        return __state.Allowed;
    }

    /// <summary>
    /// Finish and Dispose each get their own try, so a failure in Finish still lets the step be
    /// disposed. Errors are joined with any original exception.
    /// </summary>
    private static Exception CinematicFinishMoveFinalizer(Exception __exception, bool __result, CinematicRestoration.Step __state)
    {
        try { __state?.Finish(__result, __exception); }
        catch (Exception error) { __exception = RoutineErrors.Join("Cinematic footer completion failed", __exception, error); }
        try { __state?.Dispose(); }
        catch (Exception error) { __exception = RoutineErrors.Join("Cinematic restoration failed", __exception, error); }
        return __exception;
    }

    private static void CinematicDestroyPrefix(CinematicPlayer __instance, out CinematicRestoration.Entry __state)
        => __state = CinematicRestoration.Destroying(__instance);

    /// <summary>
    /// Destroyed always runs with the destruction exception; only a failure inside it replaces the
    /// result with a joined error.
    /// </summary>
    private static Exception CinematicDestroyFinalizer(Exception __exception, CinematicRestoration.Entry __state)
    {
        try { CinematicRestoration.Destroyed(__state, __exception); }
        catch (Exception restoreError) { return RoutineErrors.Join("Cinematic destruction and restoration failed", __exception, restoreError); }
        return __exception;
    }

    private static void CinematicStartedState(GameManager manager, GlobalEnums.GameState value, IEnumerator iterator)
        => CinematicRestoration.StartedState(manager, value, iterator);

    private static void CinematicRestoreState(GameManager manager, GlobalEnums.GameState value, IEnumerator iterator)
        => CinematicRestoration.Queue(iterator, CinematicRestoration.Part.State, engine => engine.State(manager, value));

    private static void CinematicRestoreInput(InputHandler input, IEnumerator iterator)
        => CinematicRestoration.Queue(iterator, CinematicRestoration.Part.Input, engine => engine.Accept(input));

    /// <summary>
    /// The event id picks the Skipped or End queue part. The dispatch itself is deferred until the
    /// queued engine runs it.
    /// </summary>
    private static void CinematicRestoreEvent(int id, GameObject target, IEnumerator iterator)
        => CinematicRestoration.Queue(iterator, id == EventRegisterEvents.CinematicSkipped
            ? CinematicRestoration.Part.Skipped : CinematicRestoration.Part.End,
            engine =>
            {
                LocalSession session = LocalSession.Active;
                session?.TryReportFlow("cinematic", (id == EventRegisterEvents.CinematicSkipped
                    ? "dispatching native CINEMATIC SKIPPED in "
                    : "dispatching native CINEMATIC END in ") + session.RoomName, 1);
                engine.Event(id, target);
            });

    private static void CinematicRestoreScreen(CinematicPlayer source, IEnumerator iterator)
        => CinematicRestoration.QueueScreen(source, iterator);

    private static void CinematicRestorePrompt(UIManager ui, bool animate, Action done, IEnumerator iterator)
        => CinematicRestoration.Queue(iterator, CinematicRestoration.Part.Prompt, engine => engine.Hide(ui, animate, done));

    private static void CinematicRestoreSkip(InputHandler input, GlobalEnums.SkipPromptMode mode, IEnumerator iterator)
        => CinematicRestoration.QueueSkip(iterator, input, mode);

    private static void CinematicRestoreCamera(GameCameras camera, bool active, IEnumerator iterator)
        => CinematicRestoration.Queue(iterator, CinematicRestoration.Part.Camera, engine => engine.MainCamera(camera, active));

    private static void CinematicRestoreMaster(UnityEngine.Audio.AudioMixerSnapshot snapshot, float duration, IEnumerator iterator)
        => CinematicRestoration.Queue(iterator, CinematicRestoration.Part.Master, engine => engine.Master(snapshot, duration));

    private static Action CinematicBindTail(Action original, CinematicPlayer source)
        => CinematicRestoration.BindTail(source, original);

    private static void CinematicRunTail(CinematicPlayer source)
        => CinematicRestoration.DirectTail(source);

    private static void CinematicRestoreVsync(CinematicPlayer source)
        => CinematicRestoration.RestoreVsync(source);

    /// <summary>
    /// Swaps the single RestoreVsync call in CinematicPlayer.OnDestroy for CinematicRestoreVsync,
    /// which takes the same player the call had on the stack.
    /// </summary>
    internal static IEnumerable<CodeInstruction> CinematicDestroyTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        int count = 0;
        foreach (CodeInstruction row in instructions)
        {
            if (row.operand is MethodInfo method && method.DeclaringType == typeof(CinematicPlayer) && method.Name == "RestoreVsync")
            {
                yield return new(row) { opcode = OpCodes.Call, operand = Callback(nameof(CinematicRestoreVsync)) };
                count++;
                continue;
            }

            yield return row;
        }

        if (count != 1) throw new InvalidOperationException("Native cinematic destruction/vsync contract changed");
    }

    /// <summary>
    /// Rewrites each MoveNext body. Every protected call becomes ldarg_0 plus a static callback, so
    /// the arguments already pushed are kept and the enumerator is added last. For example,
    /// manager.SetState(value) becomes CinematicStartedState(manager, value, iterator).
    /// </summary>
    internal static IEnumerable<CodeInstruction> CinematicIteratorTranspiler(IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod)
    {
        int begin = 0, end = 0, restores = 0, states = 0;
        // Footer means the FinishInGameVideo enumerator. Only there are the restore calls below
        // protected, and there SetState is queued instead of reported as a start.
        bool footer = __originalMethod.DeclaringType!.Name.StartsWith("<FinishInGameVideo>", StringComparison.Ordinal);
        foreach (CodeInstruction row in instructions)
        {
            string protect = null;
            if (row.operand is MethodInfo called)
            {
                if (called.DeclaringType == typeof(GameManager) && called.Name == nameof(GameManager.SetState))
                {
                    protect = footer ? nameof(CinematicRestoreState) : nameof(CinematicStartedState);
                    states++;
                }
                if (footer)
                {
                    if (called.DeclaringType == typeof(InputHandler) && called.Name == nameof(InputHandler.StartAcceptingInput))
                        protect = nameof(CinematicRestoreInput);
                    else if (called.DeclaringType == typeof(EventRegister) && called.Name == nameof(EventRegister.SendEvent))
                        protect = nameof(CinematicRestoreEvent);
                    else if (called.DeclaringType == typeof(CinematicPlayer) && called.Name == "RestoreScreen")
                        protect = nameof(CinematicRestoreScreen);
                    else if (called.DeclaringType == typeof(UIManager) && called.Name == nameof(UIManager.HideCutscenePrompt))
                        protect = nameof(CinematicRestorePrompt);
                    else if (called.DeclaringType == typeof(InputHandler) && called.Name == nameof(InputHandler.SetSkipMode))
                        protect = nameof(CinematicRestoreSkip);
                    else if (called.DeclaringType == typeof(GameCameras) && called.Name == nameof(GameCameras.SetMainCameraActive))
                        protect = nameof(CinematicRestoreCamera);
                    else if (called.DeclaringType == typeof(UnityEngine.Audio.AudioMixerSnapshot) && called.Name == nameof(UnityEngine.Audio.AudioMixerSnapshot.TransitionTo))
                        protect = nameof(CinematicRestoreMaster);
                }
            }
            if (protect != null)
            {
                // The ldarg_0 copy keeps the original call's labels, so branches to that call
                // still land, but drops its blocks. The blocks move onto the callback call
                // instead.
                yield return new CodeInstruction(row) { opcode = OpCodes.Ldarg_0, operand = null, blocks = [] };
                yield return new CodeInstruction(OpCodes.Call, Callback(protect)) { blocks = new(row.blocks) };
                restores++;
                continue;
            }

            // OnCinematicBegin and OnCinematicEnd calls are rerouted to callbacks that also get
            // the enumerator.
            bool starts = row.Calls(typeof(GameCameras).GetMethod(nameof(GameCameras.OnCinematicBegin))!);
            bool stops = row.Calls(typeof(GameCameras).GetMethod(nameof(GameCameras.OnCinematicEnd))!);
            if (!starts && !stops) { yield return row; continue; }
            yield return new CodeInstruction(row) { opcode = OpCodes.Ldarg_0, operand = null, blocks = [] };
            yield return new CodeInstruction(OpCodes.Call, Callback(starts ? nameof(CinematicBeginIterator) : nameof(CinematicEndIterator)))
            {
                blocks = new(row.blocks)
            };

            if (starts) begin++;
            else end++;
        }
        string name = __originalMethod.DeclaringType!.Name;
        // Expected edges: StartVideo has 2 begins and 0 ends, FinishInGameVideo has 0 and 1, and
        // the OpeningSequence starts have 1 and 1.
        int expectedBegin = name.StartsWith("<StartVideo>", StringComparison.Ordinal) ? 2
            : !name.StartsWith("<FinishInGameVideo>", StringComparison.Ordinal) ? 1 : 0;
        int expectedEnd = !name.StartsWith("<StartVideo>", StringComparison.Ordinal) ? 1 : 0;
        // Nine protected calls are expected in the footer, SetState included, so any added or
        // removed restore call stops patching.
        if (footer && restores != 9) throw new InvalidOperationException("Native shared footer calls changed: " + restores);
        if (name.StartsWith("<StartVideo>", StringComparison.Ordinal) && states != 1)
            throw new InvalidOperationException("Native movie state start changed");
        if (begin != expectedBegin || end != expectedEnd)
            throw new InvalidOperationException("Native cinematic emitter edges changed: " + __originalMethod + " " +
                begin + "/" + end);
    }

    /// <summary>
    /// Edits FinishVideo in three places, each expected exactly once: the direct call to the tail
    /// named below becomes CinematicRunTail; OnCinematicEnd becomes CinematicEndSource with the
    /// player; and a delegate built on that tail is passed through CinematicBindTail.
    /// </summary>
    internal static IEnumerable<CodeInstruction> CinematicFinishTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        int count = 0;
        int direct = 0;
        int delayed = 0;
        CodeInstruction previous = null;
        foreach (CodeInstruction row in instructions)
        {
            // The Ldftn load of the tail is excluded here, because it only builds a delegate,
            // which the Newobj check below handles.
            if (row.operand is MethodInfo method && method.DeclaringType == typeof(CinematicPlayer) &&
                method.Name == "<FinishVideo>g__End|77_0" && row.opcode != OpCodes.Ldftn)
            {
                yield return new(row) { opcode = OpCodes.Call, operand = Callback(nameof(CinematicRunTail)) };
                direct++;
                previous = row;
                continue;
            }
            if (row.Calls(typeof(GameCameras).GetMethod(nameof(GameCameras.OnCinematicEnd))!))
            {
                yield return new CodeInstruction(row) { opcode = OpCodes.Ldarg_0, operand = null, blocks = [] };
                yield return new CodeInstruction(OpCodes.Call, Callback(nameof(CinematicEndSource)))
                {
                    blocks = new(row.blocks)
                };
                count++;
                previous = row;
                continue;
            }

            yield return row;
            // Immediately after the delegate for the tail is constructed, the player is pushed and
            // CinematicBindTail(original, source) returns the Action that takes the delegate's
            // place on the stack.
            if (row.opcode == OpCodes.Newobj && previous?.opcode == OpCodes.Ldftn &&
                previous.operand is MethodInfo tail && tail.Name == "<FinishVideo>g__End|77_0")
            {
                yield return new(OpCodes.Ldarg_0);
                yield return new(OpCodes.Call, Callback(nameof(CinematicBindTail)));
                delayed++;
            }
            previous = row;
        }

        if (count != 1 || direct != 1 || delayed != 1)
            throw new InvalidOperationException("Native FinishVideo end edges changed.");
    }
    /// <summary>
    /// Matches the "Damage Hero" machine on an object named "Coal Region" or "Coal Region (…)". For
    /// example, "Coal Region (2)" matches but "Coal Region (2" does not.
    /// </summary>
    internal static bool IsCoalDamage(string owner, string machine)
        => machine == "Damage Hero" && (owner == "Coal Region" ||
            (owner.StartsWith("Coal Region (", StringComparison.Ordinal) && owner.EndsWith(")", StringComparison.Ordinal)));

    /// <summary>
    /// A player is touched when any of the owner's active, enabled trigger colliders touches the
    /// hero's body collider or its steam hero box collider.
    /// </summary>
    internal static bool CoalTouches(Collider2D[] sensors, PlayerSlot player)
    {
        Collider2D body = player.Hero.GetComponent<Collider2D>();
        HeroBox steamBox = SteamHeroBox.Get(player.Hero);
        Collider2D steam = steamBox ? steamBox.GetComponent<Collider2D>() : null;
        foreach (Collider2D sensor in sensors)
            if (sensor && sensor.isActiveAndEnabled && sensor.isTrigger &&
                (ColliderReaches(sensor, body) || ColliderReaches(sensor, steam))) return true;
        return false;
    }

    /// <summary>
    /// Replays the coal damage action once for each touching player under that player's context,
    /// then finishes the action once. It returns false, so the outer native call never runs itself.
    /// </summary>
    private static bool RunCoalDamage(LocalSession session, Fsm source, FsmStateAction action)
    {
        // Re-entry for the action being replayed lets the native body run once per OnEnter below.
        // The flag is cleared so any further entry in the same pass is refused.
        if (coalAction == action)
        {
            bool allow = enteringCoalHit;
            enteringCoalHit = false;
            return allow;
        }

        FsmState state = source.ActiveState;
        // Current checks that the session, its owner object and the FSM state are all unchanged.
        // It is rechecked after each step that can run other code.
        bool Current() => LocalSession.Active == session && session.AcceptsNewWork && source.Owner &&
                          source.ActiveState == state && action.State == state;
        if (!session.AcceptsNewWork || state == null || state != action.State) return false;
        Collider2D[] sensors = source.Owner.GetComponents<Collider2D>();
        // The outer replay is saved and restored in finally, so nested coal runs leave the
        // enclosing one intact.
        FsmStateAction outer = coalAction;
        bool outerUnwind = enteringCoalHit;
        coalAction = action;
        try
        {
            foreach (PlayerSlot player in session.Slots)
            {
                if (!Current()) return false;
                if (!player.Alive || !player.Connected || !ContactAllowed(session, player) || !CoalTouches(sensors, player)) continue;
                var gate = new ActorPreparation(session, player);
                using NativeContext.Lease identity = session.Context.Enter(player, false);
                // Entering the preparation gate and context can change the game state, so every
                // condition, contact included, is checked again before the hit.
                if (!Current()) return false;
                if (!gate.Current || !session.Context.CurrentIdentity || session.Context.IsTargetSelection ||
                    session.Context.Current != player || !CoalTouches(sensors, player) ||
                    player.Hero.IsLavaBellActive()) continue;
                enteringCoalHit = true;
                try { action.OnEnter(); }
                finally { enteringCoalHit = false; }
            }
        }
        finally { coalAction = outer; enteringCoalHit = outerUnwind; }

        // Finish runs once here because FinishDirectDamage suppresses it inside each replayed
        // OnEnter.
        if (Current()) action.Finish();
        return false;
    }

    /// <summary>
    /// Finish is suppressed only while this action is being replayed by RunCoalDamage.
    /// </summary>
    private static void FinishDirectDamage(FsmStateAction action)
    {
        if (coalAction != action) action.Finish();
    }

    /// <summary>
    /// An FSM owned by the session's coal handling is finished and skipped. The native action runs
    /// unchanged outside a bound session with two or more players, or for non-coal FSMs. Otherwise
    /// the per-player replay decides.
    /// </summary>
    private static bool CoalStatusPrefix(AddTempStatusVignette __instance)
    {
        LocalSession session = LocalSession.Active;
        Fsm fsm = __instance.Fsm;
        if (session?.Coal?.Owns(fsm) == true)
        {
            __instance.Finish();
            return false;
        }
        return session == null || !session.Bound || session.Count < 2 || fsm == null || !fsm.Owner ||
               !IsCoalDamage(fsm.GameObjectName, fsm.Name) || RunCoalDamage(session, fsm, __instance);
    }

    internal static IEnumerable<CodeInstruction> DirectDamageTranspiler(IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod)
    {
        int count = 0;
        MethodInfo finish = typeof(FsmStateAction).GetMethod(nameof(FsmStateAction.Finish), Type.EmptyTypes)!;
        foreach (CodeInstruction row in instructions)
        {
            if (!row.Calls(finish)) { yield return row; continue; }
            count++;
            // Harmony already captured the original Finish branch. Replace only its callee so
            // unwinding the Coal Region cannot resume the rest of Damage Hero.
            yield return new(row) { opcode = OpCodes.Call, operand = Callback(nameof(FinishDirectDamage)) };
        }

        // AddTempStatusVignette has one Finish site and the other patched action has two; any
        // other count stops patching.
        int expected = __originalMethod.DeclaringType == typeof(AddTempStatusVignette) ? 1 : 2;
        if (count != expected)
            throw new InvalidOperationException("The native direct damage finish sites changed: " + count);
    }

    /// <summary>
    /// Lets a death cocoon be broken only by the resolved, ready and requested player, and only if
    /// that player's own data holds a cocoon. The entered context lease travels to the postfix and
    /// finalizer in __state.
    /// </summary>
    private static bool CocoonBrokenPrefix(HeroController __instance, out CocoonOpening __state)
    {
        __state = default;
        LocalSession session = NativeSession();
        if (session == null || !session.Bound || !SharedWeakness.RequestedParty(session)) return true;
        PlayerSlot player = session.Resolve(__instance);
        // A hero that maps to no slot is blocked only if it is a retired session source; other
        // heroes keep native behaviour.
        if (player == null) return !session.RetiredSource(__instance.gameObject);
        if (!player.Requested || !player.Ready || player.Down || session.Context.IsTargetSelection) return false;
        __state = new(session, player, session.Context.Enter(player, false));
        return PlayerDataPartition.HasCocoon(player.Data);
    }

    /// <summary>
    /// Runs only when the native body ran and the same session and identity are still current. A
    /// cocoon now missing from the player's data means it was opened, so the spool is repaired and
    /// the opening reported.
    /// </summary>
    private static void CocoonBrokenPostfix(CocoonOpening __state, bool __runOriginal)
    {
        if (!__runOriginal || __state.Session is not { } session || __state.Actor is not { } player ||
            LocalSession.Active != session || !__state.Identity.Current) return;
        if (!PlayerDataPartition.HasCocoon(player.Data))
        {
            PlayerDataPartition.RepairOrphanedSpool(player.Data);
            session.TryReportFlow("silk", "opened the shared death cocoon", player.Index + 1);
        }
    }

    /// <summary>
    /// After ScopeFinalizer handles the stored scope, silk progression is synced only if no error
    /// remains and no player context is active.
    /// </summary>
    private static Exception CocoonBrokenFinalizer(Exception __exception, CocoonOpening __state)
    {
        Exception error = ScopeFinalizer(__exception, __state.Scope);
        if (error == null && __state.Session is { } session && LocalSession.Active == session && session.Bound &&
            session.AcceptsNewWork && session.Context.Current == null) session.SyncSilkProgression();
        return error;
    }
}
