using Conductor.Hal;
using Conductor.S2.Config;

namespace Conductor.Drivers.S2;

/// <summary>What the S2 driver is handed: the boards it knows, and how to open a board's config session.</summary>
public sealed record S2DriverOptions
{
    public required Func<IReadOnlyList<CommissionBoard>> Boards { get; init; }

    public required Func<string, CancellationToken, Task<IWsConfigSession>> Connect { get; init; }
}

/// <summary>
/// The HAL driver for S2 boards: a point is a board's throw channel, moved over the board's
/// WebSocket config session; a detector is a vPort, lit by what the bus reports for it.
/// One session per board address, opened at the first throw and kept.
/// </summary>
public sealed class S2Driver : IDriver, IAsyncDisposable
{
    private readonly S2DriverOptions _options;
    private readonly Lock _gate = new();
    /// <summary>
    /// Keyed by the low 11 bits of the wire id and the 1-based channel, the same way BoardFor
    /// matches boards.
    /// </summary>
    private readonly Dictionary<(uint, int), S2Accessory> _accessories = new();
    private readonly Dictionary<int, S2Sensor> _sensors = new();
    /// <summary>
    /// The opening task is stored rather than the session, so concurrent throws to one address
    /// share a single Connect.
    /// </summary>
    private readonly Dictionary<string, Task<IWsConfigSession>> _sessions = new();

    public S2Driver(S2DriverOptions options) => _options = options;

    public string Name => "S2";

    public DeviceCapabilities Capabilities =>
        DeviceCapabilities.Accessory | DeviceCapabilities.SlowActionFeedback | DeviceCapabilities.Sensing;

    /// <summary>Every throw channel of every board, and every vPort heard so far.</summary>
    public IReadOnlyCollection<IDevice> Devices =>
    [
        .. _options.Boards().SelectMany(b => Enumerable.Range(1, b.ThrowChannels)
            .Select(ch => AccessoryFor(b.WireId, ch)).OfType<IDevice>()),
        .. Sensors,
    ];

    /// <summary>The vPorts heard so far.</summary>
    public IEnumerable<S2Sensor> Sensors
    {
        // A copy is taken under the lock, so callers enumerate a snapshot while OnVPort adds
        // sensors.
        get { lock (_gate) return [.. _sensors.Values]; }
    }

    /// <summary>
    /// Nothing is opened at start; sessions open at the first throw.
    /// </summary>
    public ValueTask StartAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

    public ValueTask StopAsync(CancellationToken cancellationToken = default) => CloseSessionsAsync();

    /// <summary>The board with this wire id (the low 11 bits), or null when none is known.</summary>
    public CommissionBoard? BoardFor(uint wireId) =>
        _options.Boards().FirstOrDefault(b => (b.WireId & 2047u) == (wireId & 2047u));

    /// <summary>The point on a board's channel (1-based), or null when the board cannot throw there.</summary>
    public S2Accessory? AccessoryFor(uint wireId, int channel)
    {
        var board = BoardFor(wireId);
        // A null board falls through the first test. Channels run from 1 to ThrowChannels
        // inclusive.
        if (board?.Normal is null || board.Reverse is null || channel < 1 || channel > board.ThrowChannels)
            return null;
        lock (_gate)
        {
            var key = (board.WireId & 2047u, channel);
            // Records compare by value, so a board whose address or commands changed gets a new
            // point. An equal record keeps the same instance.
            if (!_accessories.TryGetValue(key, out var accessory) || accessory.Board != board)
                _accessories[key] = accessory = new S2Accessory(this, board, channel);
            return accessory;
        }
    }

    /// <summary>A vPort write off the bus: the vPort's sensor takes the state, lit while it is not 0.</summary>
    public void OnVPort(uint sender, int vport, byte state)
    {
        S2Sensor? sensor;
        lock (_gate)
        {
            // A sensor exists only once its vPort has been reported, which is why Sensors lists
            // only vPorts heard.
            if (!_sensors.TryGetValue(vport, out sensor))
                _sensors[vport] = sensor = new S2Sensor(vport);
        }
        // Report runs outside the lock, so Changed handlers never run while _gate is held.
        sensor.Report(sender, state);
    }

    /// <summary>The sensor of a vPort once heard, else null.</summary>
    public S2Sensor? SensorFor(int vport)
    {
        lock (_gate) return _sensors.GetValueOrDefault(vport);
    }

    internal async Task<IWsConfigSession> SessionForAsync(string ip, CancellationToken cancellationToken)
    {
        Task<IWsConfigSession>? opening;
        lock (_gate)
        {
            if (!_sessions.TryGetValue(ip, out opening))
                _sessions[ip] = opening = _options.Connect(ip, cancellationToken);
        }
        // On failure the entry is removed only if it is still this task. A newer open already
        // started by another caller stays.
        try
        {
            return await opening.ConfigureAwait(false);
        }
        catch
        {
            // A failed open is not kept: the next throw tries again.
            lock (_gate) if (_sessions.GetValueOrDefault(ip) == opening) _sessions.Remove(ip);
            throw;
        }
    }

    private async ValueTask CloseSessionsAsync()
    {
        List<Task<IWsConfigSession>> open;
        lock (_gate)
        {
            // Sessions are taken and cleared under the lock but disposed outside it. A throw after
            // this opens a fresh session.
            open = [.. _sessions.Values];
            _sessions.Clear();
        }
        // Only opens that succeeded are disposed; pending or failed ones are neither awaited nor
        // disposed.
        foreach (var session in open.Where(t => t.IsCompletedSuccessfully))
            await session.Result.DisposeAsync().ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => CloseSessionsAsync();
}
