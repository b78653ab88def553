/*
 * Runs the game's list of cancellation callbacks for one player, inside that player's native
 * context, and only when that player is the session's acting player. The list is first copied into
 * a pooled array. Before each callback the player, session and list are rechecked, and the loop
 * stops if any of them changed. Callback errors are collected and thrown together at the end.
 */
using Cyrorix.Silksong.Core;
using System;
using System.Buffers;
using System.Collections.Generic;

namespace Cyrorix.Silksong.Native;

internal sealed class PartyCancellables(LocalSession session)
{
    private static readonly FieldAccess.StaticField<UniqueList<ICancellable>> NativeList = FieldAccess.Static<UniqueList<ICancellable>>(typeof(HeroUtility), "cancellables");
    /// <summary>
    /// Lists currently being cancelled, compared by reference. A nested Cancel on the same list
    /// returns at once.
    /// </summary>
    private readonly HashSet<UniqueList<ICancellable>> active = new(ReferenceComparer<UniqueList<ICancellable>>.Instance);
    internal void Cancel(PlayerSlot player)
    {
        // Only the player whose context is active, or the primary player when no context is
        // active, can be cancelled, and never during target selection.
        if (!session.NativeStateCurrent || session.Context.IsTargetSelection || player != (session.Context.Current ?? session.Primary)) return;
        // The player's identity is captured before entering the context. A callback that replaces
        // the handle, hero, data or list ends the loop.
        ActorHandle handle = player.Handle;
        HeroController hero = player.Hero;
        PlayerData data = player.Data;
        using NativeContext.Lease scope = session.Context.Enter(player);
        UniqueList<ICancellable> list = NativeList.Get();
        if (session.Context.ForeignCancellables(player, list)) return;
        if (!active.Add(list)) return;
        ICancellable[] array = null;
        RoutineErrors errors = default;
        try
        {
            List<ICancellable> items = list.List;
            int count = items.Count;
            if (count == 0) return;
            array = ArrayPool<ICancellable>.Shared.Rent(count);
            items.CopyTo(array, 0);
            for (int i = 0; i < count; i++)
            {
                if (!Current(player, handle, hero, data, list)) break;
                try { array[i].DoCancellation(); }
                catch (Exception e) { errors.Add(e); }
            }
        }
        finally
        {
            if (array != null) ArrayPool<ICancellable>.Shared.Return(array, true);
            active.Remove(list);
        }
        errors.Throw("Actor cancellation callbacks failed.");
    }

    private bool Current(PlayerSlot player, ActorHandle handle, HeroController hero, PlayerData data, UniqueList<ICancellable> list)
    {
        return LocalSession.Active == session && player.Handle == handle && ReferenceEquals(player.Hero, hero) && ReferenceEquals(player.Data, data)
            && session.IsCurrent(player) && ReferenceEquals(session.Context.Current, player) && !session.Context.IsTargetSelection && session.NativeStateCurrent && ReferenceEquals(NativeList.Get(), list);
    }
}
