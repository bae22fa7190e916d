namespace Conductor.Model;

/// <summary>What an insulation setting means for the rails of a joint.</summary>
public static class RailSides
{
    /// <summary>Whether the joint breaks the track circuit at all.</summary>
    public static bool Cuts(RailSide side) => side != RailSide.None;

    /// <summary>The setting in words, as it reads after "cut in the".</summary>
    public static string Label(RailSide side) => side switch
    {
        RailSide.Left => "left rail",
        RailSide.Right => "right rail",
        RailSide.Both => "both rails",
        _ => "neither rail",
    };
}
