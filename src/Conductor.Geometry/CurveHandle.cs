using System.Globalization;
using Conductor.Model;

namespace Conductor.Geometry;

public readonly record struct CurvePull(FlexPath? Path, double HeadingDeltaRadians, string Explanation)
{
    public bool Possible => Path is not null;
}

public static class CurveHandle
{
    // Below this, points count as coincident or as lying on one line.
    private const double CollinearMm2 = 1.0e-6;

    // The point halfway along the run.
    public static Point2 Belly(FlexPath path)
    {
        ArgumentNullException.ThrowIfNull(path);
        return FlexShapes.PoseAt(path, path.LengthMm / 2).Position;
    }

    // Pulls the middle of the run through a point while both ends stay where they are: the run
    // becomes the arc of the circle through its start, the point and its end.
    public static CurvePull Pull(FlexPath path, Point2 through)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The run is measured in its own frame, so it always starts at the origin and the end pose
        // is relative to that.
        var start = Point2.Origin;
        var end = FlexShapes.EndPose(path).Position;
        if (start.DistanceTo(end) < CollinearMm2)
        {
            return new CurvePull(null, 0, "This run starts and finishes in the same place, so there is no curve to pull.");
        }

        // Which side of the chord the point lies on decides which way round the run turns.
        var cross = (end.X - start.X) * (through.Y - start.Y) - (end.Y - start.Y) * (through.X - start.X);
        if (Math.Abs(cross) < CollinearMm2)
        {
            // Collinear middle: there is no circle to take a radius from, so the run is pulled straight.
            var distance = start.DistanceTo(end);
            var straight = FlexPath.Of(FlexSegment.Straight(distance));
            var alongAngle = Math.Atan2(end.Y - start.Y, end.X - start.X);
            // Invariant culture keeps the millimetre figures the same in every locale.
            return new CurvePull(straight, alongAngle, string.Create(CultureInfo.InvariantCulture, $"Pulled flat: a straight of {distance:0} mm."));
        }

        if (Circumcentre(start, through, end) is not { } measured)
        {
            return new CurvePull(null, 0, "Those three points do not sit on a circle.");
        }

        var requested = measured.DistanceTo(start);
        // NaN or infinity here would carry on into the length and the curvature, so both are
        // turned away.
        if (requested <= 0 || double.IsNaN(requested) || double.IsInfinity(requested))
        {
            return new CurvePull(null, 0, "Those three points do not sit on a circle.");
        }

        // A negative cross product gives positive curvature (angleSign 1); a positive one gives
        // negative curvature.
        var leftHanded = cross < 0;
        var angleSign = leftHanded ? 1.0 : -1.0;

        var sweep = Sweep(measured, start, end, leftHanded);
        // Arc length is radius times swept angle: R500 over π/2 gives about 785 mm.
        var length = requested * sweep;

        if (length <= 0)
        {
            return new CurvePull(null, 0, "That drag leaves no curve to draw.");
        }

        // The heading the curve starts off at: square to the radius at the start.
        var fromCentre = start.X - measured.X;
        var fromCentreY = start.Y - measured.Y;
        // The start heading is returned separately, because the segment itself only carries length
        // and curvature.
        var startAngle = leftHanded ? Math.Atan2(fromCentre, -fromCentreY) : Math.Atan2(-fromCentre, fromCentreY);

        // The curvature is the signed reciprocal of the radius: R500 gives ±0.002 per mm.
        var answer = FlexPath.Of(FlexSegment.Curving(length, angleSign / requested));
        return new CurvePull(answer, startAngle, string.Create(CultureInfo.InvariantCulture, $"Pulled to R{requested:0}, {length:0} mm round. Both ends stayed where they were."));
    }

    // How far round the circle centred on `centre` do you get from `from` to `to`, going the way
    // this run curves, and never by more than once round?
    private static double Sweep(Point2 centre, Point2 from, Point2 to, bool leftHanded)
    {
        var fromAngle = Math.Atan2(from.Y - centre.Y, from.X - centre.X);
        var toAngle = Math.Atan2(to.Y - centre.Y, to.X - centre.X) - fromAngle;
        var full = 2 * Math.PI;

        // Both branches return a sweep in (0, 2π]. For example, from 0 to π/2 gives π/2 one way
        // round and 3π/2 the other. Coincident ends would give a full turn, but Pull turns those
        // away first.
        if (leftHanded)
        {
            while (toAngle <= 0)
            {
                toAngle += full;
            }

            while (toAngle > full)
            {
                toAngle -= full;
            }

            return toAngle;
        }

        while (toAngle >= 0)
        {
            toAngle -= full;
        }

        while (toAngle < -full)
        {
            toAngle += full;
        }

        return -toAngle;
    }

    // The point round which three points sit on a circle, or null when they are in a line.
    public static Point2? Circumcentre(Point2 a, Point2 b, Point2 c)
    {
        var denominator = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        if (Math.Abs(denominator) < 1.0e-12)
        {
            return null;
        }

        var aq = a.X * a.X + a.Y * a.Y;
        var bq = b.X * b.X + b.Y * b.Y;
        var cq = c.X * c.X + c.Y * c.Y;
        return new Point2((aq * (b.Y - c.Y) + bq * (c.Y - a.Y) + cq * (a.Y - b.Y)) / denominator, (aq * (c.X - b.X) + bq * (a.X - c.X) + cq * (b.X - a.X)) / denominator);
    }
}
