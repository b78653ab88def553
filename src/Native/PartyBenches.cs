/*
 * Lets extra local players share a rest bench with whoever sat on it natively, and keeps resting
 * heroes drawn behind standing ones. Contact builds a per-bench occupancy from collider enter and
 * exit events. Track opens a seat group when a bench's state machine starts an interaction.
 * TickSeats, which Tick runs first each frame, starts that group once the native sitter is at the
 * bench, seats nearby players who press Up through JoinSeat, and stands them again through
 * LeaveSeat or EndGroup. While anyone rests, Tick applies per-frame recovery and a restock to each
 * rest participant. PresentDepth first undoes its previous bounds overrides and only then biases
 * transparent standing bodies that tie with an overlapping resting body.
 */
using System.Collections.Generic;

namespace Cyrorix.Silksong.Native;

internal sealed class PartyBenches {
    /// <summary>
    /// Reads the hero's acceptingInput flag through FieldAccess. TickSeats passes it to
    /// NativeExitReady, so a started group is only torn down once the native sitter accepts input
    /// again.
    /// </summary>
    private static readonly FieldAccess.InstanceField<HeroController, bool> Accepts = FieldAccess.Instance<HeroController, bool>("acceptingInput");

    private readonly LocalSession s;
    /// <summary>
    /// Occupancy per bench, created lazily by Contact and removed only by Clear. A destroyed bench
    /// can therefore remain as a key, which is why readers test the key's bool conversion before
    /// using it.
    /// </summary>
    private readonly Dictionary<RestBench, Cyrorix.Silksong.Core.ContactOccupancy> contacts = new(Cyrorix.Silksong.Core.ReferenceComparer<RestBench>.Instance);
    /// <summary>
    /// Collider arrays are captured once per bench by RememberSensors and are not refreshed until
    /// Clear empties the cache.
    /// </summary>
    private readonly Dictionary<RestBench, UnityEngine.Collider2D[]> benchSensors = new(Cyrorix.Silksong.Core.ReferenceComparer<RestBench>.Instance);
    /// <summary>
    /// Whether each player index was resting at the end of the previous Tick. A false-to-true
    /// change marks a new rest and restarts the restock pass.
    /// </summary>
    private readonly bool[] rested = new bool[8];
    /// <summary>
    /// Whether each player index has already had this rest's health, silk and tool restock. A slot
    /// stays false when its actor identity changed mid-pass, so the pass retries it on a later
    /// tick.
    /// </summary>
    private readonly bool[] partyRested = new bool[8];
    /// <summary>
    /// The renderer whose bounds PresentDepth overrode for each player index, paired with the exact
    /// bounds written in appliedBounds. ReleaseDepth resets a renderer only while the two still
    /// match.
    /// </summary>
    private readonly UnityEngine.MeshRenderer[] depthRenderers = new UnityEngine.MeshRenderer[8];
    private readonly UnityEngine.Bounds[] appliedBounds = new UnityEngine.Bounds[8];
    /// <summary>
    /// Per-frame scratch filled by PresentDepth: the visible body of each slot and whether that
    /// slot is resting. Both are rewritten on every pass that gets past the roomReady check.
    /// </summary>
    private readonly UnityEngine.MeshRenderer[] visibleBodies = new UnityEngine.MeshRenderer[8];
    private readonly bool[] restingBodies = new bool[8];
    private readonly List<Group> seatGroups = new();
    /// <summary>
    /// One custom seat per player index, null when the player holds no seat from this class.
    /// JoinSeat never seats a group's native sitter, so that player is never in here for its own
    /// group.
    /// </summary>
    private readonly Seat[] seats = new Seat[8];
    /// <summary>
    /// Called by LeaveSeat with the seat's control and animation stamps. When the constructor gets
    /// no callback, it falls back to ReleaseNativeSeat.
    /// </summary>
    private readonly System.Action<PlayerSlot, int, int> releaseSeatBody;
    /// <summary>
    /// Unscaled time before which FindBenches skips its scene search. Clear resets it to zero so
    /// the next call scans at once.
    /// </summary>
    private float nextBenchScan;

    internal PartyBenches(LocalSession session, System.Action<PlayerSlot, int, int> releaseSeatBody = null) {
        s = session;
        this.releaseSeatBody = releaseSeatBody ?? ReleaseNativeSeat;
    }

    /// <summary>
    /// The first contact with a bench creates its occupancy and seeds it with every primary-hero
    /// collider already touching a bench collider. Without that seeding, a primary who stood on the
    /// bench before it was tracked would be missing and could not share it. Each event is then
    /// recorded with the player's handle and the collider's instance id.
    /// </summary>
    internal void Contact(RestBench bench, PlayerSlot p,
        UnityEngine.Collider2D collider, bool enter) {
        if (!contacts.TryGetValue(bench, out var occupancy)) {
            contacts[bench] = occupancy = new(s.Registry);
            RememberSensors(bench);
            // The seeding only runs on the first contact with a bench and only when the primary is
            // ready and has a live hero.
            if (s.Primary.Ready && s.Primary.Hero) {
                foreach (var heroSensor in s.Primary.Hero.GetComponents<UnityEngine.Collider2D>()) {
                    foreach (var benchSensor in bench.GetComponents<UnityEngine.Collider2D>()) {
                        if (heroSensor && benchSensor && benchSensor.IsTouching(heroSensor))
                            occupancy.Enter(s.Primary.Handle, heroSensor.GetInstanceID());
                    }
                }
            }
        }
        if (enter) occupancy.Enter(p.Handle, collider.GetInstanceID());
        else occupancy.Exit(p.Handle, collider.GetInstanceID());
    }

    /// <summary>
    /// Finds the bench this player may use without sitting natively. A started group whose native
    /// sitter is still at its bench qualifies when the player is that sitter, holds a seat in the
    /// group, or is in range of it. Failing that, it takes any live bench whose occupancy holds
    /// both the primary and this player, but only while the primary is at a bench. Returns null
    /// when nothing matches, and the first match wins.
    /// </summary>
    private RestBench Shared(PlayerSlot p) {
        foreach (var group in seatGroups) {
            if (group.Started && group.Bench && group.Identity.Current && group.Native.Data.atBench
                && (ReferenceEquals(group.Native, p) || seats[p.Index]?.Group == group || InRange(group, p)))
                return group.Bench;
        }
        // The contact fallback needs the primary to be seated, so plain overlap with an empty
        // bench never counts as sharing.
        if (!s.Primary.Data.atBench) return null;
        foreach (var entry in contacts) {
            if (entry.Key && entry.Key.isActiveAndEnabled && entry.Value.Contains(s.Primary.Handle)
                && entry.Value.Contains(p.Handle)) return entry.Key;
        }
        return null;
    }

    /// <summary>
    /// The cast uses Unity's object bool conversion, so a null or destroyed bench returned by
    /// Shared counts as false.
    /// </summary>
    internal bool CanUse(PlayerSlot p) => p.Data.atBench || (bool)Shared(p);

    private void RememberSensors(RestBench bench) {
        if (!benchSensors.ContainsKey(bench))
            benchSensors.Add(bench, bench.GetComponents<UnityEngine.Collider2D>());
    }

    /// <summary>
    /// Throttled search for live benches in the session's room. It runs at most every two seconds
    /// of unscaled time, for example scanning at 10.0, skipping at 11.5 and scanning again at 12.0.
    /// It does nothing while the active scene is not the session room. Inactive objects are
    /// excluded, and only benches passing ActiveBench are cached.
    /// </summary>
    private void FindBenches() {
        var now = UnityEngine.Time.unscaledTime;
        if (now < nextBenchScan || UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle != s.RoomHandle)
            return;
        nextBenchScan = now + 2f;
        foreach (var bench in UnityEngine.Object.FindObjectsByType<RestBench>(
            UnityEngine.FindObjectsInactive.Exclude, UnityEngine.FindObjectsSortMode.None)) {
            if (ActiveBench(bench)) RememberSensors(bench);
        }
    }

    private bool ActiveBench(RestBench bench) => bench && bench.isActiveAndEnabled && bench.gameObject.scene.handle == s.RoomHandle;

    /// <summary>
    /// Tests reach against each enabled trigger sensor by taking the sensor's closest point to the
    /// position and passing the offset to InReach. Unity returns the position itself when it lies
    /// inside the collider, so the offset is then zero. If no sensor qualifies, the bench
    /// transform's offset is tested with the same limits.
    /// </summary>
    private bool WithinEquipmentReach(RestBench bench, UnityEngine.Collider2D[] sensors, UnityEngine.Vector3 position) {
        foreach (var c in sensors) {
            if (c && c.isActiveAndEnabled && c.isTrigger) {
                UnityEngine.Vector2 hull = c.ClosestPoint(position);
                if (Cyrorix.Silksong.Core.BenchSeatLayout.InReach(hull.x - position.x,
                    hull.y - position.y, 4d, 1.65f))
                    return true;
            }
        }
        var center = bench.transform.position - position;
        return Cyrorix.Silksong.Core.BenchSeatLayout.InReach(center.x, center.y, 4d, 1.65f);
    }

    /// <summary>
    /// Picks the horizontal seat centre near the native sitter's x. The first enabled trigger whose
    /// centre lies within 2.4 of the fallback is used. Otherwise the transform x is used if it is
    /// within 2.4, and otherwise the fallback itself. For example, with a fallback of 10.0, a
    /// sensor centred at 11.0 gives 11.0. A sensor at 13.0 with the transform at 12.0 gives 12.0.
    /// With the transform at 13.0, the fallback 10.0 is returned.
    /// </summary>
    private float BenchCenterX(RestBench bench, float fallback) {
        RememberSensors(bench);
        foreach (var c in benchSensors[bench]) {
            if (c && c.isActiveAndEnabled && c.isTrigger
                && UnityEngine.Mathf.Abs(c.bounds.center.x - fallback) <= 2.4f)
                return c.bounds.center.x;
        }
        // A plain bench's aligned centre is also its activation proxy. Large
        // benches keep their interaction sensor separate from that centre.
        float center = bench.transform.position.x;
        return UnityEngine.Mathf.Abs(center - fallback) <= 2.4f ? center : fallback;
    }

    /// <summary>
    /// True when any eligible player sits natively, is recorded in a live bench's occupancy, or is
    /// within equipment reach of a cached live bench. FindBenches is throttled, so a bench that has
    /// just appeared may go unseen for up to two seconds.
    /// </summary>
    internal bool PartyNear() {
        if (!s.Bound || !s.Primary.Hero) return false;
        FindBenches();
        foreach (var p in s.Slots) {
            if (!p.Requested || !p.Ready || !p.Connected || p.Suspended
                || p.WaitingForExit || !s.IsCurrent(p) || !p.Alive || s.Rescue.IsGhost(p)) continue;
            if (p.Data.atBench) return true;
            var position = p.Hero.transform.position;
            foreach (var entry in benchSensors) {
                if (!ActiveBench(entry.Key)) continue;
                if (contacts.TryGetValue(entry.Key, out var occupancy) && occupancy.Contains(p.Handle)
                    || WithinEquipmentReach(entry.Key, entry.Value, position))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// TickSeats runs before the gameplay check, so seats are still released or held while gameplay
    /// is paused.
    /// </summary>
    internal void Tick() {
        TickSeats();
        if (!s.GameplayAllowed) return;
        // Every rest participant at a bench gets RestAtBench on every tick. The restock pass is
        // cleared whenever a participant newly sat down or nobody rests. For example, when one
        // player sits, every participant is restocked once. When a second player joins a seat
        // later, its false-to-true change clears the flags and every participant is restocked
        // again.
        bool resting = false, resumed = false;
        foreach (var p in s.Slots) {
            bool here = RestParticipant(p) && p.Data.atBench;
            if (here) {
                resting = true;
                resumed |= !rested[p.Index];
                s.Recovery.RestAtBench(p);
            }
            rested[p.Index] = here;
        }
        if (resumed || !resting) System.Array.Clear(partyRested, 0, partyRested.Length);
        if (!resting) return;
        // The restock reaches participants who are not sitting too. Those players also get
        // MaxHealthKeepBlue, which seated players skip because RestAtBench already treats them.
        foreach (var p in s.Slots) {
            if (partyRested[p.Index] || !RestParticipant(p)) continue;
            var preparation = new ActorPreparation(s, p);
            using var actor = s.Context.Enter(p);
            // The actor identity is rechecked after every step, because each call runs under that
            // player's context. If the identity changed, the slot stays unmarked and its remaining
            // steps run again on a later tick.
            if (!preparation.Current) continue;
            if (!p.Data.atBench) p.Hero.MaxHealthKeepBlue();
            if (!preparation.Current) continue;
            RefillSilk(p);
            if (!preparation.Current) continue;
            ToolItemManager.TryReplenishTools(true, ToolItemManager.ReplenishMethod.Bench);
            if (preparation.Current) partyRested[p.Index] = true;
        }
    }

    private bool RestParticipant(PlayerSlot p)
        => p.Requested && p.Ready && p.Alive && p.Connected && !p.Suspended
            && !p.WaitingForExit && s.IsCurrent(p) && !s.Rescue.IsGhost(p);

    /// <summary>
    /// Refills silk silently. Data that has UnlockSilkFinalCutscene set may then get an extra
    /// AddSilk, which is applied only when the computed amount is positive.
    /// </summary>
    private static void RefillSilk(PlayerSlot p) {
        p.Hero.RefillSilkToMaxSilent();
        if (!p.Data.UnlockSilkFinalCutscene) return;
        int missing = (p.Data.IsAnyCursed ? 3 : p.Data.IsSilkSpoolBroken ? 9 : p.Data.silkMax)
            + p.Data.CurrentSilkMax - p.Data.silk - p.Data.silk;
        if (missing > 0) p.Hero.AddSilk(missing, false);
    }

    /// <summary>
    /// Manual rest under the player's context. It throws InvalidOperationException carrying the
    /// equipment restriction text when there is one, and throws again when equipment cannot change
    /// or no bench is usable. The save argument only decides whether the session save runs after
    /// the refills.
    /// </summary>
    internal void Rest(PlayerSlot p, bool save = true) {
        using var _ = s.Context.Enter(p);
        string restriction = PlayerEquipment.Restriction(p);
        if (restriction.Length > 0) throw new System.InvalidOperationException(restriction);
        if (!PlayerEquipment.CanChange(s, p) || !CanUse(p))
            throw new System.InvalidOperationException("Acerca esta Hornet al banco para descansar.");
        p.Hero.RefillAll();
        if (p.Data.UnlockSilkFinalCutscene) RefillSilk(p);
        ToolItemManager.TryReplenishTools(true, ToolItemManager.ReplenishMethod.Bench);
        if (save) s.Save(p);
    }

    /// <summary>
    /// Drops a player from every structure here. The depth override is released first, then the
    /// seat, then all bench occupancies, and finally both rest flags.
    /// </summary>
    internal void Retire(PlayerSlot p) {
        ReleaseDepth(p.Index);
        LeaveSeat(p);
        foreach (var occupancy in contacts.Values) occupancy.Retire(p.Handle);
        rested[p.Index] = partyRested[p.Index] = false;
    }

    /// <summary>
    /// Best-effort teardown. Each depth release, seat release and group end runs in its own try, so
    /// one failure cannot stop the rest. Caches and timers are wiped regardless, and all collected
    /// failures are rethrown together as one AggregateException.
    /// </summary>
    internal void Clear() {
        List<System.Exception> failures = null;
        foreach (var p in s.Slots) {
            try { ReleaseDepth(p.Index); }
            catch (System.Exception exception) { (failures ??= new()).Add(exception); }
        }
        foreach (var p in s.Slots) {
            try { LeaveSeat(p); }
            catch (System.Exception exception) { (failures ??= new()).Add(exception); }
        }
        foreach (var group in seatGroups) {
            try { EndGroup(group); }
            catch (System.Exception exception) { (failures ??= new()).Add(exception); }
        }
        seatGroups.Clear();
        contacts.Clear();
        benchSensors.Clear();
        nextBenchScan = 0f;
        System.Array.Clear(rested, 0, rested.Length);
        System.Array.Clear(partyRested, 0, partyRested.Length);
        if (failures != null)
            throw new System.AggregateException("Bench seats cleanup", failures);
    }

    internal void PresentDepth(bool roomReady) {
        // Always release our private overrides even if a receiving camera
        // disappeared. Filter the candidates against the live camera below
        // rather than storing camera references.
        for (int i = 0; i < depthRenderers.Length; i++) ReleaseDepth(i);
        if (!roomReady) return;

        // Only living, ready, current, unsuspended, non-ghost players whose mesh renderer is
        // enabled, active and not forced off take part. Without a resting body among them no bias
        // is needed.
        bool resting = false;
        foreach (var p in s.Slots) {
            int i = p.Index;
            visibleBodies[i] = null;
            restingBodies[i] = false;
            if (!p.Requested || !p.Ready || !s.IsCurrent(p) || !p.Alive
                || p.Suspended || s.Rescue.IsGhost(p)) continue;
            var renderer = p.Hero.GetComponent<UnityEngine.MeshRenderer>();
            if (!renderer || !renderer.enabled || renderer.forceRenderingOff
                || !renderer.gameObject.activeInHierarchy) continue;
            visibleBodies[i] = renderer;
            restingBodies[i] = p.Data.atBench;
            resting |= restingBodies[i];
        }
        if (!resting) return;

        var receiver = GameCameras.SilentInstance;
        var camera = receiver ? receiver.mainCamera : null;
        if (!camera) return;
        // For each standing transparent body, the largest tie bias against every overlapping
        // resting body is found. A resting body only counts when it shares the same sorting layer,
        // order and render queue, since otherwise the sort is already decided.
        for (int candidateIndex = 0; candidateIndex < visibleBodies.Length; candidateIndex++) {
            var candidate = visibleBodies[candidateIndex];
            if (restingBodies[candidateIndex] || !candidate) continue;
            var material = candidate.sharedMaterial;
            // Only transparent queues are sorted by distance, so only they can tie.
            if (!material || material.renderQueue <= 2500) continue;
            var bounds = candidate.bounds;
            var axis = SortAxis(camera, bounds.center, out bool perspective);
            // Skips a degenerate axis, such as a perspective camera sitting exactly at the bounds
            // centre, where normalizing gives a zero vector.
            if (axis.sqrMagnitude < 0.5f) continue;

            float bias = 0f;
            for (int restingIndex = 0; restingIndex < visibleBodies.Length; restingIndex++) {
                var blocker = visibleBodies[restingIndex];
                if (!restingBodies[restingIndex] || !blocker
                    || blocker.sortingLayerID != candidate.sortingLayerID
                    || blocker.sortingOrder != candidate.sortingOrder
                    || blocker.sharedMaterial?.renderQueue != material.renderQueue) continue;
                var occluder = blocker.bounds;
                if (!Overlap(bounds, occluder)) continue;
                // Positive when the standing body is farther from the camera than the resting one.
                // In perspective it is measured as a difference of camera distances, otherwise as
                // the projection of the centre offset onto the sort axis.
                float distance = perspective
                    ? UnityEngine.Vector3.Distance(bounds.center, camera.transform.position)
                        - UnityEngine.Vector3.Distance(occluder.center, camera.transform.position)
                    : UnityEngine.Vector3.Dot(bounds.center - occluder.center, axis);
                bias = UnityEngine.Mathf.Max(bias, BenchDepthBias.AtTie(distance));
            }
            // A renderer whose bounds no longer match its computed bounds already carries someone
            // else's override and is left alone.
            if (bias <= 0f || CustomBounds(candidate, bounds)) continue;

            // Moving the centre against the sort axis brings the standing body nearer the camera,
            // so back-to-front transparent sorting draws it after, and therefore over, the resting
            // hero. The extents grow by the same amount on each axis, so the box still covers the
            // real mesh.
            var offset = -axis * bias;
            var biased = bounds;
            biased.center += offset;
            biased.extents += new UnityEngine.Vector3(
                UnityEngine.Mathf.Abs(offset.x), UnityEngine.Mathf.Abs(offset.y),
                UnityEngine.Mathf.Abs(offset.z));
            // The camera applies a renderer's bound override independently,
            // which leaves ordinary culling and the real render layer untouched.
            candidate.bounds = biased;
            appliedBounds[candidateIndex] = biased;
            depthRenderers[candidateIndex] = candidate;
        }
    }

    /// <summary>
    /// Resolves the effective transparency sort. A camera set to Default defers to the graphics
    /// settings. It counts as perspective when the mode is Perspective, or still Default with a
    /// non-orthographic camera. It returns the unit vector from the camera to the centre, the
    /// normalized custom axis, or the camera's forward vector.
    /// </summary>
    private static UnityEngine.Vector3 SortAxis(UnityEngine.Camera camera,
        UnityEngine.Vector3 center, out bool perspective) {
        var mode = camera.transparencySortMode;
        bool defaulted = mode == UnityEngine.TransparencySortMode.Default;
        if (defaulted) mode = UnityEngine.Rendering.GraphicsSettings.transparencySortMode;
        perspective = mode == UnityEngine.TransparencySortMode.Perspective
            || mode == UnityEngine.TransparencySortMode.Default && !camera.orthographic;
        if (perspective) return (center - camera.transform.position).normalized;
        if (mode == UnityEngine.TransparencySortMode.CustomAxis) {
            var axis = defaulted ? UnityEngine.Rendering.GraphicsSettings.transparencySortAxis
                : camera.transparencySortAxis;
            return axis.normalized;
        }
        return camera.transform.forward;
    }

    /// <summary>
    /// Rebuilds the world box Unity would compute from localBounds: the centre is transformed as a
    /// point, and each extent is the sum of the absolute transformed axis extents. Any difference
    /// above 0.0001 squared, that is 0.01 units, in centre or extents means a custom override.
    /// </summary>
    private static bool CustomBounds(UnityEngine.Renderer renderer, UnityEngine.Bounds world) {
        var local = renderer.localBounds;
        var l2w = renderer.localToWorldMatrix;
        var xs = l2w.MultiplyVector(UnityEngine.Vector3.right * local.extents.x);
        var ys = l2w.MultiplyVector(UnityEngine.Vector3.up * local.extents.y);
        var zs = l2w.MultiplyVector(UnityEngine.Vector3.forward * local.extents.z);
        var extents = new UnityEngine.Vector3(
            UnityEngine.Mathf.Abs(xs.x) + UnityEngine.Mathf.Abs(ys.x) + UnityEngine.Mathf.Abs(zs.x),
            UnityEngine.Mathf.Abs(xs.y) + UnityEngine.Mathf.Abs(ys.y) + UnityEngine.Mathf.Abs(zs.y),
            UnityEngine.Mathf.Abs(xs.z) + UnityEngine.Mathf.Abs(ys.z) + UnityEngine.Mathf.Abs(zs.z));
        return (world.center - l2w.MultiplyPoint3x4(local.center)).sqrMagnitude > 0.0001f
            || (world.extents - extents).sqrMagnitude > 0.0001f;
    }

    /// <summary>
    /// Tests x and y only, with strict comparisons, so boxes that merely touch along an edge do not
    /// count as overlapping.
    /// </summary>
    private static bool Overlap(UnityEngine.Bounds a, UnityEngine.Bounds b)
        => a.min.x < b.max.x && b.min.x < a.max.x
            && a.min.y < b.max.y && b.min.y < a.max.y;

    private void ReleaseDepth(int i) {
        var renderer = depthRenderers[i];
        // Bounds structs are immutable; another mod may own a newer assignment.
        depthRenderers[i] = null;
        if (renderer && renderer.bounds.Equals(appliedBounds[i]))
            renderer.ResetBounds();
    }

    /// <summary>
    /// Opens a seat group when a tracked bench's state machine starts an interaction. The FSM owner
    /// must be the bench's own GameObject or its parent. Only benches with an occupancy entry are
    /// searched, so a bench nobody touched is never grouped. An older group on the same bench with
    /// another routing token is ended and replaced, while the same token means it is already
    /// tracked.
    /// </summary>
    internal void Track(InteractableBase source, PlayerSlot p, HutongGames.PlayMaker.Fsm machine) {
        if (!s.Bound || contacts.Count == 0
            || machine.Owner is not PlayMakerFSM owner || !owner) return;
        RestBench bench = null;
        foreach (var entry in contacts) {
            if (entry.Key && (entry.Key.gameObject == owner.gameObject
                || entry.Key.transform.parent == owner.transform)) { bench = entry.Key; break; }
        }
        if (!bench) return;
        var token = s.InteractionRouting.Token(source);
        for (int i = seatGroups.Count - 1; i >= 0; i--) {
            var group = seatGroups[i];
            if (group.Bench != bench) continue;
            if (group.Token == token) return;
            EndGroup(group);
            seatGroups.RemoveAt(i);
        }
        var created = new Group { Bench = bench, Source = source, Native = p,
            Identity = new(s, p), Machine = machine, Token = token };
        seatGroups.Add(created);
        // Held records whether routing accepted the pane. EndGroup and BenchOwner only treat a
        // group as owning the bench while this stays true.
        created.Held = s.InteractionRouting.PaneOpened(bench, machine, new object[] { machine });
    }

    /// <summary>
    /// True when the blocker is the source or bench of a group whose native sitter is still current
    /// and seated.
    /// </summary>
    internal bool OwnsRestBlocker(InteractableBase blocker) {
        if (blocker == null) return false;
        foreach (var group in seatGroups) {
            if (!group.Identity.Current || !group.Native.Data.atBench) continue;
            if (ReferenceEquals(group.Source, blocker) || ReferenceEquals(group.Bench, blocker))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Maps a bench machine to the player who opened it. The group must be held and match the
    /// machine directly or through the trap pairing. Its native player must still be current and
    /// requested, and the source's routing token must still equal the one recorded at Track. The
    /// first such group wins, and null means none.
    /// </summary>
    internal PlayerSlot BenchOwner(HutongGames.PlayMaker.Fsm machine) {
        foreach (var group in seatGroups) {
            if (!group.Held || !ReferenceEquals(group.Machine, machine)
                && !AntTrap(group, machine)) continue;
            if (group.Identity.Current && group.Native.Requested
                && ReferenceEquals(s.InteractionRouting.Token(group.Source), group.Token))
                return group.Native;
        }
        return null;
    }

    /// <summary>
    /// Recognises one specific trap bench machine by room name, machine name, object name, scene
    /// and parent name.
    /// </summary>
    private bool AntTrap(HutongGames.PlayMaker.Fsm machine) => s.RoomName == "Ant_17"
        && machine.Name == "Trap Bench" && machine.Owner && machine.GameObjectName == "RestBench"
        && machine.GameObject.scene.handle == s.RoomHandle
        && machine.GameObject.transform.parent?.name == "Trap Scene";

    /// <summary>
    /// Pairs that trap machine with a group whose own machine is a Bench Control on the same
    /// GameObject.
    /// </summary>
    private bool AntTrap(Group group, HutongGames.PlayMaker.Fsm machine)
        => AntTrap(machine) && group.Machine.Name == "Bench Control"
            && ReferenceEquals(group.Machine.GameObject, machine.GameObject);

    /// <summary>
    /// Outside that trap, or with fewer than two registered players, damage is never filtered.
    /// Otherwise it is allowed only in the Sit, Click or Sitting states, outside target selection,
    /// and when the owner matches the current context player, both defaulting to the primary. For
    /// example, if player two owns the bench while player one is current, the result is false.
    /// </summary>
    internal bool AllowsTrapBenchDamage(HutongGames.PlayMaker.Fsm machine) {
        if (!AntTrap(machine) || s.Registry.Count < 2) return true;
        var state = machine.ActiveStateName;
        if (state is not ("Sit" or "Click" or "Sitting")
            || s.Context.IsTargetSelection) return false;
        return (BenchOwner(machine) ?? s.Primary)
            == (s.Context.Current ?? s.Primary);
    }

    /// <summary>
    /// Routes a HERO DAMAGED receiver on the recorded trap object to that bench's owner, so the
    /// trap's damage lands on the player it caught.
    /// </summary>
    internal PlayerSlot TrapBenchDamageOwner(global::EventRegister receiver) {
        if (s.RoomName != "Ant_17" || receiver.SubscribedEvent != "HERO DAMAGED") return null;
        foreach (var group in seatGroups) {
            var machine = group.Trap;
            if (machine != null && AntTrap(group, machine)
                && ReferenceEquals(receiver.gameObject, machine.GameObject))
                return BenchOwner(machine);
        }
        return null;
    }

    /// <summary>
    /// Entering Sit records the trap machine on the owner's group. Leaving Set Interactible with
    /// that same machine recorded finishes the interaction. Only the owner's first matching group
    /// is handled. The array copy matters because finishing removes the group from the list.
    /// </summary>
    internal void TrapBenchState(HutongGames.PlayMaker.FsmState state, bool entering) {
        var machine = state.Fsm;
        if (machine == null || s.Registry.Count < 2 || !AntTrap(machine)) return;
        var owner = BenchOwner(machine);
        if (owner == null) return;
        foreach (var group in seatGroups.ToArray()) {
            if (!ReferenceEquals(group.Native, owner) || !AntTrap(group, machine)) continue;
            if (entering && state.Name == "Sit") group.Trap = machine;
            if (!entering && state.Name == "Set Interactible"
                && ReferenceEquals(group.Trap, machine))
                FinishTrapInteraction(group, false);
            return;
        }
    }

    /// <summary>
    /// Trap is cleared before the context switch so the finish cannot run twice for one seat. The
    /// rest only happens under the owner's own context. A knocked-out owner first forces the
    /// machine back to Idle. The interaction is then ended, the group torn down and removed, and
    /// the rearm reported.
    /// </summary>
    private void FinishTrapInteraction(Group group, bool knockedOut) {
        var machine = group.Trap;
        if (machine == null || !group.Identity.Current || !AntTrap(group, machine)) return;
        if (group.Source is not InteractEvents source || !source
            || !ReferenceEquals(s.InteractionRouting.Token(source), group.Token)) return;
        group.Trap = null;
        using var _ = s.Context.Enter(group.Native);
        if (!s.Context.CurrentIdentity || !ReferenceEquals(s.Context.Current, group.Native))
            return;
        if (knockedOut) machine.SetState("Idle");
        source.EndInteraction();
        EndGroup(group);
        seatGroups.Remove(group);
        s.TryReportFlow("bench", "rearmed Hunter's March trap bench after its interrupted seat",
            group.Native.Index + 1);
    }

    /// <summary>
    /// Redirects targets aimed at the primary's body to the non-primary owner's body, so the bench
    /// acts on the player who sat. The body selector can be replaced and defaults to the hero
    /// GameObject. The target comes back unchanged when there is no owner, the owner is index zero,
    /// or the primary is not current.
    /// </summary>
    internal UnityEngine.GameObject BenchTarget(HutongGames.PlayMaker.Fsm machine,
        UnityEngine.GameObject target, System.Func<PlayerSlot, UnityEngine.GameObject> body = null) {
        var owner = BenchOwner(machine);
        if (owner == null || owner.Index == 0 || target == null || !s.IsCurrent(s.Primary)) return target;
        body ??= player => player.Hero.gameObject;
        return ReferenceEquals(target, body(s.Primary)) ? body(owner) : target;
    }

    /// <summary>
    /// When the bench places the owner's hero before its group starts, that position becomes the
    /// group origin. NativeSnap then tells TickSeats to keep this x as the seat centre instead of
    /// measuring sensors. Non-finite coordinates are ignored.
    /// </summary>
    internal void ObserveBenchPlacement(HutongGames.PlayMaker.Fsm machine, UnityEngine.Transform placed) {
        var owner = BenchOwner(machine);
        if (owner == null || !owner.Hero || !ReferenceEquals(placed, owner.Hero.transform)) return;
        foreach (var group in seatGroups) {
            if (!ReferenceEquals(group.Machine, machine) || group.Started || !ReferenceEquals(group.Native, owner)) continue;
            var origin = placed.position;
            if (!Cyrorix.Silksong.Core.PartyMath.Finite(origin.x) || !Cyrorix.Silksong.Core.PartyMath.Finite(origin.y)) return;
            group.Origin = origin;
            group.NativeSnap = true;
            return;
        }
    }

    private void TickSeats() {
        for (int i = seatGroups.Count - 1; i >= 0; i--) {
            var group = seatGroups[i];
            // A bench has no guaranteed cleanup callback. If its native host
            // changes route or scene, release every actor attached to it.
            if (!group.Bench || !group.Bench.isActiveAndEnabled
                || !group.Identity.Current || !group.Native.Requested) {
                EndGroup(group); seatGroups.RemoveAt(i); continue;
            }
            if (group.Trap != null && group.Native.Down) {
                FinishTrapInteraction(group, true);
                continue;
            }
            // On the first tick the native sitter is at the bench, the origin takes y and z from
            // the native hero, and x from the snap or the sensors. Width starts at 0.72 and widens
            // to the largest seat footprint among ready current players, so footprints of 0.6 and
            // 0.9 give 0.9. The native player's place is reserved under index plus one.
            if (!group.Started && group.Native.Data.atBench) {
                group.Started = true;
                var nativePoint = group.Native.Hero.transform.position;
                // A placement observed from the native seat keeps its own
                // centre; otherwise measure it from the bench sensors.
                float seatCenter = group.NativeSnap
                    ? group.Origin.x : BenchCenterX(group.Bench, nativePoint.x);
                group.Origin = nativePoint;
                group.Origin.x = seatCenter;
                group.Width = 0.72f;
                foreach (var measured in s.Slots)
                    if (measured.Requested && measured.Ready && s.IsCurrent(measured)) {
                        s.Landing.Shape(measured, out var measuredSeat, out _);
                        group.Width = UnityEngine.Mathf.Max(group.Width, measuredSeat.x);
                    }
                group.Layout.Reserve(group.Native.Index + 1, null);
            }
            // A group that never started ends when routing moved to another token, or when
            // activation completed without a pending trap seat.
            if (!group.Started && (s.InteractionRouting.Token(group.Source) != group.Token
                || group.Trap == null && s.InteractionRouting.CompletedActivation(
                    group.Source, group.Token))) {
                EndGroup(group); seatGroups.RemoveAt(i); continue;
            }
            // Once the native sitter stands, companions are released at once. The group itself
            // waits for NativeExitReady, so the routing hold is only released after the native
            // exit has finished.
            if (group.Started && !group.Native.Data.atBench) {
                foreach (var seated in s.Slots)
                    if (ReferenceEquals(seats[seated.Index]?.Group, group)) LeaveSeat(seated);
                if (NativeExitReady(group.Native.Hero.controlReqlinquished,
                    Accepts.Get(group.Native.Hero), group.Machine.ActiveStateName)) {
                    EndGroup(group); seatGroups.RemoveAt(i);
                }
                continue;
            }
            // Cinematics and route transits clear input before they finish.
            // Mirror that boundary before polling, otherwise a buffered press
            // survives the fade.
            if (!group.Started || !s.GameplayAllowed || s.Sequences.Cinematic
                || s.Transports.Busy) continue;
            // A join needs a fresh Up press, not a held one, from a free, living, connected player
            // in range who has control and no open inventory, panel block or cutscene. The native
            // sitter can never join its own group.
            foreach (var slot in s.Slots) {
                if (!slot.Requested || slot.Data.isInventoryOpen || s.Inventory.Active
                        || ReferenceEquals(slot, group.Native) || seats[slot.Index] != null
                        || !InRange(group, slot) || !slot.Alive || !slot.Connected
                        || slot.Suspended || slot.WaitingForExit || slot.Data.atBench
                        || slot.Hero.controlReqlinquished || slot.Hero.cState.transitioning
                        || slot.Hero.cState.isInCutsceneMovement || slot.Hero.IsInputBlocked()
                        || s.Rescue.IsGhost(slot) || s.PanelInput.Blocked(slot.Index, slot.Actions)
                        || !slot.Actions.Up.WasPressed) continue;
                JoinSeat(group, slot);
            }
        }
        // Keeps each custom seat valid and releases it when its identity goes stale, the player is
        // unavailable, or the group's native sitter left.
        foreach (var p in s.Slots) {
            var seat = seats[p.Index];
            if (seat == null) continue;
            if (!seat.Identity.Current || !p.Alive || !p.Connected || p.Suspended
                || p.WaitingForExit || !seat.Group.Started || !seat.Group.Native.Data.atBench) {
                LeaveSeat(p); continue;
            }
            if (!s.GameplayAllowed || s.PanelOpen || !s.MenuInput.Allows(p)) continue;
            // Arming waits until Up, Jump and Attack are all released, so the Up press that joined
            // cannot stand the player up on the next frame. After that, any of those presses, or a
            // stick magnitude above about 0.45, stands them up.
            if (!p.Actions.Up.IsPressed && !p.Actions.Jump.IsPressed && !p.Actions.Attack.IsPressed)
                seat.Armed = true;
            if (seat.Armed && (p.Actions.Up.WasPressed || p.Actions.Jump.WasPressed
                || p.Actions.Attack.WasPressed || p.Actions.MoveVector.Value.sqrMagnitude > 0.2f)) { LeaveSeat(p); continue; }
            using var _ = s.Context.Enter(p);
            // A changed control or animation version means something else took the hero over after
            // seating, so the seat is given up rather than held.
            if (HeroController.ControlVersion != seat.Control || p.Hero.AnimationControlVersion != seat.Animation)
                { LeaveSeat(p); continue; }
            p.Hero.ResetVelocity();
        }
    }

    /// <summary>
    /// Exit is ready only when control is back, input is accepted, and the machine is past its
    /// get-off states. For example, with control not relinquished and input accepted but the state
    /// at Close Anim, it still returns false.
    /// </summary>
    internal static bool NativeExitReady(bool relinquished, bool accepts, string state)
        => !relinquished && accepts && state is not ("Get Off" or "Regain Control" or "Close Anim");

    // A session change must release bench ownership while the shared bridge
    // still targets the departing primary. The shared room observer may leave
    // bench state until the next room-ready pass because no mod occupancy is
    // observable during a native scene change.
    internal void PrepareExit() {
        // Custom seats are left first, then each group asks its native sitter to get off once,
        // with the result remembered in ExitRequested. Finally, a primary seated on a bench no
        // group tracks is asked to get off.
        foreach (var player in s.Slots)
            if (seats[player.Index] is { Identity.Current: true } && player.Data.atBench)
                LeaveSeat(player);
        foreach (var group in seatGroups.ToArray()) RequestGroupExit(group, false);
        RequestLoadedBenchExit(s.Primary, false);
    }

    // A seated companion simply leaves its custom seat. A player seated
    // natively uses its own bench controller and the native GET UP event
    // rather than synthetic input presses.
    internal bool TryStandForRescue(PlayerSlot player) {
        // Only a ready, current player seated at a bench can be stood up for rescue.
        if (!player.Requested || !player.Ready || !player.Hero || !s.IsCurrent(player)
            || !player.Data.atBench) return false;
        var seat = seats[player.Index];
        if (seat is { Identity.Current: true }) { LeaveSeat(player); return true; }
        // A native sitter is stood through its group's machine. Failing that, only the primary
        // falls back to the bench search, since only the primary can be found through the bench
        // state machines' control owner.
        foreach (var group in seatGroups)
            if (ReferenceEquals(group.Native, player)
                && RequestGroupExit(group, true)) return true;
        return ReferenceEquals(player, s.Primary)
            && RequestLoadedBenchExit(player, true);
    }

    /// <summary>
    /// A group only asks for an exit while its native sitter is current, seated and still its bench
    /// owner. A rescue request is sent every time it is asked for. A party exit is sent once and
    /// then reports the stored result.
    /// </summary>
    private bool RequestGroupExit(Group group, bool rescue) {
        if (!group.Identity.Current || !group.Native.Data.atBench
            || !ReferenceEquals(BenchOwner(group.Machine), group.Native)) return false;
        if (rescue) return RequestGetOff(group.Native, group.Machine, true);
        if (!group.ExitRequested)
            group.ExitRequested = RequestGetOff(group.Native, group.Machine, false);
        return group.ExitRequested;
    }

    /// <summary>
    /// Finds a bench within reach of a seated primary and asks its state machines to release the
    /// primary. A rescue searches only the bench's own children, while a party exit searches the
    /// whole parent root. Inactive children are included but disabled machines are skipped. Only
    /// machines whose native control owner is the primary are tried, and the first accepted request
    /// ends the search.
    /// </summary>
    private bool RequestLoadedBenchExit(PlayerSlot primary, bool rescue) {
        if (!primary.Data.atBench || !s.IsCurrent(primary)) return false;
        FindBenches();
        var position = primary.Hero.transform.position;
        foreach (var entry in benchSensors) {
            if (!ActiveBench(entry.Key)
                || !WithinEquipmentReach(entry.Key, entry.Value, position)) continue;
            var parent = entry.Key.transform.parent;
            var root = parent ? parent.gameObject : entry.Key.gameObject;
            foreach (var machine in (rescue ? entry.Key.GetComponentsInChildren<PlayMakerFSM>(true)
                : root.GetComponentsInChildren<PlayMakerFSM>(true))) {
                if (!machine || !machine.isActiveAndEnabled) continue;
                var fsm = machine.Fsm;
                if (!NativeControlOwners.TryOwner(s, fsm, out var owner)
                    || !ReferenceEquals(owner, primary)) continue;
                if (RequestGetOff(primary, fsm, rescue)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first GET UP transition out of the given state that LocalEdge accepts, or null
    /// when the state has none.
    /// </summary>
    private static HutongGames.PlayMaker.FsmEvent BenchStandSignal(
        HutongGames.PlayMaker.Fsm machine, HutongGames.PlayMaker.FsmState state) {
        foreach (var transition in state.Transitions ?? System.Array.Empty<HutongGames.PlayMaker.FsmTransition>()) {
            var signal = transition?.FsmEvent;
            if (signal != null && signal.Name == "GET UP"
                && SceneEntryWaits.LocalEdge(machine, state, signal)) return signal;
        }
        return null;
    }

    /// <summary>
    /// Works only on a Bench Control machine that has a Get Off state. A machine already in its
    /// exit states counts as success without acting. A rescue must find a GET UP signal from the
    /// current state, while a party exit jumps straight to Get Off. The active state is checked
    /// again after entering the player's context, because entering can run code that moves the
    /// machine.
    /// </summary>
    private bool RequestGetOff(PlayerSlot player, HutongGames.PlayMaker.Fsm machine, bool rescue) {
        if (machine.Name != "Bench Control" || machine.ActiveState is not { } expected
            || machine.GetState("Get Off") == null) return false;
        var active = machine.ActiveStateName;
        if (active is ("Start Get Off" or "Get Off Anim" or "Get Off" or "Close Anim" or "Regain Control"))
            return true;
        var stand = rescue ? BenchStandSignal(machine, expected) : null;
        if (rescue && stand == null) return false;
        var preparation = new ActorPreparation(s, player);
        using var actor = s.Context.Enter(player);
        if (!preparation.Current || !player.Data.atBench
            || !ReferenceEquals(machine.ActiveState, expected)) return false;
        if (stand != null) SceneEntryWaits.SendLocal(machine, stand);
        else machine.SetState("Get Off");
        s.ReportFlow("bench", rescue ? "requested native GET UP for rescue"
            : "requested native get-off for party exit", player.Index + 1);
        return true;
    }

    // Mod occupancy answers routing before Unity overlap evidence. That makes
    // stacked players independently usable even when their sensors overlap.
    private bool InRange(Group group, PlayerSlot p) {
        // Players not recorded in the bench's occupancy must be on the ground, within reach limits
        // 3.4 and 1.25 of the group origin.
        if (!p.Ready || !s.IsCurrent(p) || !p.Hero) return false;
        if (contacts.TryGetValue(group.Bench, out var occupancy) && occupancy.Contains(p.Handle)) return true;
        var point = p.Hero.transform.position - group.Origin;
        return p.Hero.cState.onGround && Cyrorix.Silksong.Core.BenchSeatLayout.InReach(point.x, point.y,
            3.4f, 1.25);
    }

    /// <summary>
    /// A stale or hero-less neighbour never blocks. Otherwise both footprints are compared with a
    /// 0.12 clearance. A floor-aligned neighbour is measured at its standing point rather than its
    /// lowered seated position.
    /// </summary>
    private bool FitsBeside(Seat other, PlayerSlot p, UnityEngine.Vector3 point) {
        if (!other.Identity.Current || !other.Player.Hero) return true;
        s.Landing.Shape(other.Player, out var otherSeat, out var otherOffset);
        s.Landing.Shape(p, out var seat, out var offset);
        var candidate = (UnityEngine.Vector2)point + offset;
        // Keep one coherent clearance across floor and bench seats, but use
        // the footprints actually occupied.
        var occupied = (UnityEngine.Vector2)(other.FloorAligned
            ? other.StandingPoint : other.Player.Hero.transform.position) + otherOffset;
        return !Cyrorix.Silksong.Core.LandingSpace.Overlaps(
            candidate.x, candidate.y, seat.x, seat.y, occupied.x,
            occupied.y, otherSeat.x, otherSeat.y, 0.12);
    }

    private void JoinSeat(Group g, PlayerSlot p) {
        var preparation = new ActorPreparation(s, p);
        using var _ = s.Context.Enter(p);
        // Require is repeated after each native call, and each time the seat is checked to still
        // be this one, because those calls can run code that replaces the actor or releases the
        // seat.
        preparation.Require();
        var animator = p.Hero.GetComponent<tk2dSpriteAnimator>();
        if (!animator) return;
        var sit = animator.GetClipByName("Sit");
        // Floor seats use the Sit Ground clip when the animator has one, and plain Sit otherwise.
        string floor = animator.GetClipByName("Sit Ground") != null ? "Sit Ground" : "Sit";
        var nativeAt = g.Native.Hero.transform.position;
        var first = nativeAt;
        first.x = (float)Cyrorix.Silksong.Core.BenchSeatLayout.FirstSeatX(nativeAt.x,
            g.Origin.x, g.Width);
        var point = g.Origin;
        // The layout offers places until the callback accepts one, and a negative result means
        // none fitted. The callback writes into point, so point holds the position computed by its
        // last call.
        int number = g.Layout.Reserve(p.Index + 1, place => {
            float offset = (float)Cyrorix.Silksong.Core.BenchSeatLayout.Offset(place,
                g.Width);
            if (Cyrorix.Silksong.Core.BenchSeatLayout.OnBench(place)) {
                // Companions use the native first seat rather than
                // inventing their own landing point. A held native seat must
                // retain its original occupancy geometry.
                if (sit == null || !g.Positioned && !s.Landing.Clear(first, g.Native, true))
                    return false;
                point = g.Origin;
                point.x += offset;
                point.y = nativeAt.y;
                point.z = p.Hero.transform.position.z;
                // A bench place must lie at least Width to the left of the native seat, using
                // first.x until the native has been positioned. For example, with the native at
                // 10.0, a Width of 0.9 and a place at 9.5, the gap is only 0.5, so the place is
                // rejected.
                if ((g.Positioned ? nativeAt.x : first.x) - point.x < g.Width
                    || !s.Landing.Clear(point, p, true)) return false;
            } else {
                // Floor places come from BenchPoint at the horizontal offset from the native hero,
                // and are rejected when more than 2.2 above or below the origin.
                if (animator.GetClipByName(floor) == null || !s.Landing.BenchPoint(
                    g.Native, p, g.Origin.x + offset - g.Native.Hero.transform.position.x,
                    out point)) return false;
                if (UnityEngine.Mathf.Abs(point.y - g.Origin.y) > 2.2f) return false;
            }
            foreach (var other in seats)
                if (other != null && ReferenceEquals(other.Group, g)
                    && !FitsBeside(other, p, point))
                    return false;
            return true;
        });
        if (number < 0) {
            s.ReportFlow("bench", "no clear seat at " + g.Origin, p.Index + 1);
            return;
        }
        string state = Cyrorix.Silksong.Core.BenchSeatLayout.OnBench(number)
            ? "Sit" : floor;
        var created = new Seat { Group = g, Player = p, Identity = preparation, Number = number,
            // Use the player's decided floor even on the native bench seats;
            // a grounded displacement can move the hero displays independently.
            StandingPoint = point };
        seats[p.Index] = created;
        // Each stamp records the version the next call is expected to produce. If the version
        // differs afterwards, entry throws, and later ticks and LeaveSeat compare the same stamps
        // to detect that something else took over.
        try {
            created.Control = HeroController.ControlVersion + 1;
            p.Hero.RelinquishControl();
            preparation.Require();
            if (!ReferenceEquals(seats[p.Index], created)) return;
            if (HeroController.ControlVersion != created.Control)
                throw new System.InvalidOperationException("Bench controls changed during entry");
            created.Animation = p.Hero.AnimationControlVersion + 1;
            p.Hero.StopAnimationControlVersioned();
            preparation.Require();
            if (!ReferenceEquals(seats[p.Index], created)) return;
            if (p.Hero.AnimationControlVersion != created.Animation)
                throw new System.InvalidOperationException("Bench animation changed during entry");
            // The hero's body and its desired simulation are saved so LeaveSeat can restore them
            // before physics is switched off for the seat.
            created.Body = p.Hero.Body;
            created.Simulated = p.Simulation.Desired(created.Body.simulated);
            created.PhysicsHeld = true;
            s.SetSimulation(p, false);
            preparation.Require();
            if (!ReferenceEquals(seats[p.Index], created)) return;
            p.Hero.transform.position = point;
            p.Hero.ResetVelocity();
            // Setting atBench makes Tick treat the companion as resting, and also makes a seated
            // companion's exit go through the checks in TickSeats.
            p.Data.atBench = true;
            animator.Play(state);
            if (!Cyrorix.Silksong.Core.BenchSeatLayout.OnBench(number)) {
                AlignFloorSeat(created);
                point = p.Hero.transform.position;
            }
            p.Hero.RefillAll();
            preparation.Require();
            if (!ReferenceEquals(seats[p.Index], created)) return;
            if (p.Data.UnlockSilkFinalCutscene) {
                RefillSilk(p);
                preparation.Require();
                if (!ReferenceEquals(seats[p.Index], created)) return;
            }
            ToolItemManager.TryReplenishTools(true, ToolItemManager.ReplenishMethod.Bench);
            preparation.Require();
            if (!ReferenceEquals(seats[p.Index], created)) return;
            s.Save(p);
            // The first companion taking a bench place moves the native sitter to the first seat
            // x, once per group.
            if (Cyrorix.Silksong.Core.BenchSeatLayout.OnBench(number) && !g.Positioned
                && g.Identity.Current && g.Native.Data.atBench) {
                SetSeatX(g.Native, first.x);
                g.Positioned = true;
            }
            s.ReportFlow("bench", "joined seat=" + number
                + " surface=" + (number < 2 ? "bench" : "floor") + " at=" + point
                + " centerX=" + g.Origin.x + " first=" + g.Native.Hero.transform.position,
                p.Index + 1);
        } catch {
            // Any failure releases the half-made seat if it is still this one. Rethrowing keeps
            // the same frame from trying again.
            if (ReferenceEquals(seats[p.Index], created)) LeaveSeat(p);
            // Do not retry inside the frame that mutated native controls.
            throw;
        }
    }

    // Floor seats sit on the measured floor below the chosen standing point.
    // Write the foot anchor precisely and never substitute the activation
    // sensor midpoint.
    private void AlignFloorSeat(Seat seat) {
        var p = seat.Player;
        s.Landing.Shape(p, out var footprint, out var offset);
        float floor, contact;
        // Uses the contact point when FestivalSupport finds one. Otherwise the floor is the
        // footprint bottom less 0.06: a standing y of 5, offset y of 0.2 and footprint height of
        // 1.4 give 5 + 0.2 - 0.7 - 0.06 = 4.44.
        floor = s.Landing.FestivalSupport(p, seat.StandingPoint, out contact)
            ? contact : seat.StandingPoint.y + offset.y - footprint.y * 0.5f - 0.06f;
        seat.SeatedPoint = GroundSitting.Place(p.Hero, seat.StandingPoint, floor, footprint.y);
        seat.FloorAligned = true;
        p.Hero.transform.position = seat.SeatedPoint;
    }

    private static void SetSeatX(PlayerSlot player, float x) {
        var position = player.Hero.transform.position;
        position.x = x; player.Hero.transform.position = position;
    }

    /// <summary>
    /// The seat entry and layout place are freed before anything else, so a repeat call returns at
    /// once. A stale identity stops here, leaving a replaced actor untouched.
    /// </summary>
    private void LeaveSeat(PlayerSlot p) {
        var seat = seats[p.Index]; if (seat == null) return;
        seats[p.Index] = null;
        seat.Group.Layout.Release(p.Index + 1);
        if (!seat.Identity.Current) return;
        p.Data.atBench = false;
        using var _ = s.Context.Enter(p);
        // Position and physics are restored only while the same body is attached, control is
        // unchanged and no transition or cutscene movement is running. The standing point is
        // restored only when the hero is still within 0.05 of its seated point.
        if (seat.PhysicsHeld && seat.Body && p.Hero.Body && ReferenceEquals(seat.Body, p.Hero.Body)
            && HeroController.ControlVersion == seat.Control
            && !p.Hero.cState.transitioning && !p.Hero.cState.isInCutsceneMovement) {
            if (seat.FloorAligned
                && (p.Hero.transform.position - seat.SeatedPoint).sqrMagnitude < 0.0025f)
                p.Hero.transform.position = seat.StandingPoint;
            s.SetSimulation(p, seat.Simulated);
        }
        releaseSeatBody(p, seat.Control, seat.Animation);
        if (!seat.Identity.Current) return;
        // Clearing input and the queue keeps the press that stood the player up from acting again
        // after release.
        p.Actions.ClearInputState();
        System.Array.Clear(p.Queue, 0, p.Queue.Length);
        p.ForceDreamRepress = true;
        s.ReportFlow("bench", "left custom seat=" + seat.Number, p.Index + 1);
    }

    /// <summary>
    /// Animation control is always handed back with the seat's stamp. Control is regained only when
    /// the version still matches, control is relinquished, and no input lock, transition or
    /// cutscene movement is active.
    /// </summary>
    private void ReleaseNativeSeat(PlayerSlot p, int control, int animation) {
        var preparation = new ActorPreparation(s, p);
        var hero = p.Hero;
        if (!hero) return;
        hero.StartAnimationControl(animation);
        if (preparation.Current && HeroController.ControlVersion == control
            && hero.controlReqlinquished && !hero.IsBlocked(GlobalEnums.HeroLockStates.NoInput)
            && !hero.cState.transitioning && !hero.cState.isInCutsceneMovement)
            hero.RegainControl(false);
    }

    /// <summary>
    /// Started is cleared before companions leave. The finally block releases the routing hold even
    /// when a LeaveSeat throws, passing whether the group had started.
    /// </summary>
    private void EndGroup(Group group) {
        bool wasStarted = group.Started;
        group.Started = false;
        try {
            foreach (var p in s.Slots)
                if (ReferenceEquals(seats[p.Index]?.Group, group)) LeaveSeat(p);
        } finally {
            if (group.Held) {
                group.Held = false;
                s.InteractionRouting.ReleaseBench(group.Bench, group.Machine, group.Token,
                    wasStarted);
            }
        }
    }

    /// <summary>
    /// One bench interaction: the bench, source and machine, the native sitter with its identity
    /// snapshot, the routing token, the seat centre and spacing, and the lifecycle flags.
    /// </summary>
    private sealed class Group {
        internal RestBench Bench; internal InteractableBase Source;
        internal PlayerSlot Native; internal ActorPreparation Identity;
        internal HutongGames.PlayMaker.Fsm Machine;
        internal object Token; internal UnityEngine.Vector3 Origin;
        internal float Width; internal bool Started, Positioned, Held, NativeSnap,
            ExitRequested;
        internal HutongGames.PlayMaker.Fsm Trap;
        internal readonly Cyrorix.Silksong.Core.BenchSeatLayout Layout = new();
    }

    /// <summary>
    /// One custom seat: its group and layout number, the control and animation stamps, the saved
    /// body and simulation, the Armed exit flag, and the standing and seated positions for floor
    /// seats.
    /// </summary>
    private sealed class Seat { internal Group Group; internal PlayerSlot Player; internal ActorPreparation Identity; internal int Number, Control, Animation;
        internal bool Armed, Simulated, PhysicsHeld, FloorAligned;
        internal UnityEngine.Vector3 StandingPoint, SeatedPoint;
        internal UnityEngine.Rigidbody2D Body; }
}
