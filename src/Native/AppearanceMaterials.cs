/*
 * Tints a body's materials through a backend and can put the untinted originals back. Draw reads
 * the current list and maps each entry back to its untinted source through recorded leases. It
 * then asks the backend for a replacement per slot and writes the list only if it differs and has
 * not changed since the read. Leases planned in a Draw become the committed set only when that
 * Draw succeeds, so Restore can undo both committed and partly applied tints. Draw rechecks
 * backend.Current after every step that can change it, and a failed check falls back to Restore.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyrorix.Silksong.Native {
// Keeps material identities owned by each body instead of assuming
// that slot N has the same material on every native character.
internal abstract class AppearanceMaterialBackend<T> where T : class {
    internal abstract bool Available { get; }
    internal abstract bool Current { get; }
    internal abstract void Read(List<T> materials);
    internal abstract void Write(List<T> materials);
    /// <summary>
    /// Returns the material for a slot given its untinted source; returning the source itself or
    /// null records no lease for that slot.
    /// </summary>
    internal abstract T Tint(int slot, T source);
}

internal sealed class AppearanceMaterials<T> where T : class {
    internal const int SlotLimit = 32;
    private struct Lease {
        internal T Source, Applied;
    }
    private readonly AppearanceMaterialBackend<T> backend;
    /// <summary>
    /// Scratch lists reused on each call; probe holds a second read used to detect a change between
    /// reading and writing.
    /// </summary>
    private readonly List<T> observed = new List<T>(2), desired = new List<T>(2), probe = new List<T>(2);
    /// <summary>
    /// Each lease pairs an untinted source with the tinted material put in its place, and a default
    /// lease marks an untouched slot. On success the two lists swap roles, so neither is
    /// reallocated.
    /// </summary>
    private List<Lease> committed = new List<Lease>(2), planned = new List<Lease>(2);
    internal int Count { get; private set; }

    internal AppearanceMaterials(AppearanceMaterialBackend<T> backend) { this.backend = backend; }
    private static bool Same(List<T> a, List<T> b) {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }
    private static T Original(T material, List<Lease> leases) {
        // Maps a material that some lease applied back to that lease's source and returns any
        // other material unchanged; default leases are skipped, so null also comes back as null.
        for (int i = 0; i < leases.Count; i++) if (leases[i].Applied != null && ReferenceEquals(material, leases[i].Applied)) return leases[i].Source;
        return material;
    }
    private void Forget() {
        observed.Clear(); desired.Clear(); probe.Clear();
        committed.Clear(); planned.Clear(); Count = 0;
    }

    // True only after observing the current array and publishing
    // either a fully planned update or an already-current array.
    internal bool Draw() {
        if (!backend.Available) { Forget(); return false; }
        if (!backend.Current) { Restore(); return false; }
        try {
            // A plan left by an earlier call that did not finish is undone before reading.
            if (planned.Count > 0) Restore();
            backend.Read(observed);
            Count = observed.Count;
            if (!backend.Current || Count > SlotLimit) { Restore(); return false; }
            desired.Clear(); planned.Clear();
            for (int i = 0; i < observed.Count; i++) {
                // Going through committed leases first means retinting starts from the source: a
                // slot showing tinted X that a lease made from A is tinted again from A, not from
                // X.
                T source = Original(observed[i], committed), tinted = backend.Tint(i, source) ?? source;
                desired.Add(tinted);
                planned.Add(source != null && !ReferenceEquals(source, tinted) ? new Lease { Source = source, Applied = tinted } : default(Lease));
                if (!backend.Current) { Restore(); return false; }
            }
            if (!Same(observed, desired)) {
                // Writes only if a fresh read still matches the first one, so a change made by
                // other code in between is not overwritten.
                backend.Read(probe);
                if (!backend.Current || !Same(observed, probe)) { Restore(); return false; }
                backend.Write(desired);
                if (!backend.Current) { Restore(); return false; }
            }
            { List<Lease> owned = committed; committed = planned; planned = owned; }
            planned.Clear();
            return true;
        } catch (Exception first) {
            try { Restore(); } catch (Exception cleanup) { throw new AggregateException(first, cleanup); }
            throw;
        }
    }

    internal void Restore() {
        if (!backend.Available) { Forget(); return; }
        backend.Read(observed); desired.Clear();
        // Maps each slot through planned leases and then committed ones, so a tint from either set
        // returns to its source; unknown materials stay. Forget afterwards drops all leases even
        // when no write was needed.
        foreach (T material in observed) desired.Add(Original(Original(material, planned), committed));
        if (!Same(observed, desired)) backend.Write(desired);
        Forget();
    }

    // Adds every tinted material currently applied by this owner.
    internal void AppliedTo(HashSet<T> materials) {
        foreach (Lease lease in committed) if (lease.Applied != null) materials.Add(lease.Applied);
        foreach (Lease lease in planned) if (lease.Applied != null) materials.Add(lease.Applied);
    }
}
}
