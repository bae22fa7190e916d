using System.Globalization;

namespace Conductor.Model;

public readonly record struct Point2(double X, double Y)
{
    public static Point2 Origin => new(0.0, 0.0);

    // Adding two points treats the right-hand one as a movement, which is how a diagram is
    // drawn: start somewhere and keep adding.
    public Point2 Plus(Point2 delta) => new(X + delta.X, Y + delta.Y);

    public double DistanceTo(Point2 other)
    {
        var dx = other.X - X;
        var dy = other.Y - Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// A positive angle turns anticlockwise about centre; (1, 0) rotated π/2 about the origin gives
    /// (0, 1).
    /// </summary>
    public Point2 RotatedAbout(Point2 centre, double radians)
    {
        var sin = Math.Sin(radians);
        var cos = Math.Cos(radians);
        var dx = X - centre.X;
        var dy = Y - centre.Y;
        return new Point2(centre.X + dx * cos - dy * sin, centre.Y + dx * sin + dy * cos);
    }

    /// <summary>
    /// Invariant culture keeps the decimal point as '.', with at most two decimals, e.g. (1.5, 2).
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"({X:0.##}, {Y:0.##})");
}
