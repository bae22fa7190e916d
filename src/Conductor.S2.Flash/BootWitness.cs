using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace Conductor.S2.Flash;

/// <summary>
/// What the boot banner proved. "No flash error" is not proof of boot: this records what was actually seen.
/// </summary>
public sealed record BootWitness
{
    public bool SawRomBoot { get; init; }
    public bool SawApplication { get; init; }
    public int? Version { get; init; }
    public required IReadOnlyList<string> Lines { get; init; }

    /// <summary>What the relay may honestly say: the thing that was verified, named.</summary>
    public string Describe()
    {
        // Without either sign, guidance is returned instead of a "Verified" claim.
        if (!SawRomBoot && !SawApplication)
        {
            return "No boot output was seen. Power-cycle the board and watch again, or capture a boot log for support.";
        }

        var what = new StringBuilder("Verified:");
        if (SawRomBoot) what.Append(" the board reset");
        // Example: both seen with version 12 gives "Verified: the board reset and the application
        // started (reports V12)."
        if (SawApplication) what.Append(SawRomBoot ? " and the application started" : " the application is running");
        if (Version is { } v) what.Append($" (reports V{v})");
        what.Append('.');
        return what.ToString();
    }
}

/// <summary>Watches the boot UART and classifies what the board actually said.</summary>
public static partial class BootBannerWatch
{
    /// <summary>
    /// Pure classifier. Lines matching the ROM loader's banner count as the ROM boot; any other non-blank
    /// line counts as the application, and the first version it reports is kept.
    /// </summary>
    public static BootWitness Classify(IReadOnlyList<string> lines)
    {
        var sawRom = false;
        var sawApp = false;
        int? version = null;

        foreach (var raw in lines)
        {
            var line = raw;
            // The ROM test runs first, so banner lines never count as the application or supply a
            // version.
            if (RomPattern().IsMatch(line))
            {
                sawRom = true;
                continue;
            }

            if (string.IsNullOrWhiteSpace(line)) continue;

            // Any other non-blank line counts, noise included.
            sawApp = true;

            var v = VersionPattern().Match(line);
            // The first version seen wins; later lines cannot replace it.
            if (v.Success && version is null)
            {
                version = int.Parse(v.Groups["ver"].Value, CultureInfo.InvariantCulture);
            }
        }

        return new BootWitness
        {
            SawRomBoot = sawRom,
            SawApplication = sawApp,
            Version = version,
            Lines = lines
        };
    }

    /// <summary>
    /// Opens the port at 115200 and classifies whatever the board prints inside the window.
    /// </summary>
    public static async Task<BootWitness> WatchAsync(
        string port, TimeSpan window, IProgress<string>? progress, CancellationToken ct)
    {
        var lines = new List<string>();
        // Lines split on "\n" with a trailing "\r" dropped. The read loop polls BytesToRead
        // instead of blocking.
        using var serial = new SerialPort(port, 115200)
        {
            ReadTimeout = 250,
            NewLine = "\n"
        };
        serial.Open();

        var until = DateTime.UtcNow + window;
        var pending = new StringBuilder();

        while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
        {
            if (serial.BytesToRead > 0)
            {
                var chunk = serial.ReadExisting();
                foreach (var ch in chunk)
                {
                    if (ch == '\n')
                    {
                        var line = pending.ToString().TrimEnd('\r');
                        pending.Clear();
                        lines.Add(line);
                        progress?.Report("  | " + line);
                    }
                    else
                    {
                        pending.Append(ch);
                    }
                }
            }
            else
            {
                // Cancellation during this wait throws. Cancellation seen at the loop test instead
                // returns the lines so far.
                await Task.Delay(50, ct).ConfigureAwait(false);
            }
        }

        // A last line with no newline is still kept.
        if (pending.Length > 0) lines.Add(pending.ToString().TrimEnd('\r'));
        return Classify(lines);
    }

    /// <summary>
    /// Anchored at the line start: banner text later in a line does not count.
    /// </summary>
    [GeneratedRegex(@"^(rst:0x|boot:0x|ets [A-Z][a-z]{2}|configsip:|clk_drv:|mode:DIO|load:0x|entry 0x)")]
    private static partial Regex RomPattern();

    /// <summary>
    /// Matches "V12", "Version 12" or "Version: 12" as 12. The V must start a word and the number
    /// must end one.
    /// </summary>
    [GeneratedRegex(@"\bV(?:ersion[ :]*)?(?<ver>\d{1,4})\b")]
    private static partial Regex VersionPattern();
}
