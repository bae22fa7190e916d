/*
 * Holds one board's capture; the custody scheduler keys boards by Mac, then CanId, then Hostname.
 */
namespace Conductor.S2.Config;

/// <summary>One board's captured configuration inside a fleet backup.</summary>
public sealed record BoardBackup
{
    public required uint CanId { get; init; }
    public string? Hostname { get; init; }
    public string? Name { get; init; }
    public string? Product { get; init; }
    public int? FirmwareMajor { get; init; }
    public string? Ip { get; init; }
    /// <summary>
    /// Null marks a board whose settings weren't captured; such boards fail IsFullCoverage.
    /// </summary>
    public string? Export { get; init; }
    public string? Ws { get; init; }
    public string? Mac { get; init; }
    public string? Note { get; init; }
}
