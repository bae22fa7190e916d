/*
 * Finds how far to shift one board outline so that one of its edges lies along an edge of another
 * board. Offer tries every edge of the moving outline against every edge of every other outline.
 * Against accepts a pair only when the edges are near-parallel or near-antiparallel, the gap at
 * the moving edge's midpoint is within tolerance, and they share at least MinimumOverlapMm along
 * the fixed edge. It then returns a translation along the fixed edge's normal. Flush reuses
 * Against with a tight tolerance to test whether two edges already abut.
 */
using System.Collections.Immutable;
using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>
/// Delta is the translation to apply to the moving outline. OverlapMm is the shared length,
/// measured along the fixed edge.
/// </summary>
public readonly record struct BoardSnapResult(Point2 Delta, int MovingEdge, BoardEdge FixedEdge, double OverlapMm);

public static class BoardSnap
{
    /// <summary>
    /// Largest gap, in millimetres, that a snap will close.
    /// </summary>
    public const double DefaultToleranceMm = 25;

    /// <summary>
    /// Edge pairs that share less length than this along the fixed edge are never offered.
    /// </summary>
    public const double MinimumOverlapMm = 40;

    private const double AngleToleranceRadians = 0.06981317007977318;

    /// <summary>
    /// Returns null when the moving outline has fewer than three corners, when there are no other
    /// boards, or when no edge pair qualifies. Zero-length moving edges and other outlines with
    /// fewer than three corners are skipped.
    /// </summary>
    public static BoardSnapResult? Offer(ImmutableArray<Point2> moving, IReadOnlyList<(BoardId Board, ImmutableArray<Point2> Outline)> others, double toleranceMm = DefaultToleranceMm)
    {
        ArgumentNullException.ThrowIfNull(others);
        if (moving.Length < 3 || others.Count == 0)
        {
            return null;
        }

        BoardSnapResult? best = null;
        for (var movingEdge = 0; movingEdge < moving.Length; movingEdge++)
        {
            var (from, to) = Edge(moving, movingEdge);
            if (from.DistanceTo(to) <= 0)
            {
                continue;
            }

            foreach (var (board, outline) in others)
            {
                if (outline.Length < 3)
                {
                    continue;
                }

                for (var fixedEdge = 0; fixedEdge < outline.Length; fixedEdge++)
                {
                    var candidate = Against(moving, movingEdge, from, to, outline, fixedEdge, board, toleranceMm);
                    if (candidate is null)
                    {
                        continue;
                    }

                    // More parallel overlap wins; at near-equal overlap the smaller correction wins,
                    // so the board moves as little as it has to to make the pairing.
                    if (best is { } held)
                    {
                        // For example, if the held result has 60 mm of overlap, a candidate with
                        // 62 wins outright. A candidate with 60.5 or 59.5 wins only with a shorter
                        // delta, and one with 58 is skipped.
                        var overlap = candidate.Value.OverlapMm - held.OverlapMm;
                        if (overlap <= 1 && !(Math.Abs(overlap) <= 1 && Length(candidate.Value.Delta) < Length(held.Delta)))
                        {
                            continue;
                        }
                    }

                    best = candidate.Value;
                }
            }
        }

        return best;
    }

    private static BoardSnapResult? Against(ImmutableArray<Point2> moving, int movingEdge, Point2 from, Point2 to, ImmutableArray<Point2> outline, int fixedEdge, BoardId fixedBoard, double toleranceMm)
    {
        var (a, b) = Edge(outline, fixedEdge);
        var fixedLength = a.DistanceTo(b);
        if (fixedLength <= 0)
        {
            return null;
        }

        // Antiparallel counts as parallel: the two lines are what abut, whichever way round.
        var movingHeading = Heading(from, to);
        var fixedHeading = Heading(a, b);
        var turn = Placement.AngleBetween(movingHeading, fixedHeading);
        // The turn must lie within AngleToleranceRadians of either 0 or pi.
        if (turn > AngleToleranceRadians && Math.Abs(turn - Math.PI) > AngleToleranceRadians)
        {
            return null;
        }

        // The correction closes the gap between the moving edge and the other line. It is
        // taken along the other board's normal, so it pulls the edges together rather than
        // twisting either board round.
        var along = (b.X - a.X) / fixedLength;
        var across = (b.Y - a.Y) / fixedLength;
        var normalX = -across;
        var normalY = along;
        // These are the signed distances of both moving endpoints from the fixed line, along its
        // left-hand normal. Averaging them measures the gap at the moving edge's midpoint, which
        // absorbs the small tilt allowed above.
        var gapFrom = (from.X - a.X) * normalX + (from.Y - a.Y) * normalY;
        var gapTo = (to.X - a.X) * normalX + (to.Y - a.Y) * normalY;
        var gap = (gapFrom + gapTo) / 2;
        if (Math.Abs(gap) > toleranceMm)
        {
            return null;
        }

        // Projects the moving endpoints onto the fixed edge as distances from a, then clips that
        // interval to 0..fixedLength. For example, with fixed (0,0) to (100,0) and moving (20,5)
        // to (80,5), the gap is 5, the overlap is min(80,100) minus max(20,0) = 60, and the delta
        // is (0,-5).
        var fromAlong = (from.X - a.X) * along + (from.Y - a.Y) * across;
        var toAlong = (to.X - a.X) * along + (to.Y - a.Y) * across;
        var overlap = Math.Min(Math.Max(fromAlong, toAlong), fixedLength) - Math.Max(Math.Min(fromAlong, toAlong), 0);
        if (overlap < MinimumOverlapMm)
        {
            return null;
        }

        // The delta is minus the gap times the unit normal, so its length equals the absolute gap.
        return new BoardSnapResult(new Point2(-normalX * gap, -normalY * gap), movingEdge, new BoardEdge(fixedBoard, fixedEdge), overlap);
    }

    /// <summary>
    /// Returns true when edge edgeA of a lies on edge edgeB of b within toleranceMm, under the same
    /// angle and overlap rules as Offer. BoardId.None fills the board slot that goes unused here.
    /// The delta's length equals the gap, so the length check passes whenever Against returns a
    /// result.
    /// </summary>
    public static bool Flush(ImmutableArray<Point2> a, int edgeA, ImmutableArray<Point2> b, int edgeB, double toleranceMm = 1)
    {
        if (a.Length < 3 || b.Length < 3)
        {
            return false;
        }

        var (from, to) = Edge(a, edgeA);
        return Against(a, edgeA, from, to, b, edgeB, BoardId.None, toleranceMm) is { } snapped && Length(snapped.Delta) <= toleranceMm;
    }

    /// <summary>
    /// Wraps the index and returns that edge's two corners, the closing edge included.
    /// </summary>
    private static (Point2 From, Point2 To) Edge(ImmutableArray<Point2> outline, int index)
    {
        var cycle = (index % outline.Length + outline.Length) % outline.Length;
        return (outline[cycle], outline[(cycle + 1) % outline.Length]);
    }

    private static double Heading(Point2 from, Point2 to) => Math.Atan2(to.Y - from.Y, to.X - from.X);

    private static double Length(Point2 delta) => Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
}
