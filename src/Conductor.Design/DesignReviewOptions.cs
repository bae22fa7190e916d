using System.Collections.Immutable;
using Conductor.Model;
using Conductor.Topology;

namespace Conductor.Design;

/// <summary>
/// What to check, and what the limits in use are, because a limit that are not named are not checked 
/// but identified.
/// </summary>
public sealed record DesignReviewOptions
{
    /// <summary>The radius at or under which a train can not run at all.</summary>
    public double MinimumRadiusMm { get; init; } = 438;

    /// <summary>The steepest grade that is made of, per mille.</summary>
    public double MaximumPerMille { get; init; } = 25;

    /// <summary>
    /// The narrowest clearance of two <b>electrically different</b> centrelines that is made of; the 
    /// ballast, the ties and the wheels are not modelled, and the check names that rather than hiding it.
    /// </summary>
    public double ClearanceMm { get; init; } = 60;

    /// <summary>
    /// The longest train that is expected, or <c>0</c> to say the start section is used; it is the length the
    /// separate-piece checks argue with, and a model is short of what knowing it is worth.
    /// </summary>
    public double LongestTrainMm { get; init; }

    /// <summary>
    /// Report the detection the other way round too, when a piece where a rider sits has track on <i>both</i> 
    /// sides and a crossing changes which is which.
    /// </summary>
    public bool DetectsInBothRails { get; init; } = true;

    /// <summary>
    /// One shared instance with the defaults above: 438 mm radius, 25 per mille, 60 mm clearance,
    /// and train length 0 so the start section is used. Properties are init-only, so a with
    /// expression adjusts a copy and never the shared value.
    /// </summary>
    public static DesignReviewOptions Default { get; } = new();
}
