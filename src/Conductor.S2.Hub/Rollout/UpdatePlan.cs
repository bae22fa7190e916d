namespace Conductor.S2.Hub;

/// <summary>
/// One update wave's input: all targets share one family, version, tag and
/// file pair. BetaBuild is optional.
/// </summary>
public sealed record UpdatePlan
{
    public required IReadOnlyList<HubTarget> Targets { get; init; }
    public required string Folder { get; init; }
    public required int Version { get; init; }
    /// <summary>
    /// BetaBuild is the only member that may be left unset; the others are required at
    /// initialization.
    /// </summary>
    public int? BetaBuild { get; init; }
    public required string Tag { get; init; }
    public required string Firmware { get; init; }
    public required string Spiffs { get; init; }
}
