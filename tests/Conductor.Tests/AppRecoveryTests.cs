/*
 * Runs flash-recover against an emulated board. The operation goes ahead only when the --confirm
 * sentence matches the one for that operation. The serial-flash log under the home folder appears
 * only when it did.
 */
namespace Conductor.Tests;

public sealed class AppRecoveryTests : TempHome
{
	[Theory]
	[InlineData("1536", "WipeStorage", "wipe all stored settings on this board", 0, "Done: WipeStorage on Servo-8 Driver.")]
	[InlineData("legacy", "EraseEverything", "erase the entire flash on this board", 0, "Done: Servo-8 Driver is now blank.")]
	[InlineData("1536", "WipeStorage", "wipe the board", 1, "Not confirmed. Nothing was written.")]
	public void FlashRecoverOnAnEmulatedBoard(string board, string operation, string? sentence, int expected, string wording)
	{
		string[] args = ["flash-recover", "--fake-board", board, "--operation", operation, "--product", "serv8"];
		var (code, output) = Run(sentence is null ? args : [.. args, "--confirm", sentence]);

		Assert.Equal(expected, code);
		Assert.Contains(wording, output);
		// The log file exists exactly when the run exits 0, so a refused confirmation writes
		// nothing there.
		Assert.Equal(expected == 0, File.Exists(Path.Combine(Home, ".s2conductor", "serial-flash.jsonl")));
	}
}
