using System.Collections.Immutable;
using System.Globalization;
using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>A slope: how many millimetres of rise per millimetre the track runs (1:1 is 1000‰).</summary>
public readonly record struct Gradient(double PerMille, bool IsKnown)
{
    /// <summary>
    /// Per mille is tenths of a percent, so 25‰ (1 in 40) reads as 2.5%. The sign carries through,
    /// so a falling grade gives a negative percent, while OneIn drops the sign.
    /// </summary>
    public double Percent => PerMille / 10.0;

    /// <summary>"1 in 200" style, or "level" when flat.</summary>
    public string OneIn => PerMille == 0 ? "level" : string.Create(CultureInfo.InvariantCulture, $"1 in {1000.0 / Math.Abs(PerMille):0}");
}

/// <summary>A place where one track runs over another at a different height.</summary>
public readonly record struct Crossing(PieceId Over, PieceId Under, Point2 Where, double ClearanceMm);

/// <summary>
/// Feasibility only — never a placement. Reports the heights along a climb, its steepest
/// grade, and whether that is too steep.
/// </summary>
public readonly record struct ClimbPlan(
    ImmutableArray<(PortRef Port, double Mm)> Heights,
    double SteepestPerMille,
    bool IsTooSteep,
    string Explanation)
{
    /// <summary>False when the request could not be attempted at all (no heights).</summary>
    public bool Possible => !Heights.IsDefaultOrEmpty;
}

/// <summary>A helix as a finished piece: its length, grade and rise per turn.</summary>
public readonly record struct HelixPlan(double LengthMm, double PerMille, double RisePerTurnMm, bool IsTooSteep, string Explanation);
