/*
 * Classifies each frame as Yield, Hold or Track, chooses which players a shared camera frames, and
 * works out legal centres and half-heights from actor boxes, room edges and lock limits.
 * CameraClusterFocus keeps an anchor player and a dwell timer so the framed set does not flicker.
 * Follow eases a value toward its target at a capped speed. CameraFrameLease records the native
 * camera before anything is published, so on withdrawal it restores only the channels still
 * showing the published values.
 */
using System;

namespace Cyrorix.Silksong.Core;

internal static class CameraFrameRules
{
    internal static double Setting(double value, double fallback, double minimum, double maximum)
    {
        // A non-finite value takes the fallback before clamping. For example, Setting(NaN, 1.7, 1,
        // 2.2) gives 1.7.
        return PartyMath.Clamp(PartyMath.Finite(value) ? value : fallback, minimum, maximum);
    }

    internal static CameraFrameMode Mode(bool enabled, int players, bool roomReady, bool following,
        bool scripted, bool gameplay, double delta,
        bool externalOwner = false, bool retainSameRoom = false)
    {
        // Any blocking condition yields. A room that is not ready passes when retainSameRoom is
        // set, but it can then only Hold, because Track also needs roomReady, gameplay and a
        // positive finite delta.
        if (!enabled || players < 2 || (!roomReady && !retainSameRoom) || !following || scripted || externalOwner)
            return CameraFrameMode.Yield;
        return roomReady && gameplay && PartyMath.Finite(delta) && delta > 0d
            ? CameraFrameMode.Track : CameraFrameMode.Hold;
    }

    internal static double Center(double desired, double low, double high, double half, double native)
    {
        // When the room span is below 2 × half, the view cannot fit, so the native position is
        // kept.
        return high - low < 2d * half ? native : PartyMath.Center(desired, low, high, half);
    }

    internal static double Follow(double from, double to, double delta, double speed)
    {
        if (!PartyMath.Finite(from) || !PartyMath.Finite(to) || !PartyMath.Finite(delta) ||
                !PartyMath.Finite(speed) || speed <= 0d) return from;
        // The ease uses a 0.28 s time constant and is capped at speed × delta. Going from 0 to 10
        // with delta 0.05 and speed 20, the ease gives about 1.63 but the cap is 1.0, so the
        // result is 1.0. Deltas above 0.05 count as 0.05.
        delta = PartyMath.Clamp(delta, 0d, 0.05);
        var value = (to - from) * (1d - Math.Exp(-delta / 0.28));
        var limit = speed * delta;
        return from + PartyMath.Clamp(value, -limit, limit);
    }
}

internal readonly struct CameraSample
{
    internal readonly double X, Y, Z, Lens;
    /// <summary>
    /// Lens must also be positive, so a zero lens makes the sample invalid.
    /// </summary>
    internal bool Finite { get { return PartyMath.Finite(X) && PartyMath.Finite(Y) && PartyMath.Finite(Z) && PartyMath.Finite(Lens) && Lens > 0d; } }
    internal CameraSample(double x, double y, double z, double lens) { X = x; Y = y; Z = z; Lens = lens; }
}

internal readonly struct CameraRestore
{
    internal readonly CameraSample Value;
    /// <summary>
    /// These flags tell which channels in Value are the native values rather than the current ones.
    /// </summary>
    internal readonly bool Position, Lens;
    internal CameraRestore(CameraSample value, bool position, bool lens)
    { Value = value; Position = position; Lens = lens; }
}

/// <summary>
/// Begin captures the native sample, and Publish records what was written. Withdraw computes what
/// to write back and clears the lease, so a later Publish throws until Begin runs again.
/// </summary>
internal sealed class CameraFrameLease
{
    internal bool Owned { get; private set; }
    private CameraSample native, rendered;
    private bool captured;

    internal void Begin(CameraSample value)
    {
        if (!value.Finite) throw new ArgumentException("Invalid native camera sample.", nameof(value));
        native = value; captured = true; Owned = false;
    }

    internal void Publish(CameraSample value)
    {
        if (!captured || !value.Finite) throw new InvalidOperationException("Camera frame has no valid native baseline.");
        rendered = value; Owned = true;
    }

    private static bool Same(double a, double b)
    {
        // The tolerance is 1e-5 relative to the larger magnitude, and never less than 1e-5
        // absolute. For example, 1000 and 1000.005 match with a tolerance of 0.01. NaN never
        // matches.
        return PartyMath.Finite(a) && PartyMath.Finite(b) &&
            Math.Abs(a - b) <= 1e-5 * Math.Max(1d, Math.Max(Math.Abs(a), Math.Abs(b)));
    }
    private bool SamePosition(CameraSample value)
    {
        return Same(value.X, rendered.X) && Same(value.Y, rendered.Y) && Same(value.Z, rendered.Z);
    }
    internal bool Changed(CameraSample value)
    {
        // True only while owned, when the given sample differs from the last published one in
        // position or lens.
        return Owned && (!SamePosition(value) || !Same(value.Lens, rendered.Lens));
    }

    // A concurrent owner keeps its own channels. Restore only untouched outputs.
    internal CameraRestore Withdraw(CameraSample current, bool restorePosition)
    {
        // Position is restored only when requested and still equal to the published sample. The
        // lens is judged on its own. Channels that are not restored keep the current value.
        var position = Owned && restorePosition && SamePosition(current);
        var lens = Owned && Same(current.Lens, rendered.Lens);
        var value = new CameraSample(position ? native.X : current.X,
            position ? native.Y : current.Y, position ? native.Z : current.Z, lens ? native.Lens : current.Lens);
        Clear();
        return new CameraRestore(value, position, lens);
    }

    internal void Clear() { Owned = captured = false; rendered = native = default; }
}

internal readonly struct CameraActor
{
    internal readonly ActorHandle Handle;
    internal readonly CameraBox Box;
    internal readonly double VX;
    internal readonly double VY;
    internal CameraActor(ActorHandle handle, CameraBox box, double vx = 0d, double vy = 0d)
    {
        Handle = handle;
        Box = box;
        // Non-finite velocities are stored as zero.
        VX = PartyMath.Finite(vx) ? vx : 0d;
        VY = PartyMath.Finite(vy) ? vy : 0d;
    }
}

internal readonly struct CameraPose
{
    internal readonly double X, Y, Half;
    internal CameraPose(double x, double y, double half) { X = x; Y = y; Half = half; }
    internal bool Finite { get { return PartyMath.Finite(X) && PartyMath.Finite(Y) && PartyMath.Finite(Half) && Half > 0d; } }
}

internal readonly struct CameraLockBounds
{
    internal readonly double MinX, MaxX, MinY, MaxY;
    internal readonly bool Active;
    internal CameraLockBounds(double minX, double maxX, double minY, double maxY)
    {
        MinX = minX; MaxX = maxX; MinY = minY; MaxY = maxY;
        // Active only when all four limits are finite and ordered. Equal minimum and maximum still
        // count.
        Active = PartyMath.Finite(minX) && PartyMath.Finite(maxX) && PartyMath.Finite(minY) && PartyMath.Finite(maxY) && maxX >= minX && maxY >= minY;
    }
}

internal readonly struct CameraFramingSettings
{
    internal readonly double Aspect, Normal, Ratio, MarginX, MarginY, Smooth, Stability, AuthoredY;
    internal CameraFramingSettings(double aspect, double normal, double ratio, double marginX,
        double marginY, double smooth, double stability, double authoredY = 0d)
    {
        // Aspect and Normal are stored as passed. The other settings fall back and clamp, and a
        // non-finite AuthoredY becomes 0.
        Aspect = aspect;
        Normal = normal;
        Ratio = CameraFrameRules.Setting(ratio, 1.7, 1d, 2.2);
        MarginX = CameraFrameRules.Setting(marginX, 2.8, 1d, 6d);
        MarginY = CameraFrameRules.Setting(marginY, 2.1, 1d, 5d);
        Smooth = CameraFrameRules.Setting(smooth, 0.26, 0.08, 0.6);
        Stability = CameraFrameRules.Setting(stability, 0.8, 0d, 1d);
        AuthoredY = PartyMath.Finite(authoredY) ? authoredY : 0d;
    }
}

internal static class CameraFramingGeometry
{
    internal static double Required(CameraBox box, double x, double y, double aspect, double pad = 0.35)
    {
        // Returns the half-height needed to show the box from (x, y) with padding, with width
        // converted through aspect. For box X 0–4 and Y 0–2, centre (1, 1) and aspect 2: vertical
        // is 1.35, horizontal is (3 + 0.35) / 2 = 1.675, so the result is 1.675.
        return Math.Max(Math.Max(y - box.MinY, box.MaxY - y) + pad,
            (Math.Max(x - box.MinX, box.MaxX - x) + pad) / aspect);
    }

    internal static bool Contains(CameraBox box, double x, double y, double half, double aspect, double pad = 0.15)
    {
        return box.MinX >= x - half * aspect + pad - 1e-7 &&
            box.MaxX <= x + half * aspect - pad + 1e-7 &&
            box.MinY >= y - half + pad - 1e-7 &&
            box.MaxY <= y + half - pad + 1e-7;
    }

    internal static double AxisTarget(double target, double low, double high, double half,
        double roomLow, double roomHigh, double native)
    {
        // These are the centres that keep the view inside the room. An inverted range means the
        // room is smaller than the view.
        var min = roomLow + half;
        var max = roomHigh - half;
        if (max < min)
            return native;
        // These are the centres that keep both actor edges at least 0.35 inside the view. With
        // half 5 and room 0–20 the room range is [5, 15], and actors spanning 8–12 give [7.35,
        // 12.65]; a target of 10 stays 10. When the two ranges do not overlap, only the room
        // limits apply.
        var actorMin = high - half + 0.35;
        var actorMax = low + half - 0.35;
        if (actorMin <= actorMax && Math.Max(min, actorMin) <= Math.Min(max, actorMax))
            return PartyMath.Clamp(target, Math.Max(min, actorMin), Math.Min(max, actorMax));
        return PartyMath.Clamp(target, min, max);
    }

    internal static double LockTarget(double target, double low, double high, double half, double lockLow, double lockHigh)
    {
        // Works like AxisTarget but within the lock limits. When no centre fits both, the target
        // is returned unclamped.
        var actorMin = Math.Max(lockLow, high - half + 0.35);
        var actorMax = Math.Min(lockHigh, low + half - 0.35);
        return actorMin <= actorMax ? PartyMath.Clamp(target, actorMin, actorMax) : target;
    }

    internal static double RoomCap(CameraBox room, double normal, double ratio, double aspect)
    {
        // Caps the half-height at normal × ratio and at half the room, but never below normal. For
        // normal 5, ratio 1.7, aspect 2 and a 30 × 14 room: min(8.5, 7.5, 7) = 7.
        return Math.Max(normal, Math.Min(normal * ratio, Math.Min((room.MaxX - room.MinX) * .5 / aspect, (room.MaxY - room.MinY) * .5)));
    }

    internal static double LegalHalf(double x, double y, CameraBox room, double aspect, double normal, double maximum)
    {
        var requested = maximum;
        // An axis limits the half-height only when the room can hold a normal view along it. Then
        // the distance to the nearer edge bounds it, and the result is never below normal.
        if (room.MaxX - room.MinX >= normal * aspect * 2d)
            requested = Math.Min(requested, Math.Min(x - room.MinX, room.MaxX - x) / aspect);
        if (room.MaxY - room.MinY >= normal * 2d)
            requested = Math.Min(requested, Math.Min(y - room.MinY, room.MaxY - y));
        return Math.Max(normal, requested);
    }
}

/// <summary>
/// Chooses which players the camera frames, as a bitmask of handle slots. An anchor is kept while
/// it stays selected. A better framing that drops the anchor must stay best for a dwell time before
/// it takes over.
/// </summary>
internal sealed class CameraClusterFocus
{
    private ActorHandle anchor;
    private int pending;
    private double pendingTime;
    private readonly int[] neighbours = new int[8];
    internal int Mask { get; private set; }
    /// <summary>
    /// Returns -1 when no anchor is held.
    /// </summary>
    internal int Anchor { get { return anchor.Session == Guid.Empty ? -1 : anchor.Slot; } }
    /// <summary>
    /// Counts how many times Mask has changed value.
    /// </summary>
    internal int Changes { get; private set; }
    internal void Reset() { anchor = default(ActorHandle); Mask = pending = Changes = 0; pendingTime = 0d; }

    private static int Count(int value)
    {
        var count = 0;
        // Each pass clears the lowest set bit. For example, 0b1011 takes three passes.
        while (value != 0) { value &= value - 1; count++; }
        return count;
    }
    private static int At(CameraActor[] actors, int count, double x, double y, double half, double aspect)
    {
        var mask = 0;
        for (var i = 0; i < count; i++)
            if (CameraFramingGeometry.Contains(actors[i].Box, x, y, half, aspect, 0.35))
                mask |= 1 << actors[i].Handle.Slot;
        return mask;
    }

    internal int CohesiveMask(CameraActor[] actors, int count, double normal, double aspect)
    {
        if (count < 3)
            return 0;
        // Two actors are neighbours when their box centres lie within these limits. The sums of
        // min and max are twice the centres, hence the × 2. With normal 5 and aspect 2, neighbours
        // can be up to 7.2 apart horizontally and 4.5 vertically.
        var maxX = normal * aspect * .72;
        var maxY = normal * .9;
        for (var i = 0; i < count; i++)
            neighbours[i] = 1 << i;
        for (var i = 0; i < count; i++)
        {
            var a = actors[i].Box;
            for (var j = i + 1; j < count; j++)
            {
                var b = actors[j].Box;
                if (Math.Abs(a.MinX + a.MaxX - b.MinX - b.MaxX) > maxX * 2d ||
                    Math.Abs(a.MinY + a.MaxY - b.MinY - b.MaxY) > maxY * 2d)
                    continue;
                neighbours[i] |= 1 << j;
                neighbours[j] |= 1 << i;
            }
        }

        var remaining = (1 << count) - 1;
        var bestMask = 0;
        var bestCount = 1;
        while (remaining != 0)
        {
            var seen = 0;
            // Runs a breadth-first search from the lowest remaining index. seen collects array
            // indices, while mask collects handle slots.
            var start = remaining & -remaining;
            var frontier = start;
            var mask = 0;
            while (frontier != 0)
            {
                seen |= frontier;
                var next = 0;
                for (var i = 0; i < count; i++)
                    if ((frontier & (1 << i)) != 0)
                    {
                        next |= neighbours[i];
                        mask |= 1 << actors[i].Handle.Slot;
                    }
                frontier = next & ~seen;
            }
            remaining &= ~seen;
            var members = Count(seen);
            // When everyone forms one connected group, there is no subgroup to favour.
            if (members == count)
                return 0;
            // The largest group of at least two wins. A tie for largest clears the result until a
            // larger group appears. Single actors never qualify.
            if (members > bestCount)
            {
                bestMask = mask;
                bestCount = members;
            }
            else if (members == bestCount)
            {
                bestMask = 0;
            }
        }
        return bestMask;
    }

    /// <summary>
    /// Takes every actor when the centre of their combined bounds shows them all. Otherwise it
    /// scores candidate centres by coverage, cohesive members, overlap with the current Mask and
    /// distance, while honouring the anchor and the preferred actor.
    /// </summary>
    internal int Select(CameraActor[] actors, int count, CameraBox room, CameraPose pose,
        double half, double aspect, CameraPose native, double dt,
        ActorHandle preferred = default(ActorHandle), int cohesive = 0)
    {
        var members = 0;
        var anchored = false;
        var left = double.PositiveInfinity;
        var right = double.NegativeInfinity;
        var bottom = left;
        var top = right;
        for (var i = 0; i < count; i++)
        {
            var actor = actors[i];
            members |= 1 << actor.Handle.Slot;
            anchored |= actor.Handle == anchor;
            left = Math.Min(left, actor.Box.MinX);
            right = Math.Max(right, actor.Box.MaxX);
            bottom = Math.Min(bottom, actor.Box.MinY);
            top = Math.Max(top, actor.Box.MaxY);
        }
        // An anchor that is no longer among the actors is dropped.
        if (!anchored)
            anchor = default(ActorHandle);
        var preferredMask = 0;
        for (var i = 0; i < count; i++) if (actors[i].Handle == preferred) { preferredMask = 1 << preferred.Slot; break; }

        var geometricX = CameraFramingGeometry.AxisTarget((left + right) * .5, left, right, half * aspect,
            room.MinX, room.MaxX, native.X);
        var geometricY = CameraFramingGeometry.AxisTarget((bottom + top) * .5, bottom, top, half,
            room.MinY, room.MaxY, native.Y);
        if (At(actors, count, geometricX, geometricY, half, aspect) == members)
        {
            pending = 0;
            pendingTime = 0d;
            Commit(members, actors, count, pose);
            return Mask;
        }

        var bestMask = 0;
        var anchoredMask = 0;
        var preferredChoice = 0;
        var bestScore = -1;
        var anchoredScore = -1;
        var preferredScore = -1;
        var bestMembers = -1;
        var anchoredMembers = -1;
        var bestDistance = double.PositiveInfinity;
        var anchoredDistance = bestDistance;
        var preferredDistance = bestDistance;
        // Each axis gets 2 × count + 1 candidates: every actor's edge placed 0.35 inside the near
        // view edge on either side, plus the current pose. That makes (2 × count + 1)² centres in
        // all.
        for (var odd = 0; odd <= count * 2; odd++)
            for (var oddY = 0; oddY <= count * 2; oddY++)
            {
                var extremeX = odd == count * 2 ? pose.X : odd % 2 == 0
                    ? actors[odd / 2].Box.MinX + half * aspect - 0.35
                    : actors[odd / 2].Box.MaxX - half * aspect + 0.35;
                var extremeY = oddY == count * 2 ? pose.Y : oddY % 2 == 0
                    ? actors[oddY / 2].Box.MinY + half - 0.35
                    : actors[oddY / 2].Box.MaxY - half + 0.35;
                var cameraX = CameraFrameRules.Center(extremeX, room.MinX, room.MaxX, half * aspect, native.X);
                var cameraY = CameraFrameRules.Center(extremeY, room.MinY, room.MaxY, half, native.Y);
                var mask = At(actors, count, cameraX, cameraY, half, aspect);
                // Coverage weighted by 9 outweighs the cohesive bonus, which is at most 8, so
                // cohesion only breaks ties in count. After that, overlap with the current Mask
                // breaks ties, then closeness to the pose.
                var score = Count(mask) * 9 + Count(mask & cohesive);
                var groupMembers = Count(mask & Mask);
                var distance = (cameraX - pose.X) * (cameraX - pose.X) + (cameraY - pose.Y) * (cameraY - pose.Y);
                if (score > bestScore || (score == bestScore && (groupMembers > bestMembers || (groupMembers == bestMembers && distance < bestDistance))))
                {
                    bestMask = mask;
                    bestScore = score;
                    bestMembers = groupMembers;
                    bestDistance = distance;
                }
                if (anchor.Session != Guid.Empty && (mask & (1 << anchor.Slot)) != 0 &&
                    (score > anchoredScore || (score == anchoredScore && (groupMembers > anchoredMembers || (groupMembers == anchoredMembers && distance < anchoredDistance)))))
                {
                    anchoredMask = mask; anchoredScore = score; anchoredMembers = groupMembers; anchoredDistance = distance;
                }
                // Tracks the best candidate that shows the preferred actor, with ties going to the
                // nearer one.
                if ((mask & preferredMask) != 0 && (score > preferredScore || (score == preferredScore && distance < preferredDistance)))
                {
                    preferredChoice = mask;
                    preferredScore = score;
                    preferredDistance = distance;
                }
            }

        var selected = anchoredMask != 0 ? anchoredMask : bestMask;
        // A higher-scoring mask without the anchor must remain best for 0.33 s when the anchored
        // framing shows one actor, or 0.75 s otherwise. A change in the best mask restarts the
        // timer.
        if (anchoredMask != 0 && bestScore > anchoredScore)
        {
            if (pending != bestMask)
            {
                pending = bestMask;
                pendingTime = 0d;
            }
            pendingTime += dt;
            if (pendingTime >= (Count(anchoredMask) == 1 ? .33 : .75)) selected = bestMask;
        }
        else
        {
            pending = 0;
            pendingTime = 0d;
            // The preferred framing wins only when it scores as well as the best, and either there
            // is no anchored framing or the best shows a single actor.
            if (preferredChoice != 0 && preferredScore == bestScore && (anchoredMask == 0 || Count(bestMask) == 1))
                selected = preferredChoice;
        }

        if (selected == 0)
        {
            // When nothing is selected, the actor whose centre is nearest the current pose is
            // framed.
            var nearest = double.PositiveInfinity;
            for (var i = 0; i < count; i++)
            {
                var box = actors[i].Box;
                var centerX = (box.MinX + box.MaxX) * .5 - pose.X;
                var centerY = (box.MinY + box.MaxY) * .5 - pose.Y;
                var distance = centerX * centerX + centerY * centerY;
                if (distance < nearest)
                {
                    nearest = distance;
                    selected = 1 << actors[i].Handle.Slot;
                }
            }
        }
        Commit(selected, actors, count, pose);
        return Mask;
    }

    private void Commit(int selected, CameraActor[] actors, int count, CameraPose pose)
    {
        if (Mask != selected)
        {
            Mask = selected;
            Changes++;
        }
        // A selected anchor is kept. Otherwise the selected actor nearest the pose becomes the
        // anchor, or there is none when no actor is selected.
        for (var i = 0; i < count; i++) if (actors[i].Handle == anchor && (selected & (1 << anchor.Slot)) != 0) return;
        var nearest = double.PositiveInfinity; anchor = default(ActorHandle);
        for (var i = 0; i < count; i++) if ((selected & (1 << actors[i].Handle.Slot)) != 0)
        {
            var box = actors[i].Box; var x = (box.MinX + box.MaxX) * .5 - pose.X; var y = (box.MinY + box.MaxY) * .5 - pose.Y; var distance = x * x + y * y;
            if (distance < nearest) { nearest = distance; anchor = actors[i].Handle; }
        }
    }

}
