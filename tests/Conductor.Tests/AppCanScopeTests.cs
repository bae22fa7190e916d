/*
 * Runs the can-scope command end to end through the inherited Run. A probe run is recorded to a
 * trace file and then replayed. A replay of 70,000 frames must deliver every frame with no receive
 * overflow. A port that cannot be opened must exit 1 with a message.
 */
namespace Conductor.Tests;

public sealed class AppCanScopeTests : TempHome
{
	[Fact]
	public void ATraceWrittenByOneRunIsReplayedByAnother()
	{
		var trace = Path.Combine(Home, "bench.trace");
		var (_, recorded) = Run("can-scope", "--probe", "--duration", "2", "--boards", "4", "--trace", trace);
		var (code, replayed) = Run("can-scope", "--replay", trace);

		// Frame lines are those starting with '+', so only the frames are compared, in order, and
		// the surrounding summary text is left out.
		static string[] Frames(string output) => [.. output.Split('\n').Where(l => l.StartsWith('+'))];
		Assert.Equal(0, code);
		Assert.Contains("TX counter        1", recorded);
		Assert.Matches(@"214\s+Servo-8 Driver\s+27  192\.168\.1\.40\s+\+\d+\.\d ms", recorded);
		Assert.NotEmpty(Frames(recorded));
		Assert.Equal(Frames(recorded), Frames(replayed));
		Assert.Contains("boards heard (4)", replayed);
	}

	[Fact]
	public void AReplayLongerThanTheReceiveChannelPlaysEveryFrame()
	{
		var trace = Path.Combine(Home, "long.trace");
		File.WriteAllLines(trace, Enumerable.Repeat("0.000000 0D6 S 0905C0A801281B00", 70_000));

		var (code, output) = Run("can-scope", "--replay", trace);

		Assert.Equal(0, code);
		Assert.Contains("frames received   70000", output);
		Assert.Contains("rx overflows      0", output);
	}

	[Fact]
	public void APortThatCannotBeOpenedIsSaidSo()
	{
		var (code, output) = Run("can-scope", "--port", "/dev/no-such-adaptor");

		Assert.Equal(1, code);
		Assert.Contains("can-scope: cannot open: ", output);
	}
}
