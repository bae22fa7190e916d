/*
 * Runs plan editing through a session on the sample passing-loop plan. Each family of plan
 * commands is applied, undone and redone. A new command after an undo forks the history and
 * reconfigures the railway. Each assistant offer yields either a command or a reasoned refusal,
 * the inspector reads out selections, and a saved layout reopens with its pieces, runtime state
 * and dismissals.
 */
namespace Conductor.Tests;

using Conductor.App;
using Conductor.Geometry;
using Conductor.Model;
using Conductor.Movement;

public sealed class LayoutTests
{
	private static readonly TrackLibrary Library = TrackLibrary.SetrackOO;
	/// <summary>
	/// P33 is the id that the drawn family's first new piece gets in the 32-piece loop.
	/// </summary>
	private static readonly PieceId P2 = new(2), P3 = new(3), P33 = new(33);

	private static PlanSession Loop() => new(Library, SampleLayouts.PassingLoop(Library).Plan);

	/// <summary>Each family of plan commands, each built on the plan as it stands, and what the plan shows after them.</summary>
	public static TheoryData<string> Families => ["pieces", "joints", "signals", "drawn", "boards", "heights"];

	/// <summary>
	/// Each step is a function of the plan as it stands when the step is applied, so later steps
	/// can find the signals, joints and boards that earlier steps made. Done checks the result. P2
	/// starts at x 168, so the 10 mm nudge gives 178, and turning about its own origin leaves that
	/// x in place. The two boards, 10 mm apart, leave exactly one bond for the last boards step to
	/// remove. Setting a piece's height sets both of its ports.
	/// </summary>
	private static (Func<LayoutPlan, IPlanCommand>[] Steps, Func<LayoutPlan, bool> Done) Family(string family) => family switch
	{
		"pieces" => ([
			p => new MovePiecesCommand([P2], new Point2(10, 0), "nudge"),
			p => new RotatePiecesCommand([P2], p.Find(P2)!.At.Origin, 0.1, "turn"),
			p => new RemovePiecesCommand([P3])],
			p => p.Find(P3) is null && p.Find(P2)!.At.HeadingRadians == 0.1 && p.Find(P2)!.At.Origin.X == 178),
		"joints" => ([
			p => new SeparateJointCommand(p.Joints.First(j => j.A.Piece == P3 || j.B.Piece == P3)),
			p => new InsulateJointCommand(p.Joints.First(j => j.A.Piece == P2 || j.B.Piece == P2), RailSide.Left)],
			p => p.Joints.Count(j => j.A.Piece == P3 || j.B.Piece == P3) == 1 && p.Insulations.Values.Single() == RailSide.Left),
		"signals" => ([
			p => new PlaceSignalCommand(new TrackPosition(P2, 0, 50, true), SignalKind.TwoAspect, "A"),
			p => new PlaceSignalCommand(new TrackPosition(P3, 0, 50, true), SignalKind.TwoAspect, "B"),
			p => new UpdateSignalCommand(p.Signals[0] with { Kind = SignalKind.Semaphore }, "semaphore"),
			p => new RemoveSignalCommand(p.Signals[1].Id, "B")],
			p => p.Signals is [{ Name: "A", Kind: SignalKind.Semaphore }]),
		"drawn" => ([
			p => new PlaceFlexCommand(FlexPath.Of(FlexSegment.Curving(300, 1 / 600.0)), new Placement(new Point2(0, -900), 0), false, null),
			p => new ReshapeFlexCommand(P33, FlexPath.Of(FlexSegment.Straight(250))),
			p => new PlaceSchematicCommand(SchematicSpec.Turnout(200), new Placement(new Point2(0, -1200), 0)),
			p => new RespecifySchematicCommand(new PieceId(34), SchematicSpec.Turnout(250))],
			p => p.Find(P33)?.Flex is { IsStraight: true } && p.Find(new PieceId(34))?.Schematic?.LengthMm == 250),
		"boards" => ([
			p => new PlaceBoardCommand("A", BoardShapes.Rectangle(new Point2(0, 0), 1200, 600)),
			p => new PlaceBoardCommand("B", BoardShapes.Rectangle(new Point2(1210, 0), 1200, 600)),
			p => new RenameBoardCommand(p.Boards[1].Id, "Station"),
			p => new UnbondBoardCommand(p.Bonds.Single())],
			p => p.Boards.Count == 2 && p.Boards[1].Name == "Station" && p.Bonds.IsEmpty),
		_ => ([p => new SetPieceHeightCommand(P2, 30)], p => p.HeightAt(new PortRef(P2, 0)) == 30 && p.HeightAt(new PortRef(P2, 1)) == 30),
	};

	/// <summary>
	/// Undoing every step must give back the very plan object the session opened with. Redoing
	/// every step must give back the very object the edits produced.
	/// </summary>
	[Theory, MemberData(nameof(Families))]
	public void EachFamilyOfPlanCommandsLandsOnTheHistoryAndIsUndoneAndRedone(string family)
	{
		using var session = Loop();
		var (steps, done) = Family(family);
		var open = session.Plan;
		foreach (var step in steps) session.Apply(step(session.Plan));
		var edited = session.Plan;

		Assert.True(done(edited));
		Assert.Equal(steps.Length, session.Depth);
		while (session.Undo()) { }
		Assert.Same(open, session.Plan);
		Assert.False(done(session.Plan));
		while (session.Redo()) { }
		Assert.Same(edited, session.Plan);
	}

	[Fact]
	public void ANewCommandAfterAnUndoForksTheHistoryAndTheRailwayGetsTheNewGraph()
	{
		using var session = Loop();
		session.Apply(new RemovePiecesCommand([P2]));
		session.Apply(new RemovePiecesCommand([P3]));
		session.Undo();
		// Applying a command after the undo drops the undone removal of P3 from the redo path.
		session.Apply(new SetPieceHeightCommand(P3, 10));

		Assert.False(session.Redo());
		// Sequence 2 belonged to the dropped removal and is not reused. So the new entry is
		// sequence 3 at depth 2, with 31 pieces.
		Assert.Equal([(0, 0L, 32), (1, 1L, 31), (2, 3L, 31)], session.History.Select(h => (h.Depth, h.Sequence, h.PieceCount)));
		Assert.Equal("Raise piece P3 to 10 mm", session.History[^1].Name);
		// The railway keeps its old graph until a kernel pass picks up the pending configuration.
		Assert.True(session.Railway.ConfigurePending);
		new Conductor.Runtime.KernelLoop(session.Railway, new()).RunFlatOut(1);
		Assert.Same(session.Graph, session.Railway.Graph);
		Assert.DoesNotContain(session.Graph.Edges, e => e.Spans.Any(s => s.Road.Piece == P2));
	}

	/// <summary>Two straights apart, a drawn straight run, a ten-straight line: the plans the offers are asked about.</summary>
	private static LayoutPlan Pieces()
	{
		// Pieces 1 and 2 are the straights, 3 is the curve and 4 is the 336 mm drawn straight;
		// these are the ids the offers below address.
		var builder = new PlanBuilder(Library);
		builder.Place(SampleLayouts.Straight, Placement.Default);
		builder.Place(SampleLayouts.Straight, new Placement(new Point2(700, 150), 0));
		builder.Place(SampleLayouts.Curve, new Placement(new Point2(0, 600), 0));
		return builder.Plan.AddFlex(FlexPath.Of(FlexSegment.Straight(336)), new Placement(new Point2(0, -600), 0)).Plan;
	}

	/// <summary>
	/// FitToLibrary fits 336 mm of flex as 2 catalogue pieces. BlockDivide splits 10 straights,
	/// 1680 mm in all, into 3 blocks, but cannot make 20 blocks from 9 joints.
	/// </summary>
	[Theory]
	[InlineData("EndJoin", "560 mm of flex", "the same end")]
	[InlineData("FitToLibrary", "2 pieces, no flex left over", "already a catalogue part")]
	[InlineData("StraightToPoints", "left hand - ST-241", "Pick a straight")]
	[InlineData("BlockDivide", "3 blocks along 1680 mm", "only 9 joints")]
	[InlineData("ShapeToTrack", "8 runs of flex", "too small")]
	[InlineData("Templates", "Fiddle yard, 3 roads: 20 pieces", "nothing in that template")]
	public void EachOfferGivesACommandOnGoodInputAndAReasonOnARefusedOne(string offer, string says, string refuses)
	{
		var plan = Pieces();
		// The block divider works on this ten-straight line, and its row swaps the line in as the
		// plan the session applies the command to.
		var line = SampleLayouts.Line(Library, 10).Plan;
		(IPlanCommand? Command, string Explanation) good, refused;
		(good, refused, plan) = offer switch
		{
			"EndJoin" => (Pair(EndJoin.Between(plan, Library, new(new(1), 1), new(new(2), 0))), Pair(EndJoin.Between(plan, Library, new(new(1), 1), new(new(1), 1))), plan),
			"FitToLibrary" => (Pair(FitToLibrary.Fit(plan, Library, new(4))), Pair(FitToLibrary.Fit(plan, Library, new(1))), plan),
			"StraightToPoints" => (Pair(StraightToPoints.Swap(plan, Library, new(1), PointsArrangement.FacingLeft)), Pair(StraightToPoints.Swap(plan, Library, new(3), PointsArrangement.FacingLeft)), plan),
			"BlockDivide" => (Pair(BlockDivide.Plan(line, Library, new(1), new(10), 3)), Pair(BlockDivide.Plan(line, Library, new(1), new(10), 20)), line),
			"ShapeToTrack" => (Pair(ShapeToTrack.Lay(TrackShape.Circle, new(0, 0), new(1500, 1500), Library)), Pair(ShapeToTrack.Lay(TrackShape.Circle, new(0, 0), new(100, 100), Library)), plan),
			_ => (Pair(Templates.Offer(plan, Library, Templates.Gallery[0], new(new(0, 2000), 0))), Pair(Templates.Offer(plan, Library, new((TemplateKind)99, 1, "None", ""), Placement.Default)), plan),
		};

		Assert.Contains(says, good.Explanation);
		Assert.Null(refused.Command);
		Assert.Contains(refuses, refused.Explanation);
		using var session = new PlanSession(Library, plan);
		// The good command must produce a new plan when applied to the plan it was offered for.
		Assert.NotSame(plan, session.Apply(good.Command!));
	}

	/// <summary>
	/// dynamic reads Command and Explanation off whichever result type each offer returns.
	/// </summary>
	private static (IPlanCommand?, string) Pair(dynamic offer) => (offer.Command, offer.Explanation);

	[Fact]
	public void TheInspectorReadsOutTheLayoutAPieceASignalAndAJoint()
	{
		var plan = SampleLayouts.PassingLoop(Library).Plan.AddSignal(new TrackPosition(P2, 0, 50, true), SignalKind.ThreeAspect, "Home").Plan;
		// Renders a readout as its title followed by label=value rows, with ! after a warning row,
		// all joined by semicolons.
		string Read(PlanSelection selection) => string.Join("; ", Inspector.Of(plan, Library, selection) is var v
			? v.Rows.Select(r => $"{r.Label}={r.Value}{(r.IsWarning ? "!" : "")}").Prepend(v.Title) : []);

		// An empty selection reads out the whole layout. A piece id, a signal id or a joint as the
		// third argument selects the other readouts.
		Assert.StartsWith("Layout; Pieces=32; Of which flex=0; Track=", Read(new([], [])));
		Assert.Contains("Open ends=0;", Read(new([], [])));
		Assert.StartsWith("ST-240 turnout; ", Read(new([new PieceId(1)], [])));
		Assert.Contains("3 aspect colour light", Read(new([], [plan.Signals[0].Id])));
		Assert.Contains("Insulated=None", Read(new([], [], plan.Joints.First())));
	}

	[Fact]
	public void SaveAndOpenBringBackTheLayoutWithItsPieceIdsAndTheSession()
	{
		using var session = Loop();
		session.Apply(new RemovePiecesCommand([P3]));
		session.Apply(new InsulateJointCommand(session.Plan.Joints.First(), RailSide.Both));
		session.Apply(new PlaceSignalCommand(new TrackPosition(P2, 0, 50, true), SignalKind.Shunt, "Dock"));
		session.Apply(new PlaceFlexCommand(FlexPath.Of(FlexSegment.Curving(300, 1 / 600.0)), new Placement(new Point2(0, -900), 0)));
		session.Apply(new PlaceBoardCommand("A", BoardShapes.Rectangle(new Point2(0, 0), 1200, 600)));
		session.Apply(new SetPieceHeightCommand(P2, 12));
		// A kernel pass applies the edited plan to the railway before the turnout, marker and
		// train are set on it.
		var kernel = new Conductor.Runtime.KernelLoop(session.Railway, new());
		kernel.RunFlatOut(1);
		session.Railway.SetTurnout(new PieceId(1), 1);
		session.Railway.AddMarker(new TrackPosition(new PieceId(4), 0, 80, true), armed: false);
		session.Railway.AddTrain(new TrackPosition(new PieceId(20), 0, 20, true));
		session.Dismissals = Conductor.Design.IssueDismissals.Empty.Dismiss("TOP-ISLAND:P33", "a test track");
		kernel.RunFlatOut(1);

		// A unique file name under the temp folder, deleted once the layout has been reopened.
		string path = Path.Combine(Path.GetTempPath(), $"conductor-{Guid.NewGuid():N}.layout");
		LayoutStore.Save(session, path);
		using var opened = LayoutStore.Open(path, Library, new RailwayOptions { TrainLengthMm = 600 });
		File.Delete(path);
		// The reopened railway also needs a kernel pass before its snapshot is compared.
		new Conductor.Runtime.KernelLoop(opened.Railway, new()).RunFlatOut(1);

		Assert.Equal(session.Plan.Pieces, opened.Plan.Pieces);
		// Both sides are sorted by their text, so only the set of joints is compared, not their
		// order.
		Assert.Equal(session.Plan.Joints.OrderBy(j => j.ToString()), opened.Plan.Joints.OrderBy(j => j.ToString()));
		Assert.Equal(session.Plan.Insulations, opened.Plan.Insulations);
		Assert.Equal(session.Plan.Signals, opened.Plan.Signals);
		Assert.Equal(session.Plan.Boards.Single().Outline.AsEnumerable(), opened.Plan.Boards.Single().Outline);
		Assert.Equal(12, opened.Plan.HeightAt(new PortRef(P2, 1)));
		var (was, now) = (session.Snapshot, opened.Snapshot);
		Assert.Equal((was.TrainCount, was.Trains[0].Where, was.Trains[0].BodyCount), (now.TrainCount, now.Trains[0].Where, now.Trains[0].BodyCount));
		Assert.Equal((1, false), (now.MarkerCount, now.Markers[0].Armed));
		// The turnout set to road 1 before saving reads back as selected road 1 after opening.
		Assert.Equal(1, opened.Railway.SelectedRoad(new PieceId(1)));
		Assert.Equal("a test track", opened.Dismissals.All.Single().Reason);
	}
}
