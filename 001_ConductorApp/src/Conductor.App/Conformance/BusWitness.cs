using Conductor.S2.Link;

namespace Conductor.App.Conformance;

/// <summary>One frame stamped with how long after the probe it was taken.</summary>
public readonly record struct WitnessedFrame(CanFrame Frame, TimeSpan SinceProbe);
