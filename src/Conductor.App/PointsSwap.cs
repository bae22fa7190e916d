using System.Globalization;
using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.App;

/// <summary>The outcome of asking to put points where there are a straight.</summary>
public readonly record struct PointsSwap(IPlanCommand? Command, string Explanation);

/// <summary>
/// Puts points where a straight is, by laying the catalogue's turnout of the
/// same length over the top of it.
///
/// So the rule is: points adopt the piece. They do not move and everything
/// after them does not slide.
///
/// The join is a swap, not a delete and a re-lay: the piece keeps its id. And
/// because it is a plan-level command it lands on the history, so it can be
/// undone.
/// </summary>
public static class StraightToPoints
{
    // A turnout and a straight of that size are not allowed to disagree by
    // more than this before the catalogue is decided to have neither.
    private const double LengthToleranceMm = 1.0;

    /// <summary>What pressing the key again turns the points into.</summary>
    /// <remarks>
    /// Repeating the key walks all four arrangements.
    /// </remarks>
    public static PointsArrangement Next(PointsArrangement current)
    {
        // Steps to the next value, wrapping: 3 + 1 = 4, and 4 % 4 = 0, so the last arrangement is
        // followed by the first.
        return (PointsArrangement)(((int)current + 1) % 4);
    }

    /// <summary>What it is asked to become, in the same words the direction is taken in.</summary>
    public static PointsSwap Swap(LayoutPlan plan, TrackLibrary library,
        PieceId id, PointsArrangement how)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        PlacedPiece? placed = plan.Find(id);
        if (placed is null)
            return new PointsSwap(null, "There is no such piece.");

        var current = TrackLibraryPieces.DefinitionFor(library, placed);
        if (current is null)
            return new PointsSwap(null, "That piece is not in this catalogue.");

        // Turnouts are accepted as well as straights, so existing points can be swapped to another
        // arrangement.
        if (current.Form != PieceForm.Straight && current.Form != PieceForm.Turnout)
            return new PointsSwap(null, "Points go where a straight is. Pick a straight - a curve would have to change shape as well as gain a branch, and that moves everything after it.");

        double lengthMm = MainRoadLength(current);
        bool left = how is PointsArrangement.FacingLeft or PointsArrangement.TrailingLeft;
        // Facing and Trailing differ only in which way round the main road
        // runs. Asking for a Trailing one turns the whole thing end for end.
        bool endForEnd = how is PointsArrangement.TrailingRight or PointsArrangement.TrailingLeft;

        // Within LengthToleranceMm of the piece's length. It may return the other hand when none
        // of the asked hand fits.
        var target = Match(library, lengthMm, left);
        if (target is null)
            return new PointsSwap(null, NoTurnout(library, lengthMm, left));

        // A trailing arrangement is placed from the far end facing back, so the turnout's main
        // road covers the same stretch, reversed.
        var at = endForEnd ? TurnedEndForEnd(current, placed) : placed.At;

        // Turned round, the two main-road ends, ports 0 and 1, trade places. Port 2, the branch,
        // keeps its number.
        int[] map = endForEnd ? [1, 0, 2] : [0, 1, 2];
        // Mirroring makes up a wrong-handed match. Asking for left and getting a right-hand
        // turnout (Hand >= 0) gives true != false, so it is mirrored. A left-hand match gives
        // false.
        return new PointsSwap(
            new SwapPieceCommand(id, target.Code, at, left != (target.Hand < 0),
                map, string.Create(CultureInfo.InvariantCulture,
                    $"{Describe(how)} at {id}")),
            string.Create(CultureInfo.InvariantCulture,
                $"{Describe(how)} - {target.Code}"));
    }

    /// <summary>What taking the points out is asked to put back, and the command (empty when the branch is not empty).</summary>
    public static PointsSwap Straighten(LayoutPlan plan, TrackLibrary library, PieceId id)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        PlacedPiece? placed = plan.Find(id);
        if (placed is null || TrackLibraryPieces.DefinitionFor(library, placed) is not { } points)
            return new PointsSwap(null, "There is no such piece.");

        if (points.Form != PieceForm.Turnout)
            return new PointsSwap(null, "That is not a set of points.");

        // Here it is asked what straight to put back after points, which is
        // whatever nearly fits them.
        var straight = Nearest(library, PieceForm.Straight, points.LengthMm);
        // The first straight in catalogue order within tolerance is taken, which is not
        // necessarily the closest in length.
        if (straight is null)
            return new PointsSwap(null,
                "This catalogue has no straight the length of that turnout.");

        // Refuse before the swap, so a contextual menu is not handed a
        // command that leaves track joined to nothing.
        if (plan.IsPortJoined(new PortRef(id, 2)))
            return new PointsSwap(null,
                "There is track on the branch. Take that off first - straightening the points would leave it joined to nothing.");

        return new PointsSwap(
            // The branch port is dropped, not remapped: it has nothing to join.
            // The main road's two ends stay where they are.
            new SwapPieceCommand(id, straight.Code, placed.At,
                mirrored: false, portMap: [0, 1],
                string.Create(CultureInfo.InvariantCulture, $"Straighten {id}")),
            string.Create(CultureInfo.InvariantCulture,
                $"back to {straight.Code}"));
    }

    /// <summary>
    /// The placement those same points would have at the other end of their own
    /// row, taken from the far end of the main road and facing back along it.
    /// </summary>
    private static Placement TurnedEndForEnd(PieceDefinition definition, PlacedPiece piece)
    {
        // Port 1 is the far end of the main road. Its outward heading turned by π faces back along
        // the piece. The mirroring is passed in, so mirrored pieces turn about the right end.
        PortPose look = PieceShapes.Ports(definition, piece.At, piece.Mirrored)[1];
        return new Placement(look.Position, look.OutwardHeadingRadians + Math.PI);
    }

    /// <summary>The length of the main road, taken as the piece's length.</summary>
    private static double MainRoadLength(PieceDefinition definition)
    {
        return definition.LengthMm;
    }

    private static PieceDefinition? Match(TrackLibrary library, double lengthMm, bool left)
    {
        PieceDefinition? fallback = null;
        foreach (var piece in library.Pieces)
        {
            if (piece.Form != PieceForm.Turnout) continue;
            // For example, a 168 mm piece matches turnouts from 167 to 169 mm.
            if (Math.Abs(piece.LengthMm - lengthMm) > LengthToleranceMm) continue;

            // A turnout of the asked-for hand wins; the first of the other
            // hand is kept in case none does.
            bool handed = left == piece.Hand < 0;
            // The first of the asked hand in catalogue order wins.
            if (handed)
                return piece;
            fallback ??= piece;
        }
        return fallback;
    }

    private static PieceDefinition? Nearest(TrackLibrary library, PieceForm form, double lengthMm)
    {
        foreach (var piece in library.Pieces)
        {
            if (piece.Form != form) continue;
            if (Math.Abs(piece.LengthMm - lengthMm) > LengthToleranceMm) continue;
            return piece;
        }
        return null;
    }

    private static string NoTurnout(TrackLibrary library, double lengthMm, bool left)
    {
        // Distinct turnout lengths in ascending order.
        var turnouts = library.Pieces.Where(p => p.Form == PieceForm.Turnout)
            .Select(p => p.LengthMm).Distinct().OrderBy(l => l).ToList();
        if (turnouts.Count == 0)
            return "This catalogue has no turnouts at all.";

        // The nearest turnout length of either hand. A tie goes to the shorter, since the list is
        // ascending and OrderBy keeps that order: at 100 mm, 90 beats 110.
        double nearest = turnouts.OrderBy(l => Math.Abs(l - lengthMm)).First();
        string hand = left ? "left-hand" : "right-hand";

        // Lengths are rounded to whole millimetres. A 168.3 mm straight against a 170 mm turnout
        // reads as 168, 170 and a 2 mm shift.
        return string.Create(CultureInfo.InvariantCulture,
            $"That straight is {lengthMm:0} mm and the nearest {hand} turnout is {nearest:0} mm. Swapping it would shift everything after it by {Math.Abs(nearest - lengthMm):0} mm. Lay a {nearest:0} mm straight there first.");
    }

    /// <summary>
    /// TrailingLeft, and any value outside the four, fall to the last arm.
    /// </summary>
    private static string Describe(PointsArrangement how) => how switch
    {
        PointsArrangement.FacingRight => "Facing points, right hand",
        PointsArrangement.FacingLeft => "Facing points, left hand",
        PointsArrangement.TrailingRight => "Trailing points, right hand",
        _ => "Trailing points, left hand",
    };
}
