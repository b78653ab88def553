/*
 * Tracks room changes and opens a fifteen-second window after the return from Memory_Needolin into
 * the shrine, and again for one following return room. Within that window, each tick checks
 * whether the screen fader's overlay is stuck near-opaque black. RevealWait times how long that
 * black holds and escalates from a native fade-in to a custom fade, then to clearing the overlay's
 * alpha. It stops once the overlay clears or four attempts are spent. Tick updates the window
 * through ObserveRoom, gates on Allowed, and repeats every check inside a context lease before
 * acting.
 */
using System;
using GlobalEnums;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Local cosmetic recovery for the Needolin memory reveal.
/// </summary>
internal sealed class NeedolinRevealRecovery(LocalSession session)
{
  private const string Shrine = "Belltown_Shrine";
  private readonly LocalSession session = session;
  private PlayerData data;
  private PlayMakerFSM fader;
  private SpriteRenderer overlay;
  private HutongGames.PlayMaker.FsmState state;
  private string previousScene;
  private bool returnedShrine;
  private double returnUntil;
  /// <summary>
  /// int.MinValue means no room has been seen yet, so the first handle always counts as a new room.
  /// </summary>
  private int room = int.MinValue;

  internal static bool ReturnRoom(string name) => name is "Belltown_Basement" or "Belltown_Basement_03" or "Belltown";

  /// <summary>Entering the shrine from the Needolin memory opens a bounded return window; after that
  /// it stays open into the return rooms.</summary>
  internal static bool ReturnWindow(string previous, string room, bool returnedShrine) =>
    room == Shrine ? previous == "Memory_Needolin" : returnedShrine && ReturnRoom(room);

  /// <summary>Whether a room belongs to this sequence.</summary>
  internal static bool SequenceRoom(string name) => name is Shrine or "Memory_Needolin" or "Shellwood_10";
  /// <summary>
  /// Matches owner and graph names per scene, and any pairing not listed returns false.
  /// </summary>
  internal static bool SequenceFsm(string scene, string owner, string graph) => scene switch
  {
    Shrine => owner switch { "Spinner Boss" => graph == "Control", "door_wakeOnGround" => graph == "Wake Up", _ => false },
    "Memory_Needolin" => owner switch { "door_wakeOnGround" => graph == "Wake Up", "Memory Control" => graph == "Memory Control", _ => false },
    "Shellwood_10" => owner == "Shrine Weaver Ability" && graph == "Inspection",
    _ => false
  };

  /// <summary>
  /// In PLAYING, either the unlock or hero input acceptance is enough. CUTSCENE needs the unlock,
  /// and any other state or any block refuses.
  /// </summary>
  internal static bool CanReveal(GameState gameState, bool unlocked, bool acceptingInput, bool blocked) =>
    !blocked && ((gameState == GameState.PLAYING && (unlocked || acceptingInput)) || (gameState == GameState.CUTSCENE && unlocked));

  internal enum Action { None, NativeFade, CustomFade, ClearOverlay, Revealed, Exhausted }

  /// <summary>A reveal timer; a change of fader source resets it.</summary>
  internal sealed class RevealWait
  {
    /// <summary>
    /// Seconds of continuous near-opaque black, with each step capped at 0.1 s.
    /// </summary>
    private double steady;
    private int attempts;
    internal void Reset() { steady = 0; attempts = 0; }
    /// <summary>
    /// A disallowed tick or invalid input zeroes the steady time but keeps the attempt count. Alpha
    /// at or below 0.08 resets the wait and reports Revealed only if an attempt was made. Example:
    /// at 60 fps the first attempt needs 2.4 s of black, about 144 ticks, and each later attempt
    /// needs 1.2 s. The fourth attempt returns Exhausted, and after that only a clear overlay
    /// resets the wait.
    /// </summary>
    internal Action Advance(float delta, bool allowed, bool sourceChanged, float alpha)
    {
      if (!allowed || sourceChanged || !PartyMath.Finite(delta) || delta <= 0 || !PartyMath.Finite(alpha))
      { steady = 0; return Action.None; }
      if (alpha <= .08f)
      {
        bool consumed = attempts != 0;
        Reset();
        return consumed ? Action.Revealed : Action.None;
      }
      else if (alpha < .985f || attempts >= 4) { steady = 0; return Action.None; }
      steady += Math.Min(.1d, delta);
      // Wait longer before the first attempt; later attempts follow sooner and stay bounded.
      if (steady + .000001d < (attempts == 0 ? 2.4d : 1.2d)) return Action.None;
      steady = 0;
      return ++attempts switch { 1 => Action.NativeFade, 2 => Action.CustomFade, 3 => Action.ClearOverlay, _ => Action.Exhausted };
    }
  }
  private readonly RevealWait wait = new();

  /// <summary>Lifts a fader left black during the bounded return window; returns whether a reveal step was attempted.</summary>
  internal bool Tick(int handle, string name, float delta)
  {
    ObserveRoom(handle, name);
    bool unlocked = data is { hasNeedolin: true } or { hasNeedolinMemoryPowerup: true };
    // Without the unlock, or outside the return window, the method returns without touching the
    // timer.
    if (!unlocked || returnUntil <= 0 || Time.unscaledTimeAsDouble > returnUntil) return false;
    // While a context is already active or a reveal is blocked, a disallowed Advance clears the
    // steady time.
    if (session.Context.Current != null || !Allowed(handle, unlocked)) { wait.Advance(delta, false, false, 0); return false; }
    var manager = session.Manager;
    var fsm = manager.screenFader_fsm;
    if (!fsm) { wait.Advance(delta, false, false, 0); return false; }
    var view = Overlay(fsm);
    var active = fsm.Fsm.ActiveState;
    // A different active FSM state only restarts the steady time, while a new fader or overlay
    // also clears the attempts.
    bool sourceChanged = fader != fsm || overlay != view || state != active;
    if (fader != fsm || overlay != view) wait.Reset();
    fader = fsm; overlay = view; state = active;
    if (!Visible(view)) { wait.Reset(); return false; }
    var colour = view.color;
    var action = wait.Advance(delta, Black(colour), sourceChanged, colour.a);
    if (action == Action.None) return false;
    if (session.FlowDiagnosticsEnabled) session.TryReportFlow("needolin-fade", $"{action} scene={name} alpha={colour.a:F3} state={active?.Name} unlocked={unlocked}", 1);
    // Revealed and Exhausted are only reported and run no step.
    if (action is Action.Exhausted or Action.Revealed) return false;
    var preparation = new ActorPreparation(session, session.Primary);
    try
    {
      using var lease = session.Context.Enter(session.Primary, false);
      // Every check is repeated under the lease. A step runs only if the fader, overlay and state
      // still match what the timer measured and the overlay is still visible.
      if (!preparation.Current || !Allowed(handle, unlocked) || !session.Context.CurrentIdentity || session.Context.IsTargetSelection
        || fsm != session.Manager.screenFader_fsm || view != Overlay(fsm) || active != fsm.Fsm.ActiveState || !Visible(view)) return false;
      colour = view.color;
      // The negated >= also stops on a NaN alpha.
      if (!(colour.a >= .985f) || !Black(colour)) return false;
      if (action == Action.NativeFade) { if (fsm.isActiveAndEnabled) session.Manager.FadeSceneIn(); }
      else if (action == Action.CustomFade) { if (fsm.isActiveAndEnabled) ScreenFaderUtils.Fade(colour, Color.clear, .35f); }
      else { colour.a = 0; view.color = colour; }
    }
    catch (Exception caught) { session.TryReportFlow("needolin-fade", "reveal failed: " + caught.GetBaseException().Message, 1); }
    // Returns true after any attempted step, including one that threw and was reported.
    return true;
  }

  private void ObserveRoom(int handle, string name)
  {
    var current = session.Primary.Data;
    // A new PlayerData starts the tracking over.
    if (data != current) { data = current; previousScene = null; returnedShrine = false; returnUntil = 0; room = int.MinValue; }
    if (room == handle) return;
    room = handle; wait.Reset(); state = null;
    fader = null; overlay = null;
    // Example: moving from Memory_Needolin to Belltown_Shrine opens a 15 s window and sets
    // returnedShrine. Going on to Belltown opens another 15 s window but clears returnedShrine, so
    // a further move to Belltown_Basement opens none.
    if (ReturnWindow(previousScene, name, returnedShrine)) { returnedShrine = name == Shrine; returnUntil = Time.unscaledTimeAsDouble + 15d; }
    else { returnedShrine = false; returnUntil = 0; }
    previousScene = name;
  }

  private bool Allowed(int handle, bool unlocked)
  {
    var gameManager = session.Manager;
    // Session, room, transition, pause, menu, focus, transport, cinematic and guest conditions all
    // block a reveal. The handle must match both the session room and the active scene.
    bool blocked = session != LocalSession.Active || !session.Bound || !session.AcceptsNewWork || !session.NativeIdentityCurrent
      || !session.RoomReady || session.RoomHandle != handle
      || SceneManager.GetActiveScene().handle != handle || gameManager.IsInSceneTransition || gameManager.IsLoadingSceneTransition || GameManager.IsWaitingForSceneReady
      || gameManager.isPaused || session.PanelOpen || session.Inventory.Active || session.Compatibility.BlocksInput || !Application.isFocused
      || session.Transitions.Pending || session.Transitions.Starting || session.Transports.Busy
      || session.Sequences.CinematicActive || (session.MemoryWake?.HoldingGuests ?? false);
    return CanReveal(gameManager.GameState, unlocked, session.Primary.Hero.acceptingInput, blocked);
  }

  private SpriteRenderer Overlay(PlayMakerFSM graph)
  {
    // The overlay is the SpriteRenderer on the object in the fader FSM's Screen Fader variable,
    // and a missing variable or object yields null.
    var variable = graph.FsmVariables?.FindFsmGameObject("Screen Fader")?.Value;
    if (!variable) return null;
    // Reuse the cached renderer while the fader object is unchanged.
    return fader == graph && overlay && overlay.gameObject == variable
      ? overlay : variable.GetComponent<SpriteRenderer>();
  }
  private static bool Visible(SpriteRenderer renderer) => renderer && renderer.enabled && renderer.gameObject.activeInHierarchy;
  /// <summary>
  /// Each colour channel must be at most 0.08, and alpha is judged separately.
  /// </summary>
  private static bool Black(Color colour) => colour.r <= .08f && colour.g <= .08f && colour.b <= .08f;
}
