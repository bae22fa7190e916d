namespace Conductor.Geometry;

using Conductor.Model;

/// <summary>
/// The hit testing behind the plan editor.
///
/// The maths that decides "what did the user tap" lives here, beside the geometry it is
/// built from - and stays testable without a window.
/// </summary>
public static class PlanPicking
{
    /// <summary>
    /// How far off the rail a signal's post stands, in millimetres.
    ///
    /// The post is the diamond painted beside the line; on a real layout it stands off the
    /// ballast.
    /// </summary>
    public const double SignalOffsetMm = 26.0;

    /// <summary>The placed piece whose road passes nearest the point, or <c>null</c>.</summary>
    public static PieceId? NearestPiece(LayoutPlan plan, TrackLibrary library, Point2 world, double maxDistanceMm)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        PieceId? best = null;
        // Starting at the limit means nothing farther than maxDistanceMm is ever picked. The `<=`
        // lets a piece exactly at the limit count, and on a tie the later piece in plan order
        // wins.
        var bestDistance = maxDistanceMm;

        foreach (var open in plan.Pieces)
        {
            // A piece whose definition the library cannot supply has no shape, so it can never be
            // picked.
            var definition = TrackLibraryPieces.DefinitionFor(library, open);
            if (definition is null)
            {
                continue;
            }

            // Each road of the piece is tested, such as each route through a turnout. The piece's
            // distance is that of its nearest road.
            foreach (var road in PieceShapes.Roads(definition, open.At, open.Mirrored))
            {
                var distance = Polyline.DistanceTo(road, world);
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = open.Id;
                }
            }
        }

        return best;
    }

    /// <summary>The nearest joint to a point, measured at the port point of its first side.</summary>
    public static Joint? NearestJoint(LayoutPlan plan, TrackLibrary library, Point2 world, double maxDistanceMm)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        Joint? best = null;
        var bestDistance = maxDistanceMm;

        foreach (var joint in plan.Joints)
        {
            // Only side A is measured. A joint whose A port does not resolve is skipped, even if
            // its B port would.
            var point = PortPoint(plan, library, joint.A);
            if (point is null)
            {
                continue;
            }

            var distance = point.Value.DistanceTo(world);
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = joint;
            }
        }

        return best;
    }

    /// <summary>The nearest signal by its painted post, or <c>null</c>.</summary>
    public static SignalId? NearestSignal(
        LayoutPlan plan, TrackLibrary library, Point2 world, double maxDistanceMm)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        SignalId? best = null;
        var bestDistance = maxDistanceMm;

        foreach (var placed in plan.Signals)
        {
            // This is the same post position used for drawing, so a tap lands on the painted
            // diamond rather than on the rail.
            var post = SignalPost(plan, library, placed, SignalOffsetMm);
            if (post is null)
            {
                continue;
            }

            var distance = post.Value.point.DistanceTo(world);
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = placed.Id;
            }
        }

        return best;
    }

    /// <summary>Every piece whose road reaches into the rectangle spanned by two corners.</summary>
    public static IReadOnlyList<PieceId> PiecesIn(
        LayoutPlan plan, TrackLibrary library, Point2 corner, Point2 opposite)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        // Sorting the corners lets the rectangle be dragged out in any direction.
        var minX = Math.Min(corner.X, opposite.X);
        var maxX = Math.Max(corner.X, opposite.X);
        var minY = Math.Min(corner.Y, opposite.Y);
        var maxY = Math.Max(corner.Y, opposite.Y);

        var ids = new List<PieceId>();
        foreach (var open in plan.Pieces)
        {
            var definition = TrackLibraryPieces.DefinitionFor(library, open);
            if (definition is null)
            {
                continue;
            }

            var touches = false;
            foreach (var road in PieceShapes.Roads(definition, open.At, open.Mirrored))
            {
                // Only road vertices are tested. A road whose segment crosses the rectangle with
                // both of its vertices outside does not select the piece.
                foreach (var point in road)
                {
                    if (point.X >= minX && point.X <= maxX && point.Y >= minY && point.Y <= maxY)
                    {
                        touches = true;
                        break;
                    }
                }

                if (touches)
                {
                    break;
                }
            }

            if (touches)
            {
                ids.Add(open.Id);
            }
        }

        return ids;
    }

    /// <summary>
    /// Every piece whose road has a point inside a freehand lasso. A lasso of fewer than
    /// three points encloses nothing.
    /// </summary>
    public static IReadOnlyList<PieceId> PiecesInside(
        LayoutPlan plan, TrackLibrary library, IReadOnlyList<Point2> lasso)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(lasso);

        // Fewer than three points span no area, so nothing can fall inside.
        if (lasso.Count < 3)
        {
            return [];
        }

        var ids = new List<PieceId>();
        foreach (var open in plan.Pieces)
        {
            var definition = TrackLibraryPieces.DefinitionFor(library, open);
            if (definition is null)
            {
                continue;
            }

            var inside = false;
            foreach (var road in PieceShapes.Roads(definition, open.At, open.Mirrored))
            {
                foreach (var point in road)
                {
                    // As with the rectangle, only road vertices are tested against the lasso.
                    if (Encloses(lasso, point))
                    {
                        inside = true;
                        break;
                    }
                }

                if (inside)
                {
                    break;
                }
            }

            if (inside)
            {
                ids.Add(open.Id);
            }
        }

        return ids;
    }

    /// <summary>
    /// The connected run of pieces round a piece, walked over joints.
    ///
    /// The walk stops at turnouts: a turnout it reaches is part of the run, but the walk
    /// does not carry on past it. A turnout on its own comes back alone, as does an
    /// unjoined piece; an id the plan does not hold comes back empty.
    /// </summary>
    public static IReadOnlyList<PieceId> ConnectedRun(LayoutPlan plan, TrackLibrary library, PieceId from)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        if (plan.Find(from) is null)
        {
            return [];
        }

        // A turnout picked directly comes back alone. The walk only ever stops at turnouts, never
        // starts from one.
        if (IsTurnout(plan, library, from))
        {
            return [from];
        }

        var adjacency = new Dictionary<PieceId, List<PieceId>>();
        foreach (var joint in plan.Joints)
        {
            // Each joint is stored once, so it is linked both ways to make the walk
            // direction-free. A duplicate joint only adds a repeated neighbour, which `seen` then
            // skips.
            Link(adjacency, joint.A.Piece, joint.B.Piece);
            Link(adjacency, joint.B.Piece, joint.A.Piece);
        }

        var visited = new List<PieceId> { from };
        var seen = new HashSet<PieceId> { from };
        var frontier = new Queue<PieceId>();
        frontier.Enqueue(from);

        while (frontier.Count > 0)
        {
            // A piece with no joints has no adjacency entry.
            if (!adjacency.TryGetValue(frontier.Dequeue(), out var neighbours))
            {
                continue;
            }

            foreach (var next in neighbours)
            {
                // `seen` stops a ring of track from being walked forever.
                if (!seen.Add(next))
                {
                    continue;
                }

                visited.Add(next);

                // A turnout reached by the walk belongs to the run, but the walk never
                // runs on past the points into the line behind them.
                if (!IsTurnout(plan, library, next))
                {
                    frontier.Enqueue(next);
                }
            }
        }

        // Sorting by id makes the result independent of joint order.
        visited.Sort(static (a, b) => a.Value.CompareTo(b.Value));
        return visited;
    }

    /// <summary>
    /// The run of rigid pieces joined to a piece, walked over joints without ever
    /// stepping onto a flex piece. An id the plan does not hold comes back empty.
    /// </summary>
    public static IReadOnlyList<PieceId> RigidRun(LayoutPlan plan, PieceId from)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var placed = plan.Find(from);
        if (placed is null)
        {
            return [];
        }

        // A flex piece comes back on its own.
        if (placed.IsFlex)
        {
            return [from];
        }

        // Flex ids are gathered up front so the walk can refuse to step onto them. Rigid pieces
        // beyond a flex piece are therefore not reached through it.
        var flex = new HashSet<PieceId>();
        foreach (var open in plan.Pieces)
        {
            if (open.IsFlex)
            {
                flex.Add(open.Id);
            }
        }

        var adjacency = new Dictionary<PieceId, List<PieceId>>();
        foreach (var joint in plan.Joints)
        {
            Link(adjacency, joint.A.Piece, joint.B.Piece);
            Link(adjacency, joint.B.Piece, joint.A.Piece);
        }

        var visited = new List<PieceId> { from };
        var seen = new HashSet<PieceId> { from };
        var frontier = new Queue<PieceId>();
        frontier.Enqueue(from);

        while (frontier.Count > 0)
        {
            if (!adjacency.TryGetValue(frontier.Dequeue(), out var neighbours))
            {
                continue;
            }

            foreach (var next in neighbours)
            {
                if (flex.Contains(next) || !seen.Add(next))
                {
                    continue;
                }

                visited.Add(next);
                frontier.Enqueue(next);
            }
        }

        visited.Sort(static (a, b) => a.Value.CompareTo(b.Value));
        return visited;
    }

    /// <summary>Every placed piece carrying the exact code - the pick-similar shortcut's set.</summary>
    public static IReadOnlyList<PieceId> Similar(LayoutPlan plan, string definitionCode)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var ids = new List<PieceId>();
        foreach (var placed in plan.Pieces)
        {
            // Codes match case-insensitively. A null code matches only pieces whose code is also
            // null.
            if (string.Equals(placed.DefinitionCode, definitionCode, StringComparison.OrdinalIgnoreCase))
            {
                ids.Add(placed.Id);
            }
        }

        return ids;
    }

    /// <summary>Where a port sits in world space, or <c>null</c> when either it or its piece fails to resolve.</summary>
    public static Point2? PortPoint(LayoutPlan plan, TrackLibrary library, PortRef port)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        var placed = plan.Find(port.Piece);
        if (placed is null)
        {
            return null;
        }

        var definition = TrackLibraryPieces.DefinitionFor(library, placed);
        if (definition is null)
        {
            return null;
        }

        var ports = PieceShapes.Ports(definition, placed.At, placed.Mirrored);
        // A stale or out-of-range port index yields null rather than throwing.
        if (port.Port < 0 || port.Port >= ports.Count)
        {
            return null;
        }

        return ports[port.Port].Position;
    }

    /// <summary>
    /// The point a selection is rotated about.
    ///
    /// Several pieces turn about the average of their origins; a single piece about its
    /// one joined port, or port 0 otherwise.
    /// </summary>
    public static Point2 PivotFor(LayoutPlan plan, TrackLibrary library, IReadOnlyCollection<PieceId> pieces)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(pieces);

        // An empty selection pivots about the origin.
        if (pieces.Count == 0)
        {
            return Point2.Origin;
        }

        if (pieces.Count > 1)
        {
            var sumX = 0.0;
            var sumY = 0.0;
            var counted = 0;
            foreach (var id in pieces)
            {
                // Ids the plan no longer holds are left out of the average. For example, origins
                // (0,0) and (100,50) give (50,25).
                if (plan.Find(id) is { } open)
                {
                    sumX += open.At.Origin.X;
                    sumY += open.At.Origin.Y;
                    counted++;
                }
            }

            return counted == 0 ? Point2.Origin : new Point2(sumX / counted, sumY / counted);
        }

        // One piece: spin it about the shared hole, not its port 0, so a point comes
        // round at the switch instead of walking away from the junction. A piece with
        // nothing joined keeps port 0 - rotating it about any port spins the same shape,
        // so there is nothing there to get wrong.
        var solo = pieces.First();
        if (plan.Find(solo) is not { } placed)
        {
            return Point2.Origin;
        }

        if (TrackLibraryPieces.DefinitionFor(library, placed) is not { } definition)
        {
            return Point2.Origin;
        }

        var ports = PieceShapes.Ports(definition, placed.At, placed.Mirrored);
        Point2? joinedPort = null;
        for (var port = 0; port < ports.Count; port++)
        {
            if (!plan.IsPortJoined(new PortRef(solo, port)))
            {
                continue;
            }

            // A second joined port means there is no single shared hole, so port 0 is used.
            if (joinedPort.HasValue)
            {
                return ports[0].Position; // more than one join - fall back to port 0
            }

            joinedPort = ports[port].Position;
        }

        return joinedPort ?? ports[0].Position;
    }

    /// <summary>
    /// The exact world position and angle a signal's post is drawn and hit-tested at:
    /// standing off the rail beside the point along the road it was placed at.
    /// <c>null</c> when the signal's piece has since been deleted.
    /// </summary>
    public static (Point2 point, double angleRadians)? SignalPost(
        LayoutPlan plan, TrackLibrary library, PlacedSignal signal, double offsetMm = SignalOffsetMm)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(signal);

        var placed = plan.Find(signal.Where.Piece);
        if (placed is null)
        {
            return null;
        }

        var definition = TrackLibraryPieces.DefinitionFor(library, placed);
        if (definition is null)
        {
            return null;
        }

        var roads = PieceShapes.Roads(definition, placed.At, placed.Mirrored);
        if (roads.Count == 0)
        {
            return null;
        }

        // A road index outside the piece's roads is clamped, so the post falls on the first or
        // last road instead of failing.
        var road = Math.Clamp(signal.Where.Road, 0, roads.Count - 1);

        // The along distance is always measured from the road's start. Direction is applied
        // afterwards.
        var (point, angle) = Polyline.PointAt(roads[road], false, signal.Where.AlongMm);
        // Facing against the road turns the heading by half a turn.
        var along = signal.Where.Forward ? angle : angle + Math.PI;
        // The post stands a quarter turn off the facing direction, on the opposite side for
        // left-hand signals. For example, facing angle 0 with right hand gives side π/2, so the
        // post sits at (x, y + offset).
        var side = along + (signal.LeftHand ? -Math.PI / 2 : Math.PI / 2);
        // The returned angle is the facing direction, not the direction of the offset.
        return (new Point2(point.X + Math.Cos(side) * offsetMm, point.Y + Math.Sin(side) * offsetMm), along);
    }

    /// <summary>Even-odd test of whether a point lies inside a polygon.</summary>
    private static bool Encloses(IReadOnlyList<Point2> polygon, Point2 point)
    {
        var inside = false;
        // `j` starts at the last vertex, so the closing edge from last to first is tested. The
        // lasso does not need to repeat its first point.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var current = polygon[i];
            var previous = polygon[j];
            // The half-open comparison counts a vertex on the ray only once and skips horizontal
            // edges. Short-circuiting means the division runs only when the two Y values differ,
            // so it never divides by zero.
            if ((current.Y > point.Y) != (previous.Y > point.Y)
                && point.X < (previous.X - current.X) * (point.Y - current.Y) / (previous.Y - current.Y) + current.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    private static bool IsTurnout(LayoutPlan plan, TrackLibrary library, PieceId id)
    {
        var placed = plan.Find(id);
        var definition = placed is null ? null : TrackLibraryPieces.DefinitionFor(library, placed);
        // An unknown piece or definition is not treated as a turnout, so the walk carries on past
        // it.
        return definition is not null && definition.Form == PieceForm.Turnout;
    }

    private static void Link(Dictionary<PieceId, List<PieceId>> map, PieceId from, PieceId to)
    {
        if (!map.TryGetValue(from, out var list))
        {
            list = [];
            map[from] = list;
        }

        list.Add(to);
    }
}
