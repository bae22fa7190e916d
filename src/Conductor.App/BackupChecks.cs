using System.Globalization;

using Conductor.S2.Config;
using Conductor.S2.Fleet;
using Conductor.S2.Link;
using Conductor.S2.Protocol;

namespace Conductor.App;

/// <summary>
/// The fleet-backup verbs: capture every board's configuration into one file,
/// restore that file across the fleet, and diff two files. Each is a small operator aid over
/// the engine pieces - <see cref="FleetBackup"/> decides, <see cref="IBoardApi"/> carries it.
/// </summary>
public static class BackupChecks
{
    /// <summary>
    /// How long the census listens for the boards' answers after its one broadcast probe.
    /// </summary>
    private static readonly TimeSpan CensusWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Captures the fleet's configuration to <paramref name="path"/>. With an IP list it asks
    /// each named board's own API; without one it censuses the bus with a broadcast probe,
    /// then asks every board that answered.
    /// </summary>
    public static async Task<int> BackupAsync(string? path, string? ips, string? port, TextWriter console, CancellationToken cancellationToken = default)
    {
        // Unknown %VAR% references are left in place by the expansion, so ProbeWrite can still
        // spot and name them.
        path = ExpandPath(path);

        // Probe the destination BEFORE committing the operator to the capture.
        if (ProbeWrite(path, console) is { } writeFault)
        {
            await console.WriteLineAsync(writeFault).ConfigureAwait(false);
            // Exit code 2 means nothing was attempted; 1 means the run happened but did not
            // finish; 0 means success.
            return 2;
        }

        using HttpBoardApi api = new(HttpBoardApi.SettingsTimeout);
        IReadOnlyList<BackupTarget> targets = await ResolveTargetsAsync(ips, port, console, cancellationToken).ConfigureAwait(false);
        FleetBackupFile backup = await FleetBackup.TakeAsync(api, ConnectWsAsync, targets, DateTimeOffset.UtcNow, console, cancellationToken).ConfigureAwait(false);
        // A board counts as captured only if its export was read; targets that did not answer stay
        // in the file with no export.
        int captured = backup.Boards.Count(b => b.Export is not null);
        // With zero boards read, no file is written, so an existing backup at that path is never
        // replaced by an empty one.
        if (captured == 0)
        {
            await console.WriteLineAsync("backup INCOMPLETE: no board was read - no file written").ConfigureAwait(false);
            return 1;
        }

        try
        {
            // A write that fails here comes after a full capture, so the result is 1 (ran, not
            // finished) rather than 2.
            await File.WriteAllTextAsync(path, backup.ToJson(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await console.WriteLineAsync($"could not write {path}: {ex.Message}").ConfigureAwait(false);
            return 1;
        }

        // Full versus partial comes from the file's own coverage flag, not from comparing the
        // count with the number of targets.
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture, $"backup {(backup.IsFullCoverage ? "full" : "partial")}: {captured} boards captured -> {path}")).ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// Names the boards a fleet verb acts on. With an IP list it asks each listed board for its
    /// export; otherwise it sends one broadcast probe on the USB-CAN adaptor and listens for
    /// <see cref="CensusWindow"/>, keeping every answering board that reports an IP.
    /// </summary>
    private static async Task<IReadOnlyList<BackupTarget>> ResolveTargetsAsync(string? ips, string? port, TextWriter console, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(ips))
        {
            using HttpBoardApi api = new(HttpBoardApi.SettingsTimeout);
            List<BackupTarget> ipTargets = new();
            foreach (string ip in ips.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // A listed IP that does not answer, or answers with an unknown product, is still
                // kept as a target, with no CAN id.
                string? json = await api.GetAsync(ip, "/api/settings/export", cancellationToken).ConfigureAwait(false);
                string? product = (json is null) ? null : FleetBackup.ExportProduct(json);
                ConfigSchema? schema = (json is not null && product is not null) ? ConfigSchema.ForExportProduct(product) : null;
                // Each step runs only if the one before gave a value, so a missing export, product
                // or schema leaves CanId null and throws nothing.
                uint? canId = (json is not null && schema is not null) ? FleetBackup.ReadCanId(schema, json) : null;
                ipTargets.Add(new BackupTarget { Ip = ip, CanId = canId });
            }

            return ipTargets;
        }

        string? portName = port;
        // An explicit port wins; the adaptor is looked up only when none was given.
        portName ??= UsbCanAPorts.Locate();
        if (portName is null)
        {
            await console.WriteLineAsync("no USB-CAN adaptor found and no --ips given - one or the other names the fleet").ConfigureAwait(false);
            // An empty list is how callers learn there is nothing to act on; the reason has
            // already been printed.
            return [];
        }

        await console.WriteLineAsync($"census: one probe on {portName}, {CensusWindow.TotalSeconds:0} s listen").ConfigureAwait(false);
        await using UsbCanASerialAdaptor adaptor = new(portName);
        await adaptor.OpenAsync(CanBusMode.Normal, cancellationToken).ConfigureAwait(false);
        FleetModel fleet = new();
        HostCanClient probe = new(adaptor, () => adaptor.Now);
        await probe.TryProbeAsync(cancellationToken).ConfigureAwait(false);
        // The window starts after the probe has gone out, so late answers up to three seconds
        // after it still count.
        DateTime ends = DateTime.UtcNow + CensusWindow;
        while (DateTime.UtcNow < ends)
        {
            // Every queued frame is drained before the pause, so a burst of announces is never
            // spread across several 50 ms waits.
            while (adaptor.Frames.TryRead(out TimestampedFrame received))
            {
                // Only announce frames feed the census; every other decoded or undecodable frame
                // is dropped.
                if (S2Decoder.Decode(received.Frame) is Announce announce)
                    fleet.ApplyAnnounce(received.Frame.Id, announce, received.Timestamp);
            }

            // Nothing this instant - spend 50 ms, keep listening.
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }

        // A board with no IP names nothing addressable, so only boards with an IP are kept.
        List<BackupTarget> found = fleet.Boards.Where(b => b.Ip is not null).Select(b => new BackupTarget { Ip = b.Ip!, CanId = b.CanId != 0 ? b.CanId : null, Hostname = b.Hostname, Name = b.Location, FirmwareMajor = b.FirmwareMajor }).ToList();
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture, $"census: {found.Count} boards with an IP answered")).ConfigureAwait(false);
        if (found.Count == 0)
            await console.WriteLineAsync("nothing answered the probe - is the bench powered? (--ips also works with no adaptor)").ConfigureAwait(false);

        return found;
    }

    /// <summary>Expands <c>%VAR%</c> references in the path.</summary>
    private static string ExpandPath(string? path)
        => Environment.ExpandEnvironmentVariables(path);

    /// <summary>
    /// Preflight for a path the operator just handed us to WRITE: does the destination
    /// actually look writable before the capture starts? Returns a message the verb
    /// prints, or <c>null</c> if the probe found nothing.
    /// </summary>
    private static string? ProbeWrite(string path, TextWriter console)
    {
        // Any % left after expansion means a variable name did not match, and writing to a literal
        // %NAME% folder would confuse the operator.
        if (path.Contains('%'))
            return $"the path still contains a %...% that is not a known variable: {path}";

        try
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
            // An empty directory, such as for a bare root path, skips the check and the write
            // itself reports any problem.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                return $"no such folder to write into: {directory}";
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            return $"not a usable path: {path} ({ex.Message})";
        }

        // A null result means only that this preflight found no problem; the real write can still
        // fail and is handled there.
        return null;
    }

    /// <summary>
    /// Restores the backup at <paramref name="path"/> across the fleet - or to the boards
    /// named by <paramref name="ips"/> when given. This overwrites settings a board exports,
    /// so it proceeds only when <paramref name="confirmation"/> says <c>restore</c>.
    /// </summary>
    public static async Task<int> RestoreAsync(string? path, string? ips, string? port, string? confirmation, TextWriter console, CancellationToken cancellationToken = default)
    {
        path = ExpandPath(path);

        // The file is checked before the confirmation, so a mistyped path is reported even when no
        // confirmation was given.
        if (!File.Exists(path))
        {
            await console.WriteLineAsync($"no backup file at {path}").ConfigureAwait(false);
            return 2;
        }

        // The match ignores case, so RESTORE and Restore both proceed; anything else, including
        // null, stops here.
        if (!string.Equals(confirmation, "restore", StringComparison.OrdinalIgnoreCase))
        {
            await console.WriteLineAsync("a restore overwrites board settings across the fleet; say --confirm restore to proceed").ConfigureAwait(false);
            return 2;
        }

        FleetBackupFile backup;
        try
        {
            string taken = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            // The file is parsed before the bus or any board is touched, so a damaged backup never
            // starts a partial restore.
            backup = FleetBackupFile.Parse(taken);
        }
        catch (FormatException ex)
        {
            await console.WriteLineAsync(ex.Message).ConfigureAwait(false);
            return 2;
        }

        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture, $"restoring {path} (taken {backup.Taken}, {backup.Boards.Count} boards) - canId is never restored (CON-BAK-01)")).ConfigureAwait(false);
        IReadOnlyList<BackupTarget> targets = await ResolveTargetsAsync(ips, port, console, cancellationToken).ConfigureAwait(false);
        // With no targets the cause has already been printed, or there was nothing to send to, so
        // 2 is returned without restoring anything.
        if (targets.Count == 0)
            return 2;

        using HttpBoardApi api = new(HttpBoardApi.SettingsTimeout);
        RestoreReport report = await FleetBackup.RestoreAsync(api, ConnectWsAsync, backup, targets, console, cancellationToken).ConfigureAwait(false);

        await console.WriteLineAsync(report.AllSucceeded ? "restore complete - every captured board verified" : "restore INCOMPLETE - the lines above name each board's outcome").ConfigureAwait(false);
        // 1 means at least one board did not restore and verify; each board's own line above says
        // which one.
        return report.AllSucceeded ? 0 : 1;
    }

    /// <summary>Opens the live settings session a restore uses on one board.</summary>
    private static async Task<IWsConfigSession> ConnectWsAsync(string ip, CancellationToken cancellationToken)
        => await LiveWsClient.ConnectAsync(ip, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Diffs two backup files by value. A file that is missing or is not a backup is named,
    /// not diffed.
    /// </summary>
    public static async Task<int> DiffAsync(string? leftPath, string? rightPath, TextWriter console, CancellationToken cancellationToken = default)
    {
        leftPath = ExpandPath(leftPath);
        rightPath = ExpandPath(rightPath);

        // Both paths are checked before either is read, so a missing second file is reported
        // without parsing the first.
        foreach (string file in new[] { leftPath, rightPath })
        {
            if (!File.Exists(file))
            {
                await console.WriteLineAsync($"no backup file at {file}").ConfigureAwait(false);
                return 2;
            }
        }

        FleetBackupFile left, right;
        try
        {
            left = FleetBackupFile.Parse(await File.ReadAllTextAsync(leftPath!, cancellationToken).ConfigureAwait(false));
            right = FleetBackupFile.Parse(await File.ReadAllTextAsync(rightPath!, cancellationToken).ConfigureAwait(false));
        }
        catch (FormatException ex)
        {
            await console.WriteLineAsync(ex.Message).ConfigureAwait(false);
            return 2;
        }

        await console.WriteLineAsync($"diff: {leftPath} (taken {left.Taken})  ->  {rightPath} (taken {right.Taken})").ConfigureAwait(false);
        IReadOnlyList<string> differences = FleetBackup.Diff(left, right);
        if (differences.Count == 0)
        {
            await console.WriteLineAsync("  identical - no field differs on any board").ConfigureAwait(false);
            return 0;
        }

        foreach (string line in differences)
            await console.WriteLineAsync($"  {line}").ConfigureAwait(false);
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture, $"  {differences.Count} differences")).ConfigureAwait(false);
        // Differences are a result, not a failure, so a diff that finds changes still exits 0.
        return 0;
    }
}
