using System;

namespace Conductor.Hal;

/// <summary>
/// What a driver's transport and protocol can do.
/// </summary>
[Flags]
public enum DeviceCapabilities
{
    /// <summary>
    /// HasFlag(None) is always true; test capabilities with a bitwise AND instead.
    /// </summary>
    None = 0,
    Accessory = 1 << 0,
    Sensing = 1 << 1,
    Traction = 1 << 2,
    IdentityReading = 1 << 3,
    PowerDistrict = 1 << 4,
    SlowActionFeedback = 1 << 5,
}

public enum AccessoryPosition
{
    Unknown,
    Normal,
    Reverse,
}
