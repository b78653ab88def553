/*
 * Applies shard gains and spends to co-op players' data and restores wallets from stored profile
 * records, clamping through long arithmetic. A gain reaches every requested player with data, and
 * a player other than index 0 whose profile is not yet loaded also stores it as pending pickups.
 * Restore later adds those pickups onto the record's balance and clears them.
 */
using System;

namespace Cyrorix.Silksong.Native;

static class PartyShards
{
    /// <summary>
    /// A negative balance counts as 0 and the sum is taken in long before the cap: balance -5 plus
    /// 10 under cap 999 gives 10, and 990 plus 20 gives 999.
    /// </summary>
    static int Add(int balance, int amount, int cap) { 
        return (int) Math.Min(cap, Math.Max(0, balance) + (long) amount);
    }
    // A live purchase/refund records one socket ledger and immediately reflects
    // it, together with a quit/reload snapshot, into every connected player's
    // durable SaveProfile.  Other profiles therefore cannot later use a copied
    // startup value to destroy such a spend.  Missing peers apply when that
    // local socket's durable profile is restored.
    internal static void Apply(LocalSession session, PlayerSlot payer, int amount, int cap) {
        // A spend touches only the payer's balance and floors it at 0, so 30 shards spending 50
        // leaves 0.
        if (amount < 0) { payer.Data.ShellShards = (int) Math.Max(0, (long) payer.Data.ShellShards + amount); return; }
        if (amount == 0) return;
        foreach (var player in session.Slots) {
            if (player == null || !player.Requested || player.Data == null) continue;
            player.Data.ShellShards = Add(player.Data.ShellShards, amount, cap);
            if (player.Index != 0 && !player.ProfileLoaded) player.PendingShardPickups = Add(player.PendingShardPickups, amount, cap);
        }
    }
    // Older records may lack the fields.  Adopt a valid missing wallet once on
    // the next save; otherwise upgrading a player to 999 would erase wealth.
    internal static void Restore(PlayerSlot player, LocalProfiles.Record record) {
        // The currency cap applies only when the record has a balance and pickups are pending;
        // otherwise the cap is int.MaxValue and nothing is clipped.
        Restore(player, record, record.ShellShards.HasValue && player.PendingShardPickups > 0 ?
            GlobalSettings.Gameplay.GetCurrencyCap(CurrencyType.Shard) : int.MaxValue);
    }
    internal static void Restore(PlayerSlot player, LocalProfiles.Record record, int cap) {
        if (record.ShellShards.HasValue) player.Data.ShellShards = Add(record.ShellShards.Value, player.PendingShardPickups, cap);
        if (record.StoredShellShards.HasValue) player.Data.TempShellShardStore = Math.Max(0, record.StoredShellShards.Value);
        // Pending pickups are cleared even when the record holds no balance, so they are not added
        // again later.
        player.PendingShardPickups = 0;
    }
}
