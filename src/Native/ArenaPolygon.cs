/*
 * Builds a world-space outline from one or more point paths and tests whether a body's box lies
 * inside it. Create moves each path by the offset and matrix. It rejects non-finite, degenerate,
 * folded, zero-area or self-touching contours and any touch between contours, and it returns null
 * instead of throwing. The kept edges serve an even-odd crossing test for points and a slab test
 * against the widened box, and Min and Max bound their start points. Nothing changes after
 * construction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native {
// Snapshot a validated PolygonCollider2D in world space. No tile
// rectangles are synthesized.
internal sealed class ArenaPolygon {
    internal const int MaxPaths = 32;
    /// <summary>
    /// Limits the total point count over all paths, checked as a running sum before any edge is
    /// built.
    /// </summary>
    internal const int MaxPoints = 1024;
    private readonly struct Edge {
        internal readonly Vector2 A, B;
        /// <summary>
        /// Path, Index and Count let the crossing pass skip pairs of edges in one contour that
        /// share a vertex.
        /// </summary>
        internal readonly int Path, Index, Count;
        internal Edge(Vector2 a, Vector2 b, int path, int index, int count) { A = a; B = b; Path = path; Index = index; Count = count; }
    }
    internal readonly Vector2 Min, Max;
    private readonly Edge[] edges;
    private ArenaPolygon(Edge[] edges) {
        // Create builds this only after every path passes with at least three edges, so edges[0]
        // exists; each edge's B is the next edge's A, so the A points cover every vertex.
        this.edges = edges; Min = Max = edges[0].A;
        foreach (Edge edge in edges) { Min = Vector2.Min(Min, edge.A); Max = Vector2.Max(Max, edge.A); }
    }
    private static bool Finite(Vector2 p) { return PartyMath.Finite(p.x) && PartyMath.Finite(p.y); }
    internal static ArenaPolygon Create(Matrix4x4 world, Vector2 offset, Vector2[][] paths) {
        // Determinant of the matrix's 2D linear part; a value near zero would flatten the outline,
        // so it is rejected.
        double det = (double)world.m00 * world.m11 - (double)world.m01 * world.m10;
        if (!Finite(offset) || !PartyMath.Finite(det) || Math.Abs(det) < 1e-5 || paths == null || paths.Length == 0 || paths.Length > MaxPaths) return null;
        int n = 0;
        for (int i = 0; i < paths.Length; i++) {
            // For example, two paths of 600 points fail on the second, because 600 is more than
            // 1024 minus 600.
            if (paths[i] == null || paths[i].Length < 3 || paths[i].Length > MaxPoints - n) return null;
            n += paths[i].Length;
        }
        List<Edge> edges = new List<Edge>(n);
        for (int pi = 0; pi < paths.Length; pi++) {
            Vector2[] path = paths[pi];
            int count = path.Length;
            // A path that repeats its first point at the end is already closed, so the repeat is
            // dropped; four points with the last equal to the first leave three.
            if (path[0].Equals(path[count - 1])) count--;
            if (count < 3) return null;
            Vector2[] world2 = new Vector2[count];
            for (int i = 0; i < count; i++) {
                if (!Finite(path[i])) return null;
                // The offset is applied in local space before the matrix, and z is checked but
                // dropped when stored as a Vector2.
                Vector3 p = world.MultiplyPoint3x4((Vector3)(path[i] + offset));
                if (!PartyMath.Finite(p.x) || !PartyMath.Finite(p.y) || !PartyMath.Finite(p.z)) return null;
                world2[i] = p;
            }
            double area = 0;
            for (int i = 0; i < count; i++) {
                Vector2 a = world2[i], b = world2[(i + 1) % count], c = world2[(i + 2) % count];
                double dx = (double)b.x - a.x, dy = (double)b.y - a.y;
                // Zero-length edges are rejected.
                if (dx * dx + dy * dy < 1e-12) return null;
                // Consecutive collinear edges that point in opposite directions fold the path back
                // on itself and are rejected; collinear edges that continue the same way are kept.
                if (Math.Abs(Cross(a, b, c)) < 1e-9 && dx * ((double)c.x - b.x) + dy * ((double)c.y - b.y) < 0) return null;
                // Shoelace sum taken relative to the first vertex, giving twice the signed area; a
                // near-zero total rejects the contour.
                area += ((double)a.x - world2[0].x) * ((double)b.y - world2[0].y) - ((double)b.x - world2[0].x) * ((double)a.y - world2[0].y);
                edges.Add(new Edge(a, b, pi, i, count));
            }
            if (Math.Abs(area) < 1e-8) return null;
        }
        for (int i = 0; i < edges.Count; i++)
            for (int j = i + 1; j < edges.Count; j++) {
                Edge a = edges[i], b = edges[j];
                // Edges are added in order, so the next edge or the first and last edges of one
                // contour share a vertex and would always count as touching.
                if (a.Path == b.Path && (b.Index == a.Index + 1 || (a.Index == 0 && b.Index == a.Count - 1))) continue;
                // Every other pair, including edges of different contours, must neither cross nor
                // touch; the pass is quadratic but bounded by MaxPoints edges.
                if (Intersects(a.A, a.B, b.A, b.B)) return null;
            }
        return new ArenaPolygon(edges.ToArray());
    }

    // Require the body rectangle's center and corners strictly inside
    // all contours and fail on any touch between an edge and the
    // rectangle widened by a small clearance. This is a margin plus
    // endpoint checks, not swept CCD.
    internal bool Contains(Vector3 root, Vector2 shape, Vector2 offset, Func<Vector2, bool> filled) {
        if (!PartyMath.Finite(root.x) || !PartyMath.Finite(root.y) || !PartyMath.Finite(root.z) ||
            !Finite(shape) || !Finite(offset) || shape.x <= 0 || shape.y <= 0 || filled == null) return false;
        double cx = (double)root.x + offset.x, cy = (double)root.y + offset.y;
        double left = cx - shape.x * 0.5, right = cx + shape.x * 0.5, bottom = cy - shape.y * 0.5, top = cy + shape.y * 0.5;
        // Even-odd rule: a point inside a contour nested within another counts as outside.
        if (!InsideContours(cx, cy) || !InsideContours(left, bottom) || !InsideContours(right, bottom) || !InsideContours(left, top) || !InsideContours(right, top)) return false;

        // Widens the box on every side, so an edge 0.03 units away from the box still counts as
        // touching.
        const double shoveClearance = 0.04;
        for (int i = 0; i < edges.Length; i++)
            if (TouchesBox(edges[i].A, edges[i].B, left - shoveClearance, right + shoveClearance, bottom - shoveClearance, top + shoveClearance)) return false;
        // The caller's filled test gets the same five points, converted to float, and runs only
        // after the geometric checks pass.
        return filled(new Vector2((float)cx, (float)cy)) && filled(new Vector2((float)left, (float)bottom)) && filled(new Vector2((float)right, (float)bottom)) &&
            filled(new Vector2((float)left, (float)top)) && filled(new Vector2((float)right, (float)top));
    }
    private bool InsideContours(double x, double y) {
        bool inside = false;
        for (int i = 0; i < edges.Length; i++) {
            Edge e = edges[i];
            // Casts a ray toward +x and flips on each crossing edge; the half-open y test skips
            // horizontal edges, so the division never has a zero denominator.
            if ((e.A.y > y) != (e.B.y > y) && x < e.A.x + (y - e.A.y) * ((double)e.B.x - e.A.x) / ((double)e.B.y - e.A.y)) inside = !inside;
        }
        return inside;
    }

    // The box is closed: equality counts as a touch.
    private static bool TouchesBox(Vector2 a, Vector2 b, double left, double right, double bottom, double top) {
        // Clips the segment's parameter range 0..1 against the x and then y slabs; a range that
        // stays non-empty means the segment reaches the box.
        double entry = 0, exit = 1;
        return Slab(a.x, (double)b.x - a.x, left, right, ref entry, ref exit) && Slab(a.y, (double)b.y - a.y, bottom, top, ref entry, ref exit);
    }
    private static bool Slab(double origin, double direction, double min, double max, ref double entry, ref double exit) {
        // A segment parallel to this axis touches only if its coordinate lies within the slab,
        // bounds included.
        if (direction == 0) return origin >= min && origin <= max;
        double first = (min - origin) / direction, second = (max - origin) / direction;
        if (first > second) { double swap = first; first = second; second = swap; }
        entry = Math.Max(entry, first); exit = Math.Min(exit, second);
        return entry <= exit;
    }
    private static double Cross(Vector2 a, Vector2 b, Vector2 c) { return ((double)b.x - a.x) * ((double)c.y - a.y) - ((double)b.y - a.y) * ((double)c.x - a.x); }
    private static bool On(Vector2 a, Vector2 b, Vector2 p) {
        return Math.Abs(Cross(a, b, p)) < 1e-9 && p.x >= Math.Min(a.x, b.x) && p.x <= Math.Max(a.x, b.x) && p.y >= Math.Min(a.y, b.y) && p.y <= Math.Max(a.y, b.y);
    }
    private static bool Intersects(Vector2 a, Vector2 b, Vector2 c, Vector2 d) {
        // Strict sign changes on both sides mean a proper crossing, and any endpoint lying on the
        // other segment counts as a touch.
        double c1 = Cross(a, b, c), c2 = Cross(a, b, d), c3 = Cross(c, d, a), c4 = Cross(c, d, b);
        return ((c1 > 0 && c2 < 0) || (c1 < 0 && c2 > 0)) && ((c3 > 0 && c4 < 0) || (c3 < 0 && c4 > 0)) ||
            On(a, b, c) || On(a, b, d) || On(c, d, a) || On(c, d, b);
    }
}
}
