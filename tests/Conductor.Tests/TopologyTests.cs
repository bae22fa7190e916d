/*
 * Exercises TopologyBuilder, BlockMap and RailPolarity on sample layouts and on small plans put
 * together with PlanBuilder, all against one shared track library. Each test builds a LayoutPlan
 * and derives a graph, block map or conflict list from it. It then checks node kinds, edge and
 * span counts, lengths, and routing through turnouts via Onward with a turnout selection.
 */
namespace Conductor.Tests;

using Conductor.App;
using Conductor.Geometry;
using Conductor.Model;
using Conductor.Topology;

public sealed class TopologyTests
{
	/// <summary>
	/// Piece names such as ST-240 and every expected length in these tests are resolved against
	/// this one library.
	/// </summary>
	private static readonly TrackLibrary Library = TrackLibrary.SetrackOO;

	[Fact]
	public void PassingLoopGraphHasOneLongReturnEdgeAndTurnoutNodes()
	{
		var sample = SampleLayouts.PassingLoop(Library);
		// The sample lists its turnouts in the order the graph is expected to number its nodes,
		// which the Zip below relies on.
		var (plan, left, middle) = (sample.Plan, sample.Turnouts[0], sample.Turnouts[1]);

		var graph = TopologyBuilder.Build(plan, Library);

		Assert.Equal(3, graph.Edges.Length);
		var back = Assert.Single(graph.Edges, e => e.LengthMm > 3000);
		Assert.Equal(22, back.Spans.Length);
		// Each edge's length must equal the sum of its spans to six decimal places, so no span is
		// dropped or counted twice.
		Assert.All(graph.Edges, e => Assert.Equal(e.LengthMm, e.Spans.Sum(s => s.LengthMm), 6));
		Assert.Equal([1, 2], graph.Nodes.Select(n => n.Id.Value));
		Assert.Equal(plan.Count, graph.Geometry.Count);
		foreach (var (node, turnout) in graph.Nodes.Zip([left, middle]))
		{
			Assert.Equal(NodeKind.Turnout, node.Kind);
			Assert.Equal(turnout, Assert.Single(node.Turnouts));
			// Face 0 carries no turnout and faces 1 and 2 carry this one, and every face must lead
			// to an edge.
			Assert.Equal([PieceId.None, turnout, turnout], node.Faces.Select(f => f.Turnout));
			Assert.All(node.Faces, f => Assert.NotEqual(EdgeId.None, f.Edge));
			// A turnout's road lies at the node end of the edge leaving by its face.
			var leaving = graph.Edge(node.Faces[2].Edge);
			// The node's end of the edge depends on direction: the first span if the edge starts
			// here, otherwise the last.
			var atNode = leaving.From == node.Id ? leaving.Spans[0] : leaving.Spans[^1];
			Assert.Equal(new RoadRef(turnout, 1), atNode.Road);
		}

		// Running on from the main line through the far turnout, set normal, takes the return edge.
		var main = graph.Edge(graph.Nodes[0].Faces[1].Edge);
		// Exit gives the node reached and the face entered when running forward along the main
		// edge. Onward then picks the leaving face with every turnout normal.
		var (at, face) = graph.Exit(main, forward: true);
		var onward = graph.Onward(graph.Node(at), face, AllNormal.Instance);
		Assert.Equal(back.Id, graph.Node(at).Faces[onward].Edge);
		// Halfway along the return edge must land within 1 mm of the expected point; the message
		// shows the actual point.
		var (point, _) = graph.PointAt(back, back.LengthMm / 2);
		Assert.True(point.DistanceTo(new Point2(504, 876)) < 1, $"{point}");
	}

	[Fact]
	public void OpenEndsAreBuffersAndARingWithoutNodesGetsALoopNode()
	{
		// A three-piece line has no turnouts, so its two open ends become buffer nodes joined by
		// one edge.
		var open = TopologyBuilder.Build(SampleLayouts.Line(Library, 3).Plan, Library);
		Assert.Equal([NodeKind.Buffer, NodeKind.Buffer], open.Nodes.Select(n => n.Kind));
		Assert.Equal(504, Assert.Single(open.Edges).LengthMm, 6);

		// A closed circle has no turnouts or ends, so one Loop node anchors its single looping
		// edge, and entering by face 1 leaves by face 0.
		var ring = TopologyBuilder.Build(SampleLayouts.Circle(Library).Plan, Library);
		var node = Assert.Single(ring.Nodes);
		Assert.Equal(NodeKind.Loop, node.Kind);
		var edge = Assert.Single(ring.Edges);
		Assert.True(edge.IsLoop);
		Assert.Equal(16, edge.Spans.Length);
		Assert.Equal(0, ring.Onward(node, 1, AllNormal.Instance));
	}

	[Fact]
	public void TurnoutsToeToToeShareOneNode()
	{
		var builder = new PlanBuilder(Library);
		var a = builder.Place("ST-240", Placement.Default);
		// Attaching to port 0 of the first turnout puts the two turnouts toe to toe.
		var b = builder.Attach(new PortRef(a, 0), "ST-241");

		var graph = TopologyBuilder.Build(builder.Plan, Library);

		var node = graph.Nodes.Single(n => n.Kind == NodeKind.Turnout);
		Assert.Equal([a, b], node.Turnouts.ToArray());
		Assert.Equal(4, node.Faces.Length);
		Assert.Equal(4, graph.Edges.Length);
		// With b set to road 1, entering by face 0 leaves by face 3.
		Assert.Equal(3, graph.Onward(node, 0, new Selected(b, 1)));
	}

	/// <summary>
	/// Sets one turnout to a chosen road and reports every other turnout as road 0.
	/// </summary>
	private sealed record Selected(PieceId Turnout, int Road) : ITurnoutSelection
	{
		public int SelectedRoad(PieceId turnout) => turnout == Turnout ? Road : 0;
	}

	[Fact]
	public void InsulatedJointsCarveTheRingIntoBlocks()
	{
		var plan = SampleLayouts.Circle(Library).Plan;
		// One cut is on both rails and the other on the left rail only, yet two blocks are
		// expected, so a single-rail cut must still bound a block.
		plan = plan.Insulate(plan.Joints.Single(j => j.A.Piece.Value == 4 && j.B.Piece.Value == 5), RailSide.Both)
			.Insulate(plan.Joints.Single(j => j.A.Piece.Value == 12 && j.B.Piece.Value == 13), RailSide.Left);

		var blocks = BlockMap.Build(plan, TopologyBuilder.Build(plan, Library));

		Assert.Equal(2, blocks.Count);
		Assert.Equal(blocks.Of(new PieceId(5)), blocks.Of(new PieceId(12)));
		Assert.NotEqual(blocks.Of(new PieceId(4)), blocks.Of(new PieceId(5)));
		Assert.Equal([8, 8], blocks.Blocks.Select(b => b.PieceCount));
		Assert.All(blocks.Blocks, b => Assert.Equal(2, b.Boundaries.Length));
		// The expected total is 2π × 438, so the two blocks must together cover the whole ring.
		Assert.Equal(16 * 438 * Math.PI / 8, blocks.Blocks.Sum(b => b.LengthMm), 1.0);
		// A piece that is not in the plan maps to BlockId.None.
		Assert.Equal(BlockId.None, blocks.Of(new PieceId(99)));
	}

	[Fact]
	public void AReverseLoopConflictsUntilBothRailsAreCut()
	{
		var (loop, _) = ReverseLoop();
		Assert.Empty(RailPolarity.Conflicts(SampleLayouts.PassingLoop(Library).Plan));

		var conflict = Assert.Single(RailPolarity.Conflicts(loop));
		Assert.False(conflict.BrokenByInsulation);
		Assert.True(RailPolarity.Swaps(conflict.Joint.A, conflict.Joint.B));

		// Insulating both rails at a joint on a port 2 still reports the conflict, now marked as
		// broken by insulation.
		var cut = loop.Insulate(loop.Joints.First(j => j.A.Port == 2 || j.B.Port == 2), RailSide.Both);
		Assert.True(Assert.Single(RailPolarity.Conflicts(cut)).BrokenByInsulation);
	}

	/// <summary>A turnout whose two exits are led round and joined to each other.</summary>
	internal static (LayoutPlan Plan, PieceId Turnout) ReverseLoop()
	{
		var builder = new PlanBuilder(Library);
		var turnout = builder.Place("ST-240", Placement.Default);
		// One ST-200 runs from each turnout exit and their far ends are joined, which closes the
		// loop back on itself.
		builder.Join(builder.Run(new PortRef(turnout, 1), "ST-200", 1), builder.Run(new PortRef(turnout, 2), "ST-200", 1));
		return (builder.Plan, turnout);
	}
}
