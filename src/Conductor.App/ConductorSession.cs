using Conductor.Hal;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// The composition root of a CONDUCTOR run: the set of drivers that have been handed to
/// the program, started in order and stopped in order.
///
/// This is the one place the drivers come together. Movement, council, routing, L3: none
/// of them asks whether the device is a model railroad or a truck.
/// </summary>
public sealed class ConductorSession : IAsyncDisposable
{
    private readonly List<IDriver> _drivers;

    public ConductorSession(IEnumerable<IDriver> drivers)
    {
        ArgumentNullException.ThrowIfNull(drivers);
        _drivers = [.. drivers];
    }

    public IReadOnlyCollection<IDriver> Drivers { get { return _drivers; } }

    /// <summary>What the running set of devices, taken together, can do.</summary>
    public DeviceCapabilities Capabilities
    {
        get
        {
            DeviceCapabilities all = DeviceCapabilities.None;
            foreach (IDriver d in _drivers) all |= d.Capabilities;
            return all;
        }
    }

    public IEnumerable<IDevice> Devices => _drivers.SelectMany(d => d.Devices);

    public IDevice? FindDevice(DeviceId id) => Devices.FirstOrDefault(d => d.Id == id);

    public async ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        foreach (IDriver d in _drivers) await d.StartAsync(cancellationToken).ConfigureAwait(false);
        IsRunning = true;
    }

    /// <summary>
    /// Adds a driver while the session is already running. The S2 driver calls this
    /// when it meets a board nobody declared: the hardware appears by arriving, and
    /// the program hands it over the same way it hands over the ones it was given at
    /// the start. A driver added after StartAsync is started before it is returned,
    /// so a device is never visible to the program before someone has switched it on.
    /// </summary>
    public async ValueTask AddDriverAsync(IDriver driver, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(driver);
        if (IsRunning) await driver.StartAsync(cancellationToken).ConfigureAwait(false);
        _drivers.Add(driver);
    }

    public async ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        foreach (IDriver d in _drivers) await d.StopAsync(cancellationToken).ConfigureAwait(false);
        IsRunning = false;
    }

    public bool IsRunning { get; private set; }

    public async ValueTask DisposeAsync()
    {
        if (IsRunning) await StopAsync().ConfigureAwait(false);
    }
}
