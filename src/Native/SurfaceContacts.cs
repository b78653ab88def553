/*
 * Keeps a separate copy of the game's single-hero water-region and conveyor-zone contact fields
 * for each player slot, so that several players can touch the same surfaces. Before a water
 * handler runs for a player, Enter saves the live fields into the cell that is currently applied
 * and writes that player's cell into the region. The returned lease copies the result back and
 * restores the earlier cell, and Mirror then updates the region's entry in the game's static
 * inside list. Conveyors track contacts per player handle, with a sequence stamp for each entry,
 * and ApplyConveyor applies the live zone the player entered most recently. DisableWater,
 * DisableConveyor, Retire and Clear drop the state when regions, zones or players go away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    internal sealed class SurfaceContacts
    {
        /// <summary>
        /// Get/Set accessors for the region's private hero fields; swapping a player's state in or
        /// out is done by setting these two values.
        /// </summary>
        private static readonly FieldAccess.InstanceField<SurfaceWaterRegion, Collider2D> WaterCollider =
            FieldAccess.Instance<SurfaceWaterRegion, Collider2D>("heroColliderInside");
        private static readonly FieldAccess.InstanceField<SurfaceWaterRegion, bool> WaterInside =
            FieldAccess.Instance<SurfaceWaterRegion, bool>("isHeroInside");
        /// <summary>
        /// The region type's static list of regions the hero is inside. Mirror and DisableWater
        /// keep a region in it only while a current player is inside.
        /// </summary>
        private static readonly FieldAccess.StaticField<UniqueList<SurfaceWaterRegion>> NativeRegions =
            FieldAccess.Static<UniqueList<SurfaceWaterRegion>>(typeof(SurfaceWaterRegion), "_insideRegions");
        private static readonly FieldAccess.InstanceField<ConveyorZone, bool> ConveyorActive =
            FieldAccess.Instance<ConveyorZone, bool>("activated");
        private static readonly FieldAccess.InstanceField<ConveyorZone, bool> ConveyorEntered =
            FieldAccess.Instance<ConveyorZone, bool>("hasEntered");
        private static readonly FieldAccess.InstanceField<ConveyorZone, HeroController> ConveyorHero =
            FieldAccess.Instance<ConveyorZone, HeroController>("hc");
        /// <summary>
        /// Handlers called with the region as their first argument, so one delegate serves every
        /// region. Each is invoked inside a lease, so it reads and writes the fields of the player
        /// whose cell is applied.
        /// </summary>
        private static readonly Action<SurfaceWaterRegion, HeroController> EnterNative =
            FieldAccess.OpenMethod<Action<SurfaceWaterRegion, HeroController>>(typeof(SurfaceWaterRegion),
                "DoTriggerEnterFinishedEnterScene", typeof(HeroController));
        private static readonly Action<SurfaceWaterRegion, HeroController> ExitNative =
            (Action<SurfaceWaterRegion, HeroController>)Delegate.CreateDelegate(typeof(Action<SurfaceWaterRegion, HeroController>),
                typeof(SurfaceWaterRegion).GetMethod("DoSplashHeroOut", BindingFlags.Instance | BindingFlags.NonPublic));
        private static readonly Func<SurfaceWaterRegion, HeroWaterController, HeroController, bool> ReentryNative =
            (Func<SurfaceWaterRegion, HeroWaterController, HeroController, bool>)Delegate.CreateDelegate(
                typeof(Func<SurfaceWaterRegion, HeroWaterController, HeroController, bool>),
                typeof(SurfaceWaterRegion).GetMethod("TryReentryInternal", BindingFlags.Instance | BindingFlags.NonPublic));
        private readonly LocalSession s;
        private readonly SurfaceWaterBackend waterBackend;
        private readonly SurfaceConveyorBackend conveyorBackend;
        /// <summary>
        /// Regions partway through DisableWater. Contact, Reenter and InsideCount skip them, so
        /// handlers that run during cleanup neither recreate rows nor count the region.
        /// </summary>
        private readonly HashSet<SurfaceWaterRegion> disabling = new HashSet<SurfaceWaterRegion>(ReferenceComparer<SurfaceWaterRegion>.Instance);
        private readonly Dictionary<SurfaceWaterRegion, WaterRow> waters = new Dictionary<SurfaceWaterRegion, WaterRow>(ReferenceComparer<SurfaceWaterRegion>.Instance);
        private readonly Dictionary<ConveyorZone, ConveyorRow> conveyors = new Dictionary<ConveyorZone, ConveyorRow>(ReferenceComparer<ConveyorZone>.Instance);
        /// <summary>
        /// Counter stamped into ConveyorRow.Order on each fresh entry. It is pre-incremented, so
        /// stamps start at 1, a larger stamp means a later entry, and 0 means the slot never
        /// entered.
        /// </summary>
        private ulong sequence;
        /// <summary>
        /// Nesting depth of Clear. While it is above zero, Contact, ContactConveyor and CanReenter
        /// refuse work, so callbacks fired during cleanup cannot add new state.
        /// </summary>
        private int clearing;
        /// <summary>
        /// One player's copy of a region's fields. Revision is bumped whenever the cell is reset,
        /// which lets a lease tell that its cell was reused. Entry counts first contacts, so a
        /// deferred scene-entry handler can detect a newer entry. Contacts holds collider ids, so
        /// overlapping colliders enter only once and exit only on the last one.
        /// </summary>
        private sealed class WaterCell
        {
            internal ActorHandle Handle;
            internal Collider2D Collider;
            internal bool Inside;
            internal long Revision, Entry;
            internal readonly HashSet<int> Contacts = new HashSet<int>();
        }
        /// <summary>
        /// Cells are indexed by slot index. Current is the slot whose cell is written into the
        /// region right now. The value -1 means none is, and the live fields then count as slot
        /// 0's.
        /// </summary>
        private sealed class WaterRow
        {
            internal readonly WaterCell[] Cells = Enumerable.Range(0, 8)
                .Select(_ => new WaterCell()).ToArray();
            internal int Current = -1;
        }
        private sealed class ConveyorRow
        {
            internal readonly ContactOccupancy Contacts;
            /// <summary>
            /// Per slot index, the sequence stamp of that slot's latest entry into this zone.
            /// </summary>
            internal readonly ulong[] Order = new ulong[8];
            internal ConveyorRow(IActorLifetime life) { Contacts = new ContactOccupancy(life); }
        }

        internal SurfaceContacts(LocalSession s, SurfaceWaterBackend waterBackend = null)
            : this(s, waterBackend, null)
        {
        }

        /// <summary>
        /// Null backends fall back to ones that act on the live game objects.
        /// </summary>
        internal SurfaceContacts(
            LocalSession s,
            SurfaceWaterBackend waterBackend,
            SurfaceConveyorBackend conveyorBackend)
        {
            this.s = s;
            this.waterBackend = waterBackend ?? new NativeWaterBackend(s);
            this.conveyorBackend = conveyorBackend ?? new NativeConveyorBackend(s);
        }

        /// <summary>
        /// Creates the row lazily. On creation, cell 0 takes the primary player's handle and adopts
        /// the fields the region already holds, including the collider's id as a contact, so state
        /// set before tracking began is kept.
        /// </summary>
        private WaterRow Row(SurfaceWaterRegion region)
        {
            WaterRow row;
            if (waters.TryGetValue(region, out row)) return row;
            row = new WaterRow();
            row.Cells[0].Handle = s.Primary.Handle;
            row.Cells[0].Collider = WaterCollider.Get(region);
            row.Cells[0].Inside = WaterInside.Get(region);
            if ((object)row.Cells[0].Collider != null)
                row.Cells[0].Contacts.Add(waterBackend.Id(row.Cells[0].Collider));
            waters.Add(region, row);
            return row;
        }
        /// <summary>
        /// If the cell belongs to another handle, for example after a new player takes the slot, it
        /// is reset first. The revision bump makes any lease taken for the old handle discard its
        /// capture.
        /// </summary>
        private WaterCell Cell(WaterRow row, PlayerSlot p)
        {
            var c = row.Cells[p.Index];
            if (c.Handle != p.Handle) { c.Revision++; c.Handle = p.Handle; c.Collider = null;
                c.Inside = false; c.Contacts.Clear(); }
            return c;
        }
        private static void Capture(SurfaceWaterRegion region, WaterCell cc)
        { cc.Collider = WaterCollider.Get(region); cc.Inside = WaterInside.Get(region); }
        private static void Apply(SurfaceWaterRegion region, WaterCell cc)
        { WaterCollider.Set(region, cc.Collider); WaterInside.Set(region, cc.Inside); }
        private sealed class WaterLease : IDisposable
        {
            private readonly SurfaceContacts owner;
            private readonly SurfaceWaterRegion region;
            private readonly WaterRow row;
            private readonly int previous, index;
            private readonly ActorHandle handle;
            private readonly long revision;
            private bool disposed;
            internal WaterLease(SurfaceContacts owner, SurfaceWaterRegion region, WaterRow row,
                int previous, int index, ActorHandle handle, long revision)
            { this.owner = owner; this.region = region; this.row = row; this.previous = previous;
                this.index = index; this.handle = handle; this.revision = revision; }
            public void Dispose()
            {
                // Guarded so that disposing twice cannot restore the previous cell a second time.
                if (disposed) return; disposed = true;
                // The row counts as valid only if the map still holds this exact row;
                // DisableWater, Clear or a rebuild may have removed or replaced it while the
                // handler ran.
                WaterRow currentRow; bool rowValid = owner.waters.TryGetValue(region, out currentRow) && ReferenceEquals(currentRow, row);
                var active = row.Cells[index];
                // The handler's result is written back only if the cell still has the same handle
                // and revision and the handle is current. Otherwise the written fields are
                // dropped.
                if (rowValid && active.Handle == handle && active.Revision == revision && owner.s.Registry.IsCurrent(handle)) Capture(region, active);
                row.Current = previous;
                // Example: slot 0 is applied and slot 2 enters. Enter saves the fields into cell 0
                // and applies cell 2. Dispose captures into cell 2, sets Current back to 0,
                // reapplies cell 0 and refreshes membership. If the row was replaced, the
                // replacement's current cell is applied; with no row at all, the fields are
                // cleared.
                if (rowValid) { Apply(region, row.Cells[previous < 0 ? 0 : previous]); owner.Mirror(region, row); }
                else if (currentRow != null) { Apply(region, currentRow.Cells[currentRow.Current < 0 ? 0 : currentRow.Current]); owner.Mirror(region, currentRow); }
                else { WaterInside.Set(region, false); WaterCollider.Set(region, null); }
            }
        }
        private sealed class NativeWaterBackend : SurfaceWaterBackend
        {
            private readonly LocalSession s;
            internal NativeWaterBackend(LocalSession s) { this.s = s; }
            /// <summary>
            /// Unity's bool conversion is false for destroyed objects.
            /// </summary>
            internal override bool Alive(SurfaceWaterRegion region) { return region; }
            internal override int Id(Collider2D collider) { return collider.GetInstanceID(); }
            internal override void Enter(SurfaceWaterRegion region, HeroController hero)
            {
                var p = s.Resolve(hero);
                if (p != null) s.Surfaces.EnterNativeWater(region, p);
            }
            internal override void Exit(SurfaceWaterRegion region, HeroController hero)
            {
                // The splash-out handler runs only while the session is bound to the game's
                // current manager, no scene transition is running and the camera, region and hero
                // exist. Otherwise only the inside flag is cleared, so the applied cell records
                // the player as outside.
                if (!s.Bound || !s.Manager || !ReferenceEquals(s.Manager, GameManager.UnsafeInstance)
                    || s.Manager.IsInSceneTransition || !GameCameras.SilentInstance || !region || !hero)
                {
                    if (region) WaterInside.Set(region, false);
                    return;
                }
                ExitNative(region, hero);
            }
            internal override bool Reenter(SurfaceWaterRegion region, HeroWaterController controller, HeroController hero)
            {
                return ReentryNative(region, controller, hero);
            }
            internal override void Membership(SurfaceWaterRegion region, bool inside)
            {
                if (inside) SurfaceContacts.NativeRegions.Get().Add(region);
                else SurfaceContacts.NativeRegions.Get().Remove(region);
            }
            internal override IEnumerable<SurfaceWaterRegion> NativeRegions()
            {
                return SurfaceContacts.NativeRegions.Get().List;
            }
            /// <summary>
            /// Exits water through the hero's own controller, but only once the room is ready and
            /// the hero is not transitioning.
            /// </summary>
            internal override void Disable(PlayerSlot p)
            {
                var controller = p.Hero.GetComponent<HeroWaterController>();
                if (controller && s.RoomReady && !p.Hero.cState.transitioning) controller.ExitWaterRegion();
            }
        }
        private sealed class NativeConveyorBackend : SurfaceConveyorBackend
        {
            private readonly LocalSession s;
            internal NativeConveyorBackend(LocalSession s) { this.s = s; }
            internal override bool Alive(ConveyorZone zone) { return zone; }
            internal override bool CanApply(PlayerSlot p) { return p.Hero; }
            /// <summary>
            /// If the zone already records the primary hero as entered, returns the id of that
            /// hero's collider, so a new row starts with the primary inside.
            /// </summary>
            internal override int? Adopt(ConveyorZone zone)
            {
                if (ConveyorEntered.Get(zone) && ConveyorHero.Get(zone) == s.Primary.Hero)
                {
                    var collider = s.Primary.Hero.GetComponent<Collider2D>();
                    if (collider) return collider.GetInstanceID();
                }
                return null;
            }
            internal override void Forget(ConveyorZone zone) { ConveyorEntered.Set(zone, false); }
            /// <summary>
            /// Stops conveyor motion and clears both flags first, so only one zone ever drives the
            /// hero. A vertical zone then starts vertical movement at its speed; any other zone
            /// sets horizontal speed. A null zone leaves the hero off conveyors.
            /// </summary>
            internal override void Apply(PlayerSlot p, ConveyorZone latest)
            {
                if (!p.Hero) return;
                var movement = p.Hero.GetComponent<ConveyorMovementHero>();
                if (movement) movement.StopConveyorMove();
                p.Hero.cState.inConveyorZone = false;
                p.Hero.cState.onConveyorV = false;
                if (!latest) return;
                if (latest.vertical)
                {
                    if (movement) movement.StartConveyorMove(0f, latest.speed);
                    p.Hero.cState.onConveyorV = true;
                    return;
                }
                p.Hero.SetConveyorSpeed(latest.speed);
                p.Hero.cState.inConveyorZone = true;
            }
        }
        /// <summary>
        /// The saved cell is the one currently applied, or slot 0's when none is. Each lease
        /// remembers its own previous index, so nested Enter calls unwind in reverse order.
        /// </summary>
        private WaterLease Enter(SurfaceWaterRegion region, WaterRow row, PlayerSlot p)
        {
            var previous = row.Current; Capture(region, row.Cells[previous < 0 ? 0 : previous]);
            var cell = Cell(row, p); row.Current = p.Index; Apply(region, cell);
            return new WaterLease(this, region, row, previous, p.Index, cell.Handle, cell.Revision);
        }
        /// <summary>
        /// For the applied slot, or slot 0 when none is applied, the live field is read, because
        /// that cell's copy is only refreshed when it is swapped out.
        /// </summary>
        private static bool Inside(SurfaceWaterRegion region, WaterRow row, int index)
        {
            return row.Current == index || (row.Current < 0 && index == 0) ? WaterInside.Get(region) : row.Cells[index].Inside;
        }
        /// <summary>
        /// The region stays in the static list while any slot is inside with a current handle.
        /// </summary>
        private void Mirror(SurfaceWaterRegion region, WaterRow row)
        {
            bool inside = false;
            for (int i = 0; i < 8; i++)
                if (Inside(region, row, i) && s.Registry.IsCurrent(row.Cells[i].Handle)) { inside = true; break; }
            waterBackend.Membership(region, inside);
        }
        /// <summary>
        /// Returns true only for colliders with no slot that don't come from a retired source, and
        /// for slot colliders not on layer 9. Every other path returns false after handling the
        /// contact here.
        /// </summary>
        internal bool WaterContact(SurfaceWaterRegion region, Collider2D collider, bool exit)
        {
            var p = s.Resolve(collider);
            if (p == null) return !s.RetiredSource(collider ? collider.gameObject : null);
            if (collider.gameObject.layer != 9) return true;
            // A resolved player's collider counts only when it sits on the hero's own game object.
            if (!ReferenceEquals(collider.gameObject, p.Hero.gameObject)) return false;
            bool entryReady = p.Ready && !p.Down && !p.Suspended && !s.Rescue.IsGhost(p)
                && p.Hero.isHeroInPosition && !p.Hero.cState.hazardDeath && !p.Hero.cState.hazardRespawning;
            // On entry, an invincible player is refused. A player who is binding while SpellCrest
            // isn't equipped is also refused, after vertical velocity is zeroed and the hero is
            // moved up 0.2 units.
            if (!exit && entryReady) using (s.Context.Enter(p, false))
            {
                if (p.Data.isInvincible) return false;
                if (p.Hero.cState.isBinding && !GlobalSettings.Gameplay.SpellCrest.IsEquipped)
                { p.Hero.Body.linearVelocity = new Vector2(p.Hero.Body.linearVelocity.x, 0); p.Hero.transform.Translate(Vector3.up * .2f); return false; }
            }
            return Contact(region, p, collider, waterBackend.Id(collider), exit, entryReady);
        }
        internal bool Contact(SurfaceWaterRegion region, PlayerSlot p, Collider2D collider, int id,
            bool exit, bool enterAllowed = true)
        {
            if (clearing > 0 || !s.IsCurrent(p) || disabling.Contains(region) || !waterBackend.Alive(region))
                return false;
            // Exits go through even when entry isn't allowed, so the contacts of a player who
            // becomes unready can still drain.
            if (!exit && !enterAllowed) return false;
            // An exit for an untracked region is handled only for slot 0, whose row then adopts
            // the region's existing fields. Other slots have nothing recorded to exit.
            if (exit && !waters.ContainsKey(region)) { if (p.Index != 0) return false; Row(region); }
            var row = Row(region); var state = Cell(row, p);
            // Inside this block the region's fields are this player's, and the lease writes any
            // change back to the player's cell.
            using (s.Context.Enter(p, false))
            using (Enter(region, row, p))
            {
                if (exit)
                {
                    // Exit acts only when this id was present and was the last contact. Example:
                    // contacts {A,B}; exiting A leaves {B} and stops. Exiting B then empties the
                    // set, clears the collider, and runs splash-out if the player is still inside.
                    if (!state.Contacts.Remove(id) || state.Contacts.Count != 0) return false;
                    WaterCollider.Set(region, null);
                    if (WaterInside.Get(region)) waterBackend.Exit(region, p.Hero);
                    return false;
                }
                bool wasEmpty = state.Contacts.Count == 0;
                // Only the first contact enters. A duplicate id changes nothing, and a second
                // collider is recorded without re-entering. Entry is bumped so that older deferred
                // entries see they are stale.
                if (!state.Contacts.Add(id) || !wasEmpty) return false;
                state.Entry++;
                WaterCollider.Set(region, collider);
                waterBackend.Enter(region, p.Hero);
                return false;
            }
        }
        /// <summary>
        /// Reached through the backend's Enter. When the scene has finished entering, the region's
        /// enter handler runs now; otherwise it is deferred to the manager's finished-entering
        /// event.
        /// </summary>
        private void EnterNativeWater(SurfaceWaterRegion region, PlayerSlot p)
        {
            if (NoWaterInteractionRegion.HeroInside) return;
            var manager = s.Manager;
            if (manager.HasFinishedEnteringScene) { EnterNative(region, p.Hero); return; }
            var row = waters[region];
            // The row, cell and entry count are captured now, so the deferred handler can check
            // that none has changed.
            var cell = row.Cells[p.Index]; var entry = cell.Entry;
            var identity = new ActorPreparation(s, p);
            GameManager.EnterSceneEvent handler = null;
            // Unsubscribes first, so it runs at most once. It gives up if the session or manager
            // changed, the player's identity isn't current, the player can't re-enter, the region
            // is dead or its row was replaced, a newer entry happened, all contacts are gone, or a
            // hazard death or respawn is under way. Otherwise it reapplies the player's cell
            // around the enter handler.
            handler = delegate
            {
                manager.OnFinishedEnteringScene -= handler;
                WaterRow currentRow;
                if (!ReferenceEquals(LocalSession.Active, s) || !ReferenceEquals(s.Manager, manager)
                    || !identity.Current || !CanReenter(p) || !waterBackend.Alive(region)
                    || !waters.TryGetValue(region, out currentRow) || !ReferenceEquals(row, currentRow)
                    || cell.Entry != entry || cell.Contacts.Count == 0
                    || p.Hero.cState.hazardDeath || p.Hero.cState.hazardRespawning) return;
                using (s.Context.Enter(p, false)) using (Enter(region, row, p))
                    if (!NoWaterInteractionRegion.HeroInside) EnterNative(region, p.Hero);
            };
            manager.OnFinishedEnteringScene += handler;
        }
        internal bool Reentry(HeroWaterController controller, HeroController hero)
        {
            var p = s.Resolve(hero);
            // Same return rule as WaterContact: true only for heroes without a slot that don't
            // come from a retired source.
            if (p == null) return !s.RetiredSource(hero ? hero.gameObject : null);
            Reenter(p, controller);
            return false;
        }
        internal void Reenter(PlayerSlot p, HeroWaterController controller)
        {
            if (!CanReenter(p)) return;
            var identity = p.Handle;
            using (s.Context.Enter(p, false))
            {
                // Slot 0 first adopts regions the game already lists as inside but which have no
                // row, so the primary's existing water state is included.
                if (p.Index == 0)
                    foreach (var native in waterBackend.NativeRegions().ToArray())
                        if (waterBackend.Alive(native) && !waters.ContainsKey(native) && !disabling.Contains(native))
                            Row(native);
                // Iterates over a snapshot, because the re-entry handler can add or remove rows.
                // Each step re-checks that the row is still mapped and live.
                foreach (var pair in waters.ToArray())
                {
                    // Stops if the slot's handle changed during a handler.
                    if (identity != p.Handle) break;
                    if (!CanReenter(p)) return;
                    WaterRow currentRow;
                    if (!waters.TryGetValue(pair.Key, out currentRow)
                        || !ReferenceEquals(currentRow, pair.Value) || !waterBackend.Alive(pair.Key))
                        continue;
                    var cell = Cell(currentRow, p);
                    // Only regions where the player is inside with at least one contact are tried.
                    // The first one the handler accepts ends the search.
                    if (!Inside(pair.Key, currentRow, p.Index) || cell.Contacts.Count == 0) continue;
                    using (Enter(pair.Key, currentRow, p))
                        if (waterBackend.Reenter(pair.Key, controller, p.Hero)) return;
                }
            }
        }
        private bool CanReenter(PlayerSlot p)
        {
            return clearing == 0 && s.IsCurrent(p) && p.Requested && p.Ready && !p.Down && !p.Suspended;
        }
        /// <summary>
        /// Untracked regions in the static list count for slot 0, because a new row would give them
        /// to that slot. Example: slot 0 is inside tracked region A and untracked region B, so the
        /// count is 2. Regions being disabled are skipped.
        /// </summary>
        internal int InsideCount(PlayerSlot p)
        {
            int count = 0;
            if (p.Index == 0)
                foreach (var native in waterBackend.NativeRegions())
                    if (waterBackend.Alive(native) && !disabling.Contains(native) && !waters.ContainsKey(native))
                        count++;
            foreach (var pair in waters)
            {
                var c = pair.Value.Cells[p.Index];
                if (waterBackend.Alive(pair.Key) && !disabling.Contains(pair.Key)
                    && c.Handle == p.Handle && s.Registry.IsCurrent(c.Handle)
                    && Inside(pair.Key, pair.Value, p.Index)) count++;
            }
            return count;
        }
        internal void DisableWater(SurfaceWaterRegion region)
        {
            // A reentrant call for the same region returns at once, because the region is already
            // in disabling.
            WaterRow row; if (!waters.TryGetValue(region, out row) || !disabling.Add(region)) return;
            // Takes a snapshot of who was inside before the row is removed, so callbacks made
            // during cleanup already see the region as gone.
            var insideAtStart = row.Cells.Select((c, i) => (c.Handle, Inside(region, row, i))).ToArray();
            waters.Remove(region); List<Exception> failures = null;
            try
            {
                // Exits water only for slots that were inside with the same handle and are now
                // inside no other region. Failures are collected, so every slot and the final
                // reset still run, and they are rethrown together.
                foreach (var p in s.Slots)
                    if (insideAtStart[p.Index].Item2 && insideAtStart[p.Index].Item1 == p.Handle
                        && s.IsCurrent(p) && InsideCount(p) == 0)
                    {
                        try { using (s.Context.Enter(p, false)) waterBackend.Disable(p); }
                        catch (Exception failure) { (failures ?? (failures = new List<Exception>())).Add(failure); }
                    }
            }
            finally
            {
                // Resetting every cell and bumping its revision makes open leases drop their
                // captures. The live fields and static membership are then cleared directly.
                foreach (var cell in row.Cells) { cell.Revision++; cell.Inside = false; cell.Collider = null; cell.Contacts.Clear(); }
                waterBackend.Membership(region, false);
                WaterInside.Set(region, false);
                WaterCollider.Set(region, null);
                disabling.Remove(region);
            }
            if (failures != null) throw new AggregateException("Water region cleanup", failures);
        }

        /// <summary>
        /// Creates the row lazily. If the zone already records the primary hero, that handle is
        /// entered with its collider id and slot 0's order is stamped.
        /// </summary>
        private ConveyorRow Conveyor(ConveyorZone zone)
        {
            ConveyorRow row;
            if (conveyors.TryGetValue(zone, out row))
                return row;
            row = new ConveyorRow(s.Registry);
            conveyors.Add(zone, row);
            int adopted;
            if (conveyorBackend.Adopt(zone) is int id)
            {
                adopted = id;
                row.Contacts.Enter(s.Primary.Handle, adopted);
                row.Order[0] = ++sequence;
            }
            return row;
        }

        internal bool ConveyorContact(ConveyorZone zone, Collider2D collider, bool exit)
        {
            var p = s.Resolve(collider);
            if (p == null) return !s.RetiredSource(collider ? collider.gameObject : null);
            if (collider.gameObject.layer != 9) return true;
            // An entry is refused unless the session accepts new work, the zone is activated, and
            // the player is ready, not down, not suspended and not a ghost.
            if (!exit && (!s.AcceptsNewWork || !ConveyorActive.Get(zone)
                || !p.Ready || p.Down || p.Suspended || s.Rescue.IsGhost(p)))
                return false;
            return ContactConveyor(zone, p, collider.GetInstanceID(), exit);
        }

        internal bool ContactConveyor(ConveyorZone zone, PlayerSlot p, int id, bool exit)
        {
            if (clearing > 0 || !s.IsCurrent(p) || !conveyorBackend.Alive(zone)
                || (!exit && !s.AcceptsNewWork)) return false;
            // An exit for an untracked zone is handled only for slot 0, whose new row may adopt
            // the primary's existing entry.
            if (exit && !conveyors.ContainsKey(zone) && p.Index != 0) return false;
            var row = Conveyor(zone); bool wasPresent = row.Contacts.Contains(p.Handle);
            if (exit) row.Contacts.Exit(p.Handle, id);
            else row.Contacts.Enter(p.Handle, id);
            // Only a change in the handle's presence matters. A fresh entry stamps a new sequence,
            // and the hero is reapplied only when presence flips, so a second collider neither
            // restamps nor reapplies.
            bool isPresent = row.Contacts.Contains(p.Handle);
            if (!wasPresent && isPresent) row.Order[p.Index] = ++sequence;
            if (wasPresent != isPresent) ApplyConveyor(p);
            return false;
        }
        /// <summary>
        /// Picks the live zone the player is in with the highest stamp. Because the test is &gt;=,
        /// a tie goes to the later zone in iteration order. Example: entering X (stamp 5) and then
        /// Y (7) applies Y; leaving Y reapplies X. With no zone left, null clears conveyor state.
        /// </summary>
        private void ApplyConveyor(PlayerSlot p)
        {
            if (!s.IsCurrent(p) || !conveyorBackend.CanApply(p)) return;
            ConveyorZone latest = null; ulong best = 0;
            foreach (var pair in conveyors)
                if (conveyorBackend.Alive(pair.Key) && pair.Value.Contacts.Contains(p.Handle)
                    && pair.Value.Order[p.Index] >= best)
                { latest = pair.Key; best = pair.Value.Order[p.Index]; }
            using (s.Context.Enter(p, false)) conveyorBackend.Apply(p, latest);
        }
        internal void DisableConveyor(ConveyorZone zone)
        {
            ConveyorRow row;
            if (!conveyors.TryGetValue(zone, out row)) return;
            // The zone is removed before reapplying, so ApplyConveyor falls back to each player's
            // next most recent zone.
            conveyors.Remove(zone); conveyorBackend.Forget(zone);
            foreach (var p in s.Slots)
                if (p.Ready && row.Contacts.Contains(p.Handle)) ApplyConveyor(p);
        }
        /// <summary>
        /// Reapplies for every ready player in the zone, so the backend reads the zone's new speed.
        /// </summary>
        internal void ConveyorSpeedChanged(ConveyorZone zone)
        {
            ConveyorRow row;
            if (conveyors.TryGetValue(zone, out row))
                foreach (var p in s.Slots)
                    if (p.Ready && row.Contacts.Contains(p.Handle)) ApplyConveyor(p);
        }
        /// <summary>
        /// Drops the handle from conveyor contacts without reapplying them. Water cells owned by
        /// the handle are reset, and their revision is bumped. A cell that is live (applied, or
        /// slot 0 with none applied) is rewritten into the region before membership is refreshed.
        /// </summary>
        internal void Retire(PlayerSlot p)
        {
            foreach (var row in conveyors.Values) row.Contacts.Retire(p.Handle);
            foreach (var pair in waters)
            {
                var c = pair.Value.Cells[p.Index]; if (c.Handle != p.Handle) continue;
                c.Revision++; c.Contacts.Clear(); c.Inside = false; c.Collider = null;
                if (!waterBackend.Alive(pair.Key)) continue;
                if (pair.Value.Current == p.Index || (p.Index == 0 && pair.Value.Current < 0)) Apply(pair.Key, c);
                Mirror(pair.Key, pair.Value);
            }
        }
        /// <summary>
        /// Raising clearing stops contact handlers fired during cleanup from adding state. Each
        /// live region and zone is disabled from a snapshot, with failures collected. Both maps are
        /// then emptied even of dead objects, and the failures are rethrown together.
        /// </summary>
        internal void Clear()
        {
            clearing++; List<Exception> failures = null;
            try
            {
                foreach (var pair in waters.ToArray())
                    try { if (waterBackend.Alive(pair.Key)) DisableWater(pair.Key); }
                    catch (Exception failure) { (failures ?? (failures = new List<Exception>())).Add(failure); }
                foreach (var pair in conveyors.ToArray())
                    try { if (conveyorBackend.Alive(pair.Key)) DisableConveyor(pair.Key); }
                    catch (Exception failure) { (failures ?? (failures = new List<Exception>())).Add(failure); }
            }
            finally { waters.Clear(); conveyors.Clear(); clearing--; }
            if (failures != null) throw new AggregateException("Surface contact cleanup", failures);
        }
    }
}
