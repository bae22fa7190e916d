namespace Conductor.S2.Analysis;

/// <summary>
/// Construction-time options for the bus analyser: the load window, the orphan grace and the
/// bus-off window.
/// </summary>
public sealed record BusAnalyserOptions
{
    /// <summary>The sliding window over which the frame rate is computed.</summary>
    public TimeSpan LoadWindow { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>The grace period after which orphan frames count toward the orphan ratio.</summary>
    public TimeSpan OrphanGrace { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>The bus-off window (4-minute default).</summary>
    public TimeSpan BusOffWindow { get; init; } = TimeSpan.FromMinutes(4);
}

/// <summary>
/// The analyser's headline load reading: frames per second over the load window, and the bus
/// occupancy as a percentage.
/// </summary>
public readonly record struct BusLoad(double FramesPerSecond, double Percent);
