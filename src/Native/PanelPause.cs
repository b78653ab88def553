/*
 * Holds a full time-control pause while a panel is open and play is in a state that can be paused.
 * Tick checks the game and hero state each frame, and Set binds to the eligible GameManager or
 * drops the pause with null. Binding subscribes to the manager's unload and state-change events,
 * which also drop the pause. The pause is created and released inside the session's native context
 * when a session is bound. A revision counter lets Set notice a Dispose that runs while the pause
 * is being created.
 */
using System;

namespace Cyrorix.Silksong.Native;

/// <summary>Normal-core pause lease bound to one native pointer's panel.</summary>
internal sealed class PanelPause : IDisposable {
  /// <summary>
  /// Dispose nulls the field before Release, so a second call does nothing.
  /// </summary>
  private sealed class NativePause : IDisposable {
    private TimeManager.TimeControlInstance control =
      TimeManager.CreateTimeControl(0, TimeManager.TimeControlInstance.Type.Full);

    public void Dispose() {
      TimeManager.TimeControlInstance owned = control; control = null;
      owned?.Release();
    }
  }

  private readonly Func<IDisposable> create;
  private readonly LocalSession session;
  private GameManager world;
  private IDisposable lease;
  /// <summary>
  /// Advanced by every Set that binds and by every Dispose; Set compares against it after creating
  /// the pause.
  /// </summary>
  private int revision;
  internal bool Held => lease != null;

  internal PanelPause(Func<IDisposable> create = null, LocalSession session = null) {
    this.create = create ?? (() => new NativePause());
    this.session = session;
  }

  /// <summary>
  /// Without a bound session this returns a default lease.
  /// </summary>
  private NativeContext.Lease EnterWorld() => session?.Bound == true
    ? session.Context.Enter(session.Primary, false) : default;

  internal static bool Eligible(bool open, GlobalEnums.GameState state, bool gameplay,
                                bool entered, bool transition, bool positioned, bool dead) =>
    open && gameplay && entered && !transition && positioned && !dead
    && state == GlobalEnums.GameState.PLAYING;

  internal void Tick(bool open) {
    GameManager manager = GameManager.UnsafeInstance;
    HeroController hero = HeroController.UnsafeInstance;
    // Unity's implicit bool treats destroyed manager or hero as absent.
    bool eligible = open && manager && hero && hero.playerData != null
      && Eligible(open, manager.GameState, manager.IsGameplayScene(),
        manager.HasFinishedEnteringScene,
        manager.IsInSceneTransition || hero.cState.transitioning,
        hero.isHeroInPosition, hero.cState.dead);
    Set(eligible ? manager : null);
  }

  internal void Set(GameManager target) {
    // Rebinding the same manager keeps the current pause instead of recreating it.
    if (ReferenceEquals(world, target)) return;
    Dispose();
    if (target is null) return;
    world = target;
    // Handlers are attached before creation, so an unload or state change during create() disposes
    // and invalidates this generation.
    target.UnloadingLevel += BeforeUnload;
    target.GameStateChange += StateChanged;
    int generation = ++revision;
    IDisposable owned = null;
    // If Dispose ran during create(), revision has moved past generation, for example 5 against 6.
    // The new pause then stays in owned and is released in finally. On a throw, Dispose runs only
    // if no other Dispose already did, and the exception is rethrown.
    try {
      using NativeContext.Lease spike = EnterWorld();
      owned = create();
      if (generation == revision && ReferenceEquals(world, target)) {
        lease = owned;
        owned = null;
      }
    } catch { if (generation == revision) Dispose(); throw; }
    finally { Release(owned); }
  }

  private void BeforeUnload() => Dispose();

  private void StateChanged(GlobalEnums.GameState state) {
    if (state != GlobalEnums.GameState.PLAYING) Dispose();
  }

  /// <summary>
  /// Bumping revision invalidates any Set still inside create(); the old pause is released even if
  /// unsubscribing throws.
  /// </summary>
  public void Dispose() {
    GameManager manager = world;
    IDisposable owned = lease;
    world = null; lease = null; revision++;
    try {
      if (manager != null) {
        manager.UnloadingLevel -= BeforeUnload;
        manager.GameStateChange -= StateChanged;
      }
    } finally { Release(owned); }
  }

  /// <summary>
  /// The native context is entered only when there is something to dispose.
  /// </summary>
  private void Release(IDisposable owned) {
    using NativeContext.Lease spike = owned is null ? default : EnterWorld();
    owned?.Dispose();
  }
}
