using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// Joins two free ends of a plan with a run of flex. This coordinates the current plan with the
/// application's track library without changing the geometry core or the plan model, then hands the
/// edit on as a command.
/// </summary>
public static class EndJoin
{
    /// <summary>Lays flex between these two ends, if flex between them is the sensible track.</summary>
    /// <param name="plan">The plan being edited.</param>
    /// <param name="library">The application's trusted piece catalogue.</param>
    /// <param name="a">One end.</param>
    /// <param name="b">The other.</param>
    /// <returns><see cref="EndJoinResult.Command"/> is null and the explanation says what would first
    /// need to be done, when nothing acceptable can make them meet. Otherwise the command lays the flex
    /// and the explanation is the FlexFit explanation exactly as the geometry layer wrote it.</returns>
    public static EndJoinResult Between(
        LayoutPlan plan,
        TrackLibrary library,
        PortRef a,
        PortRef b)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        // This check comes before the same-piece check, since one end also shares its piece and
        // would otherwise get the less precise message.
        if (a == b)
        {
            return new EndJoinResult(null, "Those are the same end.");
        }

        if (a.Piece == b.Piece)
        {
            return new EndJoinResult(
                null,
                "Both of those ends are on the same piece. A piece joined to itself by a curve is a knot, " +
                "not a railway - lay something between them first.");
        }

        // Ends that already carry track are refused before any geometry is computed.
        if (plan.IsPortJoined(a) || plan.IsPortJoined(b))
        {
            return new EndJoinResult(
                null,
                "One of those ends already has track on it. Separate it first, or pick an end with nothing " +
                "attached.");
        }

        // Both ends must resolve. When a fails, b is never looked up.
        if (PoseOf(plan, library, a) is not { } from || PoseOf(plan, library, b) is not { } to)
        {
            return new EndJoinResult(
                null,
                "One of those ends is not on a piece this catalogue knows.");
        }

        var found = FlexFit.ExplainPorts(from, to);
        var path = found.Path;
        // A null path means FlexFit found no acceptable flex. Its explanation is passed on
        // unchanged either way. The command is anchored at end a's position and outward heading.
        return path is null
            ? new EndJoinResult(null, found.Explanation)
            : new EndJoinResult(
                new PlaceFlexCommand(
                    path,
                    new Placement(from.Position, from.OutwardHeadingRadians),
                    false,
                    a),
                found.Explanation);
    }

    /// <summary>The pose a port sheds at, in layout space.</summary>
    /// <param name="plan">The plan being edited.</param>
    /// <param name="library">The application's trusted piece catalogue.</param>
    /// <param name="port">The port.</param>
    /// <returns>Nothing when the plan has no such piece or the catalogue does not know it, or when the
    /// port is not one the piece has.</returns>
    private static PortPose? PoseOf(LayoutPlan plan, TrackLibrary library, PortRef port)
    {
        if (plan.Find(port.Piece) is not { } placed ||
            TrackLibraryPieces.DefinitionFor(library, placed) is not { } piece)
        {
            return null;
        }

        var ports = PieceShapes.Ports(piece, placed.At, placed.Mirrored);
        // An index outside 0 to Count-1 gives null rather than throwing. With three ports, only 0,
        // 1 and 2 resolve.
        return port.Port >= 0 && port.Port < ports.Count ? ports[port.Port] : null;
    }
}
