/*
 * Tracks which scripted state machine placed each of three hero lock flags on each player, per
 * session, so callers can split a player's locks into those held by a given sequence and those
 * held by anything else. Record is fed each lock write together with the prior lock state. Foreign
 * and Owned read the table back, deciding ownership with Within's walk up the host chain. A table
 * lasts only as long as its session, or until Clear drops it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GlobalEnums;
using HutongGames.PlayMaker;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal static class SequenceNativeLocks {
    internal enum Write { Add = 0, Remove = 1, Set = 2 }

    /// <summary>
    /// Only these three flags get a claim slot, and a flag's index here is its column in each
    /// session's table.
    /// </summary>
    private static readonly HeroLockStates[] Bits = {
        HeroLockStates.NoInput, HeroLockStates.ResetToIdle, HeroLockStates.MovementHold,
    };
    /// <summary>
    /// Keyed weakly, so a session's table goes away with the session; rows are player indexes, so a
    /// player index must stay below eight.
    /// </summary>
    private static readonly ConditionalWeakTable<LocalSession, Claim[,]> Worlds = new();
    private static readonly FieldAccess.InstanceField<HeroController, HeroLockStates> Requests =
        FieldAccess.Instance<HeroController, HeroLockStates>("unlockRequests");

    private readonly struct Claim {
        internal readonly ActorPreparation Actor;
        internal readonly Fsm Source;
        internal Claim(ActorPreparation actor, Fsm source) { Actor = actor; Source = source; }
    }

    internal static HeroLockStates Pending(HeroController hero) => Requests.Get(hero);

    internal static bool Within(Fsm graph, Fsm root) {
        // Follows Host upward for at most 64 steps, so a null graph or a cycle ends in false.
        for (var i = 0; graph != null && i < 64; i++, graph = graph.Host)
            if (ReferenceEquals(graph, root)) return true;
        return false;
    }

    internal static void Record(LocalSession session, PlayerSlot player, Write change,
                HeroLockStates before, HeroLockStates flags, Fsm source) {
        if ((before | flags) == 0 || !session.IsCurrent(player)) return;
        var all = Worlds.GetValue(session, _ => new Claim[8, Bits.Length]);
        var actor = new ActorPreparation(session, player);
        for (var i = 0; i < Bits.Length; i++) {
            var bit = Bits[i]; ref var claim = ref all[player.Index, i];
            // Set replaces the whole lock state, so a tracked flag missing from it is released.
            if ((flags & bit) == 0) { if (change == Write.Set) claim = default; continue; }
            if (change == Write.Remove) claim = default;
            else if ((before & bit) == 0) claim = new Claim(actor, source);
            else if (!claim.Actor.Current || claim.Source != source) claim = new Claim(actor, null);
        }
    }

    internal static HeroLockStates Foreign(LocalSession session, PlayerSlot player, Fsm source) {
        if (!Worlds.TryGetValue(session, out var all)) return 0;
        var flags = (HeroLockStates)0;
        for (var i = 0; i < Bits.Length; i++) {
            var claim = all[player.Index, i];
            // A null source asks for every live claim.
            if (claim.Actor.Current && (source == null || !Within(claim.Source, source)))
                flags |= Bits[i];
        }
        return flags;
    }

    internal static HeroLockStates Owned(LocalSession session, PlayerSlot player, Fsm source) {
        if (!Worlds.TryGetValue(session, out var all)) return 0;
        var flags = (HeroLockStates)0;
        for (var i = 0; i < Bits.Length; i++) {
            var claim = all[player.Index, i];
            if (claim.Actor.Current && Within(claim.Source, source)) flags |= Bits[i];
        }
        // Masked with the hero's actual lock state, so flags that were already lifted elsewhere
        // are not reported.
        return player.Hero.HeroLockState & flags;
    }

    internal static void Clear(LocalSession session) => Worlds.Remove(session);
}
