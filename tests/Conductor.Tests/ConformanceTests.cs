/*
 * Tests for the conformance suite. They check the ta list and ta run commands through their exit
 * codes and output, and run the bus rows over an emulated bench with an attended or an unattended
 * operator. Two IBoardApi fakes drive single requirements into a board that falls silent after its
 * power cycle and a board that refuses its own exported settings.
 */
namespace Conductor.Tests;

using Conductor.App.Conformance;
using Conductor.S2.Emulation;
using Conductor.S2.Fleet;
using Conductor.S2.Link;
using Conductor.S2.Protocol;

public sealed class ConformanceTests : TempHome
{
	[Fact]
	public void TaListIsTheWholeRequirementSet()
	{
		var (code, output) = Run("ta", "list");

		Assert.Equal(0, code);
		// Nine non-empty lines, one per requirement. Each line shows the requirement's title and
		// what it needs.
		Assert.Equal(9, output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
		Assert.Matches(@"TA-03  Node ID is legal and stable\s+needs Http, PhysicalAct", output);
	}

	[Fact]
	public void TaRunWithNoAdaptorAndNoAddressFindsNoBoards()
	{
		// Exit code 1 and the hint to give addresses when there is neither an adaptor nor --ips.
		var (code, output) = Run("ta", "run");

		Assert.Equal(1, code);
		Assert.Contains("No boards found. With no adaptor, name the boards' addresses first", output);
	}

	[Fact]
	public void TaRunOverTheBoardsAddressesRunsTheHttpRowsAndNotTheBusRows()
	{
		using var boards = new LoopbackBoards();

		// Addresses are joined with commas for --ips. The HTTP rows run, while exactly four lines
		// report that no adaptor can transmit, and the command still exits with 1.
		var (code, output) = Run("ta", "run", "--ips", string.Join(',', boards.Ips));

		Assert.Equal(1, code);
		Assert.Contains("Census: 2 board(s).", output);
		Assert.Matches(@"TA-10  PASS\s+Settings round-trip is lossless", output);
		Assert.Equal(4, output.Split('\n').Count(l => l.Contains("lacks an adaptor that can transmit")));
	}

	[Theory]
	[InlineData(false, Verdict.NotRun)]
	[InlineData(true, Verdict.Pass)]
	public async Task TheBusRowsRunOverTheEmulatedBench(bool attended, Verdict physical)
	{
		var bus = new VirtualBus();
		await using var bench = new EmulatedBench(bus, seed: 2026, timeCompression: 20);
		bench.AddBoard(new EmulatedBoardConfig { CanId = 214, ProductId = 5, Ip = "10.0.0.40", FirmwareMajor = 38 });
		await bench.StartAsync();
		await using var adaptor = bus.CreateAdaptor();
		await adaptor.OpenAsync(CanBusMode.Normal);
		var fleet = new FleetModel();
		// Seeds the fleet model with CAN ID 214 and product 5, the same as the emulated board
		// above, so the suite has boards to test.
		fleet.ApplyAnnounce(214, new Announce(5, 10, 0, 0, 40, 38, 0), TimeSpan.Zero);

		var suite = await ConformanceRunner.RunAsync(new ConformanceContext
		{
			Boards = fleet.Boards, Bus = new LiveBusWitness(adaptor), ProbeWindow = TimeSpan.FromMilliseconds(200),
			Api = new EmulatedReplaceableFleet([new EmulatedReplaceableBoard("10.0.0.40", "servos", 214)]),
			Operator = attended ? new ConsoleBenchOperator(TextWriter.Null, new StringReader("y\ny\n")) : new UnattendedOperator(),
		});

		Verdict Of(string id) => suite.Results.Single(r => r.Id == id).Verdict;
		Assert.Equal([physical, physical], [Of("TA-03"), Of("TA-08")]);
		Assert.Equal([Verdict.Pass, Verdict.Pass, Verdict.Pass], [Of("TA-04"), Of("TA-05"), Of("TA-11")]);
	}

	[Fact]
	public async Task ABoardSilentAfterThePowerCycleIsNotCalledStable()
	{
		var fleet = new FleetModel();
		fleet.ApplyAnnounce(214, new Announce(5, 10, 0, 0, 40, 38, 0), TimeSpan.Zero);

		var result = await new IdentityLegalAndStable().RunAsync(new ConformanceContext
		{
			Boards = fleet.Boards, Api = new AnswersOnce(),
			Operator = new ConsoleBenchOperator(TextWriter.Null, new StringReader("y\n")),
		});

		Assert.Contains(result.Boards, b => b.Verdict == Verdict.NotRun);
		Assert.DoesNotContain("survived a power cycle", result.Sentence);
	}

	[Fact]
	public async Task ABoardThatRefusesItsOwnExportFailsTheRoundTrip()
	{
		var fleet = new FleetModel();
		fleet.ApplyAnnounce(214, new Announce(5, 10, 0, 0, 40, 38, 0), TimeSpan.Zero);

		var result = await new SettingsRoundTrip().RunAsync(new ConformanceContext { Boards = fleet.Boards, Api = new RefusesImports() });

		Assert.Equal(Verdict.Fail, result.Verdict);
		Assert.Contains("refused its own export (HTTP 400)", result.Boards.Single().Detail);
	}

	private sealed class RefusesImports : IBoardApi
	{
		/// <summary>
		/// The export GET returns a JSON body and any other path returns null. Every POST comes
		/// back as 400, so the import of that export is refused.
		/// </summary>
		public Task<string?> GetAsync(string ip, string path, CancellationToken cancellationToken = default)
			=> Task.FromResult<string?>(path == "/api/settings/export" ? "{\"product\":\"Servo-8\"}" : null);

		public Task<BoardPostResult> PostDetailedAsync(string ip, string path, string body, CancellationToken cancellationToken = default)
			=> Task.FromResult(new BoardPostResult(true, 400, "{\"error\":\"Wrong product type.\"}"));
	}

	private sealed class AnswersOnce : IBoardApi
	{
		/// <summary>
		/// Post-increment means only the first /api/status GET returns canId 214, and every later
		/// one returns null.
		/// </summary>
		private int _asked;

		public Task<string?> GetAsync(string ip, string path, CancellationToken cancellationToken = default)
			=> Task.FromResult(path == "/api/status" && _asked++ == 0 ? "{\"canId\":214}" : null);
	}
}
