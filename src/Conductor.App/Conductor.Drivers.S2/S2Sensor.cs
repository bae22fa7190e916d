using System.Globalization;
using Conductor.Hal;
using Conductor.Model;

namespace Conductor.Drivers.S2;

/// <summary>A detector over one vPort: active while the last state reported for it on the bus is not 0.</summary>
public sealed class S2Sensor : ISensor
{
    internal S2Sensor(int vport)
    {
        VPort = vport;
        // The id depends on the vPort alone, so every board reporting that vPort drives the same
        // sensor.
        Id = new DeviceId(string.Create(CultureInfo.InvariantCulture, $"s2:vport:{vport}"));
        DisplayName = string.Create(CultureInfo.InvariantCulture, $"vPort {vport}");
    }

    public int VPort { get; }

    /// <summary>The wire id of the board that last reported this vPort.</summary>
    public uint LastSender { get; private set; }

    /// <summary>The state byte last reported.</summary>
    public byte RawState { get; private set; }

    public DeviceId Id { get; }

    public string DisplayName { get; }

    public DeviceCapabilities Capabilities => DeviceCapabilities.Sensing;

    public DeviceState State => DeviceState.Online;

    public bool IsActive { get; private set; }

    public event EventHandler<SensorChangedEventArgs>? Changed;

    internal void Report(uint sender, byte state)
    {
        LastSender = sender;
        RawState = state;
        // Sender and raw state update on every report, but Changed fires only when active flips.
        // States 1 then 2 change RawState without an event.
        if (IsActive == (state != 0)) return;
        IsActive = state != 0;
        Changed?.Invoke(this, new SensorChangedEventArgs(Id, IsActive));
    }
}
