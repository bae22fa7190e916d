using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Conductor.Hal;
using Conductor.Model;

namespace Conductor.Simulation;

/// <summary>
/// A driver for a layout with nothing attached to it: turnouts that take
/// time to throw, a detector that reports its changes, and a throttle
/// standing where a locomotive would.
/// </summary>
public sealed class SimulationDriver : IDriver
{
    /// <summary>
    /// Each simulated turnout throw waits this long through the delay function. A test can pass its
    /// own delay to avoid real time.
    /// </summary>
    private static readonly TimeSpan TransitTime = TimeSpan.FromMilliseconds(600);

    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly List<IDevice> _devices = [];

    /// <param name="delay">
    /// How long to wait for something to happen physically.
    /// </param>
    public SimulationDriver(Func<TimeSpan, CancellationToken, Task>? delay = null) =>
        this._delay = delay ?? Task.Delay;

    /// <inheritdoc />
    public string Name => "Simulation";

    /// <inheritdoc />
    public DeviceCapabilities Capabilities =>
        DeviceCapabilities.Accessory
        | DeviceCapabilities.SlowActionFeedback
        | DeviceCapabilities.Traction
        | DeviceCapabilities.Sensing;

    /// <inheritdoc />
    public IReadOnlyCollection<IDevice> Devices => this._devices;

    /// <inheritdoc />
    public ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        // Start is idempotent. A second call keeps the existing devices instead of adding
        // duplicates with the same ids.
        if (this._devices.Count > 0)
        {
            return ValueTask.CompletedTask;
        }

        this._devices.Add(new SimulatedAccessory(
            DeviceId.Parse("sim:turnout:1"), "Virtual turnout 1", TransitTime, this._delay));
        this._devices.Add(new SimulatedAccessory(
            DeviceId.Parse("sim:turnout:2"), "Virtual turnout 2", TransitTime, this._delay));
        this._devices.Add(new SimulatedSensor(
            DeviceId.Parse("sim:detector:1"), "Virtual detector 1"));
        this._devices.Add(new SimulatedThrottle(
            DeviceId.Parse("sim:throttle:3"), "Virtual loco 3"));

        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        // Clearing the list lets a later Start build fresh devices in their initial state.
        this._devices.Clear();
        return ValueTask.CompletedTask;
    }
}
