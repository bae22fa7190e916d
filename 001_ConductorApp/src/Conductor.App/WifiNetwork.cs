namespace Conductor.App;

/// <summary>A Wi-Fi network's name and password.</summary>
public sealed record WifiNetwork
{
    public required string Ssid { get; init; }
    public required string Password { get; init; }
}
