using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Conductor.Hal;
using Conductor.Model;

namespace Conductor.Simulation;

/// <summary>
/// A throttle that remembers what it was last told, so that a test (or the UI
/// developer) can see that its commands arrived.
/// </summary>
internal sealed class SimulatedThrottle : IThrottle
{
    private readonly Dictionary<int, bool> _functions;

    public SimulatedThrottle(DeviceId id, string displayName)
    {
        this.Id = id;
        this.DisplayName = displayName;
        this._functions = new Dictionary<int, bool>();
    }

    /// <inheritdoc />
    public DeviceId Id { get; }

    /// <inheritdoc />
    public string DisplayName { get; }

    /// <inheritdoc />
    public DeviceCapabilities Capabilities => DeviceCapabilities.Traction;

    /// <inheritdoc />
    public DeviceState State => DeviceState.Online;

    /// <inheritdoc />
    public double Speed { get; private set; }

    /// <inheritdoc />
    public TractionDirection Direction { get; private set; }

    /// <inheritdoc />
    public ValueTask SetTractionAsync(double speed, TractionDirection direction, CancellationToken cancellationToken = default)
    {
        // Speed is kept within 0 to 1, with direction carried separately. A negative speed reads
        // as 0 rather than as reverse, and 1.5 reads as 1.
        this.Speed = Math.Clamp(speed, 0d, 1d);
        this.Direction = direction;
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask SetFunctionAsync(int function, bool on, CancellationToken cancellationToken = default)
    {
        // Any function number is accepted. The last value set wins.
        this._functions[function] = on;
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask EmergencyStopAsync(CancellationToken cancellationToken = default)
    {
        // An emergency stop zeroes only the speed. Direction and functions keep their values.
        this.Speed = 0d;
        return ValueTask.CompletedTask;
    }

    /// <summary>Whether a function is currently set on.</summary>
    internal bool GetFunction(int function) =>
        this._functions.TryGetValue(function, out bool on) && on;
}
