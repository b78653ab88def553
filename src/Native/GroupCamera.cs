/*
 * Keeps one camera pose framing every local player. Prepare and Apply are called with the game's
 * CameraController, and Apply does nothing unless a Prepare for that same controller came first.
 * Prepare picks a mode (yield, hold or frame) and takes back last frame's published pose. Apply
 * reads the controller's current pose as the native one, pads each framed player's body into a box
 * and steps CameraFraming to a new centre and half-height. Publish records that pose in a
 * CameraFrameLease before writing it, so Withdraw, Reset and NativePositioning can hand control
 * back. HudRenderLease hides HUD targets and restores only those it hid.
 */
using System;
using System.Linq;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

// One camera, transaction and lens for all people on this computer.
internal sealed class GroupCamera {
    private readonly LocalSession session;
    private CameraController controller;
    private Camera camera;
    private tk2dCamera tk;
    private bool orthographic;
    /// <summary>
    /// initialized becomes true once Apply produces a framed pose, and Hold republishes only then.
    /// prepared lets one Apply follow each Prepare, because Apply clears it.
    /// </summary>
    private bool initialized, prepared;
    private CameraFrameMode mode = CameraFrameMode.Yield;
    private Vector3 nativePosition, position;
    private readonly CameraEntryTracking entry;
    /// <summary>
    /// normalHalf is the game's own view half-height and half is the framed one. settling counts
    /// down in seconds after a rescue ghost was seen.
    /// </summary>
    private float baseZoom, baseFov, normalHalf, half, planeDistance, settling;
    /// <summary>
    /// Counts Prepares where the lease found the camera no longer matching the last published
    /// sample.
    /// </summary>
    private int nativeInterruptions = 0;
    private readonly CameraFrameLease lease = new();
    private readonly CameraFraming framing = new();
    /// <summary>
    /// Per-slot scratch arrays indexed by PlayerSlot.Index, so there is room for eight slots. Apply
    /// refills participants from index 0 on each frame it frames.
    /// </summary>
    private readonly CameraActor[] participants = new CameraActor[8];
    private readonly CameraBodyEnvelope[] envelopes = new CameraBodyEnvelope[] { new(), new(),
        new(), new(), new(), new(), new(), new() };
    /// <summary>
    /// Last actor remembered per slot, so a player hidden by a hazard can keep its place in the
    /// frame for a while.
    /// </summary>
    private readonly CameraHazardSample[] hazardSamples = new CameraHazardSample[8];
    private int hazardMask;
    internal GroupCamera(LocalSession s) {
        session = s;
        entry = new CameraEntryTracking(s, null);
    }

    private static bool Following(CameraController c) => c.mode == CameraController.CameraMode.FOLLOWING
        || c.mode == CameraController.CameraMode.LOCKED;
    private bool StableRoom() => session.Bound && session.Manager != null && session.Primary.Hero != null
        && session.Manager.HasFinishedEnteringScene && session.Manager.IsGameplayScene()
        && !session.Manager.IsInSceneTransition
        && session.Death?.Active != true;
    /// <summary>
    /// True when something other than player movement drives the camera: native positioning, a busy
    /// transport or blocking lift, a free camera target, a cinematic, or the primary's cutscene
    /// movement. The cutscene check is skipped while guests are being tracked, so the primary's
    /// cutscene does not pull the camera away from them.
    /// </summary>
    private bool Scripted(CameraController c, bool guestWakeTracking) {
        if (CameraController.IsPositioningCamera) return true;
        if (session.Transports?.Busy == true || UnderworksLift.BlocksTravel(session)) return true;
        if (!guestWakeTracking && !session.Primary.Down && session.Primary.Hero != null
            && session.Primary.Hero.cState != null && session.Primary.Hero.cState.isInCutsceneMovement)
            return true;
        if (c.camTarget != null && c.camTarget.mode == CameraTarget.TargetMode.FREE) return true;
        var silence = GameCameras.SilentInstance;
        return silence != null && silence.IsInCinematic;
    }
    /// <summary>
    /// A hero with control is always tracked. Once control is relinquished, death, hazard,
    /// transition and cutscene states stop tracking, and a ring grab in the harpoon machine keeps
    /// it.
    /// </summary>
    internal static bool LocomotionTracking(HeroController hero, bool nativeSlide = false,
        bool nativeLocomotion = false, HutongGames.PlayMaker.Fsm harpoon = null) {
        if (!hero.controlReqlinquished) return true;
        var state = hero.cState;
        if (state == null || state.dead || state.hazardDeath || state.hazardRespawning
            || state.transitioning || state.isInCutsceneMovement) return false;
        // Ring-grab sets controlReqlinquished and forces inert; it remains in-flight.
        if (harpoon != null && !harpoon.Finished && harpoon.ActiveStateName == "Ring Grabbing")
            return true;
        // Otherwise only swimming, a native slide or native locomotion keep the hero tracked, and
        // a nail lock stops even those.
        return (state.swimming || nativeSlide || nativeLocomotion) && !hero.IsBlocked(GlobalEnums.HeroLockStates.Nail);
    }
    /// <summary>
    /// True only when the memory wake asks to follow guests, no native cinematic or cinematic
    /// restoration is active, and no guest is both framed and tracked by LocomotionTracking.
    /// </summary>
    private bool TrackGuestsDuringWake() => session.MemoryWake?.FollowGuests == true
        && !NativeCinematics.Any(session) && !CinematicRestoration.AnyActive(session)
        && !session.Slots.Any(p => p.Index != 0 && Framing(p)
            && LocomotionTracking(p.Hero));
    /// <summary>
    /// Returns false unless the primary is at a bench, or has given up control to an NPC
    /// interaction whose routed input belongs to the primary. Even then a guest must be trackable.
    /// </summary>
    private bool TrackGuestsWhilePrimaryOccupied() {
        var primary = session.Primary;
        // Midair, menu, dialogue and cutscene ownership outlive any ground prompt.
        if (primary.Hero == null
            || (!primary.Data.atBench && (!primary.Hero.controlReqlinquished
                || session.InteractionRouting?.ActiveSource is not NPCControlBase
                || !session.InteractionRouting.InputFor(primary)))) return false;
        return CanTrackGuest();
    }
    private bool CanTrackGuest() => session.Slots.Any(p => p.Index != 0 && Framing(p) && ActorTracking(p));

    private bool ActorTracking(PlayerSlot p) => LocomotionTracking(p.Hero,
        session.Slides?.Tracking(p) == true, NativeLocomotion.Tracking(session, p),
        NativeLocomotion.ActiveHarpoon(session, p));
    /// <summary>
    /// Guests count as acting only while gameplay is allowed and some player is being followed: a
    /// tracked guest, a downed primary, or the primary moving under its own control.
    /// CameraFrameRules then chooses the mode from the settings, player count, room, native mode
    /// and the flags computed here.
    /// </summary>
    private CameraFrameMode Decide(CameraController c, bool guestWakeTracking,
        bool localInteraction) {
        var primary = session.Primary;
        var guestAct = session.GameplayAllowed && (guestWakeTracking || localInteraction || primary.Down
            || (Framing(primary) && ActorTracking(primary)) || CanTrackGuest());
        return CameraFrameRules.Mode(session.Settings.GroupCamera.Value, session.Count, session.RoomReady,
            Following(c), Scripted(c, guestWakeTracking || localInteraction),
            guestAct, Time.deltaTime, session.Compatibility.BlocksInput,
            initialized && StableRoom());
    }
    /// <summary>
    /// The fourth value is the lens: tk2d zoom factor when present, otherwise orthographic size or
    /// field of view. WriteLens writes the same value back.
    /// </summary>
    private CameraSample Sample() => new(controller.transform.position.x,
        controller.transform.position.y, controller.transform.position.z,
        tk ? tk.ZoomFactor : orthographic ? camera.orthographicSize : camera.fieldOfView);
    private void WriteLens(float value) {
        if (tk) { tk.ZoomFactor = value; tk.UpdateCameraMatrix(); }
        else if (camera) { if (orthographic) camera.orthographicSize = value; else camera.fieldOfView = value; }
    }
    /// <summary>
    /// Gives the lease up. Without a live controller or camera the lease is dropped without
    /// writing. Otherwise the lease decides whether position and lens get written back.
    /// </summary>
    private void Withdraw(bool restorePosition) {
        if (!lease.Owned) return;
        if (!controller || !camera) { lease.Clear(); return; }
        var restore = lease.Withdraw(Sample(), restorePosition);
        if (restore.Position) controller.transform.position =
            new((float)restore.Value.X, (float)restore.Value.Y, (float)restore.Value.Z);
        if (restore.Lens) WriteLens((float)restore.Value.Lens);
    }

    /// <summary>
    /// Drops all smoothing and hazard memory. With initialized false, Hold publishes nothing until
    /// Apply frames again.
    /// </summary>
    private void ClearMotion() {
        initialized = false; settling = 0f; hazardMask = 0; framing.Reset();
        Array.Clear(hazardSamples, 0, hazardSamples.Length);
        foreach (var envelope in envelopes) envelope.Reset();
    }

    internal void Prepare(CameraController c) {
        prepared = false;
        var silent = GameCameras.SilentInstance;
        var backend = silent != null ? silent.tk2dCam : c.GetComponent<tk2dCamera>();
        // A new controller, camera, tk2d backend or projection type means the old pose belongs to
        // another camera. The lease is withdrawn without restoring position, and motion state is
        // cleared before rebinding.
        if (controller != c || camera != c.cam || tk != backend || (camera && orthographic != camera.orthographic)) {
            Withdraw(false); ClearMotion();
            (controller, camera, tk) = (c, c.cam, backend);
            orthographic = camera != null && camera.orthographic;
        }
        if (!camera) return;
        mode = Decide(c, TrackGuestsDuringWake(), TrackGuestsWhilePrimaryOccupied());
        // Yield restores the native pose and forgets motion, so a later frame starts afresh.
        if (mode == CameraFrameMode.Yield) { Withdraw(true); ClearMotion(); return; }
        // While paused in Hold, prepared stays false, so Apply skips and the last published pose
        // stays on screen.
        if (mode == CameraFrameMode.Hold && Time.timeScale <= Mathf.Epsilon) return;
        // A mismatch between the camera and the lease's published sample is counted as a native
        // interruption before the lease is withdrawn.
        if (lease.Changed(Sample())) nativeInterruptions++;
        Withdraw(true);
        prepared = true;
    }

    internal void Apply(CameraController c) {
        if (!prepared || controller != c || !camera) return;
        prepared = false;
        var wakeTracking = TrackGuestsDuringWake();
        var interactionTracking = TrackGuestsWhilePrimaryOccupied();
        mode = Decide(c, wakeTracking, interactionTracking);
        if (mode == CameraFrameMode.Yield) { ClearMotion(); return; }
        // Kept as the native pose: its z is reused for the framed position, and x and y seed the
        // framing step.
        nativePosition = c.transform.position;
        var sample = Sample();
        if (!sample.Finite) { ClearMotion(); return; }
        lease.Begin(sample);
        baseZoom = tk ? tk.ZoomFactor : 1f; baseFov = camera.fieldOfView;
        // The primary hero's view depth sets the plane at which the perspective half-height is
        // measured. The same depth is later passed to Publish's lens conversion.
        planeDistance = camera.WorldToViewportPoint(session.Primary.Hero.transform.position).z;
        var projection = camera.projectionMatrix;
        normalHalf = (float)CameraProjection.HalfFromMatrix(projection.m11, planeDistance,
            orthographic);
        float aspect = (float)CameraProjection.Aspect(projection.m00, projection.m11);
        // A half-height or aspect under 0.1, or not finite, cancels framing and clears motion.
        if (!PartyMath.Finite(normalHalf) || normalHalf < 0.1f
            || !PartyMath.Finite(aspect) || aspect < 0.1f) { ClearMotion(); return; }
        // Hold republishes the existing pose without moving it, and only once a pose exists.
        if (mode == CameraFrameMode.Hold) { if (initialized) Publish(c); return; }
        int count = 0; bool ghost = false; hazardMask = 0;
        foreach (var p in session.Slots) {
            ghost |= session.Rescue.IsGhost(p);
            // While guests are tracked during a wake or an NPC interaction, the primary is left
            // out of the frame entirely.
            bool owner = p.Index == 0 && (wakeTracking || interactionTracking);
            ref var held = ref hazardSamples[p.Index];
            if (!owner && Framing(p)) {
                var raw = Body(p);
                if (Finite(raw)) {
                    // The collider box is padded on each side. For a body spanning y 0 to 2, the
                    // framed box runs from y -0.2 to 2.65, with far more room above than below.
                    const double leftMargin = 0.15, rightMargin = 0.15;
                    const double bottomMargin = 0.2, topMargin = 0.65;
                    var velocity = p.Hero.Body.linearVelocity;
                    var actor = new CameraActor(p.Handle,
                        new CameraBox(raw.min.x - leftMargin, raw.max.x + rightMargin,
                            raw.min.y - bottomMargin, raw.max.y + topMargin),
                        velocity.x, velocity.y);
                    held.Remember(actor); participants[count++] = actor;
                }
            } else if (!owner && FramingCandidate(p) && !p.Hero.cState.transitioning
                && !p.Hero.cState.isInCutsceneMovement && HazardHidden(p)) {
                // Match NativeRescue's remaining hidden window to preserve unchanged locked edges.
                double holdFor = session.Settings.HazardRecovery.Value + 2.0 + 0.25;
                if (held.TryHold(p.Handle, Time.deltaTime, holdFor, out var actor)) {
                    participants[count++] = actor; hazardMask |= 1 << p.Index;
                }
            } else { held = default; envelopes[p.Index].Reset(); }
        }
        // No framed players: the last pose is republished if one exists, so the view stays put.
        if (count == 0) { if (initialized) Publish(c); return; }
        // The room is inset from its edges. A 40 by 20 scene gives x 0.5 to 39.5 and y 0.25 to
        // 19.75.
        var roomBox = new CameraBox(0.5, session.Manager.sceneWidth - 0.5,
            0.25, session.Manager.sceneHeight - 0.25);
        if (!roomBox.Finite) { ClearMotion(); return; }
        // Lock bounds apply only in LOCKED mode, and are default otherwise.
        var bounds = c.mode == CameraController.CameraMode.LOCKED
            ? new CameraLockBounds(c.xLockMin, c.xLockMax, c.yLockMin, c.yLockMax) : default;
        // Each ghost frame resets settling to 0.9 seconds. It then decays by frame time, so
        // framing treats the view as settling for about 0.9 seconds after the ghost is gone.
        if (ghost) settling = 0.9f; else settling = Mathf.Max(0f, settling - Time.deltaTime);
        var offset = c.camTarget ? c.camTarget.GetCameraOffset() : Vector2.zero;
        // With automatic zoom off, the zoom cap is 1, so the view never widens beyond the native
        // size.
        var settings = new CameraFramingSettings(aspect, normalHalf,
            session.Settings.AutomaticZoom.Value ? session.Settings.MaxZoom.Value : 1f,
            session.Settings.MarginX.Value, session.Settings.MarginY.Value,
            session.Settings.CameraSmooth.Value, session.Settings.CameraStability.Value, offset.y);
        var current = framing.Step(participants, count,
            new CameraPose(nativePosition.x, nativePosition.y, normalHalf), roomBox, bounds,
            settings, Time.deltaTime, settling > 0f, entry.Get(), hazardMask != 0);
        // If framing is not ready or gives a non-finite pose, nothing is published this frame.
        if (!framing.Ready || !current.Finite) return;
        half = (float)current.Half; position =
            new Vector3((float)current.X, (float)current.Y, nativePosition.z); initialized = true;
        Publish(c);
    }

    /// <summary>
    /// Resets only when the room is not stable: during transitions, death, non-gameplay scenes or
    /// an unbound session.
    /// </summary>
    internal void RoomUnavailable() { if (!StableRoom()) Reset(); }
    /// <summary>
    /// While native code positions this controller, all framing state is dropped and the native
    /// pose is restored.
    /// </summary>
    internal void NativePositioning(CameraController c) {
        if (controller != c) return;
        prepared = false; Withdraw(true); ClearMotion();
    }

    /// <summary>
    /// Native lock contact is allowed only when not retired, and the owner is either unknown or the
    /// current primary.
    /// </summary>
    internal bool AllowNativeLockContact(PlayerSlot owner, bool retired)
        => !retired && (owner == null || (owner.Index == 0 && session.IsCurrent(owner)));
    /// <summary>
    /// A slot that may be framed: requested, ready, current, error-free, connected and not
    /// suspended, exiting or a rescue ghost.
    /// </summary>
    private bool FramingCandidate(PlayerSlot p) => p.Requested && p.Ready && p.Hero != null
        && session.IsCurrent(p) && p.Error.Length == 0 && p.Connected
        && !p.Suspended && !p.WaitingForExit && !session.Rescue.IsGhost(p);

    /// <summary>
    /// Operator precedence groups this as "recovery active" or "alive and in a hazard state".
    /// </summary>
    private bool HazardHidden(PlayerSlot p) => session.Recovery.HazardActive(p) || p.Alive
        && (p.Hero.cState.hazardDeath || p.Hero.cState.hazardRespawning);
    /// <summary>
    /// Framed only when alive, not transitioning, not hazard-hidden and not in cutscene movement.
    /// </summary>
    private bool Framing(PlayerSlot p) => FramingCandidate(p) && p.Alive
        && !p.Hero.cState.transitioning && !HazardHidden(p) && !p.Hero.cState.isInCutsceneMovement;
    /// <summary>
    /// The body shape is measured once per handle: from collider bounds, then box collider
    /// geometry, then a fixed box around the root. It is stored relative to the root, so At only
    /// moves the shape with the hero.
    /// </summary>
    private Bounds Body(PlayerSlot p) {
        var root = p.Hero.transform.position;
        var envelope = envelopes[p.Index];
        if (!envelope.Current(p.Handle)) {
            var collider = p.Hero.GetComponent<Collider2D>();
            var bounds = collider ? collider.bounds : default;
            if (!Finite(bounds) && collider is BoxCollider2D box)
                bounds = BoxBounds(box.offset, box.size, box.transform.localToWorldMatrix);
            if (!Finite(bounds))
                bounds = new Bounds(root + new Vector3(0, -0.25f, 0), new Vector3(0.72f, 2.15f, 1));
            // If capture fails, a default Bounds is returned. Its zero size fails Finite, so the
            // player is skipped.
            if (!envelope.Capture(p.Handle, root.x, root.y, new CameraBox(bounds.min.x, bounds.max.x,
                    bounds.min.y, bounds.max.y))) return default;
        }
        var body = envelope.At(root.x, root.y);
        if (!body.Finite) return default;
        var result = new Bounds(); result.SetMinMax(new Vector3((float)body.MinX, (float)body.MinY, root.z),
            new Vector3((float)body.MaxX, (float)body.MaxY, root.z));
        return result;
    }
    // Non-finite or backwards geometry is rejected.
    internal static Bounds BoxBounds(Vector2 offset, Vector2 size, Matrix4x4 transform) {
        if (!PartyMath.Finite(offset.x) || !PartyMath.Finite(offset.y)
            || !PartyMath.Finite(size.x) || !PartyMath.Finite(size.y) || size.x <= 0 || size.y <= 0)
            return default;
        var center = transform.MultiplyPoint3x4(new Vector3(offset.x, offset.y, 0));
        // Each half-extent sums the absolute matrix terms, which gives the axis-aligned box of a
        // rotated box. With a 90-degree rotation and size (2, 1), halfWidth is 0.5 and halfHeight
        // is 1.
        float halfWidth = Mathf.Abs(transform.m00) * size.x * 0.5f
                          + Mathf.Abs(transform.m01) * size.y * 0.5f;
        float halfHeight = Mathf.Abs(transform.m10) * size.x * 0.5f
                           + Mathf.Abs(transform.m11) * size.y * 0.5f;
        return new Bounds(center, new Vector3(halfWidth * 2f, halfHeight * 2f, 1f));
    }
    /// <summary>
    /// Besides finiteness, the box must have positive width and height, which rules out default
    /// Bounds.
    /// </summary>
    private static bool Finite(Bounds b) => PartyMath.Finite(b.min.x) && PartyMath.Finite(b.min.y)
        && PartyMath.Finite(b.max.x) && PartyMath.Finite(b.max.y) && b.size.x > 0 && b.size.y > 0;
    /// <summary>
    /// Converts the framed half-height to the backend's lens value. The lease is told what is
    /// written before the camera changes, so a later Sample can be compared with it.
    /// </summary>
    private void Publish(CameraController c) {
        if (half <= 0 || !PartyMath.Finite(half)) return;
        var value = (float)CameraProjection.Lens(tk, orthographic, baseZoom, baseFov, normalHalf,
            half, planeDistance);
        if (!PartyMath.Finite(value) || value <= 0) return;
        lease.Publish(new CameraSample(position.x, position.y, position.z, value));
        WriteLens(value);
        c.transform.position = position;
    }
    /// <summary>
    /// Returns the visible world rectangle at the primary hero's depth, inset by 0.6 on every side.
    /// Example: corners (0, 0) and (20, 11) give min (0.6, 0.6) and max (19.4, 10.4). A view 1.2 or
    /// smaller on either axis is refused, so min always stays below max.
    /// </summary>
    internal bool TryView(out Vector2 min, out Vector2 max) {
        max = min = default;
        if (!controller || !controller.cam || !session.RoomReady) return false;
        var cam = controller.cam;
        float distance = cam.WorldToViewportPoint(session.Primary.Hero.transform.position).z;
        if (!PartyMath.Finite(distance) || distance <= 0) return false;
        var a = cam.ViewportToWorldPoint(new Vector3(0, 0, distance));
        var b = cam.ViewportToWorldPoint(new Vector3(1, 1, distance));
        if (!PartyMath.Finite(a.x) || !PartyMath.Finite(a.y)
            || !PartyMath.Finite(b.x) || !PartyMath.Finite(b.y)
            || b.x - a.x <= 1.2f || b.y - a.y <= 1.2f) return false;
        min = new(a.x + 0.6f, a.y + 0.6f); max = new(b.x - 0.6f, b.y - 0.6f);
        return true;
    }
    /// <summary>
    /// Full release: the lease is dropped without restoring position, motion is cleared and the
    /// mode returns to Yield.
    /// </summary>
    internal void Reset() {
        prepared = false;
        Withdraw(false);
        ClearMotion();
        mode = CameraFrameMode.Yield;
    }
    internal CameraEntryPoint EntryPoint() => entry.Get();
    internal void ForgetEntry() => entry.Reset();
    internal string TraceState() => "group=" + mode
        + " nativeMode=" + (controller != null ? controller.mode.ToString() : "none")
        + " targetMode=" + (controller != null && controller.camTarget != null
            ? controller.camTarget.mode.ToString() : "none")
        + " positioning=" + CameraController.IsPositioningCamera
        + " cinematic=" + (GameCameras.SilentInstance != null && GameCameras.SilentInstance.IsInCinematic)
        + " initialized=" + initialized + " owned=" + lease.Owned;
    internal object Snapshot() => new {
        state = mode.ToString(), initialized, owned = lease.Owned, halfHeight = half, nativeHalfHeight = normalHalf,
        focus = framing.Focus + 1, focusChanges = framing.FocusChanges,
        progressLeader = framing.ProgressLeader + 1, progressChanges = framing.ProgressChanges,
        entry = entry.Snapshot(), framedMask = framing.FramingMask, heldHazardMask = hazardMask,
        visiblePlayers = framing.Visible, nativeInterruptions, rescueSettling = settling,
        stability = session.Settings.CameraStability.Value,
        aim = new { x = framing.AimX, y = framing.AimY }, zoomTarget = framing.ZoomTarget,
        bodyEnvelope = "generation-bound physical shape, root position"
    };
}
/// <summary>
/// Hides HUD targets each frame and remembers, in hiding order, only those it hid itself.
/// </summary>
internal sealed class HudRenderLease {
    private readonly HudRenderBackend backend;
    private readonly System.Collections.Generic.List<object> targets = new(128), held = new(128);
    private readonly System.Collections.Generic.HashSet<object> unique = new(ReferenceComparer<object>.Instance);
    private readonly System.Collections.Generic.HashSet<object> owned = new(ReferenceComparer<object>.Instance);
    internal int Count => held.Count;
    internal HudRenderLease(HudRenderBackend backend) { this.backend = backend; }
    internal void BeforeCamera(object camera) { if (backend.Target(camera)) BeforeCanvas(); }
    internal void BeforeCanvas() {
        // When the backend is not eligible, everything held is shown again instead.
        if (!backend.Eligible) { Restore(); return; }
        targets.Clear(); unique.Clear();
        backend.Collect(targets);
        for (int i = 0; i < targets.Count; i++) {
            var value = targets[i];
            // Duplicates in one collection pass and dead targets are skipped.
            if (!unique.Add(value) || !backend.Alive(value)) continue;
            if (!owned.Contains(value)) {
                // A target already hidden by someone else is not taken over, so Restore never
                // shows it.
                if (backend.Hidden(value)) continue;
                held.Add(value); owned.Add(value);
            }
            // Held targets are hidden again if something showed them since the last pass.
            if (!backend.Hidden(value)) backend.Hide(value, true);
        }
    }
    internal void Restore() {
        System.Collections.Generic.List<Exception> errors = null;
        // Walks in reverse hiding order. A target that throws stays held for a later attempt, and
        // the remaining targets are still restored.
        for (int i = held.Count - 1; i >= 0; i--) {
            var value = held[i];
            try {
                if (backend.Alive(value) && backend.Hidden(value)) backend.Hide(value, false);
                owned.Remove(value); held.RemoveAt(i);
            } catch (Exception e) { (errors ??= new()).Add(e); }
        }
        targets.Clear(); unique.Clear();
        // All failures are reported together after every target has been tried.
        if (errors != null) throw new AggregateException("Native HUD rendering restoration", errors);
    }
}
/// <summary>
/// Engine-side hooks used by HudRenderLease, with targets compared by reference.
/// </summary>
internal abstract class HudRenderBackend {
    internal abstract bool Eligible { get; }
    internal abstract bool Target(object camera);
    internal abstract void Collect(System.Collections.Generic.List<object> targets);
    internal abstract bool Alive(object target); internal abstract bool Hidden(object target);
    internal abstract void Hide(object target, bool hidden);
}
