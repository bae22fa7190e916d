using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// Constructors for the sample layouts the console can build.
/// </summary>
/// <remarks>
/// Every one is built by <em>laying</em> pieces, not by arithmetic: the builder connects ports,
/// so a curve or a turnout is measured the same way as a straight. Where a figure closes, the
/// gap is measured before the builder joins the two ends.
/// </remarks>
public static class SampleLayouts
{
    /// <summary>A plain straight.</summary>
    public const string Straight = "ST-200";

    /// <summary>A curve; sixteen of them make a ring.</summary>
    public const string Curve = "ST-225";

    /// <summary>The right-hand turnout.</summary>
    public const string RightTurnout = "ST-240";

    /// <summary>The left-hand turnout.</summary>
    public const string LeftTurnout = "ST-241";

    /// <summary>
    /// How many curves make half a ring.
    /// </summary>
    private const int HalfCircle = 8;

    /// <summary>
    /// Sample A, "Passing loop": the main line runs straight out of the first turnout's through
    /// port to a second turnout; the siding leaves the first turnout's diverging port and joins
    /// the second turnout's diverging port. The main comes back round curves and straights to
    /// the first turnout's root end.
    /// </summary>
    public static SampleLayout PassingLoop(TrackLibrary library)
    {
        // Every sample checks its catalogue first, before a builder is made from it.
        ArgumentNullException.ThrowIfNull(library);

        PlanBuilder builder = new(library);

        // the first turnout: the main runs straight out of its through port, the siding leaves
        // its diverging port
        PieceId left = builder.Place(RightTurnout, Placement.Default);

        // the main run between the two turnouts
        PortRef afterLeft = builder.Run(new PortRef(left, 1), Straight, 4);

        // the far turnout, attached by its through port
        PieceId middle = builder.Attach(afterLeft, RightTurnout, true, 1);

        // the siding: a curve away from the main, a straight, and a curve back
        PieceId outCurve = builder.Attach(new PortRef(left, 2), Curve, true, 0);
        // The siding's middle is two straights between the outward and the returning curve.
        PortRef afterOut = builder.Run(new PortRef(outCurve, 1), Straight, 2);
        PieceId back = builder.Attach(afterOut, Curve, true, 0);

        // the siding's join with the far turnout, measured before it is made
        double loopStrain = builder.GapMm(new PortRef(back, 1), new PortRef(middle, 2));
        // The gap is read first because joining the two ports leaves no gap to measure afterwards.
        builder.Join(new PortRef(back, 1), new PortRef(middle, 2));

        // the main line back: curves, straights and curves again from the far turnout's root
        PortRef fan = builder.Run(new PortRef(middle, 0), Curve, 8);
        // Six straights separate the two runs of eight curves, each of which is a half ring, so
        // the main line's return is an oval rather than a circle.
        PortRef turn = builder.Run(fan, Straight, 6);
        PortRef back2 = builder.Run(turn, Curve, 8);

        // the main line's closure with the first turnout's root, measured before it is made
        double closureStrain = builder.GapMm(back2, new PortRef(left, 0));

        // This join closes the main line onto the first turnout's root, port 0, which nothing else
        // has used.
        builder.Join(back2, new PortRef(left, 0));

        return new SampleLayout
        {
            Name = "Passing loop",
            Plan = builder.Plan,
            Turnouts = [left, middle],
            LoopStrainMm = loopStrain,
            ClosureStrainMm = closureStrain,
        };
    }

    /// <summary>
    /// Sample B, "Circle": sixteen curves in a ring.
    /// </summary>
    /// <remarks>
    /// Laid as one run from one placed curve, then closed back onto that curve's own port.
    /// Turnouts are not part of it - only curved line.
    /// </remarks>
    public static SampleLayout Circle(TrackLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);

        PlanBuilder builder = new(library);

        // one curve placed, fifteen more run from it
        PieceId root = builder.Place(Curve, Placement.Default);
        // Fifteen curves after the placed one make sixteen, a full ring, so the far end should
        // come back to the root's port 0.
        PortRef atFar = builder.Run(new PortRef(root, 1), Curve, 15);

        // the ring's closing gap, measured before the builder joins it
        double closureStrainMm = builder.GapMm(atFar, new PortRef(root, 0));
        // The join is made whatever the measured gap; a caller judges the ring by ClosureStrainMm.
        builder.Join(atFar, new PortRef(root, 0));

        return new SampleLayout
        {
            Name = "Circle",
            Plan = builder.Plan,
            Turnouts = [],
            ClosureStrainMm = closureStrainMm,
        };
    }

    /// <summary>
    /// Sample C, "Circles": <paramref name="count"/> rings of sixteen curves, laid on a square
    /// grid - measures how things behave as the layout grows.
    /// </summary>
    /// <param name="count">How many rings to lay; at least one.</param>
    /// <param name="pitchMm">
    /// Centre-to-centre spacing of the grid the rings are placed on, in millimetres.
    /// </param>
    public static SampleLayout Circles(TrackLibrary library, int count, double pitchMm = 1200d)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);

        PlanBuilder builder = new(library);
        // This is the smallest square grid that holds every ring. For example, count 5 gives side
        // 3, and count 1 gives side 1.
        int side = (int)Math.Ceiling(Math.Sqrt(count));

        for (int index = 0; index < count; index++)
        {
            // The rings are placed row by row: the column is index % side and the row is index /
            // side. With side 3 and a pitch of 1200, index 4 sits at (1200, 1200).
            Point2 centre = new(index % side * pitchMm, index / side * pitchMm);
            PieceId root = builder.Place(Curve, new Placement(centre, 0d));
            PortRef atFar = builder.Run(new PortRef(root, 1), Curve, 15);

            // the builder closes each ring onto its first curve
            builder.Join(atFar, new PortRef(root, 0));
        }

        return new SampleLayout
        {
            Name = "Circles",
            Plan = builder.Plan,
            Turnouts = [],
        };
    }

    /// <summary>
    /// A single straight line <paramref name="pieces"/> long, with no curvature at all - the
    /// simplest possible layout, laid end to end.
    /// </summary>
    /// <param name="library">The track catalogue; <see cref="Straight"/> is chosen from it.</param>
    /// <param name="pieces">How many straights to lay end to end; at least one.</param>
    public static SampleLayout Line(TrackLibrary library, int pieces)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentOutOfRangeException.ThrowIfLessThan(pieces, 1);

        PlanBuilder builder = new(library);
        PieceId root = builder.Place(Straight, Placement.Default);
        // A single piece is just the placed straight; the run adds the other pieces - 1, so the
        // line holds exactly pieces straights.
        if (pieces > 1)
        {
            builder.Run(new PortRef(root, 1), Straight, pieces - 1);
        }

        return new SampleLayout
        {
            Name = "Line",
            Plan = builder.Plan,
            Turnouts = [],
        };
    }

    /// <summary>
    /// A main line of turnouts laid one after another through their port 1, each with a siding of
    /// sidingLength straights off its port 2.
    /// </summary>
    public static SampleLayout Ladder(TrackLibrary library, int turnouts, int sidingLength = 4)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentOutOfRangeException.ThrowIfLessThan(turnouts, 1);

        PlanBuilder builder = new(library);
        List<PieceId> leftHandTurnouts = new(turnouts);

        // the first turnout is the root; the main line runs straight out of its through port
        // (port 1) and each one after hangs off the previous one's through port
        PieceId first = builder.Place(RightTurnout, Placement.Default);
        leftHandTurnouts.Add(first);

        // the siding off the diverging port (port 2) is a run of straights
        builder.Run(new PortRef(first, 2), Straight, sidingLength);

        PortRef mainFromPrevious = new(first, 1);
        for (int index = 1; index < turnouts; index++)
        {
            // Each later turnout is attached by its root, port 0, so the main line carries on out
            // of its port 1 as it does from the first turnout.
            PieceId next = builder.Attach(mainFromPrevious, RightTurnout, false, 0);
            leftHandTurnouts.Add(next);
            // this turnout's own siding is straight too
            builder.Run(new PortRef(next, 2), Straight, sidingLength);
            // The next turnout hangs off this one's through port.
            mainFromPrevious = new PortRef(next, 1);
        }

        // The turnouts are listed in the order they were laid, with the root first.
        return new SampleLayout
        {
            Name = "Ladder",
            Plan = builder.Plan,
            Turnouts = [.. leftHandTurnouts],
        };
    }
}

/// <summary>
/// A named sample layout: the plan that was built, the turnouts in it, and the gaps measured
/// while it was closed.
/// </summary>
public sealed record SampleLayout
{
    public required string Name { get; init; }

    public required LayoutPlan Plan { get; init; }

    /// <summary>
    /// The turnouts in the order the sample laid them; empty when the layout has none.
    /// </summary>
    public required IReadOnlyList<PieceId> Turnouts { get; init; }

    /// <summary>
    /// How far the last piece laid missed the port it was closed onto, in millimetres, measured
    /// before the join - zero when there was nothing to close.
    /// </summary>
    public double ClosureStrainMm { get; init; }

    /// <summary>
    /// How far the siding of <see cref="SampleLayouts.PassingLoop"/> missed the far turnout's
    /// diverging port, in millimetres, measured before the join - separate from
    /// <see cref="ClosureStrainMm"/>, which measures only the main line's closure.
    /// </summary>
    public double LoopStrainMm { get; init; }
}
