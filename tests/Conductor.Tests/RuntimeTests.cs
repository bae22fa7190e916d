namespace Conductor.Tests;

using Conductor.App;
using Conductor.Geometry;
using Conductor.Model;
using Conductor.Movement;
using Conductor.Runtime;
using Conductor.Topology;

public sealed class RuntimeTests
{
	[Fact]
	public void TheKernelTicksATrainRoundACircle()
	{
		var circle = SampleLayouts.Circle(TrackLibrary.SetrackOO).Plan;
		var railway = new SimulatedRailway();
		railway.Configure(TopologyBuilder.Build(circle, TrackLibrary.SetrackOO));
		railway.AddTrain(railway.Graph.Edges[0].Id, 0);
		railway.SetRunning(true);
		using var kernel = new KernelLoop(railway, new KernelOptions());

		var visited = new HashSet<PieceId>();
		for (int i = 0; i < 1000; i++)
		{
			kernel.RunFlatOut(1);
			visited.Add(railway.Snapshot.Trains[0].Where.Piece);
		}

		Assert.Equal(circle.Count, visited.Count);
		Assert.Equal(1000, kernel.Statistics.Ticks);
		Assert.Equal(25.0, railway.Snapshot.TimeSeconds, 6);
	}

	[Fact]
	public void TheKernelThreadTicksUntilStopped()
	{
		var railway = new SimulatedRailway();
		using var kernel = new KernelLoop(railway, new KernelOptions { IntervalMs = 5 });
		var clock = System.Diagnostics.Stopwatch.StartNew();
		kernel.Start();
		Assert.True(SpinWait.SpinUntil(() => kernel.Statistics.Ticks >= 10, TimeSpan.FromSeconds(30)));
		Assert.True(kernel.IsRunning);
		kernel.Stop();

		long ticks = kernel.Statistics.Ticks;
		Assert.False(kernel.IsRunning);
		Assert.InRange(ticks, 10, clock.Elapsed.TotalMilliseconds / 5 + 1); // one tick per interval at most, however late
		Assert.Equal(ticks - 1, railway.Snapshot.Tick);
	}
}
