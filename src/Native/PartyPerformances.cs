/*
 * Extends particle-trigger hazards and the instrument performance area to the extra player slots
 * of a local session, and declares the backend contracts for performance and platform handling.
 * PartyParticleHits adds each guest's hitbox collider to the trigger module of damaging particle
 * systems and keeps a per-emitter list of what it added so it can take it back out. On a trigger
 * callback it maps the touched colliders back to slots and runs each slot's damage check inside
 * that slot's context. PartyPerformances keeps one region per slot index, stamped with the slot's
 * handle. It drops or cancels entries that go stale, merges per-slot affected states by strength,
 * and filters the native start/stop callbacks down to the slot that owns them. Its NativeBackend
 * reaches the region type's members by name through FieldAccess.
 */
namespace Cyrorix.Silksong.Native;

using Cyrorix.Silksong.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Arrays are indexed by slot index with room for 8 slots. Guest loops start at 1, so slot 0 is
/// never added to a trigger and keeps only the colliders the trigger already had.
/// </summary>
sealed class PartyParticleHits
{
    readonly LocalSession s;
    /// <summary>
    /// Keyed through ReferenceComparer, so entries match by instance. Each Emitter remembers which
    /// colliders this class added to that system.
    /// </summary>
    readonly Dictionary<ParticleDamageHero, Emitter> emitters = new Dictionary<ParticleDamageHero, Emitter>(ReferenceComparer<ParticleDamageHero>.Instance);
    /// <summary>
    /// Scratch list for dead entries, removed after enumeration because a Dictionary cannot change
    /// while it is being iterated.
    /// </summary>
    readonly List<ParticleDamageHero> retired = new List<ParticleDamageHero>();
    /// <summary>
    /// Cached hitbox collider per guest slot. Entry 0 always stays null.
    /// </summary>
    readonly Collider2D[] guests = new Collider2D[8];
    /// <summary>
    /// The handle each guests entry was resolved for. default means there is no usable guest in
    /// that slot, and any change here triggers a resync of every emitter.
    /// </summary>
    readonly ActorHandle[] handles = new ActorHandle[8];
    /// <summary>
    /// Reused buffer for GetTriggerParticles, so no list is allocated per callback.
    /// </summary>
    readonly List<ParticleSystem.Particle> particles = new List<ParticleSystem.Particle>(64);
    /// <summary>
    /// Scene handle of the last source scan. int.MinValue forces a scan the first time a guest
    /// appears and again after Clear.
    /// </summary>
    int scene = int.MinValue;

    internal PartyParticleHits(LocalSession session)
        => s = session;

    /// <summary>
    /// Only systems whose trigger fires a Callback on enter and already lists at least one collider
    /// are stored, since no callback would reach Route otherwise. Rejected sources are not
    /// remembered, so each later scan checks them again. An already known source is just resynced.
    /// </summary>
    internal void Track(ParticleDamageHero source)
    {
        if (!source) return;
        if (emitters.TryGetValue(source, out var known))
        {
            Sync(source, known);
            return;
        }
        var system = source.GetComponent<ParticleSystem>();
        if (!system || !system.trigger.enabled ||
            system.trigger.enter != ParticleSystemOverlapAction.Callback ||
            system.trigger.colliderCount == 0)
            return;
        var emitter = new Emitter(system);
        emitters.Add(source, emitter);
        Sync(source, emitter);
    }

    /// <summary>
    /// Run each frame with the current scene handle. It refreshes the guest table, scans for
    /// sources once per scene while any guest exists, and resyncs every emitter only when some
    /// guest entry changed.
    /// </summary>
    internal void Tick(int sceneHandle)
    {
        var changed = false;
        var anyGuest = false;
        for (var i = 1; i < guests.Length; i++)
        {
            var p = s.Slots[i];
            // A slot counts as a guest only if it is Ready, has a Hero and is current for the
            // session. Otherwise it maps to default.
            var handle = !p.Ready || !p.Hero || !s.IsCurrent(p) ? default(ActorHandle) : p.Handle;
            // The collider is also re-resolved when the handle is unchanged but the cached
            // collider was destroyed.
            if (handle != handles[i] || (handle != default(ActorHandle) && !guests[i]))
            {
                handles[i] = handle;
                changed = true;
                var box = handle == default(ActorHandle) ? null : HeroBoxField.Get(p.Hero);
                guests[i] = box ? box.GetComponent<Collider2D>() : null;
            }
            if (guests[i])
                anyGuest = true;
        }
        // While no guest exists the scan is skipped and scene keeps its old value, so the scan
        // happens once a guest joins. Inactive objects are included.
        if (anyGuest && scene != sceneHandle)
        {
            scene = sceneHandle;
            foreach (var source in UnityEngine.Object.FindObjectsByType<ParticleDamageHero>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Track(source);
        }
        // Entries whose source or particle system was destroyed are dropped here instead of being
        // synced.
        if (!changed) return;
        retired.Clear();
        foreach (var pair in emitters)
        {
            if (pair.Key && pair.Value.System)
                Sync(pair.Key, pair.Value);
            else
                retired.Add(pair.Key);
        }
        foreach (var source in retired)
            emitters.Remove(source);
        retired.Clear();
    }

    /// <summary>
    /// Removes added colliders that were destroyed or are no longer guests, going backward so
    /// RemoveAt keeps indices valid. It then adds every live guest missing from the trigger.
    /// Colliders that were already present before are never recorded in Added, so they are never
    /// removed. Any exception goes to Report, which can leave a partial sync.
    /// </summary>
    void Sync(ParticleDamageHero source, Emitter emitter)
    {
        try
        {
            // The trigger module is a struct, but writes through it reach the native particle
            // system.
            var trigger = emitter.System.trigger;
            for (var i = emitter.Added.Count - 1; i >= 0; i--)
            {
                var collider = emitter.Added[i];
                if (!collider || Array.IndexOf(guests, collider) < 0)
                {
                    Remove(trigger, collider);
                    emitter.Added.RemoveAt(i);
                }
            }
            for (var i = 1; i < guests.Length; i++)
            {
                var guest = guests[i];
                if (!guest || Has(trigger, guest)) continue;
                trigger.AddCollider(guest);
                // If the add did not take, the exception aborts the rest of this sync and is
                // reported.
                if (!Has(trigger, guest))
                    throw new InvalidOperationException("Unity did not register a guest collider.");
                if (!emitter.Added.Contains(guest))
                    emitter.Added.Add(guest);
            }
            // The query mode is set to All while any guest collider is added, and put back to the
            // mode recorded at tracking time when none remain.
            trigger.colliderQueryMode = emitter.Added.Count > 0 ? ParticleSystemColliderQueryMode.All : emitter.QueryMode;
        }
        catch (Exception e)
        {
            Report(source, e);
        }
    }

    /// <summary>
    /// Returns false when the source is unknown, has no added guests, or its system is destroyed,
    /// so the caller can fall back. Otherwise it returns true, even when an error was reported.
    /// Touched slots are collected as a bit mask: guests in slots 1 and 3 give hit = 2 + 8 = 10.
    /// Slot 0 can also be set if Resolve maps a collider to it. The int mask needs slot indices
    /// below 32.
    /// </summary>
    internal bool Route(ParticleDamageHero source)
    {
        if (!emitters.TryGetValue(source, out var emitter) || emitter.Added.Count == 0 || !emitter.System)
            return false;
        var hit = 0;
        try
        {
            particles.Clear();
            // Fills particles with the particles that entered this frame and outputs, for each
            // one, the colliders it touched.
            var count = emitter.System.GetTriggerParticles(ParticleSystemTriggerEventType.Enter, particles, out var colliders);
            for (var i = 0; i < count; i++)
            {
                for (int j = 0, n = colliders.GetColliderCount(i); j < n; j++)
                {
                    var collider = colliders.GetCollider(i, j);
                    var owner = collider ? s.Resolve(collider) : null;
                    if (owner != null && s.IsCurrent(owner))
                        hit |= 1 << owner.Index;
                }
            }
            foreach (var slot in s.Slots)
            {
                // Each slot is tested once against the mask, so a slot touched by several
                // particles gets at most one damage check per call.
                if ((hit & (1 << slot.Index)) == 0 || !NativeHooks.ContactAllowed(s, slot)) continue;
                using (s.Context.Enter(slot, false))
                {
                    var box = HeroBoxField.Get(slot.Hero);
                    // HeroBox.Inactive is read after the slot's context has been entered.
                    if (box && !HeroBox.Inactive)
                        box.CheckForDamage(source.gameObject);
                }
            }
        }
        catch (Exception e)
        {
            Report(source, e);
        }
        finally
        {
            // Cleared in finally so particle data is not held between callbacks.
            particles.Clear();
        }
        return true;
    }

    /// <summary>
    /// ReferenceEquals bypasses Unity's overloaded equality, so a destroyed collider still matches
    /// its own entry instead of comparing equal to null.
    /// </summary>
    static bool Has(ParticleSystem.TriggerModule trigger, Component value)
    {
        for (int i = 0, n = trigger.colliderCount; i < n; i++)
        {
            if (ReferenceEquals(trigger.GetCollider(i), value))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Removes only the last matching entry, scanning from the end.
    /// </summary>
    static void Remove(ParticleSystem.TriggerModule trigger, Component value)
    {
        for (var i = trigger.colliderCount - 1; i >= 0; i--)
        {
            if (ReferenceEquals(trigger.GetCollider(i), value))
            {
                trigger.RemoveCollider(i);
                return;
            }
        }
    }

    /// <summary>
    /// Writes a record only while tracing is enabled, keyed by the source's instance id and
    /// carrying the innermost exception message.
    /// </summary>
    void Report(ParticleDamageHero source, Exception error)
    {
        if (s.Trace?.Enabled ?? false)
            s.Trace.RecordLimited("incoming", 0, "particle/" + source.GetInstanceID(),
                "particle contact error source=" + source.name + " " + error.GetBaseException().Message);
    }

    /// <summary>
    /// guests and handles are emptied first, so the Sync run on each live emitter strips every
    /// collider it added and restores the saved query mode. Emptying emitters first would leave
    /// guest colliders inside the triggers.
    /// </summary>
    internal void Clear()
    {
        Array.Clear(guests, 0, guests.Length);
        Array.Clear(handles, 0, handles.Length);
        foreach (var pair in emitters)
        {
            if (pair.Key && pair.Value.System)
                Sync(pair.Key, pair.Value);
        }
        emitters.Clear();
        retired.Clear();
        particles.Clear();
        scene = int.MinValue;
    }

    /// <summary>
    /// Reads the hero controller's heroBox field by name.
    /// </summary>
    static readonly FieldAccess.InstanceField<HeroController, HeroBox> HeroBoxField = FieldAccess.Instance<HeroController, HeroBox>("heroBox");

    /// <summary>
    /// QueryMode is captured when the system is first tracked, before this class changes it. Added
    /// starts with room for the 7 guest slots.
    /// </summary>
    sealed class Emitter
    {
        internal readonly ParticleSystem System;
        internal readonly ParticleSystemColliderQueryMode QueryMode;
        internal readonly List<Collider2D> Added = new List<Collider2D>(7);

        internal Emitter(ParticleSystem system)
        {
            System = system;
            QueryMode = system.trigger.colliderQueryMode;
        }
    }
}

/// <summary>
/// Regions are passed as plain object, so PartyPerformances can run against any backend. By default
/// Exists is true, Silence does nothing, and Owner returns null, which marks a callback as shared.
/// </summary>
abstract class PerformanceBackend
{
    internal abstract object Current { get; set; }
    internal abstract bool Available(object region);
    internal abstract bool Playing(object region);
    internal abstract void Stop(object region);
    internal abstract HeroPerformanceRegion.AffectedState Affected(object region, Transform target, bool unlimited);
    internal abstract HeroPerformanceRegion.AffectedState AffectedRadius(object region, Transform target, float radius);
    internal abstract bool InRange(object region, Vector2 point, float range);
    internal abstract Action Notification(bool started);
    internal virtual bool Exists(object region) => true;
    internal virtual void Silence(object region) { }
    internal virtual PlayerSlot Owner(Delegate callback) => null;
}

/// <summary>
/// Holds one Region per slot index. An entry counts only while its stored handle equals the slot's
/// handle, the slot is current and the backend says the region exists. Exceptions from callbacks
/// and cancellation are stored as text in LastError instead of being thrown.
/// </summary>
sealed class PartyPerformances
{
    readonly LocalSession s;
    readonly PerformanceBackend backend;
    readonly Region[] regions = new Region[8];
    internal string LastError = "";

    internal PartyPerformances(LocalSession s) : this(s, new NativeBackend(s)) { }

    internal PartyPerformances(LocalSession s, PerformanceBackend backend)
    {
        this.s = s;
        this.backend = backend;
    }

    /// <summary>
    /// Ignored for slots that are not current. The same region with the same handle is a no-op.
    /// Otherwise the old entry is retired first, which stops and silences it, and a null region
    /// simply clears the slot.
    /// </summary>
    internal void Bind(PlayerSlot p, object region)
    {
        if (!s.IsCurrent(p)) return;
        var row = regions[p.Index];
        if (row != null && row.Body == region && row.Handle == p.Handle) return;
        if (row != null)
            Retire(p);
        regions[p.Index] = region == null ? null : new Region(region, p.Handle);
    }

    bool Current(PlayerSlot p, Region region) =>
        region != null && region.Handle == p.Handle && s.IsCurrent(p) && backend.Exists(region.Body);

    /// <summary>
    /// Also requires the region to be available, the slot to be Eligible under PartySwitches, and
    /// the backend to report it as playing.
    /// </summary>
    bool Playing(PlayerSlot p, Region region) =>
        Current(p, region) && backend.Available(region.Body) && PartySwitches.Eligible(s, p) && backend.Playing(region.Body);

    /// <summary>
    /// Points the backend's single Current at this slot's region, or at null when the entry is
    /// stale, so code that reads that single field sees this slot's region.
    /// </summary>
    internal void Apply(PlayerSlot p) =>
        backend.Current = Current(p, regions[p.Index]) ? regions[p.Index].Body : null;

    /// <summary>
    /// Recomputed on every read, with no caching.
    /// </summary>
    internal int Count
    {
        get
        {
            var count = 0;
            foreach (var p in s.Slots)
            {
                if (Playing(p, regions[p.Index]))
                    count++;
            }
            return count;
        }
    }

    internal bool Any => Count > 0;

    internal bool IsPersonal => s.Context.Current != null && !s.Context.IsTargetSelection;

    /// <summary>
    /// Shared callbacks (owner null) are kept only for the first start or the last stop: Count is 1
    /// when starting, or 0 when stopping. So if slot 2 starts while slot 1 plays, Count is 2 and
    /// shared listeners are not told again. Owned callbacks are kept only for the calling slot, and
    /// under target selection the caller is null, so none are kept. The returned action checks
    /// everything again when invoked and runs each callback in its owner's context.
    /// </summary>
    internal Action Notification(bool started)
    {
        var caller = s.Context.IsTargetSelection ? null : s.Context.Current ?? s.Primary;
        var shared = Count == (started ? 1 : 0);
        var all = backend.Notification(started);
        if (all == null) return null;
        var selected = new List<(Action callback, PlayerSlot owner, ActorHandle handle)>();
        foreach (var callback in all.GetInvocationList())
        {
            var owner = backend.Owner(callback);
            // Reads as: owner == null ? shared : (owner is the caller and is current).
            if (owner == null ? shared : ReferenceEquals(owner, caller) && s.IsCurrent(owner))
                selected.Add(((Action) callback, owner, owner == null ? default(ActorHandle) : owner.Handle));
        }
        if (selected.Count == 0) return null;
        return () =>
        {
            foreach (var (callback, owner, handle) in selected)
            {
                // Skips an owner whose handle changed since selection, meaning the slot was
                // reused.
                if (owner != null && (owner.Handle != handle || !s.IsCurrent(owner))) continue;
                if (owner == null
                        ? Any != started
                        : !Current(owner, regions[owner.Index]) || backend.Playing(regions[owner.Index].Body) != started)
                    continue;
                try
                {
                    // Shared callbacks run in the primary slot's context with the flag set to
                    // true. An exception is stored so the remaining callbacks still run.
                    using (s.Context.Enter(owner ?? s.Primary, owner == null))
                        callback();
                }
                catch (Exception e)
                {
                    LastError = e.ToString();
                }
            }
        };
    }

    /// <summary>
    /// Ranks ActiveInner over ActiveOuter over None. Any other value counts as None. Example:
    /// (ActiveOuter, None) gives ActiveOuter.
    /// </summary>
    static HeroPerformanceRegion.AffectedState Stronger(HeroPerformanceRegion.AffectedState a, HeroPerformanceRegion.AffectedState b)
    {
        if (a == HeroPerformanceRegion.AffectedState.ActiveInner || b == HeroPerformanceRegion.AffectedState.ActiveInner)
            return HeroPerformanceRegion.AffectedState.ActiveInner;
        if (a != HeroPerformanceRegion.AffectedState.ActiveOuter && b != HeroPerformanceRegion.AffectedState.ActiveOuter)
            return HeroPerformanceRegion.AffectedState.None;
        return HeroPerformanceRegion.AffectedState.ActiveOuter;
    }

    /// <summary>
    /// Returns None when no slot is playing.
    /// </summary>
    internal HeroPerformanceRegion.AffectedState Affected(Transform target, bool unlimited)
    {
        var state = HeroPerformanceRegion.AffectedState.None;
        foreach (var p in s.Slots)
        {
            if (Playing(p, regions[p.Index]))
                state = Stronger(state, backend.Affected(regions[p.Index].Body, target, unlimited));
        }
        return state;
    }

    internal HeroPerformanceRegion.AffectedState AffectedRadius(Transform target, float radius)
    {
        var state = HeroPerformanceRegion.AffectedState.None;
        foreach (var p in s.Slots)
        {
            if (Playing(p, regions[p.Index]))
                state = Stronger(state, backend.AffectedRadius(regions[p.Index].Body, target, radius));
        }
        return state;
    }

    /// <summary>
    /// Stops at the first playing slot whose region covers the point.
    /// </summary>
    internal bool InRange(Vector2 point, float range)
    {
        foreach (var p in s.Slots)
        {
            if (Playing(p, regions[p.Index]) && backend.InRange(regions[p.Index].Body, point, range))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Retires the first slot holding this region. Returns true only for a guest slot, and false
    /// for the primary slot or an unknown region.
    /// </summary>
    internal bool Destroy(object region)
    {
        foreach (var p in s.Slots)
        {
            var row = regions[p.Index];
            if (row != null && row.Body == region)
            {
                Retire(p);
                return p.Index != 0;
            }
        }
        return false;
    }

    /// <summary>
    /// Does nothing unless the entry is still current and playing. The stop runs inside the slot's
    /// context.
    /// </summary>
    void Stop(PlayerSlot p, Region row)
    {
        if (!Current(p, row) || !backend.Playing(row.Body)) return;
        using (s.Context.Enter(p, false))
            backend.Stop(row.Body);
    }

    /// <summary>
    /// Silence runs even when Stop throws or the region was not playing. Each failure is stored,
    /// and a later one overwrites an earlier one in LastError.
    /// </summary>
    internal void Cancel(PlayerSlot p)
    {
        var row = regions[p.Index];
        if (!Current(p, row)) return;
        using (s.Context.Enter(p, false))
        {
            try
            {
                Stop(p, row);
            }
            catch (Exception e)
            {
                LastError = e.ToString();
            }
            finally
            {
                try
                {
                    backend.Silence(row.Body);
                }
                catch (Exception e)
                {
                    LastError = e.ToString();
                }
            }
        }
    }

    /// <summary>
    /// The entry is cleared even if Cancel throws, but only if the slot has not received a
    /// different entry in the meantime.
    /// </summary>
    internal void Retire(PlayerSlot p)
    {
        var row = regions[p.Index];
        if (row == null) return;
        try
        {
            Cancel(p);
        }
        catch (Exception e)
        {
            LastError = e.ToString();
        }
        finally
        {
            if (regions[p.Index] == row)
                regions[p.Index] = null;
        }
    }

    /// <summary>
    /// Stale entries are dropped without being stopped. An entry that is current and still
    /// performing natively, but fails Playing because it is unavailable or not Eligible, is
    /// cancelled and kept.
    /// </summary>
    internal void Tick()
    {
        foreach (var p in s.Slots)
        {
            var row = regions[p.Index];
            if (row == null || Playing(p, row)) continue;
            if (!Current(p, row))
                regions[p.Index] = null;
            else if (backend.Playing(row.Body))
                Cancel(p);
        }
    }

    /// <summary>
    /// Cancels every bound slot but keeps the entries, unlike Clear.
    /// </summary>
    internal void StopAll()
    {
        foreach (var p in s.Slots)
        {
            if (regions[p.Index] != null)
                Cancel(p);
        }
    }

    /// <summary>
    /// Records the primary's region while it is still current, retires every slot, then assigns
    /// that region (or null) back to backend.Current.
    /// </summary>
    internal void Clear()
    {
        var primary = Current(s.Primary, regions[0]) ? regions[0].Body : null;
        foreach (var p in s.Slots)
            Retire(p);
        backend.Current = primary;
    }

    /// <summary>
    /// Anonymous object holding the live playing count and the last stored error.
    /// </summary>
    internal object Snapshot() => new { performing = Count, error = LastError };

    internal object PrimaryFallback => backend.Current;

    internal static Action NativeNotification(bool started) => NativeBackend.ReadNotification(started);

    sealed class Region
    {
        internal readonly object Body;
        internal readonly ActorHandle Handle;

        internal Region(object body, ActorHandle handle)
        {
            Body = body;
            Handle = handle;
        }
    }

    /// <summary>
    /// Reaches the region type's members by name through the FieldAccess accessors below.
    /// </summary>
    sealed class NativeBackend : PerformanceBackend
    {
        readonly LocalSession s;

        internal NativeBackend(LocalSession s)
            => this.s = s;

        internal override object Current
        {
            get => Instance.Get();
            // The cast throws for a non-region object. Null passes through.
            set => Instance.Set((HeroPerformanceRegion) value);
        }

        /// <summary>
        /// Uses Unity's bool conversion, so a destroyed region counts as missing.
        /// </summary>
        internal override bool Exists(object region) =>
            region is HeroPerformanceRegion r && r;

        internal override bool Available(object region) =>
            region is HeroPerformanceRegion r && r && r.isActiveAndEnabled;

        internal override bool Playing(object region) =>
            IsPlaying.Get((HeroPerformanceRegion) region);

        /// <summary>
        /// Ignores its argument and clears the static IsPerforming flag. PartyPerformances calls it
        /// inside the owning slot's context.
        /// </summary>
        internal override void Stop(object region) =>
            HeroPerformanceRegion.IsPerforming = false;

        /// <summary>
        /// Each coroutine field is nulled before its routine is stopped, so the field is cleared
        /// even if StopCoroutine throws. Every step runs through Attempt so one failure does not
        /// skip the rest. All failures are rethrown together, and Cancel stores them.
        /// </summary>
        internal override void Silence(object region)
        {
            var r = (HeroPerformanceRegion) region;
            var errors = new List<Exception>();

            void Attempt(Action action)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    errors.Add(e);
                }
            }

            foreach (var field in Routines)
            {
                var routine = field.Get(r);
                field.Set(r, null);
                if (routine != null)
                    Attempt(() => r.StopCoroutine(routine));
            }
            Attempt(() =>
            {
                var source = Amplify.Get(r);
                if (source) source.Stop();
            });
            Attempt(() =>
            {
                var source = Instrument.Get(r);
                if (source) source.Stop();
            });
            Attempt(() =>
            {
                var effect = EffectA.Get(r);
                if (effect) effect.gameObject.SetActive(false);
            });
            Attempt(() =>
            {
                var effect = EffectB.Get(r);
                if (effect) effect.gameObject.SetActive(false);
            });
            if (errors.Count > 0)
                throw new AggregateException("Needolin cancellation", errors);
        }

        internal override HeroPerformanceRegion.AffectedState Affected(object region, Transform target, bool unlimited) =>
            NativeAffected((HeroPerformanceRegion) region, target, unlimited);

        internal override HeroPerformanceRegion.AffectedState AffectedRadius(object region, Transform target, float radius) =>
            NativeRadius((HeroPerformanceRegion) region, target, radius);

        internal override bool InRange(object region, Vector2 point, float range) =>
            NativeRange((HeroPerformanceRegion) region, point, range);

        /// <summary>
        /// Returns the current StartedPerforming or StoppedPerforming delegate, which is null when
        /// nothing is subscribed.
        /// </summary>
        internal override Action Notification(bool started) =>
            started ? Started.Get() : Stopped.Get();

        /// <summary>
        /// Maps the callback's Target object to a slot through the session.
        /// </summary>
        internal override PlayerSlot Owner(Delegate callback) =>
            s.ResolveDelegateOwner(callback.Target);

        /// <summary>
        /// Same read as Notification but static, so NativeNotification can use it without a backend
        /// instance.
        /// </summary>
        internal static Action ReadNotification(bool started) =>
            started ? Started.Get() : Stopped.Get();

        static readonly FieldAccess.StaticField<HeroPerformanceRegion> Instance = FieldAccess.Static<HeroPerformanceRegion>(typeof(HeroPerformanceRegion), "_instance");
        static readonly FieldAccess.InstanceField<HeroPerformanceRegion, bool> IsPlaying = FieldAccess.Instance<HeroPerformanceRegion, bool>("isPerforming");
        static readonly FieldAccess.StaticField<Action> Started = FieldAccess.Static<Action>(typeof(HeroPerformanceRegion), "StartedPerforming");
        static readonly FieldAccess.StaticField<Action> Stopped = FieldAccess.Static<Action>(typeof(HeroPerformanceRegion), "StoppedPerforming");
        /// <summary>
        /// Open-instance delegates bound to the named methods with these parameter types. The first
        /// delegate argument is the region instance.
        /// </summary>
        static readonly Func<HeroPerformanceRegion, Transform, bool, HeroPerformanceRegion.AffectedState> NativeAffected =
            FieldAccess.OpenMethod<Func<HeroPerformanceRegion, Transform, bool, HeroPerformanceRegion.AffectedState>>(
                typeof(HeroPerformanceRegion), "InternalGetAffectedRange", new[] { typeof(Transform), typeof(bool) });
        static readonly Func<HeroPerformanceRegion, Transform, float, HeroPerformanceRegion.AffectedState> NativeRadius =
            FieldAccess.OpenMethod<Func<HeroPerformanceRegion, Transform, float, HeroPerformanceRegion.AffectedState>>(
                typeof(HeroPerformanceRegion), "InternalGetAffectedRangeWithRadius", new[] { typeof(Transform), typeof(float) });
        static readonly Func<HeroPerformanceRegion, Vector2, float, bool> NativeRange =
            FieldAccess.OpenMethod<Func<HeroPerformanceRegion, Vector2, float, bool>>(
                typeof(HeroPerformanceRegion), "InternalIsInRange", new[] { typeof(Vector2), typeof(float) });
        /// <summary>
        /// Coroutine fields that Silence clears and stops.
        /// </summary>
        static readonly FieldAccess.InstanceField<HeroPerformanceRegion, Coroutine>[] Routines =
        {
            FieldAccess.Instance<HeroPerformanceRegion, Coroutine>("amplifyAudioFadeRoutine"),
            FieldAccess.Instance<HeroPerformanceRegion, Coroutine>("endAmplifyEffectRoutineA"),
            FieldAccess.Instance<HeroPerformanceRegion, Coroutine>("endAmplifyEffectRoutineB"),
        };
        static readonly FieldAccess.InstanceField<HeroPerformanceRegion, AudioSource> Amplify = FieldAccess.Instance<HeroPerformanceRegion, AudioSource>("amplifyAudioSource");
        static readonly FieldAccess.InstanceField<HeroPerformanceRegion, AudioSource> Instrument = FieldAccess.Instance<HeroPerformanceRegion, AudioSource>("needolinAudioSource");
        static readonly FieldAccess.InstanceField<HeroPerformanceRegion, Animator> EffectA = FieldAccess.Instance<HeroPerformanceRegion, Animator>("amplifyEffect");
        static readonly FieldAccess.InstanceField<HeroPerformanceRegion, Animator> EffectB = FieldAccess.Instance<HeroPerformanceRegion, Animator>("amplifyEffectB");
    }
}

/// <summary>
/// Platforms, colliders, parents and bodies are passed as plain object. The virtual defaults report
/// no legacy hit or surface, compare parents with reference ==, treat any collider as existing,
/// never report separation, and scan nothing.
/// </summary>
abstract class PlatformBackend
{
    internal abstract bool Active(object platform);
    internal abstract bool Moving(object platform);
    internal abstract bool HasTracker(object platform);
    internal abstract bool Inside(object platform, PlayerSlot p);
    internal abstract bool Forced(object platform, PlayerSlot p);
    internal abstract bool Grounded(PlayerSlot p);
    internal abstract object Target(object platform);
    internal abstract object Parent(PlayerSlot p);
    internal abstract void Parent(PlayerSlot p, object parent);
    internal abstract int Interpolation(PlayerSlot p);
    internal abstract void Interpolation(PlayerSlot p, int value);
    internal abstract bool BodyAlive(PlayerSlot p);
    internal abstract object BodyCollider(PlayerSlot p);
    internal abstract object Others(object split);
    internal abstract bool ColliderAlive(object collider);
    internal abstract bool Ignored(object body, object platform);
    internal abstract void Ignore(object body, object platform, bool value);
    internal virtual bool LegacyInside(object platform, PlayerSlot p) => false;
    internal virtual object LegacySurface(object platform) => null;
    internal virtual bool ParentMatches(PlayerSlot p, object parent) => Parent(p) == parent;
    internal virtual bool ColliderExists(object collider) => true;
    internal virtual bool DefinitelySeparated(object body, object surface) => false;
    internal virtual void Scan(PartyPlatforms owner) { }
}
