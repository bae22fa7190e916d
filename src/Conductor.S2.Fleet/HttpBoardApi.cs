namespace Conductor.S2.Fleet;

/// <summary>
/// The console shell's board HTTP client — the REST channel the console-UI reference and the
/// wire spec put alongside the CAN bridge. One instance is enough: HttpClient is thread-safe and
/// meant to be shared, and the per-board base address is carried in the request URI, so the
/// boards do not each need their own client or their own connection pool.
/// 
/// Lives in Fleet, not in Hardware, because the fleet read by itself is an ordinary HTTP call —
/// the console-UI reference's "looks like: Just an HTTP GET" — while the CAN bridge is what the
/// *privileged* command verbs need (wire spec §8.2), and those are not implemented here. Hanging
/// the fleet read off a bridge that binds SocketCAN directly and cannot be named where there is
/// no bus would put the discovery channel behind an adapter it does not use.
/// </summary>
public sealed class HttpBoardApi : IBoardApi, IDisposable
{
    /// <summary>
    /// Five seconds. Long enough for a board deep in OTA finalisation to answer its quick-status,
    /// short enough that a powered-off board on the subnet does not stall the whole sweep.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The longer timeout for a full settings exchange (GET or POST /api/settings), which takes
    /// several seconds on a board and would not fit inside <see cref="DefaultTimeout"/>.
    /// </summary>
    public static readonly TimeSpan SettingsTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _client;

    public HttpBoardApi() : this(DefaultTimeout) { }

    /// <summary>
    /// HttpClient.Timeout cannot change once a request has been sent, so a caller needing
    /// SettingsTimeout builds a second instance with it.
    /// </summary>
    public HttpBoardApi(TimeSpan timeout) => _client = new HttpClient { Timeout = timeout };

    /// <summary>
    /// Non-2xx answers and transport failures both read as "no answer": the caller needs one
    /// question answered — what does this board say — and the status code beyond 2xx adds
    /// nothing to it.
    /// </summary>
    public async Task<string?> GetAsync(string ip, string path, CancellationToken cancellationToken = default)
    {
        try
        {
            // The URI is plain concatenation, so path must begin with "/"; an ip carrying ":port"
            // still forms a valid authority.
            using var response = await _client.GetAsync(new Uri("http://" + ip + path), cancellationToken)
                .ConfigureAwait(false);
            // The body is read only for 2xx; any other status returns null without reading it.
            return response.IsSuccessStatusCode
                ? await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)
                : null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            // A request timeout is a TaskCanceledException; caller cancellation looks the same,
            // and "the board did not answer" is the useful reading of both.
            return null;
        }
    }

    /// <summary>Same contract as GetAsync — a POST the board did not take reads as no answer.</summary>
    public async Task<string?> PostAsync(string ip, string path, string body, CancellationToken cancellationToken = default)
    {
        var result = await PostDetailedAsync(ip, path, body, cancellationToken).ConfigureAwait(false);
        // A failed transport carries StatusCode 0, so the range test alone would reject it;
        // Transported keeps the intent explicit.
        return result is { Transported: true, StatusCode: >= 200 and < 300 } ? result.Body : null;
    }

    /// <summary>
    /// The detailed POST: whether the request reached the board at all, its status code and its
    /// body — so a caller can tell a write that never left this machine from one the board refused.
    /// </summary>
    public async Task<BoardPostResult> PostDetailedAsync(
        string ip, string path, string body, CancellationToken cancellationToken = default)
    {
        try
        {
            using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var response = await _client.PostAsync(new Uri("http://" + ip + path), content, cancellationToken)
                .ConfigureAwait(false);
            // The body is read whatever the status, so a refusal's explanation reaches the caller
            // alongside its code.
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new BoardPostResult(true, (int)response.StatusCode, text);
        }
        catch (HttpRequestException)
        {
            // Transported false, status 0 and a null body are how callers tell "never reached"
            // apart from any real answer.
            return new BoardPostResult(false, 0, null);
        }
        catch (TaskCanceledException)
        {
            // This covers both the client timeout and caller cancellation; each gets the same
            // untransported result.
            return new BoardPostResult(false, 0, null);
        }
    }

    public void Dispose() => _client.Dispose();
}
