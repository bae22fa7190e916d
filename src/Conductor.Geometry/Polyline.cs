namespace Conductor.Geometry;

using Conductor.Model;

/// <summary>
/// 2-D geometry helpers for the layout plan: world-space polylines with a known start
/// and an arc-length parameter.
/// </summary>
public static class Polyline
{
    /// <summary>Total arc-length of a polyline, in world millimetres.</summary>
    public static double Length(IReadOnlyList<Point2> points)
    {
        ArgumentNullException.ThrowIfNull(points);

        var total = 0.0;
        for (var i = 1; i < points.Count; i++)
        {
            total += points[i - 1].DistanceTo(points[i]);
        }

        return total;
    }

    /// <summary>
    /// Geometric distance from a point to the polyline, in world millimetres.
    ///
    /// Working to the nearest segment rather than the nearest vertex is the difference
    /// between a 1 m straight being tappable in the middle and only at its two ends - a
    /// long straight has sparse vertices and wide gaps.
    /// </summary>
    public static double DistanceTo(IReadOnlyList<Point2> points, Point2 from)
    {
        ArgumentNullException.ThrowIfNull(points);

        if (points.Count == 0)
        {
            // An empty polyline reports the largest distance, so it loses to any real one.
            return double.MaxValue;
        }

        if (points.Count == 1)
        {
            return points[0].DistanceTo(from);
        }

        var best = double.MaxValue;
        for (var i = 1; i < points.Count; i++)
        {
            var (closest, _) = ClosestOnSegment(points[i - 1], points[i], from);
            var distance = closest.DistanceTo(from);
            if (distance < best)
            {
                best = distance;
            }
        }

        return best;
    }

    /// <summary>The point on segment a–b nearest to p, and how far along the segment from a it lies.</summary>
    public static (Point2 point, double t) ClosestOnSegment(Point2 a, Point2 b, Point2 p)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        // A zero-length segment has no direction, so its start is the answer and there is no
        // division by zero.
        if (lengthSquared <= 0)
        {
            return (a, 0);
        }

        // The projection is clamped to the segment. The second value is a length in millimetres
        // from a, not the fraction: a=(0,0), b=(10,0), p=(4,3) gives (4,0) and 4.
        var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1);
        return (new Point2(a.X + dx * t, a.Y + dy * t), t * Math.Sqrt(lengthSquared));
    }

    /// <summary>
    /// Point on the polyline at arc-length distance, measured from the start (when
    /// not reversed) or the end (when reversed). Out-of-range distances are clamped
    /// to the nearest endpoint and the tangent reflects that endpoint's segment.
    ///
    /// Returns the world position and the segment's heading angle (radians). For a
    /// reversed walk the angle is the carriage's actual direction of travel - the
    /// same physical track points the other way.
    /// </summary>
    public static (Point2 point, double angleRadians) PointAt(
        IReadOnlyList<Point2> points, bool reversed, double distanceMm)
    {
        ArgumentNullException.ThrowIfNull(points);

        if (points.Count == 0)
        {
            return (Point2.Origin, 0);
        }

        if (points.Count == 1)
        {
            return (points[0], 0);
        }

        // Negative distances are treated as 0, which is the start of the walk.
        var remaining = Math.Max(0, distanceMm);
        var last = points.Count - 1;

        for (var i = 0; i < last; i++)
        {
            var a = reversed ? points[last - i] : points[i];
            var b = reversed ? points[last - i - 1] : points[i + 1];
            var segmentLength = a.DistanceTo(b);

            // Zero-length segments are skipped to avoid dividing by zero and reporting a
            // meaningless heading.
            if (segmentLength <= 0)
            {
                continue;
            }

            // A distance landing exactly on a vertex is resolved on the earlier segment and takes
            // that segment's heading.
            if (remaining <= segmentLength)
            {
                var t = remaining / segmentLength;
                return (new Point2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t), Math.Atan2(b.Y - a.Y, b.X - a.X));
            }

            remaining -= segmentLength;
        }

        // Past the end, the last point is returned with the heading of the final segment in walk
        // order.
        var penultimate = reversed ? points[1] : points[last - 1];
        var end = reversed ? points[0] : points[last];
        return (end, Math.Atan2(end.Y - penultimate.Y, end.X - penultimate.X));
    }
}
