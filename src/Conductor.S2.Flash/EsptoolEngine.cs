/*
 * Runs the external esptool process to identify a board, read flash, erase and write images, and
 * reset it. Every operation goes through RunAsync, which puts the invocation's leading arguments
 * first, then fixed chip, port, baud and reset flags, then the command. It runs them through the
 * injected IProcessRunner and turns a non-zero exit into a FlashEngineException that carries the
 * tool's output. Reads go to a uniquely named temp file that is read back and then deleted.
 * ExecuteAsync applies a plan in a fixed order: full erase, then region erases, then one combined
 * write.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Conductor.S2.Flash;

/// <summary>
/// Writes through the pinned, pre-shipped esptool. Every invocation names the chip, port and baud, and never
/// resets the board before the command.
/// </summary>
public sealed partial class EsptoolEngine : IFlashEngine
{
    /// <summary>
    /// Probes, reads and the reset round trip use the short limit; erases and writes get ten
    /// minutes because a full erase alone can take minutes.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan FlashTimeout = TimeSpan.FromMinutes(10);

    private readonly EsptoolInvocation _invocation;
    private readonly IProcessRunner _runner;
    private readonly int _baud;

    public EsptoolEngine(EsptoolInvocation invocation, IProcessRunner runner, int baud = RomFlashEngine.UploadBaud)
    {
        _invocation = invocation;
        _runner = runner;
        _baud = baud;
    }

    public async Task<FlashProbe> ProbeAsync(string port, IProgress<string> progress, CancellationToken ct)
    {
        // One read_mac run yields both values: a missing MAC line aborts the probe, while a
        // missing chip line falls back to "ESP32".
        var mac = await RunAsync(["read_mac"], port, progress, ProbeTimeout, ct).ConfigureAwait(false);
        var parsedMac = ParseMac(mac.Output) ?? throw new InvalidOperationException(
            "The loader answered but no MAC was reported. Full output:\n" + string.Join('\n', mac.Output));
        var chip = ParseChip(mac.Output) ?? "ESP32";

        // The Guid suffix gives each probe its own file, so two probes running at once cannot read
        // each other's sector.
        var sectorPath = Path.Combine(Path.GetTempPath(), $"conductor-ptable-{Guid.NewGuid():N}.bin");
        try
        {
            // Reads 0x1000 bytes (one 4096-byte sector) at offset 0x8000; those bytes are what
            // PartitionTable.Identify classifies.
            await RunAsync(
                ["read_flash", "0x8000", "0x1000", sectorPath],
                port, progress, ProbeTimeout, ct).ConfigureAwait(false);
            var sector = await File.ReadAllBytesAsync(sectorPath, ct).ConfigureAwait(false);
            return new FlashProbe
            {
                Mac = parsedMac,
                Chip = chip,
                PartitionSector = sector,
                Layout = PartitionTable.Identify(sector)
            };
        }
        finally
        {
            // A failed delete is swallowed so it cannot replace the probe result or an exception
            // already in flight.
            try { File.Delete(sectorPath); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Reads exactly the named region. Nothing else is touched.
    /// </summary>
    public async Task<byte[]> ReadRegionAsync(
        string port, uint offset, int length, IProgress<string> progress, CancellationToken ct)
    {
        var regionPath = Path.Combine(Path.GetTempPath(), $"conductor-region-{Guid.NewGuid():N}.bin");
        try
        {
            await RunAsync(
                ["read_flash", Hex(offset), Hex((uint)length), regionPath],
                port, progress, ProbeTimeout, ct).ConfigureAwait(false);
            return await File.ReadAllBytesAsync(regionPath, ct).ConfigureAwait(false);
        }
        finally
        {
            try { File.Delete(regionPath); } catch (IOException) { }
        }
    }

    public async Task ExecuteAsync(string port, RecoveryPlan plan, IProgress<string> progress, CancellationToken ct)
    {
        // The order is set by action kind, not by list position: a full erase always runs before
        // any region erase, and both run before the writes.
        if (plan.Actions.Any(a => a.Kind == FlashActionKind.EraseAll))
        {
            progress.Report("Erasing the entire flash (a few minutes)...");
            await RunAsync(["erase_flash"], port, progress, FlashTimeout, ct).ConfigureAwait(false);
        }

        foreach (var erase in plan.Actions.Where(a => a.Kind == FlashActionKind.EraseRegion))
        {
            progress.Report($"Erasing 0x{erase.Offset:X} length 0x{erase.Length:X}...");
            await RunAsync(
                ["erase_region", Hex(erase.Offset), Hex(erase.Length)],
                port, progress, FlashTimeout, ct).ConfigureAwait(false);
        }

        var writes = plan.Actions.Where(a => a.Kind == FlashActionKind.WriteArtefact).ToList();
        if (writes.Count > 0)
        {
            // All images go in a single write_flash call. With "keep", the flash mode and size
            // already in the images are left unchanged.
            var args = new List<string> { "write_flash", "--flash_mode", "keep", "--flash_size", "keep" };
            foreach (var write in writes)
            {
                // Arguments alternate offset and path, for example an offset of 0x10000 followed
                // by that artefact's file path.
                args.Add(Hex(write.Offset));
                args.Add(write.Artefact.Path);
            }

            progress.Report($"Writing {writes.Count} images...");
            await RunAsync(args, port, progress, FlashTimeout, ct).ConfigureAwait(false);
        }
    }

    public async Task ResetAsync(string port, CancellationToken ct)
    {
        // A chip_id round trip: esptool hard-resets the board on the way out of the loader.
        var progress = new Progress<string>();
        // This is the only call that overrides the default "no_reset" exit. Its progress object is
        // never observed, so the tool's output is dropped.
        await RunAsync(["chip_id"], port, progress, ProbeTimeout, ct, after: "hard_reset").ConfigureAwait(false);
    }

    private async Task<ProcessResult> RunAsync(
        IReadOnlyList<string> command,
        string port,
        IProgress<string> progress,
        TimeSpan timeout,
        CancellationToken ct,
        string after = "no_reset")
    {
        // The leading arguments come first (for example a script path when the executable is an
        // interpreter). Because "--before no_reset" is always passed, the board must already be in
        // its loader.
        var args = new List<string>(_invocation.LeadingArguments)
        {
            "--chip", "esp32",
            "--port", port,
            "--baud", _baud.ToString(CultureInfo.InvariantCulture),
            "--before", "no_reset",
            "--after", after
        };
        args.AddRange(command);

        var result = await _runner.RunAsync(
            _invocation.Executable, args, line => progress.Report("  " + line), timeout, ct)
            .ConfigureAwait(false);

        // Success is judged only by the exit code; the full output is kept in the exception for
        // the relay to show.
        if (result.ExitCode != 0)
        {
            throw new FlashEngineException(
                $"esptool {command[0]} failed with exit code {result.ExitCode}. " +
                "Nothing here is one-way: check the wiring card, re-enter the loader (hold BOOT, tap reset) " +
                "and run the operation again.",
                result.Output);
        }

        return result;
    }

    /// <summary>
    /// Uppercase, with no padding: 4096 becomes "0x1000".
    /// </summary>
    private static string Hex(uint value) =>
        "0x" + value.ToString("X", CultureInfo.InvariantCulture);

    private static byte[]? ParseMac(IReadOnlyList<string> output)
    {
        foreach (var line in output)
        {
            var match = MacPattern().Match(line);
            if (!match.Success) continue;
            // The first matching line wins; "MAC: 24:6f:28:a1:c6:04" becomes six bytes, 0x24
            // through 0x04.
            return match.Groups["mac"].Value
                .Split(':')
                .Select(part => byte.Parse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                .ToArray();
        }

        return null;
    }

    private static string? ParseChip(IReadOnlyList<string> output)
    {
        foreach (var line in output)
        {
            var match = ChipPattern().Match(line);
            // The chip group takes the rest of the line after "Chip is", trimmed.
            if (match.Success) return match.Groups["chip"].Value.Trim();
        }

        return null;
    }

    [GeneratedRegex(@"MAC:\s*(?<mac>([0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2})")]
    private static partial Regex MacPattern();

    [GeneratedRegex(@"Chip is\s+(?<chip>.+)")]
    private static partial Regex ChipPattern();
}

/// <summary>The flashing engine exited non-zero.</summary>
public sealed class FlashEngineException : Exception
{
    public FlashEngineException(string message, IReadOnlyList<string> output) : base(message)
    {
        Output = output;
    }

    /// <summary>The engine's own output, kept for the full detail the relay may expand.</summary>
    public IReadOnlyList<string> Output { get; }
}
