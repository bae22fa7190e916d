/*
 * Builds and edits board outlines, each held as an immutable array of corners in millimetres. Edge
 * i runs from corner i to the next corner, and the last edge wraps back to the first. The
 * constructors make rectangles and L shapes. The editors cut, move and drag corners and edges,
 * returning a new array and leaving the input as it was. The queries measure area, bounds,
 * containment and the edge or corner nearest to a point. Corner and edge indices are taken modulo
 * the corner count, and EdgeNormal and DragEdge use SignedArea to find the outward side whichever
 * way the outline winds.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Conductor.Model;

namespace Conductor.Geometry;

public static class BoardShapes
{
    /// <summary>
    /// Corners run from at along +X, then up +Y, then back along X. With positive width and depth
    /// the outline winds counterclockwise, so SignedArea is positive; for example at (0,0), 10 by 5
    /// gives (0,0),(10,0),(10,5),(0,5).
    /// </summary>
    public static ImmutableArray<Point2> Rectangle(Point2 at, double widthMm, double depthMm)
    {
        return ImmutableCollectionsMarshal.AsImmutableArray(
        [
            at,
            new Point2(at.X + widthMm, at.Y),
            new Point2(at.X + widthMm, at.Y + depthMm),
            new Point2(at.X, at.Y + depthMm),
        ]);
    }

    /// <summary>
    /// Sorts the two points into minimum and maximum on each axis, so the rectangle gets
    /// non-negative width and depth and starts at its lower-left corner, whichever pair of opposite
    /// corners is passed.
    /// </summary>
    public static ImmutableArray<Point2> Between(Point2 from, Point2 to)
    {
        var left = Math.Min(from.X, to.X);
        var right = Math.Max(from.X, to.X);
        var bottom = Math.Min(from.Y, to.Y);
        var top = Math.Max(from.Y, to.Y);
        return Rectangle(new Point2(left, bottom), right - left, top - bottom);
    }

    /// <summary>
    /// Cuts a rectangular bite out of one corner of the rectangle, giving six corners. For example:
    /// at (0,0), 100 by 60, bite 30 by 20, corner 2 turns the tip (100,60) into
    /// (100,40),(70,40),(70,60), so the outline is (0,0),(100,0),(100,40),(70,40),(70,60),(0,60).
    /// </summary>
    public static ImmutableArray<Point2> Ell(Point2 at, double widthMm, double depthMm, double biteWidthMm, double biteDepthMm, int corner)
    {
        // Flooring the size at 2 keeps the clamp ranges below (1 to size minus 1) valid, since
        // Math.Clamp throws when its minimum exceeds its maximum, and it leaves material on both
        // sides of the bite.
        var width = Math.Max(widthMm, 2);
        var depth = Math.Max(depthMm, 2);
        var bite = Math.Clamp(biteWidthMm, 1, width - 1);
        var notch = Math.Clamp(biteDepthMm, 1, depth - 1);
        var rect = Rectangle(at, width, depth);
        // Wraps any corner number into 0..3, so -1 picks corner 3 and 5 picks corner 1.
        var chosen = (corner % rect.Length + rect.Length) % rect.Length;
        var outline = ImmutableArray.CreateBuilder<Point2>(rect.Length + 2);
        for (var index = 0; index < rect.Length; index++)
        {
            if (index != chosen)
            {
                outline.Add(rect[index]);
                continue;
            }

            // The corner becomes a notch: two cut points along its neighbouring edges, joined
            // by the inner corner that sits opposite the old tip.
            var tip = rect[index];
            // The bite width is used along whichever neighbouring edge runs mostly along X, and
            // the bite depth along the one that runs mostly along Y, so both keep the same meaning
            // at whichever corner is chosen.
            var alongPrevious = Horizontal(tip, rect[(index + rect.Length - 1) % rect.Length]) ? bite : notch;
            var alongNext = Horizontal(tip, rect[(index + 1) % rect.Length]) ? bite : notch;
            // The 0.999 cap lets a cut reach almost the whole edge, where CutCorner holds cuts to
            // 0.49.
            var cutPrevious = Towards(tip, rect[(index + rect.Length - 1) % rect.Length], alongPrevious, 0.999);
            var cutNext = Towards(tip, rect[(index + 1) % rect.Length], alongNext, 0.999);
            outline.Add(cutPrevious);
            // The inner corner is the tip moved by both cut offsets, which is cutPrevious plus
            // cutNext minus tip.
            outline.Add(new Point2(cutPrevious.X + cutNext.X - tip.X, cutPrevious.Y + cutNext.Y - tip.Y));
            outline.Add(cutNext);
        }

        return outline.ToImmutable();
    }

    /// <summary>
    /// Ties, including a zero-length pair, count as horizontal.
    /// </summary>
    private static bool Horizontal(Point2 a, Point2 b) => Math.Abs(b.X - a.X) >= Math.Abs(b.Y - a.Y);

    /// <summary>
    /// Chamfers one corner by replacing it with two points, each cutMm back along a neighbouring
    /// edge. They are added in previous-then-next order so the winding is kept. For example, on the
    /// square (0,0),(10,0),(10,10),(0,10), corner 0 with cut 3 gives (0,3),(3,0), and a cut of 8 is
    /// held to 4.9 by Towards.
    /// </summary>
    public static ImmutableArray<Point2> CutCorner(ImmutableArray<Point2> outline, int corner, double cutMm)
    {
        // With fewer than three corners there is no polygon to chamfer, and a non-positive cut
        // does nothing, so the outline comes back unchanged.
        if (outline.Length < 3 || cutMm <= 0)
        {
            return outline;
        }

        var index = (corner % outline.Length + outline.Length) % outline.Length;
        var tip = outline[index];
        var previous = outline[(index + outline.Length - 1) % outline.Length];
        var next = outline[(index + 1) % outline.Length];

        var cutPrevious = Towards(tip, previous, cutMm);
        var cutNext = Towards(tip, next, cutMm);

        var result = ImmutableArray.CreateBuilder<Point2>(outline.Length + 1);
        for (var i = 0; i < outline.Length; i++)
        {
            if (i != index)
            {
                result.Add(outline[i]);
                continue;
            }

            result.Add(cutPrevious);
            result.Add(cutNext);
        }

        return result.ToImmutable();
    }

    /// <summary>
    /// Steps from from towards to by distanceMm, but never past maxFraction of the segment. The
    /// default of 0.49 keeps cuts made at both ends of one edge from crossing. A zero-length
    /// segment returns from.
    /// </summary>
    private static Point2 Towards(Point2 from, Point2 to, double distanceMm, double maxFraction = 0.49)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0)
        {
            return from;
        }

        var fraction = Math.Min(distanceMm, length * maxFraction) / length;
        return new Point2(from.X + dx * fraction, from.Y + dy * fraction);
    }

    /// <summary>
    /// Replaces one corner, chosen by wrapped index. An empty outline is returned as it is.
    /// </summary>
    public static ImmutableArray<Point2> MoveCorner(ImmutableArray<Point2> outline, int corner, Point2 to)
    {
        if (outline.Length == 0)
        {
            return outline;
        }

        var index = (corner % outline.Length + outline.Length) % outline.Length;
        return outline.SetItem(index, to);
    }

    // Slides an edge perpendicular to itself: both of its ends move by the same vector. The
    // normal is taken from the board, so building outwards and inwards read the same.
    public static ImmutableArray<Point2> DragEdge(ImmutableArray<Point2> outline, int edge, double byMm)
    {
        // A positive byMm pushes the edge outward and a negative one pulls it inward. The two
        // neighbouring edges stay attached and stretch or shrink to follow.
        if (outline.Length < 3 || byMm == 0)
        {
            return outline;
        }

        var index = (edge % outline.Length + outline.Length) % outline.Length;
        var far = (index + 1) % outline.Length;
        var normal = EdgeNormal(outline, index);
        var delta = new Point2(normal.X * byMm, normal.Y * byMm);
        return outline.SetItem(index, outline[index].Plus(delta)).SetItem(far, outline[far].Plus(delta));
    }

    /// <summary>
    /// Returns the unit normal of an edge, pointing outward. For example, on the square
    /// (0,0),(10,0),(10,10),(0,10) the signed area is +100, and edge 0 with dx 10 and dy 0 gives
    /// (0,-1), away from the square. Fewer than two corners or a zero-length edge gives (0,0),
    /// which makes DragEdge leave the outline unchanged.
    /// </summary>
    public static Point2 EdgeNormal(ImmutableArray<Point2> outline, int edge)
    {
        if (outline.Length < 2)
        {
            return new Point2(0, 0);
        }

        var index = (edge % outline.Length + outline.Length) % outline.Length;
        var from = outline[index];
        var to = outline[(index + 1) % outline.Length];
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0)
        {
            return new Point2(0, 0);
        }

        // Whichever way the outline winds, "outwards" means away from the rest of it.
        var outward = SignedArea(outline) >= 0 ? 1.0 : -1.0;
        return new Point2(dy / length * outward, -dx / length * outward);
    }

    /// <summary>
    /// Uses the shoelace sum over every edge, the closing edge included. The result is positive for
    /// counterclockwise corners with Y up, negative for clockwise, and 0 for an empty outline.
    /// </summary>
    public static double SignedArea(ImmutableArray<Point2> outline)
    {
        double area = 0;
        for (var i = 0; i < outline.Length; i++)
        {
            var a = outline[i];
            var b = outline[(i + 1) % outline.Length];
            area += a.X * b.Y - b.X * a.Y;
        }

        return area / 2;
    }

    public static double AreaMm2(ImmutableArray<Point2> outline) => Math.Abs(SignedArea(outline));

    /// <summary>
    /// An empty outline reports the origin as both its minimum and its maximum.
    /// </summary>
    public static (Point2 Min, Point2 Max) Bounds(ImmutableArray<Point2> outline)
    {
        if (outline.Length == 0)
        {
            return (Point2.Origin, Point2.Origin);
        }

        var minX = outline[0].X;
        var maxX = outline[0].X;
        var minY = outline[0].Y;
        var maxY = outline[0].Y;
        foreach (var point in outline)
        {
            minX = Math.Min(minX, point.X);
            maxX = Math.Max(maxX, point.X);
            minY = Math.Min(minY, point.Y);
            maxY = Math.Max(maxY, point.Y);
        }

        return (new Point2(minX, minY), new Point2(maxX, maxY));
    }

    /// <summary>
    /// Even-odd ray test: it counts the edges that straddle the point's Y and cross a ray running
    /// to its right, and an odd count means inside. The division is reached only when the edge's
    /// two ends lie on opposite sides of that Y, so its denominator is never zero. An empty outline
    /// gives false.
    /// </summary>
    public static bool Contains(ImmutableArray<Point2> outline, Point2 point)
    {
        var inside = false;
        for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
        {
            var a = outline[i];
            var b = outline[j];
            if (a.Y > point.Y != b.Y > point.Y && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Gives the smallest distance from the point to any edge, the closing edge included. An empty
    /// outline gives double.MaxValue.
    /// </summary>
    public static double DistanceToEdge(ImmutableArray<Point2> outline, Point2 point)
    {
        var best = double.MaxValue;
        for (var i = 0; i < outline.Length; i++)
        {
            var a = outline[i];
            var b = outline[(i + 1) % outline.Length];
            var (closest, _) = Polyline.ClosestOnSegment(a, b, point);
            best = Math.Min(best, closest.DistanceTo(point));
        }

        return best;
    }

    /// <summary>
    /// An empty outline gives -1 and double.MaxValue. On a tie the lower edge index wins, because
    /// only a strictly smaller distance replaces the best.
    /// </summary>
    public static (int Edge, double Distance) NearestEdge(ImmutableArray<Point2> outline, Point2 point)
    {
        var bestEdge = -1;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < outline.Length; i++)
        {
            var a = outline[i];
            var b = outline[(i + 1) % outline.Length];
            var (closest, _) = Polyline.ClosestOnSegment(a, b, point);
            var distance = closest.DistanceTo(point);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestEdge = i;
            }
        }

        return (bestEdge, bestDistance);
    }

    /// <summary>
    /// Uses the same tie rule as NearestEdge, so the first closest corner wins. An empty outline
    /// gives -1.
    /// </summary>
    public static (int Corner, double Distance) NearestCorner(ImmutableArray<Point2> outline, Point2 point)
    {
        var best = -1;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < outline.Length; i++)
        {
            var distance = outline[i].DistanceTo(point);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return (best, bestDistance);
    }

    /// <summary>
    /// Returns the length from corner edge to the next corner, wrapping at the end. It is 0 below
    /// two corners.
    /// </summary>
    public static double EdgeLengthMm(ImmutableArray<Point2> outline, int edge)
    {
        if (outline.Length < 2)
        {
            return 0;
        }

        var index = (edge % outline.Length + outline.Length) % outline.Length;
        return outline[index].DistanceTo(outline[(index + 1) % outline.Length]);
    }
}
