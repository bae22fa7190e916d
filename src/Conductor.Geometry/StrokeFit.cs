using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>What <see cref="StrokeFit.Fit"/> made of a hand-drawn stroke, and where the line runs.</summary>
/// <remarks>
///  The drawn line is a guide, not a track. <paramref name="Path"/> is track that follows it; the
///  stroke and the track are kept side by side so the difference between them is something the
///  designer is shown, not something they are left to guess at.
/// </remarks>
/// <param name="Path">The fitted flex, or <see langword="null"/> when there was nothing to fit.</param>
/// <param name="At">Where <paramref name="Path"/> starts; its heading is the direction of travel.</param>
/// <param name="WorstDeviationMm">How far the fitted line strays from the stroke, worst point, mm.</param>
/// <param name="Explanation">One sentence, plain.</param>
public readonly record struct StrokeFitResult(FlexPath? Path, Placement At, double WorstDeviationMm, string Explanation)
{
    /// <summary>True when the stroke gave us track to place.</summary>
    public bool Fitted => Path is not null;
}

/// <summary>
///  Turns a freehand line into flexible track that follows it.
/// </summary>
/// <remarks>
///  <para><b>A stroke is a guide, not a track.</b> The fitted line's worst deviation from the
///  stroke, in mm, is returned rather than only applied. Whether that is good enough is the
///  user's call, on the canvas.</para>
///
///  <para><b>The stroke is followed, not the chord.</b> The stroke is split wherever the one-curve
///  fit strays beyond tolerance, and each piece is fitted again between its own ends, down to a
///  fixed depth.</para>
/// </remarks>
public static class StrokeFit
{
    /// <summary>How many times a stroke may be split before the fit is accepted as it stands.</summary>
    private const int MaxDepth = 7;

    /// <summary>The smallest half-window a tangent is measured over, in points.</summary>
    private const int MinHalfWindow = 4;

    /// <summary>Turn between two strokes of the pen that marks a flick at an end of the stroke.</summary>
    private const double FlickRadians = 1.9198621771937625; // 110 deg

    /// <summary>How far in from each end, as a fraction of the points, a flick is looked for.</summary>
    private const double FlickFraction = 0.25;

    /// <summary>Fits flex track to a stroke.</summary>
    /// <param name="stroke">Layout-space points, from the start of the drag to its end. At least two.</param>
    /// <param name="toleranceMm">Allowed deviation from the stroke, in mm. Must be positive.</param>
    /// <param name="startsAt">Where the track meets where the user began; its outward heading, not its direction of travel.</param>
    /// <param name="finishesAt">Likewise where it lands. Both are optional: a stroke with neither still gives a usable curve.</param>
    public static StrokeFitResult Fit(IReadOnlyList<Point2> stroke, double toleranceMm, PortPose? startsAt = null, PortPose? finishesAt = null)
    {
        // An empty stroke is not rejected here; it falls through to the dab result below.
        ArgumentNullException.ThrowIfNull(stroke);

        // A zero, negative or tiny tolerance is raised to 0.001 mm rather than refused, so the
        // spacing and span below stay positive.
        double tolerance = Math.Max(toleranceMm, 1.0e-3);

        // Points closer together than a third of the tolerance are thinned out, but the spacing
        // never drops below 1 µm.
        double spacing = Math.Max(tolerance / 3.0, 1.0e-3);

        // Thin builds a new list, so Trim's in-place removals never touch the caller's stroke.
        // Thinning comes first so that flick turns are measured between points at least the
        // spacing apart.
        List<Point2> points = Trim(Thin(stroke, spacing));
        // Worked: a 3 mm tolerance gives 1 mm spacing and a 6 mm floor, so the 10 mm minimum
        // applies. At a 6 mm tolerance the floor is 12 mm.
        double minimumLength = Math.Max(MinimumLengthMm, spacing * 6.0);

        if (points.Count < 2 || Polyline.Length(points) < minimumLength)
        {
            return new StrokeFitResult(null, Placement.Default, 0.0,
                FormattableString.Invariant(
                    $"That is a dab rather than a stroke - draw at least {minimumLength:0} mm of track."));
        }

        double[] lengths = Cumulative(points);

        // The ends the curve sets off from. With none given it faces the way the pen travelled.
        double span = Math.Max(tolerance * 6.0, spacing * 3.0);
        // Worked: a 1 mm tolerance gives a spacing of about 0.33 mm and a 6 mm tangent span. A
        // start port's outward heading already points along the track, so it is used as it is.
        Placement start = startsAt is { } a
            ? new Placement(a.Position, a.OutwardHeadingRadians)
            : new Placement(points[0], HeadingAt(points, lengths, 0, span));
        // Arriving at a port means travelling against its outward heading, hence the half turn.
        Placement finish = finishesAt is { } b
            ? new Placement(b.Position, b.OutwardHeadingRadians + Math.PI)
            : new Placement(points[^1], HeadingAt(points, lengths, points.Count - 1, span));

        var segments = new List<FlexSegment>();
        double worst = 0.0;
        // Segments are appended in stroke order. worst ends as the largest stray of any accepted
        // piece, which can exceed the tolerance when the depth limit forced acceptance.
        if (!Follow(points, lengths, 0, points.Count - 1, start, finish, tolerance, span, 0, segments, ref worst))
        {
            return new StrokeFitResult(null, Placement.Default, 0.0,
                "No run of track follows that stroke - it doubles back on itself. Draw it as two strokes, or start again.");
        }

        var path = FlexPath.Of(segments);
        // At is the start placement, which is where the first segment begins.
        return new StrokeFitResult(path, start, worst, Describe(path, worst));
    }

    // ------------------------------------------------------------------ per piece

    private static bool Follow(IReadOnlyList<Point2> points, IReadOnlyList<double> lengths,
                               int lo, int hi, Placement from, Placement to, double toleranceMm, double spanMm, int depth,
                               List<FlexSegment> into, ref double worst)
    {
        // The first and last sample of a slice are where the cut was decided, not something the
        // fit is measured against.
        int cut = -1;
        // A null curve is handled as no single curve joining the two placements, and the slice is
        // then split at its middle instead.
        FlexPath? inDirection = FlexFit.Between(from.Origin, from.HeadingRadians, to.Origin, to.HeadingRadians);
        if (inDirection is not null)
        {
            (double stray, int worstAt) = Stray(points, lo, hi, inDirection, from);
            // A fit is accepted when it is close enough, at the depth limit, or when the slice
            // spans fewer than four intervals and cannot keep two samples on each side of a cut.
            if (stray <= toleranceMm || depth >= MaxDepth || hi - lo < MinHalfWindow)
            {
                into.AddRange(inDirection.Segments);
                worst = Math.Max(worst, stray);
                return true;
            }
            // Reaching here means the slice spans at least four intervals and some interior point
            // strayed beyond tolerance, so worstAt is a real interior index.
            cut = worstAt;
        }
        else if (depth >= MaxDepth || hi - lo < MinHalfWindow)
        {
            // With no curve and no room to split, the whole stroke fails, and the false
            // short-circuits every caller above.
            return false;
        }

        // Split where the one-curve fit strays furthest, or in the middle when there was no
        // curve to measure. Each half is fitted on its own, meeting at the stroke's heading there.
        if (cut < 0)
        {
            cut = (lo + hi) / 2;
        }

        // Keep the cut at least two samples in from either end of the slice.
        cut = Math.Clamp(cut, lo + 2, hi - 2);

        // The slice spans at least four intervals here, so the clamp range is never empty. Both
        // halves share the cut sample and its heading, so the pieces meet tangent to each other.
        var mid = new Placement(points[cut], HeadingAt(points, lengths, cut, spanMm));
        // The left half goes first to keep the segments in stroke order. Seven levels allow at
        // most 128 pieces.
        return Follow(points, lengths, lo, cut, from, mid, toleranceMm, spanMm, depth + 1, into, ref worst)
            && Follow(points, lengths, cut, hi, mid, to, toleranceMm, spanMm, depth + 1, into, ref worst);
    }

    /// <summary>How far, and at which point, the stroke strays from <paramref name="path"/> laid at <paramref name="at"/>.</summary>
    private static (double Stray, int Cut) Stray(IReadOnlyList<Point2> points, int lo, int hi, FlexPath path, Placement at)
    {
        // The fitted points are in the path's own frame and are moved to layout space before
        // measuring.
        Point2[] fitted = FlexShapes.Points(path);
        var laidOut = new Point2[fitted.Length];
        for (int i = 0; i < fitted.Length; i++)
        {
            laidOut[i] = at.ToLayout(fitted[i]);
        }

        double worst = 0.0;
        int cut = -1;
        // Only interior samples count. The cut stays -1 when the slice has no interior samples or
        // all of them lie on the laid-out line.
        for (int i = lo + 1; i < hi; i++)
        {
            // The distance is to the sampled polyline, not to the exact curve.
            double d = Polyline.DistanceTo(laidOut, points[i]);
            if (d > worst)
            {
                worst = d;
                cut = i;
            }
        }
        return (worst, cut);
    }

    /// <summary>Tangent to the stroke at a point, as the direction of travel. Radians.</summary>
    /// <remarks>
    ///  The window widens on both sides until it covers the span, and near an end it is shifted
    ///  inward so that it stays inside the stroke.
    /// </remarks>
    private static double HeadingAt(IReadOnlyList<Point2> points, IReadOnlyList<double> lengths, int index, double spanMm)
    {
        int n = points.Count;
        if (n < 2)
        {
            return 0.0;
        }

        var half = MinHalfWindow;
        // One half-width serves both sides, so whichever side needs more points to cover the span
        // sets the width. Worked: points 1 mm apart and a 6 mm span give a half of 6, a 13-point
        // window, away from the ends.
        while (index - half > 0 && lengths[index] - lengths[index - half] < spanMm)
        {
            half++;
        }
        while (index + half < n - 1 && lengths[index + half] - lengths[index] < spanMm)
        {
            half++;
        }

        int from = index - half;
        int to = index + half;
        // Near an end the window slides inward and keeps its width where the stroke allows.
        // Worked: 20 points, index 0 and half 4 give points 0 to 8.
        if (from < 0)
        {
            to = Math.Min(n - 1, to - from);
            from = 0;
        }
        if (to > n - 1)
        {
            from = Math.Max(0, from - (to - (n - 1)));
            to = n - 1;
        }

        int count = to - from + 1;
        if (count < 2)
        {
            return 0.0;
        }

        // The chord across the window. With fewer than five points there is too little to fit a
        // curve to, and the chord direction is the answer.
        double at = Math.Atan2(points[to].Y - points[from].Y, points[to].X - points[from].X);
        // Only a stroke of fewer than five points gets here, because the shift keeps the window at
        // full width otherwise.
        if (count < 5)
        {
            return at;
        }

        // Least-squares fit of v = c0 + c1·u + c2·u² in the chord's frame, centred on the point.
        // The slope c1 there is the correction to the chord direction.
        double cos = Math.Cos(at);
        double sin = Math.Sin(at);
        // u runs along the chord and v across it, with the origin at the point, so the slope at
        // the point is c1.
        Point2 point = points[index];

        double s0 = 0.0, s1 = 0.0, s2 = 0.0, s3 = 0.0, s4 = 0.0;
        double sY = 0.0, sYt = 0.0, sYT2 = 0.0;
        for (int i = from; i <= to; i++)
        {
            double dx = points[i].X - point.X;
            double dy = points[i].Y - point.Y;
            double u = dx * cos + dy * sin;
            double v = dy * cos - dx * sin;
            double u2 = u * u;
            s0 += 1.0;
            s1 += u;
            s2 += u2;
            s3 += u2 * u;
            s4 += u2 * u2;
            sY += v;
            sYt += u * v;
            sYT2 += u2 * v;
        }

        // Determinant of the normal equations, expanded along the first row.
        double determinant = s0 * (s2 * s4 - s3 * s3) - s1 * (s1 * s4 - s3 * s2) + s2 * (s1 * s3 - s2 * s2);
        // The determinant depends only on the u positions. It vanishes when they take fewer than
        // three distinct values.
        if (Math.Abs(determinant) < 1.0e-12)
        {
            // The window is collinear. The chord is the only heading the pen is known to have aimed at.
            return at;
        }

        // Cramer's rule: the second column replaced by the right-hand side gives the slope.
        double c = s0 * (sYt * s4 - sYT2 * s3) - sY * (s1 * s4 - s3 * s2) + s2 * (s1 * sYT2 - s2 * sYt);

        // The slope becomes an angle off the chord: a slope of 0.1 adds about 0.0997 rad.
        double curvature = Math.Atan2(c / determinant, 1.0);
        return at + curvature;
    }

    /// <summary>Drops points closer than <paramref name="spacingMm"/> to the last one kept, always keeping the stroke's last point.</summary>
    private static List<Point2> Thin(IReadOnlyList<Point2> stroke, double spacingMm)
    {
        var kept = new List<Point2>(stroke.Count);
        foreach (Point2 p in stroke)
        {
            // Distance is measured from the last kept point, so many tiny steps still add a point
            // once they add up to the spacing.
            if (kept.Count == 0 || kept[^1].DistanceTo(p) >= spacingMm)
            {
                kept.Add(p);
            }
        }

        // The point the user finished on is kept even when it is closer than the spacing.
        if (stroke.Count > 0 && kept.Count > 0 && kept[^1].DistanceTo(stroke[^1]) > 1.0e-6)
        {
            kept.Add(stroke[^1]);
        }

        return kept;
    }

    /// <summary>Cuts a flick off either end of the stroke.</summary>
    /// <remarks>
    ///  A turn sharper than <see cref="FlickRadians"/> within <see cref="FlickFraction"/> of the
    ///  points from an end drops everything beyond it on that side. The middle of the stroke is
    ///  left as drawn.
    /// </remarks>
    private static List<Point2> Trim(List<Point2> points)
    {
        // Fewer than six points are left as drawn. Otherwise the list is changed in place.
        if (points.Count < 6)
        {
            return points;
        }

        // The finishing end first.
        int limit = Math.Max(2, (int)(points.Count * FlickFraction));
        // Worked: with 20 points the limit is 5, and turns are checked at 18 down to 15. Removing
        // from i drops the turning point too. The scan runs inward from the end, so the flick
        // nearest the end is the one cut.
        for (int i = points.Count - 2; i > points.Count - 1 - limit; i--)
        {
            if (Turn(points, i) > FlickRadians)
            {
                points.RemoveRange(i, points.Count - i);
                break;
            }
        }

        // Trimming the end may leave too few points to look at the start.
        if (points.Count < 6)
        {
            return points;
        }

        // The limit is recomputed on the shortened list. Turns are checked from 2 up to limit - 1,
        // so a limit of 2 checks none. Removing the first i points makes point i the new start.
        limit = Math.Max(2, (int)(points.Count * FlickFraction));
        for (int i = 2; i < limit; i++)
        {
            if (Turn(points, i) > FlickRadians)
            {
                points.RemoveRange(0, i);
                break;
            }
        }

        return points;
    }

    /// <summary>Angle between the stroke of the pen entering a point and the one leaving it, in radians.</summary>
    private static double Turn(IReadOnlyList<Point2> points, int index)
    {
        // The first angle is the step into the point and the second the step out of it, so the
        // index must lie between 1 and Count - 2.
        double leaving = Math.Atan2(points[index].Y - points[index - 1].Y, points[index].X - points[index - 1].X);
        double arriving = Math.Atan2(points[index + 1].Y - points[index].Y, points[index + 1].X - points[index].X);
        return Placement.AngleBetween(leaving, arriving);
    }

    private static double[] Cumulative(IReadOnlyList<Point2> points)
    {
        var sums = new double[points.Count];
        for (int i = 1; i < points.Count; i++)
        {
            // sums[0] is zero, and each entry is the path length up to that point and never
            // decreases. HeadingAt measures its spans with these.
            sums[i] = sums[i - 1] + points[i - 1].DistanceTo(points[i]);
        }
        return sums;
    }

    private static string Describe(FlexPath path, double worstMm)
    {
        // Invariant formatting keeps a point as the decimal separator whatever the user's culture.
        string shape = path.IsStraight
            ? FormattableString.Invariant($"{path.LengthMm:0} mm of flex, straight")
            : FormattableString.Invariant($"{path.LengthMm:0} mm of flex in {path.Segments.Length} {(path.Segments.Length == 1 ? "curve" : "curves")}, tightest radius {path.MinimumRadiusMm:0} mm");
        return FormattableString.Invariant($"{shape} - within {worstMm:0.0} mm of the stroke");
    }

    /// <summary>A stroke shorter than this gives nothing to follow — a dab of the pen, not a line.</summary>
    private const double MinimumLengthMm = 10.0;
}
