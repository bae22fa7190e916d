// Layout editing without a window: a plan session on the passing loop, a few plan commands,
// undo and redo, the inspector and the design review, then a save and an open.
using Conductor.App;
using Conductor.Design;
using Conductor.Geometry;
using Conductor.Model;
using Conductor.Topology;

var library = TrackLibrary.SetrackOO;
using var session = new PlanSession(library, SampleLayouts.PassingLoop(library).Plan);
Console.WriteLine($"Opened the passing loop: {session.Plan.Count} pieces, {session.Graph.Edges.Length} edges");

// place a straight off to one side, and join a second one to its far end
var away = new Placement(new Point2(0, -800), 0);
session.Apply(new PlacePieceCommand(SampleLayouts.Straight, away, false, null, 0));
var first = session.Plan.Pieces[^1].Id;
var end = new PortRef(first, 1);
var pose = PieceShapes.Ports(library.Find(SampleLayouts.Straight)!, away, false)[1];
session.Apply(new PlacePieceCommand(SampleLayouts.Straight, PieceShapes.MateTo(library.Find(SampleLayouts.Straight)!, false, 0, pose), false, end, 0));

// insulate that joint, put a signal on the first straight, lay a template further off
var joint = session.Plan.Joints.Single(j => j.A == end || j.B == end);
session.Apply(new InsulateJointCommand(joint, RailSide.Both));
session.Apply(new PlaceSignalCommand(new TrackPosition(first, 0, 100, true), SignalKind.ThreeAspect, "Home 1"));
var offer = Templates.Offer(session.Plan, library, Templates.Gallery[0], new Placement(new Point2(0, -1600), 0));
Console.WriteLine(offer.Explanation);
if (offer.Command is { } lay) session.Apply(lay);

session.Undo();
session.Undo();
session.Redo();
foreach (var step in session.History)
    Console.WriteLine($"  {(step.Depth <= session.Depth ? ' ' : '~')} {step.Depth} #{step.Sequence} {step.Name} ({step.PieceCount} pieces)");

var view = Inspector.Of(session.Plan, library, new PlanSelection([first], []));
Console.WriteLine(view.Title);
foreach (var row in view.Rows) Console.WriteLine($"  {row.Label,-16} {row.Value}{(row.IsWarning ? "  (!)" : "")}");

var review = DesignReview.Review(session.Plan, library, session.Graph, BlockMap.Build(session.Plan, session.Graph), session.Dismissals);
Console.WriteLine($"Design review: {review}");
foreach (var issue in review.Active) Console.WriteLine($"  {issue.Code} {issue.Message}");

string path = Path.Combine(Path.GetTempPath(), "layout-editing-example.layout");
LayoutStore.Save(session, path);
using var reopened = LayoutStore.Open(path, library);
Console.WriteLine($"Saved to {path} and opened again: {reopened.Plan.Count} pieces, {reopened.Plan.Joints.Count} joints, {reopened.Plan.Signals.Count} signals");
