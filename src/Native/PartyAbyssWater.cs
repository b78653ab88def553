/*
 * Tracks, for each hazardous water host and each of eight player slots, whether that player is
 * inside, and wraps the host's native effect coroutine so each run belongs to the player who
 * started it. Contact records entries and exits in a Row of Cells and bumps a version on each
 * entry; Wrap captures that version so a run that no longer matches its cell will not start. While
 * a run is being stepped, the thread-static spawning field lets Spawned hand the matching spawned
 * effect to that run as a lease, which is released when the run is disposed. Tick, Disable,
 * DisableSurface, Retire and Clear cancel runs and drop rows once hosts, surface sources or
 * players stop being valid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    internal sealed class PartyAbyssWater
    {
        /// <summary>
        /// One player's record in one host: the handle and hero seen on the last entry, whether
        /// they are inside, and a version that entry and Retire both raise, so a run captured at an
        /// older version cannot pass Run.Inside.
        /// </summary>
        private sealed class Cell
        {
            internal ActorHandle Handle;
            internal HeroController Hero;
            internal long Version;
            internal bool Inside;
        }

        /// <summary>
        /// Per-host record. Source is read from the host once, when the row is created, and later
        /// checks use this stored value, not a fresh read.
        /// </summary>
        private sealed class Row
        {
            internal readonly SurfaceWaterRegion Source;
            /// <summary>
            /// Indexed by PlayerSlot.Index, so an index must fall in 0..7 or the array access
            /// throws.
            /// </summary>
            internal readonly Cell[] Cells = Enumerable.Range(0, 8).Select(_ => new Cell()).ToArray();
            internal readonly HashSet<Run> Runs = new HashSet<Run>();

            internal Row(SurfaceWaterRegion source)
            {
                Source = source;
            }
        }

        /// <summary>
        /// Steps one native coroutine for one player. It stops and disposes itself when the actor,
        /// host or source stops being valid, and disposing also releases its claimed effect.
        /// </summary>
        private sealed class Run : IEnumerator, IDisposable
        {
            internal readonly PartyAbyssWater owner;
            internal readonly AbyssWater Host;
            private readonly Row row;
            private readonly PlayerSlot player;
            internal readonly HeroController Hero;
            private readonly ActorHandle handle;
            private readonly long version;
            private readonly IEnumerator native;
            internal OwnedRoutine Outer;
            internal AbyssEffectLease Effect;
            private bool started, disposed, firstStep, stepping, cancelled;
            private object current;

            internal Run(PartyAbyssWater owner, AbyssWater host, Row row, PlayerSlot p, long version, IEnumerator native)
            {
                this.owner = owner;
                Host = host;
                this.row = row;
                player = p;
                Hero = p.Hero;
                handle = p.Handle;
                this.version = version;
                this.native = native;
            }

            /// <summary>
            /// The slot must still hold the exact handle and hero captured at construction and
            /// still be current in the session.
            /// </summary>
            private bool ValidActor => handle == player.Handle && ReferenceEquals(Hero, player.Hero) && owner.s.IsCurrent(player);

            /// <summary>
            /// Example: the player enters and the cell version becomes 3, and the run captures 3.
            /// The player exits and Inside becomes false; the player re-enters and the version
            /// becomes 4. This run's Inside stays false, because 4 is not 3. A replacement row for
            /// the host fails the row identity check in the same way.
            /// </summary>
            internal bool Inside => !disposed && ValidActor && owner.rows.TryGetValue(Host, out var current) && ReferenceEquals(current, row) && row.Cells[player.Index].Inside && row.Cells[player.Index].Handle == handle && row.Cells[player.Index].Version == version;

            /// <summary>
            /// On the first step the hero is returned unconditionally, because MoveNext already
            /// required Inside before that step began. Later steps return null once the player is
            /// out, so native readers see no hero.
            /// </summary>
            internal HeroController ReadHero => firstStep ? Hero : Inside ? Hero : null;

            /// <summary>
            /// Polled by Tick, which cancels any run this reports. Leaving the water is not part of
            /// this test, so a started run keeps stepping after an exit while ReadHero returns
            /// null.
            /// </summary>
            internal bool Stale => !ValidActor || !player.Requested || !player.Ready || player.Down || player.Error.Length > 0;

            public object Current => current;

            public bool MoveNext()
            {
                if (disposed) return false;
                if (cancelled)
                {
                    Dispose();
                    return false;
                }
                // Inside gates only the first step. After that, only actor validity and host and
                // source activity end the run.
                if (!ValidActor || !owner.Active(Host, row) || !started && !Inside)
                {
                    Dispose();
                    return false;
                }
                // firstStep holds only for the duration of this step; the finally block clears it.
                firstStep = !started;
                started = true;
                stepping = true;
                // The previous spawning run is saved so that a nested step of another run on the
                // same thread gives the outer run back afterwards.
                var previous = spawning;
                spawning = this;
                try
                {
                    if (!native.MoveNext())
                    {
                        Dispose();
                        return false;
                    }
                    // The native step itself may have disposed this run, for example through a
                    // cancel, so the yielded value is dropped and the run reports finished.
                    if (disposed) return false;
                    current = native.Current;
                    return true;
                }
                catch (Exception failure)
                {
                    // Cleanup runs before the failure propagates. If cleanup also throws, both
                    // exceptions are combined; otherwise the bare throw rethrows the original with
                    // its stack.
                    try { Dispose(); }
                    catch (Exception cleanup) { throw new AggregateException("Abyss water effect cleanup", failure, cleanup); }
                    throw;
                }
                finally
                {
                    spawning = previous;
                    firstStep = false;
                    stepping = false;
                    // Cancel leaves disposal to this point when it arrives mid-step, so the native
                    // iterator is not disposed while it is executing.
                    if (cancelled) Dispose();
                }
            }

            public void Reset() => throw new NotSupportedException();

            /// <summary>
            /// Idempotent. The run is detached from its row and from the owner's iterator table
            /// before any step that can throw, so lookups stop finding it even if cleanup fails.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                current = null;
                row.Runs.Remove(this);
                owner.runs.Remove(native);
                var effect = Effect;
                Effect = null;
                Exception disposal = null;
                // The effect release is attempted even when the native dispose throws. If both
                // fail, an AggregateException is raised; if only the native dispose fails, its
                // exception is rethrown with the original stack.
                try { (native as IDisposable)?.Dispose(); }
                catch (Exception failure) { disposal = failure; }
                try { effect?.Release(); }
                catch (Exception cleanup)
                {
                    if (disposal != null) throw new AggregateException("Abyss native and visual cleanup", disposal, cleanup);
                    throw;
                }
                if (disposal != null) ExceptionDispatchInfo.Capture(disposal).Throw();
            }

            internal bool For(PlayerSlot p) => ReferenceEquals(player, p);

            /// <summary>
            /// Disposes the OwnedRoutine wrapper first. The run itself is disposed here only if it
            /// is not mid-step, and the finally makes this happen even when the wrapper's disposal
            /// throws.
            /// </summary>
            internal void Cancel()
            {
                cancelled = true;
                try { Outer?.Dispose(); }
                finally { if (!stepping) Dispose(); }
            }
        }

        /// <summary>
        /// Game-facing backend; it reads the host's prefab field by name and manages tag and watch
        /// components on game objects.
        /// </summary>
        private sealed class NativeBackend : AbyssWaterBackend
        {
            private static readonly FieldAccess.InstanceField<AbyssWater, GameObject> Prefab =
                FieldAccess.Instance<AbyssWater, GameObject>("effectPrefab");

            /// <summary>
            /// The tag's Token names the lease that currently owns an effect instance. If a newer
            /// claim replaced the token, or OnDisable cleared it, Release does nothing, so a stale
            /// lease never recycles a reused instance.
            /// </summary>
            private sealed class EffectLease : AbyssEffectLease
            {
                private readonly GameObject effect;
                private readonly AbyssEffectTag tag;
                internal EffectLease(GameObject effect, AbyssEffectTag tag)
                {
                    this.effect = effect;
                    this.tag = tag;
                }

                internal override void Release()
                {
                    // The implicit bool checks also treat destroyed Unity objects as absent.
                    if (!effect || !tag || tag.Token != this) return;
                    tag.Token = null;
                    effect.Recycle();
                }
            }

            /// <summary>
            /// A destroyed host fails the Unity bool check and counts as inactive.
            /// </summary>
            internal override bool Active(AbyssWater host) => host && host.isActiveAndEnabled;
            internal override bool SourceActive(SurfaceWaterRegion source) => source && source.isActiveAndEnabled;
            internal override bool Matches(AbyssWater host, GameObject prefab) => ReferenceEquals(Prefab.Get(host), prefab);
            internal override HeroController LegacyHero(Transform target) => target ? target.GetComponent<HeroController>() : null;

            /// <summary>
            /// An existing tag on a pooled instance is reused. Setting Token to the new claim makes
            /// any earlier lease on that instance inert.
            /// </summary>
            internal override AbyssEffectLease Claim(GameObject effect)
            {
                try
                {
                    var tag = effect.GetComponent<AbyssEffectTag>() ?? effect.AddComponent<AbyssEffectTag>();
                    var claim = new EffectLease(effect, tag);
                    tag.Token = claim;
                    return claim;
                }
                catch (Exception failure)
                {
                    // A failed instance is discarded; a visible ownerless effect is not.
                    try { effect.Recycle(); }
                    catch (Exception cleanup) { throw new AggregateException("Abyss water effect claim cleanup", failure, cleanup); }
                    throw;
                }
            }

            internal override void Track(AbyssWater host, PartyAbyssWater owner)
            {
                // At most one watch is added per host object. Owner and Host are overwritten, so
                // the latest tracker receives the disable callbacks.
                var watch = host.gameObject.GetComponent<AbyssWaterWatch>() ?? host.gameObject.AddComponent<AbyssWaterWatch>();
                watch.Owner = owner;
                watch.Host = host;
            }
        }

        /// <summary>
        /// The host's own single hero field; Read and WithdrawNativeHero arbitrate it per player.
        /// </summary>
        private static readonly FieldAccess.InstanceField<AbyssWater, HeroController> NativeHero =
            FieldAccess.Instance<AbyssWater, HeroController>("insideHero");
        private static readonly FieldAccess.InstanceField<AbyssWater, SurfaceWaterRegion> NativeSource =
            FieldAccess.Instance<AbyssWater, SurfaceWaterRegion>("surfaceWater");
        /// <summary>
        /// Non-null only while Run.MoveNext is stepping a native iterator on this thread; Spawned
        /// reads it to find the claiming run.
        /// </summary>
        [ThreadStatic] private static Run spawning;

        private readonly LocalSession s;
        private readonly AbyssWaterBackend backend;
        /// <summary>
        /// Text of the most recent exception swallowed by Cancel or RetireRow, reported by
        /// Snapshot.
        /// </summary>
        internal string LastError = "";
        /// <summary>
        /// While positive, Contact refuses every call and Wrap passes iterators through untracked.
        /// </summary>
        private int clearing;
        /// <summary>
        /// Prevents Tick from re-entering itself through the cancellations it triggers.
        /// </summary>
        private bool ticking;
        private readonly Dictionary<AbyssWater, Row> rows = new Dictionary<AbyssWater, Row>(ReferenceComparer<AbyssWater>.Instance);
        private readonly HashSet<AbyssWater> disablingHosts = new HashSet<AbyssWater>(ReferenceComparer<AbyssWater>.Instance);
        private readonly HashSet<SurfaceWaterRegion> disablingSources = new HashSet<SurfaceWaterRegion>(ReferenceComparer<SurfaceWaterRegion>.Instance);
        /// <summary>
        /// Maps a native iterator to its Run. Wrap uses it to avoid wrapping twice and Read uses it
        /// to identify the caller. Weak keys do not keep iterators alive.
        /// </summary>
        private readonly ConditionalWeakTable<object, Run> runs = new ConditionalWeakTable<object, Run>();

        /// <summary>
        /// Reused buffers that let Tick finish enumerating rows before cancelling or disabling
        /// anything that mutates them.
        /// </summary>
        private readonly List<AbyssWater> inactive = new List<AbyssWater>(8);
        private readonly List<Run> stale = new List<Run>(8);

        internal PartyAbyssWater(LocalSession s) : this(s, new NativeBackend()) { }

        internal PartyAbyssWater(LocalSession s, AbyssWaterBackend backend)
        {
            this.s = s;
            this.backend = backend;
        }

        /// <summary>
        /// Returns the slot holding exactly this hero only when that slot is requested, ready and
        /// current; otherwise returns null.
        /// </summary>
        internal PlayerSlot Player(HeroController hero)
        {
            if (ReferenceEquals(hero, null)) return null;
            foreach (var p in s.Slots)
                if (ReferenceEquals(p.Hero, hero) && p.Requested && p.Ready && s.IsCurrent(p)) return p;
            return null;
        }

        internal bool Retired(HeroController hero)
        {
            // The first slot holding this hero decides the result. A hero held by no slot counts
            // as not retired.
            foreach (var p in s.Slots)
                if (ReferenceEquals(p.Hero, hero)) return !p.Requested || !p.Ready || !s.IsCurrent(p);
            return false;
        }

        // False means the native/current actor is not this slot; never perform a process-wide fallback.
        internal bool Contact(AbyssWater host, PlayerSlot p, bool exit)
        {
            // Contacts are refused during Clear, during a disable of this host, and for slots that
            // are not ready and current.
            if (clearing > 0 || disablingHosts.Contains(host) || !p.Requested || !p.Ready || !s.IsCurrent(p)) return false;
            var source = NativeSource.Get(host);
            // An exactly null source is allowed; a non-null source must be active and not itself
            // being disabled.
            if (!backend.Active(host) || !ReferenceEquals(source, null) && (!backend.SourceActive(source) || disablingSources.Contains(source))) return false;
            if (!rows.TryGetValue(host, out var row))
            {
                // The row is added before seeding and tracking, so tracking callbacks can already
                // find it.
                row = new Row(source);
                rows.Add(host, row);
                // A preserved active chandelier may already be inside. It is a read-only
                // seed; no hero field, active-limit state, or splash effect is duplicated.
                var inside = Player(NativeHero.Get(host));
                if (inside != null)
                {
                    var c = row.Cells[inside.Index];
                    c.Handle = inside.Handle;
                    c.Hero = inside.Hero;
                    // The seeded cell starts at version 1 and inside, so a run wrapped for the
                    // hero already in the water can start.
                    c.Version = 1;
                    c.Inside = true;
                }
                // If tracking throws, the row is removed so that a later Contact retries creating
                // it.
                try { backend.Track(host, this); }
                catch
                {
                    rows.Remove(host);
                    throw;
                }
                // Tracking can trigger watch callbacks that disable the host. If the row is gone
                // or replaced afterwards, the contact is refused.
                if (!rows.TryGetValue(host, out var tracked) || !ReferenceEquals(tracked, row)) return false;
            }
            // Only an exact null source counts as no source.
            if (!ReferenceEquals(row.Source, null) && (!backend.SourceActive(row.Source) || disablingSources.Contains(row.Source))) return false;
            var cell = row.Cells[p.Index];
            if (exit)
            {
                // An exit only clears Inside when it matches the recorded handle and hero, and it
                // does not change the version. A mismatched exit is still reported as handled.
                if (cell.Handle == p.Handle && ReferenceEquals(cell.Hero, p.Hero)) cell.Inside = false;
                return true;
            }
            cell.Handle = p.Handle;
            cell.Hero = p.Hero;
            // Example: version 1 becomes 2, so any run wrapped at version 1 that has not stepped
            // yet will dispose itself instead of starting.
            cell.Version++;
            cell.Inside = true;
            return true;
        }

        /// <summary>
        /// Returns either the untouched native iterator or an OwnedRoutine around a new Run. A
        /// native iterator that already has a run returns that run's wrapper.
        /// </summary>
        internal IEnumerator Wrap(AbyssWater host, IEnumerator native)
        {
            // OwnedRoutine wants the native iterator directly. Wrapping it again would
            // make the reconstructed instance registry key an unrelated wrapper. Clear
            // is process-wide cleanup and intentionally bypasses per-actor tracking.
            if (clearing > 0 || disablingHosts.Contains(host) || native is OwnedRoutine) return native;
            if (runs.TryGetValue(native, out var existing)) return existing.Outer ?? native;
            // The owner is taken from the host's hero field at wrap time and accepted only if that
            // player's cell says inside with the same handle and hero.
            var p = Player(NativeHero.Get(host));
            if (p == null || !rows.TryGetValue(host, out var row)) return native;
            var cell = row.Cells[p.Index];
            if (!cell.Inside || cell.Handle != p.Handle || !ReferenceEquals(cell.Hero, p.Hero))
                return native;
            var run = new Run(this, host, row, p, cell.Version, native);
            // The run is registered under the native iterator before it is returned, so Read can
            // identify it during the first step.
            runs.Add(native, run);
            row.Runs.Add(run);
            var outer = new OwnedRoutine(s, p, run, false, false);
            run.Outer = outer;
            return outer;
        }

        // Native local splash readers overwrite this field independently. Ask the identity map during that one call.
        internal HeroController Read(AbyssWater host, object iterator, Transform capturedTarget)
        {
            // Lookups go in order: the run that owns the calling iterator, then the hero behind
            // the captured target checked against its cell, then the host's raw field.
            if (runs.TryGetValue(iterator, out var run) && ReferenceEquals(run.Host, host))
                return run.ReadHero;
            if (!ReferenceEquals(capturedTarget, null))
            {
                var sender = Player(backend.LegacyHero(capturedTarget));
                if (sender != null && rows.TryGetValue(host, out var row))
                {
                    var c = row.Cells[sender.Index];
                    // A downed sender, or a sender whose cell is not inside with the same handle
                    // and hero, reads as no hero.
                    return sender.Down || !c.Inside || c.Handle != sender.Handle || !ReferenceEquals(c.Hero, sender.Hero) ? null : sender.Hero;
                }
            }
            return NativeHero.Get(host);
        }

        // Each run claims at most one matching effect spawned while it is being stepped.
        internal static void Spawned(GameObject prefab, GameObject effect)
        {
            // A match needs an active run on this thread with no effect yet and a prefab equal to
            // the host's effect prefab. Any other spawn is left untouched.
            var run = spawning;
            if (run != null && run.Effect == null && run.owner.backend.Matches(run.Host, prefab))
                run.Effect = run.owner.backend.Claim(effect);
        }

        /// <summary>
        /// Clears this slot's cell in every row and raises its version, so no pending run for the
        /// slot can start, then cancels the slot's runs.
        /// </summary>
        internal void Retire(PlayerSlot p)
        {
            foreach (var row in rows.Values.ToArray())
            {
                var cell = row.Cells[p.Index];
                cell.Inside = false;
                cell.Version++;
                cell.Hero = null;
                cell.Handle = default;
                // The run set is copied because each cancellation removes its run from the set.
                foreach (var r in row.Runs.ToArray()) if (r.For(p)) Cancel(r);
            }
        }

        /// <summary>
        /// Failures are stored instead of thrown, so one failing run does not stop the remaining
        /// cancellations.
        /// </summary>
        private void Cancel(Run run)
        {
            try { run.Cancel(); }
            catch (Exception failure) { LastError = failure.ToString(); }
        }

        /// <summary>
        /// The host must be active, and the row's stored source must be exactly null or active.
        /// </summary>
        private bool Active(AbyssWater host, Row row) => backend.Active(host) && (ReferenceEquals(row.Source, null) || backend.SourceActive(row.Source));

        internal void Tick()
        {
            if (ticking) return;
            ticking = true;
            try
            {
                // Collection only happens here. Runs of an inactive host are not added as stale,
                // because disabling that host cancels all of them anyway.
                foreach (var kvp in rows)
                {
                    if (!Active(kvp.Key, kvp.Value))
                    {
                        inactive.Add(kvp.Key);
                        continue;
                    }
                    foreach (var run in kvp.Value.Runs)
                        if (run.Stale) stale.Add(run);
                }
                // Stale runs are cancelled before inactive hosts are disabled.
                foreach (var r in stale) Cancel(r);
                foreach (var h in inactive) Disable(h);
            }
            finally
            {
                inactive.Clear();
                stale.Clear();
                ticking = false;
            }
        }

        internal void Disable(AbyssWater host)
        {
            // A second Disable for the same host during the first one returns at once. While the
            // host is in this set, Contact and Wrap ignore it.
            if (!disablingHosts.Add(host)) return;
            try
            {
                if (!rows.TryGetValue(host, out var row)) return;
                RetireRow(host, row);
            }
            finally
            {
                disablingHosts.Remove(host);
            }
        }

        /// <summary>
        /// The row is removed first, so every run of it fails Inside and MoveNext's activity check.
        /// The host's hero field is withdrawn next, and the runs are cancelled last.
        /// </summary>
        private void RetireRow(AbyssWater host, Row row)
        {
            // Skips rows that have already been retired or replaced for this host.
            if (!rows.TryGetValue(host, out var current) || !ReferenceEquals(current, row)) return;
            rows.Remove(host);
            try { WithdrawNativeHero(host, row); }
            catch (Exception failure) { LastError = failure.ToString(); }
            foreach (var run in row.Runs.ToArray()) Cancel(run);
        }

        /// <summary>
        /// Clears the host's hero field only when it holds a hero recorded in one of this row's
        /// cells whose slot still has that handle and is current. Any other hero is left in place.
        /// Indexes s.Slots by cell position, so the session needs at least as many slots as cells.
        /// </summary>
        private void WithdrawNativeHero(AbyssWater host, Row row)
        {
            var native = NativeHero.Get(host);
            if (ReferenceEquals(native, null)) return;
            for (var i = 0; i < row.Cells.Length; i++)
            {
                var cell = row.Cells[i];
                var player = s.Slots[i];
                if (ReferenceEquals(cell.Hero, native) && cell.Handle == player.Handle && s.IsCurrent(player))
                {
                    NativeHero.Set(host, null);
                    return;
                }
            }
        }

        internal void DisableSurface(SurfaceWaterRegion source)
        {
            // A nested call for the same source returns at once. While the source is in this set,
            // Contact refuses hosts that use it.
            if (!disablingSources.Add(source)) return;
            try
            {
                // Copied because RetireRow removes entries from rows.
                foreach (var row in rows.ToArray())
                    if (ReferenceEquals(row.Value.Source, source))
                        RetireRow(row.Key, row.Value);
            }
            finally
            {
                disablingSources.Remove(source);
            }
        }

        internal void Clear()
        {
            // Nested Clear calls keep the count positive until the outermost one ends.
            clearing++;
            try
            {
                // Disable uses the same row retirement and native-owner withdrawal path.
                foreach (var host in rows.Keys.ToArray()) Disable(host);
            }
            finally
            {
                // Empties the table even if a Disable threw partway through.
                rows.Clear();
                clearing--;
            }
        }

        /// <summary>
        /// Counts for diagnostics: tracked hosts, live runs and the last stored error.
        /// </summary>
        internal object Snapshot()
        {
            return new { regions = rows.Count, routines = rows.Values.Sum(r => r.Runs.Count), error = LastError };
        }
    }

    internal sealed class AbyssEffectTag : MonoBehaviour
    {
        internal object Token;
        /// <summary>
        /// Clearing the token on deactivation makes any lease still held by a run a no-op, so it
        /// cannot recycle an instance that has left play.
        /// </summary>
        void OnDisable() => Token = null;
    }

    internal sealed class AbyssWaterWatch : MonoBehaviour
    {
        internal PartyAbyssWater Owner;
        internal AbyssWater Host;
        /// <summary>
        /// Both callbacks can fire for one object. Disable's guard and its row lookup make the
        /// second call do nothing once the row is gone.
        /// </summary>
        void OnDisable() { if (!ReferenceEquals(Host, null)) Owner?.Disable(Host); }
        void OnDestroy() { if (!ReferenceEquals(Host, null)) Owner?.Disable(Host); }
    }
}
