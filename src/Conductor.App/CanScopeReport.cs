/*
 * Two immutable records with init-only properties and no logic: the options a CAN scope session is
 * given, and the counts it reports.
 */
namespace Conductor.App;

public sealed record CanScopeOptions
{
    /// <summary>Absent means run until stopped.</summary>
    public TimeSpan? Duration { get; init; }
    public string? ReplayPath { get; init; }
    public string? Port { get; init; }
    public int BenchBoards { get; init; }
    public bool Probe { get; init; }
    public string? TracePath { get; init; }
    public int TimeCompression { get; init; } = 1;
}

public sealed record CanScopeReport
{
    public long FramesReceived { get; init; }
    public long Transmitted { get; init; }
    /// <summary>
    /// Starts as an empty dictionary, so a report built without a breakdown still has one to read.
    /// </summary>
    public IReadOnlyDictionary<string, int> Breakdown { get; init; } = new Dictionary<string, int>();
    public int BoardsHeard { get; init; }
    public long FramingErrors { get; init; }
}
