namespace Conductor.Tests;

using Conductor.S2.Config;
using Conductor.S2.Emulation;

public sealed class AppSettingsTests : TempHome
{
	private string Backup(string name, int rangeLow)
	{
		var path = Path.Combine(Home, name);
		var board = new BoardBackup { CanId = 401, Product = "Servo-8", Export = EmulatedReplaceableBoard.Export("serv8-a", 401, "Bench", rangeLow) };
		File.WriteAllText(path, new FleetBackupFile { Taken = "2025-01-02T03:04:05Z", Boards = [board] }.ToJson());
		return path;
	}

	[Fact]
	public void DiffNamesEveryFieldThatDiffersBetweenTwoBackups()
	{
		var (code, output) = Run("diff", Backup("a.json", 1000), Backup("b.json", 1040));

		Assert.Equal(0, code);
		Assert.Contains("401 Servo-8: channels[0].rangeLow: 1000 -> 1040", output);
		Assert.Contains("8 differences", output);
	}

	[Fact]
	public void RestoreWithoutTheConfirmationTouchesNoBoard()
	{
		var (code, output) = Run("restore", Backup("a.json", 1000), "--ips", "127.0.0.1:1");

		Assert.Equal(2, code);
		Assert.Contains("say --confirm restore to proceed", output);
	}

	[Fact]
	public void ReplacementCheckPassesEveryLine()
	{
		var (code, output) = Run("replacement-check");

		Assert.Equal(0, code);
		Assert.Equal(11, output.Split('\n').Count(l => l.Contains("[ OK ]")));
	}
}
