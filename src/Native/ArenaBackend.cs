/*
 * Declares an abstract base for arena backends: each concrete backend must implement the abstract
 * members for scene recognition, region lookup, per-player availability, grounding, containment,
 * landing search and movement. The virtual members supply defaults, and several of them chain to
 * the abstract ones. EntryRegion and LockedRegion return Region(host), NeedsRegroup negates
 * Inside, EntryAnchor returns Grounded, EntryLanding forwards to Landing, and AnchorDistance calls
 * Distance unless the actor is null. The remaining virtual members return null, false or 0f, or do
 * nothing. A backend that overrides nothing therefore reports no camera, boss or authored region,
 * never fighting or finished, and zero distance. The class declares no fields, so any state kept
 * between calls belongs to subclasses.
 */
namespace Cyrorix.Silksong.Native {
using UnityEngine;

// The arena backend is the small native surface the shared bossband
// consumes through ICombatHost: where the storyline is, which arena
// region is occupied, who is grounded, who is inside the region, and
// how a member is guided to a landing point (OPERATOR B3). SceneScan
// owns identity and which storyline is reachable; Effort owns when
// geometry is scanned. The backend only produces measured results.
abstract class ArenaBackend
{
    // Scene recognition.
    internal abstract bool Current(object host, object scene);
    /// <summary>
    /// Abstract with no default, so every concrete backend must decide blocking itself. Unlike
    /// Started and Region, it takes no host argument, so its answer can't vary per host object
    /// passed in.
    /// </summary>
    internal abstract bool Blocked { get; }
    /// <summary>
    /// Abstract per-host check that each backend must supply. It is kept separate from Current,
    /// which also receives a scene object, so a scene can be recognised before or apart from
    /// whether the host counts as started.
    /// </summary>
    internal abstract bool Started(object host);
    /// <summary>
    /// Typed as object, like the scene argument of Current, so this contract fixes no concrete
    /// scene type; callers must cast to whatever the implementing backend returns.
    /// </summary>
    internal abstract object Scene { get; }

    // Region currency. Empty regions have zero fight and near-zero
    // cost; occupancy is non-monotonic (players may legally leave).
    internal abstract object Region(object host);

    // Individual safe state. A running selected backend may keep
    // combat conservative, but this remains false until the slot is
    // alive, active, requestable, and in its own Hunter control state.
    internal abstract bool Available(PlayerSlot p);

    // Grounded and scene-region checks always target the follower's
    // Hornet — never the controller — even while an enemy possesses
    // the avatar (FOL-1).
    internal abstract bool Grounded(PlayerSlot p);
    /// <summary>
    /// The default NeedsRegroup is exactly the negation of this check. Changing what counts as
    /// inside therefore also changes who needs a route back, unless the backend overrides
    /// NeedsRegroup too. For example, a backend whose Inside returns false for a travelling player
    /// will, with the default, report that player as needing regroup.
    /// </summary>
    internal abstract bool Inside(object region, PlayerSlot p);

    // A landing point for the member's controlled convergence. True
    // only when the path is solver-diagnosed walkable; the predicate
    // is lazy so early exits do no endpoint work (def. chain 2).
    internal abstract bool Landing(
        object region,
        PlayerSlot anchor,
        PlayerSlot actor,
        out Vector3 point);

    // Move a member only through our own feeding path, rejecting a
    // hostile possession before any route starts (OWN-6).
    internal abstract void Move(
        object region,
        PlayerSlot p,
        Vector3 point,
        System.Func<bool> allowed);

    // Backend retry pacing for authored landing/certification work.
    // Ordinary region backends do not need one.
    internal virtual float RetryStep { get { return 0f; } }

    // Authored entry/currency context. Ordinary backends use the
    // initiator's current region; boss backends distinguish a stale lock
    // from an authored camera zone and restore their last certified area
    // when possession temporarily moves the watched Hornet elsewhere.
    internal virtual object EntryRegion(object host, PlayerSlot initiator) { return Region(host); }

    // The one live player whose room/camera authority the backend trusts
    // for a fresh authored connection. Null means the room is blocked for
    // new admission; it does not imply that every other participant is lost.
    internal virtual PlayerSlot EntryWitness(object host) { return null; }

    // The authored area used for death checks, label ownership, and
    // per-witness enclosure. Ordinary backends stay current; boss
    // backends retain a certified area across possession.
    internal virtual object LockedRegion(object host) { return Region(host); }

    // BossChallengeUI.CurrentCameraLockArea. Available to backends
    // whose host installs one CameraRoom per arena; null means this
    // backend cannot see the Hive-style modal live. Used by the
    // modal's entry probe to force a fresh scan at the passage
    // instead of reusing an author sentence from an older lock.
    internal virtual object CameraRegion(object host) { return null; }

    // BossSceneController.BossLevel — distinct from every one of
    // these, and the oldest of them. OWN-5B: restoring a zone while a
    // separately authored boss level is live would be indistinguishable
    // from a second binding.
    internal virtual object BossRegion(object host) { return null; }

    // Out-of-combat barriers the host severed for its own reason.
    // Fundamentally not ours to restore — Finish must leave them as
    // the host left them, even on an invalidated generation.
    internal virtual bool OwnsGates(object host, GameObject target) { return false; }

    // Authored denotation for the label and its physical grounding.
    // Ordinary live camera regions already are that authority; boss
    // backends record one once per host (BossChallengeUI.CameraLockArea,
    // captured from CameraLockArea.latestLockArea, which keeps its
    // value after the modal hides — verified against
    // BossChallengeUI.ClearBoss, which reads the field and never
    // writes it) and serve every later query from the stored
    // reference. Null means this run has not yet earned an authored
    // denotation, and the caller holds rather than guessing.
    internal virtual object AuthoredRegion(object host) { return null; }

    // OWN-7 satisfier (ii): whether containment proof may use the
    // authored lock-area traversal. Only BossChallengeUI.ShowBoss
    // validates its own bounds and confirms the participant is X-in
    // (HeroController.GetCameraLockArea, SendCameraChange) before
    // assigning LatestRelevantCameraLockArea, and the UI does not
    // remain open while a participant plays. The modal itself
    // (CameraLockArea.OnTriggerStay2D) writes the same slot on bare
    // overlap arbitrated only against concurrent zones by three
    // priority integers, and Enclosed reads it through
    // NearestLockArea on every supporting slot — the same passive
    // leak OWN-4 already named. False keeps the bounds walk.
    internal virtual bool AuthoredLanding(object region, PlayerSlot p, out Vector3 point)
        { point = default(Vector3); return false; }

    // Whether a concrete region is still in the latest valid scene's
    // registry. Non-scene regions remain current; a destroyed registry
    // component makes its account recovery-only.
    internal virtual bool RegionCurrent(object region) { return true; }

    // Combat actually owns the host: joins, room transitions, and route
    // spacing are held for the whole state span, including a valid
    // zero-boss phase boundary between spawned waves. Once combat ends,
    // concrete owner presence governs quiet membership below.
    internal virtual bool Fighting(object host) { return false; }

    // The host owns an invalid removal or completes only after every
    // managed boss in its valid session exits their kill action. In
    // Silksong, move.SetCanMove(false) is the host's achieved action,
    // not a raw health-zero event. Individual death or HP bounds do
    // not make the set finished.
    internal virtual bool Finished(object host) { return false; }

    /// <summary>
    /// The default ignores the notification, so calling it on an ordinary backend is harmless. A
    /// backend that needs the boss health objects to answer Fighting or Finished has to override
    /// it, since those defaults return false regardless of what is observed here.
    /// </summary>
    internal virtual void ObserveBoss(object host, HealthManager boss) { }

    // Walking distance (nav path) on the Hornet object. Returns 0f
    // when unavailable — never a Pythagorean guess.
    internal virtual float Distance(
        PlayerSlot actor, PlayerSlot anchor)
        { return 0f; }

    // Measured rejoin distance. Ordinary backends keep the legacy
    // actor-against-anchor percentile; a boss backend measures the
    // anchor's physically reachable region, then the actor, and
    // owns an inconclusive leg instead of filling it with a number.
    internal virtual float AnchorDistance(
        object host, PlayerSlot actor, PlayerSlot anchor)
        { return actor == null ? 0f : Distance(actor, anchor); }

    // Whether a participant is outside the region and needs a
    // controlled route back. DERIVED by default (OWN-2) — never a
    // stored flag. Ordinary regions contain present players only, so
    // outside ≡ absent and second NeedsJoin entry stays a no-op. Boss
    // backends override: a controlled travel instant is a legal
    // absence and must not freeze the region (BUG-004).
    internal virtual bool NeedsRegroup(object region, PlayerSlot p)
        => !Inside(region, p);

    // Whether an already-open account's join closure must retain this
    // live menu participant ahead of its own danger and combat checks —
    // so a legal greet is never rejected merely because the player is
    // momentarily not inside the region. False keeps the ordinary
    // limited-divergence rule (NegotiationTests.DivergedFromTheScope).
    internal virtual bool TracksOpenParticipation(object region) { return false; }

    // ICombatHost binds fresh and replacement membership through this
    // metric; do not chain it to NeedsRegroup.
    internal virtual bool EntryAnchor(PlayerSlot p) { return Grounded(p); }
    /// <summary>
    /// By default entry landing is the same search as convergence landing: the region, anchor and
    /// actor pass straight through, and both the true/false result and the out point come from
    /// Landing. A backend must override this to give fresh admission a different landing rule from
    /// regroup without touching Landing itself.
    /// </summary>
    internal virtual bool EntryLanding(
        object region,
        PlayerSlot anchor,
        PlayerSlot actor,
        out Vector3 point) { return Landing(region, anchor, actor, out point); }

    // Whether OWN-7 proof may use a sanctioned accepted-challenge
    // source when measured ordinary bounds do not cover an otherwise
    // live participant. This is containment proof, not a menu
    // precondition; the live authored challenge is the walk source.
    internal virtual bool SilkChallengeFallback(
        object region,
        PlayerSlot initiator,
        PlayerSlot actor,
        out Vector3 point) { point = default(Vector3); return false; }

    // Whether this region makes round exit ownership a restore source.
    // Default: not enclosed.
    internal virtual bool Enclosed(object region) { return false; }

    // Exact accepted Silk Challenge owner for an initiator selected
    // without an authored camera lock. Concrete objects — not loose
    // zone identity or caller room heuristics. Default: no discoverer.
    internal virtual object SilkChallengeRegion(GameObject challenge) { return null; }

    /// <summary>
    /// The base class holds nothing to tear down, so the default does nothing, and it takes no host
    /// because it is not a per-host query. It leaves gates and any host objects untouched, which
    /// matches the requirement stated for OwnsGates. A subclass that stores references between
    /// calls, such as a recorded authored region, is where an override would clear them.
    /// </summary>
    internal virtual void Finish() { }
}
}
