namespace Conductor.S2.Analysis;

/// <summary>
/// The analyser's headline load reading: frames per second over the load window, and the bus
/// occupancy as a percentage.
/// </summary>
public readonly record struct BusLoad(double FramesPerSecond, double Percent);
