/*
 * Tracks which local players' colliders touch each pressure plate or button, keyed by object
 * identity. It presses a switch once for its earliest valid contact, keeps a plate's recorded
 * player pointed at a contact still present, and releases the switch when the last contact goes.
 * Touch handles enter and exit events, and Tick rechecks every tracked switch; given a retry
 * check, Tick also presses pending switches and drops contacts that geometry shows have left.
 * Retire, Disable and Clear drop one player, one switch or everything. Game calls go through a
 * SwitchBackend, by default NativeBackend, and because those calls can change the rows, most steps
 * recheck that a row is still current afterwards.
 */
using UnityEngine;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native {
    internal sealed class PartySwitches {
        private readonly LocalSession s;
        private readonly SwitchBackend backend;
        /// <summary>
        /// Holds the target while PressPending is inside backend.Press, so that ConsumePress can
        /// tell a press made by this class from any other press.
        /// </summary>
        private object permit;
        /// <summary>
        /// Shared counter that stamps every new Cell; a lower Order means an earlier contact, and
        /// that contact wins both the press and the recorded player.
        /// </summary>
        private ulong order;
        /// <summary>
        /// Set only while Clear runs, so that Touch and LiveRow ignore work that arrives during the
        /// teardown.
        /// </summary>
        private bool clearing;
        internal PartySwitches(LocalSession s) : this(s, new PartySwitches.NativeBackend(s)) { }
        internal PartySwitches(LocalSession s, SwitchBackend backend) {
            this.s = s;
            this.backend = backend;
        }
        /// <summary>
        /// Keyed by reference identity, so each game object gets its own row whatever its own
        /// equality does.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<object, PartySwitches.Row> rows = new System.Collections.Generic.Dictionary<object, PartySwitches.Row>(Cyrorix.Silksong.Core.ReferenceComparer<object>.Instance);
        /// <summary>
        /// Exception text from the last failure that was caught, shown by Snapshot.
        /// </summary>
        internal string LastError = "";
        /// <summary>
        /// A player counts only if every session, slot and hero-state check passes; a missing
        /// cState counts as not dead and not respawning.
        /// </summary>
        internal static bool Eligible(LocalSession s, PlayerSlot p) {
            if (s.IsCurrent(p) && p.Requested && p.Ready && p.Connected && !p.Down && !p.Suspended && !p.WaitingForExit) {
                if (s.Transports?.Has(p) != true && p.Error.Length == 0 && p.Data.health > 0 && !s.Rescue.IsGhost(p)) {
                    if (p.Hero.cState?.dead != true) {
                        if (p.Hero.cState?.hazardDeath != true) {
                            return p.Hero.cState?.hazardRespawning != true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Rechecks a stored cell against the current state. An unowned cell stays valid only while
        /// its source still resolves to no player. An owned cell needs the same actor handle, and
        /// that player must still be eligible.
        /// </summary>
        private bool Valid(PartySwitches.Cell cell) {
            if (backend.Rejected(cell.Source)) {
                return false;
            }
            PlayerSlot owner = backend.Owner(cell.Source);
            if (!cell.Owned) {
                return owner == null;
            }
            return owner != null && owner.Handle == cell.Actor && PartySwitches.Eligible(s, owner);
        }
        /// <summary>
        /// Creates the row on first use and seeds it with contacts that already exist, so a switch
        /// that is down before tracking starts is marked Engaged instead of being pressed again.
        /// </summary>
        private PartySwitches.Row Get(object target) {
            PartySwitches.Row row;
            if (rows.TryGetValue(target, out row)) {
                return row;
            }
            // The row is added before seeding, so it is already present in the map while the
            // backend calls below run.
            rows.Add(target, row = new PartySwitches.Row());
            object player = backend.Player(target);
            PlayerSlot owner;
            if (player != null && !backend.Rejected(player)) {
                owner = backend.Owner(player);
                if (owner == null || PartySwitches.Eligible(s, owner)) {
                    // The plate's recorded player becomes a synthetic cell keyed by that object.
                    // It takes the lowest Order, so it stays first until a real contact from the
                    // same source replaces it.
                    row.Contacts.Add(player, new PartySwitches.Cell(player, owner, true, ++order));
                }
            }
            foreach ((object source, object contact) in backend.Existing(target)) {
                if (!backend.Rejected(source) && backend.ContactAlive(contact)) {
                    PlayerSlot slot = backend.Owner(source);
                    if (slot != null && PartySwitches.Eligible(s, slot)) {
                        // Indexer assignment, so an existing contact overwrites a seeded cell with
                        // the same key.
                        row.Contacts[contact] = new PartySwitches.Cell(source, slot, false, ++order);
                    }
                }
            }
            row.Engaged = row.Contacts.Count > 0;
            return row;
        }
        /// <summary>
        /// Drops cells whose contact is gone or whose owner is no longer valid. With a
        /// geometryTarget, it also drops real (non-synthetic) cells the backend finds definitely
        /// separated, but only while the row is live. Each removal first checks that the cell is
        /// still the one read, since backend calls may change the dictionary.
        /// </summary>
        private void Prune(PartySwitches.Row row, object geometryTarget = null) { foreach (var kv in System.Linq.Enumerable.ToArray(row.Contacts)) { if (!backend.ContactAlive(kv.Key) || !Valid(kv.Value)) { if (row.Contacts.TryGetValue(kv.Key, out PartySwitches.Cell now) && now == kv.Value) row.Contacts.Remove(kv.Key); continue; } if (geometryTarget == null || kv.Value.Synthetic) continue; try { if (backend.DefinitelySeparated(geometryTarget, kv.Key) && LiveRow(geometryTarget, row) && row.Contacts.TryGetValue(kv.Key, out PartySwitches.Cell value) && value == kv.Value) row.Contacts.Remove(kv.Key); } catch (System.Exception ex) { LastError = ex.ToString(); } } }
        /// <summary>
        /// When the plate's recorded player is no longer among the contacts, it is pointed at the
        /// source of the lowest-Order cell. For example, with cells of Order 3 and 7 it takes the
        /// source of the Order 3 cell; with no cells it is set to null.
        /// </summary>
        private void Mirror(object target, PartySwitches.Row row) { if (!OwnRow(target, row) || !row.Engaged || !backend.Alive(target)) return; object old = backend.Player(target); if (!OwnRow(target, row) || !row.Engaged || old != null && System.Linq.Enumerable.Any(row.Contacts.Values, (c) => c.Source == old)) return; PartySwitches.Cell first = null; foreach (PartySwitches.Cell c in row.Contacts.Values) { if (first == null || c.Order < first.Order) first = c; } backend.Player(target, first?.Source); }
        /// <summary>
        /// Returns true once for the target being pressed and clears the permit, so a repeated
        /// check in the same press fails.
        /// </summary>
        internal bool ConsumePress(object target) { if (permit != target) return false; permit = null; return true; }
        /// <summary>
        /// True only if p has a live, still-valid owned contact on an engaged row. The row and the
        /// cell are re-read after each backend call.
        /// </summary>
        internal bool Contains(object target, PlayerSlot p) { if (!rows.TryGetValue(target, out PartySwitches.Row row) || !row.Engaged || !LiveRow(target, row)) return false; foreach (var kv in System.Linq.Enumerable.ToArray(row.Contacts)) { PartySwitches.Cell c = kv.Value; if (c.Owned && c.Actor == p.Handle && backend.ContactAlive(kv.Key) && Valid(c) && LiveRow(target, row) && row.Engaged && row.Contacts.TryGetValue(kv.Key, out PartySwitches.Cell now) && now == c && c.Actor == p.Handle) return true; } return false; }
        /// <summary>
        /// Handles a collider entering (exit false) or leaving a switch. Once the session stops
        /// accepting new work, only exits on rows that are already tracked get through.
        /// </summary>
        internal void Touch(object target, object source, object contact, bool exit) {
            if (clearing || !s.AcceptsNewWork && (!exit || !rows.ContainsKey(target)) || !backend.Alive(target) || !backend.Enabled(target)) return;
            PartySwitches.Row row = Get(target);
            // before is counted ahead of Prune, so a row that Prune empties is still released
            // below.
            int before = row.Contacts.Count; Prune(row); if (!OwnRow(target, row) || !exit && !s.AcceptsNewWork) return;
            // The switch is marked pressed but nobody valid remains on it, so it has to be
            // released before this touch can press it again.
            bool everyRelease = row.Engaged && row.Contacts.Count == 0;
            // A real touch from a source replaces any synthetic cell seeded from that same source.
            foreach (var kv in System.Linq.Enumerable.ToArray(row.Contacts)) if (kv.Value.Synthetic && kv.Value.Source == source) row.Contacts.Remove(kv.Key);
            if (exit) { row.Contacts.Remove(contact); Mirror(target, row); if (before > 0 && row.Contacts.Count == 0) Release(target, row); return; }
            // A rejected source or dead contact adds nothing; the row is only resynced and
            // released if it is now empty.
            if (backend.Rejected(source) || !backend.ContactAlive(contact)) { Mirror(target, row); if (before > 0 && row.Contacts.Count == 0) Release(target, row); return; }
            PlayerSlot player = backend.Owner(source);
            if (player != null && !Eligible(s, player)) { Mirror(target, row); if (before > 0 && row.Contacts.Count == 0) Release(target, row); return; }
            if (everyRelease) {
                // After the release, the touch is revalidated and goes on only if the source still
                // resolves to the same handle (null counts as matching null) and that player is
                // still eligible.
                ActorHandle? released = player?.Handle; Release(target, row);
                if (!LiveRow(target, row) || backend.Rejected(source) || !backend.ContactAlive(contact)) return;
                player = backend.Owner(source);
                if (player?.Handle != released || player != null && !Eligible(s, player)) return;
            }
            if (!LiveRow(target, row)) return;
            // A repeated enter for the same contact keeps its original cell and Order.
            if (!row.Contacts.ContainsKey(contact)) row.Contacts.Add(contact, new Cell(source, player, false, ++order));
            if (row.Engaged) Mirror(target, row); else PressPending(target, row);
        }
        /// <summary>
        /// True while this exact Row object is still the map entry for the target and has not been
        /// marked removed.
        /// </summary>
        private bool OwnRow(object target, PartySwitches.Row row) => !row.Removed && rows.TryGetValue(target, out PartySwitches.Row now) && now == row;
        /// <summary>
        /// The session and ownership checks are repeated after the backend calls, so a change made
        /// during those calls is caught.
        /// </summary>
        private bool LiveRow(object target, PartySwitches.Row row) => s.AcceptsNewWork && !clearing && OwnRow(target, row) && backend.Alive(target) && backend.Enabled(target) && s.AcceptsNewWork && !clearing && OwnRow(target, row);
        /// <summary>
        /// Presses the switch for its earliest contact, inside the native context of that contact's
        /// owner. Acquiring blocks a nested press while this one runs; retry, when given, must pass
        /// both before and inside the context.
        /// </summary>
        private void PressPending(object target, PartySwitches.Row row, System.Func<LocalSession, bool> retry = null) {
            if (row.Engaged || row.Acquiring || !LiveRow(target, row) || retry != null && !retry(s)) return;
            Prune(row); object contact = null; PartySwitches.Cell cell = null;
            foreach (var kv in row.Contacts) { if (cell == null || kv.Value.Order < cell.Order) { contact = kv.Key; cell = kv.Value; } }
            if (cell == null || contact == null) return;
            PlayerSlot owner = backend.Owner(cell.Source); row.Acquiring = true;
            try {
                // An unowned cell runs with a default lease and enters no context.
                using (NativeContext.Lease lease = owner != null ? s.Context.Enter(owner, false) : default(NativeContext.Lease)) {
                    if ((retry == null || retry(s)) && LiveRow(target, row) && !row.Engaged && row.Contacts.TryGetValue(contact, out var same) && same == cell && backend.ContactAlive(contact) && Valid(cell) && LiveRow(target, row) && !row.Engaged && row.Contacts.TryGetValue(contact, out var stable) && stable == cell)
                        if (owner == null ? !cell.Owned : cell.Owned && owner.Handle == cell.Actor && s.Context.Current == owner && s.Context.CurrentIdentity && !s.Context.IsTargetSelection) {
                            // Engaged is set before the press, so a touch re-entering during
                            // backend.Press only mirrors. The earlier permit is restored
                            // afterwards, so nested presses keep their own permit.
                            row.Engaged = true; row.Acquiring = false; object p = permit; permit = target;
                            try { backend.Press(target, cell.Source); } finally { permit = p; }
                        }
                }
            } catch (System.Exception ex) {
                LastError = ex.ToString();
                // The cell that failed is dropped; if no contacts remain, the switch is disabled
                // instead of released, and any cleanup error is added to LastError before the
                // original exception is rethrown.
                if (row.Contacts.TryGetValue(contact, out var current) && current == cell) row.Contacts.Remove(contact);
                Mirror(target, row);
                if (row.Contacts.Count == 0) try { Release(target, row, true); } catch (System.Exception cleanup) { LastError += "\nCleanup: " + cleanup; }
                throw;
            } finally { row.Acquiring = false; }
            if (!LiveRow(target, row)) return;
            // If the checks inside failed, Engaged stays false, so the Release below does nothing.
            Prune(row, null); Mirror(target, row);
            if (row.Contacts.Count == 0) Release(target, row);
        }
        /// <summary>
        /// Acts only on an engaged, empty, tracked switch. It clears Engaged and the recorded
        /// player first, then checks again, because setting the player can re-enter this class; a
        /// disable resets the switch instead of releasing it.
        /// </summary>
        private void Release(object target, PartySwitches.Row row, bool disable = false) { if (row.Removed || !row.Engaged || row.Contacts.Count != 0 || !backend.Alive(target)) return; row.Engaged = false; backend.Player(target, null); if (row.Removed || row.Engaged || row.Contacts.Count != 0) return; if (disable) backend.Disable(target); else backend.Release(target); }
        internal void Tick() { Tick(null); }
        /// <summary>
        /// Works on a copy of the map, so rows can be removed during the loop; an exception in one
        /// row is recorded and the loop moves on to the next.
        /// </summary>
        internal void Tick(System.Func<LocalSession, bool> retry) {
            var rowValues = System.Linq.Enumerable.ToArray(rows);
            for (int ri = 0; ri < rowValues.Length; ri++) { var kv = rowValues[ri]; try {
                PartySwitches.Row row = kv.Value; if (!OwnRow(kv.Key, row)) continue;
                // A destroyed target has its row dropped without any backend call on it.
                if (!backend.Alive(kv.Key)) { rows.Remove(kv.Key); row.Removed = true; continue; }
                if (!backend.Enabled(kv.Key)) { Disable(kv.Key); continue; }
                // The geometry check runs only on rows that had contacts and only when retry
                // passes.
                int before = row.Contacts.Count; Prune(row, before > 0 && retry != null && retry(s) ? kv.Key : null); if (!OwnRow(kv.Key, row)) continue;
                Mirror(kv.Key, row);
                if (before > 0 && row.Contacts.Count == 0) Release(kv.Key, row);
                else if (retry != null && row.Contacts.Count > 0 && !row.Engaged) PressPending(kv.Key, row, retry);
            } catch (System.Exception ex) { LastError = ex.ToString(); } }
        }
        /// <summary>
        /// Drops every owned cell of the player from all rows, then resyncs each row and releases
        /// any it emptied.
        /// </summary>
        internal void Retire(PlayerSlot p) {
            var rowValues = System.Linq.Enumerable.ToArray(rows);
            for (int ri = 0; ri < rowValues.Length; ri++) { var kv = rowValues[ri]; try {
                PartySwitches.Row row = kv.Value; int before = row.Contacts.Count;
                foreach (var c in System.Linq.Enumerable.ToArray(row.Contacts)) if (c.Value.Owned && c.Value.Actor == p.Handle) row.Contacts.Remove(c.Key);
                Mirror(kv.Key, row);
                if (before > 0 && row.Contacts.Count == 0) Release(kv.Key, row);
            } catch (System.Exception ex) { LastError = ex.ToString(); } }
        }
        /// <summary>
        /// Forgets the row first and marks it removed, so pending work on it stops, then resets a
        /// target that still exists.
        /// </summary>
        internal void Disable(object target) { if (!rows.TryGetValue(target, out PartySwitches.Row row)) return; rows.Remove(target); row.Removed = true; row.Engaged = false; row.Contacts.Clear(); if (!backend.Alive(target)) return; backend.Player(target, null); backend.Disable(target); }
        internal void Clear() { if (clearing) return; clearing = true; try {
            // The map is emptied before cleanup, so calls made during it find no rows.
            var old = System.Linq.Enumerable.ToArray(rows); rows.Clear();
            var oldItems = System.Linq.Enumerable.ToArray(old);
            for (int i = 0; i < oldItems.Length; i++) { var kv = oldItems[i]; try {
                bool press = kv.Value.Engaged;
                kv.Value.Removed = true; kv.Value.Engaged = false; kv.Value.Contacts.Clear();
                // Every live target loses its recorded player, but only switches that were engaged
                // are disabled.
                if (backend.Alive(kv.Key)) { backend.Player(kv.Key, null); if (press) backend.Disable(kv.Key); }
            } catch (System.Exception ex) { LastError = ex.ToString(); } }
        } finally { clearing = false; } }
        /// <summary>
        /// Debug view of the row count, the total contact count and the last error.
        /// </summary>
        internal object Snapshot() { return new { rows = rows.Count, contacts = System.Linq.Enumerable.Sum(rows.Values, (r) => r.Contacts.Count), error = LastError }; }
        /// <summary>
        /// One contact on a switch. Actor is the default handle when no player owns the source;
        /// Synthetic marks a cell seeded from the plate's recorded player.
        /// </summary>
        private sealed class Cell {
            internal readonly object Source;
            internal readonly ActorHandle Actor;
            internal readonly bool Owned;
             internal readonly bool Synthetic;
            internal readonly ulong Order;
            internal Cell(object source, PlayerSlot actor, bool synthetic, ulong order) { Source = source; Actor = actor?.Handle ?? default(ActorHandle); Owned = actor != null; Synthetic = synthetic; Order = order; }
        }
        /// <summary>
        /// Engaged means this class treats the switch as pressed; Acquiring is true only while
        /// PressPending is running.
        /// </summary>
        private sealed class Row {
            internal readonly System.Collections.Generic.Dictionary<object, PartySwitches.Cell> Contacts = new System.Collections.Generic.Dictionary<object, PartySwitches.Cell>(Cyrorix.Silksong.Core.ReferenceComparer<object>.Instance);
            internal bool Removed;
            internal bool Engaged;
            internal bool Acquiring;
        }
        /// <summary>
        /// Drives PressurePlateBase and SimpleButton through private members reached by reflection.
        /// Plates record a player GameObject and buttons do not.
        /// </summary>
        private sealed class NativeBackend : SwitchBackend {
            private static readonly FieldAccess.InstanceField<PressurePlateBase, GameObject> NativePlayer = FieldAccess.Instance<PressurePlateBase, GameObject>("player");
            /// <summary>
            /// Delegates to private methods, created once and called with the instance as their
            /// first argument.
            /// </summary>
            private static readonly System.Action<PressurePlateBase, GameObject> TouchStart = (System.Action<PressurePlateBase, GameObject>)System.Delegate.CreateDelegate(typeof(System.Action<PressurePlateBase, GameObject>), typeof(PressurePlateBase).GetMethod("OnTouchStart", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic));
            private static readonly System.Action<SimpleButton, bool> SetButton = (System.Action<SimpleButton, bool>)System.Delegate.CreateDelegate(typeof(System.Action<SimpleButton, bool>), typeof(SimpleButton).GetMethod("SetDepressed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic));
            private static readonly FieldAccess.InstanceField<SimpleButton, TriggerEnterEvent> ButtonTrigger = FieldAccess.Instance<SimpleButton, TriggerEnterEvent>("trigger");
            private static readonly FieldAccess.InstanceField<SimpleButton, bool> ButtonDown = FieldAccess.Instance<SimpleButton, bool>("isDepressed");
            private static readonly FieldAccess.InstanceField<SimpleButton, bool> ButtonLocked = FieldAccess.Instance<SimpleButton, bool>("isLocked");
            private static readonly FieldAccess.InstanceField<SimpleButton, Coroutine> ButtonAnimation = FieldAccess.Instance<SimpleButton, Coroutine>("animatePosRoutine");
            private static readonly FieldAccess.InstanceField<SimpleButton, Transform> ButtonArt = FieldAccess.Instance<SimpleButton, Transform>("art");
            private static readonly FieldAccess.InstanceField<SimpleButton, Vector2> ButtonInitial = FieldAccess.Instance<SimpleButton, Vector2>("initialArtPos");
            private static readonly FieldAccess.InstanceField<SimpleButton, Vector2> ButtonOffset = FieldAccess.Instance<SimpleButton, Vector2>("artOffset");
            private readonly LocalSession s;
            private bool checkingSensors;
            private readonly System.Collections.Generic.List<Collider2D> sensors = new System.Collections.Generic.List<Collider2D>();
            internal NativeBackend(LocalSession s) { this.s = s; }
            /// <summary>
            /// Only for a button whose trigger has no Rigidbody2D. Each active sensor must be a
            /// plain trigger, be neither the contact nor touching it, and be judged separated by
            /// PartyPlatforms.Separated. It returns true only if at least one sensor was checked.
            /// The flag blocks nested checks and the shared list is cleared afterwards.
            /// </summary>
            internal override bool DefinitelySeparated(object target, object contact) { if (!checkingSensors && target is SimpleButton && contact is Collider2D collider && ContactAlive(collider)) { TriggerEnterEvent start = ButtonTrigger.Get((SimpleButton)target); if (start != null && start.isActiveAndEnabled && start.GetComponent<Rigidbody2D>() == null) { checkingSensors = true; try { start.GetComponents(sensors); bool found = false; foreach (Collider2D sensor in sensors) { if (!sensor || !sensor.enabled || !sensor.gameObject.activeInHierarchy) continue; if (!sensor.isTrigger || sensor.attachedRigidbody || sensor == collider || collider.IsTouching(sensor)) return false; ColliderDistance2D hit = collider.Distance(sensor); if (!PartyPlatforms.Separated(false, hit.isValid, hit.distance, Physics2D.defaultContactOffset)) return false; found = true; } return found; } finally { sensors.Clear(); checkingSensors = false; } } } return false; }
            /// <summary>
            /// Unity's bool conversion makes a destroyed object count as not alive.
            /// </summary>
            internal override bool Alive(object target) { return target is Object o && o; }
            internal override bool Enabled(object target) { return target is Behaviour b && b && b.isActiveAndEnabled; }
            /// <summary>
            /// Yields at most one pair, the primary hero's GameObject and collider, and only for a
            /// depressed button whose trigger colliders touch that collider.
            /// </summary>
            internal override System.Collections.Generic.IEnumerable<(object, object)> Existing(object target) {
                if (!(target is SimpleButton button) || !button.IsDepressed || !s.Primary.Hero) yield break;
                TriggerEnterEvent trigger = ButtonTrigger.Get(button);
                Collider2D wake = s.Primary.Hero.GetComponent<Collider2D>();
                if (!trigger || !wake) yield break;
                foreach (Collider2D c in trigger.GetComponents<Collider2D>()) if (c && wake.IsTouching(c)) { yield return (wake.gameObject, wake); yield break; }
            }
            internal override bool ContactAlive(object contact) {
                if (!(contact is Collider2D c)) {
                    if (contact is GameObject g) { return g && g.activeInHierarchy; } return false;
                } return c && c.enabled && c.gameObject.activeInHierarchy;
            }
            internal override PlayerSlot Owner(object source) { return s.Resolve(source); }
            /// <summary>
            /// A non-GameObject or destroyed source is rejected. An unresolved one is rejected only
            /// if the session lists it as retired; a resolved one must be on layer 9 under its own
            /// slot's HeroController.
            /// </summary>
            internal override bool Rejected(object source) {
                if (!(source is GameObject g) || !g) return true;
                PlayerSlot p = s.Resolve(g);
                if (p == null) { return s.RetiredSource(g); } return g.layer != 9 || g.GetComponentInParent<HeroController>() != p.Hero;
            }
            /// <summary>
            /// Buttons have no recorded player, so reading gives null and writing does nothing.
            /// </summary>
            internal override object Player(object target) { if (target is PressurePlateBase p) return NativePlayer.Get(p); return null; }
            internal override void Player(object target, object source) { if (target is PressurePlateBase p) NativePlayer.Set(p, (GameObject)source); }
            /// <summary>
            /// A plate runs its own touch start with the source; a button is set depressed.
            /// </summary>
            internal override void Press(object target, object source) { if (target is PressurePlateBase p) TouchStart(p, (GameObject)source); else SetButton((SimpleButton)target, true); }
            /// <summary>
            /// Only buttons are released; plates are not changed here.
            /// </summary>
            internal override void Release(object target) { if (target is SimpleButton b) SetButton(b, false); }
            /// <summary>
            /// Acts only on a depressed button. The finally block resets the state even if stopping
            /// the animation throws: the art returns to its initial position, plus the offset when
            /// locked, and DepressedChange(false) fires only when the button is unlocked.
            /// </summary>
            internal override void Disable(object target) { if (!(target is SimpleButton b) || !ButtonDown.Get(b)) return; Coroutine animation = ButtonAnimation.Get(b); try { if (animation != null) ((MonoBehaviour)b).StopCoroutine(animation); } finally { ButtonAnimation.Set(b, null); ButtonDown.Set(b, false); Transform art = ButtonArt.Get(b); bool locked = ButtonLocked.Get(b); if (art) { Vector2 at = ButtonInitial.Get(b) + (locked ? ButtonOffset.Get(b) : Vector2.zero); Extensions.SetLocalPosition2D(art, at); } if (!locked) b.DepressedChange?.Invoke(false); } }
        }
    }
}
