using System.Globalization;
using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>
/// Field reading: how much any joint is giving. The plan knows where every piece is, so every
/// joint's gap and angle can be worked out without moving anything — this is that number.
///
/// It is a report, never an instruction. This only ever SAYS where a joint is slack, and never
/// moves a thing: no constraint is enforced, and nothing here writes the plan.
/// </summary>
public readonly record struct JointMeasurement(Joint Joint, double GapMm, double AngleDegrees, StrainLevel Level)
{
    /// <summary>Whether the joint is actually giving — that is, not "none".</summary>
    public bool IsStrained => Level != StrainLevel.None;

    /// <summary>For the log and the console.</summary>
    public override string ToString() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{Joint}  gap {GapMm:0.00} mm  angle {AngleDegrees:0.00} deg  {Level.ToString().ToUpperInvariant()}");
}

public static class JointStrain
{
    /// <summary>
    /// At or below this it is noise, not a joint to report. Used for gap and angle both — a joint
    /// is clean only when both are at or below their threshold.
    /// </summary>
    public const double CleanGapMm = 0.25;
    /// <summary>
    /// This is degrees of deflection from straight, as Measure reports it, not the raw angle
    /// between headings.
    /// </summary>
    public const double CleanAngleDegrees = 0.25;

    /// <summary>Up to this, <see cref="StrainLevel.Minor"/>: a small catch, noted but not alarming.</summary>
    public const double SlackGapMm = 2.0;
    public const double SlackAngleDegrees = 1.5;

    /// <summary>
    /// The strain of one joint, or null when either piece is unknown — the same "not a
    /// measurement" refusal the rest of the model uses rather than guessing.
    ///
    /// The angle the trigonometry gives comes back as a deflection from straight ahead: it is
    /// <c>π − AngleBetween(headings)</c>, so two flat pieces laid end to end are 0°, a right
    /// angle is 90°, and a piece doubling straight back on itself is 180°. Reporting the raw
    /// heading angle instead would read a perfectly smooth joint as a 180° kink.
    /// </summary>
    public static JointMeasurement? Measure(LayoutPlan plan, TrackLibrary library, Joint joint)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);
        var a = PoseOf(plan, library, joint.A);
        var b = PoseOf(plan, library, joint.B);
        // An unresolvable end yields null rather than a zero reading, so a deleted piece never
        // passes as a clean joint.
        if (a is null || b is null) { return null; }

        var gap = a.Value.Position.DistanceTo(b.Value.Position);
        var heading = Placement.AngleBetween(a.Value.OutwardHeadingRadians, b.Value.OutwardHeadingRadians);
        // A smooth joint has its two outward headings pointing opposite ways, so the heading is π
        // and the deflection is 0°. A heading of π − 0.0262 rad gives 1.5°, which is the slack
        // limit. Abs keeps the result non-negative for Classify.
        var angle = Math.Abs(Math.PI - heading) * 180.0 / Math.PI;
        return new JointMeasurement(joint, gap, angle, Classify(gap, angle));
    }

    /// <summary>
    /// Every measurable joint in the plan, in the plan's own order. Joints whose pieces were
    /// deleted or are otherwise unresolvable are simply left out.
    /// </summary>
    public static IEnumerable<JointMeasurement> MeasureAll(LayoutPlan plan, TrackLibrary library)
    {
        // This is an iterator, so these checks run only when enumeration begins, not when
        // MeasureAll is called.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);
        foreach (var joint in plan.Joints)
        {
            var measurement = Measure(plan, library, joint);
            if (measurement is { } ok) { yield return ok; }
        }
    }

    /// <summary>
    /// The joints that are actually giving, worst first. Empty when the plan is clean, which is
    /// the common case.
    /// </summary>
    public static IReadOnlyList<JointMeasurement> Report(LayoutPlan plan, TrackLibrary library) =>
        [.. MeasureAll(plan, library)
            .Where(m => m.IsStrained)
            .OrderByDescending(m => m.Level)
            .ThenByDescending(m => m.GapMm)
            .ThenByDescending(m => m.AngleDegrees)];

    /// <summary>
    /// A joint's strain, classified from its gap and angle. None at or below the two clean
    /// thresholds, Minor at or below the two slack thresholds, Major beyond either.
    /// </summary>
    public static StrainLevel Classify(double gapMm, double angleDegrees)
    {
        // Both values must be within the clean limits, so a 0.3 mm gap with a 0° angle is already
        // Minor. A NaN input fails every comparison and lands on Major.
        if (gapMm <= CleanGapMm && angleDegrees <= CleanAngleDegrees) { return StrainLevel.None; }
        if (gapMm <= SlackGapMm && angleDegrees <= SlackAngleDegrees) { return StrainLevel.Minor; }
        return StrainLevel.Major;
    }

    private static PortPose? PoseOf(LayoutPlan plan, TrackLibrary library, PortRef port)
    {
        var placed = plan.Find(port.Piece);
        if (placed is null) { return null; }
        var definition = library.DefinitionFor(placed);
        if (definition is null) { return null; }
        var ports = PieceShapes.Ports(definition, placed.At, placed.Mirrored);
        // A negative or too-large port index returns null, the same as a missing piece, rather
        // than throwing.
        return port.Port < 0 || port.Port >= ports.Count ? null : ports[port.Port];
    }
}
