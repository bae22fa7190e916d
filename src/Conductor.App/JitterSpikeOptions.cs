using System.Runtime.ExceptionServices;

namespace Conductor.App;

/// <summary>
/// What the spike is asked to do.
/// </summary>
/// <remarks>
/// A sanity check: does the UI hold its cadence while the CPU is busy?
/// </remarks>
public sealed record JitterSpikeOptions
{
    /// <summary>How long to hold each phase.</summary>
    public TimeSpan Duration { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>How many train loops to run during the loaded phase.</summary>
    public int Trains { get; init; } = 30;

    /// <summary>The light-tick interval, ms.</summary>
    public double IntervalMs { get; init; } = 25.0;

    /// <summary>
    /// Load level for the spike; an object initializer that leaves it unset gets SpikeLoad.Full,
    /// like the other defaults here.
    /// </summary>
    public SpikeLoad Load { get; init; } = SpikeLoad.Full;
}
