/*
 * Checks layout geometry on the track library. It covers a ring of curves closing, fitting flex
 * between two poses, and snapping a dragged piece to a free port. It also covers grading joint
 * strain, finding clearances where track crosses track, and the loop solver refusing a single run.
 */
namespace Conductor.Tests;

using Conductor.App;
using Conductor.Geometry;
using Conductor.Model;

public sealed class GeometryTests
{
	private static readonly TrackLibrary Library = TrackLibrary.SetrackOO;

	[Fact]
	public void SixteenCurvesCloseARing()
	{
		var circle = SampleLayouts.Circle(Library);

		Assert.True(circle.ClosureStrainMm < 0.01, $"gap {circle.ClosureStrainMm}");
		Assert.Empty(JointStrain.Report(circle.Plan, Library));
		Assert.Equal(16, JointStrain.MeasureAll(circle.Plan, Library).Count());
	}

	[Fact]
	public void FlexFitsBetweenTwoPosesOrSaysWhyNot()
	{
		// The heading is the same but the target sits 100 mm to the side, so the fit has to bend
		// rather than run straight.
		var fit = FlexFit.Explain(Point2.Origin, 0, new Point2(400, 100), 0);
		var (end, heading) = fit.Path!.EndPose();
		Assert.True(end.DistanceTo(new Point2(400, 100)) < 0.5 && Math.Abs(heading) < 1e-3, $"{end} {heading}");
		Assert.False(fit.Path!.IsStraight);

		Assert.True(FlexFit.Between(Point2.Origin, 0, new Point2(300, 0), 0)!.IsStraight);

		// A target behind the start cannot be reached, so the fit returns an explanation instead
		// of a path.
		var refused = FlexFit.Explain(Point2.Origin, 0, new Point2(-100, 0), 0);
		Assert.Null(refused.Path);
		Assert.NotEmpty(refused.Explanation);
	}

	[Fact]
	public void ADraggedPieceSnapsOnlyToAFreePortWithinReach()
	{
		var (plan, straight) = LayoutPlan.Empty.Add("ST-200", Placement.Default);
		var curve = Library["ST-225"];

		// (175, 5) is within 20 mm of the straight's free port 1 at (168, 0). The curve's port 0
		// lands on that point, facing back along the straight.
		var near = Snapper.Choose(plan, Library, curve, false, new Point2(175, 5), 20, 0);
		Assert.Equal(new PortRef(straight, 1), near.JoinTo);
		var port = PieceShapes.Ports(curve, near.At, false)[0];
		Assert.True(port.Position.DistanceTo(new Point2(168, 0)) < 1e-9);
		Assert.Equal(Math.PI, Placement.Normalise(port.OutwardHeadingRadians), 9);

		plan = SampleLayouts.Circle(Library).Plan;
		// A closed ring has no free port, and (400, 0) is more than 20 mm from the straight's end,
		// so neither drag snaps.
		Assert.False(Snapper.Choose(plan, Library, curve, false, new Point2(0, 0), 20, 0).IsSnapped);
		Assert.False(Snapper.Choose(LayoutPlan.Empty.Add("ST-200", Placement.Default).Plan, Library, curve, false, new Point2(400, 0), 20, 0).IsSnapped);
	}

	[Theory]
	[InlineData(0.1, 0.2, StrainLevel.None)]
	[InlineData(1.9, 0.1, StrainLevel.Minor)]
	[InlineData(0.1, 1.6, StrainLevel.Major)]
	public void StrainIsClassifiedByGapAndAngle(double gapMm, double angleDegrees, StrainLevel level)
	{
		Assert.Equal(level, JointStrain.Classify(gapMm, angleDegrees));
	}

	[Theory]
	[InlineData(30, 30.0)]
	[InlineData(80, null)]
	public void TrackCrossingTrackTooCloseIsAClearance(double heightMm, double? clearanceMm)
	{
		var (plan, under) = LayoutPlan.Empty.Add("ST-200", Placement.Default);
		// Turned a quarter turn and placed at (84, -84), the second straight crosses the first at
		// (84, 0).
		var (crossed, over) = plan.Add("ST-200", new Placement(new Point2(84, -84), Math.PI / 2));
		plan = crossed.SetHeight(new PortRef(over, 0), heightMm).SetHeight(new PortRef(over, 1), heightMm);

		var crossing = Levels.Clearances(plan, Library).SingleOrDefault();

		Assert.Equal(clearanceMm, crossing == default ? null : crossing.ClearanceMm);
		if (clearanceMm is null) return;
		Assert.True(crossing.Where.DistanceTo(new Point2(84, 0)) < 1e-9);
		Assert.Equal((over, under), (crossing.Over, crossing.Under));
		// Both ends of the upper piece are at the same height, so its gradient is zero.
		Assert.Equal(0, Levels.GradientOf(plan, Library, over).PerMille);
	}

	[Fact]
	public void LoopSolverRefusesWhenBothEndsAreOneRun()
	{
		var builder = new PlanBuilder(Library);
		// One curve followed by a run of 14 more makes a single continuous run of 15, and the
		// solver refuses to move it.
		builder.Run(new PortRef(builder.Place(SampleLayouts.Curve, Placement.Default), 1), SampleLayouts.Curve, 14);

		var solution = LoopSolver.Solve(builder.Plan, Library);

		Assert.Null(solution.Move);
		Assert.Empty(solution.Moved);
		Assert.Contains("The angle is the real problem", solution.Explanation);
	}
}
