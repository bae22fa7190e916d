/*
 * Immutable event payloads for sensor occupancy changes and identity reads, each naming the device
 * that raised it.
 */
using System;
using Conductor.Model;

namespace Conductor.Hal;

public sealed class SensorChangedEventArgs : EventArgs
{
    public SensorChangedEventArgs(DeviceId deviceId, bool isActive)
    {
        DeviceId = deviceId;
        IsActive = isActive;
    }

    public DeviceId DeviceId { get; }
    public bool IsActive { get; }
}

public sealed class IdentityObservedEventArgs : EventArgs
{
    public IdentityObservedEventArgs(DeviceId deviceId, string identityToken)
    {
        DeviceId = deviceId;
        // The token is stored as given, with no null or empty check.
        IdentityToken = identityToken;
    }

    public DeviceId DeviceId { get; }
    public string IdentityToken { get; }
}
