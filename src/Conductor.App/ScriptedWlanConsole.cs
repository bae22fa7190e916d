namespace Conductor.App;

// a wireless console with no radio behind it: the scan is fixed, joining or
// restoring always succeeds and changes the current profile, and every move
// is written down so it can be checked afterwards.
public sealed class ScriptedWlanConsole : IWlanConsole
{
    private readonly IReadOnlyList<SeenNetwork> _scan;
    private string _profile;

    /// <summary>
    /// Each entry is "join:", "restore:" or "forget:" plus the name, in call order.
    /// </summary>
    public List<string> Moves { get; } = new List<string>();

    public ScriptedWlanConsole(string homeProfile, IReadOnlyList<SeenNetwork> scan)
    {
        _profile = homeProfile;
        _scan = scan;
    }

    public string Profile => _profile;

    public Task<IReadOnlyList<SeenNetwork>> ScanAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(_scan);

    public Task<string> CurrentProfileAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(_profile);

    public Task<bool> ConnectOpenAsync(string ssid, CancellationToken cancellationToken = default)
    {
        Moves.Add("join:" + ssid);
        _profile = ssid;
        return Task.FromResult(true);
    }

    public Task<bool> ConnectProfileAsync(string profile, CancellationToken cancellationToken = default)
    {
        Moves.Add("restore:" + profile);
        _profile = profile;
        return Task.FromResult(true);
    }

    public Task ForgetAsync(string ssid, CancellationToken cancellationToken = default)
    {
        // Forgetting is only recorded; the current profile stays as it was, even when it names the
        // network just joined.
        Moves.Add("forget:" + ssid);
        return Task.CompletedTask;
    }
}
