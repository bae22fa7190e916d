/*
 * Builds the track graph in four passes over the pieces that have roads. It pairs ports from the
 * plan's joints, places turnout nodes and then buffer nodes with one face per road end they own,
 * walks from every face along joined roads to the next face to make edges, and gives each
 * untouched ring a loop node. The faceAt map, filled as faces are added, is what stops each walk,
 * so every face must exist before any walking starts. Each edge is recorded against both of its
 * end faces, and the nodes copy those edge ids into their faces at the end.
 */
using System.Collections.Immutable;
using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.Topology;

/// <summary>
/// Builds the <see cref="TrackGraph"/> of a plan: a turnout node at each turnout's toe, with the approach
/// face first and one face per road; a buffer node at each free port; a loop node for a closed ring that has
/// no other node; and between them the maximal edges, their roads listed in order from the edge's start.
/// Node and edge ids run from 1.
/// </summary>
public static class TopologyBuilder
{
    public static TrackGraph Build(LayoutPlan plan, TrackLibrary library)
    {
        var cache = new TrackGeometryCache();
        var pieces = new Dictionary<PieceId, PieceGeometry>();
        var order = new List<PieceId>();
        foreach (var piece in plan.Pieces)
        {
            // Pieces whose geometry is missing or has no roads are left out here, so every later
            // lookup in pieces assumes a kept piece.
            if (cache.Get(piece, library) is { Roads.Count: > 0 } geometry)
            {
                pieces[piece.Id] = geometry;
                order.Add(piece.Id);
            }
        }

        bool IsTurnout(PieceId id) => pieces[id].Definition.Form == PieceForm.Turnout;
        // Ports run from 0 (entry) to the road count: on a turnout port k+1 is the far end of road
        // k, and on a plain piece port 1 is its single exit.
        bool Valid(PortRef port) => pieces.TryGetValue(port.Piece, out var g) && port.Port >= 0 && port.Port <= g.Roads.Count;

        // Each port's partner, where both ends are pieces the library knows.
        var partner = new Dictionary<PortRef, PortRef>();
        foreach (var joint in plan.Joints.OrderBy(j => (j.A.Piece.Value, j.A.Port, j.B.Piece.Value, j.B.Port)))
        {
            // Joints are taken in sorted order, so when a port appears in two joints the
            // lowest-sorted one wins and the rest are ignored, keeping the pairing one-to-one and
            // the same from run to run.
            if (!Valid(joint.A) || !Valid(joint.B) || partner.ContainsKey(joint.A) || partner.ContainsKey(joint.B))
            {
                continue;
            }
            partner[joint.A] = joint.B;
            partner[joint.B] = joint.A;
        }

        // The road end at a port; a turnout's toe starts both its roads, so it has none.
        RoadEnd? EndAt(PortRef port) => !IsTurnout(port.Piece)
            ? new RoadEnd(new RoadRef(port.Piece, 0), port.Port == 0 ? 0 : 1)
            : port.Port == 0 ? null : new RoadEnd(new RoadRef(port.Piece, port.Port - 1), 1);
        // This is the inverse of EndAt for the ends it returns: end 1 of turnout road 1 maps back
        // to port 2.
        PortRef PortOf(RoadEnd end) => new(end.Road.Piece, end.End == 0 ? 0 : end.Road.Road + 1);
        Point2 PositionOf(RoadEnd end)
        {
            var road = pieces[end.Road.Piece].Roads[end.Road.Road];
            return end.End == 0 ? road[0] : road[^1];
        }

        var nodes = new List<(NodeKind Kind, Point2 Position, List<NodeFace> Faces, List<PieceId> Turnouts)>();
        var faceAt = new Dictionary<RoadEnd, (int Node, int Face)>();
        int AddNode(NodeKind kind, Point2 at)
        {
            nodes.Add((kind, at, [], []));
            return nodes.Count - 1;
        }
        void AddFace(int node, RoadEnd? end, PieceId turnout, int road)
        {
            if (end is { } known)
            {
                faceAt[known] = (node, nodes[node].Faces.Count);
            }
            nodes[node].Faces.Add(new NodeFace(end ?? default, EdgeId.None, turnout, road));
        }

        var toeNode = new Dictionary<PieceId, int>();
        foreach (var id in order.Where(IsTurnout))
        {
            // Two turnouts toe to toe share one node and have no approach.
            PortRef? other = partner.TryGetValue(new PortRef(id, 0), out var p) ? p : null;
            var toeToToe = other is { Port: 0 } o && IsTurnout(o.Piece);
            // The first turnout of a toe-to-toe pair makes the node, and the second, found in
            // toeNode, only adds its road faces. A free toe still gets an approach face with no
            // road end, which no walk starts from.
            if (!(toeToToe && toeNode.TryGetValue(other!.Value.Piece, out var node)))
            {
                node = AddNode(NodeKind.Turnout, PositionOf(new RoadEnd(new RoadRef(id, 0), 0)));
                if (!toeToToe)
                {
                    AddFace(node, other is { } a ? EndAt(a) : null, PieceId.None, -1);
                }
            }
            toeNode[id] = node;
            nodes[node].Turnouts.Add(id);
            for (var road = 0; road < pieces[id].Roads.Count; road++)
            {
                AddFace(node, new RoadEnd(new RoadRef(id, road), 0), id, road);
            }
        }

        foreach (var id in order)
        {
            for (var port = 0; port <= pieces[id].Roads.Count; port++)
            {
                var here = new PortRef(id, port);
                // Partnered ports continue an edge, and a turnout toe has no road end and is
                // already on its node, so only free road ends become buffers.
                if (partner.ContainsKey(here) || EndAt(here) is not { } end)
                {
                    continue;
                }
                AddFace(AddNode(NodeKind.Buffer, PositionOf(end)), end, PieceId.None, -1);
            }
        }

        var used = new HashSet<RoadRef>();
        var edges = new List<GraphEdge>();
        var faceEdge = new Dictionary<(int Node, int Face), EdgeId>();
        void WalkFrom(int node, int face)
        {
            var at = nodes[node].Faces[face].End;
            // A road that is already used was reached from the edge's other end, so each edge is
            // built once.
            if (at == default || used.Contains(at.Road))
            {
                return;
            }
            var spans = ImmutableArray.CreateBuilder<RoadSpan>();
            double along = 0;
            (int Node, int Face) end;
            while (true)
            {
                used.Add(at.Road);
                var length = pieces[at.Road.Piece].RoadLengthMm[at.Road.Road];
                // A span is reversed when the walk enters its road at end 1. For example, a 100 mm
                // straight followed by a 200 mm curve gives spans at 0 and 100 and a LengthMm of
                // 300.
                spans.Add(new RoadSpan(at.Road, at.End == 1, along, length));
                along += length;
                var far = new RoadEnd(at.Road, 1 - at.End);
                if (faceAt.TryGetValue(far, out end))
                {
                    break;
                }
                // A far end that is not a face must be partnered, because every free end got a
                // buffer face and every turnout end got a turnout face, so the walk crosses the
                // joint onto the neighbour's road.
                at = EndAt(partner[PortOf(far)])!.Value;
            }
            var id = new EdgeId(edges.Count + 1);
            edges.Add(new GraphEdge
            {
                Id = id, From = new NodeId(node + 1), FromFace = face, To = new NodeId(end.Node + 1), ToFace = end.Face,
                LengthMm = along, Spans = spans.ToImmutable(),
            });
            faceEdge[(node, face)] = id;
            faceEdge[end] = id;
        }

        for (var node = 0; node < nodes.Count; node++)
        {
            for (var face = 0; face < nodes[node].Faces.Count; face++)
            {
                WalkFrom(node, face);
            }
        }

        // What is left is rings with no node on them: each gets one where its first road starts.
        foreach (var id in order)
        {
            var start = new RoadEnd(new RoadRef(id, 0), 0);
            if (used.Contains(start.Road))
            {
                continue;
            }
            // Only rings of plain pieces can remain here, because every turnout road starts at a
            // face. The second face is the road end joined to this piece's entry, where the walk
            // comes back round, so the ring becomes one edge from face 0 to face 1 of the same
            // node.
            var loop = AddNode(NodeKind.Loop, PositionOf(start));
            AddFace(loop, start, PieceId.None, -1);
            AddFace(loop, EndAt(partner[PortOf(start)]), PieceId.None, -1);
            WalkFrom(loop, 0);
        }

        var built = nodes.Select((node, i) => new GraphNode
        {
            Id = new NodeId(i + 1),
            Kind = node.Kind,
            Position = node.Position,
            Faces = [.. node.Faces.Select((face, f) => face with { Edge = faceEdge.GetValueOrDefault((i, f)) })],
            Turnouts = [.. node.Turnouts],
        });
        return new TrackGraph([.. built], [.. edges], cache);
    }
}
