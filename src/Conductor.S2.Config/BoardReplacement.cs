/*
 * Restores a dead board's backup onto a target board, restarts it, and checks that the settings
 * persisted. The board's settings export is read once before the restart and once after, and the
 * two are diffed. Each step that fails ends the run early with its own Outcome string, and every
 * report after a restart carries the restart's detail lines.
 */
using Conductor.S2.Fleet;

namespace Conductor.S2.Config;

/// <summary>
/// Replacing a dead board: its backup restored onto the new board (which keeps its own
/// identity), the new board restarted through its own door, and its settings re-read to
/// prove they survived the restart.
/// </summary>
public static class BoardReplacement
{
    public static async Task<ReplacementReport> ReplaceAsync(IBoardApi api, Func<string, CancellationToken, Task<IWsConfigSession>> connectWs, BoardBackup dead, BackupTarget target, RestartPacing? pacing = null, CancellationToken cancellationToken = default)
    {
        var restore = await FleetBackup.RestoreAsAsync(api, connectWs, dead, target, cancellationToken).ConfigureAwait(false);
        if (!restore.Succeeded)
            return new ReplacementReport { Outcome = "restore-failed", Restore = restore, Detail = restore.Detail };

        // The baseline is read from the board itself right after the restore and before the
        // restart; a null here is not checked until after the restart.
        var written = await api.GetAsync(target.Ip, "/api/settings/export", cancellationToken).ConfigureAwait(false);
        var restart = await BoardRestart.RestartAsync(api, target.Ip, pacing, cancellationToken).ConfigureAwait(false);
        // The restore has already been written at this point, so the extra detail line says the
        // new settings need a power cycle.
        if (!restart.Restarted)
            return new ReplacementReport
            {
                Outcome = "not-restarted", Restore = restore, Restart = restart,
                Detail = [.. restart.Detail, "the settings are on the board but take effect only after it is power-cycled"],
            };

        var after = await api.GetAsync(target.Ip, "/api/settings/export", cancellationToken).ConfigureAwait(false);
        // If either read fails, the restart still happened, but nothing can be compared.
        if (written is null || after is null)
            return new ReplacementReport { Outcome = "unverified", Restore = restore, Restart = restart, Detail = [.. restart.Detail, "the settings could not be re-read around the restart"] };

        // Diff lists what changed between the two exports; only the first three entries are named
        // in the detail.
        var lost = SettingsDocument.Diff(written, after);
        if (lost.Count > 0)
            return new ReplacementReport
            {
                Outcome = "reverted", Restore = restore, Restart = restart,
                Detail = [.. restart.Detail, $"the settings did not survive the restart: {string.Join(", ", lost.Take(3))}"],
            };
        return new ReplacementReport { Outcome = "replaced", Restore = restore, Restart = restart, Detail = [.. restart.Detail, "the settings survived the restart"] };
    }
}

/// <summary>What a board replacement came to: "replaced", "restore-failed", "not-restarted", "unverified" or "reverted".</summary>
public sealed record ReplacementReport
{
    public required string Outcome { get; init; }
    public required BoardRestoreResult Restore { get; init; }
    public RestartReport? Restart { get; init; }
    public IReadOnlyList<string> Detail { get; init; } = [];
    /// <summary>
    /// True only for the "replaced" outcome; every other outcome string counts as not replaced.
    /// </summary>
    public bool Replaced => Outcome == "replaced";
}
