/*
 * Hides the personal darkness, vignette, light-mask and status-overlay renderers around each
 * render of the game's main and HUD cameras while a second player is connected, then shows them
 * again after that camera's render. NativeBackend collects those renderers per player slot and
 * adds the status-vignette overlays. While a room is kept visible, it also adds visible blackout
 * sprites for the main camera and, with a transition pending, a near-black screen fade. The outer
 * class listens to Camera.onPreCull and Camera.onPostRender and pushes a frame of the renderers it
 * switched off onto a four-deep stack. It pops the frames for that camera on the post event.
 * Register, Retire and Reset restore everything before the backend lists change, and an exception
 * restores all renderers and stops new hiding until Reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HutongGames.PlayMaker;

namespace Cyrorix.Silksong.Native;

// Unity's onPreCull/onPostRender events are process-global, but every event belongs
// to one concrete Camera instance. Main and HUD renders therefore hide the same set
// of shared renderers around their own Render and restore them afterwards. Hiding
// through Renderer.forceRenderingOff (rather than toggling GameObject.activeSelf)
// preserves the native scene hierarchy and its original enabled state. Dispose
// releases the process-global callbacks.
// The original black fade is a screen-space sprite parented to its Camera; while a
// transition is pending it is hidden like the renderers above.
sealed class PartyScreenEffects : IDisposable
{
    /// <summary>
    /// Static accessors look up game fields and the StatusVignette GetInstance method by name once
    /// per type, and every backend instance reuses them.
    /// </summary>
    sealed class NativeBackend : ScreenEffectsBackend
    {
        static readonly Func<StatusVignette> Status = typeof(StatusVignette).StaticMethod<Func<StatusVignette>>("GetInstance");
        static readonly FieldAccess.InstanceField<StatusVignette, Animator[]> Vignettes = FieldAccess.Instance<StatusVignette, Animator[]>("vignettes");
        static readonly FieldAccess.InstanceField<StatusVignette, GameObject[]> Ink = FieldAccess.Instance<StatusVignette, GameObject[]>("inkLevels");
        static readonly FieldAccess.InstanceField<HeroController, PlayMakerFSM> DarknessGraph = FieldAccess.Instance<HeroController, PlayMakerFSM>("vignetteFSM");
        static readonly FieldAccess.InstanceField<HeroLight, Transform> LightMask = FieldAccess.Instance<HeroLight, Transform>("vignette");
        static readonly FieldAccess.InstanceField<HeroLight, SpriteRenderer> LightDonut = FieldAccess.Instance<HeroLight, SpriteRenderer>("heroLightDonut");
        static readonly FieldAccess.StaticField<HashSet<MaskerBlackout>> ActiveBlackouts =
            typeof(MaskerBlackout).Static<HashSet<MaskerBlackout>>("_activeBlackouts");
        static readonly FieldAccess.InstanceField<MaskerBlackout, SpriteRenderer> BlackoutSprite =
            FieldAccess.Instance<MaskerBlackout, SpriteRenderer>("spriteRenderer");
        static readonly FieldAccess.StaticField<ScreenFaderState> Fader =
            typeof(ScreenFaderState).Static<ScreenFaderState>("instance");
        static readonly FieldAccess.InstanceField<ScreenFaderState, SpriteRenderer> FaderSprite =
            FieldAccess.Instance<ScreenFaderState, SpriteRenderer>("spriteRenderer");
        /// <summary>
        /// status caches the last StatusVignette instance so the overlay list is rebuilt only when
        /// that instance changes; exitRoom and exitVotes, with exitLayers, form the key of the last
        /// flow report.
        /// </summary>
        readonly LocalSession s; StatusVignette status; int exitRoom, exitVotes;
        /// <summary>
        /// One renderer list per slot index, so a slot's Index must stay below 8; resting likewise
        /// records each slot's atBench value as of its last Register.
        /// </summary>
        readonly List<Renderer>[] masks = new List<Renderer>[8];
        readonly List<object> overlays = new(24);
        /// <summary>
        /// all is the deduplicated union of every slot list and the overlays, rebuilt only when
        /// dirty is set; cameraRenderers is a per-call copy so blackouts and the fade never enter
        /// all.
        /// </summary>
        readonly List<object> all = new(32);
        bool dirty = true;
        readonly List<object> cameraRenderers = new(32);
        int exitLayers = -1; readonly bool[] resting = new bool[8];
        internal NativeBackend(LocalSession s) { this.s = s; for (int i = 0; i < masks.Length; i++) masks[i] = new List<Renderer>(4); }
        /// <summary>
        /// True when this session is the active, bound one with a manager, a camera that is not in
        /// a cinematic, and a gameplay scene, and at least one slot other than index 0 is requested
        /// and connected; player 0 alone never triggers hiding.
        /// </summary>
        internal override bool Shared { get { var camera = GameCameras.SilentInstance; if (!ReferenceEquals(LocalSession.Active, s) || !s.Bound || !s.Manager || !camera || camera.IsInCinematic || !s.Manager.IsGameplayScene()) return false; foreach (var p in s.Slots) if (p.Index > 0 && p.Requested && p.Connected) return true; return false; } }
        /// <summary>
        /// Any camera other than the game's main or HUD camera is left untouched by Before.
        /// </summary>
        internal override bool Target(object camera) { var g = GameCameras.SilentInstance; return g && (ReferenceEquals(camera, g.mainCamera) || ReferenceEquals(camera, g.hudCamera)); }
        internal override bool Alive(object renderer) => renderer is Renderer r && r;
        /// <summary>
        /// Visibility is expressed through forceRenderingOff alone, so Renderer.enabled, which
        /// native code may toggle, is never written here.
        /// </summary>
        internal override bool Enabled(object renderer) => !((Renderer)renderer).forceRenderingOff;
        internal override void Enable(object renderer, bool enabled) => ((Renderer)renderer).forceRenderingOff = !enabled;
        internal override void Register(PlayerSlot p)
        {
            // Rebuilds this slot's list from scratch and marks the union dirty; atBench is stored
            // so Renderers can call Register again when the bench state flips.
            var list = masks[p.Index]; list.Clear(); dirty = true;
            if (!p.Hero) return;
            resting[p.Index] = p.Data.atBench;
            var vignette = p.Hero.vignette;
            if (vignette) AddMaskTree(p, vignette.transform, list);
            var darkness = DarknessGraph.Get(p.Hero);
            // Darkness renderers are taken only from an FSM named "Darkness Control", plus the
            // objects in its "Darkness Border" and "Darkness Plates" variables, which AddMaskTree
            // still checks for ownership.
            if (darkness && darkness.FsmName == "Darkness Control")
            {
                AddMaskTree(p, darkness.transform, list);
                var variables = darkness.FsmVariables;
                AddMaskObject(p, variables?.FindFsmGameObject("Darkness Border"), list);
                AddMaskObject(p, variables?.FindFsmGameObject("Darkness Plates"), list);
            }
            var light = p.Hero.heroLight;
            // Slots other than 0 claim the hero light only when the session resolves it to this
            // player, so a light shared with another slot is not collected twice.
            if (!light || (p.Index != 0 && !ReferenceEquals(s.Resolve(light), p))) return;
            var mask = LightMask.Get(light);
            if (mask) AddMaskTree(p, mask, list);
            var donut = LightDonut.Get(light);
            // The donut is added as a single renderer rather than a tree, under the same ownership
            // rule and without duplicates.
            if (donut && (p.Index == 0 || ReferenceEquals(s.Resolve(donut), p)) && !list.Contains(donut)) list.Add(donut);
        }
        void AddMaskObject(PlayerSlot player, FsmGameObject? reference, List<Renderer> list)
        {
            var value = reference?.Value;
            if (value) AddMaskTree(player, value.transform, list);
        }
        void AddMaskTree(PlayerSlot player, Transform? root, List<Renderer> list)
        {
            // A root is accepted only under the hero's transform or when it resolves to this
            // player; inactive children are included so renderers switched on later are already
            // listed.
            if (!root || (!root!.IsChildOf(player.Hero.transform) && !ReferenceEquals(s.Resolve(root), player))) return;
            foreach (var renderer in root!.GetComponentsInChildren<Renderer>(true))
                if (renderer && !list.Contains(renderer)) list.Add(renderer);
        }
        internal override void Retire(PlayerSlot p) { masks[p.Index].Clear(); resting[p.Index] = false; dirty = true; }
        internal override IReadOnlyList<object> Renderers(object camera)
        {
            // Re-registers any ready, current player whose atBench value differs from the one
            // stored at its last Register.
            foreach (var p in s.Slots) if (p.Ready && s.IsCurrent(p) && p.Data.atBench != resting[p.Index]) Register(p);
            // A replaced or vanished StatusVignette clears the overlays; a null instance leaves
            // them empty until a new one appears.
            var current = Status(); if (!ReferenceEquals(status, current)) { status = current; overlays.Clear(); dirty = true;
                if (current) { var va = Vignettes.Get(current); if (va != null) foreach (var a in va) AddOverlay(a); var ink = Ink.Get(current); if (ink != null) foreach (var o in ink) if (o) AddOverlay(o.transform); } }
            // Dead renderers in the slot lists are dropped from the union; overlays are copied as
            // they stand, and Before filters dead ones with Alive.
            if (dirty) { all.Clear(); foreach (var list in masks) foreach (var r in list) if (r && !all.Contains(r)) all.Add(r); foreach (var renderer in overlays) if (!all.Contains(renderer)) all.Add(renderer); dirty = false; }
            // When the room is not being kept visible, the cached union is returned as is and
            // exitLayers is reset so the next held exit reports again.
            var gc = GameCameras.SilentInstance; if (!gc || !TransitionLifetimes.KeepRoomVisible(s)) { exitLayers = -1; return all; } cameraRenderers.Clear(); cameraRenderers.AddRange(all); if (ReferenceEquals(camera, gc.mainCamera)) AddBlackouts(gc.mainCamera);
            // The screen fade is hidden only while a transition is pending and its colour passes
            // BlackFade.
            if (s.Transitions.Pending) { var fade = ScreenFade(); if (fade != null && PartyScreenEffects.BlackFade(fade.color)) cameraRenderers.Add(fade); }
            return cameraRenderers;
        }
        static SpriteRenderer? ScreenFade() { var fader = Fader.Get(); var sprite = fader ? FaderSprite.Get(fader) : null; return Visible(sprite) ? sprite : null; }
        static bool Visible(SpriteRenderer? sprite) => sprite && sprite!.enabled && sprite.gameObject.activeInHierarchy;
        /// <summary>
        /// covered is the highest alpha among visible blackout sprites above 0.001, so sprites at
        /// alpha 0.4 and 0.9 give 0.9; each such sprite is hidden for this camera.
        /// </summary>
        void AddBlackouts(Camera camera)
        {
            float covered = 0;
            foreach (var blackout in ActiveBlackouts.Get())
            {
                if (!blackout || !blackout!.isActiveAndEnabled) continue;
                var sprite = BlackoutSprite.Get(blackout);
                if (!Visible(sprite)) continue;
                float alpha = sprite!.color.a;
                if (alpha <= 0.001f) continue;
                covered = Mathf.Max(covered, alpha);
                cameraRenderers.Add(sprite);
            }
            if (!s.Transitions.Pending) { exitLayers = -1; return; }
            // The remaining work only builds a diagnostic report and returns early unless flow
            // diagnostics are enabled.
            if (!s.FlowDiagnosticsEnabled) return;
            var fade = ScreenFade(); float screenFade = fade ? fade!.color.a : 0;
            // current packs bit 0 for a blackout, bit 1 for a screen fade and the ambient value
            // from bit 2 up; covered 0.5, no fade and ambient 3 give 1 | 0 | 12 = 13.
            int ambient = s.Lighting.DrawnAmbient(camera), current = (covered > 0.001f ? 1 : 0) | (screenFade > 0.001f ? 2 : 0) | (ambient << 2), waiting = s.Transitions.Waiting;
            // Reports once per change of layer bits, room handle or waiting count instead of on
            // every frame.
            if (exitLayers == current && exitRoom == s.RoomHandle && exitVotes == waiting) return;
            exitLayers = current; exitRoom = s.RoomHandle; exitVotes = waiting;
            // Counts listed renderers that are enabled, active in the hierarchy and on a layer in
            // this camera's culling mask.
            int masked = 0; foreach (var value in all) if (value is Renderer renderer && renderer && renderer.enabled && renderer.gameObject.activeInHierarchy && (camera.cullingMask & (1 << renderer.gameObject.layer)) != 0) masked++;
            s.TryReportFlow("exit-visibility", $"room={s.RoomName} waiting={waiting} blackout={covered:F3} screenFade={screenFade:F3} ambient={ambient} maskedRenderers={masked} camera={camera.transform.position}");
        }
        /// <summary>
        /// Empties every list and the status cache and sets dirty, so the next Renderers call
        /// rebuilds everything from the current scene.
        /// </summary>
        internal override void Clear() { foreach (var list in masks) list.Clear(); Array.Clear(resting, 0, resting.Length); overlays.Clear(); all.Clear(); exitLayers = -1; cameraRenderers.Clear(); status = null; dirty = true; }
        void AddOverlay(Component? source)
        {
            if (!source) return;
            foreach (var renderer in source!.GetComponentsInChildren<Renderer>(true))
                if (renderer && !overlays.Contains(renderer)) overlays.Add(renderer);
        }
    }
    readonly LocalSession s;
    readonly ScreenEffectsBackend backend;
    /// <summary>
    /// A Frame pairs the camera being drawn with the renderers this class turned off for it; four
    /// frames allow up to four nested camera renders at once.
    /// </summary>
    sealed class Frame { internal object? Camera; internal readonly List<object> Hidden = new(32); }
    readonly Frame[] frames = { new Frame(), new Frame(), new Frame(), new Frame() };
    /// <summary>
    /// depth counts frames in use from the bottom of the stack; installed guards against double
    /// subscription, and faulted blocks new hiding after an exception.
    /// </summary>
    int depth; bool installed; bool faulted;
    internal string LastError = "";
    /// <summary>
    /// Without an explicit backend the native one is built from the same session.
    /// </summary>
    internal PartyScreenEffects(LocalSession s, ScreenEffectsBackend? backend = null) { this.s = s; this.backend = backend ?? new NativeBackend(s); }
    internal void Install()
    {
        if (installed) return;
        Camera.onPreCull += BeforeCamera;
        Camera.onPostRender += AfterCamera;
        installed = true;
    }
    void BeforeCamera(Camera camera) => Render(camera, true);
    void AfterCamera(Camera camera) => Render(camera, false);
    void Render(Camera camera, bool before)
    {
        try { if (before) Before(camera); else After(camera); }
        catch (Exception e)
        {
            // The error text is kept for Snapshot, and the status message below is shown to the
            // player.
            faulted = true;
            LastError = e.ToString();
            // Never keep hiding shared scene renderers after an exception desynchronizes
            // the stack: restoration is the safety-critical half of the patch.
            try { RestoreAll(); } catch (Exception recover) { LastError += "\n" + recover; }
            s.Status = "No se pudieron restaurar los efectos de pantalla. Captura un informe desde F8.";
        }
    }
    internal void Before(object camera)
    {
        if (!backend.Target(camera)) return;
        // Two Camera.before* events separated by our own hide frame indicate two
        // presenters: a Camera.Render boundary has the post event between them.
        After(camera);
        // Leaving shared mode restores every frame, including ones for other cameras, and hides
        // nothing.
        if (!backend.Shared) { RestoreAll(); return; }
        // When faulted or when four frames are already in use, the camera renders with nothing
        // hidden and no frame is pushed.
        if (faulted || depth == frames.Length) return;
        var f = frames[depth++];
        f.Camera = camera;
        var list = backend.Renderers(camera);
        for (int i = 0; i < list.Count; i++)
        {
            var r = list[i];
            // Only renderers that are alive and not already forced off are recorded, so After
            // never turns on a renderer that was off before this frame.
            if (backend.Alive(r) && backend.Enabled(r)) { f.Hidden.Add(r); backend.Enable(r, false); }
        }
    }
    internal void After(object camera)
    {
        int first = -1;
        // Finds the topmost frame for this camera; that frame and every frame above it are
        // restored, which closes nested renders whose post event never arrived.
        for (int i = depth - 1; i >= 0; i--) if (ReferenceEquals(frames[i].Camera, camera)) { first = i; break; }
        if (first < 0) return;
        RestoreFrom(first);
    }
    void RestoreFrom(int first)
    {
        List<Exception>? deferred = null;
        // Frames and their entries are undone in reverse order of hiding.
        for (int c = depth - 1; c >= first; c--)
        {
            var f = frames[c];
            for (int i = f.Hidden.Count - 1; i >= 0; i--)
            {
                var r = f.Hidden[i];
                try
                {
                    // Native script/Activate code is allowed to toggle ordinary renderers
                    // while the player-local camera is being drawn. Preserve that native
                    // decision instead of replaying stale SharedScreen state. A destroyed
                    // renderer is simply no longer owned by this frame.
                    if (backend.Alive(r) && !backend.Enabled(r)) backend.Enable(r, true);
                    // An entry leaves the frame even when it was already visible or destroyed; an
                    // entry whose Enable throws stays listed.
                    f.Hidden.RemoveAt(i);
                }
                catch (Exception e) { (deferred ??= new()).Add(e); }
            }
            // A frame is released only once all of its entries are gone, so a renderer that failed
            // to restore keeps its frame on the stack.
            if (f.Hidden.Count == 0) f.Camera = null;
        }
        while (depth > 0 && frames[depth - 1].Camera == null) depth--;
        // Every entry is tried before the collected errors are thrown, so one failure does not
        // leave the rest hidden; Render's handler then records them.
        if (deferred != null) throw new AggregateException("Shared screen render restoration", deferred);
    }
    void RestoreAll() => RestoreFrom(0);
    /// <summary>
    /// Backend lists change only after everything is visible again, so no frame holds a renderer
    /// the new lists have forgotten.
    /// </summary>
    internal void Register(PlayerSlot p) { RestoreAll(); backend.Register(p); }
    internal void Retire(PlayerSlot p) { RestoreAll(); backend.Retire(p); }
    internal void Reset() { RestoreAll(); backend.Clear(); faulted = false; LastError = ""; }
    /// <summary>
    /// Counts as a black fade when alpha exceeds 0.001 and each channel is at most 0.08: (0.05,
    /// 0.05, 0.05, 0.5) passes, and (0.1, 0, 0, 1) does not.
    /// </summary>
    internal static bool BlackFade(Color color) => color.a > 0.001f && color.r <= 0.08f && color.g <= 0.08f && color.b <= 0.08f;
    internal object Snapshot() => new { renderFrames = depth, suspended = faulted, error = LastError, policy = "co-op: personal masks, native blackout and pre-commit black fade suppressed at render" };
    public void Dispose()
    {
        // Unsubscribes before Reset so no render event can arrive between the restore and the
        // teardown.
        if (installed) { Camera.onPreCull -= BeforeCamera; Camera.onPostRender -= AfterCamera; installed = false; }
        Reset();
    }
}
