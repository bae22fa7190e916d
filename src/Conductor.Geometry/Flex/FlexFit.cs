using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>
/// The outcome of a flex fit: the run, or why there is none, in the model's voice.
/// </summary>
/// <remarks>
/// <para>
/// Value equality is compiler generated: this type carries no double, so the
/// structural and numeric equalities it acquires here agree exactly.
/// </para>
/// </remarks>
public readonly record struct FlexFitResult(FlexPath? Path, string Explanation)
{
    /// <summary>
    /// Whether the fit succeeded.
    /// </summary>
    public bool Fitted => Path is not null;
}

/// <summary>
/// Fits a run of flex between two ports: starting level with one and
/// arriving, in the direction the second is outward, at the other.
/// </summary>
/// <remarks>
/// <para>
/// <b>The method.</b> A shape that starts at a port going forwards begins as
/// an arc of one hand or length zero, and ends as one of the other hand or
/// length zero. Between the two it may turn either way once, and that turn is
/// the whole of the freedom, so it has exactly three forms: a straight, a bend
/// one way, and an S. The tangent length is solved from the two ends, and the
/// shortest that fits is taken.
/// </para>
/// <para>
/// <b>Refusal.</b> Where nothing fits forwards, because the two ends face
/// each other across less than a turning circle, the reply is the model's
/// "no, because..." rather than a curve nobody asked for. It names what is
/// wrong and how to move on.
/// </para>
/// </remarks>
public static class FlexFit
{
    /// <summary>
    /// Straighter than this, with the join between pieces kept faithfully, the
    /// piece is taken as a straight rather than given a radius of a kilometre.
    /// </summary>
    private const double StraightCurvature = 1e-6;

    /// <summary>
    /// Ends closer than this are the same place, which is not a thing to be
    /// fitted between.
    /// </summary>
    private const double CoincidentMm = 1e-6;

    /// <summary>
    /// The run of flex between two positions with each heading made.
    /// </summary>
    public static FlexPath? Between(Point2 from, double headingFrom, Point2 to,
        double headingTo) =>
        Explain(from, headingFrom, to, headingTo).Path;

    /// <summary>
    /// The run of flex that joins two ports, each making its outward heading.
    /// </summary>
    public static FlexPath? BetweenPorts(PortPose from, PortPose to)
    {
        // The far port's outward heading is turned by π because the run arrives travelling into
        // that port, against the way it faces out.
        return Between(from.Position, from.OutwardHeadingRadians,
            to.Position, to.OutwardHeadingRadians + System.Math.PI);
    }

    /// <inheritdoc cref="Between" />
    public static FlexFitResult ExplainPorts(PortPose from, PortPose to)
    {
        return Explain(from.Position, from.OutwardHeadingRadians,
            to.Position, to.OutwardHeadingRadians + System.Math.PI);
    }

    /// <param name="headingFrom">The heading at <paramref name="from"/>, radians.</param>
    /// <param name="headingTo">The heading at <paramref name="to"/>, radians.</param>
    /// <returns>
    /// The run that arrives where asked, or why none is the one that should.
    /// </returns>
    public static FlexFitResult Explain(Point2 from, double headingFrom, Point2 to,
        double headingTo)
    {
        // A span under CoincidentMm is refused here with its own message. Falling through would
        // give the solver a zero vector, and Refusal would then call the end "behind" (local X is
        // 0).
        Point2 delta = new(to.X - from.X, to.Y - from.Y);
        double span = System.Math.Sqrt((delta.X * delta.X) + (delta.Y * delta.Y));
        if (span < CoincidentMm)
        {
            return new FlexFitResult(null, "Those two ends are already in the same place.");
        }

        // The problem is solved in the frame of headingFrom, so the run always departs along +X
        // and only the relative turn matters.
        Point2 departure = new(1.0, 0.0);
        double turn = headingTo - headingFrom;
        Point2 arrival = new(System.Math.Cos(turn), System.Math.Sin(turn));

        // The delta is rotated by −headingFrom into that frame. For example, headingFrom = π/2 and
        // delta (0, 100) give local (100, 0), straight ahead.
        double cos = System.Math.Cos(headingFrom);
        double sin = System.Math.Sin(headingFrom);
        Point2 local = new(
             (delta.X * cos) + (delta.Y * sin),
             (delta.Y * cos) - (delta.X * sin));

        double? tangent = TangentLength(local, departure, arrival);
        // Without a positive tangent length, no forward shape of the three forms reaches the end.
        if (tangent is null or <= 0)
        {
            return new FlexFitResult(null, Refusal(local, arrival, span));
        }

        // Both arcs share the tangent length t, so v = t·t0 + 2t·h + t·t1. That makes h the unit
        // tangent at the join, and t was chosen so that h has length one.
        Point2 sum = new(departure.X + arrival.X, departure.Y + arrival.Y);
        Point2 half = new((local.X - (tangent.Value * sum.X)) / (2.0 * tangent.Value),
            (local.Y - (tangent.Value * sum.Y)) / (2.0 * tangent.Value));
        double heading = System.Math.Atan2(half.Y, half.X);
        // The first arc turns from the departure heading (0 in this frame) to the join. The second
        // turns from the join to the arrival. Signed keeps each turn within (−π, π].
        double firstHalf = Signed(heading - 0);
        double secondHalf = Signed(turn - heading);

        // Add drops pieces of zero length, so this can hold none, one or two segments.
        List<FlexSegment> segments = new(2);
        Add(segments, tangent.Value, firstHalf);
        Add(segments, tangent.Value, secondHalf);

        if (segments.Count == 0)
        {
            return new FlexFitResult(null, Refusal(local, arrival, span));
        }

        FlexPath path = Merge(segments);
        // The invariant culture keeps the decimal mark fixed, and ":0" rounds to whole
        // millimetres.
        string words = path.IsStraight
            ? string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{path.LengthMm:0} mm of flex, straight.")
            : string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{path.LengthMm:0} mm of flex, tightest radius {path.MinimumRadiusMm:0} mm.");
        return new FlexFitResult(path, words);
    }

    /// <param name="v">Where the position to fit is, from the departure point.</param>
    /// <param name="t1">The heading at that position.</param>
    /// <param name="t0">The direction of travel at the departure point.</param>
    private static double? TangentLength(Point2 v, Point2 t0, Point2 t1)
    {
        // The tangent vector of a constant curvature segment with turn theta
        // and tangent length t is t * (1 + cos theta, sin theta), and
        // 1 + cos theta = 2 cos^2(theta / 2), 1 - cos theta = 2 sin^2(theta / 2).
        // Adding the two with opposite signs on the S-bend's inner half turns
        // the condition into one quadratic equation in t, which this solves.
        Point2 sum = new(t0.X + t1.X, t0.Y + t1.Y);
        // Squaring |v − t(t0+t1)| = 2t gives slope·t² − 2·numerator·t + denominator = 0. For 100
        // mm straight ahead, sum is (2, 0), numerator is 200 and t = 10000 / 400 = 25, which gives
        // two 50 mm straights.
        double numerator = (v.X * sum.X) + (v.Y * sum.Y);
        double denominator = (v.X * v.X) + (v.Y * v.Y);
        // This is zero only when t0 and t1 are the same unit vector, so that |t0+t1| = 2.
        // Otherwise it is negative.
        double slope = (sum.X * sum.X) + (sum.Y * sum.Y) - 4.0;

        if (System.Math.Abs(slope) < 1e-12)
        {
            // The two headings are parallel, and the equation is linear.
            return numerator > 0 ? denominator / (2.0 * numerator) : null;
        }

        // A negative discriminant means no real t, so no form fits.
        double discriminant = (numerator * numerator) - (slope * denominator);
        if (discriminant < 0)
        {
            return null;
        }

        double root = System.Math.Sqrt(discriminant);
        double first = (numerator + root) / slope;
        double second = (numerator - root) / slope;

        // Only positive roots describe a forward run. The smaller one is the shortest fit, and
        // null means neither root qualified.
        double smallest = double.MaxValue;
        foreach (double candidate in new[] { first, second })
        {
            if (candidate > 0 && candidate < smallest)
            {
                smallest = candidate;
            }
        }

        return smallest == double.MaxValue ? null : smallest;
    }

    private static void Add(List<FlexSegment> into, double tangentLengthMm, double turnRadians)
    {
        // An arc turning θ with tangent length t has radius t / tan(θ/2). For θ = 90° and t = 100,
        // curvature is 0.01, radius 100 mm and length 157 mm.
        double curvature = System.Math.Tan(turnRadians / 2.0) / tangentLengthMm;
        // Below this, the arc is laid as a straight, whose two tangents of t each span 2t.
        if (System.Math.Abs(curvature) < StraightCurvature)
        {
            double length = tangentLengthMm * 2.0;
            if (length > 0)
            {
                into.Add(FlexSegment.Straight(length));
            }

            return;
        }

        double length2 = System.Math.Abs(turnRadians / curvature);
        if (length2 > 0)
        {
            into.Add(FlexSegment.Curving(length2, curvature));
        }
    }

    /// <summary>
    /// Joins runs of flex that meet faithfully, so a shape keeps the length of
    /// one piece rather than being two that happen to tangle.
    /// </summary>
    private static FlexPath Merge(List<FlexSegment> segments)
    {
        List<FlexSegment> merged = new(segments.Count);
        foreach (FlexSegment next in segments)
        {
            // Adjacent constant segments whose curvatures differ by less than StraightCurvature
            // become one segment. The merged one keeps the earlier curvature and the summed
            // length.
            if (merged.Count > 0
                && merged[^1].IsConstant
                && next.IsConstant
                && System.Math.Abs(merged[^1].StartCurvature - next.StartCurvature)
                    < StraightCurvature)
            {
                FlexSegment previous = merged[^1];
                merged[^1] = FlexSegment.Curving(
                    previous.LengthMm + next.LengthMm,
                    previous.StartCurvature);
                continue;
            }

            merged.Add(next);
        }

        return FlexPath.Of(merged);
    }

    /// <summary>
    /// The model's "no", saying what is in the way rather than only that it is.
    /// Flex is the model at its most approachable, so a refusal is written into
    /// it too: what is wrong, and what the user may do about it.
    /// </summary>
    private static string Refusal(Point2 v, Point2 t1, double spanMm)
    {
        // Local X at or below zero puts the far end level with or behind the departure line.
        if (v.X <= 0)
        {
            return string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"That end is {spanMm:0} mm behind this one. Flex leaves an end forwards; "
                + $"turn one of the two round, or lay a piece out of it first.");
        }

        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"No run of flex reaches that end over {spanMm:0} mm without doubling back. "
            + $"Move one end, or turn it to face the other.");
    }

    private static double Signed(double radians)
    {
        double value = Placement.Normalise(radians);
        // Anything above π is shifted down by 2π, so 3π/2 reads as −π/2, a turn the other way.
        return value > System.Math.PI ? value - (2 * System.Math.PI) : value;
    }
}
