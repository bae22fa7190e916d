using System.Collections.Immutable;
using System.Globalization;

namespace Conductor.Geometry;

using Conductor.Model;

/// <summary>
/// A second line drawn alongside a finished one, at a gap the user nominates. Each piece is
/// offset in its own frame: a piece of curvature <c>κ</c> becomes one of <c>κ/(1−dκ)</c>, and a
/// transition is cut into short parts that are offset the same way.
///
/// A negative spacing draws to the right of the direction of travel. A piece whose centre
/// would land inside the offset line is refused, with the reason.
/// </summary>
public static class ParallelRun
{
    /// <summary>The default spacing between the two lines.</summary>
    public const double DefaultSpacingMm = 50.0;

    /// <summary>How many parts a transition is cut into before each part is offset.</summary>
    private const int TransitionParts = 16;

    /// <summary>
    /// The equidistant run at the given spacing, laid alongside the same start.
    /// Returns the offer with no path and a reason when the line cannot be drawn whole.
    /// </summary>
    public static ParallelOffer Offset(FlexPath path, Placement at, double spacingMm)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A spacing under 1e-6 mm counts as zero and is refused.
        if (Math.Abs(spacingMm) < 1e-6)
        {
            return new ParallelOffer(null, at,
                "A spacing of nothing would draw the line on top of this one.");
        }

        var builder = ImmutableArray.CreateBuilder<FlexSegment>();
        // Each piece is offset in its own frame, so the result does not depend on where the
        // neighbours sit.
        foreach (var piece in path.Segments)
        {
            // An arc or straight keeps a constant curvature after offsetting, so it is offset
            // whole.
            if (piece.IsConstant)
            {
                var arc = Offset(piece.LengthMm, piece.StartCurvature, spacingMm);
                if (arc is not { } straight)
                {
                    return Refuse(piece.StartCurvature, spacingMm, at);
                }
                builder.Add(straight);
                continue;
            }

            // Cut the transition into parts and offset each with the curvatures at its two ends.
            var parts = TransitionParts;
            // The transition is cut into 16 equal lengths. Each part is offset by its two end
            // curvatures and stays linear between them, so the result approximates the true offset
            // curve.
            var stepMm = piece.LengthMm / parts;
            for (var part = 0; part < parts; part++)
            {
                var fromCurvature = piece.CurvatureAt(stepMm * part);
                var toCurvature = piece.CurvatureAt(stepMm * (part + 1));
                var offset = Offset(stepMm, fromCurvature, toCurvature, spacingMm);
                if (offset is not { } small)
                {
                    // Name the tighter of the two ends in the reason.
                    return Refuse(Math.Abs(fromCurvature) > Math.Abs(toCurvature) ? fromCurvature : toCurvature, spacingMm, at);
                }
                builder.Add(small);
            }
        }
        // This is reached only when the path has no segments, since every other case either adds
        // segments or returns early.
        if (builder.Count == 0)
        {
            return new ParallelOffer(null, at, "There is nothing in this run to draw alongside.");
        }

        // Laid at the same start as the original, running to the spacing's side of it.
        var start = at.ToLayout(new Point2(0, spacingMm));
        var parallel = FlexPath.Of(builder.ToImmutable());
        var note = parallel.IsStraight
            ? string.Create(CultureInfo.InvariantCulture,
                $"A second line {Math.Abs(spacingMm):0} mm to the {Side(spacingMm)}: {parallel.LengthMm:0} mm straight.")
            : string.Create(CultureInfo.InvariantCulture,
                $"A second line {Math.Abs(spacingMm):0} mm to the {Side(spacingMm)}: {parallel.LengthMm:0} mm, tightest R{parallel.MinimumRadiusMm:0}.");
        return new ParallelOffer(parallel, new Placement(start, at.HeadingRadians), note);
    }

    /// <summary>"Left" or "right" for the line <paramref name="spacingMm"/> away from the
    /// original, as a person standing at its start and facing along its direction of travel
    /// sees it - the same side the sign is on.</summary>
    private static string Side(double spacingMm) => spacingMm >= 0 ? "left" : "right";

    private static ParallelOffer Refuse(double curvature, double spacingMm, Placement at) =>
        new(null, at, string.Create(CultureInfo.InvariantCulture,
                $"A line {Math.Abs(spacingMm):0} mm to the {Side(spacingMm)} would be inside this curve's own centre - it turns at R{1 / Math.Abs(curvature):0}. Put the second line on the other side, or move it closer."));

    private static FlexSegment? Offset(double lengthMm, double curvature, double spacingMm) =>
        Offset(lengthMm, curvature, curvature, spacingMm);

    /// <summary>The equidistant piece for one with the given end curvatures: in the offset frame
    /// each curvature becomes <c>κ/(1−dκ)</c> and the length scales with the mean of the two
    /// ends' factors. Nothing when the spacing puts the line at or past a centre.</summary>
    private static FlexSegment? Offset(double lengthMm, double fromCurvature, double toCurvature, double spacingMm)
    {
        // 1 − dκ is how much a length shrinks at the offset. For example, κ = 1/500 and d = 50
        // give 0.9: the new curvature is 1/450 (R450) and the length is ×0.9. With d = 500 the
        // factor is 0, and the piece is refused.
        var a = 1 - fromCurvature * spacingMm;
        var b = 1 - toCurvature * spacingMm;
        // Refusing below 1e-6 rather than at zero keeps κ/a from becoming enormous.
        if (a <= 1e-6 || b <= 1e-6)
        {
            // Centred inside its own path.
            return null;
        }
        // The length scales with the mean of the two ends' factors.
        var neighbours = lengthMm * (a + b) / 2;
        return neighbours <= 0 ? null : FlexSegment.Transition(neighbours, fromCurvature / a, toCurvature / b);
    }

    /// <summary>
    /// Offsets each vertex of an open polyline sideways by the spacing, along the normal of the
    /// chord between its neighbours. Vertices whose neighbours coincide are left out.
    /// </summary>
    public static IReadOnlyList<Point2> OffsetPolyline(IReadOnlyList<Point2> points, double spacingMm)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 2)
        {
            return Array.Empty<Point2>();
        }

        var result = new List<Point2>(points.Count);
        for (var index = 0; index < points.Count; index++)
        {
            // An open stroke takes each vertex's direction from its two neighbours; the path's own
            // endpoints take their single adjoining segment's normal.
            var before = points[Math.Max(index - 1, 0)];
            var after = points[Math.Min(index + 1, points.Count - 1)];
            var dx = after.X - before.X;
            var dy = after.Y - before.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // Coinciding neighbours give no direction, so the result can hold fewer points than
            // the input.
            if (length <= 0)
            {
                continue;
            }
            // (−dy, dx)/length is the left-hand normal, so a positive spacing goes left, matching
            // Side. For points along +x, y rises by the spacing.
            result.Add(new Point2(points[index].X - dy / length * spacingMm, points[index].Y + dx / length * spacingMm));
        }
        return result;
    }

    /// <summary>Spacings offered to pick from, in millimetres.</summary>
    public static IReadOnlyList<double> CommonSpacingsMm { get; } = [45, 50, 67, 25];
}

/// <summary>What the nominated spacing gives, or why it does not: a new run still to be
/// dropped at <see cref="At"/>, or the reason that geometry refused
/// (<paramref name="Path"/> is <c>null</c>).</summary>
public readonly record struct ParallelOffer(FlexPath Path, Placement At, string Explanation)
{
    /// <summary>Whether a full runnable path was produced.</summary>
    public bool Possible => Path is not null;
}
