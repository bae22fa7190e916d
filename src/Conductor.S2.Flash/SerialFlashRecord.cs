namespace Conductor.S2.Flash;

/// <summary>
/// One flash operation over the serial link and how it ended.
/// </summary>
public sealed record SerialFlashRecord
{
    public required string Timestamp { get; init; }
    public required string Operation { get; init; }
    public required string Product { get; init; }
    public required string Mac { get; init; }
    public required string LayoutBefore { get; init; }
    public required string LayoutAfter { get; init; }
    /// <summary>
    /// Version may stay null and Detail defaults to empty; every other property must be set when
    /// the record is created.
    /// </summary>
    public int? Version { get; init; }
    public required string Outcome { get; init; }
    public string Detail { get; init; } = string.Empty;
}
