using System.Collections.Immutable;
using Conductor.Model;

namespace Conductor.Topology;

/// <summary>
/// The topological network of a layout, its pieces of track connected at their joins.
/// </summary>
public sealed class TrackGraph
{
    private readonly Dictionary<NodeId, int> _nodeIndex;
    private readonly Dictionary<EdgeId, int> _edgeIndex;

    /// <summary>
    /// Where two nodes or two edges share an identifier, the indexer assignments below keep the
    /// later one without throwing. Node and Edge throw for an unknown identifier, while FindNode
    /// and FindEdge return null.
    /// </summary>
    internal TrackGraph(ImmutableArray<GraphNode> nodes, ImmutableArray<GraphEdge> edges, TrackGeometryCache geometry)
    {
        Nodes = nodes;
        Edges = edges;
        Geometry = geometry;
        _nodeIndex = new Dictionary<NodeId, int>(nodes.Length);
        for (int i = 0; i < nodes.Length; i++)
        {
            _nodeIndex[nodes[i].Id] = i;
        }

        _edgeIndex = new Dictionary<EdgeId, int>(edges.Length);
        for (int i = 0; i < edges.Length; i++)
        {
            _edgeIndex[edges[i].Id] = i;
        }
    }

    /// <summary>An empty graph, of a layout with no pieces of track.</summary>
    public static TrackGraph Empty { get; } =
        new(ImmutableArray<GraphNode>.Empty, ImmutableArray<GraphEdge>.Empty, new TrackGeometryCache());

    /// <summary>Gets the nodes.</summary>
    public ImmutableArray<GraphNode> Nodes { get; }

    /// <summary>Gets the edges.</summary>
    public ImmutableArray<GraphEdge> Edges { get; }

    /// <summary>Gets the per-piece local geometry from which the graph was assembled.</summary>
    public TrackGeometryCache Geometry { get; }

    /// <summary>Gets the total length of the network's track, in millimetres.</summary>
    public double TotalLengthMm
    {
        get
        {
            double total = 0;
            // A loop edge is counted once, and an empty graph totals zero.
            foreach (GraphEdge edge in Edges)
            {
                total += edge.LengthMm;
            }

            return total;
        }
    }

    /// <summary>Gets the node with the given identifier.</summary>
    /// <param name="id">The identifier.</param>
    /// <returns>The node.</returns>
    public GraphNode Node(NodeId id) => Nodes[_nodeIndex[id]];

    /// <summary>Gets the edge with the given identifier.</summary>
    /// <param name="id">The identifier.</param>
    /// <returns>The edge.</returns>
    public GraphEdge Edge(EdgeId id) => Edges[_edgeIndex[id]];

    /// <summary>Tries to find a node by identifier.</summary>
    /// <param name="id">The identifier to look for.</param>
    /// <returns>The node; <see langword="null"/> when the network has none with that identifier.</returns>
    public GraphNode? FindNode(NodeId id) => _nodeIndex.TryGetValue(id, out int index) ? Nodes[index] : null;

    /// <summary>Tries to find an edge by identifier.</summary>
    /// <param name="id">The identifier to look for.</param>
    /// <returns>The edge; <see langword="null"/> when the network has none with that identifier.</returns>
    public GraphEdge? FindEdge(EdgeId id) => _edgeIndex.TryGetValue(id, out int index) ? Edges[index] : null;

    /// <summary>Gets the node and the face of it at which the given end of an edge meets it.</summary>
    /// <param name="edge">The edge.</param>
    /// <param name="forward">
    /// <see langword="true"/> for the end the distance runs towards; <see langword="false"/> for the end it
    /// starts from.
    /// </param>
    /// <returns>The node, and the face of it the end is attached to.</returns>
    public (NodeId Node, int Face) Exit(GraphEdge edge, bool forward)
    {
        ArgumentNullException.ThrowIfNull(edge);
        return forward ? (edge.To, edge.ToFace) : (edge.From, edge.FromFace);
    }

    /// <summary>Gets the face by which one may leave a node entered by another face.</summary>
    /// <param name="node">The node entered.</param>
    /// <param name="face">The face by which the node was entered.</param>
    /// <param name="selection">The turnouts' selections.</param>
    /// <returns>The onward face; <c>-1</c> when there is none.</returns>
    public int Onward(GraphNode node, int face, ITurnoutSelection selection)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(selection);

        // An out-of-range face yields -1 rather than throwing, so callers can pass an unchecked
        // face.
        if (face < 0 || face >= node.Faces.Length)
        {
            return -1;
        }

        NodeFace entry = node.Faces[face];
        // Entering by a turnout road that is not the selected one leaves no onward face.
        if (!IsLive(entry, selection))
        {
            return -1;
        }

        // The first qualifying face in face order is returned, so the order of a node's faces
        // decides the way out where more than one is live.
        for (int candidate = 0; candidate < node.Faces.Length; candidate++)
        {
            if (candidate == face)
            {
                continue;
            }

            NodeFace other = node.Faces[candidate];
            // A road of the same turnout as the entry face is skipped, so traversal never passes
            // from one road of a turnout straight into another.
            if (other.IsTurnoutRoad && other.Turnout == entry.Turnout)
            {
                continue;
            }

            // A live face with no edge attached is a dead end and is passed over.
            if (IsLive(other, selection) && other.Edge != EdgeId.None)
            {
                return candidate;
            }
        }

        return -1;
    }

    /// <summary>Determines whether a traversal whose turnouts are set as reported may pass a face.</summary>
    private static bool IsLive(NodeFace face, ITurnoutSelection selection) =>
        !face.IsTurnoutRoad || selection.SelectedRoad(face.Turnout) == face.TurnoutRoad;

    /// <summary>Gets the world point at a distance along an edge.</summary>
    /// <param name="edge">The edge.</param>
    /// <param name="distanceMm">The distance along it; clamped into its range.</param>
    /// <returns>The point, and the track direction there in radians.</returns>
    public (Point2 Point, double Theta) PointAt(GraphEdge edge, double distanceMm)
    {
        ArgumentNullException.ThrowIfNull(edge);
        if (edge.Spans.IsDefaultOrEmpty)
        {
            return (Point2.Origin, 0);
        }

        double distance = Math.Clamp(distanceMm, 0, edge.LengthMm);
        // The last span is the fallback for a distance beyond every span's end. The loop takes the
        // first span whose end reaches the distance, so a shared boundary goes to the earlier
        // span.
        RoadSpan span = edge.Spans[^1];
        foreach (RoadSpan candidate in edge.Spans)
        {
            if (distance <= candidate.StartMm + candidate.LengthMm)
            {
                span = candidate;
                break;
            }
        }

        PieceGeometry? geometry = Geometry.Find(span.Road.Piece);
        if (geometry is null)
        {
            return (Point2.Origin, 0);
        }

        Point2[] road = geometry.Roads[span.Road.Road];
        double within = distance - span.StartMm;
        return Conductor.Geometry.Polyline.PointAt(road, span.Reversed, within);
    }

    /// <summary>Describes a distance along an edge in the terms the layout records position.</summary>
    /// <param name="edge">The edge.</param>
    /// <param name="distanceMm">The distance along it; clamped into its range.</param>
    /// <param name="forward">The travel direction to report.</param>
    /// <returns>The position.</returns>
    /// <remarks>
    /// Where the distance falls at the far end of one span and the near end of the next, the reported
    /// position is that of the earlier span.
    /// </remarks>
    public TrackPosition Describe(GraphEdge edge, double distanceMm, bool forward)
    {
        ArgumentNullException.ThrowIfNull(edge);
        if (edge.Spans.IsDefaultOrEmpty)
        {
            return TrackPosition.None;
        }

        double distance = Math.Clamp(distanceMm, 0, edge.LengthMm);
        RoadSpan span = edge.Spans[^1];
        foreach (RoadSpan candidate in edge.Spans)
        {
            if (distance <= candidate.StartMm + candidate.LengthMm)
            {
                span = candidate;
                break;
            }
        }

        // This clamp keeps the offset inside the span when the fallback span was taken.
        double within = Math.Clamp(distance - span.StartMm, 0, span.LengthMm);
        return new TrackPosition(
            span.Road.Piece,
            span.Road.Road,
            span.Reversed ? span.LengthMm - within : within,
            forward ^ span.Reversed);
    }

    /// <summary>Finds the edge on which a position lies, and the distance along it.</summary>
    /// <param name="position">The position.</param>
    /// <returns>The edge, and the distance along it; <see langword="null"/> where the position does not lie on the network.</returns>
    /// <remarks>
    /// This is the inverse of <see cref="Describe"/>. Where several edges contain the position's road,
    /// the first found is taken.
    /// </remarks>
    public (GraphEdge Edge, double DistanceMm, bool Forward)? Locate(TrackPosition position)
    {
        if (!position.Exists)
        {
            return null;
        }

        // Every edge and span is scanned in order, and the first span on the position's piece and
        // road wins.
        foreach (GraphEdge edge in Edges)
        {
            foreach (RoadSpan span in edge.Spans)
            {
                if (span.Road.Piece != position.Piece || span.Road.Road != position.Road)
                {
                    continue;
                }

                double within = Math.Clamp(position.AlongMm, 0, span.LengthMm);
                // This mirrors the offset as Describe does. A reversed span starting at 100 with
                // length 50 and along 30 gives distance 120.
                double distance = span.StartMm + (span.Reversed ? span.LengthMm - within : within);
                return (edge, distance, position.Forward ^ span.Reversed);
            }
        }

        return null;
    }

    /// <summary>Gets the edges some of whose track belongs to the given piece.</summary>
    /// <param name="piece">The piece.</param>
    /// <returns>The edges.</returns>
    public IEnumerable<GraphEdge> EdgesOf(PieceId piece)
    {
        foreach (GraphEdge edge in Edges)
        {
            foreach (RoadSpan span in edge.Spans)
            {
                if (span.Road.Piece == piece)
                {
                    yield return edge;
                    // Stopping at the first matching span yields each edge once, even when several
                    // of its spans lie on the piece.
                    break;
                }
            }
        }
    }
}
