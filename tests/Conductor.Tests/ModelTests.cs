/*
 * Exercises the immutable LayoutPlan. Every edit returns a plan, and the tests check that joints,
 * insulation, signals, port heights and board bonds follow the pieces and board edges they refer
 * to. They also check that an edit with nothing to do hands back the same instance. Pieces and
 * boards are identified by ids that the plan issues as items are added.
 */
namespace Conductor.Tests;

using System.Collections.Immutable;
using Conductor.Model;

public sealed class ModelTests
{
	/// <summary>
	/// Adds two pieces and joins port 0 of the second to port 1 of the first. The first two tests
	/// start from this plan.
	/// </summary>
	static (LayoutPlan Plan, PieceId A, PieceId B) TwoJoined()
	{
		var (plan, a) = LayoutPlan.Empty.Add("ST-200", Placement.Default);
		(plan, var b) = plan.Add("ST-240", Placement.Default);
		return (plan.Join(new PortRef(b, 0), new PortRef(a, 1)), a, b);
	}

	[Fact]
	public void JoinedPortsFollowJoiningSeparatingAndRemoving()
	{
		var (plan, a, b) = TwoJoined();
		// The join above was made with the ports in the other order, yet Joint.Between gives a
		// joint with a's port as A that is found in Joints. The order of the two ports does not
		// matter. The text form numbers the pieces 1 and 2.
		var joint = Joint.Between(new PortRef(a, 1), new PortRef(b, 0));

		Assert.Equal(new PortRef(a, 1), joint.A);
		Assert.Contains(joint, plan.Joints);
		Assert.True(plan.IsPortJoined(new PortRef(b, 0)));
		Assert.Equal("P1.1 - P2.0", joint.ToString());

		var apart = plan.Separate(joint);
		Assert.Empty(apart.Joints);
		Assert.False(apart.IsPortJoined(new PortRef(a, 1)));
		// Separating a joint that is no longer there returns the very same plan.
		Assert.Same(apart, apart.Separate(joint));

		var (signalled, _) = plan.Insulate(joint, RailSide.Left).AddSignal(new TrackPosition(b, 0, 10, true), SignalKind.TwoAspect, "home");
		// Removing b also removes the joint, the insulation on it and the signal placed on b.
		var removed = signalled.Remove(b);
		Assert.Null(removed.Find(b));
		Assert.Empty(removed.Joints);
		Assert.Empty(removed.Insulations);
		Assert.Empty(removed.Signals);
		Assert.False(removed.IsPortJoined(new PortRef(a, 1)));
		// With pieces 1 and 2 added and 2 removed, the next piece gets id 3, so ids are not
		// reused.
		Assert.Equal(3, removed.Add("ST-200", Placement.Default).Piece.Value);
	}

	[Fact]
	public void SwapCarriesJointsAndInsulationToTheMappedPorts()
	{
		var (plan, a, b) = TwoJoined();
		plan = plan.Insulate(Joint.Between(new PortRef(a, 1), new PortRef(b, 0)), RailSide.Both)
			.SetHeight(new PortRef(a, 1), 10).SetHeight(new PortRef(b, 1), 50);

		// The mapping [1, 0, 2] moves b's old port 0 to port 1 and old port 1 to port 0. The joint
		// on (b,0) therefore becomes a joint on (b,1) and keeps its insulation.
		var swapped = plan.Swap(b, "ST-241", Placement.Default, true, [1, 0, 2]);

		var moved = Joint.Between(new PortRef(a, 1), new PortRef(b, 1));
		Assert.Equal([moved], swapped.Joints);
		Assert.Equal(RailSide.Both, swapped.InsulationAt(moved));
		Assert.True(swapped.IsPortJoined(new PortRef(b, 1)));
		Assert.False(swapped.IsPortJoined(new PortRef(b, 0)));
		Assert.Equal("ST-241", swapped.Find(b)!.DefinitionCode);
		// After the swap, (b,1) reads 10, the height set on (a,1) that it is now joined to. (b,0)
		// reads 50, the height set on b's old port 1.
		Assert.Equal([10.0, 50.0], [swapped.HeightAt(new PortRef(b, 1)), swapped.HeightAt(new PortRef(b, 0))]);

		(plan, var c) = plan.Add("ST-200", Placement.Default);
		// With c joined on b's port 1 as well, the swap exchanges the two joints between ports 0
		// and 1. Both ports stay joined, so neither joint is dropped.
		var turned = plan.Join(new PortRef(b, 1), new PortRef(c, 0)).Swap(b, "ST-241", Placement.Default, true, [1, 0, 2]);
		Assert.True(turned.IsPortJoined(new PortRef(b, 0)) && turned.IsPortJoined(new PortRef(b, 1)));
	}

	[Fact]
	public void BondedBoardsMoveTogetherAndBondsGoWithTheirEdges()
	{
		ImmutableArray<Point2> square = [new(0, 0), new(100, 0), new(100, 100), new(0, 100)];
		var (plan, a) = LayoutPlan.Empty.AddBoard("a", square);
		(plan, var b) = plan.AddBoard("b", square);
		(plan, var c) = plan.AddBoard("c", square);
		(plan, var d) = plan.AddBoard("d", square);
		// The two bonds chain a, b and c through b's edges 3 and 1. Board d has no bond.
		plan = plan.Bond(new BoardEdge(b, 3), new BoardEdge(a, 1)).Bond(new BoardEdge(b, 1), new BoardEdge(c, 3));

		// Bonding two edges of the same board leaves the plan unchanged.
		Assert.Same(plan, plan.Bond(new BoardEdge(a, 0), new BoardEdge(a, 2)));
		Assert.Equal(BoardBond.Between(new BoardEdge(a, 1), new BoardEdge(b, 3)), plan.Bonds.First(bond => bond.Touches(a)));

		// Moving a also moves c, which is bonded to a through b: c's first corner goes from the
		// origin to (10, 5). Unbonded d stays put.
		var moved = plan.MoveBoard(a, new Point2(10, 5));
		Assert.Equal(new Point2(10, 5), moved.FindBoard(c)!.Outline[0]);
		Assert.Equal(new Point2(0, 0), moved.FindBoard(d)!.Outline[0]);

		// The triangle has only edges 0 to 2, so the bond on b's edge 3 (to a) is dropped, while
		// the bond on edge 1 (to c) is kept.
		var triangle = plan.ReshapeBoard(b, [new(0, 0), new(100, 0), new(50, 80)]);
		Assert.Equal([BoardBond.Between(new BoardEdge(b, 1), new BoardEdge(c, 3))], triangle.Bonds);
		// Removing the middle board drops both bonds.
		Assert.Empty(plan.RemoveBoard(b).Bonds);
	}
}
