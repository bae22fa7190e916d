/*
 * A console entry point that matches the first argument against a table of command names, each
 * with a usage line and a handler that takes the remaining arguments and a writer and returns an
 * exit code. Run installs the crash handler and sets up telemetry before looking up the command.
 * An unknown or missing command prints every usage line and exits with 2. Inside handlers,
 * IndexOutOfRangeException means a missing or bad argument; it comes from positional indexing,
 * from Required, or is thrown on purpose. Run turns it into that command's usage and exit code 2.
 * IO and access errors exit with 1. Asynchronous flows are waited on synchronously.
 */
using System.Globalization;
using Conductor.S2.Flash;
using Conductor.Updates;

namespace Conductor.App;

/// <summary>
/// The conductor-app command line: installs the crash handler, then hands
/// the arguments to the headless flow the command names.
/// </summary>
public static class Program
{
    /// <summary>
    /// Order matters only for the usage listing, which prints entries in this order. Positional
    /// arguments are read as a[0] or a[1], so a missing one raises IndexOutOfRangeException and
    /// prints the usage.
    /// </summary>
    private static readonly (string Name, string Usage, Func<string[], TextWriter, int> Run)[] Commands =
    [
        ("--crash-test", "--crash-test", (_, console) => CrashHandler.InduceCrash(AppVersion.Current, console)),
        ("jitter-spike", "jitter-spike [--trains 30] [--interval 25] [--duration 60] [--load off|gc|cpu|extreme]", (a, console) =>
        {
            // Defaults when a flag is absent: 30 trains, interval 25, 60 seconds, gc load. The
            // load name is matched case-insensitively against SpikeLoad. The report's progress
            // lines go to the console as the run goes.
            var report = JitterSpike.Run(new JitterSpikeOptions(
                int.Parse(Option(a, "--trains") ?? "30", CultureInfo.InvariantCulture),
                double.Parse(Option(a, "--interval") ?? "25", CultureInfo.InvariantCulture),
                TimeSpan.FromSeconds(double.Parse(Option(a, "--duration") ?? "60", CultureInfo.InvariantCulture)),
                Enum.Parse<SpikeLoad>(Option(a, "--load") ?? "gc", ignoreCase: true)), console.WriteLine);
            console.WriteLine(report);
            // The exit code reports whether the timing budget was met: 0 when met, 1 when not.
            return report.BudgetMet ? 0 : 1;
        }),
        ("--owner-key", "--owner-key", (_, console) => OwnerKeyFlow.Status(console)),
        ("--mint-key", "--mint-key --customer <name> --email <address> --products <a,b> --channels <stable,beta> [--expires <yyyy-mm-dd>] --serial <n> --key-file <signing-key.pem> --out <owner.key>",
            (a, console) => OwnerKeyFlow.Mint(Required(a, "--customer"), Required(a, "--email"), Required(a, "--products"), Required(a, "--channels"),
                Option(a, "--expires"), Required(a, "--serial"), Required(a, "--key-file"), Required(a, "--out"), console)),
        ("--register", "--register <email>", (a, console) => LicensingFlow.Register(a[0], AppVersion.Current, console)),
        ("--verify", "--verify <email> <code>", (a, console) => LicensingFlow.Verify(a[0], a[1], AppVersion.Current, console)),
        ("--refresh-key", "--refresh-key", (_, console) => LicensingFlow.Refresh(AppVersion.Current, console)),
        ("--report", "--report", (_, console) => LicensingFlow.Report(AppVersion.Current, console)),
        ("--licence-status", "--licence-status", (_, console) => LicensingFlow.Status(AppVersion.Current, console)),
        ("--consent", "--consent [--backup] [--analytics] [--reports] [--cloud-backup]", (a, console) =>
        {
            // Each consent is a presence switch, so any flag left out is saved as false, not left
            // as it was.
            LicensingFlow.SaveConsents(a.Contains("--backup"), a.Contains("--analytics"), a.Contains("--reports"), a.Contains("--cloud-backup"));
            // The resulting status is printed, so the person sees the consents just saved.
            return LicensingFlow.Status(AppVersion.Current, console);
        }),
        ("can-scope", "can-scope [--port <serial port> | --replay <trace>] [--probe] [--trace <file>] [--duration <seconds>] [--boards <n>]", CanScopeCommand),
        ("provision-check", "provision-check", (_, console) => ProvisionChecks.RunAsync(console).GetAwaiter().GetResult()),
        ("mqtt-lane-check", "mqtt-lane-check", (_, console) => MqttLaneChecks.RunAsync(console).GetAwaiter().GetResult()),
        ("loss-test", "loss-test --port-a <port> --port-b <port> [--ramp-top N] [--dwell S] [--soak S] [--skip-probe] [--report <file>]", LossTestCommand),
        ("--depot-sync", "--depot-sync [folder]", (a, console) =>
            UpdateCentreFlow.SyncAsync(console, a.Length > 0 ? a[0] : null, CancellationToken.None).GetAwaiter().GetResult()),
        ("--depot-status", "--depot-status", (_, console) => UpdateCentreFlow.StatusAsync(console, CancellationToken.None).GetAwaiter().GetResult()),
        ("flash-recover", "flash-recover --operation <WipeStorage|EraseEverything|FactoryReset|Recover|InstallVersion> [--product <folder>] [--version <tag>] [--port <serial port>] [--dry-run] [--fake-board <legacy|1536|corrupt|blank>] [--confirm \"<sentence>\"] [--can-scope-port <port>]",
            FlashRecoverCommand),
        ("backup", "backup <file> [--ips a,b] [--port P]", (a, console) =>
            BackupChecks.BackupAsync(a[0], Option(a, "--ips"), Option(a, "--port"), console).GetAwaiter().GetResult()),
        ("restore", "restore <file> [--ips a,b] [--port P] --confirm restore", (a, console) =>
            BackupChecks.RestoreAsync(a[0], Option(a, "--ips"), Option(a, "--port"), Option(a, "--confirm"), console).GetAwaiter().GetResult()),
        ("diff", "diff <left> <right>", (a, console) => BackupChecks.DiffAsync(a[0], a[1], console).GetAwaiter().GetResult()),
        ("round-trip", "round-trip <ip>", (a, console) => BenchChecks.RoundTripAsync(a[0], console).GetAwaiter().GetResult()),
        ("servo-test", "servo-test <ip> <channel> [--port P]", (a, console) =>
            BenchChecks.ServoTestAsync(a[0], int.Parse(a[1], CultureInfo.InvariantCulture), Option(a, "--port"), console).GetAwaiter().GetResult()),
        ("replacement-check", "replacement-check", (_, console) => ReplacementChecks.RunAsync(console).GetAwaiter().GetResult()),
        ("ta", "ta list | ta run [--port <serial port>] [--ips <a,b>] [--attended]", TaCommand),
        ("reveal-test", "reveal-test <point ip[:channel]> <detector ip[:channel]> [--port <serial port>]",
            (a, console) => RevealChecks.RunAsync(a[0], a[1], Option(a, "--port"), console).GetAwaiter().GetResult()),
        ("commission-test", "commission-test <ip> <channel> [--port <serial port>]",
            (a, console) => CommissionChecks.RunAsync(a[0], int.Parse(a[1], CultureInfo.InvariantCulture), Option(a, "--port"), console).GetAwaiter().GetResult()),
        ("fleet-update-test", "fleet-update-test", (_, console) => HubFlowChecks.RunAsync(console).GetAwaiter().GetResult()),
    ];

    /// <summary>
    /// The real process writes to standard output; Run takes a writer so other callers can capture
    /// it.
    /// </summary>
    public static int Main(string[] args) => Run(args, Console.Out);

    /// <summary>The value after <paramref name="flag"/> on the command line, or null when it is not given.</summary>
    private static string? Option(string[] args, string flag)
    {
        int at = Array.IndexOf(args, flag);
        // The flag's last occurrence as an argument yields null, so ["--port"] alone gives null;
        // the next argument is taken as-is, even if it is itself a flag.
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    /// <summary>The value after <paramref name="flag"/>; a missing one is a missing argument, answered with the usage.</summary>
    private static string Required(string[] args, string flag) => Option(args, flag) ?? throw new IndexOutOfRangeException(flag);

    /// <summary>Runs one command line against <paramref name="console"/> and returns its exit code.</summary>
    public static int Run(string[] args, TextWriter console)
    {
        // Both run before dispatch, so even the usage listing happens with the crash handler
        // installed.
        CrashHandler.Install(AppVersion.Current);
        LicensingFlow.ConfigureTelemetryAtLaunch(AppVersion.Current);
        // FirstOrDefault on this tuple array yields a default tuple whose Run is null, which the
        // next check treats the same as no arguments.
        var command = args.Length > 0 ? Commands.FirstOrDefault(c => c.Name == args[0]) : default;
        if (command.Run is null)
        {
            console.WriteLine("conductor-app " + AppVersion.Current + " - commands:");
            foreach (var c in Commands)
            {
                console.WriteLine("  conductor-app " + c.Usage);
            }

            return 2;
        }

        try
        {
            // The command name is sliced off, so each handler's a[0] is its first own argument.
            return command.Run(args[1..], console);
        }
        catch (IndexOutOfRangeException)
        {
            console.WriteLine("usage: conductor-app " + command.Usage);
            return 2;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File errors are reported with the command's name and exit 1, apart from the usage
            // code 2.
            console.WriteLine($"{command.Name}: cannot open: {ex.Message}");
            return 1;
        }
    }

    /// <summary><c>flash-recover</c>: serial recovery on the programming lead, or on an emulated board with <c>--fake-board</c>.</summary>
    private static int FlashRecoverCommand(string[] args, TextWriter console)
    {
        // Operation must name a RecoveryOperation, ignoring case; a missing or unknown name prints
        // the usage.
        var options = new RecoveryFlowOptions
        {
            Operation = Enum.TryParse<RecoveryOperation>(Required(args, "--operation"), ignoreCase: true, out var operation)
                ? operation
                : throw new IndexOutOfRangeException("--operation"),
            ProductFolder = Option(args, "--product"),
            VersionTag = Option(args, "--version"),
            Port = Option(args, "--port"),
            DryRun = args.Contains("--dry-run"),
            FakeBoard = Option(args, "--fake-board"),
            Confirmation = Option(args, "--confirm"),
            CanScopePort = Option(args, "--can-scope-port"),
        };
        // The flow gets the process's standard input, not a reader passed in, along with the given
        // writer.
        return RecoveryFlow.RunAsync(options, Console.In, console, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary><c>ta list</c>: Suite A's requirement set, each check's id, title and needs; <c>ta run</c>: the suite.</summary>
    private static int TaCommand(string[] args, TextWriter console)
    {
        // With no arguments args[0] throws IndexOutOfRangeException and the usage is printed.
        if (args[0] == "list")
        {
            foreach (var check in Conformance.ConformanceRunner.Checks)
            {
                // Titles are padded left-aligned to 40 columns so the needs line up.
                console.WriteLine($"{check.Id}  {check.Title,-40}  needs {check.Needs}");
            }

            return 0;
        }

        // Any word other than list or run is treated as a bad argument and prints the usage.
        var port = args[0] == "run" ? Option(args, "--port") : throw new IndexOutOfRangeException(args[0]);
        return ConformanceRun.RunAsync(port, args.Contains("--attended"), console, Console.In, Option(args, "--ips")).GetAwaiter().GetResult();
    }

    /// <summary><c>can-scope</c>: the emulated bench unless a port or a replay is named.</summary>
    private static int CanScopeCommand(string[] args, TextWriter console)
    {
        var options = new CanScopeOptions
        {
            Port = Option(args, "--port"),
            Probe = args.Contains("--probe"),
            ReplayPath = Option(args, "--replay"),
            TracePath = Option(args, "--trace"),
            Duration = Option(args, "--duration") is { } seconds ? TimeSpan.FromSeconds(double.Parse(seconds, CultureInfo.InvariantCulture)) : null,
            BenchBoards = int.Parse(Option(args, "--boards") ?? "0", CultureInfo.InvariantCulture),
        };

        // Exit code 0 whenever the scope run returns; its failures surface only as exceptions.
        CanScope.RunAsync(options, console).GetAwaiter().GetResult();
        return 0;
    }

    /// <summary><c>loss-test</c>: both ports are required; the other options keep their defaults unless given.</summary>
    private static int LossTestCommand(string[] args, TextWriter console)
    {
        var options = new LossTestOptions
        {
            PortA = Required(args, "--port-a"),
            PortB = Required(args, "--port-b"),
            SkipProbe = args.Contains("--skip-probe"),
            ReportPath = Option(args, "--report"),
        };
        // Each option is applied through with, replacing one property on a copy, so an absent flag
        // keeps the default set by LossTestOptions.
        if (Option(args, "--ramp-top") is { } top)
        {
            options = options with { RampTop = int.Parse(top, CultureInfo.InvariantCulture) };
        }
        if (Option(args, "--dwell") is { } dwell)
        {
            options = options with { DwellSeconds = double.Parse(dwell, CultureInfo.InvariantCulture) };
        }
        if (Option(args, "--soak") is { } soak)
        {
            options = options with { SoakSeconds = double.Parse(soak, CultureInfo.InvariantCulture) };
        }

        return LossTest.RunAsync(options, console).GetAwaiter().GetResult();
    }
}
