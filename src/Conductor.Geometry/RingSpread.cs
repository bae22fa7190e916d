namespace Conductor.Geometry;

using Conductor.Model;

/// <summary>
/// Absorbs small joint travel without asking anything of the plan.
///
/// Two pieces can stop meeting exactly. The geometry is redrawn to agree with the measurement rather than asking the
/// user to nudge every piece the ring picked up, for travel nobody meant to make.
/// </summary>
public static class RingSpread
{
    /// <summary>How much is quietly taken up rather than pushed at the user.</summary>
    public const double AbsorbableMm = 16;

    /// <summary>
    /// Whatever the ring can take up without asking. What it cannot is left as it is, because the choice between
    /// telling somebody and deciding for them is not this method's to make.
    /// </summary>
    public static LayoutPlan Absorb(LayoutPlan plan, TrackLibrary library)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        var result = plan;
        // Each pass takes up one joint, the widest still within reach, and spreading it can strain
        // another. The cap of 24 passes keeps the call finite, and whatever is left after it is
        // returned as it stands.
        for (var pass = 0; pass < 24; pass++)
        {
            var worst = Worst(result, library);
            if (worst is not { } condition) break;
            var next = SpreadOne(result, library, condition);
            if (ReferenceEquals(next, result)) break;     // nothing to be changed: say so rather than loop
            result = next;
        }
        return result;
    }

    private static JointMeasurement? Worst(LayoutPlan plan, TrackLibrary library)
    {
        JointMeasurement? worst = null;
        foreach (var condition in JointStrain.MeasureAll(plan, library))
        {
            // Gaps over the limit are never touched here, but a gap of exactly 16 mm is still
            // taken up. On equal gaps the first one measured is kept.
            if (!condition.IsStrained || condition.GapMm > AbsorbableMm) continue;
            if (worst is null || condition.GapMm > worst.Value.GapMm) worst = condition;
        }
        return worst;
    }

    /// <summary>
    /// The pieces of the branch the condition is on, carried over so the two ports of the joint meet.
    ///
    /// Each piece after the first is turned about the joint's far port and shifted by the skew, both by its share of
    /// the way along the branch, so the last piece is carried the whole way and the first not at all. Carrying only one
    /// end across turns a returning branch until its joints stop meeting at all.
    /// </summary>
    private static LayoutPlan SpreadOne(LayoutPlan plan, TrackLibrary library, JointMeasurement strained)
    {
        var joint = strained.Joint;
        var without = plan.Separate(joint);   // without this joint, so the path found is the branch around the ring
        var branch = PathBetween(without, joint.A.Piece, joint.B.Piece);
        if (branch.Count < 2) return plan;    // closing the ring itself: there is no branch to spread

        // Both poses come from the plan before any piece moves, so the pivot and the skew stay
        // fixed for the whole branch.
        if (PortPoseOf(plan, library, joint.A) is not { } from || PortPoseOf(plan, library, joint.B) is not { } to)
            return plan;

        // The turn that makes the two ports face each other, taken the shorter way round.
        var radians = Placement.Normalise(from.OutwardHeadingRadians + Math.PI - to.OutwardHeadingRadians);
        // A normalised turn above π becomes the same turn the other way, so 3π/2 is applied as
        // -π/2.
        if (radians > Math.PI) radians -= 2 * Math.PI;

        // Turning about the port of B leaves that port where it is, so this shift alone carries it
        // onto the port of A.
        var skew = new Point2(from.Position.X - to.Position.X, from.Position.Y - to.Position.Y);

        var result = plan;
        var last = branch.Count - 1;
        for (var i = 1; i < branch.Count; i++)    // index 0 is one of the joint's own pieces, which does not move
        {
            if (result.Find(branch[i]) is not { } piece) continue;
            // With five pieces in the branch, last is 4 and the piece at i = 2 gets half the turn
            // and half the skew; the piece at B gets all of both.
            var step = (double)i / last;
            result = result.MovePiece(branch[i], new Placement(
                piece.At.Origin.RotatedAbout(to.Position, radians * step).Plus(new Point2(skew.X * step, skew.Y * step)),
                piece.At.HeadingRadians + radians * step));
        }
        return result;
    }

    // The pieces from one end of the joint to the other, both included, by walking the joints of the plan as an
    // undirected graph.
    private static IReadOnlyList<PieceId> PathBetween(LayoutPlan plan, PieceId from, PieceId to)
    {
        var neighbours = new Dictionary<PieceId, List<PieceId>>();
        foreach (var joint in plan.Joints)
        {
            Link(neighbours, joint.A.Piece, joint.B.Piece);
            Link(neighbours, joint.B.Piece, joint.A.Piece);
        }

        // Seeding the start as its own predecessor marks it visited and ends the walk back below.
        var came = new Dictionary<PieceId, PieceId> { [from] = from };
        var queue = new Queue<PieceId>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var at = queue.Dequeue();
            // The walk is breadth first, so the path found crosses the fewest joints.
            if (at.Equals(to)) break;
            if (!neighbours.TryGetValue(at, out var next)) continue;
            foreach (var other in next)
                if (came.TryAdd(other, at)) queue.Enqueue(other);
        }
        // If the ends are not connected once the joint is removed, the path is empty, which
        // SpreadOne treats as nothing to spread.
        if (!came.ContainsKey(to)) return Array.Empty<PieceId>();

        var path = new List<PieceId>();
        var step = to;
        // When both ends are the same piece, the path is that piece alone.
        while (!step.Equals(from))
        {
            path.Add(step);
            step = came[step];
        }
        path.Add(from);
        path.Reverse();
        return path;
    }

    private static void Link(Dictionary<PieceId, List<PieceId>> map, PieceId a, PieceId b)
    {
        if (!map.TryGetValue(a, out var list)) map[a] = list = new();
        list.Add(b);
    }

    /// <summary>Where a port of a placed piece is, and which way it leaves the piece.</summary>
    private static PortPose? PortPoseOf(LayoutPlan plan, TrackLibrary library, PortRef port)
    {
        if (plan.Find(port.Piece) is not { } piece) return null;
        if (TrackLibraryPieces.DefinitionFor(library, piece) is not { } definition) return null;
        var ports = PieceShapes.Ports(definition, piece.At, piece.Mirrored);
        // Null when the piece is gone, when it has no definition, or when the index is out of
        // range.
        return port.Port >= 0 && port.Port < ports.Count ? ports[port.Port] : null;
    }
}
