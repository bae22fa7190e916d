namespace Conductor.Geometry;

using System.Globalization;
using Conductor.Model;

/// <summary>
/// What taking the wobble out of a bent run would give, and what it would cost.
///
/// The offer is worked out before anything is changed, because the whole point is that
/// the user decides: the count of segments that go, the curvature, and how far the
/// middle of the run moves are the numbers taken into the decision.
/// </summary>
/// <param name="Path">The tidier path, or <c>null</c> when the run cannot be restated faithfully (or is already plain).</param>
/// <param name="SegmentsBefore">How many straight-and-curve segments the run has now.</param>
/// <param name="SegmentsAfter">How many it would have; the same again when there is nothing to gain.</param>
/// <param name="MinimumRadiusAfterMm">
/// The tightest bend the tidier run keeps, or the current run's when there is no offer.
/// </param>
/// <param name="WorstShiftMm">
/// How far the middle of the run would move, at its worst, when restated as the tidier
/// path. Both ends stay exactly where they are.
/// </param>
/// <param name="Explanation">
/// What the offer is, or why there is none.
/// </param>
public readonly record struct RegulariseOffer(
    FlexPath? Path,
    int SegmentsBefore,
    int SegmentsAfter,
    double MinimumRadiusAfterMm,
    double WorstShiftMm,
    string Explanation)
{
    /// <summary>Whether there is a tidier shape on offer at all.</summary>
    public bool Possible => Path is not null;
}

/// <summary>
/// Finding the simplest run the two ends allow, so a bent section near a joint can be
/// taken out.
///
/// Both ends of a run are held still, because that is what a junction needs. So the run
/// is restated as a fitted path between the same two end poses.
/// </summary>
public static class Regularise
{
    /// <summary>
    /// A run of at most this many segments that turns the same way throughout is already
    /// plain and is not offered to be simplified any further.
    /// </summary>
    public const int AlreadyTidySegments = 2;

    /// <summary>
    /// A tidier run that moves the rail by less than this, and has no fewer segments, is
    /// not offered: less than a millimetre is under any layout's measurement.
    /// </summary>
    public const double WorthOfferingMm = 1.0;

    /// <summary>
    /// The tidier run this one could become, or an offer with no path.
    ///
    /// The restatement keeps both end poses. It never restates either end: the junctions
    /// are exactly where they were.
    /// </summary>
    public static RegulariseOffer Offer(FlexPath path)
    {
        ArgumentNullException.ThrowIfNull(path);

        var before = path.Segments.Length;
        var (target, targetHeading) = FlexShapes.EndPose(path);

        // Both tests must pass. A two-segment reverse S still goes on to be refitted.
        if (before <= AlreadyTidySegments && Consistent(path))
        {
            return new RegulariseOffer(
                null,
                before,
                before,
                path.MinimumRadiusMm,
                0,
                "This run is already a plain curve - there is no wobble in it to take out.");
        }

        // The refit joins the origin at heading 0 to the run's end pose, so the end pose is the
        // only thing taken from the run.
        var restated = FlexFit.Explain(Point2.Origin, 0, target, targetHeading);
        var tidy = restated.Path;
        if (tidy is null)
        {
            // Nothing faithful can be put here without moving an end, and an end is where
            // the two sides of the layout already agree - so this is offered as nothing,
            // not moved anyway.
            return new RegulariseOffer(
                null,
                before,
                before,
                path.MinimumRadiusMm,
                0,
                "This run cannot be tidied without moving one of its ends: "
                + restated.Explanation);
        }

        var shift = WorstShiftMm(path, tidy);

        // An offer needs either a shift of at least 1 mm or fewer segments. Shifting 0.4 mm while
        // going from 3 to 2 segments is offered; 0.4 mm with 3 segments staying 3 is not.
        if (shift < WorthOfferingMm && tidy.Segments.Length >= before)
        {
            return new RegulariseOffer(
                null,
                before,
                tidy.Segments.Length,
                path.MinimumRadiusMm,
                shift,
                "This run is already as straight as tidying it would make it.");
        }

        return new RegulariseOffer(
            tidy,
            before,
            tidy.Segments.Length,
            tidy.MinimumRadiusMm,
            shift,
            Describe(before, tidy, shift));
    }

    /// <summary>
    /// What the user is being shown: the shape they have, the shape they would have, and
    /// what it costs - in the words a modeller would use for it.
    /// </summary>
    private static string Describe(int before, FlexPath tidy, double shiftMm)
    {
        // The invariant culture fixes the number format, and `:0` rounds to whole millimetres, so
        // R437.6 reads as R438.
        var shape = tidy.IsStraight
            ? "a straight"
            : tidy.Segments.Length == 1
                ? string.Create(CultureInfo.InvariantCulture, $"one curve at R{tidy.MinimumRadiusMm:0}")
                : string.Create(CultureInfo.InvariantCulture, $"{tidy.Segments.Length} curves, tightest R{tidy.MinimumRadiusMm:0}");

        return string.Create(
            CultureInfo.InvariantCulture,
            $"Tidy this run: {before} bends become {shape}. Both ends stay exactly where they are; the rail moves {shiftMm:0} mm at its worst.");
    }

    /// <summary>
    /// Whether the user's own segments turn the same way at every joint between them.
    ///
    /// Opposite turns back to back is the reverse S; a run that keeps one hand throughout
    /// is not treated as wobbly.
    /// </summary>
    private static bool Consistent(FlexPath path)
    {
        var sense = 0;
        foreach (var segment in path.Segments)
        {
            foreach (var curvature in new[] { segment.StartCurvature, segment.EndCurvature })
            {
                // The tolerance keeps straight ends from setting a hand. A straight between two
                // opposite turns is therefore still caught.
                var turn = curvature > 1e-9 ? 1 : curvature < -1e-9 ? -1 : 0;
                if (turn == 0)
                {
                    continue;
                }

                if (sense != 0 && turn != sense)
                {
                    return false;
                }

                // The first non-zero turn fixes the hand that every later one must match.
                sense = turn;
            }
        }

        return true;
    }

    /// <summary>
    /// How far apart the two runs are anywhere along their length.
    ///
    /// Both runs are sampled at the same fractions of their own lengths, and the widest
    /// gap between matching samples is the answer.
    /// </summary>
    public static double WorstShiftMm(FlexPath before, FlexPath after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // The loop takes 33 samples, 0 through 32, so both ends are included.
        const int samples = 32;

        var worst = 0.0;
        for (var i = 0; i <= samples; i++)
        {
            var fraction = i / (double)samples;
            // Samples are paired by fraction of each run's own length, not by nearest point. For
            // example, sample 16 is halfway along each run even when their lengths differ.
            var (a, _) = FlexShapes.PoseAt(before, before.LengthMm * fraction);
            var (b, _) = FlexShapes.PoseAt(after, after.LengthMm * fraction);
            worst = Math.Max(worst, a.DistanceTo(b));
        }

        return worst;
    }
}
