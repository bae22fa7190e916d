namespace Conductor.App;

using Conductor.Entitlement;
using Conductor.S2.Depot;

/// <summary>
/// Catches an otherwise silent exit, writes a crash report, and names the
/// file. The report carries the device facts and the version, and - only
/// with usage reporting on and acknowledged - the recent activity trail.
/// </summary>
public static class CrashHandler
{
	private static bool _installed;
	private static string _appVersion = "0.0.0";

	/// <summary>The path of the last report written, for the operator to look at.</summary>
	public static string? LastBundlePath { get; private set; }

	/// <summary>Install once, early in <see cref="Program.Main"/>, before anything can fault.</summary>
	public static void Install(string appVersion)
	{
		// Repeat calls are ignored: handlers attach only once and the first version given is kept.
		if (_installed)
		{
			return;
		}

		_installed = true;
		_appVersion = appVersion;
		AppDomain.CurrentDomain.UnhandledException += (_, args) =>
		{
			if (args.ExceptionObject is Exception e)
			{
				Capture(e, "unhandled");
			}
		};

		TaskScheduler.UnobservedTaskException += (_, args) =>
		{
			Capture(args.Exception, "unobserved-task");
			// Marking the exception observed after the report keeps the runtime from treating it
			// as unobserved again.
			args.SetObserved();
		};
	}

	/// <summary>Writes a report and returns its path, or null when it could not be written.</summary>
	public static string? Capture(Exception error, string origin)
	{
		// Resolving the home and loading consents sit inside the try too, so any failure while
		// reporting returns null instead of throwing.
		try
		{
			var home = ConductorHome.Resolve();
			var consents = new Consents(home).Load();
			var record = new DeviceIdentity(home).Resolve(_appVersion);
			var device = new DeviceFacts(record.InstallId, record.AppVersion, record.Os, record.Arch);

			// The trail is read only when usage reporting is both on and acknowledged; the spool
			// is capped at 512 KiB, that is 524288 bytes.
			var spool = consents.Analytics && consents.Acknowledged ? new TelemetrySpool(home, 512L * 1024) : null;
			var path = new CrashBundle(home, spool).Write(error, device, consents.Analytics && consents.Acknowledged, DateTime.UtcNow);
			LastBundlePath = path;

			if (path is not null)
			{
				Console.Error.WriteLine("MegaConsole stopped unexpectedly (" + origin + "). A report was saved to:");
				Console.Error.WriteLine("  " + path);
			}

			return path;
		}
		catch (Exception)
		{
			// A crash inside the crash handler must not deepen the crash.
			return null;
		}
	}

	/// <summary>
	/// Deliberately faults the process so its own fault path can be
	/// exercised. Reports what was written and whether it holds the
	/// activity trail.
	/// </summary>
	public static int InduceCrash(string appVersion, TextWriter console)
	{
		Install(appVersion);
		console.WriteLine("Inducing a crash on purpose to prove the report is written...");
		var path = Capture(Induced(), "induced");
		if (path is null)
		{
			console.WriteLine("FAIL: no crash report could be written.");
			return 1;
		}

		var consents = new Consents(ConductorHome.Resolve()).Load();
		console.WriteLine("  report written : " + path);
		console.WriteLine("  settings backup: " + (consents.Backup ? "on" : "off"));
		console.WriteLine("  usage reporting: " + (consents.Analytics && consents.Acknowledged ? "on" : "off"));
		console.WriteLine(consents.Analytics && consents.Acknowledged
			? "  the report includes the activity trail."
			: "  the report says why it holds no activity trail.");
		return 0;
	}

	private static Exception Induced()
	{
		// Thrown and caught rather than only constructed, so the exception carries a real stack
		// trace into the report.
		try
		{
			throw new InvalidOperationException("Induced fault: --crash-test. Nothing is actually wrong with this installation.");
		}
		catch (InvalidOperationException e)
		{
			return e;
		}
	}
}
