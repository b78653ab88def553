/*
 * Builds small standalone textures from the game's own HUD artwork and hides the native health,
 * silk, tool and crest visuals during camera and canvas rendering while extra player slots are
 * requested. Tick drives the work. It calls the lease's Restore, hooks the render callbacks once
 * and re-scans the slide-out HUD canvas every two seconds to rebuild the hideable subtrees and
 * pick source sprites. It then rasterises at most one queued sprite per even frame into a texture.
 * The nested backend given to the lease reads SuppressNative, gathers Renderers and
 * CanvasRenderers from those subtrees and switches their visibility flags. Reset removes the hooks
 * and destroys every produced texture; Dispose runs it once and blocks further use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Cyrorix.Silksong.Native
{
    // Release-capable ownership of Team Cherry's own HUD art/state. No pixels are saved as final client art
    // and nothing is asked to persist in the HollowKnight scene because that scene is destroyed on return.
    internal sealed class NativeHudArt : IDisposable
    {
        /// <summary>
        /// Adapter handed to the render lease. Eligibility comes from SuppressNative and targets
        /// are the HUD and main cameras. Every collected target is either a Renderer, switched
        /// through forceRenderingOff, or a CanvasRenderer, switched through cull.
        /// </summary>
        sealed class PresentationBackend : HudRenderBackend
        {
            readonly NativeHudArt owner;
            /// <summary>
            /// Scratch buffers reused by CollectTree so a collection pass does not allocate new
            /// component lists; their contents are copied into targets straight away.
            /// </summary>
            readonly List<Renderer> renderers = new List<Renderer>(128);
            readonly List<CanvasRenderer> canvas = new List<CanvasRenderer>(64);

            internal PresentationBackend(NativeHudArt owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Eligibility follows SuppressNative, which unlike CanPresent ignores open panels, the
            /// fader and the HUD canvas visibility checks.
            /// </summary>
            internal override bool Eligible => owner.SuppressNative;

            internal override bool Target(object camera)
            {
                // Only the game's HUD and main cameras count; any other camera, or no GameCameras
                // instance, gives false.
                GameCameras cameras = GameCameras.SilentInstance;
                return cameras && (camera == cameras.hudCamera || camera == cameras.mainCamera);
            }

            internal override void Collect(List<object> targets)
            {
                GameCameras cameras = GameCameras.SilentInstance;
                if (!cameras)
                    return;
                if (cameras.hudCamera)
                {
                    // The low-health vignette sits under the HUD camera rather than the slide-out
                    // canvas, so it is gathered before the canvas check can return early.
                    Transform vignette = cameras.hudCamera.transform.Find("In-game/Low Health Vignette");
                    if (vignette)
                        CollectTree(vignette, targets);
                }
                if (!cameras.hudCanvasSlideOut)
                    return;

                Transform hud = cameras.hudCanvasSlideOut.transform;
                Transform health = hud.Find("Health");
                if (health)
                    CollectTree(health, targets);
                SilkSpool spool = cameras.silkSpool;
                if (spool)
                {
                    // The spool transform is skipped when it is the HUD root itself, since
                    // collecting the root would pull in every element on the canvas.
                    if (spool.transform != hud)
                        CollectTree(spool.transform, targets);
                    foreach (FieldInfo field in SpoolVisuals)
                    {
                        object value = field.GetValue(spool);
                        // A field may hold a GameObject or a Component; the extra truth test
                        // filters Unity objects that are destroyed but not yet null.
                        Transform visual = value is GameObject g && g ? g.transform : value is Component c && c ? c.transform : null;
                        if (visual && visual != hud)
                            CollectTree(visual, targets);
                    }
                    CollectSpoolParticles(spool, targets);
                }
                for (int i = 0; i < owner.trees.Count; i++)
                {
                    Transform tree = owner.trees[i];
                    // Discovered trees belong to the root that was current at discovery; the
                    // IsChildOf check drops any that no longer sit under the live HUD, and the
                    // root itself is excluded.
                    if (tree && tree != hud && tree.IsChildOf(hud))
                        CollectTree(tree, targets);
                }
            }

            /// <summary>
            /// Adds every Renderer and CanvasRenderer under tree, inactive ones included through
            /// the true argument, skipping destroyed entries.
            /// </summary>
            void CollectTree(Transform tree, List<object> targets)
            {
                renderers.Clear();
                tree.GetComponentsInChildren(true, renderers);
                for (int i = 0; i < renderers.Count; i++)
                    if (renderers[i]) targets.Add(renderers[i]);
                canvas.Clear();
                tree.GetComponentsInChildren(true, canvas);
                for (int i = 0; i < canvas.Count; i++)
                    if (canvas[i]) targets.Add(canvas[i]);
            }

            /// <summary>
            /// Reads the spool's private chunk list and, for each chunk active in the hierarchy,
            /// follows the effect fields to their particle systems and adds each system's
            /// ParticleSystemRenderer. A missing or differently typed list adds nothing.
            /// </summary>
            static void CollectSpoolParticles(SilkSpool spool, List<object> targets)
            {
                if (SilkChunks.GetValue(spool) is not List<SilkChunk> chunks)
                    return;
                foreach (SilkChunk chunk in chunks)
                {
                    if (!chunk || !chunk.gameObject.activeInHierarchy)
                        continue;
                    foreach (FieldInfo field in ChunkParticles)
                        if (field.GetValue(chunk) is PlayParticleEffects e && e &&
                            ParticleSystems.GetValue(e) is ParticleSystem[] systems)
                            foreach (ParticleSystem particle in systems)
                                if (particle &&
                                    particle.GetComponent<ParticleSystemRenderer>() is { } renderer && renderer)
                                    targets.Add(renderer);
                }
            }

            /// <summary>
            /// A target counts as alive only while it is a Unity object that has not been
            /// destroyed.
            /// </summary>
            internal override bool Alive(object target) => target is UnityEngine.Object o && o;

            /// <summary>
            /// Anything that is not a Renderer is cast to CanvasRenderer, which holds because
            /// Collect adds only those two types.
            /// </summary>
            internal override bool Hidden(object target) => target is Renderer r ? r.forceRenderingOff : ((CanvasRenderer)target).cull;

            internal override void Hide(object target, bool hidden)
            {
                if (target is Renderer r) r.forceRenderingOff = hidden;
                else ((CanvasRenderer)target).cull = hidden;
            }
        }

        /// <summary>
        /// Reflection handles to private game fields, resolved once when the class is first used,
        /// by declaring type and field name.
        /// </summary>
        static readonly FieldAccess.InstanceField<CurrencyCounter, CurrencyType> CounterCurrency =
            FieldAccess.Instance<CurrencyCounter, CurrencyType>("currencyType");
        static readonly FieldAccess.InstanceField<CurrencyCounterBase, CurrencyCounterIcon> CounterIcon =
            FieldAccess.Instance<CurrencyCounterBase, CurrencyCounterIcon>("icon");
        static readonly FieldInfo SpoolParent = FieldAccess.Field(typeof(SilkSpool), "spoolParent");
        static readonly FieldInfo BindOrb = FieldAccess.Field(typeof(SilkSpool), "bindOrb");
        static readonly FieldInfo ActiveSpool = FieldAccess.Field(typeof(SilkSpool), "activeParent");
        static readonly FieldInfo BrokenSpool = FieldAccess.Field(typeof(SilkSpool), "brokenParent");
        static readonly FieldInfo CursedSpool = FieldAccess.Field(typeof(SilkSpool), "cursedParent");
        static readonly FieldInfo DrawnSpool = FieldAccess.Field(typeof(SilkSpool), "hasDrawnSpool");
        /// <summary>
        /// Lazily filled cache of BindOrbHudFrame animation-set fields keyed by field name; it is
        /// static, so every instance shares it.
        /// </summary>
        static readonly Dictionary<string, FieldInfo> FrameFields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
        static readonly FieldInfo[] SpoolVisuals = VisualFields(typeof(SilkSpool), "bindNotch", "silkFailedAnimator",
            "silkFinalCutsceneBurst", "act3EndingParent");
        static readonly FieldInfo[] ChunkParticles = VisualFields(typeof(SilkChunk),
            "acidUseEffect", "maggotUseEffect", "voidUseEffect", "cursedBurstEffect", "wispUseEffect", "drainEffect");
        static readonly FieldInfo SilkChunks = FieldAccess.Field(typeof(SilkSpool), "silkChunks");
        static readonly FieldInfo ParticleSystems = FieldAccess.Field(typeof(PlayParticleEffects), "particleEffects");
        static readonly FieldInfo[] ToolVisuals = VisualFields(typeof(RadialHudIcon), "icon", "radialImage", "radialImageBg");
        static readonly FieldInfo[] ToolExtraVisuals = VisualFields(typeof(ToolHudIcon), "skillZapIcon");
        static readonly FieldInfo[] FrameVisuals = VisualFields(typeof(BindOrbHudFrame), "changeParticle", "hunterV2Bar",
            "hunterV3BarA", "hunterV3BarB", "hunterV3ExtraHitEffect", "reaperModeEffect");
        static readonly FieldInfo MeterVisuals = FieldAccess.Field(typeof(BindOrbHudFrame), "warriorMeterAnims");
        /// <summary>
        /// MeterAnims is a nested type of BindOrbHudFrame looked up by name with public or
        /// non-public binding; its IncreaseEffects field is read from each element of
        /// warriorMeterAnims.
        /// </summary>
        static readonly FieldInfo MeterEffects = FieldAccess.Field(typeof(BindOrbHudFrame).GetNestedType("MeterAnims",
            BindingFlags.Public | BindingFlags.NonPublic), "IncreaseEffects");

        /// <summary>
        /// One copy request, with exactly one of Source or Definition set by its constructor.
        /// Texture stays null until Tick extracts it. Complete turns true once extraction was
        /// attempted, whether it produced a texture, returned null or threw; after a throw, Error
        /// holds the message.
        /// </summary>
        internal sealed class Image
        {
            internal Texture2D Texture;
            internal bool Complete;
            internal readonly UnityEngine.Object Source;
            internal readonly tk2dSpriteDefinition Definition;
            internal string Error = "";
            internal Image(Sprite sprite) { Source = sprite; }
            internal Image(tk2dSpriteDefinition definition) { Definition = definition; }
        }

        readonly LocalSession s;
        /// <summary>
        /// Request cache keyed by object identity rather than Equals, so each distinct Sprite or
        /// definition instance maps to one Image; capped at 192 entries.
        /// </summary>
        readonly Dictionary<object, Image> images = new Dictionary<object, Image>(ReferenceComparer<object>.Instance);
        /// <summary>
        /// Images waiting for extraction; Tick dequeues at most one every other frame.
        /// </summary>
        readonly Queue<Image> pending = new Queue<Image>();
        /// <summary>
        /// Per-crest results, including null for crests that failed. A failing crest is not retried
        /// until Discover sees a new root or Reset runs.
        /// </summary>
        readonly Dictionary<string, Image> frames = new Dictionary<string, Image>(StringComparer.Ordinal);
        readonly HudRenderLease rendering;
        readonly SilkHudRefresh silkRefresh = new SilkHudRefresh();
        /// <summary>
        /// Hideable subtrees of root, kept free of nested duplicates by AddTree and rebuilt on
        /// every Discover pass.
        /// </summary>
        readonly List<Transform> trees = new List<Transform>(64);
        /// <summary>
        /// Health, empty health, blue health and shard artwork chosen by Discover. Each stays null
        /// until found or while the request cap blocks it.
        /// </summary>
        internal Image Full, Empty, Blue, Shard;
        internal string LastError = "";
        Transform root;
        BindOrbHudFrame frame;
        tk2dSpriteAnimator frameAnimator;
        /// <summary>
        /// Unscaled time at which Tick next runs Discover; zero forces discovery on the next Tick.
        /// </summary>
        float discoverAt;
        bool installed, presentation, disposed;
        /// <summary>
        /// copied counts textures actually produced; lastPump is the frame that last dequeued an
        /// image, with -1 meaning none yet.
        /// </summary>
        int copied, lastPump = -1;
        SilkSpool observedSpool;
        /// <summary>
        /// Diagnostic values reported by Snapshot and written by RefreshPrimarySilk.
        /// </summary>
        int silkRedraws;
        int silkExpected;
        int silkNativeParents;
        string healthSource = "";

        internal NativeHudArt(LocalSession session)
        {
            s = session;
            // The backend is bound to this instance so it can read SuppressNative and the
            // discovered trees when the lease asks.
            rendering = new HudRenderLease(new PresentationBackend(this));
        }

        /// <summary>
        /// True when presentation is allowed, the HUD setting is on and at least one slot from
        /// index 1 upward is requested. Slot 0 is never counted, so a session with only one slot
        /// gives false.
        /// </summary>
        internal bool Visible
        {
            get
            {
                if (!CanPresent || !s.Settings.ShowHud.Value)
                    return false;
                for (int i = 1; i < s.Slots.Length; i++)
                    if (s.Slots[i].Requested)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Decides whether native elements get hidden. It needs a bound session with a manager, the
        /// HUD setting on, no input-blocking compatibility state, a camera set outside cinematics,
        /// a state accepted by CoversNativeHud and a requested slot from index 1 upward. It never
        /// consults presentation or CanPresent.
        /// </summary>
        bool SuppressNative
        {
            get
            {
                if (disposed || !s.Bound || !s.Manager || !s.Settings.ShowHud.Value || s.Compatibility.BlocksInput)
                    return false;
                GameCameras cameras = GameCameras.SilentInstance;
                if (!cameras || cameras.IsInCinematic || !CoversNativeHud(s.Manager.GameState, s.Manager.IsGameplayScene()))
                    return false;
                for (int i = 1; i < s.Slots.Length; i++)
                    if (s.Slots[i].Requested)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Level transitions count regardless of scene. PLAYING and PAUSED count only in a gameplay
        /// scene, so PAUSED with gameplayScene false gives false, and every other state gives
        /// false.
        /// </summary>
        internal static bool CoversNativeHud(GlobalEnums.GameState state, bool gameplayScene) => state switch
        {
            GlobalEnums.GameState.LOADING or GlobalEnums.GameState.ENTERING_LEVEL or GlobalEnums.GameState.EXITING_LEVEL => true,
            GlobalEnums.GameState.PLAYING or GlobalEnums.GameState.PAUSED => gameplayScene,
            _ => false,
        };

        /// <summary>
        /// Stricter gate for drawing the extra displays. Besides binding and compatibility it
        /// rejects open panels, disallowed presentation, cinematics, a hidden HUD canvas or global
        /// hide, and a fader at half opacity or more: alpha 0.5 fails while 0.49 passes.
        /// </summary>
        internal bool CanPresent
        {
            get
            {
                if (disposed || !s.Bound || s.PanelOpen || !s.PresentationAllowed || s.Compatibility.BlocksInput)
                    return false;
                GameCameras cameras = GameCameras.SilentInstance;
                return cameras && !cameras.IsInCinematic && HudCanvas.IsVisible && !HudGlobalHide.IsHidden &&
                    ScreenFaderState.Alpha < 0.5f;
            }
        }

        internal void SetPresentation(bool ready)
        {
            // Turning presentation off restores native state at once rather than waiting for the
            // next Tick.
            presentation = ready;
            if (!ready)
                Restore();
        }

        internal void InvalidatePresentation()
        {
            SetPresentation(false);
            // Zeroing discoverAt makes the next Tick rediscover, since unscaled time is never
            // negative; the silk tracker also forgets what it last observed.
            discoverAt = 0f;
            silkRefresh.Reset();
        }

        /// <summary>
        /// Keeps the native silk spool drawn to match mode. A missing spool, a different spool
        /// instance or any missing parent object resets the tracker so Observe starts fresh. When
        /// Observe asks for a redraw, the spool is redrawn and its three parent objects are offered
        /// again as hideable trees.
        /// </summary>
        internal void RefreshPrimarySilk(SilkHudMode mode)
        {
            GameCameras cameras = GameCameras.SilentInstance;
            SilkSpool spool = cameras ? cameras.silkSpool : null;
            if (!spool)
            {
                silkRefresh.Reset();
                observedSpool = null;
                return;
            }
            if (!ReferenceEquals(observedSpool, spool))
            {
                observedSpool = spool;
                silkRefresh.Reset();
            }
            try
            {
                GameObject active = ActiveSpool.GetValue(spool) as GameObject;
                GameObject broken = BrokenSpool.GetValue(spool) as GameObject;
                GameObject cursed = CursedSpool.GetValue(spool) as GameObject;
                if (!active || !broken || !cursed)
                {
                    silkRefresh.Reset();
                    return;
                }
                // Bit mask of which native spool parents are active, with active 1, broken 2 and
                // cursed 4; active and cursed shown together give 5.
                int nativeParents = (active.activeSelf ? 1 : 0) | (broken.activeSelf ? 2 : 0) | (cursed.activeSelf ? 4 : 0);
                silkExpected = (int)mode;
                silkNativeParents = nativeParents;
                if (silkRefresh.Observe(mode, nativeParents, (bool)DrawnSpool.GetValue(spool), CanPresent))
                {
                    spool.DrawSpool();
                    silkRedraws++;
                    // AddTree ignores these while root is unset, when they lie outside it or when
                    // an ancestor is already listed.
                    AddTree(active.transform);
                    AddTree(broken.transform);
                    AddTree(cursed.transform);
                }
            }
            catch (Exception exception)
            {
                // Any exception resets the tracker and is recorded in LastError rather than
                // propagated.
                silkRefresh.Reset();
                LastError = "P1 silk presentation: " + exception.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Returns the shared Image for this sprite, queueing a new one for extraction. A missing
        /// sprite, disposal or a full cache of 192 entries gives null for a new sprite. An existing
        /// entry is returned even when it is not yet Complete.
        /// </summary>
        internal Image Request(Sprite sprite)
        {
            if (!sprite || disposed) return null;
            if (images.TryGetValue(sprite, out Image existing)) return existing;
            if (images.Count >= 192) return null;
            Image image = new Image(sprite);
            images.Add(sprite, image);
            pending.Enqueue(image);
            return image;
        }

        /// <summary>
        /// Same rules as the Sprite overload, keyed by the definition instance.
        /// </summary>
        Image Request(tk2dSpriteDefinition definition)
        {
            if (definition == null || disposed) return null;
            if (images.TryGetValue(definition, out Image existing)) return existing;
            if (images.Count >= 192) return null;
            Image image = new Image(definition);
            images.Add(definition, image);
            pending.Enqueue(image);
            return image;
        }

        /// <summary>
        /// Resolves the idle frame artwork for a crest from the BindOrbHudFrame kept by Discover.
        /// Without that frame, its animator or a library, the result is null and not cached, so a
        /// later call can succeed after discovery.
        /// </summary>
        internal Image CrestFrame(string crest)
        {
            if (frames.TryGetValue(crest, out Image existing)) return existing;
            if (!frame || !frameAnimator || !frameAnimator.Library) return null;
            // Unknown crest names fall back to defaultFrameAnims; "Witch" reads witchFrameAnims,
            // and any unlisted name reads the default set.
            string fieldName = crest switch
            {
                "Hunter_v2" => "hunterV2FrameAnims",
                "Hunter_v3" => "hunterV3FrameAnims",
                "Cloakless" => "cloaklessFrameAnims",
                "Warrior" => "warriorFrameAnims",
                "Reaper" => "reaperFrameAnims",
                "Wanderer" => "wandererFrameAnims",
                "Cursed" => "cursedV1FrameAnims",
                "Witch" => "witchFrameAnims",
                "Toolmaster" => "toolmasterFrameAnims",
                "Spell" => "spellFrameAnims",
                _ => "defaultFrameAnims",
            };
            try
            {
                if (!FrameFields.TryGetValue(fieldName, out FieldInfo field))
                {
                    field = FieldAccess.Field(typeof(BindOrbHudFrame), fieldName);
                    FrameFields.Add(fieldName, field);
                }
                object set = field.GetValue(frame);
                // The animation set's Idle field holds a clip name, read by reflection on the
                // set's runtime type; a null set or empty name yields null.
                string clipName = set == null ? null : FieldAccess.Field(set.GetType(), "Idle").GetValue(set) as string;
                // contains is false here, so only a clip whose name equals the Idle value,
                // ignoring case, is used.
                Image image = string.IsNullOrEmpty(clipName) ? null : Request(Clip(frameAnimator, clipName, false));
                frames[crest] = image;
                return image;
            }
            catch (Exception exception)
            {
                LastError = "Crest artwork: " + exception.GetBaseException().Message;
                frames[crest] = null;
                return null;
            }
        }

        /// <summary>
        /// Per-frame driver. Restore runs first so the lease's hidden state from the previous
        /// frame's rendering is undone before any other work.
        /// </summary>
        internal void Tick()
        {
            if (disposed || !s.Bound)
                return;
            Restore();
            if (!installed)
            {
                // The render hooks are added once and stay until Reset; whether anything is hidden
                // is decided on each callback.
                Camera.onPreCull += BeforeCamera;
                Canvas.willRenderCanvases += BeforeCanvas;
                installed = true;
            }
            if (Time.unscaledTime >= discoverAt)
            {
                // Discovery repeats every two seconds of unscaled time, so pausing or time scaling
                // does not delay it. discoverAt moves before Discover runs, so a thrown error is
                // recorded and retried at the next interval.
                discoverAt = Time.unscaledTime + 2f;
                try { Discover(); }
                catch (Exception exception) { LastError = "HUD discovery: " + exception.GetBaseException().Message; }
            }
            // At most one image is extracted per even-numbered frame. Frame 10 extracts, frame 11
            // is skipped, and a second Tick during frame 10 finds lastPump equal to the frame
            // count and returns.
            if (pending.Count == 0 || Time.frameCount == lastPump || Time.frameCount % 2 != 0)
                return;
            lastPump = Time.frameCount;
            Image image = pending.Dequeue();
            try
            {
                image.Texture = Extract(image);
                if (image.Texture) copied++;
            }
            catch (Exception exception)
            {
                image.Error = exception.GetBaseException().Message;
                LastError = "HUD artwork: " + image.Error;
            }
            finally
            {
                // Set on success, null result and failure alike, so Complete signals only that the
                // attempt finished.
                image.Complete = true;
            }
        }

        /// <summary>
        /// Rebuilds the hideable tree list from the current slide-out HUD canvas and chooses the
        /// health, blue health, crest frame and shard sources.
        /// </summary>
        void Discover()
        {
            GameCameras cameras = GameCameras.SilentInstance;
            if (!cameras || !cameras.hudCanvasSlideOut)
                return;
            Transform hud = cameras.hudCanvasSlideOut.transform;
            // A different canvas makes everything tied to the old root stale. Hiding is restored,
            // and artwork choices and crest frames are dropped so they are picked again from the
            // new root.
            if (root != hud)
            {
                Restore();
                trees.Clear();
                root = hud;
                Full = Empty = Blue = Shard = null;
                frame = null;
                frameAnimator = null;
                frames.Clear();
                healthSource = "";
            }
            Restore();
            trees.Clear();
            foreach (tk2dBaseSprite renderer in root.GetComponentsInChildren<tk2dBaseSprite>(true))
            {
                if (!renderer)
                    continue;
                string lower = renderer.name.ToLowerInvariant();
                // Primary health sprites are named exactly "health" or start with "health " or
                // "health_", in any case; "Health 3" matches but "HealthBar" does not.
                bool primary = lower == "health" || lower.StartsWith("health ", StringComparison.Ordinal) ||
                    lower.StartsWith("health_", StringComparison.Ordinal);
                // Blue health is any sprite under a BlueHealth component, whatever its name.
                bool blue = renderer.GetComponentInParent<BlueHealth>();
                if (!primary && !blue)
                    continue;
                AddTree(renderer.transform);
                tk2dSpriteAnimator animator = renderer.GetComponent<tk2dSpriteAnimator>();
                // The first primary sprite whose request succeeds supplies Full. It prefers a clip
                // whose name contains Idle and falls back to the sprite currently shown. Empty
                // comes from a clip containing "empty" and may stay null. Both survive later
                // passes until the root changes.
                if (primary && Full == null)
                {
                    Full = Request(Clip(animator, "Idle", true) ?? renderer.GetCurrentSpriteDef());
                    Empty = Request(Clip(animator, "empty", true));
                    healthSource = renderer.name;
                }
                if (blue && Blue == null)
                    Blue = Request(Clip(animator, "Idle", true) ?? renderer.GetCurrentSpriteDef());
            }

            SilkSpool spool = cameras.silkSpool;
            // The spool, its parent objects and the bind orb are added as separate trees; AddTree
            // drops any that are outside root or already covered.
            if (spool)
            {
                AddTree(spool.transform);
                AddVisuals(spool, SpoolVisuals);
                if (SpoolParent.GetValue(spool) is GameObject parent && parent)
                    AddTree(parent.transform);
                foreach (FieldInfo field in new[] { ActiveSpool, BrokenSpool, CursedSpool })
                    if (field.GetValue(spool) is GameObject g && g)
                        AddTree(g.transform);
                if (BindOrb.GetValue(spool) is PlayMakerFSM orb && orb)
                    AddTree(orb.transform);
            }

            // The first BindOrbHudFrame, inactive ones included, becomes the source CrestFrame
            // reads, while every frame found contributes hideable visuals.
            frame = root.GetComponentInChildren<BindOrbHudFrame>(true);
            if (frame)
                frameAnimator = frame.GetComponent<tk2dSpriteAnimator>();
            foreach (BindOrbHudFrame source in root.GetComponentsInChildren<BindOrbHudFrame>(true))
                if (source)
                    AddFrame(source);
            foreach (ToolHudIcon tool in root.GetComponentsInChildren<ToolHudIcon>(true))
                if (tool)
                {
                    AddTree(tool.transform);
                    AddVisuals(tool, ToolVisuals);
                    AddVisuals(tool, ToolExtraVisuals);
                }
            foreach (HealthSpecialHealIndicator indicator in root.GetComponentsInChildren<HealthSpecialHealIndicator>(true))
                if (indicator)
                    AddTree(indicator.transform);
            foreach (BlueHealth blue in root.GetComponentsInChildren<BlueHealth>(true))
                if (blue)
                    AddTree(blue.transform);
            // The shard icon is searched for only until found, then kept until the root changes or
            // Reset runs.
            if (Shard == null)
                DiscoverShardIcon(root);
        }

        /// <summary>
        /// Takes the first shard counter that has an icon. It tries a SpriteRenderer sprite, then a
        /// tk2d sprite's current definition, then a UI Image sprite, stopping at the first accepted
        /// request.
        /// </summary>
        void DiscoverShardIcon(Transform hud)
        {
            foreach (CurrencyCounter counter in hud.GetComponentsInChildren<CurrencyCounter>(true))
            {
                if (!counter || CounterCurrency.Get(counter) != CurrencyType.Shard)
                    continue;
                CurrencyCounterIcon icon = CounterIcon.Get(counter);
                if (!icon)
                    continue;
                SpriteRenderer sprite = icon.GetComponentInChildren<SpriteRenderer>(true);
                if (sprite)
                    Shard = Request(sprite.sprite);
                if (Shard == null)
                {
                    tk2dBaseSprite k2d = icon.GetComponentInChildren<tk2dBaseSprite>(true);
                    if (k2d)
                        Shard = Request(k2d.GetCurrentSpriteDef());
                }
                if (Shard == null)
                {
                    UnityEngine.UI.Image ui = icon.GetComponentInChildren<UnityEngine.UI.Image>(true);
                    if (ui)
                        Shard = Request(ui.sprite);
                }
                if (Shard != null)
                    break;
            }
        }

        /// <summary>
        /// Picks a clip from the animator's library and returns its first frame's sprite
        /// definition. An exact case-insensitive match wins and ends the search; with contains
        /// true, the first clip whose name contains part is held as a fallback. For clips
        /// "HealthIdle" then "Idle" and part "Idle", HealthIdle is held until Idle matches exactly.
        /// Clips without frames are skipped, and an out-of-range sprite id gives null.
        /// </summary>
        static tk2dSpriteDefinition Clip(tk2dSpriteAnimator animator, string part, bool contains)
        {
            if (!animator || !animator.Library || animator.Library.clips == null) return null;
            tk2dSpriteAnimationClip found = null;
            foreach (tk2dSpriteAnimationClip clip in animator.Library.clips)
            {
                if (clip == null || clip.frames == null || clip.frames.Length == 0) continue;
                if (string.Equals(clip.name, part, StringComparison.OrdinalIgnoreCase)) { found = clip; break; }
                if (contains && clip.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0 && found == null) found = clip;
            }
            if (found == null) return null;
            tk2dSpriteAnimationFrame frame = found.frames[0];
            if (!frame.spriteCollection) return null;
            tk2dSpriteDefinition[] definitions = frame.spriteCollection.inst.spriteDefinitions;
            return frame.spriteId < 0 || frame.spriteId >= definitions.Length ? null : definitions[frame.spriteId];
        }

        /// <summary>
        /// Rasterises the sprite mesh into a new texture at most 128 pixels on a side. The sprite's
        /// UV rectangle is blitted into a small render target and read back. Each output pixel
        /// centre is then placed in mesh space and located in a triangle, and its interpolated UV
        /// picks the source pixel. Unusable geometry or no source texture gives null.
        /// </summary>
        static Texture2D Extract(Image image)
        {
            Texture source;
            Vector2[] vertices;
            Vector2[] uv;
            int[] triangles;
            if (image.Source is Sprite sprite && sprite)
            {
                source = sprite.texture;
                vertices = sprite.vertices;
                uv = sprite.uv;
                // Sprite triangles are ushort indices, widened to int so both sources share the
                // loop below.
                ushort[] source32 = sprite.triangles;
                triangles = new int[source32.Length];
                for (int i = 0; i < source32.Length; i++) triangles[i] = source32[i];
            }
            else if (image.Definition is { } definition)
            {
                // tk2d definitions prefer the instance material's texture; their positions are 3D
                // and only x and y are kept.
                Material material = definition.materialInst ? definition.materialInst : definition.material;
                source = material ? material.mainTexture : null;
                if (definition.positions == null || definition.uvs == null) return null;
                vertices = new Vector2[definition.positions.Length];
                for (int i = 0; i < vertices.Length; i++)
                    vertices[i] = new Vector2(definition.positions[i].x, definition.positions[i].y);
                uv = definition.uvs;
                triangles = definition.indices;
            }
            else
                return null;
            if (!source || vertices.Length < 3 || uv.Length != vertices.Length || triangles == null || triangles.Length < 3)
                return null;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            // UV bounds start inverted within 0 to 1 so the loop narrows them to the range
            // actually used.
            float minU = 1f, minV = 1f, maxU = 0f, maxV = 0f;
            for (int i = 0; i < vertices.Length; i++)
            {
                minX = Mathf.Min(minX, vertices[i].x); maxX = Mathf.Max(maxX, vertices[i].x);
                minY = Mathf.Min(minY, vertices[i].y); maxY = Mathf.Max(maxY, vertices[i].y);
                minU = Mathf.Min(minU, uv[i].x); maxU = Mathf.Max(maxU, uv[i].x);
                minV = Mathf.Min(minV, uv[i].y); maxV = Mathf.Max(maxV, uv[i].y);
            }
            // Zero-width or zero-height geometry or UV span would divide by zero below, so it
            // yields null.
            if (maxX <= minX || maxY <= minY || maxU <= minU || maxV <= minV)
                return null;
            // Readback size is the UV span in texels, clamped to 2 through 512; a span of 0.1 on a
            // 1024-wide atlas gives ceil(102.4) = 103.
            int sourceWidth = Mathf.Clamp(Mathf.CeilToInt((maxU - minU) * source.width), 2, 512);
            int sourceHeight = Mathf.Clamp(Mathf.CeilToInt((maxV - minV) * source.height), 2, 512);
            float aspect = (maxX - minX) / (maxY - minY);
            // The longer output side is 128 and the shorter follows the mesh aspect, at least 2: a
            // 2:1 mesh gives 128x64 and a 1:4 mesh gives 32x128.
            int width = aspect >= 1 ? 128 : Mathf.Max(2, Mathf.RoundToInt(128 * aspect));
            int height = aspect >= 1 ? Mathf.Max(2, Mathf.RoundToInt(128 / aspect)) : 128;
            RenderTexture temporary = null;
            Texture2D readable = null;
            Texture2D output = null;
            // The active render target is saved because ReadPixels needs the temporary one active;
            // the finally block puts it back.
            RenderTexture previous = RenderTexture.active;
            try
            {
                temporary = RenderTexture.GetTemporary(sourceWidth, sourceHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // Preserve texture orientation and the sprite's own UV rectangle, not the opaque atlas edge.
                Graphics.Blit(source, temporary, new Vector2(maxU - minU, maxV - minV), new Vector2(minU, minV));
                RenderTexture.active = temporary;
                readable = new Texture2D(sourceWidth, sourceHeight, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, sourceWidth, sourceHeight), 0, 0, false);
                readable.Apply(false, false);
                Color32[] sourcePixels = readable.GetPixels32();
                // Pixels that no triangle covers keep the default Color32, which is fully
                // transparent black.
                Color32[] pixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Samples at the pixel centre; with width 128 over an x range of 0 to 2,
                        // pixel 0 samples x = 0.5 * 2 / 128 = 0.0078125.
                        double px = minX + (x + 0.5) * (maxX - minX) / width;
                        double py = minY + (y + 0.5) * (maxY - minY) / height;
                        // The first triangle containing the point wins; triangles with
                        // out-of-range indices are skipped.
                        for (int tri = 0; tri + 2 < triangles.Length; tri += 3)
                        {
                            int a = triangles[tri], b = triangles[tri + 1], c = triangles[tri + 2];
                            if (a < 0 || b < 0 || c < 0 || a >= vertices.Length || b >= vertices.Length || c >= vertices.Length)
                                continue;
                            if (!HudLayout.Barycentric(px, py, vertices[a].x, vertices[a].y,
                                vertices[b].x, vertices[b].y, vertices[c].x, vertices[c].y, out double w0, out double w1, out double w2))
                                continue;
                            double u = w0 * uv[a].x + w1 * uv[b].x + w2 * uv[c].x;
                            double v = w0 * uv[a].y + w1 * uv[b].y + w2 * uv[c].y;
                            // The interpolated UV is rescaled into the cropped readback and
                            // clamped to its edges; u equal to maxU maps to sourceWidth and is
                            // clamped to sourceWidth - 1.
                            int sx = Mathf.Clamp((int)((u - minU) / (maxU - minU) * sourceWidth), 0, sourceWidth - 1);
                            int sy = Mathf.Clamp((int)((v - minV) / (maxV - minV) * sourceHeight), 0, sourceHeight - 1);
                            pixels[y * width + x] = sourcePixels[sy * sourceWidth + sx];
                            break;
                        }
                    }
                }
                output = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = "Cyrorix.HudArtwork",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable | HideFlags.DontSave,
                };
                output.SetPixels32(pixels);
                // Uploading with makeNoLongerReadable true drops the CPU-side pixel copy once the
                // texture is on the GPU.
                output.Apply(false, true);
                Texture2D result = output;
                // Clearing output before returning keeps the finally block from destroying the
                // texture being handed back; after an exception it is destroyed instead.
                output = null;
                return result;
            }
            finally
            {
                // Runs on success and failure, so neither the changed active target nor the
                // temporary resources outlive the call.
                RenderTexture.active = previous;
                if (temporary) RenderTexture.ReleaseTemporary(temporary);
                if (readable) UnityEngine.Object.Destroy(readable);
                if (output) UnityEngine.Object.Destroy(output);
            }
        }

        /// <summary>
        /// Diagnostic view of counters and state; visible needs both the presentation flag and
        /// Visible.
        /// </summary>
        internal object Snapshot() => new
        {
            uniformPrimary = true, visible = presentation && Visible,
            cachedArtwork = images.Count, readyArtwork = copied, queuedArtwork = pending.Count,
            nativePresentationTrees = trees.Count, renderLeases = rendering.Count,
            primarySilkRedraws = silkRedraws, primarySilkExpected = silkExpected, primarySilkParents = silkNativeParents,
            healthSource, error = LastError,
        };

        /// <summary>
        /// Returns the instance to a fresh state. The hooks come off even if Restore throws, every
        /// produced texture is destroyed, and the cleared timers make the next Tick reinstall hooks
        /// and rediscover. disposed is left untouched, so the instance stays usable.
        /// </summary>
        internal void Reset()
        {
            presentation = false;
            try { Restore(); }
            finally
            {
                if (installed)
                {
                    Camera.onPreCull -= BeforeCamera;
                    Canvas.willRenderCanvases -= BeforeCanvas;
                    installed = false;
                }
            }
            foreach (Image image in images.Values)
                if (image.Texture) UnityEngine.Object.Destroy(image.Texture);
            images.Clear();
            pending.Clear();
            frames.Clear();
            trees.Clear();
            root = null;
            Full = Empty = Blue = Shard = null;
            frame = null;
            frameAnimator = null;
            copied = 0;
            discoverAt = 0f;
            lastPump = -1;
            healthSource = "";
            LastError = "";
            observedSpool = null;
            silkRefresh.Reset();
            silkRedraws = silkExpected = silkNativeParents = 0;
        }

        /// <summary>
        /// Resolves each named field in order, so the result lines up index by index with names.
        /// </summary>
        static FieldInfo[] VisualFields(Type type, params string[] names)
        {
            FieldInfo[] result = new FieldInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
                result[i] = FieldAccess.Field(type, names[i]);
            return result;
        }

        /// <summary>
        /// Keeps trees a set of non-overlapping subtrees of root, rejecting root itself and
        /// anything outside it.
        /// </summary>
        void AddTree(Transform tree)
        {
            if (!root || !tree || tree == root || !tree.IsChildOf(root))
                return;
            // A parent tree already owns this entire visual branch and restoration has no queue-order risk.
            for (int i = 0; i < trees.Count; i++)
                if (trees[i] && (trees[i] == tree || tree.IsChildOf(trees[i])))
                    return;
            // A new ancestor replaces its listed descendants, and destroyed entries are pruned on
            // the way; with Health/Mask1 listed, adding Health leaves only Health.
            for (int i = trees.Count - 1; i >= 0; i--)
                if (!trees[i] || trees[i].IsChildOf(tree))
                    trees.RemoveAt(i);
            trees.Add(tree);
        }

        void AddVisual(object source)
        {
            if (source is GameObject g && g)
                AddTree(g.transform);
            else if (source is Component c && c)
                AddTree(c.transform);
        }

        void AddVisuals(object source, FieldInfo[] fields)
        {
            foreach (FieldInfo field in fields)
                AddVisual(field.GetValue(source));
        }

        void AddFrame(BindOrbHudFrame source)
        {
            AddTree(source.transform);
            AddVisuals(source, FrameVisuals);
            // warriorMeterAnims is an array of the nested MeterAnims type; each element's
            // IncreaseEffects objects are added one by one.
            if (MeterVisuals.GetValue(source) is Array meters)
                foreach (object set in meters)
                    if (set != null && MeterEffects.GetValue(set) is GameObject[] effects)
                        foreach (GameObject effect in effects)
                            AddVisual(effect);
        }

        /// <summary>
        /// Runs for every camera about to cull, and the camera is passed on without filtering.
        /// </summary>
        void BeforeCamera(Camera camera)
        {
            Present(camera);
        }

        /// <summary>
        /// Canvas rendering has no camera, so null routes Present to the lease's canvas path.
        /// </summary>
        void BeforeCanvas()
        {
            Present(null);
        }

        void Present(object camera)
        {
            try
            {
                GameCameras cameras = GameCameras.SilentInstance;
                // If the HUD canvas was replaced since the last discovery and suppression is
                // wanted, discovery runs at once instead of waiting up to two seconds.
                if (SuppressNative && cameras && cameras.hudCanvasSlideOut && root != cameras.hudCanvasSlideOut.transform)
                    Discover();
                if (camera == null)
                    rendering.BeforeCanvas();
                else
                    rendering.BeforeCamera(camera);
            }
            catch (Exception exception)
            {
                // A rendering failure turns presentation off and restores native state without
                // throwing from the render callback; a failure during that restore is appended to
                // the message.
                presentation = false;
                LastError = "HUD rendering: " + exception.GetBaseException().Message;
                try { Restore(); }
                catch (Exception restoreException) { LastError += "; restore: " + restoreException.GetBaseException().Message; }
            }
        }

        void Restore()
        {
            rendering.Restore();
        }
        /// <summary>
        /// Idempotent. Afterwards Tick and Request do nothing, and SuppressNative and CanPresent
        /// report false.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            Reset();
            disposed = true;
        }
    }
}
