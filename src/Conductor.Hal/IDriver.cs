using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Conductor.Hal;

/// <summary>A hardware protocol driver. Discovers and lists its devices.</summary>
public interface IDriver
{
    /// <summary>Stable identifier for this driver.</summary>
    string Name { get; }

    /// <summary>What the driver's transport and protocol can do.</summary>
    DeviceCapabilities Capabilities { get; }

    /// <summary>
    /// These return ValueTask; await each result once and never store it for a second await.
    /// </summary>
    ValueTask StartAsync(CancellationToken cancellationToken = default);
    ValueTask StopAsync(CancellationToken cancellationToken = default);

    /// <summary>The devices currently known to this driver.</summary>
    IReadOnlyCollection<IDevice> Devices { get; }
}
