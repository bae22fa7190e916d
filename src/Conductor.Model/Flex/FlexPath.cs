using System.Collections.Immutable;

namespace Conductor.Model;

/// <summary>
/// A run of flexible track whose curvature changes linearly from <see cref="StartCurvature"/> to
/// <see cref="EndCurvature"/> along its length. Curvature is in 1/mm, positive turning left (+y).
/// </summary>
public readonly record struct FlexSegment(double LengthMm, double StartCurvature, double EndCurvature)
{
    public static FlexSegment Straight(double lengthMm) => new(lengthMm, 0.0, 0.0);

    public static FlexSegment Curving(double lengthMm, double curvature) => new(lengthMm, curvature, curvature);

    public static FlexSegment Transition(double lengthMm, double fromCurvature, double toCurvature) =>
        new(lengthMm, fromCurvature, toCurvature);

    /// <summary>
    /// This is an exact comparison, so a transition built with two equal ends counts as constant.
    /// </summary>
    public bool IsConstant => StartCurvature == EndCurvature;

    /// <summary>How far the heading turns over the segment, in radians anticlockwise.</summary>
    public double TurnRadians => LengthMm * (StartCurvature + EndCurvature) / 2.0;

    /// <summary>
    /// A zero length returns the start curvature instead of dividing by zero. For example, length
    /// 100 running from 0 to 0.01 gives 0.005 at 50 mm.
    /// </summary>
    public double CurvatureAt(double alongMm) =>
        LengthMm == 0.0 ? StartCurvature : StartCurvature + (EndCurvature - StartCurvature) * alongMm / LengthMm;

    internal FlexSegment Mirrored() => new(LengthMm, -StartCurvature, -EndCurvature);
}

/// <summary>
/// A free-form path of flexible track, from its start at the origin heading +x. Two paths are
/// equal when their segments are.
/// </summary>
public sealed record FlexPath
{
    /// <summary>
    /// The constructor is private, so paths come only from Of and Mirrored.
    /// </summary>
    FlexPath(ImmutableArray<FlexSegment> segments) => Segments = segments;

    public static FlexPath Of(params IEnumerable<FlexSegment> segments) => new(segments.ToImmutableArray());

    public ImmutableArray<FlexSegment> Segments { get; }

    public double LengthMm => Segments.Sum(s => s.LengthMm);

    /// <summary>
    /// For example, one 100 mm segment at a constant 0.01/mm turns 1 radian.
    /// </summary>
    public double TurnRadians => Segments.Sum(s => s.TurnRadians);

    /// <summary>The tightest bend anywhere along it; infinite when straight.</summary>
    public double MinimumRadiusMm =>
        1.0 / Segments.Aggregate(0.0, (most, s) => Math.Max(most, Math.Max(Math.Abs(s.StartCurvature), Math.Abs(s.EndCurvature))));

    /// <summary>
    /// Only exact zero curvature at both ends counts as straight; for such a path MinimumRadiusMm
    /// is 1/0, which is infinity.
    /// </summary>
    public bool IsStraight => Segments.All(s => s.StartCurvature == 0.0 && s.EndCurvature == 0.0);

    /// <summary>The same path bending the other way.</summary>
    public FlexPath Mirrored() => new(Segments.Select(s => s.Mirrored()).ToImmutableArray());

    /// <summary>
    /// ImmutableArray compares by reference, so the synthesized record equality would call equal
    /// paths unequal. Segments are compared in order instead.
    /// </summary>
    public bool Equals(FlexPath? other) =>
        other is not null && (ReferenceEquals(this, other) || Segments.SequenceEqual(other.Segments));

    /// <summary>
    /// Segments are hashed in order so that paths equal under Equals hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var segment in Segments) hash.Add(segment);
        return hash.ToHashCode();
    }
}
