/*
 * Snapshots the health, silk, rosaries and shell shards of each party member other than slot 0
 * when a memory sequence starts, and puts them back when it ends. Observe reacts to the memory
 * flag changing. Begin and End write the snapshot into the player's data and queue one Pending
 * operation per slot. Apply, called from Tick and Started, runs that operation through a
 * MemoryBackend once the player is ready and current. SaveVitals and SnapshotFor also expose the
 * snapshot to save code, and LastError keeps the latest per-player failure.
 */
using System;
using Cyrorix.Silksong.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Hero-side steps for a memory. Exit receives a predicate it must check to stop once the queued
/// operation has gone stale.
/// </summary>
abstract class MemoryBackend
{
    internal abstract void Enter(PlayerSlot player);
    internal abstract void Exit(PlayerSlot player, HeroItemsState state, Func<bool> current);
}

sealed class PartyMemories
{
    sealed class NativeBackend : MemoryBackend
    {
        internal override void Enter(PlayerSlot p)
        {
            p.Hero.SuppressRefillSound(2);
            p.Hero.MaxHealthKeepBlue();
        }

        internal override void Exit(PlayerSlot p, HeroItemsState state, Func<bool> current)
        {
            p.Hero.SuppressRefillSound(2);
            // The predicate is checked after every step, so a player whose actor, data or queued
            // operation changed midway does not get the rest of the restore.
            if (!current()) return;
            p.Hero.ClearEffectsInstant();
            if (!current()) return;
            state.Apply(p.Hero);
            if (!current()) return;
            p.Hero.UpdateBlueHealth();
            if (!current()) return;
            p.Data.ClearToolAmountsOverride();
            if (!current()) return;
            p.Hero.ResetAllCrestState();
            if (!current()) return;
            EventRegister.SendEvent(EventRegisterEvents.HealthUpdate);
        }
    }

    sealed class Pending
    {
        /// <summary>
        /// The PlayerData the operation was made for; Apply drops the operation once the slot holds
        /// different data.
        /// </summary>
        internal PlayerData Data = null!;
        internal bool Entering;
        internal HeroItemsState State;
    }

    readonly LocalSession s;
    readonly MemoryBackend backend;
    readonly Pending?[] pending = new Pending[8];
    internal string LastError = "";

    internal PartyMemories(LocalSession session) : this(session, new NativeBackend())
    {
    }

    internal PartyMemories(LocalSession session, MemoryBackend backend)
    {
        s = session;
        this.backend = backend;
    }

    internal void Observe(bool before, bool after)
    {
        // Only edges of the memory flag act; repeated calls with the same value do nothing. A
        // failure for one player is stored and the loop continues, so LastError holds the last
        // failure.
        if (before == after) return;
        LastError = "";
        foreach (PlayerSlot p in s.Slots)
        {
            if (p.Index == 0 || !p.Requested || p.Data is null) continue;
            try
            {
                if (after)
                {
                    if (p.ProfileLoaded) Begin(p);
                }
                else
                {
                    End(p);
                }
            }
            catch (Exception error)
            {
                LastError = "P" + (p.Index + 1) + ": " + error.GetBaseException().Message;
            }
        }
        s.Trace?.Record("memory", after ? "party resource snapshots captured" : "party resource restoration queued");
    }

    internal static HeroItemsState Record(PlayerData d)
    {
        return new()
        {
            IsRecorded = true,
            Health = d.health,
            Silk = d.silk,
            Rosaries = d.geo,
            ShellShards = d.ShellShards
        };
    }

    internal void Begin(PlayerSlot p)
    {
        PlayerData d = p.Data;
        // A player already holding a stored snapshot keeps it, so Begin can be called more than
        // once.
        if (d.HasStoredMemoryState) return;
        Pending? old = pending[p.Index];
        // If an exit restore for the same data is still queued, its snapshot is reused, so
        // re-entering a memory before the restore ran keeps the pre-memory values instead of
        // recording in-memory ones.
        HeroItemsState state = old?.Entering == false && ReferenceEquals(old.Data, d) && old.State.IsRecorded ? old.State : Record(d);
        // A snapshot with no health would restore a dead hero: with HealthMaximum 5 it becomes 5,
        // and with HealthMaximum and maxHealth both 0 it becomes 1.
        if (state.Health <= 0) state.Health = Math.Max(1, p.HealthMaximum > 0 ? p.HealthMaximum : d.maxHealth);
        d.CaptureToolAmountsOverride();
        d.PreMemoryState = state;
        d.HasStoredMemoryState = true;
        pending[p.Index] = new() { Data = d, Entering = true, State = state };
    }

    internal void End(PlayerSlot p)
    {
        PlayerData d = p.Data;
        if (!d.HasStoredMemoryState || !d.PreMemoryState.IsRecorded) return;
        // The stored flag is cleared now, but the hero-side restore waits for Apply.
        pending[p.Index] = new() { Data = d, State = d.PreMemoryState };
        d.HasStoredMemoryState = false;
    }

    internal void Started(PlayerSlot p)
    {
        if (p.Index == 0) return;
        // A member who starts mid-session is brought in line with slot 0's memory state before its
        // queued operation runs.
        if (s.Primary.Data.HasStoredMemoryState)
        {
            if (!p.Data.HasStoredMemoryState) Begin(p);
        }
        else if (p.Data.HasStoredMemoryState)
        {
            End(p);
        }
        Apply(p);
    }

    internal void Tick()
    {
        foreach (PlayerSlot p in s.Slots)
            if (p.Index != 0) Apply(p);
    }

    internal void Apply(PlayerSlot p)
    {
        Pending? operation = pending[p.Index];
        if (operation is null) return;
        // A slot that is no longer requested or holds new data drops the operation for good.
        if (!p.Requested || !ReferenceEquals(p.Data, operation.Data))
        {
            pending[p.Index] = null;
            return;
        }
        // Not ready yet: the operation stays queued and a later Tick retries it.
        if (!p.Ready || p.Initializing || !s.IsCurrent(p)) return;
        // Cleared before running, so Current sees null and any operation queued during the backend
        // call makes Current false.
        pending[p.Index] = null;
        try
        {
            using NativeContext.Lease _ = s.Context.Enter(p, false);
            if (operation.Entering)
            {
                backend.Enter(p);
            }
            else
            {
                HeroItemsState state = operation.State;
                // Rosaries keep their present value, so those gained or spent during the memory
                // are not rolled back.
                state.Rosaries = p.Data.geo;
                ActorHandle handle = p.Handle;
                backend.Exit(p, state, Current);
                // If the restore still applies, the state is stored unrecorded so SnapshotFor
                // stops reporting it. If it went stale with nothing newer queued, it is queued
                // again for a later retry.
                if (ReferenceEquals(p.Data, operation.Data) && pending[p.Index] is null && p.Requested)
                {
                    if (Current())
                    {
                        state.IsRecorded = false;
                        p.Data.PreMemoryState = state;
                    }
                    else
                    {
                        pending[p.Index] = operation;
                    }
                }

                bool Current()
                {
                    return p.Requested && ReferenceEquals(p.Data, operation.Data)
                        && pending[p.Index] is null && p.Handle == handle && s.IsCurrent(p);
                }
            }
        }
        catch (Exception error)
        {
            // A failed operation is requeued only when nothing newer took its place.
            if (ReferenceEquals(p.Data, operation.Data) && pending[p.Index] is null) pending[p.Index] = operation;
            LastError = "P" + (p.Index + 1) + ": " + error.GetBaseException().Message;
        }
    }

    internal void QueueFullHeal()
    {
        foreach (PlayerSlot p in s.Slots)
        {
            if (!p.Requested || p.Data is null) continue;
            // Marks both the stored snapshot and any queued restore for the same data, so the heal
            // applies whichever one is used.
            if (p.Data.HasStoredMemoryState && p.Data.PreMemoryState.IsRecorded) p.Data.PreMemoryState.DoFullHeal = true;
            Pending? operation = pending[p.Index];
            if (operation is not null && ReferenceEquals(operation.Data, p.Data)) operation.State.DoFullHeal = true;
        }
    }

    internal bool SnapshotFor(PlayerSlot p, out HeroItemsState state)
    {
        // A stored snapshot takes precedence over a queued exit restore; entering operations never
        // count.
        if (p.Data.HasStoredMemoryState && p.Data.PreMemoryState.IsRecorded)
        {
            state = p.Data.PreMemoryState;
            return true;
        }
        Pending? operation = pending[p.Index];
        if (operation is not null && !operation.Entering && ReferenceEquals(operation.Data, p.Data))
        {
            state = operation.State;
            return state.IsRecorded;
        }
        state = default;
        return false;
    }

    internal void SaveVitals(PlayerSlot p, ref int health, ref int silk, ref int blue, ref int queuedBlue)
    {
        if (!SnapshotFor(p, out HeroItemsState state)) return;
        // Save code gets pre-memory values instead of in-memory ones. With DoFullHeal and
        // HealthMaximum 0, maxHealth is used, and at least 1 is saved.
        health = state.DoFullHeal ? Math.Max(1, p.HealthMaximum > 0 ? p.HealthMaximum : p.Data.maxHealth) : state.Health;
        silk = state.Silk;
        // Blue health is not part of the snapshot and is saved as zero.
        blue = queuedBlue = 0;
    }

    internal void Forget(PlayerSlot p)
    {
        pending[p.Index] = null;
    }

    internal void Clear()
    {
        Array.Clear(pending, 0, pending.Length);
    }

    internal object Snapshot()
    {
        int queued = 0;
        foreach (Pending? operation in pending) if (operation is not null) queued++;
        // Diagnostic view: number of queued operations and the last error message.
        return new
        {
            restorations = queued,
            error = LastError
        };
    }
}
