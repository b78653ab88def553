/*
 * Snapshots the session and player behind one pooled spawn when it is prepared, and later tells
 * whether that snapshot still holds. Capture prefers the nail-art owner of the executing FSM over
 * the context's current player. If no valid owner is found it returns the default value, whose
 * null fields make Current false.
 */
namespace Cyrorix.Silksong.Native;

using Cyrorix.Silksong.Core;

/// <summary>
/// Captures the exact action-context owners for one prepared pooled-actor activation.
/// </summary>
internal readonly struct PooledSpawnSource {
  internal readonly LocalSession Session;
  internal readonly PlayerSlot Player;
  private readonly ActorPreparation identity;
  private readonly HeroActions actions;

  internal PooledSpawnSource(LocalSession session, PlayerSlot player) {
    Session = session;
    Player = player;
    identity = new ActorPreparation(session, player);
    actions = player.Actions;
  }

  internal static PooledSpawnSource Capture(LocalSession s) {
    if (s == null || !s.AcceptsNewWork || LocalSession.Active != s ||
        s.Context.IsTargetSelection) return default(PooledSpawnSource);
    if (!NativeHooks.TryNailArtOwner(
          s, FsmOrigins.ExecutingMachine, out var p)) p = s.Context.Current;
    if (p == null || !s.IsCurrent(p)) return default(PooledSpawnSource);
    return new(s, p);
  }

  /// <summary>
  /// Also false once the player's action set is swapped after capture, because actions is compared
  /// by reference.
  /// </summary>
  internal bool Current =>
    Session != null && Player != null && Session.AcceptsNewWork &&
    LocalSession.Active == Session && identity.Current &&
    Player.Requested && Player.Actions == actions;
}
