namespace Conductor.App;

using System.Globalization;
using System.Reflection;

/// <summary>
/// The conductor-app command line: installs the crash handler, then hands
/// the arguments to the headless flow the command names.
/// </summary>
public static class Program
{
	/// <summary>The build's version, from Directory.Build.props.</summary>
	public static string Version { get; } =
		typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

	private static readonly (string Name, string Usage, Func<string[], TextWriter, int> Run)[] Commands =
	[
		("--crash-test", "--crash-test", (_, console) => CrashHandler.InduceCrash(Version, console)),
		("jitter-spike", "jitter-spike [--trains 30] [--interval 25] [--duration 60] [--load off|gc|cpu|extreme]", (a, console) =>
		{
			var report = JitterSpike.Run(new JitterSpikeOptions(
				int.Parse(Option(a, "--trains") ?? "30", CultureInfo.InvariantCulture),
				double.Parse(Option(a, "--interval") ?? "25", CultureInfo.InvariantCulture),
				TimeSpan.FromSeconds(double.Parse(Option(a, "--duration") ?? "60", CultureInfo.InvariantCulture)),
				Enum.Parse<SpikeLoad>(Option(a, "--load") ?? "gc", ignoreCase: true)), console.WriteLine);
			console.WriteLine(report);
			return report.BudgetMet ? 0 : 1;
		}),
		("--owner-key", "--owner-key", (_, console) => OwnerKeyFlow.Status(console)),
		("--mint-key", "--mint-key --customer <name> --email <address> --products <a,b> --channels <stable,beta> [--expires <yyyy-mm-dd>] --serial <n> --key-file <signing-key.pem> --out <owner.key>",
			(a, console) => OwnerKeyFlow.Mint(Option(a, "--customer") ?? "", Option(a, "--email") ?? "", Option(a, "--products") ?? "", Option(a, "--channels") ?? "",
				Option(a, "--expires"), Option(a, "--serial") ?? "1", Option(a, "--key-file") ?? "S2-Conductor/licensing/mp-owner-signing-key.pem", Option(a, "--out") ?? "owner.key", console)),
	];

	public static int Main(string[] args) => Run(args, Console.Out);

	/// <summary>The value after <paramref name="flag"/> on the command line, or null when it is not given.</summary>
	private static string? Option(string[] args, string flag)
	{
		int at = Array.IndexOf(args, flag);
		return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
	}

	/// <summary>Runs one command line against <paramref name="console"/> and returns its exit code.</summary>
	public static int Run(string[] args, TextWriter console)
	{
		CrashHandler.Install(Version);
		var command = args.Length > 0 ? Commands.FirstOrDefault(c => c.Name == args[0]) : default;
		if (command.Run is null)
		{
			console.WriteLine("conductor-app " + Version + " - commands:");
			foreach (var c in Commands)
			{
				console.WriteLine("  conductor-app " + c.Usage);
			}

			return 2;
		}

		return command.Run(args[1..], console);
	}
}
