/*
 * Tracks pending wallet debits and routes hits and periodic damage through the active session,
 * using Harmony transpilers and prefixes on the game's currency and health code. The currency side
 * works in three steps. Each write to a queue's amount goes through RecordRosaryDebit, which keeps
 * a per-queue gross debit, and each queue reset is preceded by ForgetRosaryDebit. During a co-op
 * drain the queue transpiler reads that gross, resets the queue, then processes through
 * WithDrainedGross, which publishes the gross in static fields together with a CurrencyDrainPhase.
 * The add and take refresh calls then go through WithPendingTake, which turns the gross into a
 * RosaryReservation on a linked stack for the refresh's duration, while the phase's Stage follows
 * the wallet calls. The damage side swaps rounding and extra-damage calls for session scaling and
 * rechecks the session before periodic damage lands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.Events;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Cyrorix.Silksong.Native;

internal sealed partial class NativeHooks : IDisposable
{
    /// <summary>
    /// Writes two header lines followed by every currently installed patched method, sorted so the
    /// report reads the same between runs, and overwrites any earlier report.
    /// </summary>
    internal void WriteManifest()
    {
        var dir = Path.Combine(Paths.BepInExRootPath, "Cyrorix-Reports");
        // CreateDirectory does nothing when the folder already exists, so repeated calls succeed.
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "Cyrorix-native-hooks.txt"), new[] { "Cyrorix 0.211.0", "Target " + s.GameBuild.Version }
            .Concat(installed.Select(m => m.DeclaringType?.FullName + " :: " + m).OrderBy(x => x)));
    }

    /// <summary>
    /// Unpatches each installed method separately, so one failing method does not stop the rest. A
    /// method that fails to unpatch stays in installed, and its error is collected.
    /// </summary>
    public void Dispose()
    {
        var failures = new List<Exception>();
        // A snapshot is iterated because the loop body removes entries from installed.
        foreach (var m in installed.ToArray())
            try { harmony.Unpatch(m, HarmonyPatchType.All, Owner); installed.Remove(m); }
            catch (Exception e) { failures.Add(e); }
        // This state is cleared even when some unpatching failed, before the aggregated failures
        // are thrown.
        scanned.Clear(); inventoryTypes.Clear(); spawning = 0;
        if (failures.Count > 0) throw new AggregateException("Cyrorix hook cleanup failed", failures);
    }

    /// <summary>
    /// Runs right after the native `queue.Amount += delta` store, so net is the new amount and
    /// gross is the amount before the add. Example from a forgotten state (Net 0, Debit 0): delta
    /// -30 gives net -30 and gross 0, which matches Net, so Debit becomes 30. A later delta of +10
    /// gives net -20 and gross -30, which also matches, so Debit stays 30. The debit therefore
    /// counts everything taken, even when credits offset it.
    /// </summary>
    private static void RecordRosaryDebit(object queue, int delta, CurrencyType type)
    {
        // Only money is tracked, and other currency types leave the table untouched.
        if (type != CurrencyType.Money) return;
        var net = (int)ShopRosaryQueue.Amount.GetValue(queue);
        var gross = net - delta;
        var state = RosaryDebits.GetOrCreateValue(queue);
        // When the stored Net no longer equals the pre-write amount, the amount was changed
        // outside this tracking. The debit then restarts from the negative part of that amount: a
        // gross of -50 gives a Debit of 50, and a positive gross gives 0.
        if (state.Net != gross) state.Debit = Math.Max(0L, -(long)gross);
        state.Net = net;
        // Only negative deltas add to the debit, and the sum is capped at int.MaxValue.
        if (delta < 0) state.Debit = Math.Min(int.MaxValue, state.Debit - delta);
    }

    /// <summary>
    /// Returns the larger of the net shortfall and the tracked gross debit, but only while the
    /// tracked Net still equals the current amount. Continuing the example above, a net of -20
    /// yields max(20, 30) = 30. With a stale or missing entry, only the shortfall of 20 is
    /// returned.
    /// </summary>
    private static long PendingRosaryDebit(object queue, int net)
    {
        var net64 = Math.Max(0L, -(long)net);
        return RosaryDebits.TryGetValue(queue, out var state) && state.Net == net
            ? Math.Max(net64, state.Debit) : net64;
    }

    /// <summary>
    /// Zeroes the entry instead of removing it, and does nothing for a queue that was never
    /// tracked.
    /// </summary>
    private static void ForgetRosaryDebit(object queue)
    {
        if (!RosaryDebits.TryGetValue(queue, out var state)) return;
        state.Net = 0; state.Debit = 0;
    }

    /// <summary>
    /// Requires exactly one store to the queue's amount field, shaped as `ldloc.0; dup; ldfld
    /// Amount; ldarg.0; add; stfld Amount`, with no exception-block boundary on the store. Any
    /// other shape throws, so the patch fails instead of hooking the wrong code.
    /// </summary>
    private static IEnumerable<CodeInstruction> CurrencyDebitWriteTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var rows = instructions.Select(i => new CodeInstruction(i)).ToList();
        var field = ShopRosaryQueue.Amount;
        var writes = Enumerable.Range(0, rows.Count)
            .Where(i => rows[i].opcode == OpCodes.Stfld && Equals(rows[i].operand, field)).ToArray();
        if (writes.Length != 1) throw new InvalidOperationException("Native currency write count changed.");
        var write = writes[0];
        if (write < 5 || rows[write - 5].opcode != OpCodes.Ldloc_0 ||
            rows[write - 4].opcode != OpCodes.Dup ||
            rows[write - 3].opcode != OpCodes.Ldfld || !Equals(rows[write - 3].operand, field) ||
            rows[write - 2].opcode != OpCodes.Ldarg_0 || rows[write - 1].opcode != OpCodes.Add ||
            rows[write].blocks.Count != 0)
            throw new InvalidOperationException("Native currency write shape changed.");
        // Inserted after the store so that RecordRosaryDebit reads the updated amount. The call
        // receives local 0 as the queue, argument 0 as the delta and argument 1 as the currency
        // type.
        rows.InsertRange(write + 1,
        [
            new CodeInstruction(OpCodes.Ldloc_0),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Call, Callback(nameof(RecordRosaryDebit)))
        ]);
        return rows;
    }

    private static IEnumerable<CodeInstruction> CurrencyDebitResetTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        return WithCurrencyDebitResets(instructions, expected: 1);
    }

    /// <summary>
    /// Puts `dup; call ForgetRosaryDebit` before each virtual call to the queue's Reset. The dup
    /// copies the queue reference, so Reset still finds its own receiver on the stack. The count
    /// must equal expected: the drain transpiler passes 2 because it adds a second Reset call of
    /// its own.
    /// </summary>
    private static IEnumerable<CodeInstruction> WithCurrencyDebitResets(IEnumerable<CodeInstruction> instructions, int expected)
    {
        var reset = typeof(CurrencyManager).GetNestedType("CurrencyQueue", BindingFlags.NonPublic)
            .GetMethod("Reset", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!;
        var replaced = 0;
        var output = new List<CodeInstruction>();
        foreach (var original in instructions)
        {
            var row = new CodeInstruction(original);
            if (row.opcode == OpCodes.Callvirt && Equals(row.operand, reset))
            {
                if (row.blocks.Count != 0) throw new InvalidOperationException("Native currency reset block changed.");
                var duplicate = new CodeInstruction(OpCodes.Dup);
                // Branch labels move onto the dup so that any jump to the reset also runs the
                // forget call first.
                duplicate.labels.AddRange(row.labels);
                row.labels.Clear();
                output.Add(duplicate);
                output.Add(new CodeInstruction(OpCodes.Call, Callback(nameof(ForgetRosaryDebit))));
                replaced++;
            }
            output.Add(row);
        }
        if (replaced != expected) throw new InvalidOperationException("Native currency reset count changed: " + replaced);
        return output;
    }

    /// <summary>
    /// Walks the reservation stack from the newest entry through Previous and adds up only the
    /// entries for this wallet, capping the total at int.MaxValue. For example, nested reservations
    /// of 40 and 25 on one wallet give 65.
    /// </summary>
    private static long InFlightRosaryDebit(PlayerData wallet)
    {
        long result = 0;
        for (var r = inFlightRosaryTake; r != null; r = r.Previous)
            if (ReferenceEquals(r.Wallet, wallet)) result = Math.Min(int.MaxValue, result + r.Amount);
        return result;
    }

    private static long ReadDrainGross(object queue)
    {
        return PendingRosaryDebit(queue, (int)ShopRosaryQueue.Amount.GetValue(queue));
    }

    /// <summary>
    /// Publishes the gross and a fresh phase for the duration of process, then restores the
    /// previous values in finally so that nested drains unwind correctly. The wallet is set only
    /// for money during a co-op drain, and the gross is 0 otherwise.
    /// </summary>
    private static void WithDrainedGross(int amount, CurrencyType type, bool show, long gross,
        Action<int, CurrencyType, bool> process)
    {
        var oldDebit = drainedGrossDebit; var oldWallet = drainedGrossWallet;
        drainedGrossWallet = type == CurrencyType.Money && CoopCurrencyDrain()
            ? LocalSession.Active.Primary.Data : null;
        drainedGrossDebit = drainedGrossWallet != null ? gross : 0;
        var oldPhase = currencyDrainPhase;
        var phase = new CurrencyDrainPhase();
        currencyDrainPhase = phase;
        try { process(amount, type, show); }
        catch (Exception e)
        {
            // A failure while tracing is swallowed so the processing exception is the one
            // rethrown, with its stack intact.
            try
            {
                LocalSession.Active?.Trace?.Record("currency-drain-failure",
                    $"type={type} amount={amount} gross={gross} phase={phase.Stage} replay=none error={e.GetType().Name}: {e.Message}");
            }
            catch (Exception) { }
            throw;
        }
        finally { currencyDrainPhase = oldPhase; drainedGrossDebit = oldDebit; drainedGrossWallet = oldWallet; }
    }

    private static void ProcessDrainedCurrency(int amount, CurrencyType type, bool show, long gross)
    {
        WithDrainedGross(amount, type, show, gross, NativeDrainProcess);
    }

    /// <summary>
    /// Pushes a reservation for the primary wallet while refresh runs and pops it in finally, even
    /// on failure. The first refresh that finds the drained gross owned by this wallet consumes it,
    /// so later refreshes in the same drain use only their own amount.
    /// </summary>
    private static void WithPendingTake(CurrencyType type, int amount, Action<CurrencyType> refresh)
    {
        var old = inFlightRosaryTake;
        if (type == CurrencyType.Money && CoopCurrencyDrain())
        {
            var wallet = LocalSession.Active.Primary.Data;
            var ownsGross = ReferenceEquals(drainedGrossWallet, wallet);
            // Example: a drained gross of 30 and a take of 20 reserve 30. For an add, the amount
            // is 0, so only the gross counts, and no reservation is pushed when both are 0.
            var gross = Math.Max(ownsGross ? drainedGrossDebit : 0,
                                 Math.Abs((long)amount));
            if (ownsGross) { drainedGrossDebit = 0; drainedGrossWallet = null; }
            if (gross > 0)
                inFlightRosaryTake = new RosaryReservation(wallet, Math.Min(int.MaxValue, gross),
                                                           old);
        }
        var phase = currencyDrainPhase;
        // Only the first refresh inside a phase claims it and writes its Stage, so later posts in
        // the same drain leave the recorded stage alone.
        var owned = phase != null && !phase.RefreshClaimed;
        if (owned) { phase.RefreshClaimed = true; phase.Stage = "inside-pre-post-refresh"; }
        try
        {
            refresh(type);
            if (owned) phase.Stage = "after-refresh-posting-uncertain";
        }
        catch
        {
            if (owned) phase.Stage = "refresh-failed-before-native-post";
            throw;
        }
        finally { inFlightRosaryTake = old; }
    }

    private static void RefreshBeforeTake(CurrencyType type, int amount)
    {
        WithPendingTake(type, amount, NativeCounterRefresh);
    }


    private static void RefreshBeforeAdd(CurrencyType type)
    {
        WithPendingTake(type, 0, NativeCounterRefresh);
    }

    /// <summary>
    /// Read at entry of the add or take method, before that method's refresh claims the phase. It
    /// returns null once the phase is claimed, so a second posting in the same drain does not mark
    /// stages.
    /// </summary>
    private static CurrencyDrainPhase CapturePostingPhase()
    {
        var phase = currencyDrainPhase;
        return phase != null && !phase.RefreshClaimed ? phase : null;
    }

    /// <summary>
    /// Marks the stage only while this phase is still the current one, so a phase captured before a
    /// nested drain is not overwritten.
    /// </summary>
    private static void MarkWalletEnter(CurrencyDrainPhase phase)
    {
        if (phase != null && ReferenceEquals(phase, currencyDrainPhase)) phase.Stage = "inside-native-wallet-call";
    }

    private static void MarkWalletReturn(CurrencyDrainPhase phase)
    {
        if (phase != null && ReferenceEquals(phase, currencyDrainPhase)) phase.Stage = "native-wallet-returned";
    }

    /// <summary>
    /// Matches the AddGeo and AddShards int overloads when add is true, and the Take ones
    /// otherwise. Both must appear exactly once as virtual calls, with no labels or block
    /// boundaries, and the entry instruction must carry neither. That way the inserted instructions
    /// cannot move a branch target or the start of a try block.
    /// </summary>
    private static IEnumerable<CodeInstruction> ObserveWalletCalls(
        List<CodeInstruction> rows, ILGenerator generator, bool add)
    {
        var geo = typeof(PlayerData).GetMethod(add ? nameof(PlayerData.AddGeo) : nameof(PlayerData.TakeGeo),
            new[] { typeof(int) });
        var shards = typeof(PlayerData).GetMethod(add ? nameof(PlayerData.AddShards) : nameof(PlayerData.TakeShards),
            new[] { typeof(int) });
        if (rows.Count == 0 || rows[0].blocks.Count != 0 || rows[0].labels.Count != 0 ||
            geo == null || shards == null) throw new InvalidOperationException("Native currency posting entry changed.");
        var matches = Enumerable.Range(0, rows.Count).Where(i => rows[i].opcode == OpCodes.Callvirt &&
            (Equals(rows[i].operand, geo) || Equals(rows[i].operand, shards))).ToArray();
        if (matches.Length != 2 || matches.Count(i => Equals(rows[i].operand, geo)) != 1 ||
            matches.Any(i => rows[i].blocks.Count != 0 || rows[i].labels.Count != 0))
            throw new InvalidOperationException("Native currency posting calls changed.");
        var phase = generator.DeclareLocal(typeof(CurrencyDrainPhase));
        // Matches are handled from the last to the first, so inserting at a later index does not
        // shift earlier ones. Each marker call loads and consumes only its own argument, leaving
        // the wallet call's stack unchanged.
        foreach (var i in matches.Reverse())
        {
            rows.InsertRange(i + 1,
            [
                new CodeInstruction(OpCodes.Ldloc, phase),
                new CodeInstruction(OpCodes.Call, Callback(nameof(MarkWalletReturn)))
            ]);
            rows.InsertRange(i,
            [
                new CodeInstruction(OpCodes.Ldloc, phase),
                new CodeInstruction(OpCodes.Call, Callback(nameof(MarkWalletEnter)))
            ]);
        }
        // The phase is captured once at method entry into a new local, which both markers then
        // read.
        rows.InsertRange(0,
        [
            new CodeInstruction(OpCodes.Call, Callback(nameof(CapturePostingPhase))),
            new CodeInstruction(OpCodes.Stloc, phase)
        ]);
        return rows;
    }

    /// <summary>
    /// Swaps the single RefreshStartCount(type) call for RefreshBeforeAdd, which has the same stack
    /// signature. It then adds the wallet-call markers.
    /// </summary>
    private static IEnumerable<CodeInstruction> CurrencyAddRefreshTranspiler(
        IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var rows = instructions.Select(i => new CodeInstruction(i)).ToList();
        var refresh = typeof(CurrencyCounter).GetMethod(nameof(CurrencyCounter.RefreshStartCount),
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(CurrencyType) }, null)!;
        var calls = Enumerable.Range(0, rows.Count)
            .Where(i => rows[i].opcode == OpCodes.Call && Equals(rows[i].operand, refresh)).ToArray();
        if (calls.Length != 1) throw new InvalidOperationException("Native currency add refresh count changed.");
        var call = calls[0];
        // The preceding ldarg.1 confirms that the type argument is what the refresh receives.
        if (call == 0 || rows[call - 1].opcode != OpCodes.Ldarg_1 || rows[call].blocks.Count != 0)
            throw new InvalidOperationException("Native currency add refresh shape changed.");
        rows[call].operand = Callback(nameof(RefreshBeforeAdd));
        return ObserveWalletCalls(rows, generator, true);
    }

    /// <summary>
    /// Makes the same swap for the take path, but with RefreshBeforeTake, which also needs the
    /// amount.
    /// </summary>
    private static IEnumerable<CodeInstruction> CurrencyTakeRefreshTranspiler(
        IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var rows = instructions.Select(i => new CodeInstruction(i)).ToList();
        var refresh = typeof(CurrencyCounter).GetMethod(nameof(CurrencyCounter.RefreshStartCount),
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(CurrencyType) }, null)!;
        var calls = Enumerable.Range(0, rows.Count)
            .Where(i => rows[i].opcode == OpCodes.Call && Equals(rows[i].operand, refresh)).ToArray();
        if (calls.Length != 1) throw new InvalidOperationException("Native currency take refresh count changed.");
        var call = calls[0];
        if (call == 0 || rows[call - 1].opcode != OpCodes.Ldarg_1 || rows[call].blocks.Count != 0)
            throw new InvalidOperationException("Native currency take refresh shape changed.");
        // The amount load goes between the existing type load and the call, matching the (type,
        // amount) parameter order. The call's labels move onto it so that jumps to the call still
        // push the amount.
        var amount = new CodeInstruction(OpCodes.Ldarg_0);
        amount.labels.AddRange(rows[call].labels); rows[call].labels.Clear();
        rows[call].operand = Callback(nameof(RefreshBeforeTake));
        rows.Insert(call, amount);
        return ObserveWalletCalls(rows, generator, false);
    }

    /// <summary>
    /// All of these must hold, and a missing session short-circuits to false.
    /// </summary>
    private static bool CoopCurrencyDrain()
    {
        var s = LocalSession.Active;
        return s != null && s.Bound && s.AcceptsNewWork && s.Context.IsOwnerThread
            && SharedWeakness.RequestedParty(s);
    }

    /// <summary>
    /// Before the single ProcessCurrency call, inserts a CoopCurrencyDrain check that keeps the
    /// call's labels. When the check is false, control jumps to the original call and the original
    /// reset that follows it. When it is true, the queue from local 1 is read for its gross, then
    /// reset, then processed through ProcessDrainedCurrency, and control jumps past the original
    /// call and reset to the instruction after them. Both paths leave the same stack at the join.
    /// </summary>
    internal static IEnumerable<CodeInstruction> CurrencyQueueDrainTranspiler(
        IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var rows = instructions.Select(i => new CodeInstruction(i)).ToList();
        var process = typeof(CurrencyManager).GetMethod("ProcessCurrency", BindingFlags.Static | BindingFlags.NonPublic,
                null, new[] { typeof(int), typeof(CurrencyType), typeof(bool) }, null)!;
        var reset = typeof(CurrencyManager).GetNestedType("CurrencyQueue", BindingFlags.NonPublic)
            .GetMethod("Reset", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                Type.EmptyTypes, null)!;
        var matches = Enumerable.Range(0, rows.Count)
            .Where(i => rows[i].opcode == OpCodes.Call && Equals(rows[i].operand, process)).ToArray();
        if (matches.Length != 1) throw new InvalidOperationException("Native currency processing call changed.");
        var call = matches[0];
        // Requires `ldloc.1; callvirt Reset` right after the call, plus one further instruction to
        // carry the done label.
        if (call + 3 >= rows.Count || rows[call + 1].opcode != OpCodes.Ldloc_1 ||
            rows[call + 2].opcode != OpCodes.Callvirt || !Equals(rows[call + 2].operand, reset) ||
            rows[call].blocks.Count != 0 || rows[call + 1].blocks.Count != 0 ||
            rows[call + 2].blocks.Count != 0 || rows[call + 3].blocks.Count != 0 ||
            rows[call + 2].labels.Count != 0)
            throw new InvalidOperationException("Native currency queue reset shape changed.");
        var useDrained = generator.DefineLabel();
        var done = generator.DefineLabel();
        var newCall = new CodeInstruction(OpCodes.Call, Callback(nameof(CoopCurrencyDrain)));
        newCall.labels.AddRange(rows[call].labels); rows[call].labels.Clear(); rows[call].labels.Add(useDrained);
        rows[call + 3].labels.Add(done);
        var gross = generator.DeclareLocal(typeof(long));
        // The gross must be read before Reset, because the forget call inserted before every reset
        // zeroes the tracked debit.
        rows.InsertRange(call,
        [
            newCall,
            new CodeInstruction(OpCodes.Brfalse, useDrained),
            new CodeInstruction(OpCodes.Ldloc_1),
            new CodeInstruction(OpCodes.Call, Callback(nameof(ReadDrainGross))),
            new CodeInstruction(OpCodes.Stloc, gross),
            new CodeInstruction(OpCodes.Ldloc_1),
            new CodeInstruction(OpCodes.Callvirt, reset),
            new CodeInstruction(OpCodes.Ldloc, gross),
            new CodeInstruction(OpCodes.Call, Callback(nameof(ProcessDrainedCurrency))),
            new CodeInstruction(OpCodes.Br, done)
        ]);
        return WithCurrencyDebitResets(rows, expected: 2);
    }

    /// <summary>
    /// Without a bound session the original runs unchanged. An attack with no resolved slot is
    /// skipped only when its object is a retired source. Otherwise a context lease for the slot is
    /// entered and handed on through __state.
    /// </summary>
    private static bool AttackProducerPrefix(DamageEnemies __instance, out NativeContext.Lease __state)
    {
        __state = default; var s = LocalSession.Active;
        if (s is not { Bound: true }) return true;
        var slot = s.Resolve(__instance);
        if (slot == null) return !s.RetiredSource(__instance.gameObject);
        __state = s.Context.Enter(slot); return true;
    }
    /// <summary>
    /// Replaces the rounding of DamageDealt times Multiplier. Floats at or above 2^31 do not fit in
    /// an int, so they first try the separate large-value scaler. Without a damage service the
    /// value is only rounded.
    /// </summary>
    private static int DamageRound(float value, HitInstance hit)
    {
        var damage = LocalSession.Active?.Damage;
        if (damage != null && value >= 2147483648f && damage.TryScaleLarge(value, hit, out var large)) return large;
        return damage?.Scale(Mathf.RoundToInt(value), hit) ?? Mathf.RoundToInt(value);
    }
    private static bool CombatHitPrefix(HealthManager __instance, HitInstance hitInstance,
        System.Reflection.MethodBase __originalMethod, out CombatHitScope __state)
    {
        var state = LocalSession.Active?.Damage?.Observe(
            __instance, hitInstance, __originalMethod.Name) ?? default;
        // __state is set before HitPrefix runs, so the finalizer still gets the observation with
        // Allowed false if HitPrefix throws.
        __state = new CombatHitScope(default, state, false, __instance.hp);
        var allowed = HitPrefix(hitInstance, out var lease);
        __state = new CombatHitScope(lease, state, allowed, __instance.hp);
        return allowed;
    }

    /// <summary>
    /// Completes the observation, then always releases the lease through ScopeFinalizer. The
    /// exception that ScopeFinalizer returns is what Harmony rethrows.
    /// </summary>
    private static Exception CombatHitFinalizer(Exception __exception, CombatHitScope __state)
    {
        try { __state.Observation.Complete(__state.Allowed, __exception); }
        finally { __exception = ScopeFinalizer(__exception, __state.Lease); }
        return __exception;
    }
    private static int DamageExtra(int value, HitInstance hit) => LocalSession.Active?.Damage?.Scale(value, hit) ?? value;
    /// <summary>
    /// Applies ticker damage only while the captured session is still active and still allows this
    /// source. With no damage service it always applies. The observation completes in finally, and
    /// it is marked allowed only once the apply step is reached.
    /// </summary>
    private static void DamageTickerHit(HealthManager target, int amount, DamageEffectTicker source)
    {
        var session = LocalSession.Active; var damage = session?.Damage;
        bool Current() => damage == null || ReferenceEquals(LocalSession.Active, session) &&
            damage.AllowsPeriodicDamage(source, session!.AcceptsNewWork);
        var state = damage?.ObserveEffect(target, amount, source) ?? default;
        Exception thrown = null; var allowed = false;
        try
        {
            if (!Current()) return;
            var scaled = damage?.ScaleEffect(amount, source) ?? amount;
            // The check repeats after scaling, so an effect that stops being allowed during
            // ScaleEffect is not applied.
            if (!Current()) return;
            allowed = true;
            target.ApplyExtraDamage(scaled);
        }
        catch (Exception error) { thrown = error; throw; }
        finally { state.Complete(allowed, thrown); }
    }
    /// <summary>
    /// Returns false when the hit is not applied. Otherwise it subtracts the scaled amount straight
    /// from hp.
    /// </summary>
    private static bool DamageFlukeHit(HealthManager target, SpellFluke source, int amount)
    {
        var session = LocalSession.Active; var damage = session?.Damage;
        bool Current() => damage == null || ReferenceEquals(LocalSession.Active, session) &&
            damage.AllowsPeriodicDamage(source, session!.AcceptsNewWork);
        // Do not resolve/scale for a fluke whose owner already changed.
        if (!Current()) return false;
        var scaled = damage?.ScaleEffect(amount, source) ?? amount;
        if (!Current()) return false;
        target.hp -= scaled;
        return true;
    }
    /// <summary>
    /// Turns one call instruction into an argument load followed by a callback call. The load keeps
    /// the original's labels and any block-start markers, so branches and try starts still land
    /// first. End markers move to the callback call, so a block still closes after the whole
    /// replacement.
    /// </summary>
    private static CodeInstruction[] DamageCall(CodeInstruction original, OpCode argument, string callback)
    {
        var opening = new CodeInstruction(original) { opcode = argument, operand = null }; opening.blocks.Clear();
        var callInstruction = new CodeInstruction(OpCodes.Call, Callback(callback));
        foreach (var block in original.blocks)
            if (block.blockType == ExceptionBlockType.EndExceptionBlock) callInstruction.blocks.Add(block);
            else opening.blocks.Add(block);
        return new[] { opening, callInstruction };
    }
    /// <summary>
    /// Finds the single RoundToInt(float) call preceded by mul, with Multiplier loaded two
    /// instructions back and DamageDealt five back. That call becomes `ldarg.1; call DamageRound`.
    /// The scan starts at 5 so that i - 5 is always valid, and ++i steps over the inserted call.
    /// </summary>
    private static IEnumerable<CodeInstruction> DamageFinalTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var rows = instructions.ToList(); var patches = 0;
        var round = typeof(Mathf).GetMethod(nameof(Mathf.RoundToInt), new[] { typeof(float) });
        for (var i = 5; i < rows.Count; i++)
        {
            if (!rows[i].Calls(round) || rows[i - 1].opcode != OpCodes.Mul ||
                !rows[i - 2].LoadsField(typeof(HitInstance).GetField(nameof(HitInstance.Multiplier)), false) ||
                !rows[i - 5].LoadsField(typeof(HitInstance).GetField(nameof(HitInstance.DamageDealt)), false)) continue;
            var replacement = DamageCall(rows[i], OpCodes.Ldarg_1, nameof(DamageRound));
            rows[i] = replacement[0]; rows.Insert(++i, replacement[1]); patches++;
        }
        if (patches != 1) throw new InvalidOperationException("Native final damage calculation changed: " + patches);
        return rows;
    }
    /// <summary>
    /// Passes DamageFieldRewrite the DamageDealt field, a load of argument 1 and DamageExtra.
    /// </summary>
    private static IEnumerable<CodeInstruction> DamageExtraTranspiler(IEnumerable<CodeInstruction> instructions)
        => DamageFieldRewrite(instructions, typeof(HitInstance).GetField(nameof(HitInstance.DamageDealt)),
            OpCodes.Ldarg_1, nameof(DamageExtra));
}
