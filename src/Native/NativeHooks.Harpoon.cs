/*
 * Patches HarpoonRingSlider with Harmony transpilers so that its contact, start, completion and
 * iterator methods check a session-bound ticket and jump to their own return when the ticket is
 * stale. Tickets are Func<bool> closures from HarpoonSliderOperation or HarpoonSliderBeginStart.
 * They are stored in a new local at method entry and rechecked after each GameObject.SetActive
 * call. The game's StartCoroutine and StopCoroutine steps that write moveRoutine are rerouted to
 * HarpoonSliderPublish and HarpoonSliderCancel. Each transpiler first checks the exact IL shape it
 * expects and throws InvalidOperationException on any difference. A postfix wraps harpoon lock
 * release routines in a WorldRoutine tied to the active session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using BepInEx;
using GlobalEnums;
using HarmonyLib;
using TeamCherry.Localization;
using UnityEngine;
using Patch = HarmonyLib.Patch;
using Steamworks;

namespace Cyrorix.Silksong.Native;

internal sealed partial class NativeHooks : IDisposable
{
    /// <summary>
    /// Returns null when no session is active, and every injected check treats null as "proceed".
    /// HeroOnRing and HeroOffRing pass contact true and begin an operation, while Stopped passes
    /// false and only captures the current one.
    /// </summary>
    private static Func<bool> HarpoonSliderOperation(HarpoonRingSlider ring, bool contact)
    {
        var s = LocalSession.Active;
        if (s == null) return null;
        var harpoons = s.Transports.Harpoons;
        var active = contact ? harpoons.BeginOperation(ring) : harpoons.CaptureOperation(ring);
        // The ticket stays true only while the same session object is still active, the harpoon
        // operation reports current, and the ring passes UnityEngine.Object's bool check, which is
        // false once it is destroyed.
        return () => ReferenceEquals(LocalSession.Active, s) && active() && ring;
    }

    /// <summary>
    /// Replaces the game's "StopCoroutine(routine); moveRoutine = null" pair. A null ticket does
    /// exactly that, a current ticket also cancels the shared movement and clears SliderDelay, and
    /// a stale ticket does nothing.
    /// </summary>
    private static void HarpoonSliderCancel(HarpoonRingSlider ring, Coroutine routine, Func<bool> ticket)
    {
        if (ticket == null)
        {
            ring.StopCoroutine(routine);
            SliderRoutine.Set(ring, null);
        }
        else if (ticket())
        {
            // LocalSession.Active cannot be null here, because ticket() is true only when Active
            // is the non-null session it captured.
            LocalSession.Active.Transports.Harpoons.CancelMovement(ring);
            SliderRoutine.Set(ring, null);
            SliderDelay.Set(ring, false);
            ring.StopCoroutine(routine);
        }
    }

    internal static IEnumerable<CodeInstruction> HarpoonSliderContactTranspiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod,
        ILGenerator generator)
    {
        if (__originalMethod.DeclaringType != typeof(HarpoonRingSlider)
            || __originalMethod.Name is not ("HeroOnRing" or "HeroOffRing" or "Stopped")) throw new InvalidOperationException("Unexpected slider contact.");
        // HeroOnRing and HeroOffRing must contain one SetActive call and one StopCoroutine call.
        // Stopped must contain two SetActive calls and no StopCoroutine call.
        var active = __originalMethod.Name != "Stopped";
        var il = new List<CodeInstruction>(instructions.Select(i => new CodeInstruction(i)));
        var activeCall = typeof(GameObject).GetMethod("SetActive", [typeof(bool)]);
        var stopCall = typeof(MonoBehaviour).GetMethod("StopCoroutine", [typeof(Coroutine)]);
        var route = FieldAccess.Field(typeof(HarpoonRingSlider), "moveRoutine");
        var activeIndexes = il.Select((x, i) => new { x, i }).Where(x => x.x.Calls(activeCall)).Select(x => x.i).ToArray();
        var stopIndexes = il.Select((x, i) => new { x, i })
            .Where(x => x.x.Calls(stopCall)).Select(x => x.i).ToArray();
        // Guards branch straight to ret, which would be invalid CIL from inside an exception
        // block, so no blocks are allowed. The prologue goes in front of index 0 without taking
        // its labels, so that instruction must have none.
        if (il.Count < 4
            || il[0].labels.Count != 0 || il[^1].opcode != OpCodes.Ret || il.Any(i => i.blocks.Count != 0)
            || activeIndexes.Length != (active ? 1 : 2) || stopIndexes.Length != (active ? 1 : 0))
            throw new InvalidOperationException("Changed slider contact contract.");
        var ticket = generator.DeclareLocal(typeof(Func<bool>));
        var current = generator.DefineLabel();
        // Keeps the ret instance itself so the skip label lands on it even after insertions shift
        // every index.
        var end = il[^1];
        // Each check goes right after a SetActive call, so a ticket that turned stale during that
        // call skips the rest of the method.
        var insertionIndexes = activeIndexes.Select(i => i + 1).ToList();
        if (active)
        {
            // For example, with StopCoroutine at c, the code expects ldarg.0, ldnull, stfld
            // moveRoutine at c+1..c+3. The ring and routine already on the stack, plus the ticket
            // loaded at c, become HarpoonSliderCancel's three arguments.
            var c = stopIndexes[0];
            if (c + 4 >= il.Count || activeIndexes[0] >= c || il[c + 1].opcode != OpCodes.Ldarg_0 || il[c + 2].opcode != OpCodes.Ldnull
                || il[c + 3].opcode != OpCodes.Stfld || !Equals(il[c + 3].operand, route)
                || il.Skip(c).Take(4).Any(i => i.labels.Count != 0))
                throw new InvalidOperationException("Changed slider cancellation contract.");
            il[c].opcode = OpCodes.Call; il[c].operand = Callback(nameof(HarpoonSliderCancel));
            for (var i = c + 1; i <= c + 3; i++) { il[i].opcode = OpCodes.Nop; il[i].operand = null; }
            il.Insert(c, new CodeInstruction(OpCodes.Ldloc, ticket));
            // After the ticket load goes in at c, the call sits at c+1 and the nops at c+2..c+4,
            // so c+5 is the first step after the removed store.
            insertionIndexes.Add(c + 5);
        }
        // Inserting from the highest index down keeps the lower indexes valid. Moving labels onto
        // the ticket load makes jumps that targeted the instruction pass through the check too.
        foreach (var i in insertionIndexes.OrderByDescending(i => i))
        {
            var useTicket = new CodeInstruction(OpCodes.Ldloc, ticket);
            useTicket.labels.AddRange(il[i].labels);
            il[i].labels.Clear();
            il.InsertRange(i, new[]
            {
                useTicket,
                new CodeInstruction(OpCodes.Call,
                    Callback(nameof(HarpoonSliderStartCurrent))),
                new CodeInstruction(OpCodes.Brfalse, current)
            });
        }
        // Prologue: ticket = HarpoonSliderOperation(this, active).
        il.InsertRange(0, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(active ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0),
            new CodeInstruction(OpCodes.Call, Callback(nameof(HarpoonSliderOperation))),
            new CodeInstruction(OpCodes.Stloc, ticket)
        });
        end.labels.Add(current);
        return il;
    }

    /// <summary>
    /// Tracks the ring only when the new start ticket is current on creation. Unlike contact
    /// tickets, the returned closure does not test whether the ring is still alive.
    /// </summary>
    private static Func<bool> HarpoonSliderBeginStart(HarpoonRingSlider ring)
    {
        var s = LocalSession.Active;
        if (s == null) return null;
        var ticket = s.Transports.Harpoons.BeginStart(ring);
        if (ticket()) s.Transports.Track(ring);
        return () => ReferenceEquals(LocalSession.Active, s) && ticket();
    }

    /// <summary>
    /// A null ticket means no session, so the game's code runs unchanged.
    /// </summary>
    private static bool HarpoonSliderStartCurrent(Func<bool> ticket) => ticket == null || ticket();

    /// <summary>
    /// Takes the place of "moveRoutine = StartCoroutine(MoveRoutine(...))". The stack holds this
    /// twice, once for the store and once for the call, then the iterator and the ticket, giving
    /// ring, host, iterator and ticket.
    /// </summary>
    private static void HarpoonSliderPublish(HarpoonRingSlider ring, HarpoonRingSlider host,
        IEnumerator iterator, Func<bool> ticket)
    {
        if (!HarpoonSliderStartCurrent(ticket)) return;
        var routine = host.StartCoroutine(iterator);
        if (ticket == null) { SliderRoutine.Set(ring, routine); return; }
        // The record comes from the iterator itself when it is a WorldRoutine, otherwise from
        // SharedRoutineMap. It stays null when neither applies.
        if (iterator is not WorldRoutine record) SharedRoutineMap.TryGetValue(iterator, out record);
        // Rechecks after starting, because Unity runs the iterator up to its first yield inside
        // StartCoroutine. On a stale ticket, a disposed record, or a null routine with a record,
        // the record is disposed and moveRoutine is left unset.
        if (!HarpoonSliderStartCurrent(ticket) || record?.IsDisposed == true || (routine == null && record != null))
        {
            record?.Dispose();
            return;
        }
        SliderRoutine.Set(ring, routine);
    }

    internal static IEnumerable<CodeInstruction> HarpoonSliderStartTranspiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod,
        ILGenerator generator)
    {
        if (__originalMethod.DeclaringType != typeof(HarpoonRingSlider)
            || __originalMethod.Name is not ("StartMoveUp" or "StartMoveDown")) throw new InvalidOperationException("Unexpected slider start.");
        var il = new List<CodeInstruction>(instructions.Select(i => new CodeInstruction(i)));
        var setActive = typeof(GameObject).GetMethod("SetActive", [typeof(bool)]);
        var startCoroutine = typeof(MonoBehaviour).GetMethod("StartCoroutine", [typeof(IEnumerator)]);
        var route = FieldAccess.Field(typeof(HarpoonRingSlider), "moveRoutine");
        var moveRoutine = typeof(HarpoonRingSlider).GetMethod("MoveRoutine", BindingFlags.Instance | BindingFlags.NonPublic);
        var activeIndexes = il.Select((x, i) => new { x, i })
            .Where(x => x.x.Calls(setActive)).Select(x => x.i).ToArray();
        var n = il.Count;
        // The expected tail is call MoveRoutine, call StartCoroutine, stfld moveRoutine, ret.
        // Requiring both SetActive calls before n-4 keeps their later insertions from moving the
        // tail edits.
        if (n < 7 || activeIndexes.Length != 2 || activeIndexes[1] >= n - 4
            || !il[n - 4].Calls(moveRoutine) || !il[n - 3].Calls(startCoroutine)
            || il[n - 2].opcode != OpCodes.Stfld || !Equals(il[n - 2].operand, route)
            || il[n - 1].opcode != OpCodes.Ret || il.Any(i => i.blocks.Count != 0)
            || il[n - 3].labels.Count != 0 || il[n - 2].labels.Count != 0
            || il[0].labels.Count != 0)
            throw new InvalidOperationException("Changed slider start contract.");
        var ticket = generator.DeclareLocal(typeof(Func<bool>));
        var current = generator.DefineLabel();
        il[n - 1].labels.Add(current);
        // The StartCoroutine call becomes HarpoonSliderPublish, and its stfld becomes a nop
        // because Publish stores moveRoutine itself.
        il[n - 3].opcode = OpCodes.Call;
        il[n - 3].operand = Callback(nameof(HarpoonSliderPublish));
        il[n - 2].opcode = OpCodes.Nop; il[n - 2].operand = null;
        il.Insert(n - 3, new CodeInstruction(OpCodes.Ldloc, ticket));
        // The reverse order keeps the earlier SetActive index valid while the later one gains
        // three instructions.
        foreach (var i in activeIndexes.Reverse().Select(i => i + 1))
        {
            var useTicket = new CodeInstruction(OpCodes.Ldloc, ticket);
            useTicket.labels.AddRange(il[i].labels);
            il[i].labels.Clear();
            il.InsertRange(i, new[]
            {
                useTicket,
                new CodeInstruction(OpCodes.Call,
                    Callback(nameof(HarpoonSliderStartCurrent))),
                new CodeInstruction(OpCodes.Brfalse, current)
            });
        }
        // Prologue: ticket = HarpoonSliderBeginStart(this). When that ticket is already stale, the
        // whole start is skipped.
        il.InsertRange(0, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, Callback(nameof(HarpoonSliderBeginStart))),
            new CodeInstruction(OpCodes.Stloc, ticket),
            new CodeInstruction(OpCodes.Ldloc, ticket),
            new CodeInstruction(OpCodes.Call, Callback(nameof(HarpoonSliderStartCurrent))),
            new CodeInstruction(OpCodes.Brfalse, current)
        });
        return il;
    }

    private static bool HarpoonSliderTailCurrent(HarpoonRingSlider ring)
        => PartyHarpoons.SharedTailCurrent(ring);

    private static bool HarpoonSliderMovementCurrent(HarpoonRingSlider ring, Action callback)
        => PartyHarpoons.MovementCurrent(ring, callback);

    internal static IEnumerable<CodeInstruction> HarpoonSliderEndTranspiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod,
        ILGenerator generator)
    {
        if (__originalMethod.DeclaringType != typeof(HarpoonRingSlider)
            || __originalMethod.Name is not ("<StartMoveUp>b__22_0" or "<StartMoveDown>b__25_0"))
            throw new InvalidOperationException("Unexpected slider callback.");
        // The StartMoveUp callback goes through HarpoonSliderTranspiler before this rewrite, while
        // the StartMoveDown callback is used as given.
        var il = new List<CodeInstruction>((__originalMethod.Name == "<StartMoveUp>b__22_0"
            ? HarpoonSliderTranspiler(instructions, __originalMethod) : instructions).Select(i => new CodeInstruction(i)));
        var stopped = typeof(HarpoonRingSlider).GetMethod("Stopped", BindingFlags.Instance | BindingFlags.NonPublic);
        var stoppedIndexes = il.Select((x, i) => new { x, i })
            .Where(x => x.x.Calls(stopped)).Select(x => x.i).ToArray();
        // The code expects exactly one Stopped call, with ldarg.0 directly before and directly
        // after it.
        if (stoppedIndexes.Length != 1 || stoppedIndexes[0] < 1 || stoppedIndexes[0] + 2 >= il.Count
            || il[stoppedIndexes[0] - 1].opcode != OpCodes.Ldarg_0
            || il[stoppedIndexes[0] + 1].opcode != OpCodes.Ldarg_0
            || il[^1].opcode != OpCodes.Ret || il.Any(i => i.blocks.Count != 0))
            throw new InvalidOperationException("Changed slider shared tail.");
        var current = generator.DefineLabel();
        il[^1].labels.Add(current);
        // The guard after Stopped is inserted first, at the higher index, so inserting the one
        // before Stopped does not move it. Each guard calls HarpoonSliderTailCurrent(this) and
        // jumps to ret when it returns false.
        foreach (var index in new[] { stoppedIndexes[0] + 1, stoppedIndexes[0] - 1 })
        {
            var host = new CodeInstruction(OpCodes.Ldarg_0);
            host.labels.AddRange(il[index].labels); il[index].labels.Clear();
            il.InsertRange(index, new[]
            {
                host,
                new CodeInstruction(OpCodes.Call, Callback(nameof(HarpoonSliderTailCurrent))),
                new CodeInstruction(OpCodes.Brfalse, current)
            });
        }
        return il;
    }

    /// <summary>
    /// Rewrites the slider's nested iterator type, which holds the slider in &lt;&gt;4__this and a
    /// callback in onEnd. A false guard jumps to the final "ldc.i4.0; ret", so MoveNext returns
    /// false and the iteration ends.
    /// </summary>
    internal static IEnumerable<CodeInstruction> HarpoonSliderIteratorTranspiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
    {
        var target = __originalMethod.DeclaringType;
        var host = FieldAccess.Field(target, "<>4__this");
        var onEnd = FieldAccess.Field(target, "onEnd");
        var route = FieldAccess.Field(typeof(HarpoonRingSlider), "moveRoutine");
        var il = new List<CodeInstruction>(instructions.Select(i => new CodeInstruction(i)));
        var invoke = typeof(Action).GetMethod("Invoke");
        var calls = il.Select((x, i) => new { x, i })
            .Where(x => x.x.Calls(invoke)).Select(x => x.i).ToArray();
        if (target.DeclaringType != typeof(HarpoonRingSlider)
            || host.FieldType != typeof(HarpoonRingSlider) || onEnd.FieldType != typeof(Action)
            || calls.Length != 1 || il.Any(i => i.blocks.Count != 0))
            throw new InvalidOperationException("Changed slider iterator contract.");
        // callIndex is the instruction after onEnd.Invoke, which must begin "ldloc.1; ldnull;
        // stfld moveRoutine". When the movement is no longer current after the callback, that
        // clearing store is skipped.
        var callIndex = calls[0] + 1;
        if (callIndex < 3 || callIndex + 2 >= il.Count || il[callIndex - 2].opcode != OpCodes.Ldfld
            || !Equals(il[callIndex - 2].operand, onEnd)
            || il[callIndex].opcode != OpCodes.Ldloc_1 || il[callIndex + 1].opcode != OpCodes.Ldnull
            || il[callIndex + 2].opcode != OpCodes.Stfld || !Equals(il[callIndex + 2].operand, route)
            || il[^2].opcode != OpCodes.Ldc_I4_0 || il[^1].opcode != OpCodes.Ret)
            throw new InvalidOperationException("Changed slider iterator completion tail.");
        var complete = generator.DefineLabel();
        il[^2].labels.Add(complete);
        var reachedCallback = new CodeInstruction(OpCodes.Ldarg_0);
        reachedCallback.labels.AddRange(il[callIndex].labels); il[callIndex].labels.Clear();
        il.InsertRange(callIndex, new[]
        {
            reachedCallback,
            new CodeInstruction(OpCodes.Ldfld, host),
            new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, onEnd),
            new CodeInstruction(OpCodes.Call, Callback(nameof(HarpoonSliderMovementCurrent))),
            new CodeInstruction(OpCodes.Brfalse, complete)
        });
        var startIteration = new CodeInstruction(OpCodes.Ldarg_0);
        // Runs at every resume of the iterator, so a movement that stops being current ends it at
        // its next step.
        il.InsertRange(0, new[]
        {
            startIteration,
            new CodeInstruction(OpCodes.Ldfld, host),
            new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, onEnd),
            new CodeInstruction(OpCodes.Call, Callback(nameof(HarpoonSliderMovementCurrent))),
            new CodeInstruction(OpCodes.Brfalse, complete)
        });
        return il;
    }


    /// <summary>
    /// Leaves the result as it is when no session is active or the routine is already a
    /// WorldRoutine, so a release is never wrapped twice.
    /// </summary>
    private static void HarpoonDropPostfix(HarpoonRingSlideLock __instance, ref IEnumerator __result)
    {
        var s = LocalSession.Active;
        if (s == null || __result is WorldRoutine) return;
        if (!s.AcceptsNewWork) { __result = PartyDeath.Empty(); return; }
        s.Transports.Track(__instance);
        // AcceptsNewWork is checked again after Track. If it has turned false, the release still
        // becomes the empty routine rather than shared work.
        if (!s.AcceptsNewWork) { __result = PartyDeath.Empty(); return; }
        __result = new WorldRoutine(s, __result, true,
            s.Transports.Harpoons.SharedRelease(__instance)) { Host = __instance };
    }

    private static void HarpoonDropImpact(HarpoonRingSlideLock ring)
    {
        // Does nothing when no session is active.
        LocalSession.Active?.Transports.Harpoons.Impact(ring);
    }
}
