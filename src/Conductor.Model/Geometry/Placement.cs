/*
 * Maps local points and headings into layout coordinates by rotating through the heading, then
 * shifting by the origin. Static helpers wrap angles into one turn and find the smaller gap
 * between two directions.
 */
namespace Conductor.Model;

public readonly record struct Placement(Point2 Origin, double HeadingRadians)
{
    public static Placement Default => new(Point2.Origin, 0.0);

    public double HeadingDegrees => HeadingRadians * 180.0 / Math.PI;

    public Point2 ToLayout(Point2 local)
    {
        var sin = Math.Sin(HeadingRadians);
        var cos = Math.Cos(HeadingRadians);
        return new Point2(
            Origin.X + local.X * cos - local.Y * sin,
            Origin.Y + local.X * sin + local.Y * cos);
    }

    public double ToLayoutHeading(double localHeadingRadians) => HeadingRadians + localHeadingRadians;

    public static double Normalise(double radians)
    {
        var full = 2.0 * Math.PI;
        // C# % keeps the dividend's sign, so -π/2 stays -π/2 here and the next line turns it into
        // 3π/2.
        var wrapped = radians % full;
        return wrapped < 0.0 ? wrapped + full : wrapped;
    }

    public static double AngleBetween(double a, double b)
    {
        var gap = Math.Abs(Normalise(a) - Normalise(b));
        // A gap over half a turn is measured the other way round: 0.1 against 2π−0.1 gives 0.2.
        return gap > Math.PI ? 2.0 * Math.PI - gap : gap;
    }
}
