/*
 * Runs a fixed sequence of acceptance checks for board replacement against emulated boards, prints
 * one OK or FAIL line per check, and returns 0 only if every check held. A backup of a dead board,
 * a restart pacing with near-zero timeouts and one emulated replacement board are set up once and
 * shared. The first check performs the replacement and stores the report, which the next four
 * checks then inspect, so their order matters. The remaining checks each build their own emulated
 * board or fleet to show a case the tool must refuse or flag.
 */
using Conductor.S2.Config;
using Conductor.S2.Emulation;
using Conductor.S2.Fleet;

namespace Conductor.App;

/// <summary>
/// The acceptance checks for board replacement, end to end.
///
/// The checks drive [BoardReplacement] against emulated replacement boards,
/// so nothing here needs real hardware, and every line also proves what the
/// tool refuses to claim rather than only what it does.
///
/// One question, one line, the tool's own wording on it, FAIL at the end if any
/// failed.
/// </summary>
public static class ReplacementChecks
{
    public static async Task<int> RunAsync(TextWriter console, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(console);
        // Captured by the local Check function, which only ever clears it, so one failed check
        // makes the whole run fail.
        var pass = true;
        await console.WriteLineAsync("Board replacement, end to end - the dead board's settings onto a new board, proven past the restart:").ConfigureAwait(false);

        // The backup's CanId of 394 differs from the replacement's 401 on purpose, so the checks
        // can show the new board keeps its own CAN id rather than taking the dead board's. The
        // exported rangeLow of 1040 is the value looked for later in the board's running settings.
        var dead = new BoardBackup
        {
            CanId = 394,
            Hostname = "serv8-a1cc84",
            Name = "Front 1-8",
            Product = "Servo-8",
            FirmwareMajor = 38,
            Ip = "192.168.0.70",
            Export = EmulatedReplaceableBoard.Export(
                hostname: "serv8-a1cc84",
                canId: 394,
                location: "Front 1-8",
                rangeLow: 1040)
        };

        // Millisecond timeouts and a Delay that returns an already-completed task keep each
        // restart wait from slowing the run.
        var pacing = new RestartPacing
        {
            Poll = TimeSpan.FromMilliseconds(1),
            AwayTimeout = TimeSpan.FromMilliseconds(20),
            BackTimeout = TimeSpan.FromMilliseconds(60),
            Delay = static (_, _) => Task.CompletedTask
        };

        var replacement = new EmulatedReplaceableBoard("192.168.0.98", "serv8-7f21b0", 401, "Bench");
        // The fleet records every POST it receives, and the ordering check below reads those
        // records.
        var fleet = new EmulatedReplaceableFleet([replacement]);
        var target = new BackupTarget { Ip = "192.168.0.98", CanId = 401, Hostname = "serv8-7f21b0" };
        // Assigned inside the first check and read with the null-forgiving operator by later ones.
        // If the first check throws before assigning it, those later reads throw
        // NullReferenceException, which Check turns into FAIL lines.
        ReplacementReport? report = null;

        await Check(console, "the new board takes the dead board's settings and keeps its own identity", async () =>
        {
            report = await BoardReplacement.ReplaceAsync(fleet, ConnectAsync, dead, target, pacing, cancellationToken).ConfigureAwait(false);
            // Both conditions must hold: the report must say the board was replaced, and the
            // restore detail must name the board's own CAN id, 401, as kept.
            return report.Replaced
                   && report.Restore.Detail.Any(d => d.Contains("canId stays the board's own: 401", StringComparison.Ordinal));
        }).ConfigureAwait(false);

        await Check(console, "the tool restarted the board itself, and watched it go and come back", () =>
        {
            // Requires exactly one restart on the emulated board, so a second reboot request would
            // also fail this line.
            var restart = report!.Restart;
            return Task.FromResult(
                restart is { Outcome: "restarted" }
                && replacement.Restarts == 1);
        }).ConfigureAwait(false);

        await Check(console, "the restart came after the settings, never beside them", () =>
        {
            var paths = fleet.Posts.Select(p => p.Path).ToList();
            // IndexOf returns the first match or -1, so a missing import fails the check, and so
            // does a missing reboot or one that came before the import.
            var import = paths.IndexOf("/api/settings/import");
            var reboot = paths.IndexOf("/api/actions/reboot");
            return Task.FromResult(import >= 0 && reboot > import);
        }).ConfigureAwait(false);

        // Running reflects the board's settings after the emulated reboot, so both the imported
        // rangeLow and the board's own canId must be present there.
        await Check(console, "the settings were still there after the board rebooted", () =>
            Task.FromResult(
                report!.Detail.Any(d => d.Contains("survived the restart", StringComparison.Ordinal))
                && replacement.Running.Contains("\"rangeLow\":1040", StringComparison.Ordinal)
                && replacement.Running.Contains("\"canId\":401", StringComparison.Ordinal))).ConfigureAwait(false);

        await Check(console, "the board kept its own name too - the header no import reads back", () =>
            Task.FromResult(
                replacement.Running.Contains("\"hostname\":\"serv8-7f21b0\"", StringComparison.Ordinal)
                && report!.Restore.Detail.Any(d => d.Contains("hostname stays the board's own", StringComparison.Ordinal)))).ConfigureAwait(false);

        await Check(console, "a board that accepts the request and never goes is NOT called restarted", async () =>
        {
            // The board is set up so it accepts the reboot request but is never seen going away.
            // The restart result must then be "never-left" and the board's restart count must stay
            // at zero.
            var stubborn = new EmulatedReplaceableBoard("192.168.0.96", "serv8-9d0e33", 404, "Bench") { AwayProbes = 0 };
            var result = await BoardRestart.RestartAsync(new EmulatedReplaceableFleet([stubborn]), "192.168.0.96", pacing, cancellationToken).ConfigureAwait(false);
            return result.Outcome == "never-left" && !result.Restarted && stubborn.Restarts == 0;
        }).ConfigureAwait(false);

        await Check(console, "a board that took the settings but never stored them is CAUGHT, not called done", async () =>
        {
            // The board accepts the import but does not keep it, so the check expects the
            // replacement to end as "reverted", with detail saying the settings did not survive
            // the restart.
            var faithless = new EmulatedReplaceableBoard("192.168.0.99", "serv8-0c4d11", 402, "Bench") { PersistsOnImport = false };
            var result = await BoardReplacement.ReplaceAsync(
                new EmulatedReplaceableFleet([faithless]),
                ConnectAsync,
                dead,
                new BackupTarget { Ip = "192.168.0.99", CanId = 402, Hostname = "serv8-0c4d11" },
                pacing,
                cancellationToken).ConfigureAwait(false);
            return !result.Replaced
                   && result.Outcome == "reverted"
                   && result.Detail.Any(d => d.Contains("did not survive the restart", StringComparison.Ordinal));
        }).ConfigureAwait(false);

        await Check(console, "a wrong-product restore is refused by name, with nothing written", async () =>
        {
            // A panel copy carries every one of the panel's own settings keys,
            // and applying it would go down the log as clean - so the product
            // is read before anything is so much as rehomed.
            var panel = new EmulatedReplaceableBoard("192.168.0.61", "panel-64ee04", 76, "Bench");
            var api = new EmulatedReplaceableFleet([panel]);
            // The with expression copies the backup and changes only Product and the product field
            // inside the export text. If that exact ordinal substring were absent, Export would
            // stay unchanged.
            var panelBackup = dead with
            {
                Product = "panel",
                Export = dead.Export.Replace("\"product\":\"Servo-8\"", "\"product\":\"panel\"", StringComparison.Ordinal)
            };

            var result = await BoardReplacement.ReplaceAsync(
                api,
                ConnectAsync,
                panelBackup,
                new BackupTarget { Ip = "192.168.0.61", CanId = 76, Hostname = "panel-64ee04" },
                pacing,
                cancellationToken).ConfigureAwait(false);

            // A null Restart means no restart was attempted. An empty Posts list and zero restarts
            // show that nothing was sent to the panel at all.
            return result is
                   {
                       Outcome: "restore-failed",
                       Restart: null,
                       Restore: {Outcome: "refused"}
                   }
                   && api.Posts.Count == 0
                   && panel.Restarts == 0;
        }).ConfigureAwait(false);

        await Check(console, "a firmware with no restart door is said plainly, not reported as replaced", async () =>
        {
            // Some released firmware predates /api/actions/reboot.
            // The tool must still leave the settings on the board and say the
            // board has to be power-cycled for them to take.
            var old = new EmulatedReplaceableBoard("192.168.0.97", "serv8-5b1a22", 403, "Bench") { HasRebootDoor = false };
            var result = await BoardReplacement.ReplaceAsync(
                new EmulatedReplaceableFleet([old]),
                ConnectAsync,
                dead,
                new BackupTarget { Ip = "192.168.0.97", CanId = 403, Hostname = "serv8-5b1a22" },
                pacing,
                cancellationToken).ConfigureAwait(false);
            // The null-conditional makes a missing Restart fail the comparison, so the check needs
            // a restart result that was explicitly refused.
            return !result.Replaced
                   && result.Restart?.Outcome == "refused"
                   && result.Detail.Any(d => d.Contains("no /api/actions/reboot door", StringComparison.Ordinal));
        }).ConfigureAwait(false);

        await Check(console, "a stranger answering at the old address is caught, not restored onto", async () =>
        {
            var foreign = new SwappedBoardApi("192.168.0.98");
            var result = await BoardRestart.RestartAsync(foreign, "192.168.0.98", pacing, cancellationToken).ConfigureAwait(false);
            return result.Outcome == "different-board"
                   && result.Detail.Any(d => d.Contains("serv8-a1cc84 left, serv8-ffffff answered", StringComparison.Ordinal));
        }).ConfigureAwait(false);

        await Check(console, "a board that cannot be seen is never sent a restart at all", async () =>
        {
            // With no boards in the fleet, the restart must report "unreachable" without recording
            // any POST.
            var empty = new EmulatedReplaceableFleet([]);
            var result = await BoardRestart.RestartAsync(empty, "192.168.0.250", pacing, cancellationToken).ConfigureAwait(false);
            return result.Outcome == "unreachable" && empty.Posts.Count == 0;
        }).ConfigureAwait(false);

        await console.WriteLineAsync(pass
                ? "PASS - the replacement, the restart proof and every refusal held."
                : "FAIL - a line above did not hold.")
            .ConfigureAwait(false);

        // Used as the process exit code: 0 when every line held, 1 otherwise.
        return pass ? 0 : 1;

        // Writes one result line per check and folds its outcome into the shared pass flag. It
        // takes the writer as a parameter even though it could use the enclosing one.
        async Task Check(TextWriter console, string what, Func<Task<bool>> check)
        {
            bool ok;
            // An exception from a check counts as a failure with its message printed, and the
            // remaining checks still run. The filter lets only OutOfMemoryException escape, so a
            // cancellation also ends up as a FAIL line here.
            try
            {
                ok = await check().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                await console.WriteLineAsync("  [FAIL] " + what + ": " + ex.Message).ConfigureAwait(false);
                pass = false;
                return;
            }

            await console.WriteLineAsync("  [" + (ok ? " OK " : "FAIL") + "] " + what).ConfigureAwait(false);
            // The &= keeps an earlier failure even when this check is OK.
            pass &= ok;
        }
    }

    /// <summary>
    /// Ignores the address and token and hands each caller a new SilentWsSession, so no real
    /// connection is made during the checks.
    /// </summary>
    internal static Task<IWsConfigSession> ConnectAsync(string ip, CancellationToken token)
        => Task.FromResult<IWsConfigSession>(new SilentWsSession());
}
