namespace Conductor.Movement;

/// <summary>Reusable limits and physical constants for command-driven routing.</summary>
public sealed record RailwayOptions
{
    /// <summary>Line speed in millimetres per second.</summary>
    public double LineSpeedMmPerSec { get; init; }

    /// <summary>Acceleration in millimetres per second squared.</summary>
    public double AccelerateMmPerSec2 { get; init; }

    /// <summary>Braking deceleration in millimetres per second squared.</summary>
    public double BrakeMmPerSec2 { get; init; }

    /// <summary>Train length in millimetres.</summary>
    public double TrainLengthMm { get; init; }

    /// <summary>Stopping margin in millimetres.</summary>
    public double StopMarginMm { get; init; }

    /// <summary>Turnout transit time in seconds.</summary>
    public double TurnoutTransitSeconds { get; init; }

    /// <summary>Maximum number of trains.</summary>
    public int MaxTrains { get; init; }

    /// <summary>Maximum number of markers.</summary>
    public int MaxMarkers { get; init; }

    /// <summary>Creates options with default values.</summary>
    public RailwayOptions()
    {
        // Derived from a scale speed rather than set in millimetres directly.
        LineSpeedMmPerSec = TrainPhysics.FromScaleMph(35D);
        AccelerateMmPerSec2 = 45D;
        // Braking is twice the acceleration, so a train sheds speed in half the time it took to
        // reach it.
        BrakeMmPerSec2 = 90D;
        TrainLengthMm = 220D;
        StopMarginMm = 14D;
        TurnoutTransitSeconds = 0.9D;
        // Fixed caps on train and marker slots.
        MaxTrains = 64;
        MaxMarkers = 32;
    }
}
