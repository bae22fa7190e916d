namespace Conductor.S2.Fleet;

/// <summary>What one enrichment pass did — counts and per-board failures, for the activity log.</summary>
public sealed record EnrichResult
{
    /// <summary>How many HTTP-known boards were asked (each answers /api/status and /api/boards).</summary>
    public required int BoardsQueried { get; init; }

    /// <summary>One line per board that did not answer — IP and why, for the shell's activity log.</summary>
    public required IReadOnlyList<string> Failures { get; init; }
}

/// <summary>
/// Enrichment over plain HTTP (console-UI reference's fleet view): every HTTP-known board is asked for
/// its /api/status and /api/boards, and the answers are folded into the boards' records via
/// <see cref="FleetModel.ApplyStatus"/> and <see cref="FleetModel.ApplyBoardsReport"/>. Boards are
/// queried one at a time — the bench is small and a page-load burst of parallel requests is not what
/// anyone asked for — and a board that does not answer is marked unreachable, not removed: it was seen,
/// and "seen then silent" is exactly the information the console is supposed to show.
/// </summary>
public sealed class FleetEnricher
{
    private readonly FleetModel _fleet;
    private readonly IBoardApi _api;
    private readonly Func<TimeSpan> _clock;

    public FleetEnricher(FleetModel fleet, IBoardApi api, Func<TimeSpan> clock)
    {
        _fleet = fleet;
        _api = api;
        _clock = clock;
    }

    public async Task<EnrichResult> EnrichAsync(CancellationToken cancellationToken = default)
    {
        // IP and naming captured up front: apply-methods take the key, and the key is the CAN id.
        var targets = _fleet.Boards
            .Where(b => b.Ip is not null)
            .Select(b => (
                Key: b.Key,
                Name: b.Hostname ?? (b.CanId == 0 ? "unnamed" : b.CanId.ToString()),
                Ip: b.Ip!))
            .ToList();
        var failures = new List<string>();

        // The targets are copied into a list before the first request, so changes the apply calls
        // make to the fleet cannot alter which boards this pass queries.
        foreach (var (key, name, ip) in targets)
        {
            var status = await _api.GetAsync(ip, "/api/status", cancellationToken).ConfigureAwait(false);
            var boards = await _api.GetAsync(ip, "/api/boards", cancellationToken).ConfigureAwait(false);

            // A board counts as unreachable only when both endpoints are silent; one answer is
            // enough to keep it reachable.
            if (status is null && boards is null)
            {
                _fleet.MarkHttpUnreachable(key);
                failures.Add($"board {name} at {ip}: no answer on /api/status or /api/boards");
                continue;
            }

            // Both apply calls for one board share this single clock reading, so their records
            // carry the same time.
            var now = _clock();
            if (status is not null)
            {
                // Only FormatException is caught, so one malformed answer is logged and the sweep
                // goes on; other exceptions end the pass.
                try { _fleet.ApplyStatus(key, status, now); }
                catch (FormatException ex) { failures.Add($"board {name} at {ip}: status not applied ({ex.Message})"); }
            }
            if (boards is not null)
            {
                try { _fleet.ApplyBoardsReport(boards, now); }
                catch (FormatException) { failures.Add($"board {name} at {ip}: legacy boards report skipped"); }
            }
        }

        // BoardsQueried counts every board that was asked, including those that never answered.
        return new EnrichResult { BoardsQueried = targets.Count, Failures = failures };
    }
}
