/*
 * Tracks each player's contact with walk areas, waterfall regions and hazard respawn triggers by
 * actor handle, and applies the effects one player at a time inside that player's context scope.
 * WorldRoutine wraps a Unity coroutine enumerator and registers it with the session. It steps the
 * coroutine under the primary player's context and wraps nested enumerators the same way. If it is
 * disposed in the middle of a step, its cleanup waits until the step unwinds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using IDisposable = System.IDisposable;
using Exception = System.Exception;

namespace Cyrorix.Silksong.Native;

using Cyrorix.Silksong.Core;

/// <summary>
/// Tracks mutable environmental contacts without granting shared actions to either owner directly.
/// </summary>
internal sealed class WorldContacts {
  private static readonly FieldAccess.InstanceField<WalkArea, bool>
    Activated = FieldAccess.Instance<WalkArea, bool>("activated");
  private static readonly FieldAccess.InstanceField<HazardRespawnTrigger, bool>
    Inactive = FieldAccess.Instance<HazardRespawnTrigger, bool>("inactive");
  private static readonly FieldAccess.InstanceField<WaterfallRegion, float>
    Down = FieldAccess.Instance<WaterfallRegion, float>("downVelocity");
  private static readonly FieldAccess.InstanceField<WaterfallRegion, float>
    Delay = FieldAccess.Instance<WaterfallRegion, float>("heroDropletFlingDelay");
  private static readonly FieldAccess.InstanceField<WaterfallRegion, FlingUtils.Config>
    Fling = FieldAccess.Instance<WaterfallRegion, FlingUtils.Config>("heroDropletFling");
  private static readonly FieldAccess.InstanceField<WaterfallRegion, Vector3>
    Offset = FieldAccess.Instance<WaterfallRegion, Vector3>("heroDropletFlingOffset");
  private readonly LocalSession s;
  private readonly Dictionary<WalkArea, ContactOccupancy> walks = new();
  private readonly Dictionary<HazardRespawnTrigger, HashSet<ActorHandle>> hazards = new();
  private readonly Dictionary<WaterfallRegion, ContactOccupancy> falls = new();
  /// <summary>
  /// Per region, the next droplet fling time for each slot, indexed by slot Index; zero makes the
  /// next tick fling at once.
  /// </summary>
  private readonly Dictionary<WaterfallRegion, double[]> nextFling = new();

  internal WorldContacts(LocalSession s) { this.s = s; }

  /// <summary>
  /// Returns true for colliders that resolve to no slot or are not on layer 9, and false once the
  /// contact is recorded here; occupancy is keyed by handle and collider instance ID.
  /// </summary>
  internal bool Walk(WalkArea area, Collider2D collider, bool exit) {
    var slot = s.Resolve(collider);
    if (slot == null || collider.gameObject.layer != 9) return true;
    if (!walks.TryGetValue(area, out var occupancy)) walks[area] = occupancy = new(s.Registry);
    if (exit) occupancy.Exit(slot.Handle, collider.GetInstanceID());
    else occupancy.Enter(slot.Handle, collider.GetInstanceID());
    ApplyWalk(slot);
    return false;
  }
  /// <summary>
  /// A player stays in walk mode while any surviving area holds its handle, so leaving one of two
  /// overlapping areas keeps it true; destroyed areas fail the e.Key test.
  /// </summary>
  private void ApplyWalk(PlayerSlot p) {
    if (!s.IsCurrent(p) || !p.Hero) return;
    var inside = false;
    foreach (var e in walks)
      if (e.Key && e.Value.Contains(p.Handle)) { inside = true; break; }
    using var _ = s.Context.Enter(p);
    p.Hero.SetWalkZone(inside);
  }
  /// <summary>
  /// Every ready player is re-evaluated, since the removed area may have been the only one holding
  /// some of them.
  /// </summary>
  internal void DisableWalk(WalkArea area) {
    if (!walks.Remove(area)) return;
    Activated.Set(area, false);
    foreach (var p in s.Slots) if (p.Ready) ApplyWalk(p);
  }
  internal bool Hazard(
    HazardRespawnTrigger trigger, Collider2D collider) {
    var slot = s.Resolve(collider);
    if (slot == null || collider.gameObject.layer != 9) return true;
    // Downed, suspended or ghost players and suppressed or markerless triggers are swallowed with
    // false and consume nothing.
    if (HazardRespawnTrigger.IsSuppressed || !trigger.respawnMarker ||
        slot.Down || slot.Suspended || s.Rescue.IsGhost(slot)) return false;
    if (!hazards.TryGetValue(trigger, out var consumed)) {
      hazards[trigger] = consumed = new();
      // A trigger already inactive when first seen is counted as spent by the primary only, so
      // other players can still take its respawn point.
      if (Inactive.Get(trigger)) consumed.Add(s.Primary.Handle);
    }
    if (trigger.fireOnce && consumed.Contains(slot.Handle)) return false;
    using var _ = s.Context.Enter(slot);
    slot.Data.SetHazardRespawn(trigger.respawnMarker);
    consumed.Add(slot.Handle);
    // Only slot 0 marks the native trigger inactive, so the trigger's own state keeps following
    // the first player alone.
    if (slot.Index == 0 && trigger.fireOnce) Inactive.Set(trigger, true);
    return false;
  }
  internal bool Waterfall(
    WaterfallRegion region, Collider2D collider, bool exit) {
    var slot = s.Resolve(collider);
    if (slot == null || collider.gameObject.layer != 9) return true;
    if (!falls.TryGetValue(region, out var occupancy)) {
      // An exit from an untracked region is passed back as true only for slot 0.
      if (exit) return slot.Index == 0;
      falls[region] = occupancy = new(s.Registry);
      nextFling[region] = new double[8];
    }
    var inside = occupancy.Contains(slot.Handle);
    if (exit) occupancy.Exit(slot.Handle, collider.GetInstanceID());
    else occupancy.Enter(slot.Handle, collider.GetInstanceID());
    var nextInside = occupancy.Contains(slot.Handle);
    // Entering or leaving resets that slot's fling time, so droplets fling on the very next tick
    // inside.
    if (inside != nextInside) nextFling[region][slot.Index] = 0;
    // Slot 0 is counted for ticks but returns true after the bookkeeping; other slots return false
    // and get a recoil on a fresh entry.
    if (slot.Index == 0) return true;
    if (!exit && !inside && nextInside && !slot.Hero.controlReqlinquished) {
      using var _ = s.Context.Enter(slot);
      slot.Hero.RecoilDown();
    }
    return false;
  }
  /// <summary>
  /// Returns true for untracked regions; otherwise pushes every living, active, non-ghost occupant.
  /// </summary>
  internal bool WaterfallTick(WaterfallRegion region) {
    if (!falls.TryGetValue(region, out var occupancy)) return true;
    foreach (var p in s.Slots)
      if (p.Alive && !p.Suspended && !s.Rescue.IsGhost(p) &&
          occupancy.Contains(p.Handle)) {
        using var _ = s.Context.Enter(p);
        if (!p.Hero.cState.swimming && !p.Hero.cState.onGround) {
          var v = p.Hero.Body.linearVelocity;
          // Example: v.y = -5, downVelocity 20, fixedDeltaTime 0.02 gives -5.4, clamped to -5 if
          // the hero's max fall velocity is 5.
          v.y = Mathf.Max(v.y - Down.Get(region) *
            Time.fixedDeltaTime, -p.Hero.GetMaxFallVelocity());
          p.Hero.Body.linearVelocity = v;
        }
        if (Time.timeAsDouble >= nextFling[region][p.Index]) {
          nextFling[region][p.Index] =
            Time.timeAsDouble + Delay.Get(region);
          FlingUtils.SpawnAndFling(Fling.Get(region),
            p.Hero.transform, Offset.Get(region), null, -1f);
        }
      }
    return false;
  }
  /// <summary>
  /// Drops the handle from every tracker; clearing the fling time first means a later occupant of
  /// that index starts fresh.
  /// </summary>
  internal void Retire(PlayerSlot p) {
    foreach (var walk in walks.Values) walk.Retire(p.Handle);
    foreach (var fall in falls) {
      if (fall.Value.Contains(p.Handle)) nextFling[fall.Key][p.Index] = 0;
      fall.Value.Retire(p.Handle);
    }
    foreach (var hazard in hazards.Values) hazard.Remove(p.Handle);
  }
  /// <summary>
  /// Resets the activated flag only on areas that still exist, then forces walk mode off for every
  /// ready player with a hero.
  /// </summary>
  internal void Clear() {
    foreach (var area in walks.Keys)
      if (area) Activated.Set(area, false);
    walks.Clear();
    falls.Clear();
    nextFling.Clear();
    hazards.Clear();
    foreach (var p in s.Slots) {
      if (!p.Ready || !p.Hero) continue;
      using var _ = s.Context.Enter(p);
      p.Hero.SetWalkZone(false);
    }
  }
}

/// <summary>
/// Owns Unity iterators below the session so Host callbacks see a sticky outer disposal.
/// </summary>
internal sealed class WorldRoutine : IEnumerator, IDisposable {
  private readonly LocalSession session;
  private readonly IEnumerator inner;
  /// <summary>
  /// Primary handle at construction; a different primary later makes CanContinue dispose the
  /// routine.
  /// </summary>
  private readonly ActorHandle primary;
  private readonly System.Action onRelease;
  private bool disposed;
  /// <summary>
  /// advancing blocks re-entrant MoveNext; stepping marks an Advance body in progress so Dispose
  /// defers Release through pendingRelease.
  /// </summary>
  private bool advancing;
  private bool stepping;
  private bool pendingRelease;
  private object current;
  private WorldRoutine childToRelease;

  internal System.Action OnAbandoned { get; set; }
  /// <summary>
  /// A null active session is not foreign, so cleanup still disposes the inner enumerator then.
  /// </summary>
  private bool ForeignSession =>
    LocalSession.Active != null && LocalSession.Active != session;
  internal bool KeepHost { get; }
  internal bool IsDisposed => disposed;
  internal object Host { get; set; }
  internal WorldRoutine(
    LocalSession session, IEnumerator inner, bool keepHost = false,
    System.Action onRelease = null) {
    this.session = session;
    this.inner = inner;
    KeepHost = keepHost;
    this.onRelease = onRelease;
    primary = session.Primary.Handle;
    session.WorldRoutines.Add(this);
  }
  public object Current => current;
  private bool IdentityCurrent =>
    primary == session.Primary.Handle && session.IsCurrent(session.Primary);
  private bool CanContinue() {
    if (disposed) return false;
    if (ForeignSession || !IdentityCurrent) {
      Dispose();
      return false;
    }
    return true;
  }
  /// <summary>
  /// A nested call made while a step is running returns true without stepping the inner enumerator
  /// again.
  /// </summary>
  public bool MoveNext() {
    if (disposed) return false;
    if (advancing) return true;
    advancing = true;
    try {
      return Advance();
    } finally {
      advancing = false;
    }
  }
  private bool Advance() {
    if (disposed) return false;
    if (stepping) return true;
    if (!CanContinue()) return false;
    using var _ = session.Context.Enter(session.Primary);
    stepping = true;
    Exception body = null;
    try {
      // Each check follows a call out of this class, since that code can dispose this routine or
      // switch the active session.
      if (!CanContinue()) return false;
      if (Host is PressurePlateBase) session.Switches?.Tick();
      if (disposed) return false;
      if (!CanContinue()) return false;
      var active = inner.MoveNext();
      if (disposed) return false;
      if (!CanContinue()) return false;
      if (!active) {
        Dispose();
        return false;
      }
      object yielded = inner.Current;
      if (disposed) return false;
      if (!CanContinue()) return false;
      current = yielded;
      // Nested enumerators are wrapped with the same Host and KeepHost so their steps pass the
      // same checks; existing WorldRoutines are passed through.
      if (current is IEnumerator child and not WorldRoutine)
        current = new WorldRoutine(session, child, KeepHost)
          { Host = Host };
      return true;
    } catch (Exception e) {
      body = e;
      Dispose();
      throw;
    } finally {
      stepping = false;
      if (pendingRelease) {
        try {
          Release();
        } catch (Exception e) when (body != null) {
          throw RoutineErrors.Join(
            "World coroutine step and cleanup failed.", body, e);
        }
      }
    }
  }
  public void Reset() { throw new System.NotSupportedException(); }
  /// <summary>
  /// Idempotent; the yielded child is detached here and released with this routine.
  /// </summary>
  public void Dispose() {
    if (disposed) return;
    disposed = true;
    pendingRelease = true;
    childToRelease = current as WorldRoutine;
    current = null;
    session.WorldRoutines.Remove(this);
    if (!stepping) Release();
  }
  private void Release() {
    if (!pendingRelease) return;
    pendingRelease = false;
    var child = childToRelease;
    childToRelease = null;
    // Cleanup runs in the primary's context only while this session is still ours and the primary
    // is unchanged.
    if (!ForeignSession && IdentityCurrent) {
      using var _ = session.Context.Enter(session.Primary);
      Finish(child);
    } else Finish(child);
  }
  private void Finish(WorldRoutine child) {
    // Each step records its own exception so one failure does not skip the rest, then all are
    // thrown together.
    var errors = default(RoutineErrors);
    try { child?.Dispose(); } catch (Exception e) { errors.Add(e); }
    try {
      if (!ForeignSession) (inner as IDisposable)?.Dispose();
    } catch (Exception e) { errors.Add(e); }
    try {
      // A foreign session gets OnAbandoned instead of onRelease, and OnAbandoned is cleared either
      // way so it runs at most once.
      if (ForeignSession) OnAbandoned?.Invoke();
      else onRelease?.Invoke();
    } catch (Exception e) { errors.Add(e); }
    finally { OnAbandoned = null; }
    errors.Throw("World coroutine cleanup failed.");
  }
  /// <summary>
  /// Wraps a completion callback; with an owner it captures the handle and skips the call if
  /// another session is active, the handle changed or the owner is no longer current, then runs in
  /// the owner's context.
  /// </summary>
  internal static System.Action BindCompletion(
    LocalSession session, PlayerSlot owner, System.Action callback) {
    if (callback == null) return null;
    if (owner == null) return () => {
      if (LocalSession.Active == null || LocalSession.Active == session)
        callback();
    };
    var handle = owner.Handle;
    return () => {
      if (LocalSession.Active != null && LocalSession.Active != session ||
          owner.Handle != handle || !session.IsCurrent(owner)) return;
      using var _ = session.Context.Enter(owner);
      callback();
    };
  }
}
