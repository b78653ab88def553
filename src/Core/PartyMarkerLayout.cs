/*
 * Places up to eight marker rectangles per frame inside the viewport, inset by 12 on each side,
 * avoiding up to four reserved rectangles and each other. Begin resets the frame and Reserve adds
 * obstacles. Place builds a grid from the preferred position, the area edges and positions just
 * beside every existing rectangle. It keeps the nearest grid cell that nothing blocks.
 */
namespace Cyrorix.Silksong.Core;

internal sealed class PartyMarkerLayout
{
    private readonly MenuBounds[] placed = new MenuBounds[8];
    private readonly MenuBounds[] reserved = new MenuBounds[4];
    private readonly double[] xs = new double[32];
    private readonly double[] ys = new double[32];
    private int count;
    private int obstacles;
    private MenuBounds area;

    internal void Begin(MenuBounds viewport)
    {
        count = obstacles = 0;
        // A viewport that is invalid, or 40 or less in either dimension, leaves the area at its
        // default value.
        area = !viewport.Valid || !(viewport.Width > 40.0) || !(viewport.Height > 40.0)
            ? default
            : new MenuBounds(viewport.X + 12.0, viewport.Y + 12.0, viewport.Width - 24.0, viewport.Height - 24.0);
    }

    internal void Reserve(MenuBounds bounds)
    {
        // Obstacles beyond four are ignored.
        if (bounds.Valid && obstacles < reserved.Length) reserved[obstacles++] = bounds;
    }

    /// <summary>
    /// The point (x, y) anchors the marker's bottom centre. In edge mode the marker is pushed from
    /// the area centre along the direction to the point until it touches the boundary; pointing
    /// straight right, it sits flush with the right side at the centre height. On a side edge,
    /// horizontal offsets cost four times as much, so the marker slides along the edge rather than
    /// away from it.
    /// </summary>
    internal bool Place(double x, double y, double width, double height, bool edge, out MenuBounds result,
        out double dx, out double dy)
    {
        result = default;
        dx = dy = 0.0;
        if (!area.Valid || count >= 8 || !PartyMath.Finite(x) || !PartyMath.Finite(y) ||
            !PartyMath.Finite(width) || !PartyMath.Finite(height) || width <= 0.0 || height <= 0.0 ||
            width > area.Width || height > area.Height) return false;
        var maxX = area.X + area.Width - width;
        var maxY = area.Y + area.Height - height;
        var left = PartyMath.Clamp(x - width * 0.5, area.X, maxX);
        var top = PartyMath.Clamp(y - height, area.Y, maxY);
        var onSide = true;
        if (edge)
        {
            dx = x - area.CenterX;
            dy = y - area.CenterY;
            var length = System.Math.Sqrt(dx * dx + dy * dy);
            if (!PartyMath.Finite(length) || length < 0.001) return false;
            dx /= length;
            dy /= length;
            var reachX = System.Math.Abs(dx) < 1e-9 ? double.MaxValue : (area.Width - width) * 0.5 / System.Math.Abs(dx);
            var reachY = System.Math.Abs(dy) < 1e-9 ? double.MaxValue : (area.Height - height) * 0.5 / System.Math.Abs(dy);
            var reach = System.Math.Min(reachX, reachY);
            left = area.CenterX + dx * reach - width * 0.5;
            top = area.CenterY + dy * reach - height * 0.5;
            onSide = reachX < reachY;
        }
        var columns = 0;
        var rows = 0;
        Add(xs, ref columns, left, area.X, maxX);
        Add(ys, ref rows, top, area.Y, maxY);
        Add(xs, ref columns, area.X, area.X, maxX);
        Add(xs, ref columns, maxX, area.X, maxX);
        Add(ys, ref rows, area.Y, area.Y, maxY);
        Add(ys, ref rows, maxY, area.Y, maxY);
        for (var i = 0; i < obstacles + count; i++)
        {
            var other = i < obstacles ? reserved[i] : placed[i - obstacles];
            // The 4-unit gap clears the 3-unit overlap margin in Intersects, so neighbouring
            // candidates are not rejected.
            Add(xs, ref columns, other.X - width - 4.0, area.X, maxX);
            Add(xs, ref columns, other.X + other.Width + 4.0, area.X, maxX);
            Add(ys, ref rows, other.Y - height - 4.0, area.Y, maxY);
            Add(ys, ref rows, other.Y + other.Height + 4.0, area.Y, maxY);
        }
        var best = double.MaxValue;
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                var offsetX = xs[column] - left;
                var offsetY = ys[row] - top;
                var score = offsetX * offsetX * (edge && onSide ? 4 : 1) + offsetY * offsetY * (edge && !onSide ? 4 : 1);
                if (score >= best) continue;
                var candidate = new MenuBounds(xs[column], ys[row], width, height);
                if (Blocked(candidate)) continue;
                best = score;
                result = candidate;
            }
        }
        // No unblocked cell was found, so nothing is recorded and result stays default.
        if (best == double.MaxValue) return false;
        placed[count++] = result;
        return true;
    }

    private static void Add(double[] values, ref int count, double value, double min, double max)
    {
        // Values out of range by more than 0.001 are dropped and near-duplicates merge. At most 3
        // + 2 × 12 = 27 values arrive, within the 32 slots.
        if (value < min - 0.001 || value > max + 0.001) return;
        value = PartyMath.Clamp(value, min, max);
        for (var i = 0; i < count; i++)
            if (System.Math.Abs(values[i] - value) < 0.001) return;
        if (count < values.Length) values[count++] = value;
    }

    private bool Blocked(MenuBounds candidate)
    {
        for (var i = 0; i < count; i++)
            if (Intersects(candidate, placed[i])) return true;
        for (var i = 0; i < obstacles; i++)
            if (Intersects(candidate, reserved[i])) return true;
        return false;
    }

    /// <summary>
    /// Rectangles closer than 3 units count as overlapping.
    /// </summary>
    internal static bool Intersects(MenuBounds a, MenuBounds b) =>
        a.X < b.X + b.Width + 3.0 && b.X < a.X + a.Width + 3.0 &&
        a.Y < b.Y + b.Height + 3.0 && b.Y < a.Y + a.Height + 3.0;
}
