using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>
/// Re-fits every flex run to the pieces it connects, so moving a piece takes
/// the run between it and its neighbours with it.
/// </summary>
/// <remarks>
/// <para>
/// This is the behaviour the whole feature is for: drag a rigid piece and the
/// flex joined to it follows, which is what makes a layout composed with flex
/// editable as one. It is a geometric computation over the plan.
/// </para>
/// <para>
/// <b>Moving, then reshaping.</b> A run joined at both ends is moved to the
/// port of its first partner, then re-fitted across to the second. A run
/// joined at one end follows that partner with its shape intact.
/// </para>
/// <para>
/// A run with neither end joined is left alone, since it has no partner to
/// meet.
/// </para>
/// </remarks>
public static class FlexRelax
{
    /// <summary>
    /// How many sweeps are made, which is how far a chain of flex runs is
    /// followed down: each sweep carries the moves of one run to its neighbours.
    /// </summary>
    private const int Sweeps = 4;

    /// <summary>
    /// The plan with every flex run fitted to its neighbours.
    /// </summary>
    public static LayoutPlan Absorb(LayoutPlan plan, TrackLibrary library)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        LayoutPlan current = plan;
        // Each sweep lets a move travel one run further along a chain of flex. The early stop
        // relies on Settle returning the very plan it was given whenever it changes nothing.
        for (int sweep = 0; sweep < Sweeps; sweep++)
        {
            LayoutPlan before = current;
            // This enumerates the plan as it stood when the sweep began. Settle looks each run up
            // by id in the latest plan, so it sees its neighbours' newest positions.
            foreach (PlacedPiece piece in current.Pieces)
            {
                if (piece.IsFlex)
                {
                    current = Settle(current, library, piece.Id);
                }
            }

            if (ReferenceEquals(current, before))
            {
                break;
            }
        }

        return current;
    }

    /// <summary>
    /// One flex run reconciled with the pieces its ends now meet.
    /// </summary>
    private static LayoutPlan Settle(LayoutPlan plan, TrackLibrary library, PieceId id)
    {
        PlacedPiece? placed = plan.Find(id);
        if (placed?.Flex is not { } path)
        {
            return plan;
        }

        // Port 0 and port 1 are the run's start and end.
        PortPose? first = PartnerOf(plan, library, new PortRef(id, 0));
        PortPose? second = PartnerOf(plan, library, new PortRef(id, 1));
        if (first is null && second is null)
        {
            return plan;
        }

        // This is built from the mirrored path when the piece is mirrored. It is used only by the
        // one-end branch below.
        PieceDefinition definition = FlexPieces.Definition(
            placed.Mirrored ? path.Mirrored() : path);

        if (first is not null && second is not null)
        {
            // Both joined: the run is re-fitted across the gap between its
            // neighbours.
            FlexPath? between = FlexFit.BetweenPorts(first.Value, second.Value);
            // With no fit, the plan is returned unchanged and the run keeps its previous shape and
            // place.
            if (between is null)
            {
                return plan;
            }

            // The fit is made unmirrored, so it is mirrored back to match the piece's Mirrored
            // flag.
            FlexPath seated = placed.Mirrored ? between.Mirrored() : between;
            // The run's start is seated on the first partner's port, facing that port's outward
            // heading, so its shape leaves from there.
            return plan
                .MovePiece(id, new Placement(first.Value.Position, first.Value.OutwardHeadingRadians))
                .Reshape(id, seated);
        }

        // One joined: the run follows the piece it is joined to, with its
        // shape intact.
        PortPose anchor = (first ?? second)!.Value;
        // This is the index of the run's own end that is joined, which MateTo lines up with the
        // anchor.
        int joinedPort = first is null ? 1 : 0;
        return plan.MovePiece(id, PieceShapes.MateTo(definition, false, joinedPort, anchor));
    }

    /// <summary>
    /// Where the port the given one is joined to now lies, if it is joined and
    /// to a piece still in the plan.
    /// </summary>
    private static PortPose? PartnerOf(LayoutPlan plan, TrackLibrary library, PortRef port)
    {
        if (!plan.IsPortJoined(port))
        {
            return null;
        }

        // The first joint naming the port decides the answer. A missing partner or definition ends
        // the search with null rather than trying another joint.
        foreach (Joint joint in plan.Joints)
        {
            PortRef other;
            if (joint.A == port)
            {
                other = joint.B;
            }
            else if (joint.B == port)
            {
                other = joint.A;
            }
            else
            {
                continue;
            }

            PlacedPiece? partner = plan.Find(other.Piece);
            PieceDefinition? definition = partner is null
                ? null
                : library.DefinitionFor(partner);
            if (definition is null)
            {
                return null;
            }

            IReadOnlyList<PortPose> ports = PieceShapes.Ports(
                definition, partner!.At, partner.Mirrored);
            // A port index out of range for the partner's definition counts as no partner.
            return other.Port >= 0 && other.Port < ports.Count ? ports[other.Port] : null;
        }

        return null;
    }
}
