/*
 * Decides, for each player slot, which moving platform that hero is riding, parents the hero to
 * the platform's target while riding, and puts back the earlier parent and interpolation
 * afterwards. Contact reports and registration fill a per-platform Row of per-slot Cells. Refresh
 * then runs UpdateActor for each slot, which uses Holds to pick the held platform with the newest
 * landing stamp and swaps Attachments through Release. Separately, SyncSplits makes each eligible
 * hero's body collider ignore the other collider of every registered split platform, recording
 * which ignores it switched on so Restore and Clear undo only those. Tick drives pruning, a
 * one-time Scan after construction or Clear, and both passes, while Clear bumps epoch so any pass
 * still running stops at its next check.
 */
using System.Linq;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Holds the riding and collision-ignore state for one LocalSession; platform, collider and hero
/// access goes through the PlatformBackend it was built with.
/// </summary>
internal sealed class PartyPlatforms
{
    private readonly LocalSession s;
    private readonly PlatformBackend backend;
    /// <summary>
    /// Keyed by object identity, so two distinct platforms never share a Row even if they compare
    /// equal; each Row holds one Cell per slot index.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<object , Row> rows = new(Core.ReferenceComparer<object>.Instance);
    private readonly System.Collections.Generic.HashSet<object> splits = new(Core.ReferenceComparer<object>.Instance);
    /// <summary>
    /// One entry per slot index, matching the eight Cells in a Row; an entry is the hero attachment
    /// this class installed and must undo, and indexing assumes p.Index is 0 to 7.
    /// </summary>
    private readonly Attachment[] attached = new Attachment[8];
    /// <summary>
    /// Collision ignores currently applied per body/platform pair; the value is true when this
    /// class switched the ignore on and false when it was already on, so Restore leaves
    /// pre-existing ignores in place.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Pair , bool> ignores = new();
    /// <summary>
    /// Scratch map rebuilt by each SyncSplitPairs call, holding every pair that should be ignored
    /// right now and the actor that needs it.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Pair , ActorHandle> wanted = new();
    /// <summary>
    /// Wanted pairs whose colliders were disabled or inactive at the last sync; when such a pair
    /// wakes, an ignore lost in the meantime is applied again.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<Pair> sleeping = new();
    /// <summary>
    /// Actor handles kept out of contacts, attachments and ignores until Tick finds them no longer
    /// current in the registry or Clear empties the set.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<ActorHandle> retired = new();
    /// <summary>
    /// Counter stamped onto a Cell when a slot first lands on or enters a platform; a larger stamp
    /// means a more recent landing, and UpdateActor prefers it.
    /// </summary>
    private ulong order;
    /// <summary>
    /// Bumped by Clear; longer operations capture it first and abandon their work as soon as it
    /// differs.
    /// </summary>
    private ulong epoch;
    private bool scanned;
    /// <summary>
    /// clearing blocks new registrations and passes during Clear; updating/again and syncing/resync
    /// turn a nested Refresh or SyncSplits into a request for one more pass instead of recursion.
    /// </summary>
    private bool clearing;
    private bool updating;
    private bool again;
    private bool syncing;
    private bool resync;
    /// <summary>
    /// Both predicates are built once so every RemoveWhere call reuses the same delegate.
    /// </summary>
    private readonly System.Predicate<SurfaceContact> deadContact;
    private readonly System.Predicate<SurfaceContact> separatedContact;
    /// <summary>
    /// Text of the most recent caught exception, reported through Snapshot.
    /// </summary>
    internal string LastError = "";

    /// <summary>
    /// Uses the Unity-backed NativeBackend; the second constructor accepts any PlatformBackend.
    /// </summary>
    internal PartyPlatforms(LocalSession s)
        : this(s, new NativeBackend(s)) { }

    internal PartyPlatforms(LocalSession s , PlatformBackend backend)
    {
        this.s = s;
        this.backend = backend;
        this.deadContact = c => !this.ContactAlive(c);
        this.separatedContact = this.SeparatedContact;
    }

    /// <summary>
    /// Returns the platform's Row, creating an empty one on first use.
    /// </summary>
    private Row Get(object platform)
    {
        if (!this.rows.TryGetValue(platform , out Row row))
        {
            this.rows.Add(platform , row = new());
        }
        return row;
    }

    /// <summary>
    /// Creates the platform's Row and, for a platform without an inside tracker, seeds the primary
    /// slot's contact when the backend's LegacyInside reports the hero is already on it, so a
    /// platform registered mid-ride is still picked up.
    /// </summary>
    internal void Register(object platform)
    {
        if (this.clearing || !this.s.AcceptsNewWork)
        {
            return;
        }
        Row row = this.Get(platform);
        PlayerSlot primarySlot = this.s.Primary;
        Cell primary = row.Cells[0];
        // Seeding is skipped when the primary cell already has contacts, so a live contact list is
        // never overwritten.
        if (primary.Contacts.Count == 0 && PartySwitches.Eligible(this.s , primarySlot) && !this.backend.HasTracker(platform) &&
            this.backend.LegacyInside(platform , primarySlot))
        {
            object body = this.backend.BodyCollider(primarySlot);
            if (body is not null)
            {
                primary.Handle = primarySlot.Handle;
                primary.Contacts.Add(new SurfaceContact(body , this.backend.LegacySurface(platform)));
                primary.Landed = this.backend.Grounded(primarySlot);
                // The seeded contact gets a fresh stamp, making this platform the newest landing
                // for the primary slot.
                primary.Order = ++this.order;
            }
        }
    }

    internal void RegisterSplit(object split)
    {
        if (!this.clearing && this.s.AcceptsNewWork)
        {
            this.splits.Add(split);
        }
    }

    /// <summary>
    /// Records a collider entering or leaving a platform for slot p, then re-evaluates attachments.
    /// Contacts are keyed by body plus surface, so several surfaces of one platform count
    /// separately and the slot stays on until the last one exits.
    /// </summary>
    internal void Contact(object platform , PlayerSlot p , object collider , bool exit , bool fromAbove , object surface = null)
    {
        if (this.clearing || !this.s.AcceptsNewWork || !this.s.IsCurrent(p) || this.retired.Contains(p.Handle))
        {
            return;
        }
        Row row = this.Get(platform);
        Cell c = row.Cells[p.Index];
        // The cell still belongs to an earlier occupant of this slot index; its stale contacts,
        // flags and stamp are dropped before the new actor's contact is recorded.
        if (c.Handle != p.Handle)
        {
            c.Handle = p.Handle;
            c.Contacts.Clear();
            c.Landed = c.Tracking = false;
            c.Order = 0;
        }
        SurfaceContact contact = new(collider , surface);
        if (exit)
        {
            c.Contacts.Remove(contact);
            // An exit that names a surface also removes the surface-less form of the same
            // collider, which Register may have stored, so no leftover entry keeps the slot
            // riding.
            if (surface != null)
            {
                c.Contacts.Remove(new SurfaceContact(collider , null));
            }
            if (c.Contacts.Count == 0)
            {
                c.Landed = false;
            }
        }
        else if (fromAbove && PartySwitches.Eligible(this.s , p) && this.ContactAlive(contact))
        {
            this.PruneContacts(c);
            // first is measured before the surface-less entry is swapped out, so upgrading a lone
            // (collider, null) contact to a surfaced one keeps the existing Order and Landed
            // rather than restamping them.
            bool first = c.Contacts.Count == 0;
            if (surface != null)
            {
                c.Contacts.Remove(new SurfaceContact(collider , null));
            }
            if (c.Contacts.Add(contact) && first)
            {
                c.Order = ++this.order;
                // Landed starts from the current grounded state; Holds can still set it later
                // while contacts remain.
                c.Landed = this.backend.Grounded(p);
            }
        }
        this.Refresh();
    }

    /// <summary>
    /// Re-runs the legacy seeding for the platform and then re-evaluates every slot.
    /// </summary>
    internal void Changed(object platform)
    {
        this.Register(platform);
        this.Refresh();
    }

    // Only a valid, finite distance clearly beyond the contact offset counts as separated.
    internal static bool Separated(bool touching , bool valid , float distance , float contactOffset)
    {
        if (touching || !valid || float.IsNaN(distance) || float.IsInfinity(distance) ||
            float.IsNaN(contactOffset) || float.IsInfinity(contactOffset) || contactOffset < 0f)
        {
            return false;
        }
        // With contactOffset 0.01 the threshold is max(0.1, 0.02) = 0.1, so distance 0.15 is
        // separated; with contactOffset 0.08 the threshold is 0.16 and 0.15 is not.
        return distance > Mathf.Max(0.1f , 2f * contactOffset);
    }

    /// <summary>
    /// A contact without a surface is alive whenever its body collider is alive.
    /// </summary>
    private bool ContactAlive(SurfaceContact c)
    {
        return this.backend.ColliderAlive(c.Body) && (c.Surface is null || this.backend.ColliderAlive(c.Surface));
    }

    /// <summary>
    /// Used by Tick to drop contacts whose exit was never reported. Surface-less contacts are never
    /// removed here, and a backend exception is recorded and treated as not separated, so the
    /// contact is kept.
    /// </summary>
    private bool SeparatedContact(SurfaceContact c)
    {
        try
        {
            return c.Surface is not null && this.ContactAlive(c) && this.backend.DefinitelySeparated(c.Body , c.Surface);
        }
        catch (System.Exception e)
        {
            this.LastError = e.ToString();
            return false;
        }
    }

    /// <summary>
    /// Drops contacts whose colliders are gone and clears Landed once none remain.
    /// </summary>
    private void PruneContacts(Cell cell)
    {
        if (cell.Contacts.Count > 0)
        {
            cell.Contacts.RemoveWhere(this.deadContact);
        }
        if (cell.Contacts.Count == 0)
        {
            cell.Landed = false;
        }
    }

    /// <summary>
    /// Reports whether slot p currently rides the platform and returns its landing stamp as
    /// priority. It also updates the cell: dead contacts are pruned, tracked platforms restamp on
    /// entry, and Landed can be latched.
    /// </summary>
    private bool Holds(object platform , Row row , PlayerSlot p , out ulong priority)
    {
        Cell cell = row.Cells[p.Index];
        priority = cell.Order;
        // An inactive platform returns before pruning, with priority holding the cell's last
        // stamp.
        if (!this.backend.Active(platform))
        {
            return false;
        }
        bool tracked = this.backend.HasTracker(platform);
        this.PruneContacts(cell);
        // A platform whose isInactive flag is set never holds anyone, even with live contacts.
        if (!this.backend.Moving(platform))
        {
            return false;
        }
        // Platforms with an inside tracker ignore recorded contacts and use the tracker or a
        // forced lift instead.
        if (tracked)
        {
            bool inside = this.backend.Inside(platform , p) || this.backend.Forced(platform , p);
            if (cell.Handle != p.Handle)
            {
                cell.Handle = p.Handle;
                cell.Tracking = false;
                cell.Order = 0;
            }
            // A new stamp is issued only on the transition from outside to inside, so standing
            // still inside keeps the original landing order.
            if (inside && !cell.Tracking)
            {
                cell.Order = ++this.order;
            }
            cell.Tracking = inside;
            priority = cell.Order;
            return inside;
        }
        // Contacts recorded under a different actor handle do not count for p.
        bool contact = cell.Handle == p.Handle && cell.Contacts.Count > 0;
        // Landed latches: once the hero is grounded while touching, later airborne frames do not
        // end the ride while any contact remains.
        if (contact && !cell.Landed && this.backend.Grounded(p))
        {
            cell.Landed = true;
        }
        // A forced lift holds the slot even with no contacts or landing.
        return (contact && cell.Landed) || this.backend.Forced(platform , p);
    }

    /// <summary>
    /// True only while p is the entered context slot outside target selection, its identity is
    /// unchanged, and its body still exists.
    /// </summary>
    private bool InContext(PlayerSlot p , ActorPreparation identity)
    {
        return identity.Current && ReferenceEquals(this.s.Context.Current , p) && !this.s.Context.IsTargetSelection &&
            this.s.NativeIdentityCurrent && this.backend.BodyAlive(p);
    }

    /// <summary>
    /// Undoes the slot's attachment. The slot is emptied first, so the attachment is forgotten even
    /// when a check below declines to touch the hero.
    /// </summary>
    private void Release(PlayerSlot p)
    {
        Attachment a = this.attached[p.Index];
        this.attached[p.Index] = null;
        // A replacement or retired slot may already own this body. Only the exact attachment still installed by this mod
        // may restore it, and only while the same slot/control policy is still valid.
        if (a is null || a.Actor != p.Handle || !this.s.IsCurrent(p) || !this.backend.BodyAlive(p))
        {
            return;
        }
        ActorPreparation identity = new(this.s , p);
        // The hero is left alone when its parent is no longer the attachment's target.
        if (this.backend.Parent(p) != a.Target)
        {
            return;
        }
        // Entering the slot's context can run other code, so identity, the empty slot and the
        // parent are checked again; a filled slot means a newer attachment now owns the hero.
        using var original = this.s.Context.Enter(p , false);
        if (!this.InContext(p , identity) || this.attached[p.Index] is not null || this.backend.Parent(p) != a.Target)
        {
            return;
        }
        // Previous may be null, in which case the hero is unparented.
        this.backend.Parent(p , a.Previous);
        if (!this.InContext(p , identity) || this.attached[p.Index] is not null || !this.backend.ParentMatches(p , a.Previous))
        {
            return;
        }
        // Interpolation is written back only while it is still the 0 set at attach time, so any
        // value set since is kept.
        if (this.backend.Interpolation(p) == 0)
        {
            this.backend.Interpolation(p , a.Interpolation);
        }
    }

    /// <summary>
    /// The same guards run before and after the Holds and Target backend calls, and the row found
    /// afterwards must be the same instance, so a platform removed and registered again meanwhile
    /// fails the check.
    /// </summary>
    private bool CanAttach(PlayerSlot p , ActorPreparation identity , ulong before , object platform , object target)
    {
        return this.s.AcceptsNewWork && before == this.epoch && !this.clearing && identity.Current &&
            !this.retired.Contains(p.Handle) && PartySwitches.Eligible(this.s , p) && this.backend.BodyAlive(p) && this.rows.TryGetValue(platform , out var row) &&
            this.Holds(platform , row , p , out _) && this.backend.Target(platform) == target && this.s.AcceptsNewWork &&
            before == this.epoch && !this.clearing && identity.Current && !this.retired.Contains(p.Handle) &&
            this.rows.TryGetValue(platform , out var current) && ReferenceEquals(row , current) && PartySwitches.Eligible(this.s , p);
    }

    /// <summary>
    /// Chooses the platform slot p should ride and moves the hero there, releasing any older
    /// attachment first. Each step re-checks epoch, context and the installed attachment, so nested
    /// changes during reparenting win over this call.
    /// </summary>
    private void UpdateActor(PlayerSlot p)
    {
        ActorPreparation identity = new(this.s , p);
        ulong before = this.epoch;
        bool actor = this.s.AcceptsNewWork && PartySwitches.Eligible(this.s , p) && !this.retired.Contains(p.Handle) && this.backend.BodyAlive(p);
        object wantedPlatform = null;
        object wantedParent = null;
        ulong wantedOrder = 0;
        if (actor)
        {
            // The rows are copied first because Holds and the backend calls can change the
            // dictionary during the loop.
            foreach (var entry in this.rows.ToArray())
            {
                // The largest stamp wins and ties go to the later row; with held platforms stamped
                // 5 and 7 the one stamped 7 is chosen. Platforms without a parent target are
                // skipped.
                if (this.Holds(entry.Key , entry.Value , p , out ulong order) && order >= wantedOrder)
                {
                    object parent = this.backend.Target(entry.Key);
                    if (parent is not null)
                    {
                        wantedPlatform = entry.Key;
                        wantedParent = parent;
                        wantedOrder = order;
                    }
                }
            }
        }
        Attachment changed = this.attached[p.Index];
        // Nothing changes when the installed attachment already matches the choice, keeping the
        // hero's parent and interpolation untouched.
        if (changed is not null && changed.Actor == p.Handle && changed.Platform == wantedPlatform && changed.Target == wantedParent)
        {
            return;
        }
        this.Release(p);
        // A non-null slot after Release means nested code installed another attachment, which is
        // left in place.
        if (wantedPlatform is null || wantedParent is null || !actor || !this.CanAttach(p , identity , before , wantedPlatform , wantedParent) ||
            this.attached[p.Index] is not null)
        {
            return;
        }
        object previous = this.backend.Parent(p);
        object restore = previous;
        int interpolation = this.backend.Interpolation(p);
        // When the hero is already parented to the target, restore becomes null so Release
        // unparents it later, and a stored interpolation of 0 becomes 1 so Release has a non-zero
        // value to write back.
        if (restore == wantedParent)
        {
            // The controller may already have entered this platform itself.
            restore = null;
            if (interpolation == 0)
            {
                interpolation = 1;
            }
        }
        var changedNow = new Attachment(p , wantedPlatform , wantedParent , restore , interpolation);
        // The attachment is installed before the hero is touched, so a nested Refresh or Release
        // during the context switch sees it and can take it over.
        this.attached[p.Index] = changedNow;
        try
        {
            using var original = this.s.Context.Enter(p , false);
            // If any guard fails, the slot is emptied only when it still holds this exact
            // attachment.
            if (!this.InContext(p , identity) || (object)this.attached[p.Index] is not Attachment installed || !ReferenceEquals(installed , changedNow) ||
                !this.CanAttach(p , identity , before , wantedPlatform , wantedParent) || !this.backend.ParentMatches(p , previous))
            {
                if ((object)this.attached[p.Index] is Attachment failed && ReferenceEquals(failed , changedNow))
                {
                    this.attached[p.Index] = null;
                }
                return;
            }
            this.backend.Parent(p , wantedParent);
            // Work stopped being accepted during reparenting, so this attachment is undone at
            // once.
            if (!this.s.AcceptsNewWork)
            {
                if ((object)this.attached[p.Index] is Attachment cancelled && ReferenceEquals(cancelled , changedNow))
                {
                    this.Release(p);
                }
                return;
            }
            // Returning here leaves the new parent in place without switching interpolation off.
            if (before != this.epoch || (object)this.attached[p.Index] is not Attachment current || !ReferenceEquals(current , changedNow) ||
                !this.InContext(p , identity) || !ReferenceEquals(this.backend.Parent(p) , wantedParent))
            {
                return;
            }
            // Interpolation is turned off while riding; Release restores the stored value.
            this.backend.Interpolation(p , 0);
        }
        catch
        {
            // The attachment is undone before rethrowing so a failed attach does not leave the
            // hero parented; Refresh records the exception.
            if ((object)this.attached[p.Index] is Attachment failed && ReferenceEquals(failed , changedNow))
            {
                this.Release(p);
            }
            throw;
        }
    }

    /// <summary>
    /// Re-evaluates every slot's attachment. A nested call only marks again, and an exception in
    /// one slot is recorded without stopping the others.
    /// </summary>
    internal void Refresh()
    {
        if (this.clearing || !this.s.AcceptsNewWork)
        {
            return;
        }
        if (this.updating)
        {
            // Avoid unbounded recursion if a host graph contains a cycle while still batching an immediate second pass.
            this.again = true;
            return;
        }
        this.updating = true;
        try
        {
            // At most two passes run: a nested request during the first adds one more pass, and a
            // request raised during the second is dropped.
            for (int i = 0; i < 2; i++)
            {
                this.again = false;
                foreach (PlayerSlot p in this.s.Slots)
                {
                    try
                    {
                        this.UpdateActor(p);
                    }
                    catch (System.Exception e)
                    {
                        this.LastError = e.ToString();
                    }
                }
                if (!this.again)
                {
                    return;
                }
            }
        }
        finally
        {
            this.updating = false;
        }
    }

    /// <summary>
    /// Forgets the platform's contacts and re-evaluates, so its riders are released.
    /// </summary>
    internal void Disable(object platform)
    {
        this.rows.Remove(platform);
        this.Refresh();
    }

    /// <summary>
    /// Switches collision back on only for an ignore this class turned on, and only while both
    /// colliders are alive and the ignore is still set.
    /// </summary>
    private void Restore(Pair pair , bool owned)
    {
        if (owned && this.backend.ColliderAlive(pair.Body) && this.backend.ColliderAlive(pair.Platform) && this.backend.Ignored(pair.Body , pair.Platform))
        {
            this.backend.Ignore(pair.Body , pair.Platform , false);
        }
    }

    /// <summary>
    /// A non-default excluded handle is added to retired before the guards, so it is recorded even
    /// when no sync runs; a default handle has an empty session and adds nothing.
    /// </summary>
    internal void SyncSplits(ActorHandle excluded = default)
    {
        if (excluded.Session != System.Guid.Empty)
        {
            this.retired.Add(excluded);
        }
        if (this.clearing || !this.s.AcceptsNewWork)
        {
            return;
        }
        if (this.syncing)
        {
            this.resync = true;
            return;
        }
        this.syncing = true;
        try
        {
            ulong before = this.epoch;
            // epoch is captured once outside the loop, so a Clear during either attempt ends the
            // sync.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                this.resync = false;
                this.SyncSplitPairs(before);
                if (this.epoch != before || !this.s.AcceptsNewWork)
                {
                    return;
                }
                if (!this.resync)
                {
                    return;
                }
            }
        }
        finally
        {
            this.syncing = false;
        }
    }

    /// <summary>
    /// Rebuilds the wanted pairs from the registered splits, undoes ignores that are no longer
    /// wanted, then applies ignores for wanted pairs whose colliders are alive.
    /// </summary>
    private void SyncSplitPairs(ulong before)
    {
        this.wanted.Clear();
        foreach (object raw in this.splits.ToArray())
        {
            object other = this.backend.Others(raw);
            // Splits whose other collider is missing or destroyed are forgotten for good.
            if (other is null || !this.backend.ColliderExists(other))
            {
                this.splits.Remove(raw);
                continue;
            }
            foreach (PlayerSlot p in this.s.Slots)
            {
                if (this.retired.Contains(p.Handle) || !this.s.IsCurrent(p))
                {
                    continue;
                }
                // Only slots that are ready or still initializing get ignores.
                if (!p.Ready && !p.Initializing)
                {
                    continue;
                }
                object body = this.backend.BodyCollider(p);
                if (body is not null && this.backend.ColliderExists(body))
                {
                    // Pairs are keyed by collider identity, so two splits naming the same other
                    // collider produce one pair per body.
                    this.wanted[new Pair(body , other)] = p.Handle;
                }
            }
        }
        foreach (var ignored in this.ignores.ToArray())
        {
            if (!this.wanted.ContainsKey(ignored.Key))
            {
                this.ignores.Remove(ignored.Key);
                this.sleeping.Remove(ignored.Key);
                this.Restore(ignored.Key , ignored.Value);
                // Restore and the backend calls below can reenter; after each one the pass stops
                // if Clear has run or work stopped being accepted, leaving the remaining state for
                // Clear or the next sync.
                if (this.epoch != before || !this.s.AcceptsNewWork)
                {
                    return;
                }
            }
        }
        // Sleeping pairs that are no longer wanted are dropped without any collider call.
        this.sleeping.RemoveWhere(p => !this.wanted.ContainsKey(p));
        foreach (var wanted in this.wanted.ToArray())
        {
            Pair pair = wanted.Key;
            ActorHandle actor = wanted.Value;
            if (this.epoch != before || !this.s.AcceptsNewWork)
            {
                return;
            }
            if (this.retired.Contains(actor) || !this.s.Registry.IsCurrent(actor))
            {
                continue;
            }
            if (!this.backend.ColliderAlive(pair.Body) || !this.backend.ColliderAlive(pair.Platform))
            {
                // Keep the pair so it can be handled again once both colliders are alive.
                this.sleeping.Add(pair);
                continue;
            }
            // resumed is true when the pair slept during an earlier sync and both colliders are
            // alive again.
            bool resumed = this.sleeping.Remove(pair);
            if (this.ignores.ContainsKey(pair))
            {
                if (resumed && !this.backend.Ignored(pair.Body , pair.Platform))
                {
                    // The ignore was lost while the pair slept; apply it again.
                    if (this.epoch != before || !this.s.AcceptsNewWork)
                    {
                        return;
                    }
                    // Ownership is read before reapplying, so an abandoned pass restores the pair
                    // according to how it was first recorded.
                    if (!this.ignores.TryGetValue(pair , out bool owned))
                    {
                        return;
                    }
                    this.backend.Ignore(pair.Body , pair.Platform , true);
                    if (this.epoch != before || !this.s.AcceptsNewWork)
                    {
                        this.Restore(pair , owned);
                        return;
                    }
                }
                // Tracked pairs that did not just wake are left as they are.
                continue;
            }

            // Disable only if no other subsystem already disabled it.
            bool changed = !this.backend.Ignored(pair.Body , pair.Platform);
            if (this.epoch != before || !this.s.AcceptsNewWork)
            {
                return;
            }
            // changed becomes the owned flag: false means the ignore was already on, so Restore
            // and Clear never switch it off.
            if (changed)
            {
                this.backend.Ignore(pair.Body , pair.Platform , true);
            }
            if (this.epoch != before || !this.s.AcceptsNewWork)
            {
                this.Restore(pair , changed);
                return;
            }
            // The actor was retired while the ignore was applied, so the change is rolled back and
            // not recorded.
            if (this.retired.Contains(actor) || !this.s.Registry.IsCurrent(actor))
            {
                this.Restore(pair , changed);
                continue;
            }
            this.ignores.Add(pair , changed);
        }
    }

    /// <summary>
    /// Periodic maintenance: prunes retired handles, scans the scene once, drops inactive
    /// platforms, resets or prunes cells, then re-evaluates attachments and split ignores.
    /// </summary>
    internal void Tick()
    {
        if (!this.s.AcceptsNewWork)
        {
            return;
        }
        // A retired handle is dropped once the registry no longer reports it current, keeping the
        // set from growing.
        this.retired.RemoveWhere(h => !this.s.Registry.IsCurrent(h));
        // The scene scan runs on the first Tick after construction or Clear.
        if (!this.scanned)
        {
            this.scanned = true;
            this.backend.Scan(this);
        }
        foreach (var entry in this.rows.ToArray())
        {
            if (!this.backend.Active(entry.Key))
            {
                this.rows.Remove(entry.Key);
            }
        }
        foreach (Row row in this.rows.Values)
        {
            foreach (PlayerSlot p in this.s.Slots)
            {
                Cell cell = row.Cells[p.Index];
                // A cell whose handle no longer matches the slot, or whose slot is ineligible, is
                // reset completely.
                if (cell.Handle != p.Handle || !PartySwitches.Eligible(this.s , p))
                {
                    cell.Contacts.Clear();
                    cell.Landed = cell.Tracking = false;
                    cell.Order = 0;
                }
                else if (cell.Contacts.Count > 0)
                {
                    // Contacts whose exit was missed are removed once their colliders are
                    // measurably apart.
                    cell.Contacts.RemoveWhere(this.separatedContact);
                    if (cell.Contacts.Count == 0)
                    {
                        cell.Landed = false;
                    }
                }
            }
        }
        // Attachments are refreshed before split ignores are synced.
        this.Refresh();
        this.SyncSplits();
    }

    /// <summary>
    /// Clears every cell belonging to p's current handle and releases its attachment without
    /// re-evaluating other slots.
    /// </summary>
    internal void Detach(PlayerSlot p)
    {
        foreach (Row row in this.rows.Values)
        {
            Cell c = row.Cells[p.Index];
            if (c.Handle == p.Handle)
            {
                c.Contacts.Clear();
                c.Landed = c.Tracking = false;
                c.Order = 0;
            }
        }
        this.Release(p);
    }

    /// <summary>
    /// retired is set before Detach and the sync, so the sync no longer wants this actor's pairs
    /// and restores the ignores it set for them.
    /// </summary>
    internal void Retire(PlayerSlot p)
    {
        this.retired.Add(p.Handle);
        this.Detach(p);
        this.SyncSplits(p.Handle);
    }

    /// <summary>
    /// Setting clearing and bumping epoch first makes any pass running further up the stack stop at
    /// its next check and keeps new registrations out during teardown. Each release and restore is
    /// guarded on its own so one failure does not stop the rest.
    /// </summary>
    internal void Clear()
    {
        this.clearing = true;
        ++this.epoch;
        try
        {
            this.rows.Clear();
            this.splits.Clear();
            this.scanned = false;
            foreach (PlayerSlot p in this.s.Slots)
            {
                try
                {
                    this.Release(p);
                }
                catch (System.Exception e)
                {
                    this.LastError = e.ToString();
                }
            }
            foreach (var ignored in this.ignores.ToArray())
            {
                try
                {
                    this.Restore(ignored.Key , ignored.Value);
                }
                catch (System.Exception e)
                {
                    this.LastError = e.ToString();
                }
            }
            this.ignores.Clear();
            this.wanted.Clear();
            this.sleeping.Clear();
            this.retired.Clear();
        }
        finally
        {
            this.clearing = false;
        }
    }

    /// <summary>
    /// Diagnostic counts of rows, splits, installed attachments and applied ignores, plus the last
    /// error text.
    /// </summary>
    internal object Snapshot()
    {
        return new { platforms = this.rows.Count , splitPlatforms = this.splits.Count , attachments = this.attached.Count(a => a is not null) , collisionPairs = this.ignores.Count , error = this.LastError };
    }

    /// <summary>
    /// State for one slot on one platform, valid only while Handle matches the slot's current
    /// handle.
    /// </summary>
    private sealed class Cell
    {
        internal ActorHandle Handle;
        /// <summary>
        /// Set once the hero is grounded while in contact; the untracked path in Holds needs it to
        /// count as riding.
        /// </summary>
        internal bool Landed;
        /// <summary>
        /// Whether the tracker reported the slot inside on the last Holds call, used to detect a
        /// new entry.
        /// </summary>
        internal bool Tracking;
        /// <summary>
        /// Landing stamp from order; 0 means no landing recorded.
        /// </summary>
        internal ulong Order;
        internal readonly System.Collections.Generic.HashSet<SurfaceContact> Contacts = new();
    }

    private sealed class Row
    {
        /// <summary>
        /// Eight cells per row, indexed by slot index like the attached array.
        /// </summary>
        internal readonly Cell[] Cells = Enumerable.Range(0 , 8).Select(i => new Cell()).ToArray();
    }

    /// <summary>
    /// Everything Release needs to undo one attach: the actor, the chosen platform, the parent set
    /// on the hero, the parent to restore, and the interpolation value to put back.
    /// </summary>
    private sealed class Attachment
    {
        internal readonly ActorHandle Actor;
        internal readonly object Platform;
        internal readonly object Target;
        internal readonly object Previous;
        internal readonly int Interpolation;

        internal Attachment(PlayerSlot p , object platform , object target , object previous , int interpolation)
        {
            this.Actor = p.Handle;
            this.Platform = platform;
            this.Target = target;
            this.Previous = previous;
            this.Interpolation = interpolation;
        }
    }

    // Identity is body + Unity surface exactly; an absent surface is a valid distinct contact.
    private readonly struct SurfaceContact : System.IEquatable<SurfaceContact>
    {
        internal readonly object Body;
        internal readonly object Surface;

        internal SurfaceContact(object body , object surface)
        {
            this.Body = body;
            this.Surface = surface;
        }

        public bool Equals(SurfaceContact c)
        {
            return ReferenceEquals(this.Body , c.Body) && ReferenceEquals(this.Surface , c.Surface);
        }

        public override bool Equals(object c)
        {
            return c is SurfaceContact other && this.Equals(other);
        }

        /// <summary>
        /// RuntimeHelpers.GetHashCode matches the reference equality above without calling any
        /// overridden hash; a null surface hashes as 0.
        /// </summary>
        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this.Body) * 397 ^
                (this.Surface is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this.Surface));
        }
    }

    /// <summary>
    /// Key for a body/platform collider pair, compared and hashed by reference like SurfaceContact.
    /// </summary>
    private readonly struct Pair : System.IEquatable<Pair>
    {
        internal readonly object Body;
        internal readonly object Platform;

        internal Pair(object body , object platform)
        {
            this.Body = body;
            this.Platform = platform;
        }

        public bool Equals(Pair p)
        {
            return ReferenceEquals(this.Body , p.Body) && ReferenceEquals(this.Platform , p.Platform);
        }

        public override bool Equals(object p)
        {
            return p is Pair other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this.Body) * 397 ^
                System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this.Platform);
        }
    }

    /// <summary>
    /// Unity implementation of the backend; platforms are HeroPlatformStick components, splits are
    /// HeroPlatformCollisionSplit components, and colliders are Collider2D.
    /// </summary>
    private sealed class NativeBackend : PlatformBackend
    {
        private readonly LocalSession s;
        /// <summary>
        /// Accessors for non-public fields of the game's components, looked up by field name.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HeroPlatformStick , TrackTriggerObjects> Tracker = FieldAccess.Instance<HeroPlatformStick , TrackTriggerObjects>("insideTracker");
        private static readonly FieldAccess.InstanceField<HeroPlatformStick , bool> Inactive = FieldAccess.Instance<HeroPlatformStick , bool>("isInactive");
        private static readonly FieldAccess.InstanceField<HeroPlatformStick , bool> Touching = FieldAccess.Instance<HeroPlatformStick , bool>("isForcedTouching");
        private static readonly FieldAccess.InstanceField<HeroPlatformStick , bool> WasInside = FieldAccess.Instance<HeroPlatformStick , bool>("wasInside");
        private static readonly FieldAccess.InstanceField<ManualLift , SimpleButton> Left = FieldAccess.Instance<ManualLift , SimpleButton>("buttonLeft");
        private static readonly FieldAccess.InstanceField<ManualLift , SimpleButton> Right = FieldAccess.Instance<ManualLift , SimpleButton>("buttonRight");
        private static readonly FieldAccess.InstanceField<HeroPlatformCollisionSplit , Collider2D> Other = FieldAccess.Instance<HeroPlatformCollisionSplit , Collider2D>("othersPlatform");
        internal NativeBackend(LocalSession s)
        {
            this.s = s;
        }
        internal override bool Active(object platform)
        {
            Behaviour component = platform as Behaviour;
            // The Unity bool check also rejects a destroyed component that is still referenced.
            return component is not null && component && component.isActiveAndEnabled;
        }
        internal override bool Moving(object platform)
        {
            return !Inactive.Get((HeroPlatformStick)platform);
        }
        internal override bool HasTracker(object platform)
        {
            return Tracker.Get((HeroPlatformStick)platform) is { } tracker && tracker;
        }
        /// <summary>
        /// Matches tracker objects to p both through the session's resolution and through the
        /// owning HeroController, so another hero in the same trigger is not counted.
        /// </summary>
        internal override bool Inside(object platform , PlayerSlot p)
        {
            TrackTriggerObjects tracker = Tracker.Get((HeroPlatformStick)platform);
            if (tracker is null || !tracker)
            {
                return false;
            }
            foreach (GameObject item in tracker.InsideGameObjects)
            {
                if (item && item.layer == 9 && ReferenceEquals(this.s.Resolve(item) , p) && item.GetComponentInParent<HeroController>() == p.Hero)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A lift holds the slot only while the stick is force-touching and one of the parent
        /// ManualLift's buttons lists p in the session switches.
        /// </summary>
        internal override bool Forced(object platform , PlayerSlot p)
        {
            HeroPlatformStick stick = (HeroPlatformStick)platform;
            if (!Touching.Get(stick))
            {
                return false;
            }
            ManualLift lift = stick.GetComponentInParent<ManualLift>();
            if (lift is null || !lift)
            {
                return false;
            }
            SimpleButton left = Left.Get(lift);
            SimpleButton right = Right.Get(lift);
            return left && this.s.Switches.Contains(left , p) || right && this.s.Switches.Contains(right , p);
        }
        internal override bool Grounded(PlayerSlot p)
        {
            return p.Hero.cState.onGround;
        }
        /// <summary>
        /// Requires the stick's wasInside flag and both colliders touching right now.
        /// </summary>
        internal override bool LegacyInside(object platform , PlayerSlot p)
        {
            HeroPlatformStick stick = (HeroPlatformStick)platform;
            if (!WasInside.Get(stick) || !p.Hero)
            {
                return false;
            }
            Collider2D heroCollider = p.Hero.GetComponent<Collider2D>();
            Collider2D platformCollider = stick.GetComponent<Collider2D>();
            return heroCollider && platformCollider && heroCollider.IsTouching(platformCollider);
        }
        internal override object LegacySurface(object platform)
        {
            Collider2D c = ((HeroPlatformStick)platform).GetComponent<Collider2D>();
            // A destroyed collider is returned as a real null, so the contact becomes
            // surface-less.
            return c is null || !c ? null : c;
        }
        internal override object Target(object platform)
        {
            return ((HeroPlatformStick)platform).SetParent;
        }
        internal override object Parent(PlayerSlot p)
        {
            return p.Hero.transform.parent;
        }
        internal override void Parent(PlayerSlot p , object parent)
        {
            // Destroyed or non-Transform parents become null before SetHeroParent is called.
            p.Hero.SetHeroParent((parent as Transform) is { } t && t ? t : null);
        }
        internal override bool ParentMatches(PlayerSlot p , object parent)
        {
            return p.Hero.transform.parent == ((parent as Transform) is { } t && t ? t : null);
        }
        internal override int Interpolation(PlayerSlot p)
        {
            return (int)p.Hero.Body.interpolation;
        }
        internal override void Interpolation(PlayerSlot p , int value)
        {
            p.Hero.Body.interpolation = (RigidbodyInterpolation2D)value;
        }
        internal override bool BodyAlive(PlayerSlot p)
        {
            return p.Hero && p.Hero.Body;
        }
        internal override object BodyCollider(PlayerSlot p)
        {
            return p.Hero ? p.Hero.GetComponent<Collider2D>() : null;
        }
        internal override object Others(object split)
        {
            // Returns null for anything but a live split with a live other collider.
            return split is not HeroPlatformCollisionSplit heroSplit || !heroSplit ||
                Other.Get(heroSplit) is not { } c || !c ? null : c;
        }
        internal override bool ColliderAlive(object collider)
        {
            Collider2D c = collider as Collider2D;
            // Alive means not destroyed, enabled and active in the hierarchy; ColliderExists only
            // requires not destroyed.
            return c is not null && c && c.enabled && c.gameObject.activeInHierarchy;
        }
        internal override bool ColliderExists(object collider)
        {
            Collider2D c = collider as Collider2D;
            return c is not null && c;
        }
        internal override bool DefinitelySeparated(object body , object surface)
        {
            // Touching colliders or a missing collider are never reported as separated.
            if (body is not Collider2D bodyCollider || surface is not Collider2D surfaceCollider ||
                !bodyCollider || !surfaceCollider || bodyCollider.IsTouching(surfaceCollider))
            {
                return false;
            }
            ColliderDistance2D distance = bodyCollider.Distance(surfaceCollider);
            return PartyPlatforms.Separated(false , distance.isValid , distance.distance , Physics2D.defaultContactOffset);
        }
        internal override bool Ignored(object body , object platform)
        {
            return Physics2D.GetIgnoreCollision((Collider2D)body , (Collider2D)platform);
        }
        internal override void Ignore(object body , object platform , bool value)
        {
            Physics2D.IgnoreCollision((Collider2D)body , (Collider2D)platform , value);
        }
        /// <summary>
        /// Registers every HeroPlatformStick and HeroPlatformCollisionSplit currently in the scene.
        /// </summary>
        internal override void Scan(PartyPlatforms owner)
        {
            foreach (HeroPlatformStick platform in Object.FindObjectsByType<HeroPlatformStick>(FindObjectsSortMode.None))
            {
                owner.Register(platform);
            }
            foreach (HeroPlatformCollisionSplit split in Object.FindObjectsByType<HeroPlatformCollisionSplit>(FindObjectsSortMode.None))
            {
                owner.RegisterSplit(split);
            }
        }
    }
}
