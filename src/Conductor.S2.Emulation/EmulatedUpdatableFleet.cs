using System.Globalization;
using System.Text.Json;
using Conductor.S2.Fleet;

namespace Conductor.S2.Emulation;

/// <summary>
/// Wi-Fi boards that take a fleet update, behind the <see cref="IBoardApi"/> the hub drives:
/// each answers <c>/api/status</c>, takes <c>POST /api/update/version</c>, downloads both images
/// over real HTTP from the source it is given, reboots and comes back at the new version - or,
/// dying after the download, never answers again.
/// </summary>
public sealed class EmulatedUpdatableFleet : IBoardApi, IDisposable
{
    /// <summary>
    /// Each download gets 30 seconds. A timeout surfaces as cancellation, so it counts as a failed
    /// download and the board stays on its old image.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Cancelled on Dispose so that downloads still running unwind through the failure path instead
    /// of finishing later.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<uint, EmulatedUpdatableBoard> _boards = new();
    private int _triggers;

    /// <summary>The boards, by wire id.</summary>
    public IReadOnlyDictionary<uint, EmulatedUpdatableBoard> Boards => _boards;

    /// <summary>Update requests the boards have taken in.</summary>
    public int TriggersSeen => Volatile.Read(ref _triggers);

    /// <summary>A board of <paramref name="folder"/> at <paramref name="swVersion"/> on <paramref name="layout"/>.</summary>
    public EmulatedUpdatableBoard Add(uint wireId, string folder, int swVersion, string layout)
    {
        var board = new EmulatedUpdatableBoard(wireId, folder, swVersion, layout,
            string.Create(CultureInfo.InvariantCulture, $"192.168.0.{100 + _boards.Count}"));
        _boards[wireId] = board;
        return board;
    }

    /// <summary>
    /// A linear scan; the first board holding the address answers for it.
    /// </summary>
    private EmulatedUpdatableBoard? At(string ip) => _boards.Values.FirstOrDefault(b => b.Ip == ip);

    /// <inheritdoc />
    public Task<string?> GetAsync(string ip, string path, CancellationToken cancellationToken = default) =>
        Task.FromResult(path == "/api/status" ? At(ip)?.Status() : null);

    /// <inheritdoc />
    public Task<BoardPostResult> PostDetailedAsync(string ip, string path, string body, CancellationToken cancellationToken = default)
    {
        var board = At(ip);
        // A silent board hears nothing; like a status read, the attempt spends one silent probe.
        if (board is null || board.Status() is null) return Task.FromResult(new BoardPostResult(false, 0, null));
        if (path != "/api/update/version") return Task.FromResult(new BoardPostResult(true, 404, null));
        // Counted only when a board answered and the path is the update path, and before the body
        // is read. A body that fails to parse still counts.
        Interlocked.Increment(ref _triggers);
        // The body must carry version, firmware, spiffs and source. A missing field or malformed
        // JSON throws out of this call.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var version = root.GetProperty("version").GetInt32();
        var firmware = root.GetProperty("firmware").GetString();
        var spiffs = root.GetProperty("spiffs").GetString();
        var source = root.GetProperty("source").GetString();
        // Not awaited: the hub gets its 200 at once and learns the outcome only from later status
        // reads. Each URL is "{source}/{folder}/{image}".
        _ = UpdateAsync(board, version, $"{source}/{board.Folder}/{firmware}", $"{source}/{board.Folder}/{spiffs}");
        return Task.FromResult(new BoardPostResult(true, 200, "{\"result\":\"ok\"}"));
    }

    private async Task UpdateAsync(EmulatedUpdatableBoard board, int version, string firmwareUrl, string spiffsUrl)
    {
        try
        {
            // The firmware is fetched before the filesystem image. The new version is taken only
            // if both arrive.
            board.FetchedFirmware = await _http.GetByteArrayAsync(firmwareUrl, _stop.Token).ConfigureAwait(false);
            board.FetchedSpiffs = await _http.GetByteArrayAsync(spiffsUrl, _stop.Token).ConfigureAwait(false);
            board.Reboot(version);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            // A failed download leaves the board on its old image, ready to be asked again.
            board.Reboot(null);
        }
    }

    public void Dispose()
    {
        // Cancel before disposing the client so pending requests end as cancellations; the token
        // source goes last because they still hold its token.
        _stop.Cancel();
        _http.Dispose();
        _stop.Dispose();
    }
}

/// <summary>One emulated board of an <see cref="EmulatedUpdatableFleet"/>.</summary>
public sealed class EmulatedUpdatableBoard
{
    // Status reads a rebooting board stays silent for.
    private const int AwayProbes = 3;
    /// <summary>
    /// Status runs on the hub's calls and Reboot on the download task, so both take this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly uint _wireId;
    private readonly string _layout;
    private int _swVersion;
    private int _away;
    private bool _dead;

    internal EmulatedUpdatableBoard(uint wireId, string folder, int swVersion, string layout, string ip)
    {
        _wireId = wireId;
        Folder = folder;
        _swVersion = swVersion;
        _layout = layout;
        Ip = ip;
    }

    public string Ip { get; }

    internal string Folder { get; }

    /// <summary>Set, the board never answers again once its download is done.</summary>
    public bool DiesAfterDownload { get; set; }

    /// <summary>The application image as the board downloaded it.</summary>
    public byte[]? FetchedFirmware { get; internal set; }

    /// <summary>The filesystem image as the board downloaded it.</summary>
    public byte[]? FetchedSpiffs { get; internal set; }

    /// <summary>The status blob, or null while the board is silent.</summary>
    internal string? Status()
    {
        lock (_gate)
        {
            // A dead board answers no status, so the post path returns before any update and
            // nothing calls Reboot on it again.
            if (_dead) return null;
            if (_away > 0)
            {
                // Each silent read spends one probe: after a reboot the fourth read answers.
                _away--;
                return null;
            }
            // Folder and layout go into the JSON unescaped, so they must hold no quote or
            // backslash.
            return string.Create(CultureInfo.InvariantCulture,
                $"{{\"hostname\":\"{Folder}-{_wireId}\",\"ip\":\"{Ip}\",\"swVersion\":{_swVersion},\"betaBuild\":0,\"partitionLayoutId\":\"{_layout}\"}}");
        }
    }

    /// <summary>Reboots into <paramref name="version"/>, or into the old image when null.</summary>
    internal void Reboot(int? version)
    {
        lock (_gate)
        {
            // Only a completed download can kill the board; a failed one never does.
            _dead = version is not null && DiesAfterDownload;
            _swVersion = version ?? _swVersion;
            // A failed download also goes silent for AwayProbes reads before answering at the old
            // version.
            _away = AwayProbes;
        }
    }
}
