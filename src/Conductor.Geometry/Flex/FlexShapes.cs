using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>
/// Where a run of flex goes, and the points to stroke it as, with the length
/// exact rather than approximated.
/// </summary>
/// <remarks>
/// <para>
/// The shape is swept rather than solved: the heading turns at the rate the
/// curvature says, with exactly straight runs taken outright. A curvature
/// profile has no closed-form position in general, since the integral of
/// <em>cos</em> of a quadratic has none, so sweeping is the answer here.
/// </para>
/// <para>
/// The length, by contract, is measured along the curve at every point, and a
/// shape is a polyline through sampled positions, so the two agree only if the
/// sampling is fine enough for their difference to be invisible. The step is
/// therefore bounded by both angle and distance, and a degenerate case still
/// gets one step rather than producing no points at all.
/// </para>
/// </remarks>
public static class FlexShapes
{
    /// <summary>
    /// The angle turned per sample on a bent segment, in degrees. Three and
    /// three quarters over a 120 degree run gives thirty two points, which a
    /// track line does not show as anything but a curve.
    /// </summary>
    private const double DegreesPerSample = 3.75;

    /// <summary>
    /// The distance advanced per sample at most, in millimetres, so a straight
    /// crossing a layout is not drawn as three chords for want of a bend in it.
    /// </summary>
    private const double MaxStepMm = 25.0;

    /// <summary>
    /// The position and heading of a path's end, measured from its start.
    /// </summary>
    public static (Point2 Position, double Heading) EndPose(this FlexPath path)
    {
        ArgumentNullException.ThrowIfNull(path);
        return path.PoseAt(path.LengthMm);
    }

    /// <summary>The position of a path's end, measured from its start.</summary>
    public static Point2 EndPoint(this FlexPath path) => path.EndPose().Position;

    /// <summary>The heading of a path's end, in radians anticlockwise.</summary>
    public static double EndHeadingRadians(this FlexPath path) => path.EndPose().Heading;

    /// <summary>
    /// The position and heading at a point along a path, measured from the
    /// start.
    /// </summary>
    public static (Point2 Position, double Heading) PoseAt(this FlexPath path, double alongMm)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The distance is clamped, so negative values give the start pose and values past the end
        // give the end pose.
        double along = System.Math.Clamp(alongMm, 0.0, path.LengthMm);

        Point2 position = Point2.Origin;
        double heading = 0;
        foreach (FlexSegment segment in path.Segments)
        {
            if (along <= 0)
            {
                break;
            }

            // Each segment is crossed whole, or only as far as the distance left. The offset is 0
            // because the crossing begins at the segment's start.
            double piece = System.Math.Min(along, segment.LengthMm);
            (Point2 at, double direction) = Traverse(position, heading, segment, 0, piece);
            position = at;
            heading = direction;
            along -= piece;
        }

        return (position, heading);
    }

    /// <summary>
    /// The points a path is drawn through, starting at its start.
    /// </summary>
    public static Point2[] Points(this FlexPath path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // Steps are counted first so the array fits exactly: one point per step, plus the origin.
        int total = 0;
        foreach (FlexSegment segment in path.Segments)
        {
            total += StepsFor(segment);
        }

        var points = new Point2[total + 1];
        points[0] = Point2.Origin;

        Point2 position = Point2.Origin;
        double heading = 0;
        int written = 1;
        foreach (FlexSegment segment in path.Segments)
        {
            int steps = StepsFor(segment);
            double step = segment.LengthMm / steps;

            for (int index = 0; index < steps; index++)
            {
                (position, heading) = Traverse(
                    position, heading, segment, index * step, step);
                points[written++] = position;
            }
        }

        return points;
    }

    /// <summary>
    /// Advances along one segment, which is a straight when the curvature is
    /// zero and an arc otherwise.
    /// </summary>
    private static (Point2 Position, double Heading) Traverse(
        Point2 from, double heading, FlexSegment segment, double offsetMm, double distanceMm)
    {
        // A zero or negative distance leaves the pose where it is.
        if (distanceMm <= 0)
        {
            return (from, heading);
        }

        if (segment.IsConstant)
        {
            double curvature = segment.StartCurvature;
            // Only an exact zero is taken as straight. Any other curvature, however small, goes
            // through the arc with a large radius.
            if (curvature == 0)
            {
                return (new Point2(
                     from.X + (distanceMm * System.Math.Cos(heading)),
                     from.Y + (distanceMm * System.Math.Sin(heading))), heading);
            }

            double radius = 1.0 / curvature;
            // The centre lies one radius to the left of the heading. A negative curvature makes
            // the radius negative, which puts it on the right.
            Point2 centre = new(
                 from.X - (radius * System.Math.Sin(heading)),
                 from.Y + (radius * System.Math.Cos(heading)));
            // The turn is curvature times distance. For example, 0.01 /mm over 157 mm gives about
            // π/2.
            double turned = curvature * distanceMm;
            return (from.RotatedAbout(centre, turned), heading + turned);
        }

        // A varying curvature has no closed-form position, so Simpson's rule
        // integrates the displacement over at least eight intervals, one per
        // 5 mm; the heading is taken exactly.
        return Simpson(from, heading, segment, offsetMm, distanceMm);
    }

    private static (Point2 Position, double Heading) Simpson(
        Point2 from, double heading, FlexSegment segment, double offsetMm, double distanceMm)
    {
        // Simpson's rule needs an even count, so 42 mm gives ceil(8.4) = 9, which is raised to 10.
        int steps = System.Math.Max(8, (int)System.Math.Ceiling(distanceMm / 5.0));
        if (steps % 2 != 0)
        {
            steps++;
        }

        double step = distanceMm / steps;
        // Curvature changes linearly along the segment at this rate per millimetre.
        double rate = (segment.EndCurvature - segment.StartCurvature) / segment.LengthMm;
        double curvatureAtOffset = segment.StartCurvature + (rate * offsetMm);

        // The heading is the integral of that linear curvature, so it is exact and only the
        // position is approximated.
        double HeadingAt(double at) => heading + (curvatureAtOffset * at) + (rate * at * at / 2.0);

        double cosSum = 0, sinSum = 0;
        for (int index = 0; index <= steps; index++)
        {
            // The weights run 1, 4, 2, 4, …, 4, 1.
            double weight = index == 0 || index == steps
                ? 1
                : (index % 2 == 1 ? 4.0 : 2.0);
            double direction = HeadingAt(index * step);
            cosSum += weight * System.Math.Cos(direction);
            sinSum += weight * System.Math.Sin(direction);
        }

        double distance = step / 3.0;
        return (new Point2(from.X + (distance * cosSum), from.Y + (distance * sinSum)),
            HeadingAt(distanceMm));
    }

    private static int StepsFor(FlexSegment segment)
    {
        // The turn bounds the angle step; a kink of any turn at all still gets a
        // point, so a segment the size of a rounding error draws as it is
        // rather than vanishing.
        int byAngle = (int)System.Math.Ceiling(
            System.Math.Abs(segment.TurnRadians) * 180.0 / System.Math.PI / DegreesPerSample);
        // Angle gives 32 steps for a 120° turn, and length gives 40 steps for a 1000 mm straight.
        // The larger count is used.
        int byLength = (int)System.Math.Ceiling(segment.LengthMm / MaxStepMm);
        return System.Math.Max(1, System.Math.Max(byAngle, byLength));
    }
}
