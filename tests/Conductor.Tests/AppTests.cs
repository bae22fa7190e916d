/*
 * Checks that the induced crash writes a report inside the home folder's .s2conductor directory,
 * and that an unknown command exits 2 and lists the commands.
 */
namespace Conductor.Tests;

public sealed class AppTests : TempHome
{
	[Fact]
	public void CrashTestWritesAReportUnderHome()
	{
		var (code, output) = Run("--crash-test");

		Assert.Equal(0, code);
		// The report path is the text after " : " on the one line mentioning "report written".
		var path = output.Split('\n').Single(l => l.Contains("report written")).Split(" : ")[1].Trim();
		Assert.StartsWith(Path.Combine(Home, ".s2conductor"), path);
		Assert.Contains("Induced fault", File.ReadAllText(path));
	}

	[Fact]
	public void UnknownCommandListsTheCommands()
	{
		var (code, output) = Run("no-such-command");

		Assert.Equal(2, code);
		Assert.Contains("--crash-test", output);
	}
}
