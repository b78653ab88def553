/*
 * Builds per-texture cloak masks on demand. Request only registers work, and Tick, called with the
 * current time, drives everything else. Tick prunes entries whose source texture was destroyed,
 * then either uploads a finished classification or starts the next queued GPU readback. It does at
 * most one of those two per call, and active keeps only one readback or classification in flight.
 * The readback callback Read validates the data, copies it and hands Classify to the thread pool,
 * while bytes tracks uploaded mask memory against MaxBytes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native;

// Cloak masks for textures this mod does not own: an asynchronous GPU
// readback is classified off the main thread and uploaded as a
// single-channel texture.  Texture Read/Write is never enabled.  The mask
// stores coverage only and emits no source color.
internal sealed class LiveClothMasks {
    private const int MaxEntries = 24;
    /// <summary>
    /// A 4096 x 4096 source has 16,777,216 pixels, exactly this limit, and is still accepted; one
    /// pixel more is refused.
    /// </summary>
    private const int MaxPixels = 16 * 1024 * 1024;
    /// <summary>
    /// Masks take one byte per pixel, so this fits two 4096 x 4096 masks of 16 MiB each and no
    /// third.
    /// </summary>
    private const int MaxBytes = 32 * 1024 * 1024;
    private readonly Dictionary<Texture2D, Entry> entries =
        new Dictionary<Texture2D, Entry>(ReferenceComparer<Texture2D>.Instance);
    private readonly Queue<Entry> waiting = new Queue<Entry>();
    private readonly List<Entry> retired = new List<Entry>();
    private Entry active;
    private int bytes;
    private float nextCleanup;
    /// <summary>
    /// Computed on the first uncached Request and kept afterwards, including across Reset.
    /// </summary>
    private bool? supported;

    private sealed class Entry {
        internal readonly Texture2D Source;
        internal readonly int Width, Height;
        internal Texture2D Mask;
        internal Task<byte[]> Work;
        /// <summary>
        /// Status string that Request returns for this source; failed entries stay in entries, so
        /// their last state keeps being reported.
        /// </summary>
        internal string State = "waiting for cloak mask";

        internal Entry(Texture2D source) {
            Source = source; Width = source.width; Height = source.height;
        }
    }

    /// <summary>
    /// Returns the mask once it is generated, otherwise null plus a status. A registered texture is
    /// never queued again, so one that failed in Tick keeps that state until it is destroyed and
    /// pruned or Reset runs.
    /// </summary>
    internal Texture2D Request(Texture2D source, out string state) {
        Entry entry;
        if (entries.TryGetValue(source, out entry)) {
            state = entry.State;
            return entry.Mask;
        }
        bool support = supported ??= SystemInfo.supportsAsyncGPUReadback &&
            SystemInfo.SupportsTextureFormat(TextureFormat.R8);
        if (!support) {
            state = "cloak readback unavailable";
            return null;
        }
        if (entries.Count >= MaxEntries ||
            (long)source.width * source.height > MaxPixels) {
            state = "cloak mask budget";
            return null;
        }
        entry = new Entry(source);
        entries.Add(source, entry);
        waiting.Enqueue(entry);
        state = entry.State;
        return null;
    }

    internal void Tick(float now) {
        if (now >= nextCleanup) {
            nextCleanup = now + 2f;
            foreach (Entry entry in entries.Values)
                if (!entry.Source) retired.Add(entry);
            foreach (Entry entry in retired) {
                entries.Remove(entry.Source);
                if (entry.Mask) {
                    // Only uploaded masks were counted in bytes, so only they are subtracted.
                    bytes -= entry.Width * entry.Height;
                    UnityEngine.Object.Destroy(entry.Mask);
                }
            }
            retired.Clear();
        }
        if (active != null && active.Work != null && active.Work.IsCompleted) {
            Entry entry = active; active = null;
            try {
                byte[] mask = entry.Work.GetAwaiter().GetResult();
                // The source may have been destroyed or replaced after the readback started, in
                // which case the result is dropped.
                if (!Current(entry)) return;
                if (mask == null) { entry.State = "no red cloak pixels"; return; }
                // The budget is checked again because other masks may have been uploaded since
                // this readback was queued.
                if (bytes + mask.Length > MaxBytes) {
                    entry.State = "cloak mask budget";
                    return;
                }
                Texture2D texture = null;
                try {
                    // Linear R8 with no mipmaps; the mask holds Width * Height bytes, one per
                    // pixel, matching the raw data this format expects.
                    texture = new Texture2D(entry.Width, entry.Height,
                        TextureFormat.R8, false, true) {
                        name = "Cyrorix.LiveCloakMask",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear,
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    texture.LoadRawTextureData(mask);
                    // Passing true for makeNoLongerReadable frees the CPU copy after upload.
                    texture.Apply(false, true);
                    entry.Mask = texture; entry.State = "generated cloak mask";
                    // Clearing texture hands ownership to the entry, so finally destroys it only
                    // when an earlier step threw.
                    bytes += mask.Length; texture = null;
                } finally { if (texture) UnityEngine.Object.Destroy(texture); }
            } catch (Exception) {
                entry.State = "cloak mask upload failed";
            } finally { entry.Work = null; }
            return;
        }
        // Starts at most one readback per call; stale or over-budget entries are skipped, and the
        // over-budget ones get their state set.
        while (active == null && waiting.Count > 0) {
            Entry entry = waiting.Dequeue();
            if (!Current(entry)) continue;
            if (bytes + entry.Width * entry.Height > MaxBytes) {
                entry.State = "cloak mask budget";
                continue;
            }
            active = entry;
            try {
                // Reads mip 0 as 8-bit RGBA, the Color32 layout that Read expects.
                AsyncGPUReadback.Request(entry.Source, 0,
                    GraphicsFormat.R8G8B8A8_SRGB,
                    request => Read(entry, request));
            } catch (Exception) {
                entry.State = "cloak readback failed"; active = null;
            }
            break;
        }
    }

    private bool Current(Entry entry) =>
        entry.Source && entries.TryGetValue(entry.Source, out Entry current) &&
            ReferenceEquals(current, entry);

    private void Read(Entry entry, AsyncGPUReadbackRequest request) {
        // A callback for an entry that is no longer active is ignored.
        if (!ReferenceEquals(active, entry)) return;
        if (!Current(entry)) { active = null; return; }
        try {
            if (request.hasError || request.width != entry.Width ||
                request.height != entry.Height) {
                entry.State = "cloak readback failed"; active = null; return;
            }
            Unity.Collections.NativeArray<Color32> pixels =
                request.GetData<Color32>();
            if (pixels.Length != entry.Width * entry.Height) {
                entry.State = "cloak readback size mismatch"; active = null;
                return;
            }
            // The NativeArray from the request is only valid during the callback, so the pixels
            // are copied before going to the worker task.
            Color32[] copy = pixels.ToArray();
            entry.Work = Task.Run(() => Classify(copy));
        } catch (Exception) {
            entry.State = "cloak readback failed"; active = null;
        }
    }

    /// <summary>
    /// Returns null when every pixel weighs zero, which Tick reports as no red cloak pixels.
    /// </summary>
    private static byte[] Classify(Color32[] pixels) {
        var mask = new byte[pixels.Length];
        bool any = false;
        for (int i = 0; i < pixels.Length; i++) {
            Color32 p = pixels[i];
            byte value = CloakPixel.RedWeight(p.r, p.g, p.b, p.a);
            mask[i] = value; any |= value != 0;
        }
        return any ? mask : null;
    }

    /// <summary>
    /// Destroys every mask, clears both queues and zeroes the byte count; supported is kept.
    /// </summary>
    internal void Reset() {
        foreach (Entry entry in entries.Values)
            if (entry.Mask) UnityEngine.Object.Destroy(entry.Mask);
        entries.Clear(); waiting.Clear(); retired.Clear();
        bytes = 0; nextCleanup = 0;
    }
}
