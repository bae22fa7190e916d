/*
 * Runs trains on simulated railways built from sample plans, stepping the KernelLoop to check
 * movement rules. The rules covered are circling a loop, stopping at markers, stopping for points
 * set against the train, the time a turnout spends moving, keeping behind another train's tail,
 * and markers staying in force. Run builds the topology from the plan, configures and starts the
 * railway, and pairs it with a kernel. RunFlatOut advances a number of ticks; the turnout test
 * treats 34 ticks as 0.85 s, so one tick is 25 ms.
 */
namespace Conductor.Tests;

using Conductor.App;
using Conductor.Geometry;
using Conductor.Model;
using Conductor.Movement;
using Conductor.Runtime;
using Conductor.Topology;

public sealed class MovementTests
{
	private static readonly TrackLibrary Library = TrackLibrary.SetrackOO;

	private static (SimulatedRailway Railway, KernelLoop Kernel) Run(LayoutPlan plan)
	{
		var railway = new SimulatedRailway();
		railway.Configure(TopologyBuilder.Build(plan, Library));
		// The railway is set running before any ticks are run.
		railway.SetRunning(true);
		return (railway, new KernelLoop(railway, new KernelOptions()));
	}

	[Fact]
	public void TheKernelTicksATrainRoundACircle()
	{
		var circle = SampleLayouts.Circle(Library).Plan;
		var (railway, kernel) = Run(circle);
		railway.AddTrain(railway.Graph.Edges[0].Id, 0);

		var visited = new HashSet<PieceId>();
		for (int i = 0; i < 1000; i++)
		{
			// One tick at a time, recording the piece under the train after each. 1000 ticks is 25
			// s of railway time.
			kernel.RunFlatOut(1);
			visited.Add(railway.Snapshot.Trains[0].Where.Piece);
		}

		// Every piece of the circle is visited at least once.
		Assert.Equal(circle.Count, visited.Count);
	}

	[Fact]
	public void ATrainStopsAtAnArmedMarkerAndRunsOnWhenReleased()
	{
		var (railway, kernel) = Run(SampleLayouts.Line(Library, 10).Plan);
		var edge = railway.Graph.Edges.Single();
		railway.AddTrain(edge.Id, 0);
		railway.ToggleMarker(edge.Id, 1000);

		// 600 ticks is 15 s, enough here to reach the marker at 1000 mm and stop.
		kernel.RunFlatOut(600);
		var train = railway.Snapshot.Trains[0];
		var (_, stoppedAt, _) = railway.Graph.Locate(train.Where)!.Value;
		Assert.Equal((TrainMode.Held, 0.0), (train.Mode, train.SpeedMmPerSec));
		// The train may stop up to 30 mm short of the marker but never past it.
		Assert.InRange(stoppedAt, 1000 - 30, 1000);

		railway.Commands.TryEnqueue(RailwayCommand.ReleaseTrain());
		kernel.RunFlatOut(400);
		// 400 more ticks (10 s) take it beyond 1400 mm, so a released train runs on over the
		// marker.
		Assert.True(railway.Graph.Locate(railway.Snapshot.Trains[0].Where)!.Value.Item2 > 1400);
	}

	[Fact]
	public void ATrainStopsForPointsSetAgainstItAndAThrownTurnoutIsInTransitForItsTransitTime()
	{
		var builder = new PlanBuilder(Library);
		var turnout = builder.Place(SampleLayouts.RightTurnout, Placement.Default);
		builder.Run(new PortRef(turnout, 0), SampleLayouts.Straight, 3);
		builder.Run(new PortRef(turnout, 1), SampleLayouts.Straight, 3);
		var branchEnd = builder.Run(new PortRef(turnout, 2), SampleLayouts.Straight, 3);
		var (railway, kernel) = Run(builder.Plan);

		// on the branch, running toward the turnout, which is set for the main road
		railway.AddTrain(new TrackPosition(branchEnd.Piece, 0, 100, false));
		kernel.RunFlatOut(400);
		var train = railway.Snapshot.Trains[0];
		// The train is blocked at zero speed on the piece numbered two below the branch's end
		// piece. It never reaches the turnout, which is set for the main road.
		Assert.Equal((TrainMode.Blocked, 0.0, branchEnd.Piece.Value - 2), (train.Mode, train.SpeedMmPerSec, train.Where.Piece.Value));

		railway.Commands.TryEnqueue(RailwayCommand.Throw(0));
		kernel.RunFlatOut(34); // 0.85 s of the 0.9 s transit
		// After 34 ticks (0.85 s) the turnout is still moving and reports road -1. The train stays
		// blocked meanwhile.
		Assert.Equal((-1, true), (railway.SelectedRoad(turnout), railway.Snapshot.Turnouts[0].IsMoving));
		Assert.Equal(TrainMode.Blocked, railway.Snapshot.Trains[0].Mode);
		// 4 more ticks make 38, or 0.95 s, past the 0.9 s transit, so road 1 is selected.
		kernel.RunFlatOut(4);
		Assert.Equal(1, railway.SelectedRoad(turnout));

		kernel.RunFlatOut(400);
		// With the road set, the train runs back across the turnout onto pieces numbered below
		// turnout + 4.
		Assert.True(railway.Snapshot.Trains[0].Where.Piece.Value < turnout.Value + 4);
	}

	[Fact]
	public void ATrainStopsAtTheNearerOfTwoMarkersWhateverOrderTheyWereLaidIn()
	{
		var (railway, kernel) = Run(SampleLayouts.Line(Library, 10).Plan);
		var edge = railway.Graph.Edges.Single();
		railway.AddTrain(edge.Id, 0);
		railway.ToggleMarker(edge.Id, 1000);
		// The nearer marker is laid second, so the stopping point does not depend on the order the
		// markers were laid in.
		railway.ToggleMarker(edge.Id, 800);

		kernel.RunFlatOut(600);
		var train = railway.Snapshot.Trains[0];
		Assert.Equal(TrainMode.Held, train.Mode);
		Assert.InRange(railway.Graph.Locate(train.Where)!.Value.Item2, 800 - 30, 800);
	}

	[Fact]
	public void AFollowerStopsBehindATrainWhoseTailStillLiesOnTheEdgeBeforeTheTurnout()
	{
		var builder = new PlanBuilder(Library);
		var turnout = builder.Place(SampleLayouts.RightTurnout, Placement.Default);
		builder.Run(new PortRef(turnout, 0), SampleLayouts.Straight, 3);
		builder.Run(new PortRef(turnout, 1), SampleLayouts.Straight, 3);
		builder.Run(new PortRef(turnout, 2), SampleLayouts.Straight, 3);
		var (railway, kernel) = Run(builder.Plan);
		var (root, main) = (railway.Graph.Edges[0], railway.Graph.Edges[1]);
		// held 100 mm past the turnout, so 120 mm of its 220 mm body lies back on the root side
		railway.AddTrain(main.Id, 100);
		railway.ToggleMarker(main.Id, 120);
		// The follower starts at the far end of the root edge facing backwards, so it runs toward
		// the turnout and the leader's tail.
		int follower = railway.AddTrain(root.Id, root.LengthMm, forward: false);

		kernel.RunFlatOut(600);
		var (edge, at, _) = railway.Graph.Locate(railway.Snapshot.Trains.First(t => t.Id == follower).Where)!.Value;
		Assert.Equal(root.Id, edge.Id);
		// The follower stops on the root edge, within 30 mm of the 120 mm mark that the leader's
		// tail reaches back.
		Assert.InRange(at, 120, 150);
	}

	[Fact]
	public void AMarkerStaysInEffectAfterItsHeldTrainIsRemovedOrItsReleasedTrainReversed()
	{
		var (railway, kernel) = Run(SampleLayouts.Line(Library, 10).Plan);
		var edge = railway.Graph.Edges.Single();
		int first = railway.AddTrain(edge.Id, 0);
		railway.ToggleMarker(edge.Id, 1000);
		kernel.RunFlatOut(600);
		// The train is removed by a raw command carrying its id. The kernel needs a tick to apply
		// it.
		railway.Commands.TryEnqueue(new RailwayCommand(RailwayCommandKind.RemoveTrain, first, 0, 0));
		kernel.RunFlatOut(1);
		railway.AddTrain(edge.Id, 0);
		kernel.RunFlatOut(600);
		// A fresh train stops at the same marker, which shows the marker outlived the train it
		// held.
		Assert.Equal((1, TrainMode.Held), (railway.Snapshot.TrainCount, railway.Snapshot.Trains[0].Mode));

		railway.Commands.TryEnqueue(RailwayCommand.ReleaseTrain());
		kernel.RunFlatOut(10); // moving, not yet over the marker
		railway.Commands.TryEnqueue(RailwayCommand.Reverse());
		kernel.RunFlatOut(600); // back to the buffer
		railway.Commands.TryEnqueue(RailwayCommand.Reverse());
		kernel.RunFlatOut(800);
		// After the release and two reversals, the train comes forward again and is held by the
		// marker once more.
		Assert.Equal(TrainMode.Held, railway.Snapshot.Trains[0].Mode);
	}
}
