namespace Conductor.Tests;

using Conductor.Geometry;
using Conductor.Model;

/// <summary>Lays pieces from the bundled library port to port, the way the sample layouts do.</summary>
internal static class Lay
{
	public static TrackLibrary Library => TrackLibrary.SetrackOO;

	public static PortPose Pose(LayoutPlan plan, PortRef port)
	{
		var piece = plan.Find(port.Piece)!;
		return PieceShapes.Ports(Library.DefinitionFor(piece)!, piece.At, piece.Mirrored)[port.Port];
	}

	public static PieceId Attach(ref LayoutPlan plan, PortRef to, string code, bool mirrored = false, int port = 0)
	{
		var (next, id) = plan.Add(code, PieceShapes.MateTo(Library[code], mirrored, port, Pose(plan, to)), mirrored);
		plan = next.Join(to, new PortRef(id, port));
		return id;
	}

	/// <summary>Lays <paramref name="count"/> pieces on from a port; the far port of the last.</summary>
	public static PortRef Run(ref LayoutPlan plan, PortRef from, string code, int count)
	{
		for (var i = 0; i < count; i++) from = new PortRef(Attach(ref plan, from, code), 1);
		return from;
	}

	/// <summary>Sixteen curves; closed onto the first unless <paramref name="closed"/> is false.</summary>
	public static LayoutPlan Ring(int curves = 16, bool closed = true)
	{
		var (plan, first) = LayoutPlan.Empty.Add("ST-225", Placement.Default);
		var end = Run(ref plan, new PortRef(first, 1), "ST-225", curves - 1);
		return closed ? plan.Join(end, new PortRef(first, 0)) : plan;
	}
}

public sealed class GeometryTests
{
	[Fact]
	public void SixteenCurvesCloseARing()
	{
		var plan = Lay.Ring(closed: false);

		var gap = Lay.Pose(plan, new PortRef(new PieceId(16), 1)).Position.DistanceTo(Lay.Pose(plan, new PortRef(new PieceId(1), 0)).Position);
		Assert.True(gap < 0.01, $"gap {gap}");
		plan = plan.Join(new PortRef(new PieceId(16), 1), new PortRef(new PieceId(1), 0));
		Assert.Empty(JointStrain.Report(plan, Lay.Library));
		Assert.Equal(16, JointStrain.MeasureAll(plan, Lay.Library).Count());
	}

	[Fact]
	public void FlexFitsBetweenTwoPosesOrSaysWhyNot()
	{
		var fit = FlexFit.Explain(Point2.Origin, 0, new Point2(400, 100), 0);
		var (end, heading) = fit.Path!.EndPose();
		Assert.True(end.DistanceTo(new Point2(400, 100)) < 0.5 && Math.Abs(heading) < 1e-3, $"{end} {heading}");
		Assert.False(fit.Path!.IsStraight);

		Assert.True(FlexFit.Between(Point2.Origin, 0, new Point2(300, 0), 0)!.IsStraight);

		var refused = FlexFit.Explain(Point2.Origin, 0, new Point2(-100, 0), 0);
		Assert.Null(refused.Path);
		Assert.NotEmpty(refused.Explanation);
	}

	[Fact]
	public void ADraggedPieceSnapsOnlyToAFreePortWithinReach()
	{
		var (plan, straight) = LayoutPlan.Empty.Add("ST-200", Placement.Default);
		var curve = Lay.Library["ST-225"];

		var near = Snapper.Choose(plan, Lay.Library, curve, false, new Point2(175, 5), 20, 0);
		Assert.Equal(new PortRef(straight, 1), near.JoinTo);
		var port = PieceShapes.Ports(curve, near.At, false)[0];
		Assert.True(port.Position.DistanceTo(new Point2(168, 0)) < 1e-9);
		Assert.Equal(Math.PI, Placement.Normalise(port.OutwardHeadingRadians), 9);

		plan = Lay.Ring(16, closed: true);
		Assert.False(Snapper.Choose(plan, Lay.Library, curve, false, new Point2(0, 0), 20, 0).IsSnapped);
		Assert.False(Snapper.Choose(LayoutPlan.Empty.Add("ST-200", Placement.Default).Plan, Lay.Library, curve, false, new Point2(400, 0), 20, 0).IsSnapped);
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
		var (crossed, over) = plan.Add("ST-200", new Placement(new Point2(84, -84), Math.PI / 2));
		plan = crossed.SetHeight(new PortRef(over, 0), heightMm).SetHeight(new PortRef(over, 1), heightMm);

		var crossing = Levels.Clearances(plan, Lay.Library).SingleOrDefault();

		Assert.Equal(clearanceMm, crossing == default ? null : crossing.ClearanceMm);
		if (clearanceMm is null) return;
		Assert.True(crossing.Where.DistanceTo(new Point2(84, 0)) < 1e-9);
		Assert.Equal((over, under), (crossing.Over, crossing.Under));
		Assert.Equal(0, Levels.GradientOf(plan, Lay.Library, over).PerMille);
	}

	[Fact]
	public void LoopSolverRefusesWhenBothEndsAreOneRun()
	{
		var solution = LoopSolver.Solve(Lay.Ring(15, closed: false), Lay.Library);

		Assert.Null(solution.Move);
		Assert.Empty(solution.Moved);
		Assert.Contains("The angle is the real problem", solution.Explanation);
	}
}
