namespace Conductor.App;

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
		("--register", "--register <email>", (a, console) => LicensingFlow.Register(a[0], Version, console)),
		("--verify", "--verify <email> <code>", (a, console) => LicensingFlow.Verify(a[0], a[1], Version, console)),
		("--refresh-key", "--refresh-key", (_, console) => LicensingFlow.Refresh(Version, console)),
		("--report", "--report", (_, console) => LicensingFlow.Report(Version, console)),
		("--licence-status", "--licence-status", (_, console) => LicensingFlow.Status(Version, console)),
	];

	public static int Main(string[] args) => Run(args, Console.Out);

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

		try
		{
			return command.Run(args[1..], console);
		}
		catch (IndexOutOfRangeException)
		{
			console.WriteLine("usage: conductor-app " + command.Usage);
			return 2;
		}
	}
}
