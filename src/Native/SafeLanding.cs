/*
 * Computes landing positions for a player's hero from physics probes around an anchor player, a
 * bench pose, a pointer position or a hazard marker. The entry points pick an anchor and a
 * sequence of horizontal offsets; TryOffset or RestingFooting then cast down for floors,
 * HazardPoint places the collider bottom just above the chosen floor, and Supported accepts the
 * candidate only if Clear passes (scene bounds, other players, damaging, trap and solid colliders)
 * and Foot rays find ground under the feet. TryOffset can also cast a line from the anchor to the
 * candidate so a wall in between rejects it, and Flight does a box sweep for the same purpose.
 * Every probe writes into the instance's shared hits, floors and overlap buffers, and a full
 * buffer counts as a failed probe.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
    internal class SafeLanding
    {
        /// <summary>
        /// Search order for offsets from an anchor, nearest first and alternating sides, ending
        /// with the anchor's own x. Callers rotate the start by actor index so players look first
        /// at different spots; for index 2 the order begins 2.5, -2.5, 3.75.
        /// </summary>
        private static readonly float[] Offsets = { 1.25f, -1.25f, 2.5f, -2.5f, 3.75f, -3.75f, 5f, -5f, 0f };
        /// <summary>
        /// Two physics layers treated as solid ground in every raycast, overlap and sweep below.
        /// </summary>
        private const int GroundMask = (1 << 8) | (1 << 13);
        private readonly LocalSession session;
        /// <summary>
        /// Reused raycast buffer shared by every probe in this class, so each call overwrites the
        /// previous result.
        /// </summary>
        private readonly RaycastHit2D[] hits = new RaycastHit2D[32];
        /// <summary>
        /// Holds the floor heights from TryOffset's first raycast, because later probes in the same
        /// loop reuse hits.
        /// </summary>
        private readonly float[] floors = new float[32];
        private readonly Collider2D[] overlap = new Collider2D[128];

        /// <summary>
        /// Reads a float field of HeroController by its name; Hazard uses it as the length of its
        /// downward ray.
        /// </summary>
        private static readonly FieldAccess.InstanceField<HeroController, float> ExtendedHazardDistance =
            FieldAccess.Instance<HeroController, float>("FIND_GROUND_POINT_DISTANCE_EXT");

        internal SafeLanding(LocalSession s) => session = s;

        /// <summary>
        /// Decides whether target may serve as an anchor for actor: current, alive, connected, not
        /// suspended or waiting to exit, body simulated, optionally on the ground, not in a
        /// transition, hazard death, respawn or cutscene movement, not at a bench and not a rescue
        /// ghost.
        /// </summary>
        private bool Anchor(PlayerSlot target, PlayerSlot actor, bool allowSelf = false, bool requireGrounded = true)
        {
            if (!allowSelf && target == actor) return false;
            if (!session.IsCurrent(target) || !target.Alive || !target.Connected || target.Suspended || target.WaitingForExit || !target.Hero.Body.simulated)
                return false;
            if (requireGrounded && !target.Hero.cState.onGround) return false;
            var s = target.Hero.cState;
            if (s.transitioning || s.hazardDeath || s.hazardRespawning || s.isInCutsceneMovement) return false;
            // A hero whose control is relinquished still qualifies, but only when it is the join
            // anchor that SharedWeakness picks for this actor.
            if (target.Hero.controlReqlinquished && SharedWeakness.JoinAnchor(session, actor) != target) return false;
            return !target.Data.atBench && !session.Rescue.IsGhost(target);
        }

        /// <summary>
        /// Tries the caller's preferred offset first, then the rotated Offsets list, and returns
        /// the first offset TryOffset accepts.
        /// </summary>
        internal bool Near(PlayerSlot target, PlayerSlot actor, out Vector3 point, float preferredOffset = float.NaN)
        {
            point = default;
            if (!Anchor(target, actor)) return false;
            // The 5.01 limit matches the widest entry in Offsets, so a preferred value never
            // reaches farther than the standard search.
            if (PartyMath.Finite(preferredOffset) && Mathf.Abs(preferredOffset) <= 5.01f &&
                TryOffset(target, actor, preferredOffset, out point))
                return true;
            for (int i = 0; i < Offsets.Length; i++)
                if (TryOffset(target, actor, Offsets[(i + actor.Index) % Offsets.Length], out point))
                    return true;
            return false;
        }

        /// <summary>
        /// Looser anchor test used for joining and rescue: no ground or state checks, but it
        /// excludes slots held by Arrival, slots in Transports and rescue ghosts.
        /// </summary>
        private bool JoinAnchor(PlayerSlot target, PlayerSlot actor) =>
            target != actor && session.IsCurrent(target) && target.Alive && target.Connected &&
            !target.Suspended && !target.WaitingForExit &&
            session.Arrival?.Holds(target) != true &&
            !session.Transports.Has(target) &&
            !session.Rescue.IsGhost(target);

        /// <summary>
        /// Accepts an anchor with a steady footing: inventory closed, not transitioning, dead or in
        /// a hazard sequence, and either atBench or grounded with a simulated body and no cutscene
        /// movement.
        /// </summary>
        private static bool JoinGroundAnchor(PlayerSlot target)
        {
            var s = target.Hero.cState;
            return !target.Data.isInventoryOpen && !s.transitioning && !s.dead &&
                   !s.hazardDeath && !s.hazardRespawning &&
                   (target.Data.atBench || (!s.isInCutsceneMovement && s.onGround && target.Hero.Body.simulated));
        }

        /// <summary>
        /// Falls back in stages. When SharedWeakness names an anchor, only Near on that anchor is
        /// tried. Otherwise each slot in turn gets Near, then JoinFloor at each nonzero offset, a
        /// bench spot, and a checkpoint within 8 units. The first overlapping same-floor spot is
        /// only returned once every slot has failed.
        /// </summary>
        internal virtual bool JoinPoint(PlayerSlot actor, out Vector3 point)
        {
            var anchor = SharedWeakness.JoinAnchor(session, actor);
            if (anchor != null) return Near(anchor, actor, out point);
            Vector3? emergency = null;
            foreach (var target in session.Slots)
            {
                if (!JoinAnchor(target, actor)) continue;
                if (Near(target, actor, out point)) return true;
                if (JoinGroundAnchor(target))
                {
                    // Uses only the eight nonzero offsets, rotated by actor index; for index 2 the
                    // first is Offsets[1], -1.25.
                    for (int i = 0; i < Offsets.Length - 1; i++)
                        if (JoinFloor(target, actor, Offsets[(i + actor.Index - 1) % (Offsets.Length - 1)], false, out point))
                            return true;
                    if (target.Data.atBench && RestingJoin(target, actor, out point)) return true;
                    // shareFloor true lets this spot overlap other players, so it is kept only as
                    // a last resort and only the first one found is remembered.
                    if (!emergency.HasValue && JoinFloor(target, actor, 0f, true, out var e)) emergency = e;
                }
                if (session.Checkpoints.TrySupported(target, out var support) &&
                    ((Vector2)(support - target.Hero.transform.position)).sqrMagnitude <= 64f &&
                    Supported(support, actor, false))
                    { point = support; return true; }
            }
            point = emergency ?? default;
            return emergency.HasValue;
        }

        /// <summary>
        /// Spots around a hero atBench: the preferred offset first, then six rings 0.9 units apart.
        /// The start side depends on actor index parity; for index 1 the sequence is 0.9, -0.9,
        /// 1.8, -1.8 and so on up to 5.4.
        /// </summary>
        private bool RestingJoin(PlayerSlot anchor, PlayerSlot actor, out Vector3 point, System.Func<Vector3, bool> inside = null, float preferred = float.NaN)
        {
            point = default;
            var benchPose = anchor.Hero.transform.position;
            // The bench pose must be finite and the active scene must be the session's room, so no
            // positions are read from a scene that is not the session's.
            if (!FiniteFooting(benchPose) || SceneManager.GetActiveScene().handle != session.RoomHandle) return false;
            // The 0.7 to 5.4 window matches the ring distances below (0.9 to 5.4).
            if (PartyMath.Finite(preferred) && Mathf.Abs(preferred) >= .7f && Mathf.Abs(preferred) <= 5.4f &&
                RestingFooting(actor, benchPose, preferred, inside, out point))
                return true;
            float side = actor.Index % 2 == 0 ? -1 : 1;
            for (int ring = 1; ring <= 6; ring++)
            {
                float dx = side * .9f * ring;
                if (RestingFooting(actor, benchPose, dx, inside, out point) ||
                    RestingFooting(actor, benchPose, -dx, inside, out point))
                    return true;
            }
            return false;
        }
        private static bool FiniteFooting(Vector3 point) =>
            PartyMath.Finite(point.x) && PartyMath.Finite(point.y) && PartyMath.Finite(point.z);

        /// <summary>
        /// Finds the floor under bench x plus offset by casting 6 units down from 2.25 above the
        /// bench pose, then raises it to any higher ground found at 45% of the body width on either
        /// side, so a small lip near the feet is not buried in the collider.
        /// </summary>
        private bool RestingFooting(PlayerSlot actor, Vector3 benchPose, float offset, System.Func<Vector3, bool> inside, out Vector3 point)
        {
            point = default; Vector2 size, capsule;
            Shape(actor, out size, out capsule);
            // sensor is the collider's center x, since the body transform and the collider center
            // can differ by capsule.x.
            float x = benchPose.x + offset, sensor = x + capsule.x, surface;
            if (!ReadFestivalFloor(sensor, benchPose.y + 2.25f, 6f, out surface)) return false;
            float inset = size.x * .45f;
            if (ReadFestivalFloor(sensor - inset, surface + .4f, .55f, out float wide)) surface = Mathf.Max(surface, wide);
            if (ReadFestivalFloor(sensor + inset, surface + .4f, .55f, out float wide2)) surface = Mathf.Max(surface, wide2);
            var ideal = HazardPoint(new Vector2(x, surface), size.y, capsule.y, benchPose.z);
            // Tries the ideal height and three small lifts (0.055, 0.11, 0.165) so a spot is still
            // found when the floor reading is a little low.
            for (int step = 0; step <= 3; step++)
            {
                var at = ideal + Vector3.up * (step * .055f);
                // The candidate must stay within 3.75 units vertically of the bench pose and pass
                // the optional area test.
                if (Mathf.Abs(at.y - benchPose.y) <= 3.75f && (inside == null || inside(at)) &&
                    Supported(at, actor))
                    { point = at; return true; }
            }
            return false;
        }

        /// <summary>
        /// TryOffset without the line-of-sight sweep, restricted to candidates within 1.1 units of
        /// the anchor's height (4.5 at a bench). If that fails away from a bench, the anchor's own
        /// height plus up to three 0.065 lifts is tested directly.
        /// </summary>
        private bool JoinFloor(PlayerSlot anchor, PlayerSlot actor, float offset, bool shareFloor, out Vector3 point)
        {
            var from = anchor.Hero.transform.position;
            bool SameFloor(Vector3 candidate) => Mathf.Abs(candidate.y - from.y) <=
                (anchor.Data.atBench ? 4.5f : 1.1f);
            if (TryOffset(anchor, actor, offset, out point, SameFloor, shareFloor, false)) return true;
            if (!anchor.Data.atBench)
                for (int lift = 0; lift <= 3; lift++)
                    if (Supported(point = from + new Vector3(offset, lift * .065f, 0), actor, shareFloor)) return true;
            point = default; return false;
        }

        /// <summary>
        /// Rechecks an earlier join point: the first qualifying slot whose hero lies within 8 units
        /// decides the result, and later slots are not consulted.
        /// </summary>
        internal virtual bool ReuseJoinPoint(PlayerSlot actor, Vector3 point)
        {
            foreach (var target in session.Slots)
                if (JoinAnchor(target, actor) && (JoinGroundAnchor(target) || Anchor(target, actor, false, false)) &&
                    ((Vector2)(point - target.Hero.transform.position)).sqrMagnitude <= 64f)
                    return Supported(point, actor, true);
            return false;
        }

        /// <summary>
        /// Chain of attempts for rescue: Near, then a bench spot or a same-floor overlapping spot
        /// on a steady anchor, then a checkpoint within 8 units that passes Supported.
        /// </summary>
        internal bool RescueNear(PlayerSlot target, PlayerSlot actor, out Vector3 point, float preferred = float.NaN)
        {
            if (Near(target, actor, out point, preferred)) return true;
            if (!JoinAnchor(target, actor)) return false;
            var s = target.Hero.cState;
            // && binds tighter than ||, so cutscene movement only rejects an anchor that is not
            // atBench, while transition and hazard states always reject.
            if (s.transitioning || s.hazardDeath || s.hazardRespawning || s.isInCutsceneMovement && !target.Data.atBench)
                return false;
            if (JoinGroundAnchor(target))
            {
                if (target.Data.atBench
                        ? RestingJoin(target, actor, out point, null, preferred)
                        : JoinFloor(target, actor, 0, true, out point))
                    return true;
            }
            var around = target.Hero.transform.position;
            return session.Checkpoints.TrySupported(target, out point,
                step => ((Vector2)(step - around)).sqrMagnitude <= 64f && Supported(step, actor, true));
        }

        /// <summary>
        /// Needs both join tests and a steady footing; after Near fails it falls back to the
        /// anchor's own x, letting players overlap.
        /// </summary>
        internal bool RevivalNear(PlayerSlot target, PlayerSlot actor, out Vector3 point)
        {
            point = default;
            if (!JoinAnchor(target, actor) || !JoinGroundAnchor(target)) return false;
            if (Near(target, actor, out point)) return true;
            return JoinFloor(target, actor, 0, true, out point);
        }

        internal bool OffscreenReturnNear(PlayerSlot target, PlayerSlot actor, System.Func<Vector3, bool> inside, out Vector3 point)
        {
            // Heroes not atBench use the offset search of InArea; a bench uses the ring search,
            // both limited by the inside predicate.
            if (!target.Data.atBench) return InArea(target, actor, inside, out point);
            return RestingJoin(target, actor, out point, inside);
        }

        /// <summary>
        /// Widest search in the class: 16 offsets reaching 10 units, each also tried half a step
        /// closer to the anchor, then the anchor's own x with overlap allowed, then a checkpoint
        /// within 6 units. The target may be the actor itself.
        /// </summary>
        internal bool InArea(PlayerSlot target, PlayerSlot actor, System.Func<Vector3, bool> inside, out Vector3 point, bool requireGrounded = true)
        {
            point = default;
            if (!Anchor(target, actor, true, requireGrounded)) return false;
            for (int a = 0; a < 16; a++)
            {
                // n rotates by actor index; dx is 1.25 for n 0, -1.25 for n 1, and -10 for n 15,
                // so even n go right and odd n go left.
                int n = (a + actor.Index) % 16;
                float dx = (n / 2 + 1) * 1.25f * (n % 2 == 0 ? 1f : -1f);
                if (TryOffset(target, actor, dx, out point, inside, false) ||
                    TryOffset(target, actor, dx - Mathf.Sign(dx) * .625f, out point, inside, false))
                    return true;
            }
            if (TryOffset(target, actor, 0, out point, inside, true)) return true;
            if (session.Checkpoints != null && session.Checkpoints.TrySupported(target, out var support) &&
                ((Vector2)(support - target.Hero.transform.position)).sqrMagnitude <= 36f &&
                inside(support) && Supported(support, actor, true))
                { point = support; return true; }
            point = default; return false;
        }

        /// <summary>
        /// Looks one step (1.25) either side of the actor's own hero for a floor within 0.45 of its
        /// current height, right side first.
        /// </summary>
        internal bool ProbeStep(PlayerSlot actor, out Vector3 point)
        {
            var from = actor.Hero.transform.position;
            bool Level(Vector3 target) => Mathf.Abs(target.y - from.y) < .45f;
            return TryOffset(actor, actor, 1.25f, out point, Level, false) ||
                   TryOffset(actor, actor, -1.25f, out point, Level, false);
        }

        /// <summary>
        /// Drops an arbitrary point straight down up to 7 units from 0.4 above it, takes the
        /// highest ground hit, and places the feet there by PartyMath.LandingHeight; the result
        /// must pass Supported without sharing floor space.
        /// </summary>
        internal bool PointerPoint(Vector3 point, PlayerSlot actor, out Vector3 landing)
        {
            landing = default;
            if (!PartyMath.Finite(point.x) || !PartyMath.Finite(point.y)) return false;
            var size = Vector2.zero; var capsule = Vector2.zero; Shape(actor, out size, out capsule);
            var n = Physics2D.RaycastNonAlloc(new Vector2(point.x + capsule.x, point.y + .4f), Vector2.down, hits, 7f,
                GroundMask);
            // A full buffer means hits may be missing, so the probe is treated as failed instead
            // of trusting an incomplete set.
            if (n >= hits.Length) return false;
            float floor = float.NegativeInfinity;
            for (int i = 0; i < n; i++) if (Ground(hits[i]) && hits[i].point.y > floor) floor = hits[i].point.y;
            if (!PartyMath.Finite(floor)) return false;
            landing = new Vector3(point.x, (float)PartyMath.LandingHeight(floor, size.y, capsule.y), point.z);
            return Supported(landing, actor);
        }

        /// <summary>
        /// The native slot must be current, ready, have a hero and be atBench; overlap with other
        /// players is allowed and the line-of-sight sweep stays on.
        /// </summary>
        internal bool BenchPoint(PlayerSlot native, PlayerSlot actor, float offset, out Vector3 point)
        {
            point = default;
            return session.IsCurrent(native) && native.Ready && (bool)native.Hero && native.Data.atBench &&
                   TryOffset(native, actor, offset, out point, null, true);
        }

        /// <summary>
        /// Core placement: casts 7 units down from 2 units above the anchor at x plus dx, collects
        /// ground heights, and tries them in the order LandingSpace.NearestFloor picks relative to
        /// the anchor's feet. Each candidate must pass inside and Supported, and with sweep on a
        /// ray from the anchor's collider center to the candidate's must not hit a solid
        /// ground-layer collider.
        /// </summary>
        private bool TryOffset(PlayerSlot target, PlayerSlot actor, float dx, out Vector3 point,
            System.Func<Vector3, bool> inside = null, bool shareFloor = false, bool sweep = true)
        {
            point = default;
            var from = target.Hero.transform.position;
            Shape(actor, out var size, out var capsule); float x = from.x + dx;
            var n = Physics2D.RaycastNonAlloc(new Vector2(x + capsule.x, from.y + 2), Vector2.down, hits, 7f,
                GroundMask);
            if (n >= hits.Length) return false;
            // Heights are copied out because ReadFestivalFloor, Supported and the sweep below all
            // overwrite hits.
            int count = 0; for (int i = 0; i < n; i++) if (Ground(hits[i])) floors[count++] = hits[i].point.y;
            Shape(target, out var foot, out var anchorCapsule);
            // Feet height of the anchor's own collider, used as the reference height when choosing
            // among floors.
            double feet = from.y + anchorCapsule.y - foot.y * .5f;
            for (int attempt = 0; attempt < count; attempt++)
            {
                int best = LandingSpace.NearestFloor(floors, count, feet);
                if (best < 0) break;
                float floor = floors[best];
                // Every recorded floor within 0.01 of the chosen one is overwritten with NaN; the
                // loop runs at most count times either way.
                for (int i = 0; i < count; i++) if (Mathf.Abs(floors[i] - floor) < .01f) floors[i] = float.NaN;

                // Side probes at 46% of the width start 0.45 above the floor and reach 0.03 below
                // it, lifting the support height onto any higher ground next to the center.
                float support = floor; float supportDistance = size.x * .46f;
                if (ReadFestivalFloor(x + capsule.x - supportDistance, floor + .45f, .48f, out var wide))
                    support = Mathf.Max(support, wide);
                if (ReadFestivalFloor(x + capsule.x + supportDistance, floor + .45f, .48f, out var wide2))
                    support = Mathf.Max(support, wide2);

                point = HazardPoint(new Vector2(x, support), size.y, capsule.y, from.z);
                if ((inside == null || inside(point)) && Supported(point, actor, shareFloor))
                {
                    if (!sweep) return true;
                    var sweepFrom = (Vector2)from + anchorCapsule;
                    var sweepTo = (Vector2)point + capsule;
                    var delta = sweepTo - sweepFrom; float dist = delta.magnitude;
                    // A candidate within 0.01 of the anchor's collider center needs no sweep.
                    if (dist < .01f) return true;
                    n = Physics2D.RaycastNonAlloc(sweepFrom, delta / dist, hits, dist,
                        GroundMask);
                    // If the sweep buffer fills, this floor is skipped and the next one is tried.
                    if (n < hits.Length)
                    {
                        bool blocked = false;
                        for (int i = 0; i < n; i++) if (hits[i].collider && !hits[i].collider.isTrigger) blocked = true;
                        if (!blocked) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Ground is a non-trigger collider whose hit normal has y above 0.65, so steep walls and
        /// ceilings fail, and which has no DamageHero in its parents.
        /// </summary>
        private static bool Ground(RaycastHit2D hit) => hit.collider && !hit.collider.isTrigger && hit.normal.y > .65f &&
            !hit.collider.GetComponentInParent<DamageHero>();

        /// <summary>
        /// Returns the world-space box collider size and center offset from the transform, falling
        /// back from the actor's hero to its staged join body to the primary hero, and finally to a
        /// fixed 0.72 by 2.15 box with offset (0, -0.25) when no usable collider exists.
        /// </summary>
        internal void Shape(PlayerSlot actor, out Vector2 size, out Vector2 offset)
        {
            var body = actor.Hero ? actor.Hero.gameObject : session.StagedJoinBody(actor);
            if (!body && session.Primary.Hero) body = session.Primary.Hero.gameObject;
            var col = body ? body.GetComponent<BoxCollider2D>() : null;
            if (col)
            {
                var s = col.transform.lossyScale;
                // Absolute values keep the size positive when the hero is mirrored by a negative
                // scale.
                size = new Vector2(Mathf.Abs(col.size.x * s.x), Mathf.Abs(col.size.y * s.y));
                offset = col.transform.TransformPoint(col.offset) - body.transform.position;
                if (size.x > .05f && size.y > .05f && PartyMath.Finite(size.x) && PartyMath.Finite(size.y) &&
                    PartyMath.Finite(offset.x) && PartyMath.Finite(offset.y)) return;
            }
            size = new Vector2(.72f, 2.15f); offset = new Vector2(0, -.25f);
        }

        /// <summary>
        /// Rejects a point whose body box would leave the scene (0.6 margin for the point, 0.02 for
        /// the box), overlap an active player unless shareFloor, or touch a damaging collider, a
        /// trap volume or, unless standingContact, any solid ground-layer collider inside the
        /// padded box.
        /// </summary>
        internal bool Clear(Vector3 point, PlayerSlot actor, bool shareFloor = false, float padding = .04f, bool standingContact = false)
        {
            if (!PartyMath.Finite(padding) || padding < 0 ||
                !PartyMath.Finite(point.x) || !PartyMath.Finite(point.y) ||
                point.x < .6f || point.x > session.Manager.sceneWidth - .6f ||
                point.y < .6f || point.y > session.Manager.sceneHeight - .6f) return false;
            Shape(actor, out var size, out var capsule);
            var center = (Vector2)point + capsule;
            if (center.x - size.x * .5f < .02f || center.x + size.x * .5f > session.Manager.sceneWidth - .02f ||
                center.y - size.y * .5f < .02f || center.y + size.y * .5f > session.Manager.sceneHeight - .02f) return false;
            if (!shareFloor)
                foreach (var other in session.Slots)
                    if (other != actor && other.Requested && (other.Ready || other.Initializing) && other.Hero && session.IsCurrent(other) && !other.Down &&
                        !other.WaitingForExit && !session.Rescue.IsGhost(other))
                    {
                        Shape(other, out var osz, out var oct);
                        var oc = (Vector2)other.Hero.transform.position + oct;
                        if (LandingSpace.Overlaps(center.x, center.y, size.x, size.y, oc.x, oc.y, osz.x, osz.y, 0.04))
                            return false;
                    }
            Vector2 probeSize = size + new Vector2(padding, padding);
            int n = Physics2D.OverlapBox(center, probeSize, 0, new ContactFilter2D { useTriggers = true }, overlap);
            // A full overlap buffer could hide a blocking collider, so the point is rejected.
            if (n >= overlap.Length) return false;
            for (int i = 0; i < n; i++)
            {
                var c = overlap[i];
                // Colliders that session.Resolve maps to a non-null value are skipped.
                if (!c || session.Resolve(c) != null) continue;
                if (c.GetComponentInParent<DamageHero>() || NativeHooks.CoopTrapVolume(c) ||
                    (!standingContact && !c.isTrigger && (GroundMask & (1 << c.gameObject.layer)) != 0)) return false;
            }
            // With standingContact the feet may touch the floor: solid ground is checked with a
            // box shrunk by the contact offset, so a floor just under the feet does not count,
            // while walls reaching into the body still reject.
            if (standingContact)
            {
                var doorSize = FlightSize(size, Physics2D.defaultContactOffset);
                n = Physics2D.OverlapBox(center, doorSize, 0, new ContactFilter2D { useTriggers = false }, overlap);
                if (n >= overlap.Length) return false;
                for (int i = 0; i < n; i++)
                    if (overlap[i] && session.Resolve(overlap[i]) == null && !overlap[i].isTrigger &&
                        (GroundMask & (1 << overlap[i].gameObject.layer)) != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Checks that a body box fits at the destination and that a box cast from the start to it
        /// meets no damaging, trap or solid ground-layer collider; the box is shrunk by FlightSize
        /// so resting contact with floors is ignored.
        /// </summary>
        internal bool Flight(Vector3 from, Vector3 to, PlayerSlot actor)
        {
            Shape(actor, out var size, out var capsule);
            var center = (Vector2)to + capsule;
            if (!PartyMath.Finite(from.x) || !PartyMath.Finite(from.y) || !PartyMath.Finite(to.x) || !PartyMath.Finite(to.y) ||
                center.x - size.x * .5f < .02f || center.x + size.x * .5f > session.Manager.sceneWidth - .02f ||
                center.y - size.y * .5f < .02f || center.y + size.y * .5f > session.Manager.sceneHeight - .02f) return false;
            size = FlightSize(size, Physics2D.defaultContactOffset);
            if (size.x <= 0 || size.y <= 0) return false;
            int n = Physics2D.OverlapBox(center, size, 0, new ContactFilter2D { useTriggers = true }, overlap);
            if (n >= overlap.Length) return false;
            for (int i = 0; i < n; i++) if (FlightObstacle(overlap[i])) return false;
            var delta = (Vector2)(to - from);
            float distance = delta.magnitude;
            // Start and end under 0.001 apart need no cast; the destination overlap check has
            // already passed.
            if (distance < .001f) return true;
            n = Physics2D.BoxCast((Vector2)from + capsule, size, 0, delta / distance,
                new ContactFilter2D { useTriggers = true }, hits, distance);
            if (n >= hits.Length) return false;
            for (int i = 0; i < n; i++) if (FlightObstacle(hits[i].collider)) return false;
            return true;
        }
        /// <summary>
        /// Shrinks both sides by twice the contact offset, clamped to 10% of the shorter side; a
        /// 0.72 by 2.15 box with offset 0.01 becomes 0.70 by 2.13. Invalid input gives zero, which
        /// Flight rejects.
        /// </summary>
        internal static Vector2 FlightSize(Vector2 size, float contactOffset)
        {
            if (!PartyMath.Finite(size.x) || !PartyMath.Finite(size.y) || size.x <= 0 || size.y <= 0 ||
                !PartyMath.Finite(contactOffset)) return Vector2.zero;
            float inset = Mathf.Clamp(contactOffset, 0, Mathf.Min(size.x, size.y) * .1f);
            return size - new Vector2(2 * inset, 2 * inset);
        }
        private bool FlightObstacle(Collider2D c)
        {
            if (!c || session.Resolve(c) != null) return false;
            return c.GetComponentInParent<DamageHero>() || NativeHooks.CoopTrapVolume(c) ||
                   (!c.isTrigger && (GroundMask & (1 << c.gameObject.layer)) != 0);
        }

        /// <summary>
        /// Casts down from a hazard marker for the hero's extended ground distance, requires a
        /// ground hit, and places the body there. Overlap with players is allowed and padding is
        /// zero, but any solid ground-layer collider in the body box rejects, and a Foot ray must
        /// find ground.
        /// </summary>
        internal bool Hazard(Vector3 marker, PlayerSlot actor, out Vector3 point)
        {
            point = default;
            float distance = ExtendedHazardDistance.Get(actor.Hero);
            if (!PartyMath.Finite(marker.x) || !PartyMath.Finite(marker.y) ||
                !PartyMath.Finite(distance) || distance <= 0) return false;
            RaycastHit2D hit = default;
            if (!Helper.IsRayHittingNoTriggers(marker, Vector2.down, distance, GroundMask, ref hit) || !Ground(hit))
                return false;
            var size = Vector2.zero; var capsule = Vector2.zero; Shape(actor, out size, out capsule);
            var floor = hit.point;
            point = HazardPoint(floor, size.y, capsule.y, actor.Hero.transform.position.z);
            return Clear(point, actor, true, 0, false) && Foot(point.x + capsule.x, point.y + capsule.y - size.y * .5f);
        }

        /// <summary>
        /// Scans three marker heights (2, 7 and 12 above the anchor) and 17 horizontal offsets
        /// each, clamped 1 unit inside the scene, for a hazard landing that also passes accept.
        /// </summary>
        internal bool EmergencyHazardFloor(PlayerSlot actor, Vector3 anchor, out Vector3 point, System.Predicate<Vector3> accept = null)
        {
            point = default;
            // Scenes under 2 units wide or high are refused, since the clamps below need at least
            // that room.
            if (!PartyMath.Finite(anchor.x) || !PartyMath.Finite(anchor.y) || session.Manager.sceneWidth < 2f || session.Manager.sceneHeight < 2f) return false;
            for (int lift = 0; lift < 3; lift++)
                for (int ring = 0; ring < 17; ring++)
                {
                    // ring 0 is the anchor, ring 1 is +1.5, ring 2 is -1.5, ring 3 is +3, up to
                    // ring 16 at -12.
                    float dx = ring == 0 ? 0f : ((ring + 1) / 2) * 1.5f * (ring % 2 == 1 ? 1f : -1f);
                    float x = Mathf.Clamp(anchor.x + dx, 1f, session.Manager.sceneWidth - 1f);
                    float y = Mathf.Clamp(anchor.y + 2f + lift * 5f, 1f, session.Manager.sceneHeight - 1f);
                    if (Hazard(new Vector3(x, y, anchor.z), actor, out point) && (accept == null || accept(point)))
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Places the transform so the collider bottom sits 0.01 above the floor; with the fallback
        /// shape and a floor at 10, y is 11.335, the collider center 11.085 and its bottom 10.01.
        /// </summary>
        internal static Vector3 HazardPoint(Vector2 floor, float height, float offset, float depth)
        { return new Vector3(floor.x, floor.y + height * .5f - offset + .01f, depth); }

        /// <summary>
        /// Stricter than Supported in one way: it accepts only a Foot hit under the collider's
        /// center, with no side-foot alternatives.
        /// </summary>
        internal virtual bool Standing(Vector3 point, PlayerSlot actor)
        {
            if (!Clear(point, actor, true, 0, true)) return false;
            Shape(actor, out var size, out var capsule);
            return Foot(point.x + capsule.x, point.y + capsule.y - size.y * .5f);
        }

        /// <summary>
        /// Reads the actor's position and reports whether it is standing there.
        /// </summary>
        internal bool Checkpoint(PlayerSlot actor, out Vector3 point)
        {
            point = Position(actor); return Standing(point, actor);
        }

        /// <summary>
        /// Probes from 0.16 above the feet to 0.18 below them at the collider's center x and
        /// returns the highest ground height found.
        /// </summary>
        internal bool FestivalSupport(PlayerSlot actor, Vector3 position, out float floor)
        {
            Shape(actor, out var size, out var capsule);
            float feet = Feet(position, size, capsule);
            return ReadFestivalFloor(position.x + capsule.x, feet + .16f, .34f, out floor);
        }
        internal float FestivalFeet(PlayerSlot actor, Vector3 position)
        {
            Shape(actor, out var size, out var capsule);
            return Feet(position, size, capsule);
        }
        private static float Feet(Vector3 position, Vector2 size, Vector2 offset)
        { return position.y + offset.y - size.y * .5f; }

        /// <summary>
        /// Places the actor on a given floor height, requires Standing, then requires ground at 29%
        /// of the width on both sides within 0.13 of the floor.
        /// </summary>
        internal bool FestivalPoint(PlayerSlot actor, Vector3 anchor, float x, float floor, out Vector3 point)
        {
            Shape(actor, out var size, out var capsule);
            point = HazardPoint(new Vector2(x, floor), size.y, capsule.y, anchor.z);
            if (!Standing(point, actor)) return false;
            float marker = x + capsule.x, stance = size.x * .29f;
            return ReadFestivalFloor(marker - stance, floor + .13f, .26f, out _) &&
                   ReadFestivalFloor(marker + stance, floor + .13f, .26f, out _);
        }
        
        /// <summary>
        /// Highest ground hit on a short downward ray; false when nothing qualifies or the buffer
        /// fills.
        /// </summary>
        private bool ReadFestivalFloor(float x, float top, float distance, out float floor)
        {
            floor = float.NegativeInfinity;
            int n = Physics2D.RaycastNonAlloc(new Vector2(x, top), Vector2.down, hits, distance, GroundMask);
            if (n >= hits.Length) return false;
            for (int i = 0; i < n; i++) if (Ground(hits[i])) floor = Mathf.Max(floor, hits[i].point.y);
            return PartyMath.Finite(floor);
        }

        internal virtual Vector3 Position(PlayerSlot actor) => actor.Hero.transform.position;

        /// <summary>
        /// Clear with floor contact allowed, then accepts ground under the center, or a deeper
        /// center probe plus one side, or both sides at 35% of the width; with width 0.72 the sides
        /// are at ±0.252.
        /// </summary>
        internal bool Supported(Vector3 point, PlayerSlot actor, bool shareFloor = false)
        {
            if (!Clear(point, actor, shareFloor, 0, true)) return false;
            Shape(actor, out var size, out var capsule);
            float feet = point.y + capsule.y - size.y * .5f, x = point.x + capsule.x;
            if (Foot(x, feet)) return true;

            if (Foot(x, feet, .43f) && (Foot(x - size.x * .35f, feet) || Foot(x + size.x * .35f, feet))) return true;
            return Foot(x - size.x * .35f, feet) && Foot(x + size.x * .35f, feet);
        }

        /// <summary>
        /// Ray from 0.04 above the feet down depth units, so the default reaches 0.24 below them;
        /// any qualifying ground hit counts.
        /// </summary>
        private bool Foot(float x, float feet, float depth = .28f)
        {
            int n = Physics2D.RaycastNonAlloc(new Vector2(x, feet + .04f), Vector2.down, hits, depth,
                GroundMask);
            if (n >= hits.Length) return false;
            for (int i = 0; i < n; i++) if (Ground(hits[i])) return true;
            return false;
        }
    }
}
