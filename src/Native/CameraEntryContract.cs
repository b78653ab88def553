/*
 * Resolves where the camera should enter the active room and caches it per scene handle. A backend
 * supplies the current scene and one lookup. CameraEntryTracking asks it at most once per scene
 * and keeps the result, or remembers the failure, until the scene changes or Reset runs. The
 * native backend reads the hero's recorded entry gate, or finds the gate by the manager's entry
 * gate name, and adds the gate's entry offset.
 */
using System;
using Cyrorix.Silksong.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Scene is the id that cached entries are keyed on; TryEntry must fill a point for that id or
/// return false.
/// </summary>
internal abstract class CameraEntryBackend {
    internal abstract int Scene { get; }

    internal abstract bool TryEntry(int scene, out CameraEntryPoint point);
}

/// <summary>Resolves the camera entry point from the room's entry gate, once per scene.</summary>
internal sealed class CameraEntryTracking {
    /// <summary>
    /// Delegate bound by reflection to GameManager's static FindTransitionPoint.
    /// </summary>
    private static readonly Func<string, Scene, bool, TransitionPoint> FindGate =
        FieldAccess.StaticMethod<Func<string, Scene, bool, TransitionPoint>>(
            typeof(GameManager), "FindTransitionPoint",
            typeof(string), typeof(Scene), typeof(bool));

    /// <summary>
    /// Reads the hero's auto-property backing field for its scene entry gate.
    /// </summary>
    private static readonly FieldAccess.InstanceField<HeroController, TransitionPoint>
        HeroGate = FieldAccess.Instance<HeroController, TransitionPoint>(
            "<sceneEntryGate>k__BackingField");

    internal string Source { get; private set; } = "unresolved";
    private readonly CameraEntryBackend backend;
    private CameraEntryPoint entry;
    /// <summary>
    /// With attempted, this stops a failed lookup from being retried each call within the same
    /// scene.
    /// </summary>
    private int attemptedScene;
    private bool attempted;

    internal CameraEntryTracking(LocalSession session, CameraEntryBackend backend = null) {
        this.backend = backend ?? new NativeBackend(session);
    }

    /// <summary>The authored gate offset, or none until the gate exists.</summary>
    internal CameraEntryPoint Get() {
        // Example: if scene 7 fails once, every later call in scene 7 returns default; the first
        // call after the handle changes tries again.
        int current = backend.Scene;
        if (entry.Valid && entry.Scene == current) return entry;
        if (attempted && attemptedScene == current) return default;
        entry = default; attempted = true; attemptedScene = current; Source = "unresolved";
        bool found = backend.TryEntry(current, out CameraEntryPoint candidate);
        // If the scene changed during the lookup, the attempt is forgotten and nothing is cached,
        // so the next call retries for the new scene.
        if (backend.Scene != current) {
            attempted = false;
            return default;
        }
        if (found && candidate.Valid && candidate.Scene == current) {
            entry = candidate; Source = "native entrance";
        }
        return entry;
    }

    /// <summary>
    /// Clears the cache and the failure mark so the next Get looks up again.
    /// </summary>
    internal void Reset() {
        entry = default;
        attempted = false;
        attemptedScene = 0;
        Source = "unresolved";
    }

    internal object Snapshot() =>
        new { known = entry.Valid, scene = entry.Scene, x = entry.X, y = entry.Y,
              source = Source, attemptedScene };

    private sealed class NativeBackend : CameraEntryBackend {
        private readonly LocalSession session;

        internal NativeBackend(LocalSession session) => this.session = session;

        internal override int Scene => SceneManager.GetActiveScene().handle;

        internal override bool TryEntry(int scene, out CameraEntryPoint point) {
            point = default;
            Scene current = SceneManager.GetActiveScene();
            PlayerSlot hero = session.Primary;
            // Gives up unless this session is bound and active, its primary hero is current and
            // present, a manager exists, and the requested scene is the active one.
            if (!session.Bound || !ReferenceEquals(LocalSession.Active, session) ||
                !session.IsCurrent(hero) || !current.IsValid() ||
                current.handle != scene || !hero.Hero || !session.Manager)
                return false;
            ActorPreparation actor = new ActorPreparation(session, hero);
            // A recorded transition point records the actual entry.
            TransitionPoint gate = HeroGate.Get(hero.Hero);
            // The recorded gate is used only if it exists in the active scene; otherwise the gate
            // is looked up by name under the hero's context.
            if (!gate || gate.gameObject.scene != current) {
                string gateName = session.Manager.GetEntryGateName();
                if (string.IsNullOrEmpty(gateName)) return false;
                using (session.Context.Enter(hero))
                    gate = FindGate(gateName, current, false);
            }
            // Re-checks the hero after the lookup, because the lookup ran game code.
            if (!actor.Current || !gate || gate.gameObject.scene != current)
                return false;
            Vector3 worldPosition = gate.transform.position;
            Vector2 offset = gate.entryOffset;
            // Example: gate at (20,5) with entryOffset (0,-2) gives the point (20,3).
            point = new CameraEntryPoint(
                scene, worldPosition.x + offset.x, worldPosition.y + offset.y);
            return point.Valid;
        }
    }
}
