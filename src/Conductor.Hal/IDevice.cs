using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Conductor.Model;

namespace Conductor.Hal;

public enum DeviceState
{
    /// <summary>
    /// Offline is the zero value, so an unassigned DeviceState reads as Offline.
    /// </summary>
    Offline,
    Connecting,
    Online,
    Faulted,
}

/// <summary>Base of every hardware device.</summary>
public interface IDevice
{
    DeviceId Id { get; }
    string DisplayName { get; }
    DeviceCapabilities Capabilities { get; }
    DeviceState State { get; }
}

/// <summary>A point actuator (turnout or signal head).</summary>
public interface IAccessory : IDevice
{
    /// <summary>The current position.</summary>
    AccessoryPosition Position { get; }

    /// <summary>True while the decoder reports a slow movement.</summary>
    bool IsMoving { get; }

    /// <summary>
    /// Returns a ValueTask, which must be awaited only once.
    /// </summary>
    ValueTask SetPositionAsync(AccessoryPosition position, CancellationToken cancellationToken = default);
}

/// <summary>A circuit sensor. Reports occupancy changes as events.</summary>
public interface ISensor : IDevice
{
    bool IsActive { get; }
    /// <summary>
    /// The event args carry the sensor's DeviceId, so one handler can serve many sensors.
    /// </summary>
    event EventHandler<SensorChangedEventArgs> Changed;
}

public enum TractionDirection
{
    Forward,
    Reverse,
}

/// <summary>A mobile throttle.</summary>
public interface IThrottle : IDevice
{
    /// <summary>Speed, 0.0 .. 1.0.</summary>
    double Speed { get; }
    TractionDirection Direction { get; }

    /// <summary>
    /// Speed and direction go in one call; speed uses the same 0.0 .. 1.0 scale as Speed.
    /// </summary>
    ValueTask SetTractionAsync(double speed, TractionDirection direction, CancellationToken cancellationToken = default);
    ValueTask SetFunctionAsync(int function, bool on, CancellationToken cancellationToken = default);

    /// <summary>Forces speed to 0 immediately.</summary>
    ValueTask EmergencyStopAsync(CancellationToken cancellationToken = default);
}

/// <summary>A current booster.</summary>
public interface IBooster : IDevice
{
    /// <summary>Reported output current in amps, or null if the booster does not report it.</summary>
    double? OutputAmps { get; }

    /// <summary>The power districts this booster drives.</summary>
    IReadOnlyCollection<DeviceId> Districts { get; }
}

/// <summary>A switchable power segment.</summary>
public interface IPowerDistrict : IDevice
{
    /// <summary>
    /// Only the switched state is reported here; a trip shows up in IsTripped instead.
    /// </summary>
    bool IsEnergised { get; }

    /// <summary>True while the district's booster reports an overcurrent or short trip.</summary>
    bool IsTripped { get; }

    ValueTask SetEnergisedAsync(bool energised, CancellationToken cancellationToken = default);
}

/// <summary>Reads car identity as a device capability.</summary>
public interface IIdentityReader : IDevice
{
    /// <summary>
    /// The event args name the reporting reader as well as the token.
    /// </summary>
    event EventHandler<IdentityObservedEventArgs> IdentityObserved;
}
