namespace Conductor.Tests;

using Conductor.App.Conformance;
using Conductor.S2.Emulation;
using Conductor.S2.Fleet;
using Conductor.S2.Link;

public sealed class ConformanceTests : TempHome
{
	[Fact]
	public void TaListIsTheWholeRequirementSet()
	{
		var (code, output) = Run("ta", "list");

		Assert.Equal(0, code);
		Assert.Equal(9, output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
		Assert.Matches(@"TA-03  Node ID is legal and stable\s+needs Http, PhysicalAct", output);
	}

	[Fact]
	public void TaRunWithNoAdaptorAndNoAddressFindsNoBoards()
	{
		var (code, output) = Run("ta", "run");

		Assert.Equal(1, code);
		Assert.Contains("No boards found. With no adaptor, name the boards' addresses first", output);
	}

	[Theory]
	[InlineData(false, Verdict.NotRun)]
	[InlineData(true, Verdict.Pass)]
	public async Task VerdictsRollUpOverTheEmulatedBench(bool attended, Verdict physical)
	{
		var bus = new VirtualBus();
		await using var bench = new EmulatedBench(bus, seed: 2026, timeCompression: 20);
		bench.AddBoard(new EmulatedBoardConfig { CanId = 214, ProductId = 5, Ip = "10.0.0.40", FirmwareMajor = 38 });
		bench.AddBoard(new EmulatedBoardConfig { CanId = 300, ProductId = 5, Ip = "10.0.0.41", FirmwareMajor = 38 });
		await bench.StartAsync();
		await using var adaptor = bus.CreateAdaptor();
		await adaptor.OpenAsync(CanBusMode.Normal);
		var witness = new LiveBusWitness(adaptor);
		var window = TimeSpan.FromMilliseconds(200);
		var fleet = new FleetModel();
		foreach (var (id, (announce, _)) in SuiteA.AnnouncesIn(await witness.ProbeAsync(window)))
		{
			fleet.ApplyAnnounce(id, announce, TimeSpan.Zero);
		}

		// Only 10.0.0.40 answers over HTTP, so 10.0.0.41's TA-09 row fails.
		var context = new ConformanceContext
		{
			Boards = fleet.Boards, Bus = witness, ProbeWindow = window,
			Api = new EmulatedReplaceableFleet([new EmulatedReplaceableBoard("10.0.0.40", "servos", 214)]),
			Operator = attended ? new ConsoleBenchOperator(TextWriter.Null, new StringReader("y\ny\n")) : new UnattendedOperator(),
		};
		var suite = await ConformanceRunner.RunAsync(context);

		Verdict Of(string id) => suite.Results.Single(r => r.Id == id).Verdict;
		Assert.Equal(2, fleet.Boards.Count);
		Assert.Equal([physical, physical], [Of("TA-03"), Of("TA-08")]);
		Assert.Equal([Verdict.Pass, Verdict.Pass, Verdict.Pass, Verdict.Pass], [Of("TA-04"), Of("TA-05"), Of("TA-10"), Of("TA-11")]);
		Assert.Equal([Verdict.NotRun, Verdict.NotRun], [Of("TA-06"), Of("TA-07")]);
		Assert.Contains(suite.Results.Single(r => r.Id == "TA-09").Boards, b => b.Verdict == Verdict.Fail && b.Detail.StartsWith("10.0.0.41"));
		Assert.Equal(Verdict.Fail, Of("TA-09"));
		Assert.False(suite.Clean);
		Assert.Contains("Suite A NOT clean", ConformanceRunner.Format(suite));
	}
}
