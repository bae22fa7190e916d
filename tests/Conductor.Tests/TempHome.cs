namespace Conductor.Tests;

using Conductor.App;

/// <summary>
/// Base for tests that run conductor-app command lines through <see cref="Program"/>:
/// HOME (and so Conductor's home folder) points at a temporary folder for each test.
/// </summary>
public abstract class TempHome : IDisposable
{
	/// <summary>
	/// Read before the constructor body runs, so this is the HOME in force before the test. Dispose
	/// puts it back.
	/// </summary>
	private readonly string? _savedHome = Environment.GetEnvironmentVariable("HOME");

	/// <summary>
	/// The Home initializer has already created the folder by the time HOME is pointed at it.
	/// </summary>
	protected TempHome() => Environment.SetEnvironmentVariable("HOME", Home);

	protected string Home { get; } = Directory.CreateTempSubdirectory("conductor-home-").FullName;

	public virtual void Dispose()
	{
		Environment.SetEnvironmentVariable("HOME", _savedHome);
		// HOME is restored before the folder is deleted.
		Directory.Delete(Home, recursive: true);
	}

	protected static (int Code, string Output) Run(params string[] args)
	{
		var console = new StringWriter();
		return (Program.Run(args, console), console.ToString());
	}
}
