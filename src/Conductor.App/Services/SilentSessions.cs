using Conductor.S2.Config;
using Conductor.S2.Fleet;

namespace Conductor.App;

/// <summary>
/// A config session that says nothing: every request answers null (as a timeout would), and
/// sending and disposing do nothing.
/// </summary>
internal sealed class SilentWsSession : IWsConfigSession
{
    public Task<string?> RequestAsync(string request, string prefix, TimeSpan timeout,
        CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);

    public ValueTask SendNowAsync(string message) => ValueTask.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// Stands a board's status api on one address through a reboot: the old identity before it, three
/// unanswered polls during it, the new identity after it.
/// </summary>
internal sealed class SwappedBoardApi : IBoardApi
{
    private readonly string _ip;

    // -1 before any reboot; afterwards, the status polls still left unanswered.
    private int _quiet = -1;

    public SwappedBoardApi(string ip) { _ip = ip; }

    public Task<string?> GetAsync(string ip, string path, CancellationToken cancellationToken = default)
    {
        // Any other address or path answers null, as a timeout would; the address match ignores
        // case.
        if (!string.Equals(ip, _ip, StringComparison.OrdinalIgnoreCase) || path != "/api/status")
            return Task.FromResult<string?>(null);
        if (_quiet < 0)
            return Task.FromResult<string?>("{\"hostname\":\"serv8-a1cc84\",\"ip\":\"192.168.0.98\",\"canId\":394,\"bootReady\":true}");
        if (_quiet > 0)
        {
            _quiet--;
            // Nothing answers mid-reboot: the real device drops its interface while it restarts.
            return Task.FromResult<string?>(null);
        }
        // _quiet stays at zero from here, so every later poll sees the new identity until another
        // reboot.
        return Task.FromResult<string?>("{\"hostname\":\"serv8-ffffff\",\"ip\":\"192.168.0.98\",\"canId\":401,\"bootReady\":true}");
    }

    public Task<BoardPostResult> PostDetailedAsync(string ip, string path, string body,
        CancellationToken cancellationToken = default)
    {
        if (path == "/api/actions/reboot")
        {
            // Each reboot post resets the count to three, so a second reboot during the silence
            // starts it over.
            _quiet = 3;
            return Task.FromResult(new BoardPostResult(true, 200, "{}"));
        }
        // Every other action path gets a 404 with no body.
        return Task.FromResult(new BoardPostResult(true, 404, null));
    }
}
