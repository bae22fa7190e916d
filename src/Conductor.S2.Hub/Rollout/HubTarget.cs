namespace Conductor.S2.Hub;

/// <summary>
/// One board an update wave reaches: where it sits on the wire and the network, its product
/// folder, the firmware major it reported, and the name the hub shows it under.
/// </summary>
public sealed record HubTarget
{
    public required uint WireId { get; init; }
    public string? Hostname { get; init; }
    public required string Ip { get; init; }
    public required string Folder { get; init; }
    /// <summary>
    /// Null when the board reported no firmware major. LayoutInference then reads Unknown unless
    /// the status names a layout.
    /// </summary>
    public int? FirmwareMajor { get; init; }
    public required string Name { get; init; }
}
