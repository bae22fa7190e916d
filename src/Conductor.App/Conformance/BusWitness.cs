using Conductor.S2.Link;

namespace Conductor.App.Conformance;

/// <summary>One frame stamped with how long after the probe it was taken.</summary>
public readonly record struct WitnessedFrame(CanFrame Frame, TimeSpan SinceProbe);

/// <summary>What a conformance check sees of the bus: frames heard in a window, after a
/// presence probe, or after one frame of its own.</summary>
public interface IBusWitness
{
    /// <summary>Whether the witness may put frames on the bus; a listen-only one only listens.</summary>
    bool CanTransmit { get; }

    /// <summary>Every frame heard for <paramref name="window"/>, sending nothing.</summary>
    Task<IReadOnlyList<WitnessedFrame>> ListenAsync(TimeSpan window, CancellationToken cancellationToken = default);

    /// <summary>Sends one presence probe, then every frame heard for <paramref name="window"/>.</summary>
    Task<IReadOnlyList<WitnessedFrame>> ProbeAsync(TimeSpan window, CancellationToken cancellationToken = default);

    /// <summary>Sends <paramref name="frame"/>, then every frame heard for <paramref name="window"/>.</summary>
    Task<IReadOnlyList<WitnessedFrame>> SendAndListenAsync(CanFrame frame, TimeSpan window, CancellationToken cancellationToken = default);
}
