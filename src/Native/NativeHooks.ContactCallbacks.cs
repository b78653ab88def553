/*
 * Harmony patch bodies that run game callbacks under the player slot that caused them, read from
 * the active LocalSession. Most prefixes return true to let the game's method run when no session
 * is active and false to skip it, and pass a context lease or scope through __state so a later
 * hook can release what the prefix entered. The contact-style hooks share ContactOwner to find the
 * owning slot from the callback arguments, and ContactAllowed or ContactExitAllowed to decide
 * whether that slot may act now. Two transpilers rewrite game IL: one swaps the shared performance
 * notifications for per-session callbacks, the other sends the trigger delay coroutine start
 * through StartTriggerWait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Cyrorix.Silksong.Core;
using HarmonyLib;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

/// <summary>Global patches only publish a compile-time immutable table;
/// runtime state and semantics stay in services and controllers.</summary>
internal sealed partial class NativeHooks : IDisposable {
  /// <summary>
  /// Resolves which slot the enemy should act toward; UpdateWaitingForConditions is resolved with a
  /// different flag. A resolved slot opens an EnemyTargetScope that EnemyFinalizer later closes.
  /// </summary>
  private static void EnemyPrefix(Component __instance, MethodBase __originalMethod, out EnemyTargetScope __state) {
    LocalSession s = LocalSession.Active;
    PlayerSlot resolved = s?.Enemies.For(__instance, __originalMethod.Name == "UpdateWaitingForConditions");
    __state = resolved != null ? new EnemyTargetScope(s, __instance, resolved) : default;
    // Only Walker.UpdateWalking goes on to refresh line of sight; every other method keeps just
    // the scope.
    if (resolved == null
        || __instance is not Walker w
        || __originalMethod.Name != "UpdateWalking") return;
    try {
      LineOfSightDetector sight = WalkerSight.Get(w);
      if (sight && s.Enemies.NeedsRefresh(sight, resolved)) s.Enemies.Refresh(sight, resolved, () => NativeSight(sight));
    } catch {
      // If the sight refresh throws, the scope is closed here and __state is reset to default so
      // no open scope is left behind; the exception is rethrown unchanged.
      __state.Dispose();
      __state = default;
      throw;
    }
  }
  /// <summary>
  /// Coroutine variant: the iterator object is not the enemy, so the WalkerV2 host is read from it
  /// through WalkerIteratorHost before the shared prefix runs.
  /// </summary>
  private static void EnemyIteratorPrefix(object __instance, MethodBase __originalMethod, out EnemyTargetScope __state) => EnemyPrefix((WalkerV2)WalkerIteratorHost.GetValue(__instance), __originalMethod, out __state);
  /// <summary>
  /// Returning __exception passes any error through unchanged after it is traced. Sight is recorded
  /// only on success and only when the scope's host is a LineOfSightDetector. The finally disposes
  /// the scope on both paths.
  /// </summary>
  private static Exception EnemyFinalizer(Exception __exception, EnemyTargetScope __state) {
    try { LocalSession s = LocalSession.Active;
      if (__exception is not null) { if (s?.Trace is { } trace) trace.Record("enemy-exception", __exception.ToString()); return __exception; }
      if (__state.Host is LineOfSightDetector) __state.RecordSight();
    } finally { __state.Dispose(); }
    return __exception;
  }
  /// <summary>
  /// The game's destroy runs only when Performances.Destroy did not take the region and the region
  /// is not owned by a non-primary slot (Index &gt; 0). For example, a region owned by slot 0 that
  /// Destroy does not handle still reaches the game's code.
  /// </summary>
  private static bool PerformanceDestroyPrefix(HeroPerformanceRegion __instance) { LocalSession s = LocalSession.Active; if (s is null) return true; bool personal = s.Resolve(__instance) is { Index: > 0 }; return !s.Performances.Destroy(__instance) && !personal; }
  /// <summary>
  /// The pattern matches when Performances is null or personal, and in both cases the game answers.
  /// Otherwise the result is whether any player is performing.
  /// </summary>
  private static bool PerformancePlayingPrefix(ref bool __result) { PartyPerformances p = LocalSession.Active?.Performances; if (p is not { IsPersonal: false }) return true; __result = p.Any; return false; }
  /// <summary>
  /// With a session, the next three queries always answer from party-wide performance state and the
  /// game's versions are skipped.
  /// </summary>
  private static bool PerformanceAffectedPrefix(Transform transform, bool ignoreRange, ref HeroPerformanceRegion.AffectedState __result) { PartyPerformances p = LocalSession.Active?.Performances; if (p is null) return true; __result = p.Affected(transform, ignoreRange); return false; }
  private static bool PerformanceRadiusPrefix(Transform transform, float radius, ref HeroPerformanceRegion.AffectedState __result) { PartyPerformances p = LocalSession.Active?.Performances; if (p is null) return true; __result = p.AffectedRadius(transform, radius); return false; }
  private static bool PerformanceRangePrefix(Vector2 position, float radius, ref bool __result) { PartyPerformances p = LocalSession.Active?.Performances; if (p is null) return true; __result = p.InRange(position, radius); return false; }
  /// <summary>
  /// Called in place of the static StartedPerforming load, so it must return an Action for the game
  /// to invoke. Without a session it falls back to the native notification.
  /// </summary>
  private static Action PerformanceStarted() => LocalSession.Active is {} s ? s.Performances.Notification(true) : PartyPerformances.NativeNotification(true);
  private static Action PerformanceStopped() => LocalSession.Active is {} s ? s.Performances.Notification(false) : PartyPerformances.NativeNotification(false);
  /// <summary>
  /// Only sprites resolved to a slot are forwarded. Errors are stored in Appearance.LastError
  /// instead of escaping into the game's sprite update.
  /// </summary>
  private static void AppearanceSpritePostfix(tk2dBaseSprite __instance) {
    LocalSession s = LocalSession.Active;
    PlayerSlot owner = s?.Resolve(__instance);
    if (s == null || owner == null) return;
    try { s.Appearance.FrameChanged(owner, __instance); }
    catch (Exception e) { s.Appearance.LastError = e.GetBaseException().Message; }
  }
  /// <summary>
  /// Reports a clip start only when the animator has an owner and a tk2dBaseSprite on the same
  /// object. As above, errors are kept in LastError.
  /// </summary>
  private static void AppearanceAnimationPostfix(tk2dSpriteAnimator __instance) {
    LocalSession s = LocalSession.Active; if (s == null) return;
    try {
      var owner = s.Resolve(__instance);
      var sprite = owner != null ? __instance.GetComponent<tk2dBaseSprite>() : null;
      if (sprite) s.Appearance.AnimationStarted(owner, sprite, __instance.CurrentClip);
    } catch (Exception e) { s.Appearance.LastError = "Tela al iniciar animación: " + e.GetBaseException().Message; }
  }
  /// <summary>
  /// Each instruction is copied before it is edited, so the input sequence is not mutated. A load
  /// of one of the two static Action fields becomes a call that also pushes one Action, which
  /// leaves the stack shape unchanged.
  /// </summary>
  internal static IEnumerable<CodeInstruction> PerformanceNotificationTranspiler(IEnumerable<CodeInstruction> instructions) {
    int starts = 0, stops = 0;
    foreach (CodeInstruction original in instructions) {
      CodeInstruction c = new(original);
      if (c.opcode == OpCodes.Ldsfld && c.operand is FieldInfo f && f.DeclaringType == typeof(HeroPerformanceRegion) && f.FieldType == typeof(Action)) {
        if (f.Name == "StartedPerforming") { c.opcode = OpCodes.Call; c.operand = Callback(nameof(PerformanceStarted)); ++starts; }
        else if (f.Name == "StoppedPerforming") { c.opcode = OpCodes.Call; c.operand = Callback(nameof(PerformanceStopped)); ++stops; }
      }
      yield return c;
    }
    // Checked only after every instruction has been yielded. Any count other than exactly one of
    // each fails the patch instead of leaving a half-rewritten method.
    if (starts != 1 || stops != 1) throw new InvalidOperationException($"HeroPerformanceRegion changed its shared notification contract ({starts}, {stops}).");
  }
  /// <summary>
  /// Returning true lets the hit land. Unowned boxes of retired sources are blocked, and so are
  /// owned boxes that BindDamageReceiver rejects.
  /// </summary>
  private static bool FriendlyFirePrefix(HeroBox __instance, DamageHero damageHero, GameObject damagingObject) {
    LocalSession s = LocalSession.Active;
    if (s == null) return true;
    var damaged = s.Resolve(__instance);
    if (damaged == null && s.RetiredSource(__instance.gameObject)) return false;
    if (damaged != null && !BindDamageReceiver(s, damaged, __instance)) return false;
    if (damaged != null && damageHero) {
      if (s.TestTools?.Probe.Recording ?? false) s.TestTools.Probe.Observe("hurtbox", damaged, s.Resolve(BoxReceiver.Get(__instance)), $"hazard={damageHero.hazardType} source={SourceName(damagingObject)}");
    }
    // For hazard type 10 in this mode the game's method is always skipped. The impact is routed
    // only when this box is the slot's registered box.
    if (SteamCoop(s) && damageHero && damageHero.hazardType == (GlobalEnums.HazardType)10) {
      if (damaged != null && ReferenceEquals(SteamHeroBox.Get(damaged.Hero), __instance)) RouteSteamImpact(s, damaged, damageHero, "hero box");
      return false;
    }
    // Hits are allowed when either side is unowned or both share an owner. For example, slot 1's
    // attack on slot 2's box returns false.
    var owner = s.Resolve(damagingObject);
    return damaged == null || owner == null || ReferenceEquals(damaged, owner);
  }
  /// <summary>
  /// The primary slot (Index 0) and target selection use the game's method. For other slots the
  /// game's method is always skipped: without force, nothing happens unless the tool manager has
  /// queued equips.
  /// </summary>
  private static bool EquippedPrefix(bool force) {
    LocalSession s = LocalSession.Active; var p = s?.Context.Current;
    if (s is null || p is null || p.Index == 0 || s.Context.IsTargetSelection) return true;
    if (!force && !QueueEquips.Get(s.ToolManager)) return false;
    ToolItemManager.RefreshEquippedState(); p.Hero.RefreshSilk();
    EventRegister.SendEvent("TOOL EQUIPS CHANGED", null);
    Action callback = EquippedCallbacks.Get();
    // Each subscriber runs only if it belongs to the current slot, or if it has no owner and its
    // method is declared outside the game's and Unity UI's assemblies. Subscribers owned by other
    // slots are skipped.
    if (callback != null) foreach (Delegate d in callback.GetInvocationList()) { var owner = s.ResolveDelegateOwner(d.Target); var library = d.Method.DeclaringType?.Assembly; if (ReferenceEquals(owner, p) || (owner is null && library != typeof(HeroController).Assembly && library != typeof(UnityEngine.UI.Graphic).Assembly)) ((Action)d).Invoke(); }
    EventRegister.SendEvent("POST TOOL EQUIPS CHANGED", null);
    // The queue flag is cleared only after both events and the filtered callbacks have run.
    QueueEquips.Set(s.ToolManager, false);
    return false;
  }
  /// <summary>
  /// For non-primary slots the game's method is skipped. RefreshSilk still sends SILK REFRESHED so
  /// that listeners are notified.
  /// </summary>
  private static bool SpoolPrefix(MethodBase __originalMethod) {
    var p = LocalSession.Active?.Context.Current;
    if (p is not { Index: > 0 }) return true;
    if (__originalMethod.Name == "RefreshSilk") EventRegister.SendEvent("SILK REFRESHED", null);
    return false;
  }
  /// <summary>
  /// Non-primary slots are always reported as using the spool.
  /// </summary>
  private static bool SpoolUsingPrefix(ref bool __result) { if (LocalSession.Active?.Context.Current is not { Index: > 0 }) return true; __result = true; return false; }
  private static bool InvulPrefix(ref bool __result) {
    LocalSession s = LocalSession.Active; if (s is null) return true;
    // Falls back to Primary when no slot is current, so the answer always refers to some player.
    __result = HasProtection(s, s.Context.Current ?? s.Primary); return false;
  }
  /// <summary>
  /// Grace-only tokens count unless environmentalHit refers to this player's hero.
  /// </summary>
  internal static bool HasProtection(LocalSession s, PlayerSlot p) => HasProtectionSource(s, p, !ReferenceEquals(environmentalHit, p.Hero));
  private static bool HasProtectionSource(LocalSession s, PlayerSlot p, bool grace) {
    // Destroyed Unity objects fail the truth test and are skipped.
    foreach (UnityEngine.Object g in UnityInvul.Get()) if (g && UnityProtectionCovers(s, p, g)) return true;
    foreach (object managed in ManagedInvul.Get()) {
      if (managed is PartyProtection.Token token) { if (grace || !token.Grace) if (token.Covers(s, p)) return true; continue; }
      // The `is var` pattern always matches. Any other managed source protects the player when it
      // has no owner or is owned by p.
      if (managed is not null && s.Resolve(managed) is var owner && (owner is null || ReferenceEquals(owner, p))) return true;
    }
    return false;
  }
  /// <summary>
  /// An unowned, non-retired contact runs natively, while a retired one is blocked. The lease is
  /// set only when the contact is allowed.
  /// </summary>
  private static bool WorldColliderPrefix(object __instance, MethodBase __originalMethod, object[] __args, out NativeContext.Lease __state) {
    __state = default;
    LocalSession s = LocalSession.Active;
    if (s is null) return true;
    var p = ContactOwner(s, __args, out bool blockedRetired);
    if (p is null) return !blockedRetired;
    bool exit = __originalMethod.Name is "OnTriggerExit2D" or "OnCollisionExit2D";
    // Exit callbacks are not gated by AcceptsNewWork, so a player can still leave a contact while
    // new work is refused.
    if (!exit && !s.AcceptsNewWork) return false;
    // Bench contact is reported before the allow check, so a bench sees contacts that are later
    // refused.
    if (__instance is RestBench rest && __args[0] is Collider2D candidate) s.Benches.Contact(rest, p, candidate, __originalMethod.Name == "OnTriggerEnter2D");
    bool allowed = exit ? ContactExitAllowed(s, p) : ContactAllowed(s, p);
    // Traces only the four enter and exit callbacks, and only while tracing is enabled. The player
    // number is the slot index plus one.
    if ((s.Trace?.Enabled ?? false) && __originalMethod.Name is "OnTriggerEnter2D" or "OnTriggerExit2D" or "OnCollisionEnter2D" or "OnCollisionExit2D") s.Trace.Record("contact", __instance.GetType().Name + "/" + (__instance is Component c && c ? c.name : "") + " " + __originalMethod.Name + " allowed=" + allowed, p.Index + 1);
    if (!allowed) return false;
    __state = s.Context.Enter(p, false);
    return true;
  }
  internal static bool ContactAllowed(LocalSession s, PlayerSlot p) => s.AcceptsNewWork && !UnderworksLift.Holds(s, p) && ContactExitAllowed(s, p);
  /// <summary>
  /// Slot 0 skips the room checks. Other slots also need RoomReady and must not be held by Arrival.
  /// Any error text, zero health, death or hazard death blocks the contact.
  /// </summary>
  internal static bool ContactExitAllowed(LocalSession s, PlayerSlot p) => s.IsCurrent(p) && p.Ready && !p.Down && !p.Suspended && !p.WaitingForExit && !(s.Transports?.Has(p) ?? false) && p.Error.Length == 0 && p.Data.health > 0 && !p.Hero.cState.dead && !p.Hero.cState.hazardDeath && (p.Index == 0 || (s.RoomReady && !(s.Arrival?.Holds(p) ?? false))) && !s.Rescue.IsGhost(p);
  /// <summary>
  /// Arguments are scanned in order, and the first one that resolves to a slot wins. A retired
  /// source stops the scan with retired set and no owner. Example: a collider on slot 2's hitbox
  /// returns slot 2.
  /// </summary>
  private static PlayerSlot ContactOwner(LocalSession s, object[] args, out bool retired) { retired = false; foreach (var a in args) { var g = a is Collider2D c ? c ? c.gameObject : null : a is Collision2D m && m.collider ? m.collider.gameObject : a is HitInstance h ? h.Source : a as GameObject ?? (a is Component k && k ? k.gameObject : null); if (g) { var o = s.Resolve(g); if (o != null) return o; if (s.RetiredSource(g)) { retired = true; return null; } } } return null; }
  /// <summary>
  /// Attack callbacks always use the enter-side check, since they have no exit.
  /// </summary>
  private static bool AttackArgumentPrefix(object[] __args, out NativeContext.Lease __state) { __state = default; LocalSession s = LocalSession.Active; if (s is null) return true; var p = ContactOwner(s, __args, out bool blockedRetired); if (p is null) return !blockedRetired; if (!ContactAllowed(s, p)) return false; __state = s.Context.Enter(p, false); return true; }
  /// <summary>
  /// A blocked nail clash and a refused owner both suppress the tink. The position is zeroed and
  /// the result is false. An unowned, non-retired source runs natively.
  /// </summary>
  private static bool TinkSourcePrefix(TinkEffect __instance, GameObject obj, bool isNailAttack, ref Vector2 tinkPosition, ref bool __result, out NativeContext.Lease __state) { __state = default; LocalSession s = LocalSession.Active; if (s is null) return true; if (isNailAttack && s.NailClashes?.Block(obj, __instance) == true) { tinkPosition = default; __result = false; return false; } var p = s.Resolve(obj); if (p == null && !s.RetiredSource(obj)) return true; if (p == null || !ContactAllowed(s, p)) { tinkPosition = default; __result = false; return false; } __state = s.Context.Enter(p, false); return true; }
  private static bool AlliedRecoilPrefix(NailSlashRecoil __instance, DamageEnemies.HitResponse response, MethodBase __originalMethod, out NativeContext.Lease __state) { __state = default; if (LocalSession.Active?.NailClashes?.Block(__instance, response.Target) ?? false) return false; return PogoOwnerPrefix(__instance, __originalMethod, out __state); }
  /// <summary>
  /// Applies only under a BounceShroom. A player-owned collider that is not on layer 9 under that
  /// player's HeroController cancels the whole callback.
  /// </summary>
  private static bool ShroomContactPrefix(CollisionEnterEvent __instance, MethodBase __originalMethod, object[] __args, out NativeContext.Lease __state) {
    if (LocalSession.Active is not { } s || !__instance.GetComponentInParent<BounceShroom>()) { __state = default; return true; }
    foreach (var a in __args) if (a is Collision2D c && c.collider) { var o = s.Resolve(c.collider); if (o != null && (c.collider.gameObject.layer != 9 || c.collider.GetComponentInParent<HeroController>() != o.Hero)) { __state = default; return false; } }
    return WorldColliderPrefix(__instance, __originalMethod, __args, out __state);
  }
  /// <summary>
  /// Bounces.EnterHit decides whether the hit runs under a lease. When it does not, the hit reports
  /// no response.
  /// </summary>
  private static bool BounceHitPrefix(object __instance, HitInstance damageInstance, ref IHitResponder.HitResponse __result, out NativeContext.Lease __state) { LocalSession s = LocalSession.Active; __state = default; if (s is null) return true; if (s.Bounces.EnterHit(__instance, damageInstance, true, out __state)) return true; __result = IHitResponder.Response.None; return false; }
  private static bool BounceRespondPrefix(object __instance, HitInstance damageInstance, ref bool __result, out NativeContext.Lease __state) { LocalSession s = LocalSession.Active; __state = default; if (s is null) return true; if (s.Bounces.EnterHit(__instance, damageInstance, false, out __state)) return true; __result = false; return false; }
  /// <summary>
  /// The scope is flagged when the patched method is OnDestroy.
  /// </summary>
  private static bool BounceOwnerPrefix(object __instance, MethodBase __originalMethod, out NativeContext.Lease __state) { LocalSession s = LocalSession.Active; __state = default; return s is null || s.Bounces.Scope(__instance, __originalMethod.Name == "OnDestroy", out __state); }
  private static void BounceDestroyedPostfix(object __instance) => LocalSession.Active?.Bounces.Forget(__instance);
  /// <summary>
  /// Bounces.Tick decides whether the pod's late update runs; with no session it always runs.
  /// </summary>
  private static bool BounceLatePrefix(BouncePod __instance) => LocalSession.Active?.Bounces.Tick(__instance) ?? true;
  /// <summary>
  /// With a bound session Platforms is told of the change. Only Refresh itself is skipped; the
  /// other patched methods continue.
  /// </summary>
  private static bool PlatformRefreshPrefix(HeroPlatformStick __instance, MethodBase __originalMethod) { LocalSession s = LocalSession.Active; if (s is not { Bound: true }) return true; s.Platforms.Changed(__instance); return __originalMethod.Name != "Refresh"; }
  private static void PlatformDisablePrefix(HeroPlatformStick __instance) => LocalSession.Active?.Platforms.Disable(__instance);
  private static bool PlatformContactPrefix(HeroPlatformStick __instance, Collision2D collision, MethodBase __originalMethod) {
    if (LocalSession.Active is not { Bound: true } s) return true;
    // A collision without a collider is dropped rather than passed to the game.
    Collider2D shared = collision.collider; if (!shared) return false;
    PlayerSlot p = s.Resolve(shared);
    if (p == null) return !s.RetiredSource(shared.gameObject);
    if (shared.gameObject.layer != 9 || shared.GetComponentInParent<HeroController>() != p.Hero) return false;
    bool exit = __originalMethod.Name == "OnCollisionExit2D";
    // For owned contacts the game's method is always skipped, and Platforms takes over. A landing
    // is an enter whose contact normal has y < 0.
    s.Platforms.Contact(__instance, p, shared, exit, !exit && Collision2DUtils.GetSafeContact(collision).Normal.y < 0f, collision.otherCollider);
    return false;
  }
  private static void PlatformSplitPostfix(HeroPlatformCollisionSplit __instance) { if (LocalSession.Active is { Bound: true } s) { s.Platforms.RegisterSplit(__instance); s.Platforms.SyncSplits(default); } }
  private static bool PlatformSplitContactPrefix(HeroPlatformCollisionSplit __instance, Collider2D collider) {
    if (LocalSession.Active is not { Bound: true } s || !collider) return true;
    PlayerSlot p = s.Resolve(collider);
    if (p == null) return !s.RetiredSource(collider.gameObject);
    // Here an owned collider that is not on the hero layer falls through to the game's method,
    // unlike PlatformContactPrefix, which drops it.
    if (collider.gameObject.layer != 9 || collider.GetComponentInParent<HeroController>() != p.Hero) return true;
    s.Platforms.RegisterSplit(__instance); s.Platforms.SyncSplits(default); return false;
  }
  private static bool TriggerContactPrefix(TriggerEnterEvent __instance, Collider2D other, MethodBase __originalMethod, out PlateCollisionLease __state) {
    // The contact origin is opened before any check, and __state pairs it with the lease, so the
    // finalizer releases it even on early returns.
    var source = ContactOrigin.Enter(other); NativeContext.Lease work = default; __state = new(work, source);
    LocalSession s = LocalSession.Active;
    if (s is not { Bound: true } || !other) return true;
    PlayerSlot p = s.Resolve(other);
    if (p == null) return !s.RetiredSource(other.gameObject);
    bool exit = __originalMethod.Name == "OnTriggerExit2D";
    try {
      using PartyTriggers.ImmediateAdmission immediate = s.Triggers.BeginImmediate(__instance, other, p);
      // Admission is checked before and after the context is entered. The second check also
      // requires the same session to still be active and bound.
      if (!immediate.Allowed(exit, false)) return false;
      work = s.Context.Enter(p, false); __state = new(work, source);
      return ReferenceEquals(LocalSession.Active, s) && s.Bound && immediate.Allowed(exit, true);
    } catch {
      // __state is cleared so the finalizer does not dispose the pair a second time. The lease is
      // disposed first, then the origin.
      __state = default;
      try { work.Dispose(); } finally { source.Dispose(); }
      throw;
    }
  }
  /// <summary>
  /// The pair is disposed in finally, after the shared finalizer has chosen which exception to
  /// return.
  /// </summary>
  private static Exception TriggerContactFinalizer(Exception __exception, PlateCollisionLease __state) { try { return ScopeFinalizer(__exception, default); } finally { __state.Dispose(); } }
  /// <summary>
  /// When Triggers.Delay handles the trigger, its out value becomes the result and the game's check
  /// is skipped.
  /// </summary>
  private static bool TriggerDelayPrefix(TriggerEnterEvent __instance, ref bool __result) { var s = LocalSession.Active; if (s is not { Bound: true }) return true; return !s.Triggers.Delay(__instance, out __result); }
  /// <summary>
  /// Only callbacks bound to a TriggerEnterEvent are routed. The wrapper casts each contact back to
  /// Collider2D.
  /// </summary>
  private static bool TriggerListPrefix(List<Collider2D> list, Action<Collider2D> action) { var s = LocalSession.Active; if (s is not { Bound: true } || action.Target is not TriggerEnterEvent e) return true; return !s.Triggers.Process(e, list, contact => action((Collider2D)contact)); }
  private static void TriggerDisabledPrefix(TriggerEnterEvent __instance) => LocalSession.Active?.Triggers?.Disabled(__instance);
  /// <summary>
  /// Returns null without a bound session, and StartTriggerWait then behaves natively.
  /// </summary>
  private static PartyTriggers.Row CaptureTriggerRoutine(TriggerEnterEvent trigger) {
    LocalSession s = LocalSession.Active;
    return s is { Bound: true } ? s.Triggers.CaptureRoutine(trigger) : null;
  }
  /// <summary>
  /// Replaces the game's `delayRoutine = StartCoroutine(WaitForNotDelayed())`. The handle stored
  /// before the start is kept for comparison by CanPublishRoutine.
  /// </summary>
  internal static void StartTriggerWait(TriggerEnterEvent trigger, MonoBehaviour host, IEnumerator iterator) {
    LocalSession s = LocalSession.Active;
    PartyTriggers.Row row = CaptureTriggerRoutine(trigger);
    if (row is null) { TriggerDelayHandle.Set(trigger, host.StartCoroutine(iterator)); return; }
    Coroutine previous = TriggerDelayHandle.Get(trigger);
    // Dispatching counts nested starts, so only the outermost call clears RetiredDuringDispatch.
    row.Dispatching++;
    try {
      Coroutine handle = host.StartCoroutine(iterator);
      WorldRoutine authenticated = null;
      // The handle counts as authentic only if both the iterator and the handle map to the same
      // WorldRoutine and that routine is hosted on host.
      if (handle != null && SharedRoutineMap.TryGetValue(iterator, out WorldRoutine shared) && WorldRoutineHandles.TryGetValue(handle, out WorldRoutine owner) && ReferenceEquals(shared, owner) && ReferenceEquals(shared.Host, host)) authenticated = shared;
      // Unity's equality makes a destroyed component compare equal to null.
      bool validComponent = trigger != null;
      Coroutine current = validComponent ? TriggerDelayHandle.Get(trigger) : null;
      bool live = validComponent && ReferenceEquals(LocalSession.Active, s) && s is { Bound: true };
      // A routine that may not be published is disposed, unless it is already disposed or is the
      // handle currently stored.
      if (PartyTriggers.CanPublishRoutine(row, live, previous, current, authenticated?.IsDisposed ?? false)) TriggerDelayHandle.Set(trigger, handle);
      else if (authenticated is not null && !authenticated.IsDisposed && !ReferenceEquals(handle, current)) authenticated.Dispose();
    } finally { if (--row.Dispatching == 0) row.RetiredDuringDispatch?.Clear(); }
  }
  internal static IEnumerable<CodeInstruction> TriggerStartTranspiler(IEnumerable<CodeInstruction> instructions) {
    var code = instructions.ToList();
    MethodInfo wait = typeof(TriggerEnterEvent).GetMethod("WaitForNotDelayed", BindingFlags.Instance | BindingFlags.NonPublic), start = typeof(MonoBehaviour).GetMethod("StartCoroutine", [typeof(IEnumerator)]); FieldInfo handle = FieldAccess.Field(typeof(TriggerEnterEvent), "delayRoutine");
    var stores = code.Select((r, i) => (r, i)).Where(x => x.r.opcode == OpCodes.Stfld && Equals(x.r.operand, handle)).Select(x => x.i).ToArray();
    // Requires exactly one store to delayRoutine, preceded by three ldarg.0 loads, the
    // WaitForNotDelayed call and the StartCoroutine call. The store must carry no labels, and the
    // method must have no exception blocks.
    if (stores.Length != 1 || stores[0] < 5 || code[stores[0] - 5].opcode != OpCodes.Ldarg_0 || code[stores[0] - 4].opcode != OpCodes.Ldarg_0 || code[stores[0] - 3].opcode != OpCodes.Ldarg_0 || !code[stores[0] - 2].Calls(wait) || !code[stores[0] - 1].Calls(start) || code[stores[0]].labels.Count != 0 || code.Any(r => r.blocks.Count != 0)) throw new InvalidOperationException("Changed native trigger wait publication layout.");
    // After the wait call the stack holds trigger, host and iterator. StartTriggerWait consumes
    // all three and returns void, so the stfld is removed and the stack ends empty.
    int i = stores[0]; code[i - 1].opcode = OpCodes.Call; code[i - 1].operand = Callback(nameof(StartTriggerWait)); code.RemoveAt(i); return code;
  }
  private static void ReleaseFinishedTriggerWait(TriggerEnterEvent trigger, PartyTriggers.Row row, Coroutine captured, IEnumerator iterator) {
    // Only a live trigger whose captured handle and iterator map to one undisposed routine hosted
    // on that trigger is considered.
    if (!trigger || captured is null || !SharedRoutineMap.TryGetValue(iterator, out WorldRoutine shared) || !WorldRoutineHandles.TryGetValue(captured, out WorldRoutine owner) || shared.IsDisposed || !ReferenceEquals(shared.Host, trigger)) return;
    // The handle is cleared only when CanReleaseRoutine agrees, given the handle stored now.
    if (PartyTriggers.CanReleaseRoutine(row, captured, TriggerDelayHandle.Get(trigger), shared, owner)) TriggerDelayHandle.Set(trigger, null);
  }
}
