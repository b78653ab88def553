/*
 * Arbitrates camera mode changes made on behalf of lift hosts, so each host has at most one live
 * move and its claim on a camera is given back when the move ends. Native lift coroutines pass
 * through Wrap, which mounts them in a WorldRoutine whose completion calls Release and whose
 * abandonment calls Abandon. Weaver scenes open a disposable move through BeginWeaver. Mode writes
 * from either kind arrive through SetIteratorMode, SetMode or WeaverMode, which turn a qualifying
 * write into a claim recorded in a per-camera CameraModeOwnership. Restore later hands the camera
 * back through the backend inside a lease on the primary native context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native;

internal sealed class LiftCameraMoves {
    private readonly LocalSession s;
    private readonly LiftCameraBackend backend;
    /// <summary>
    /// One current move per host, compared by reference; a newer move for the same host replaces
    /// and disposes the older one in Replace.
    /// </summary>
    private readonly Dictionary<object, Move> moves =
        new Dictionary<object, Move>(ReferenceComparer<object>.Instance);
    /// <summary>
    /// Weak keys let a camera's ownership record be collected along with the camera; records are
    /// created on the first claim in Acquire.
    /// </summary>
    private readonly ConditionalWeakTable<object, CameraModeOwnership> cameras =
        new ConditionalWeakTable<object, CameraModeOwnership>();
    /// <summary>
    /// Maps each wrapped native enumerator to its move, so wrapping the same enumerator again
    /// returns the same routine and SetIteratorMode can find the caller's move.
    /// </summary>
    private readonly ConditionalWeakTable<IEnumerator, Move> nativeMoves =
        new ConditionalWeakTable<IEnumerator, Move>();
    /// <summary>
    /// Set by Restore to the full text of the last failed restoration and reported by Snapshot.
    /// </summary>
    internal string LastError = "";

    internal LiftCameraMoves(LocalSession s)
        : this(s, new NativeBackend(s)) {
    }

    internal LiftCameraMoves(
        LocalSession s,
        LiftCameraBackend backend) {
        this.s = s;
        this.backend = backend;
    }

    /// <summary>
    /// Finishing the returned routine releases the move and restores the camera, while abandoning
    /// it only drops the claim. The move is registered before Replace, so any stale move for the
    /// host is torn down after the new one is in place.
    /// </summary>
    internal IEnumerator Wrap(object host, IEnumerator native) {
        Move mounted;
        if (nativeMoves.TryGetValue(native, out mounted)) return mounted.Routine;
        var move = new Move(this, host, true);
        move.Routine = new WorldRoutine(s, native, true, () => Release(move)) {
            Host = host,
            OnAbandoned = () => Abandon(move)
        };
        nativeMoves.Add(native, move);
        Replace(move);
        return move.Routine;
    }

    /// <summary>
    /// Disposing the returned move releases it; repeated disposal does nothing because Release
    /// checks Disposed.
    /// </summary>
    internal IDisposable BeginWeaver(object host) {
        var move = new Move(this, host, false);
        Replace(move);
        return move;
    }

    private void Replace(Move move) {
        Move stale;
        moves.TryGetValue(move.Host, out stale);
        // The new move is stored before the stale one is disposed, so the stale move's Release
        // sees it is no longer current and leaves the new entry in place.
        moves[move.Host] = move;
        try {
            if (stale != null) {
                if (stale.Routine != null) stale.Routine.Dispose();
                else stale.Dispose();
            }
        } catch {
            // If tearing down the stale move throws, the new move is released as well before the
            // exception propagates, so it does not stay registered.
            if (move.Routine != null) move.Routine.Dispose();
            else move.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Cameras that were never claimed are ignored.
    /// </summary>
    internal void Observe(object camera) {
        CameraModeOwnership ownership;
        if (cameras.TryGetValue(camera, out ownership))
            ownership.Changed();
    }

    internal object Snapshot() => new { active = moves.Count, error = LastError };

    internal void SetIteratorMode(
        object host,
        object camera,
        int mode,
        IEnumerator native) {
        Move move;
        // Enumerators that were never wrapped write straight to the backend.
        if (!nativeMoves.TryGetValue(native, out move)) {
            backend.SetMode(camera, mode);
            return;
        }
        Move current;
        // The caller must still be the live native routine, not a copied
        // enumerator invoked after its move retired.
        if (move.Disposed || move.Routine?.IsDisposed != false ||
            move.Host != host || !moves.TryGetValue(host, out current) ||
            !ReferenceEquals(current, move)) return;
        SetMode(host, camera, mode);
    }

    internal void SetMode(object host, object camera, int mode) {
        Move move;
        // A native owner's completion restoration consumes only its latest
        // claim on the same camera.
        if (mode == 6 && moves.TryGetValue(host, out move) &&
            move.NativePrevious &&
            ReferenceEquals(move.AttemptedCamera, camera)) {
            Held native = move.Held;
            // The claim is cleared before restoring, so a later Release of the move finds nothing
            // left to restore.
            move.Held = null;
            if (native != null) Restore(native, false);
            return;
        }
        // Only mode 3 from a host with a live move becomes a claim; any other write goes straight
        // to the backend without a context lease.
        if (mode != 3 || !moves.TryGetValue(host, out move) ||
            move.Disposed) {
            backend.SetMode(camera, mode);
            return;
        }
        move.AttemptedCamera = camera;
        Acquire(move, camera, mode);
    }

    /// <summary>
    /// Native moves and hosts without a live weaver move get a plain leased write. For a weaver
    /// move, entering claims the camera, and leaving hands the claim back only when it targets the
    /// camera last attempted; otherwise leaving is also a plain write.
    /// </summary>
    internal void WeaverMode(object host, object camera, int mode, bool entering) {
        Move move;
        if (!moves.TryGetValue(host, out move) || move.Disposed ||
            move.NativePrevious) {
            WriteMode(camera, mode);
            return;
        }
        if (entering) {
            move.AttemptedCamera = camera;
            Acquire(move, camera, mode);
        } else if (ReferenceEquals(move.AttemptedCamera, camera)) {
            Held held = move.Held;
            move.Held = null;
            if (held != null) Restore(held, false);
        } else {
            WriteMode(camera, mode);
        }
    }

    private void WriteMode(object camera, int mode) {
        using (NativeContext.Lease lease =
            s.Context.Enter(s.Primary, false)) backend.SetMode(camera, mode);
    }

    /// <summary>
    /// Prepare records the mode before the write. The claim is captured in finally, so a write that
    /// took effect is owned even if WriteMode threw, while the exception still propagates. If the
    /// camera did not end up in the requested mode, or Capture returns null, nothing is held.
    /// </summary>
    private void Acquire(Move move, object camera, int mode) {
        var state = cameras.GetValue(camera, _ => new CameraModeOwnership());
        CameraModeOwnership.Request request = state.Prepare(backend.Mode(camera));
        try {
            WriteMode(camera, mode);
        } finally {
            if (backend.Mode(camera) == mode) {
                CameraModeOwnership.Claim claim = state.Capture(request, mode);
                if (claim != null) {
                    var held = new Held(camera, state, claim,
                        move.NativePrevious);
                    Held previous = move.Held;
                    move.Held = held;
                    // A newer claim by the same move replaces the older one, which is restored at
                    // once.
                    if (previous != null) Restore(previous);
                    // A same-owner retirement/recapture must not strand its
                    // replacement when the move was disposed meanwhile.
                    if (move.Disposed) {
                        move.Held = null; Restore(held);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Like Release, but the claim is released against the mode it applied rather than the camera's
    /// current mode, and Restore is never called.
    /// </summary>
    private void Abandon(Move move) {
        if (move.Disposed) return;
        move.Disposed = true;
        Move current;
        if (moves.TryGetValue(move.Host, out current) &&
            ReferenceEquals(current, move)) moves.Remove(move.Host);
        Held held = move.Held;
        move.Held = null;
        // An abandoned routine only drops its claim; no camera work is done.
        if (held != null) {
            int ignored;
            held.State.Release(held.Claim, held.Claim.Applied, out ignored);
        }
    }

    /// <summary>
    /// The Disposed flag limits this to one run per move. It is reached from routine completion and
    /// from Move.Dispose, including the disposal done in Replace.
    /// </summary>
    private void Release(Move move) {
        if (move.Disposed) return;
        move.Disposed = true;
        Move current;
        if (moves.TryGetValue(move.Host, out current) &&
            ReferenceEquals(current, move)) moves.Remove(move.Host);
        Held held = move.Held;
        move.Held = null;
        if (held != null) Restore(held);
    }

    /// <summary>
    /// State.Release reports the mode to go back to through ignored. Nothing is written when
    /// Release returns false, when the backend forbids restoring this camera, or when that mode is
    /// already current. Failures are caught and reported through LastError, the session status and
    /// the trace instead of reaching the caller.
    /// </summary>
    private void Restore(Held held, bool refresh = true) {
        try {
            int ignored;
            if (!held.State.Release(held.Claim, backend.Mode(held.Camera),
                    out ignored) || !backend.MayRestore(held.Camera) ||
                ignored == backend.Mode(held.Camera)) return;
            using (NativeContext.Lease lease =
                s.Context.Enter(s.Primary, false)) {
                // Native moves restore through RestoreMode, weaver moves with an ordinary SetMode.
                if (held.NativePrevious)
                    backend.RestoreMode(held.Camera, ignored);
                else
                    backend.SetMode(held.Camera, ignored);
                if (refresh) backend.Restored();
            }
        } catch (Exception ex) {
            LastError = ex.ToString();
            s.Status = "La cámara del ascensor no pudo recuperarse. Captura un informe desde F8.";
            s.Trace?.Record("lift-camera", ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// One captured claim: the camera, its ownership record and the claim token, plus which restore
    /// path to use.
    /// </summary>
    private sealed class Held {
        internal readonly object Camera;
        internal readonly CameraModeOwnership State;
        internal readonly CameraModeOwnership.Claim Claim;
        internal readonly bool NativePrevious;
        internal Held(object camera, CameraModeOwnership state,
            CameraModeOwnership.Claim claim, bool nativePrevious) {
            Camera = camera; State = state; Claim = claim;
            NativePrevious = nativePrevious;
        }
    }

    /// <summary>
    /// Per-host state for one lift or weaver move; Dispose delegates to the owner's Release.
    /// </summary>
    private sealed class Move : IDisposable {
        private readonly LiftCameraMoves owner;
        internal readonly object Host;
        // Weaver moves restore with ordinary mode writes, native lift moves
        // through RestoreMode.  Remember which kind this claim belongs to.
        internal readonly bool NativePrevious;
        internal WorldRoutine Routine;
        internal Held Held;
        // The camera this move last tried to claim, kept even when the mode
        // write did not take effect.
        internal object AttemptedCamera;
        internal bool Disposed;

        internal Move(LiftCameraMoves owner, object host, bool nativePrevious) {
            this.owner = owner;
            Host = host;
            NativePrevious = nativePrevious;
        }
        public void Dispose() { owner.Release(this); }
    }

    /// <summary>
    /// Camera objects passed to this backend are cast to the game's CameraController, so they must
    /// be of that type.
    /// </summary>
    private sealed class NativeBackend : LiftCameraBackend {
        private readonly LocalSession s;
        internal NativeBackend(LocalSession s) { this.s = s; }
        internal override int Mode(object camera) =>
            (int)((CameraController)camera).mode;
        internal override void SetMode(object camera, int mode) =>
            ((CameraController)camera).SetMode((CameraController.CameraMode)mode);
        /// <summary>
        /// Only mode 3 is restored as FOLLOWING; any other mode restores INACTIVE.
        /// </summary>
        internal override void RestoreMode(object camera, int mode) =>
            ((CameraController)camera).SetMode(
                mode == 3
                    ? CameraController.CameraMode.FOLLOWING
                    : CameraController.CameraMode.INACTIVE);
        /// <summary>
        /// Restoring is allowed only while the session's native state is current, the controller
        /// still exists and is the active GameCameras controller, and no cinematic is running.
        /// </summary>
        internal override bool MayRestore(object camera) {
            GameCameras owner = GameCameras.SilentInstance;
            var controller = camera as CameraController;
            return s.NativeStateCurrent && controller &&
                owner && ReferenceEquals(owner.cameraController, controller) &&
                !owner.IsInCinematic;
        }
        internal override void Restored() { s.Camera.Reset(); }
    }
}
