namespace Conductor.App;

/// <summary>This PC's Wi-Fi radio: what it hears, which profile it is on, and joining or forgetting a network.</summary>
public interface IWlanConsole
{
    /// <summary>The networks the radio hears now.</summary>
    Task<IReadOnlyList<SeenNetwork>> ScanAsync(CancellationToken cancellationToken = default);

    /// <summary>The profile the PC is connected on, or null when it is on none.</summary>
    Task<string?> CurrentProfileAsync(CancellationToken cancellationToken = default);

    /// <summary>Joins an open network (a board's hotspot); true once connected.</summary>
    Task<bool> ConnectOpenAsync(string ssid, CancellationToken cancellationToken = default);

    /// <summary>Reconnects a saved profile; true once connected.</summary>
    Task<bool> ConnectProfileAsync(string profile, CancellationToken cancellationToken = default);

    /// <summary>Forgets the saved profile of a network.</summary>
    Task ForgetAsync(string ssid, CancellationToken cancellationToken = default);
}
