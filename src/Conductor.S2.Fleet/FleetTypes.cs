namespace Conductor.S2.Fleet;

/// <summary>What a <see cref="FleetChange"/> did to its board.</summary>
public enum FleetChangeKind
{
    /// <summary>A board the roster did not hold until now.</summary>
    Discovered,
    Updated,
    /// <summary>The record was absorbed into another picture of the same board and is gone.</summary>
    Merged,
}

/// <summary>Fleet-list liveness: heard within <see cref="FleetModel.QuietAfter"/>, or quiet.</summary>
public enum BoardLiveness
{
    Heard,
    Quiet,
}

/// <summary>Which channel a board was first known from.</summary>
public enum BoardSource
{
    None,
    Can,
    Mqtt,
    /// <summary>
    /// Reached from Can or Mqtt once the other channel also reports the board. Neither apply method
    /// moves a board back out of it.
    /// </summary>
    CanAndMqtt,
    Manual,
    Reported,
}

/// <summary>What a console may hold a board's custody lease for.</summary>
[Flags]
public enum CustodyCapability
{
    /// <summary>
    /// Zero, so a flags value with no bit set reads as None.
    /// </summary>
    None = 0,
    Telemetry = 1,
    Registration = 2,
}

/// <summary>Where a board's custody lease stands.</summary>
public enum CustodyState
{
    Held,
    Silent,
    Lapsing,
    NotSupported,
}
