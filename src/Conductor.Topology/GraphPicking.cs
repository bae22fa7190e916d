using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.Topology;

/// <summary>The result of a graph pick — where on the connection graph a world point lands.</summary>
public readonly record struct GraphPick(
    EdgeId Edge,
    double DistanceAlongMm,
    Point2 Position,
    double DistanceFromMm);

/// <summary>
/// Pack a world point onto the nearest road segment of a <see cref="TrackGraph"/>.
///
/// This walks the graph's edges directly and reads positions straight off each followed span
/// (no separate frame lookup, no re-derivation).
/// </summary>
public static class GraphPicking
{
    /// <summary>
    /// Nearest road-segment pick across every edge in <paramref name="graph"/>. Returns
    /// <see langword="null"/> when no straight step lies within <paramref name="maxDistanceMm"/>.
    /// </summary>
    public static GraphPick? Nearest(
        TrackGraph graph,
        Point2 world,
        double maxDistanceMm = double.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(graph);

        // While bestDistance is MaxValue no segment has been measured, and the final check then
        // returns null.
        var best = default(GraphPick);
        var bestDistance = double.MaxValue;

        foreach (GraphEdge edge in graph.Edges)
        {
            foreach (RoadSpan span in edge.Spans)
            {
                PieceGeometry? piece = graph.Geometry.Find(span.Road.Piece);
                if (piece is null)
                {
                    continue;
                }

                // A road with fewer than two points has no segment and is skipped.
                Point2[] road = piece.Roads[span.Road.Road];
                double walked = 0;
                for (var step = 1; step < road.Length; step++)
                {
                    // Reversed spans are walked back to front so that walked grows in the edge's
                    // direction. For a four-point road, step 1 goes from road[3] to road[2] and
                    // step 3 from road[1] to road[0].
                    Point2 a = span.Reversed ? road[road.Length - step] : road[step - 1];
                    Point2 b = span.Reversed ? road[road.Length - (step + 1)] : road[step];
                    (Point2 foot, double alongStep) = Polyline.ClosestOnSegment(a, b, world);
                    double distance = foot.DistanceTo(world);
                    // With a strict less-than, a tie keeps the segment met first in edge order.
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        // The distance along the edge is the span's start plus the road already
                        // walked within the span plus the offset on this segment.
                        best = new GraphPick(edge.Id, span.StartMm + walked + alongStep, foot, distance);
                    }

                    walked += a.DistanceTo(b);
                }
            }
        }

        // The limit is applied only to the overall nearest point, after every edge has been
        // searched.
        return bestDistance < double.MaxValue && bestDistance <= maxDistanceMm ? best : null;
    }

    /// <summary>The nearest piece on the edge containing a given pick — convenience for callers
    /// that need the owning piece Id without re-walking.</summary>
    public static PieceId? NearestPiece(TrackGraph graph, Point2 world, double maxDistanceMm)
    {
        ArgumentNullException.ThrowIfNull(graph);
        if (Nearest(graph, world, maxDistanceMm) is { } pick)
        {
            foreach (GraphEdge edge in graph.Edges)
            {
                if (edge.Id == pick.Edge)
                {
                    foreach (RoadSpan span in edge.Spans)
                    {
                        // Both ends are inclusive, so a pick exactly at a join between spans gives
                        // the earlier span's piece.
                        if (pick.DistanceAlongMm >= span.StartMm
                            && pick.DistanceAlongMm <= span.StartMm + span.LengthMm)
                        {
                            return span.Road.Piece;
                        }
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The nearest <see cref="NodeKind.Turnout"/> node whose world position falls within
    /// <paramref name="maxDistanceMm"/> of <paramref name="world"/>, or <see langword="null"/>.
    /// </summary>
    public static GraphNode? NearestTurnout(TrackGraph graph, Point2 world, double maxDistanceMm)
    {
        ArgumentNullException.ThrowIfNull(graph);
        GraphNode? best = null;
        // Seeding with the limit rejects farther nodes. With less-than-or-equal, a node exactly at
        // the limit counts and a tie goes to the later node.
        var bestDistance = maxDistanceMm;
        foreach (GraphNode node in graph.Nodes)
        {
            if (node.Kind != NodeKind.Turnout)
            {
                continue;
            }

            double distance = node.Position.DistanceTo(world);
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = node;
            }
        }

        return best;
    }
}
