using System.Collections.Immutable;
using System.Globalization;
using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// What laying a shape would do, discovered before anything is done to the plan: whether the
/// operation is possible, why not when it is not, and the command that carries it out.
/// </summary>
/// <param name="Command">The operation to carry out, or null when the shape cannot be laid.</param>
/// <param name="MinimumRadiusMm">The tightest bend anywhere in the shape - what the report leads with.</param>
/// <param name="Explanation">What will be laid, or why nothing is.</param>
public readonly record struct ShapeResult(
    IPlanCommand? Command,
    double MinimumRadiusMm,
    string Explanation)
{
    /// <summary>True when a command can be returned.</summary>
    public bool Possible => Command is not null;
}

/// <summary>
/// Turning a swept-out outline into flexible track.
/// </summary>
/// <remarks>
/// A shape becomes a ring of flexible runs between eight ports round it: a circle or an oval
/// from ports evenly spaced round the ellipse, an oblong from two ports on each side set in
/// from the corners. Each port is joined to the next by a fitted flexible path; if any pair
/// cannot be fitted, nothing is laid. The whole ring is laid by one command, so it is undone as
/// one step.
/// </remarks>
public static class ShapeToTrack
{
    /// <summary>
    /// Below this size, in either direction, there is nowhere to lay track.
    /// </summary>
    private const double SmallestBoxMm = 120d;

    /// <summary>
    /// How far an oblong's ports are set in from its corners, as a share of the shorter half-span.
    /// </summary>
    private const double CornerFraction = 1d / 3d;

    /// <summary>
    /// from and to may be any two opposite corners of the dragged box; min and max put them in
    /// order.
    /// </summary>
    public static ShapeResult Lay(TrackShape shape, Point2 from, Point2 to, TrackLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);

        double left = Math.Min(from.X, to.X);
        double right = Math.Max(from.X, to.X);
        double bottom = Math.Min(from.Y, to.Y);
        double top = Math.Max(from.Y, to.Y);
        double width = right - left;
        double height = top - bottom;

        // Both spans must reach 120 mm, so a 300 by 100 box is refused.
        if (width < SmallestBoxMm || height < SmallestBoxMm)
        {
            return new(null, 0d, string.Create(
                CultureInfo.InvariantCulture,
                $"That box is too small to lay track in - {width:0} by {height:0} mm. Drag a bigger one."));
        }

        Point2 centre = new((left + right) / 2d, (bottom + top) / 2d);

        // the ports, in order round the outside - each one's heading is the way track leaves it
        IReadOnlyList<PortPose> poses = shape switch
        {
            TrackShape.Circle => Round(centre, Math.Min(width, height) / 2d, Math.Min(width, height) / 2d),
            TrackShape.Ellipse => Round(centre, width / 2d, height / 2d),
            _ => Oblong(centre, width / 2d, height / 2d),
        };

        // An empty list means some neighbouring pair of ports could not be fitted.
        List<(FlexPath Path, Placement Anchor)> runs = Fit(poses);
        if (runs.Count == 0)
        {
            return new(null, 0d, "That shape cannot be drawn as track.");
        }

        // runs is not empty at this point, so Min always has a value.
        double minimum = runs.Min(r => r.Path.MinimumRadiusMm);
        return new(
            new LayRingCommand([.. runs], Name(shape)),
            minimum,
            Describe(shape, width, height, runs.Count, minimum));
    }

    /// <summary>
    /// Eight evenly spaced ports round an ellipse - a circle when the two spans agree.
    /// </summary>
    /// <remarks>
    /// Each port's heading is the anticlockwise tangent there: at angle a the point is
    /// (halfWidth cos a, halfHeight sin a) from the centre and the tangent is
    /// (-halfWidth sin a, halfHeight cos a).
    /// </remarks>
    private static IReadOnlyList<PortPose> Round(Point2 centre, double halfWidth, double halfHeight)
    {
        List<PortPose> poses = new(8);
        for (int index = 0; index < 8; index++)
        {
            // The ports are 45 degrees apart, with index 0 on the +X side of the centre.
            double angle = index * 2d * Math.PI / 8d;
            double sin = Math.Sin(angle);
            double cos = Math.Cos(angle);
            Point2 position = new(
                centre.X + halfWidth * cos,
                centre.Y + halfHeight * sin);

            // heading of the anticlockwise tangent (-halfWidth sin a, halfHeight cos a)
            double heading = Math.Atan2(halfHeight * cos, -halfWidth * sin);
            poses.Add(new(position, heading));
        }

        return poses;
    }

    /// <summary>
    /// Eight ports round an oblong: two on each side, set in from the corners by
    /// <see cref="CornerFraction"/> of the shorter half-span, each heading anticlockwise along
    /// its side.
    /// </summary>
    private static IReadOnlyList<PortPose> Oblong(Point2 centre, double halfWidth, double halfHeight)
    {
        // In a 400 by 300 box the half-spans are 200 and 150, so the ports sit 50 mm in from each
        // corner.
        double start = Math.Min(halfWidth, halfHeight) * CornerFraction;
        double right = halfWidth;
        double top = halfHeight;
        // The headings are pi/2 up the right side, pi leftwards along the top, -pi/2 down the left
        // side and 0 rightwards along the bottom, which is anticlockwise throughout.
        const double leftArc = Math.PI / 2d;
        const double left = Math.PI;
        const double bottomArc = -Math.PI / 2d;
        const double bottom = 0d;

        // The ports run anticlockwise round the box from the bottom of the right side, so each
        // one's neighbour in the list is the next port along the ring.
        return
        [
            new(new Point2(centre.X + right, centre.Y - top + start), leftArc),
            new(new Point2(centre.X + right, centre.Y + top - start), leftArc),
            new(new Point2(centre.X + right - start, centre.Y + top), left),
            new(new Point2(centre.X - right + start, centre.Y + top), left),
            new(new Point2(centre.X - right, centre.Y + top - start), bottomArc),
            new(new Point2(centre.X - right, centre.Y - top + start), bottomArc),
            new(new Point2(centre.X - right + start, centre.Y - top), bottom),
            new(new Point2(centre.X + right - start, centre.Y - top), bottom),
        ];
    }

    /// <summary>
    /// Each port joined to the next - the last to the first, which is what closes the ring.
    /// </summary>
    private static List<(FlexPath Path, Placement Anchor)> Fit(IReadOnlyList<PortPose> poses)
    {
        List<(FlexPath, Placement)> runs = new(poses.Count);
        for (int index = 0; index < poses.Count; index++)
        {
            PortPose from = poses[index];
            // The modulo wraps the last port back onto the first.
            PortPose to = poses[(index + 1) % poses.Count];
            FlexPath? path = FlexFit.Between(from.Position, from.OutwardHeadingRadians, to.Position, to.OutwardHeadingRadians);
            if (path is null)
            {
                // One unfittable pair fails the whole ring, so a partial ring is never returned.
                return [];
            }

            // Each run is anchored at the port it starts from.
            runs.Add((path, new(from.Position, from.OutwardHeadingRadians)));
        }

        return runs;
    }

    private static string Name(TrackShape shape) => shape switch
    {
        TrackShape.Circle => "Lay a circle",
        TrackShape.Ellipse => "Lay an oval",
        _ => "Lay an oblong",
    };

    private static string Describe(TrackShape shape, double width, double height, int runs, double radiusMm)
    {
        string kind = shape switch
        {
            TrackShape.Circle => "circle",
            TrackShape.Ellipse => "oval",
            _ => "oblong",
        };
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{kind} {width:0} x {height:0} mm, {runs} runs of flex, tightest radius {radiusMm:0} mm");
    }
}

/// <summary>
/// Lay a ring of flexible runs on a plan, as one undoable step.
/// </summary>
/// <remarks>
/// Each run is added at its recorded anchor, in order round the ring.
/// </remarks>
public sealed class LayRingCommand(ImmutableArray<(FlexPath Path, Placement)> runs, string what) : IPlanCommand
{
    public string Name { get; } = what;

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        LayoutPlan result = plan;
        foreach ((FlexPath path, Placement anchor) in runs)
        {
            // Each run is added to the plan returned by the previous one, so the runs build on
            // each other in ring order.
            result = result.AddFlex(path, anchor).Plan;
        }

        return result;
    }
}
