/*
 * Runs the settings commands against two loopback boards: backup, diff, restore, round-trip and
 * servo-test, plus replacement-check on its own. The first test changes board 401 between two
 * backups by posting an edited export to its import endpoint. It then checks that diff finds the
 * change, that restore refuses without the confirm word, and that restore succeeds and verifies
 * with it.
 */
namespace Conductor.Tests;

using Conductor.S2.Emulation;

public sealed class AppSettingsTests : TempHome
{
	[Fact]
	public async Task ABackupIsDiffedAgainstAChangedBoardAndRestoredOverIt()
	{
		using var boards = new LoopbackBoards();
		var ips = string.Join(',', boards.Ips);
		var (before, after) = (Path.Combine(Home, "before.json"), Path.Combine(Home, "after.json"));

		var backup = Run("backup", before, "--ips", ips);
		// Posting an export with rangeLow 1040 makes the second backup differ from the first at
		// channels[0].rangeLow.
		await boards.Fleet.PostAsync(boards.Ips[0], "/api/settings/import", EmulatedReplaceableBoard.Export("serv8-0", 401, "Bench", 1040));
		Run("backup", after, "--ips", ips);
		var diff = Run("diff", before, after);
		var unconfirmed = Run("restore", before, "--ips", ips);
		var restore = Run("restore", before, "--ips", ips, "--confirm", "restore");

		// Exit codes in order: backup, diff, restore without confirmation (2), restore with it.
		Assert.Equal([0, 0, 2, 0], [backup.Code, diff.Code, unconfirmed.Code, restore.Code]);
		Assert.Contains("backup full: 2 boards captured", backup.Output);
		Assert.Contains("401 Servo-8: channels[0].rangeLow: 1000 -> 1040", diff.Output);
		Assert.Contains("8 differences", diff.Output);
		Assert.Contains("say --confirm restore to proceed", unconfirmed.Output);
		Assert.Contains("401  restored      import posted", restore.Output);
		Assert.Contains("restore complete - every captured board verified", restore.Output);
	}

	[Fact]
	public void RoundTripPassesAndServoTestReadsTheBoardThenWantsAnAdaptor()
	{
		using var boards = new LoopbackBoards();

		var roundTrip = Run("round-trip", boards.Ips[0]);
		var servo = Run("servo-test", boards.Ips[1], "3");

		Assert.Equal((0, 2), (roundTrip.Code, servo.Code));
		Assert.Contains("PASS   1375 bytes byte-identical", roundTrip.Output);
		Assert.Contains($"board 402 at {boards.Ips[1]}, channel 3, rangeLow 1000 us, feedback vPort 163", servo.Output);
		// Servo-test reads the board's settings first and only then stops with exit 2 for lack of
		// an adaptor.
		Assert.Contains("no USB-CAN adaptor to listen with", servo.Output);
	}

	[Fact]
	public void ReplacementCheckPassesEveryLine()
	{
		var (code, output) = Run("replacement-check");

		Assert.Equal(0, code);
		Assert.Equal(11, output.Split('\n').Count(l => l.Contains("[ OK ]")));
	}
}
