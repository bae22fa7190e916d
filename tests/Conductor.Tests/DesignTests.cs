/*
 * Builds one layout with several faults on purpose and runs the design review over its topology
 * and block map. It checks which issue codes come back and at what severity. It then runs the
 * review again with one issue dismissed, to see that issue move from the active list to the
 * dismissed one.
 */
namespace Conductor.Tests;

using Conductor.App;
using Conductor.Design;
using Conductor.Geometry;
using Conductor.Model;
using Conductor.Topology;

public sealed class DesignTests
{
	private static readonly TrackLibrary Library = TrackLibrary.SetrackOO;

	[Fact]
	public void ReviewReportsTheFaultsOfALayoutAndSetsDismissedOnesAside()
	{
		// A reverse loop off a turnout, a flex curve tighter than the minimum off its toe, and a steep climb.
		var (plan, turnout) = TopologyTests.ReverseLoop();
		// A curvature of 1/300 per millimetre is a 300 mm radius, which the radius issue's message
		// quotes back.
		var tight = FlexPath.Of(FlexSegment.Curving(200, 1 / 300.0));
		// Poses the flex so its port 0 mates with the turnout's port 0, which the join below then
		// connects.
		var at = PieceShapes.MateTo(FlexPieces.Definition(tight), false, 0, new PlanBuilder(Library, plan).PoseOf(new PortRef(turnout, 0)));
		var (withFlex, flex) = plan.AddFlex(tight, at);
		// Raising only port 1 of piece 2 to 20 mm makes a climb, and the review reports it as a
		// gradient on both piece 2 and piece 3.
		plan = withFlex.Join(new PortRef(turnout, 0), new PortRef(flex, 0)).SetHeight(new PortRef(new PieceId(2), 1), 20);

		var graph = TopologyBuilder.Build(plan, Library);
		var issues = DesignReview.Run(plan, Library, graph, BlockMap.Build(plan, graph));

		// Errors sort ahead of the other issues, so the first issue in the list is an error.
		Assert.Equal(IssueSeverity.Error, issues[0].Severity);
		Assert.Equal(IssueSeverity.Error, issues.Single(i => i.Code == "ELE-REVERSE").Severity);
		Assert.Equal(new PortRef(flex, 1).ToString(), issues.Single(i => i.Code == "TOP-OPENEND").Key);
		var radius = issues.Single(i => i.Code == "GEO-RADIUS");
		Assert.Equal(flex, radius.Piece);
		Assert.Contains("300 mm radius", radius.Message);
		Assert.Equal([new PieceId(2), new PieceId(3)], issues.Where(i => i.Code == "GEO-GRADIENT").Select(i => i.Piece));
		Assert.Contains(issues, i => i.Code == "ELE-NOSECTIONS");

		var result = DesignReview.Review(plan, Library, graph, BlockMap.Build(plan, graph),
			IssueDismissals.Empty.Dismiss(radius, "test track"));
		Assert.Equal(radius, Assert.Single(result.Dismissed));
		Assert.DoesNotContain(radius, result.Active);
		Assert.Equal(issues.Length - 1, result.ActiveCount);
	}
}
