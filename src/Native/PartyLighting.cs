/*
 * Keeps co-op heroes' ambient light sprites from stacking on the main camera, and moves room
 * darkness to follow living players. Register records each player's hero light and dust foreground
 * and background sprites in a three-by-eight table. Install hooks every camera's pre-cull and
 * post-render. Just before the main camera culls, Before hides duplicate lights or scales their
 * alpha, saving each touched renderer as a snapshot; After, or the next Before, puts them back, so
 * edits last for that one render only. FollowLivingDarkness runs separately and writes a darkness
 * level into the primary hero's vignette FSM.
 */
using System;
using System.Collections.Generic;
using GlobalSettings;
using UnityEngine;

namespace Cyrorix.Silksong.Native
{
    sealed class PartyLighting : IDisposable
    {
        /// <summary>
        /// These accessors read private fields of game components by field name.
        /// </summary>
        static readonly FieldAccess.InstanceField<DarknessRegion, int> DarknessLevel =
            FieldAccess.Instance<DarknessRegion, int>("darknessLevel");
        static readonly FieldAccess.InstanceField<DarknessRegion, int> DarknessPriority =
            FieldAccess.Instance<DarknessRegion, int>("priority");

        static readonly FieldAccess.InstanceField<HeroController, PlayMakerFSM> Vignette =
            FieldAccess.Instance<HeroController, PlayMakerFSM>("vignetteFSM");
        static readonly FieldAccess.InstanceField<HeroLight, SpriteRenderer> Light =
            FieldAccess.Instance<HeroLight, SpriteRenderer>("spriteRenderer");
        static readonly FieldAccess.InstanceField<CharacterLightDust, SpriteRenderer> Foreground =
            FieldAccess.Instance<CharacterLightDust, SpriteRenderer>("fgSprite");
        static readonly FieldAccess.InstanceField<CharacterLightDust, SpriteRenderer> Background =
            FieldAccess.Instance<CharacterLightDust, SpriteRenderer>("bgSprite");

        readonly LocalSession s;
        bool installed;
        /// <summary>
        /// Set when Before throws; lighting edits then stop until Reset clears it.
        /// </summary>
        bool faulted;
        /// <summary>
        /// darknessRoom is the scene handle the ownership state belongs to. darknessOwned means the
        /// last write was made while the primary was down or at an exit. darknessWritten is the
        /// level that write chose, used to notice when something else has since changed the
        /// vignette.
        /// </summary>
        int darknessRoom;
        bool darknessOwned;
        int darknessWritten;
        /// <summary>
        /// Holds a renderer's enabled flag and colour from before this class changed them, so
        /// Restore can put both back.
        /// </summary>
        readonly struct Snapshot
        {
            internal readonly SpriteRenderer Renderer;
            internal readonly bool Enabled;
            internal readonly Color Color;
            internal Snapshot(SpriteRenderer r) { Renderer = r; Enabled = r.enabled; Color = r.color; }
        }
        /// <summary>
        /// Rows are layers (0 hero light, 1 dust foreground, 2 dust background) and columns are
        /// player indices 0 to 7; a null cell means nothing is registered there.
        /// </summary>
        readonly SpriteRenderer[,] layers = new SpriteRenderer[3, 8];
        /// <summary>
        /// available and selected are per-player scratch for one Before pass; changed holds every
        /// renderer edited since the last Restore.
        /// </summary>
        readonly bool[] available = new bool[8];
        readonly bool[] selected = new bool[8];
        readonly List<Snapshot> changed = new List<Snapshot>();
        DarknessRegion[] darknessRegions = Array.Empty<DarknessRegion>();

        internal PartyLighting(LocalSession s) { this.s = s; }

        /// <summary>
        /// The guard keeps the static camera events from being subscribed twice; Dispose removes
        /// them.
        /// </summary>
        internal void Install()
        {
            if (installed) return;
            installed = true;
            Camera.onPreCull += Before;
            Camera.onPostRender += After;
        }

        /// <summary>
        /// Clears the slot's old entries first, so a player with no hero, light or dust ends with
        /// empty cells rather than stale renderers.
        /// </summary>
        internal void Register(PlayerSlot p)
        {
            ClearLayers(p.Index);
            if (!p.Hero) return;
            if (p.Hero.heroLight) Add(0, Light.Get(p.Hero.heroLight), p);
            var dust = p.Hero.GetComponent<CharacterLightDust>();
            if (dust)
            {
                Add(1, Foreground.Get(dust), p);
                Add(2, Background.Get(dust), p);
            }
        }

        /// <summary>
        /// True when the renderer is one of this player's registered light sprites in any layer.
        /// </summary>
        internal bool IsAmbient(PlayerSlot player, Renderer renderer)
        {
            for (int layer = 0; layer < layers.GetLength(0); layer++)
                if (ReferenceEquals(renderer, layers[layer, player.Index])) return true;
            return false;
        }

        void Before(Camera camera)
        {
            // With no camera set, edits are undone at once. Other cameras return without touching
            // the edits, which stay until the main camera's post-render.
            var cameras = NativeSceneObjects.Cameras;
            if (!cameras || camera != cameras.mainCamera)
            {
                if (!cameras) Restore();
                return;
            }
            // Earlier edits are undone before a new pass, so alpha scaling never compounds across
            // frames, and a faulted or single-player state shows the original lights.
            Restore();
            if (faulted || !s.Bound || !s.RoomReady || s.Count < 2) return;
            try
            {
                // A player counts for lighting only while alive, connected, in the current room,
                // not suspended, not waiting at an exit and not a ghost.
                foreach (var p in s.Slots)
                {
                    available[p.Index] = p.Alive && p.Connected && s.IsCurrent(p)
                        && !p.Suspended && !p.WaitingForExit && !s.Rescue.IsGhost(p);
                }
                // Lighting setting 0 selects shared mode; any other value selects divided.
                for (int layer = 0; layer < layers.GetLength(0); layer++)
                    ApplyLayer(camera, layer, s.Settings.Lighting.Value == 0);
            }
            catch (Exception e)
            {
                Restore();
                faulted = true;
                s.Status = "Iluminación compartida suspendida: " + e.Message;
            }
        }

        /// <summary>
        /// Chooses which visible renderers of one layer to keep, hides the rest that would draw,
        /// and splits alpha among the kept ones.
        /// </summary>
        void ApplyLayer(Camera camera, int layer, bool shared)
        {
            Array.Clear(selected, 0, selected.Length);
            int painters = 0;
            // Shared mode matches a player against the first earlier kept player; divided mode
            // matches only a kept player within AtSameBench range. With no match, the player is
            // kept and counts as a new painter. With a match, it replaces that one only if the two
            // pass AtSameBench and its alpha is higher; otherwise it is dropped. So shared mode
            // keeps one light per layer, and divided mode keeps each player's light except where
            // two share a bench.
            for (int player = 0; player < available.Length; player++)
            {
                var r = layers[layer, player];
                if (!available[player] || !Renders(camera, r)) continue;
                int replaced = -1;
                for (int other = 0; other < player; other++)
                {
                    if (!selected[other])
                    {
                        continue;
                    }
                    if (!shared)
                    {
                        var existing = layers[layer, other];
                        Vector2 offset = existing.transform.position - r.transform.position;
                        if (!AtSameBench(s.Slots[other].Data.atBench,
                                s.Slots[player].Data.atBench, offset.sqrMagnitude))
                        {
                            continue;
                        }
                    }
                    replaced = other;
                    break;
                }
                if (replaced >= 0)
                {
                    var existing = layers[layer, replaced];
                    Vector2 offset = existing.transform.position - r.transform.position;
                    if (!AtSameBench(s.Slots[replaced].Data.atBench,
                            s.Slots[player].Data.atBench, offset.sqrMagnitude)
                        || r.color.a <= existing.color.a) continue;
                    selected[replaced] = false;
                }
                else painters++;
                selected[player] = true;
            }
            // If a transition is pending or the primary is down and nothing was kept, the layer is
            // left as is; without this, every drawing light of the unavailable players would be
            // hidden.
            bool exitLight = KeepExitLighting(painters, s.Transitions.Pending || s.Primary.Down);
            if (exitLight)
            {
                return;
            }
            // Kept painters split full alpha: with two painters an alpha of 0.8 becomes 0.4 each.
            // One painter gives a share of 1, which leaves colours unchanged. Unkept renderers
            // that would draw are hidden, including those of unavailable players.
            float share = 1f / Math.Max(1, painters);
            for (int player = 0; player < available.Length; player++)
            {
                var r = layers[layer, player];
                if (!Renders(camera, r)) continue;
                if (!selected[player])
                {
                    Hide(r);
                    continue;
                }
                if (share >= 1f) continue;
                // Snapshot before changing alpha, so Restore returns the exact original colour.
                changed.Add(new Snapshot(r));
                var color = r.color;
                color.a *= share;
                r.color = color;
            }
        }

        /// <summary>
        /// True when at least one of the pair is seated and they are within 2.5 units, since 6.25
        /// is 2.5 squared. An offset of (1.5, 2) gives 6.25 and passes; a NaN distance fails both
        /// comparisons.
        /// </summary>
        internal static bool AtSameBench(bool firstSeated, bool secondSeated,
            float distanceSquared)
        {
            return (firstSeated || secondSeated) && distanceSquared >= 0f
                && distanceSquared <= 6.25f;
        }

        /// <summary>
        /// A renderer counts only if it would really draw for this camera: present, enabled,
        /// active, with a sprite, alpha above 0.001, and its layer in the camera's culling mask.
        /// </summary>
        static bool Renders(Camera camera, SpriteRenderer r)
            => r && r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy
                && r.sprite && r.color.a > .001f
                && (camera.cullingMask & (1 << r.gameObject.layer)) != 0;

        internal void FollowLivingDarkness()
        {
            // Ownership belongs to one room, so entering another scene drops it along with the
            // cached regions.
            int room = s.RoomHandle;
            if (darknessRoom != room)
            {
                darknessRoom = room;
                darknessOwned = false;
                darknessRegions = Array.Empty<DarknessRegion>();
            }
            // Work happens only while the primary is down or waiting at an exit, plus one more
            // owned pass afterwards to hand the level back.
            bool exitingPrimary = s.Primary.Down || s.Primary.WaitingForExit;
            if (!exitingPrimary && !darknessOwned)
            {
                return;
            }
            if (!s.RoomReady || s.Sequences.Cinematic || !s.Manager.sm)
            {
                return;
            }
            // While the primary is exiting, a write needs a second player and a room being kept
            // visible.
            if (exitingPrimary && (s.Count < 2 || !TransitionLifetimes.KeepRoomVisible(s)))
            {
                return;
            }
            var vignette = Vignette.Get(s.Primary.Hero);
            // The target is the vignette FSM's Darkness Level int; without the FSM or that
            // variable, nothing is written.
            var desired = vignette ? vignette.FsmVariables.FindFsmInt("Darkness Level") : null;
            if (desired == null) return;
            if (!darknessOwned)
            {
                // Regions are searched once when ownership starts and reused while it lasts.
                darknessRegions = UnityEngine.Object.FindObjectsByType<DarknessRegion>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            }
            // Outside an exit, a value different from the last one written means something else
            // set the darkness, so ownership is released without writing.
            if (!exitingPrimary && desired.Value != darknessWritten)
            {
                darknessOwned = false;
                return;
            }
            PlayerSlot player = null;
            int winning = int.MaxValue;
            foreach (var candidate in s.Slots)
            {
                // This reads as (Index == 0) == exitingPrimary. While the primary is exiting, only
                // the other players are candidates; otherwise only the primary is, so the final
                // pass writes the primary's own level back.
                if (candidate.Index == 0 == exitingPrimary || !s.IsCurrent(candidate)
                    || !candidate.Alive || !candidate.Connected || candidate.Suspended
                    || candidate.WaitingForExit || s.Rescue.IsGhost(candidate)) continue;
                // The first eligible candidate is the player the write is made as.
                player ??= candidate;
                var globalLevel = s.Manager.sm.darknessLevel;
                int selected = int.MinValue;
                // A region counts when it is in this room and its active trigger collider contains
                // the hero. Higher priority wins, and on equal priority the lower level wins. With
                // no containing region, the scene manager's level stands.
                foreach (var region in darknessRegions)
                {
                    if (!region || !region.isActiveAndEnabled) continue;
                    if (region.gameObject.scene.handle != room) continue;
                    if (!region.TryGetComponent<Collider2D>(out var trigger)
                        || !trigger.isActiveAndEnabled || !trigger.isTrigger
                        || !trigger.OverlapPoint(candidate.Hero.transform.position)) continue;
                    int level = DarknessLevel.Get(region), priority = DarknessPriority.Get(region);
                    if (priority < selected || (priority == selected && level >= globalLevel))
                        continue;
                    globalLevel = level;
                    selected = priority;
                }
                // Takes the lowest level over all candidates: one player in a level 2 region and
                // another on a room default of 1 gives 1.
                winning = Math.Min(winning, globalLevel);
            }
            if (player == null) return;
            bool changedLevel = winning != desired.Value;
            // Recorded even when unchanged, so the next call's comparison matches; ownership stays
            // only while the primary is still exiting.
            darknessOwned = exitingPrimary;
            darknessWritten = winning;
            if (!changedLevel) return;
            // The write, the SCENE RESET event and the report run inside a context entered for the
            // chosen player, and the finally block disposes the lease.
            var lease = s.Context.Enter(player, false);
            try
            {
                desired.Value = winning;
                vignette.SendEvent("SCENE RESET");
                s.TryReportFlow("lighting", "room=" + s.RoomName
                    + " darkness=" + winning + " primaryDown=" + s.Primary.Down
                    + " primaryAtExit=" + s.Primary.WaitingForExit, (byte)(player.Index + 1));
            }
            finally { lease.Dispose(); }
        }

        /// <summary>
        /// True only when waiting and no renderer was kept for the layer.
        /// </summary>
        internal static bool KeepExitLighting(int selectedCount, bool waiting)
            => waiting && selectedCount == 0;

        /// <summary>
        /// Counts registered renderers, across all players and layers, that would draw for the
        /// camera at call time.
        /// </summary>
        internal int DrawnAmbient(Camera camera)
        {
            int count = 0;
            foreach (var r in layers) if (Renders(camera, r)) count++;
            return count;
        }
        void Hide(SpriteRenderer r) { changed.Add(new Snapshot(r)); r.enabled = false; }
        /// <summary>
        /// Edits made for the main camera end at its post-render.
        /// </summary>
        void After(Camera camera)
        {
            var cameras = NativeSceneObjects.Cameras;
            if (!cameras || camera == cameras.mainCamera) Restore();
        }
        /// <summary>
        /// Renderers destroyed since their snapshot are skipped, and the list is emptied either
        /// way.
        /// </summary>
        void Restore()
        {
            foreach (var value in changed)
                if (value.Renderer) { value.Renderer.enabled = value.Enabled; value.Renderer.color = value.Color; }
            changed.Clear();
        }

        /// <summary>
        /// Renderers of a non-primary player must sit under that player's hero or resolve to that
        /// player. A renderer already stored in a lower layer for the same player is not stored
        /// again, so it is never counted or hidden twice.
        /// </summary>
        void Add(int layer, SpriteRenderer renderer, PlayerSlot p)
        {
            if (!renderer) return;
            if (p.Index != 0 && !renderer.transform.IsChildOf(p.Hero.transform)
                && !ReferenceEquals(s.Resolve(renderer), p)) return;
            for (int i = 0; i < layer; i++) if (ReferenceEquals(layers[i, p.Index], renderer)) return;
            layers[layer, p.Index] = renderer;
        }
        void ClearLayers(int i) { for (int layer = 0; layer < layers.GetLength(0); layer++) layers[layer, i] = null; }

        /// <summary>
        /// Undoes current edits first. For a non-primary player whose hero light resolves to them,
        /// it calls Reattach on that light before emptying the slot.
        /// </summary>
        internal void Retire(PlayerSlot p)
        {
            Restore();
            if (p.Index != 0 && p.Hero && p.Hero.heroLight
                && ReferenceEquals(s.Resolve(p.Hero.heroLight), p))
                p.Hero.heroLight.Reattach();
            ClearLayers(p.Index);
        }
        /// <summary>
        /// Clears layers, ownership, cached regions and the fault flag; the camera hooks, room
        /// handle and last written level stay as they are.
        /// </summary>
        internal void Reset()
        {
            Restore(); faulted = false; darknessOwned = false;
            darknessRegions = Array.Empty<DarknessRegion>();
            Array.Clear(layers, 0, layers.Length);
        }
        /// <summary>
        /// Reports the mode name, the count of registered renderers, the snapshots waiting for
        /// Restore, and whether the fault flag is set.
        /// </summary>
        internal object SnapshotStatus()
            => new { mode = s.Settings.Lighting.Value == 0 ? "shared-primary" : "divided",
                     ambientRenderers = CountLayers(), pendingRenderLeases = changed.Count, suspended = faulted };
        int CountLayers() { int n = 0; foreach (var r in layers) if (r) n++; return n; }
        /// <summary>
        /// Unhooks the camera events if Install ran, then Reset restores any edited renderers.
        /// </summary>
        public void Dispose()
        {
            if (installed)
            {
                Camera.onPreCull -= Before;
                Camera.onPostRender -= After;
                installed = false;
            }
            Reset();
        }
    }
}
