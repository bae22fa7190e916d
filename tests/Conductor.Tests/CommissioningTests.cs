/*
 * Tests for the commissioning session against a simulated passing-loop layout. Turnout throws are
 * forwarded over a loopback configuration link, and detector reports light pieces and stop a
 * train. The bench commands stop at the licence gate, and a driver whose start fails is kept out
 * of a running session. The Commission helper builds every session the same way: its Connect
 * callback appends each outgoing message to the shared list as "ip text".
 */
namespace Conductor.Tests;

using Conductor.App;
using Conductor.Drivers.S2;
using Conductor.Geometry;
using Conductor.Hal;
using Conductor.Model;
using Conductor.Movement;
using Conductor.Runtime;
using Conductor.S2.Config;
using Conductor.S2.Depot;
using Conductor.S2.Protocol;
using Conductor.Simulation;

public sealed class CommissioningTests : TempHome
{
	private static readonly TrackLibrary Library = TrackLibrary.SetrackOO;

	/// <summary>
	/// Boards always returns the boards passed in, and Connect ignores its second argument. Appends
	/// are made under a lock on the list itself, so a send from another thread cannot collide with
	/// one from the test.
	/// </summary>
	private static CommissionSession Commission(List<string> sent, Func<string, GateDecision> gate, params CommissionBoard[] boards) => new(new CommissionOptions
	{
		Boards = () => boards,
		Gate = gate,
		Connect = (ip, _) => Task.FromResult<IWsConfigSession>(LiveWsClient.Loopback((_, text) => { lock (sent) sent.Add(ip + " " + text); })),
	});

	/// <summary>
	/// Two throws move the turnout away from road 0 and back again. When licensed, the board
	/// receives MV3:2 and then MV3:1 on bound channel 3. When refused, nothing is sent and
	/// ThrowRefused fires once per throw, twice in all.
	/// </summary>
	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public async Task EachSettledRoadChangeSendsOneThrowToTheBoundChannel(bool licensed)
	{
		var layout = SampleLayouts.PassingLoop(Library);
		using var plan = new PlanSession(Library, layout.Plan);
		using var loop = new KernelLoop(plan.Railway, new KernelOptions());
		loop.RunFlatOut(1);
		// Single throws unless exactly one snapshot turnout maps to the layout's first turnout
		// piece.
		var index = Enumerable.Range(0, plan.Snapshot.TurnoutCount).Single(i => plan.Snapshot.Turnouts[i].Piece == layout.Turnouts[0]);
		var (channels, normal, reverse) = S2Boards.ThrowWireOf(ConfigSchema.ForProduct(S2Products.Servo8)!);
		var sent = new List<string>();
		var refused = 0;
		await using var commission = Commission(sent, _ => licensed ? GateDecision.Yes : new GateDecision(false, "no licence"),
			new CommissionBoard(26, "Servo-8 Driver", "Servo-8 Driver 26", "Servo-8 Driver 26", "127.0.0.1", channels, normal, reverse));
		commission.ThrowRefused += (_, _) => refused++;
		// Binding to channel 3 of board 26 is why the expected messages start with MV3.
		commission.BindPoint(layout.Turnouts[0], 26, 3);
		commission.Observe(plan.Snapshot);

		for (var road = 0; road < 2; road++)
		{
			plan.Send(RailwayCommand.Throw(index));
			// Observe runs after every one of the 60 ticks, yet each throw must yield only one
			// message, so a road counts once it has settled, not on each observation.
			for (var tick = 0; tick < 60; tick++)
			{
				loop.RunFlatOut(1);
				commission.Observe(plan.Snapshot);
			}
		}
		// Awaited before the asserts on sent and refused, so queued sends are counted.
		await commission.DrainAsync();

		Assert.Equal(0, plan.Snapshot.Turnouts[index].Road);
		Assert.Equal(licensed ? ["127.0.0.1 MV3:2", "127.0.0.1 MV3:1"] : [], sent);
		Assert.Equal(licensed ? 0 : 2, refused);
	}

	[Fact]
	public async Task AVPortOnTheBusLightsTheBoundPieceAndStopsATrainThere()
	{
		using var plan = new PlanSession(Library, SampleLayouts.PassingLoop(Library).Plan);
		using var loop = new KernelLoop(plan.Railway, new KernelOptions());
		var run = plan.Graph.Edges.Single(e => e.LengthMm > 3000);
		var piece = run.Spans.First(s => s.StartMm >= 1500).Road.Piece;
		plan.Railway.AddTrain(run.Id, 0, forward: true);
		await using var commission = Commission([], _ => GateDecision.Yes);
		// Detection changes are fed back into the plan as commands, which is how the kernel comes
		// to block the train.
		commission.DetectionChanged += (p, active) => plan.Send(RailwayCommand.Detection(p.Value, active));
		commission.BindDetector(piece, 40);
		plan.Send(RailwayCommand.Run());
		loop.RunFlatOut(40);
		Assert.True(plan.Snapshot.Trains[0].SpeedMmPerSec > 0);

		// The 40 matches the port bound above, and value 2 lights the piece. The witness record
		// stores the first two arguments in swapped order.
		commission.OnVPort(27, 40, 2);
		loop.RunFlatOut(2000);

		Assert.Equal([piece], commission.LitPieces);
		Assert.Equal([new WitnessedVPort(40, 27, 2)], commission.Witnessed);
		Assert.Equal((TrainMode.Blocked, 0.0), (plan.Snapshot.Trains[0].Mode, plan.Snapshot.Trains[0].SpeedMmPerSec));

		// Value 0 clears the piece, and the train moves again.
		commission.OnVPort(27, 40, 0);
		loop.RunFlatOut(40);
		Assert.Empty(commission.LitPieces);
		Assert.True(plan.Snapshot.Trains[0].SpeedMmPerSec > 0);
	}

	[Theory]
	[InlineData("reveal-test", "127.0.0.1:1", "127.0.0.1:2")]
	[InlineData("commission-test", "127.0.0.1", "1")]
	public void WithNoLicenceTheBenchChecksStopAtTheGate(params string[] args)
	{
		var (code, output) = Run(args);

		Assert.Equal(2, code);
		Assert.Contains("GATED", output);
	}

	[Fact]
	public async Task ADriverWhoseStartFailsStaysOutOfTheRunningSession()
	{
		await using var session = new ConductorSession([]);
		await session.StartAsync();

		await Assert.ThrowsAsync<IOException>(() => session.AddDriverAsync(new StartsThenFails()).AsTask());

		Assert.Empty(session.Drivers);
		Assert.Null(session.FindDevice(DeviceId.Parse("sim:turnout:1")));
	}

	/// <summary>A driver whose devices are up when its start gives way.</summary>
	private sealed class StartsThenFails : IDriver
	{
		/// <summary>
		/// Every member delegates to this SimulationDriver except StartAsync, which throws once the
		/// devices are running.
		/// </summary>
		private readonly SimulationDriver _devices = new();

		public string Name => "Fails";
		public DeviceCapabilities Capabilities => _devices.Capabilities;
		public IReadOnlyCollection<IDevice> Devices => _devices.Devices;

		public async ValueTask StartAsync(CancellationToken cancellationToken = default)
		{
			await _devices.StartAsync(cancellationToken);
			throw new IOException("the adaptor went away");
		}

		public ValueTask StopAsync(CancellationToken cancellationToken = default) => _devices.StopAsync(cancellationToken);
	}
}
