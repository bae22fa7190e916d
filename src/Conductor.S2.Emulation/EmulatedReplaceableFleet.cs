using Conductor.S2.Fleet;

namespace Conductor.S2.Emulation;

/// <summary>
/// The northbound API terminating on <see cref="EmulatedReplaceableBoard"/>s, keyed by the
/// IP the caller asks for — only the two endpoints the replaceable-unit path speaks.
/// </summary>
public sealed class EmulatedReplaceableFleet : IBoardApi
{
    private readonly Dictionary<string, EmulatedReplaceableBoard> _byIp;

    /// <summary>Every POST as (ip, path), in order — proof the swap rides the Portal path.</summary>
    public List<(string Ip, string Path)> Posts { get; } = new();

    /// <summary>Build over the boards.</summary>
    public EmulatedReplaceableFleet(IEnumerable<EmulatedReplaceableBoard> boards)
    {
        ArgumentNullException.ThrowIfNull(boards);
        // IPs match case-insensitively. Two boards with the same IP make ToDictionary throw.
        _byIp = boards.ToDictionary(b => b.Ip, StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public Task<string?> GetAsync(string ip, string path, CancellationToken cancellationToken = default)
    {
        // An unknown IP, like an unknown path, answers null, the same as no answer.
        if (!_byIp.TryGetValue(ip, out var board)) return Task.FromResult<string?>(null);
        string? body = path switch
        {
            "/api/status" => board.Status(),
            "/api/settings/export" => board.ExportNow(),
            _ => null,
        };
        return Task.FromResult(body);
    }

    /// <inheritdoc />
    public async Task<string?> PostAsync(string ip, string path, string body, CancellationToken cancellationToken = default)
    {
        var r = await PostDetailedAsync(ip, path, body, cancellationToken).ConfigureAwait(false);
        // Only a transported 200 yields a body. A 400, a 404 or an untransported call all give
        // null.
        return r is { Transported: true, StatusCode: 200 } ? r.Body : null;
    }

    /// <inheritdoc />
    public Task<BoardPostResult> PostDetailedAsync(string ip, string path, string body, CancellationToken cancellationToken = default)
    {
        // Recording happens before the lookup, so posts to unknown IPs are listed too.
        Posts.Add((ip, path));
        if (!_byIp.TryGetValue(ip, out var board)) return Task.FromResult(new BoardPostResult(false, 0, null));
        // An unknown path gets a transported 404 without probing, so it uses up no silence.
        BoardPostResult result = path switch
        {
            "/api/settings/import" => board.Import(body),
            "/api/actions/reboot" => board.Reboot(),
            _ => new BoardPostResult(true, 404, null),
        };
        return Task.FromResult(result);
    }
}
