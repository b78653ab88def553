/*
 * Three cooperating pieces live here. TransportLifetime disables its host when its object is
 * disabled or destroyed. AppearanceRootLease temporarily stamps a GameObject's ActorMarker as a
 * player's body visual and puts the saved marker state back on dispose. PartyTriggers keeps one
 * Row per trigger, keyed by reference, that maps each queued contact to the handle of its owning
 * player. Delay, Process and Tick check that map against the live owner and player state at each
 * step, so a contact is dropped once its player's handle changes or is retired. All game access
 * goes through TriggerBackend, and NativeBackend implements it by reading private
 * TriggerEnterEvent fields through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Cyrorix.Silksong.Core;
namespace Cyrorix.Silksong.Native {
/// <summary>
/// Both callbacks go through OnDisable, so Disable can reach the same host twice when an active
/// object is destroyed. Nothing happens when Host or Owner is null.
/// </summary>
internal sealed class TransportLifetime : MonoBehaviour {
 internal PartyTransports Owner;
 internal object Host;
 private void OnDisable() {
  if (Host != null) Owner?.Disable(Host);
 }
 private void OnDestroy() {
  OnDisable();
 }
}
internal sealed class AppearanceRootLease : IDisposable {
 private readonly LocalSession s;
 private readonly GameObject root;
 private readonly ActorMarker marker;
 private readonly PlayerSlot owner;
 private readonly PlayerSlot previous;
 private readonly ActorHandle handle;
 private readonly ActorHandle applied;
 private readonly bool body;
 private readonly bool bodyVisual;
 private bool disposed;
 /// <summary>
 /// If the root has no ActorMarker, one is added and previous is whatever its Slot starts as. If
 /// RegisterRoot throws, the marker already points at p, so Dispose passes its ownership check,
 /// detaches and restores the marker before the exception is rethrown.
 /// </summary>
 internal AppearanceRootLease(LocalSession s, PlayerSlot p, GameObject root) {
  this.s = s;
  this.root = root;
  owner = p;
  applied = p.Handle;
  ActorMarker existing = root.GetComponent<ActorMarker>();
  marker = existing ? existing : root.AddComponent<ActorMarker>();
  previous = marker.Slot;
  handle = marker.Handle;
  body = marker.IsBody;
  bodyVisual = marker.IsBodyVisual;
  marker.Slot = p;
  marker.Handle = p.Handle;
  marker.IsBody = false;
  marker.IsBodyVisual = true;
  try {
   s.Appearance.RegisterRoot(p, root);
  } catch {
   Dispose();
   throw;
  }
 }
 /// <summary>
 /// Dispose is idempotent. Restoring is skipped when the marker is destroyed or its slot or handle
 /// no longer match this lease, so a newer owner's state is not overwritten. The nested finally
 /// blocks restore the four marker fields even if DetachRoot or ForgetTemporaryMarker throws.
 /// </summary>
 public void Dispose() {
  if (disposed) return;
  disposed = true;
  // The cast to object makes this a reference comparison of slots, bypassing any equality operator
  // PlayerSlot may define.
  if (!marker || (object)marker.Slot != owner || marker.Handle != applied) return;
  try {
   s.Appearance.DetachRoot(root);
  } finally {
   try {
    if (previous == null) s.ForgetTemporaryMarker(marker);
   } finally {
    marker.Slot = previous;
    marker.Handle = handle;
    marker.IsBody = body;
    marker.IsBodyVisual = bodyVisual;
   }
  }
 }
}
internal abstract class TriggerBackend {
 internal abstract bool Alive(object target);
 internal abstract bool Active(object target);
 internal abstract bool ContactAlive(object contact);
 internal abstract PlayerSlot Owner(object contact);
 internal abstract bool Rejected(object contact);
 internal abstract bool Blocked {get;}
 internal abstract bool GroundGate(object target);
 internal abstract bool Grounded(PlayerSlot player);
 internal abstract bool NativeGrounded(object target);
 internal abstract IList Entered(object target);
 internal abstract IList Exited(object target);
 internal abstract bool Waiting(object target);
 internal abstract void Schedule(object target);
 internal virtual void ResetDelay(object target) {}
 /// <summary>
 /// The default cancel only empties both queued lists, skipping a list the backend reports as null.
 /// </summary>
 internal virtual void Cancel(object target) {
  Entered(target)?.Clear();
  Exited(target)?.Clear();
 }
}
internal sealed class PartyTriggers {
 private readonly LocalSession s;
 private readonly TriggerBackend backend;
 /// <summary>
 /// Keys compare by reference, so each trigger instance gets its own Row.
 /// </summary>
 private readonly Dictionary<object, Row> rows = new Dictionary<object, Row>(ReferenceComparer<object>.Instance);
 internal string LastError = "";
 internal PartyTriggers(LocalSession s) : this(s, new NativeBackend(s)) {}
 internal PartyTriggers(LocalSession s, TriggerBackend backend) {
  this.s = s;
  this.backend = backend;
 }
 private Row Get(object target) {
  if (!rows.TryGetValue(target, out Row row)) rows.Add(target, row = new Row());
  return row;
 }
 /// <summary>
 /// Records the owner's handle only for contacts that resolve to a current player. Contacts with no
 /// owner are left unrecorded, and AcceptsNewWork is checked again after the owner is resolved.
 /// </summary>
 internal void Observe(object target, object contact) {
  if (!s.AcceptsNewWork || !backend.Alive(target) || !backend.ContactAlive(contact)) return;
  PlayerSlot player = backend.Owner(contact);
  if (s.AcceptsNewWork && player != null && s.IsCurrent(player)) Get(target).Owners[contact] = player.Handle;
 }
 /// <summary>
 /// On refusal this returns default, whose Allowed is false and whose Dispose is a no-op. Otherwise
 /// the returned admission raises Dispatching, and the caller must dispose it to lower the count.
 /// </summary>
 internal ImmediateAdmission BeginImmediate(object target, object contact, PlayerSlot player) {
  if (!s.AcceptsNewWork || !backend.Alive(target) || !backend.ContactAlive(contact) || backend.Rejected(contact) || !s.IsCurrent(player) || !s.AcceptsNewWork) return default(ImmediateAdmission);
  Row row = Get(target);
  row.Owners[contact] = player.Handle;
  return new ImmediateAdmission(this, row, target, contact, player);
 }
 /// <summary>
 /// A recorded contact stays valid only while its resolved owner has the same handle and is
 /// current, requested and ready. For example, recorded H1 with the player now on H2 gives false.
 /// An unrecorded owned contact is checked and then recorded. An ownerless contact returns true
 /// with player null.
 /// </summary>
 private bool Current(Row row, object contact, out PlayerSlot player) {
  player = null;
  if (!backend.ContactAlive(contact) || backend.Rejected(contact)) return false;
  player = backend.Owner(contact);
  if (row.Owners.TryGetValue(contact, out ActorHandle recorded)) return player != null && player.Handle == recorded && s.IsCurrent(player) && player.Requested && player.Ready;
  if (player != null) {
   if (!s.IsCurrent(player) || !player.Requested || !player.Ready) return false;
   row.Owners[contact] = player.Handle;
  }
  return true;
 }
 /// <summary>
 /// Blocked holds everything. Ownerless contacts follow the native rule of grounding the trigger's
 /// own hero. Exits skip the liveness checks so a downed or disconnected player's exit still runs,
 /// but grounding still applies to them.
 /// </summary>
 private bool Ready(object target, PlayerSlot player, bool exit) {
  if (backend.Blocked) return false;
  if (player == null) return !backend.GroundGate(target) || backend.NativeGrounded(target);
  if (!exit && (player.Down || player.Suspended || !player.Connected || player.WaitingForExit || player.Error.Length > 0 || player.Data.health <= 0)) return false;
  return !backend.GroundGate(target) || backend.Grounded(player);
 }
 /// <summary>
 /// Returns false only when there is no party origin and no row, leaving the decision to the
 /// caller. A current origin is judged only on Blocked and that player's grounding. Otherwise
 /// delayed means some queued contact is current but none is ready. For example, one airborne
 /// player and one grounded player gives ready, so not delayed.
 /// </summary>
 internal bool Delay(object target, out bool delayed) {
  delayed = false;
  object origin = ContactOrigin.Current;
  if (origin != null && backend.ContactAlive(origin)) {
   PlayerSlot player = backend.Owner(origin);
   if (player != null && s.IsCurrent(player)) {
    delayed = backend.Blocked || backend.GroundGate(target) && !backend.Grounded(player);
    return true;
   }
  }
  if (!rows.TryGetValue(target, out Row row)) return false;
  bool pending = false;
  bool ready = false;
  void Scan(IList list, bool exit) {
   if (list == null) return;
   for (int index = 0; index < list.Count; index++) {
    object contact = list[index];
    // Current can record owners as a side effect of this scan.
    if (contact != null && Current(row, contact, out PlayerSlot player)) {
     pending = true;
     if (Ready(target, player, exit)) ready = true;
    }
   }
  }
  Scan(backend.Entered(target), false);
  Scan(backend.Exited(target), true);
  delayed = backend.Blocked || pending && !ready;
  return true;
 }
 /// <summary>
 /// epoch is the handle captured when the batch started, or null for a contact that was ownerless
 /// then. Row removal and retirement are rechecked after Current. A null epoch admits only a
 /// contact that is still ownerless, and a value must match the owner's current handle.
 /// </summary>
 private bool BatchCurrent(object target, Row row, object contact, ActorHandle? epoch, out PlayerSlot player) {
  player = null;
  if (!s.AcceptsNewWork || row.Removed || !backend.Alive(target) || epoch.HasValue && (row.RetiredDuringDispatch?.Contains(epoch.Value) ?? false)) return false;
  if (!Current(row, contact, out player) || !s.AcceptsNewWork || row.Removed || epoch.HasValue && (row.RetiredDuringDispatch?.Contains(epoch.Value) ?? false)) return false;
  if (!epoch.HasValue) return player == null;
  return player != null && player.Handle == epoch.Value;
 }
 /// <summary>
 /// Requeues only still-current contacts, and never twice into the same list.
 /// </summary>
 private void Requeue(object target, Row row, IList list, object contact, ActorHandle? epoch) {
  if (BatchCurrent(target, row, contact, epoch, out PlayerSlot player) && !list.Contains(contact)) list.Add(contact);
 }
 /// <summary>
 /// Drains the list into a local batch, clears it, and runs the callback per contact under
 /// ContactOrigin and the player's context. Unready contacts go back into the same list. Returns
 /// false only when the list is null, the target is dead, or an untracked target has no owned
 /// contact. True means handled, even if the session stopped new work and nothing ran.
 /// </summary>
 internal bool Process(object target, IList list, Action<object> callback) {
  if (list == null || !backend.Alive(target)) return false;
  if (!rows.TryGetValue(target, out Row row)) {
   bool owned = false;
   foreach (object contact in list) {
    if (contact != null && backend.Owner(contact) != null) {
     owned = true;
     break;
    }
   }
   if (!owned) return false;
   if (!s.AcceptsNewWork) return true;
   row = Get(target);
  }
  if (!s.AcceptsNewWork) return true;
  // While Dispatching is above zero, Retire adds handles to RetiredDuringDispatch instead of
  // relying only on list edits, and Tick skips the row.
  row.Dispatching++;
  try {
   // The list is treated as the exit queue only if it is the same object as the backend's exited
   // list.
   bool exit = list == backend.Exited(target);
   object[] batch = new object[list.Count];
   list.CopyTo(batch, 0);
   ActorHandle?[] epochs = new ActorHandle?[batch.Length];
   for (int index = 0; index < batch.Length; index++) {
    object contact = batch[index];
    // Epochs are captured before the list is cleared, preferring the recorded handle over the live
    // owner.
    if (contact != null) epochs[index] = row.Owners.TryGetValue(contact, out ActorHandle recorded) ? recorded : backend.Owner(contact)?.Handle;
   }
   list.Clear();
   HashSet<object> seen = new HashSet<object>(ReferenceComparer<object>.Instance);
   for (int index = 0; index < batch.Length; index++) {
    if (!s.AcceptsNewWork || row.Removed || !backend.Alive(target)) break;
    object contact = batch[index];
    // seen drops repeated references to the same contact within one batch.
    if (contact == null || !seen.Add(contact) || !BatchCurrent(target, row, contact, epochs[index], out PlayerSlot player)) continue;
    if (!Ready(target, player, exit)) {
     Requeue(target, row, list, contact, epochs[index]);
     continue;
    }
    // Validation is repeated after each step that calls outside code. The resolved slot must also
    // be the same object as before, so a contact that now resolves to another slot is skipped.
    if (!BatchCurrent(target, row, contact, epochs[index], out PlayerSlot check) || (object)check != player) continue;
    try {
     bool retry = false;
     using (ContactOrigin.Enter(contact)) {
      using (s.Context.Enter(player, false)) {
       if (!BatchCurrent(target, row, contact, epochs[index], out PlayerSlot inside) || (object)inside != player) continue;
       // Owned contacts run only when the entered context really is this player, with identity and
       // outside target selection. Otherwise they are retried. Ownerless contacts skip the context
       // checks.
       if (!Ready(target, inside, exit) || inside != null && ((object)s.Context.Current != inside || !s.Context.CurrentIdentity || s.Context.IsTargetSelection)) {
        retry = true;
       } else if (BatchCurrent(target, row, contact, epochs[index], out PlayerSlot final) && (object)final == inside) {
        if (final == null || (object)s.Context.Current == final && s.Context.CurrentIdentity && !s.Context.IsTargetSelection) callback(contact);
       }
      }
     }
     if (retry) Requeue(target, row, list, contact, epochs[index]);
    } catch {
     // The batch was already removed from the list, so the remaining still-current contacts are
     // requeued before rethrowing. The contact that threw is not requeued.
     for (int rest = index + 1; rest < batch.Length && !row.Removed; rest++) {
      object remaining = batch[rest];
      if (remaining != null) Requeue(target, row, list, remaining, epochs[rest]);
     }
     throw;
    }
   }
   return true;
  } finally {
   // The retirement set is cleared only when the last dispatch on the row, including immediate
   // admissions, ends.
   if (--row.Dispatching == 0) row.RetiredDuringDispatch?.Clear();
  }
 }
 private void Prune(Row row, IList list) {
  if (list == null) return;
  // The loop walks backwards so RemoveAt does not shift entries that are still unvisited.
  for (int index = list.Count - 1; index >= 0; index--) {
   object contact = list[index];
   if (contact == null || !Current(row, contact, out PlayerSlot player)) list.RemoveAt(index);
  }
 }
 internal void Tick() {
  if (!s.AcceptsNewWork) return;
  // The loop iterates over a snapshot because Forget removes entries. An exception is stored in
  // LastError and traced per row, and the remaining rows still run.
  foreach (KeyValuePair<object, Row> entry in rows.ToArray()) {
   try {
    object target = entry.Key;
    Row row = entry.Value;
    if (!backend.Alive(target)) {
     Forget(target);
     continue;
    }
    if (row.Removed || row.Dispatching > 0) continue;
    IList entered = backend.Entered(target);
    IList exited = backend.Exited(target);
    Prune(row, entered);
    Prune(row, exited);
    // Drops owner records for contacts no longer in either queue.
    foreach (object contact in row.Owners.Keys.ToArray()) {
     if ((entered == null || !entered.Contains(contact)) && (exited == null || !exited.Contains(contact))) row.Owners.Remove(contact);
    }
    bool queued = entered != null && entered.Count > 0 || exited != null && exited.Count > 0;
    // A row with nothing queued and no wait routine running is no longer needed.
    if (!queued && !backend.Waiting(target)) {
     Forget(target);
     continue;
    }
    // Starts the native wait only when work is queued, the trigger is active, no routine is
    // running and nothing blocks.
    if (queued && backend.Active(target) && !backend.Waiting(target) && !backend.Blocked && s.AcceptsNewWork && !row.Removed) backend.Schedule(target);
   } catch (Exception e) {
    LastError = e.ToString();
    s.Trace?.Record("trigger-error", LastError, 0);
   }
  }
 }
 /// <summary>
 /// Removes only queued contacts whose recorded handle is the player's, so unrecorded contacts
 /// remain. During a dispatch, the handle is also marked retired so in-flight epochs for it are
 /// refused.
 /// </summary>
 internal void Retire(PlayerSlot player) {
  foreach (KeyValuePair<object, Row> entry in rows.ToArray()) {
   Row row = entry.Value;
   if (row.Dispatching > 0) (row.RetiredDuringDispatch ?? (row.RetiredDuringDispatch = new HashSet<ActorHandle>())).Add(player.Handle);
   foreach (IList list in new IList[] {backend.Entered(entry.Key), backend.Exited(entry.Key)}) {
    if (list == null) continue;
    for (int index = list.Count - 1; index >= 0; index--) {
     object contact = list[index];
     if (contact != null && row.Owners.TryGetValue(contact, out ActorHandle recorded) && recorded == player.Handle) list.RemoveAt(index);
    }
   }
   foreach (object contact in row.Owners.Where(p => p.Value == player.Handle).Select(p => p.Key).ToArray()) row.Owners.Remove(contact);
  }
 }
 internal Row CaptureRoutine(object target) {
  if (!rows.TryGetValue(target, out Row row)) return null;
  return row;
 }
 /// <summary>
 /// A null row counts as current, so untracked triggers are never invalidated.
 /// </summary>
 internal static bool RoutineCurrent(Row row) {
  return row == null || !row.Removed;
 }
 /// <summary>
 /// Releasing requires a live tracked row, the same captured and current object by reference, and
 /// matching non-null iterator and handle owners.
 /// </summary>
 internal static bool CanReleaseRoutine(Row row, object captured, object current, object iteratorOwner, object handleOwner) {
  return row != null && RoutineCurrent(row) && captured != null && captured == current && iteratorOwner != null && iteratorOwner == handleOwner;
 }
 /// <summary>
 /// Publishing requires an untracked or non-removed row, a current session, an unchanged value and
 /// a routine that has not completed.
 /// </summary>
 internal static bool CanPublishRoutine(Row row, bool sessionCurrent, object before, object current, bool completed) {
  return RoutineCurrent(row) && sessionCurrent && before == current && !completed;
 }
 /// <summary>
 /// Removed is set before unmapping so anyone holding the Row, such as an in-flight dispatch or a
 /// captured routine, sees it as gone.
 /// </summary>
 internal void Forget(object target) {
  if (rows.TryGetValue(target, out Row row)) {
   row.Removed = true;
   rows.Remove(target);
  }
 }
 /// <summary>
 /// Only tracked triggers are forgotten and have their native delay flag reset.
 /// </summary>
 internal void Disabled(object target) {
  if (!rows.ContainsKey(target)) return;
  Forget(target);
  backend.ResetDelay(target);
 }
 /// <summary>
 /// All rows are marked removed and the map is emptied before any backend call. Each cancel failure
 /// is collected so every target is still cancelled, then the failures are thrown together after
 /// LastError is reset.
 /// </summary>
 internal void Clear() {
  KeyValuePair<object, Row>[] entries = rows.ToArray();
  foreach (KeyValuePair<object, Row> entry in entries) entry.Value.Removed = true;
  rows.Clear();
  List<Exception> errors = null;
  foreach (KeyValuePair<object, Row> entry in entries) {
   try {
    backend.Cancel(entry.Key);
   } catch (Exception e) {
    (errors ?? (errors = new List<Exception>())).Add(e);
   }
  }
  LastError = "";
  if (errors != null) throw new AggregateException("Cyrorix deferred trigger cleanup", errors);
 }
 internal object Snapshot() {
  // queued sums the current lengths of both backend lists across tracked triggers.
  return new {tracked = rows.Count, queued = rows.Sum(p => (backend.Entered(p.Key)?.Count ?? 0) + (backend.Exited(p.Key)?.Count ?? 0)), error = LastError};
 }
 internal sealed class Row {
  internal bool Removed;
  internal int Dispatching;
  internal HashSet<ActorHandle> RetiredDuringDispatch;
  internal readonly Dictionary<object, ActorHandle> Owners = new Dictionary<object, ActorHandle>(ReferenceComparer<object>.Instance);
 }
 /// <summary>
 /// Counts as a dispatch on its row from construction until disposal. The epoch is fixed to the
 /// player's handle at creation.
 /// </summary>
 internal readonly struct ImmediateAdmission : IDisposable {
  private readonly PartyTriggers service;
  private readonly Row row;
  private readonly object target;
  private readonly object contact;
  private readonly PlayerSlot player;
  private readonly ActorHandle epoch;
  internal ImmediateAdmission(PartyTriggers service, Row row, object target, object contact, PlayerSlot player) {
   this.service = service;
   this.row = row;
   this.target = target;
   this.contact = contact;
   this.player = player;
   epoch = player.Handle;
   row.Dispatching++;
  }
  /// <summary>
  /// Everything is rechecked on each call. Exits skip the requested, ready and liveness checks.
  /// With requireContext, the current context must be this player, carry identity and not be in
  /// target selection.
  /// </summary>
  internal bool Allowed(bool exit, bool requireContext) {
   if (service == null || row == null || target == null || contact == null || player == null || row.Removed || (row.RetiredDuringDispatch?.Contains(epoch) ?? false)) return false;
   TriggerBackend backend = service.backend;
   LocalSession session = service.s;
   if (!session.AcceptsNewWork || !backend.Alive(target) || !backend.ContactAlive(contact) || backend.Rejected(contact) || (object)backend.Owner(contact) != player || player.Handle != epoch || !session.IsCurrent(player)) return false;
   if (!row.Owners.TryGetValue(contact, out ActorHandle recorded) || recorded != epoch) return false;
   if (!exit && (!player.Requested || !player.Ready || player.Down || player.Suspended || player.WaitingForExit || player.Error.Length > 0 || player.Data.health <= 0)) return false;
   if (session.AcceptsNewWork && !row.Removed && row.RetiredDuringDispatch?.Contains(epoch) != true) return !requireContext || (object)session.Context.Current == player && session.Context.CurrentIdentity && !session.Context.IsTargetSelection;
   return false;
  }
  public void Dispose() {
   if (row != null && --row.Dispatching == 0) row.RetiredDuringDispatch?.Clear();
  }
 }
 /// <summary>
 /// Reads private TriggerEnterEvent fields by name through FieldAccess. It also binds the private
 /// WaitForNotDelayed method once as an open-instance delegate, which takes the trigger as its
 /// first argument.
 /// </summary>
 private sealed class NativeBackend : TriggerBackend {
  private readonly LocalSession s;
  internal NativeBackend(LocalSession s) {
   this.s = s;
  }
  internal override bool Alive(object target) {
   TriggerEnterEvent trigger = target as TriggerEnterEvent;
   // The comparison with null uses Unity's operator, so a destroyed trigger counts as dead.
   return trigger != null && trigger.enabled && trigger.gameObject.activeInHierarchy;
  }
  internal override bool Active(object target) {
   return IsActive.Get((TriggerEnterEvent)target);
  }
  internal override bool ContactAlive(object contact) {
   Collider2D collider = contact as Collider2D;
   return collider != null;
  }
  internal override PlayerSlot Owner(object contact) {
   return s.Resolve(contact);
  }
  internal override bool Rejected(object contact) {
   Collider2D collider = contact as Collider2D;
   return collider != null && s.RetiredSource(collider.gameObject);
  }
  /// <summary>
  /// Holds processing while a panel, the inventory, a pause or a scene transition is active, or
  /// while time is effectively stopped.
  /// </summary>
  internal override bool Blocked => s.PanelOpen || s.Inventory.Active || s.Manager.isPaused || s.Manager.IsInSceneTransition || Time.timeScale <= Mathf.Epsilon;
  internal override bool GroundGate(object target) {
   return ((TriggerEnterEvent)target).DelayUpdateGrounded;
  }
  internal override bool Grounded(PlayerSlot player) {
   return player.Hero.cState.onGround;
  }
  internal override bool NativeGrounded(object target) {
   return Hero.Get((TriggerEnterEvent)target)?.cState.onGround ?? false;
  }
  internal override IList Entered(object target) {
   return In.Get((TriggerEnterEvent)target);
  }
  internal override IList Exited(object target) {
   return Out.Get((TriggerEnterEvent)target);
  }
  internal override bool Waiting(object target) {
   return Routine.Get((TriggerEnterEvent)target) != null;
  }
  internal override void Schedule(object target) {
   TriggerEnterEvent trigger = (TriggerEnterEvent)target;
   // Starts the game's own wait coroutine on the trigger through NativeHooks.
   NativeHooks.StartTriggerWait(trigger, trigger, WaitRoutine(trigger));
  }
  internal override void ResetDelay(object target) {
   TriggerEnterEvent trigger = target as TriggerEnterEvent;
   if (trigger != null) Delaying.Set(trigger, false);
  }
  /// <summary>
  /// The finally block clears the routine field, the delay flag and both lists even if
  /// StopCoroutine throws.
  /// </summary>
  internal override void Cancel(object target) {
   TriggerEnterEvent trigger = (TriggerEnterEvent)target;
   if (!trigger) return;
   try {
    Coroutine routine = Routine.Get(trigger);
    if (routine != null) trigger.StopCoroutine(routine);
   } finally {
    Routine.Set(trigger, null);
    Delaying.Set(trigger, false);
    In.Get(trigger)?.Clear();
    Out.Get(trigger)?.Clear();
   }
  }
  private static readonly FieldAccess.InstanceField<TriggerEnterEvent, List<Collider2D>> In = FieldAccess.Instance<TriggerEnterEvent, List<Collider2D>>("enteredWhileInactive");
  private static readonly FieldAccess.InstanceField<TriggerEnterEvent, List<Collider2D>> Out = FieldAccess.Instance<TriggerEnterEvent, List<Collider2D>>("exitedWhileDelayed");
  private static readonly FieldAccess.InstanceField<TriggerEnterEvent, bool> IsActive = FieldAccess.Instance<TriggerEnterEvent, bool>("active");
  private static readonly FieldAccess.InstanceField<TriggerEnterEvent, bool> Delaying = FieldAccess.Instance<TriggerEnterEvent, bool>("isDelayingProcessList");
  private static readonly FieldAccess.InstanceField<TriggerEnterEvent, Coroutine> Routine = FieldAccess.Instance<TriggerEnterEvent, Coroutine>("delayRoutine");
  private static readonly FieldAccess.InstanceField<TriggerEnterEvent, HeroController> Hero = FieldAccess.Instance<TriggerEnterEvent, HeroController>("hc");
  private static readonly Func<TriggerEnterEvent, IEnumerator> WaitRoutine = (Func<TriggerEnterEvent, IEnumerator>)Delegate.CreateDelegate(typeof(Func<TriggerEnterEvent, IEnumerator>), typeof(TriggerEnterEvent).GetMethod("WaitForNotDelayed", BindingFlags.Instance | BindingFlags.NonPublic));
 }
}
/// <summary>
/// Per-player checkpoint contract: Available and Supports are checks, Find returns a point through
/// its out parameter, and Write stores one.
/// </summary>
internal abstract class CheckpointBackend {
 internal abstract bool Available(PlayerSlot p);
 internal abstract bool Find(PlayerSlot p, out Vector3 point);
 internal abstract void Write(PlayerSlot p, Vector3 point);
 internal abstract bool Supports(PlayerSlot p, Vector3 point);
}
}
