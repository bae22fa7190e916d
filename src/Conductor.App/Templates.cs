using System.Globalization;
using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// What an in-app template is. Each one is laid the way the rest of this console lays an edit - one
/// <see cref="LayTemplateCommand"/>, undone and redone as a whole - rather than a second way of writing track.
/// </summary>
public enum TemplateKind
{
    /// <summary>A parallel bank of stub roads off a ladder of facing turnouts - how a fiddle yard is laid out.</summary>
    FiddleYard,
    /// <summary>A passing loop: two turnouts off one line and back onto it again, with a road between them.</summary>
    PassingLoop,
    /// <summary>A crossover: two turnouts taking a train from one line across to the other.</summary>
    Crossover,
    /// <summary>A ladder off the main line opening into several platform roads (a throat - how a station is laid out).</summary>
    StationThroat,
    /// <summary>Several parallel roads ending at buffer stops, fed the way a <see cref="StationThroat"/> is fed.</summary>
    Terminus,
}

/// <summary>
/// One template worth offering: <see cref="TemplateKind" /> says which shape and <see cref="Roads" /> how many,
/// <see cref="Title" /> and <see cref="Teaches" /> are what the Lay menu shows, and <see cref="Id" /> is for a caller
/// that wants to name one rather than describe it.
/// </summary>
public readonly record struct LayoutTemplate(TemplateKind Kind, int Roads, string Title, string Teaches)
{
    /// <summary>A stable word for this template, for a caller that names one rather than describes it.</summary>
    public string Id => string.Create(CultureInfo.InvariantCulture, $"template.{Kind}.{Roads}");
}

/// <summary>
/// What `Templates.Offer` laid down at one placement. <see cref="Command" /> is null where the template would not fit
/// there, and <see cref="Explanation" /> says why.
/// </summary>
public readonly record struct TemplateOffer(IPlanCommand? Command, int Pieces, string Explanation)
{
    /// <summary>True where a template actually laid something - the only thing the menu offers a Lay for.</summary>
    public bool Possible => Command is not null;
}

/// <summary>
/// Lays a layout template onto a plan, whole, so it is one undo step like any other edit. It only carries the
/// finished plan a caller can keep or throw away.
/// </summary>
public sealed class LayTemplateCommand : IPlanCommand
{
    /// <summary>
    /// Built once at offer time. Every Apply hands back this same plan.
    /// </summary>
    private LayoutPlan _built;

    public LayTemplateCommand(LayoutPlan built, string what)
    {
        _built = built;
        Name = what;
    }

    public string Name { get; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The incoming plan is ignored. The result is only right when this is applied to the same
        // plan Offer built from, or an undo step would discard edits made since.
        return _built;
    }
}

/// <summary>
/// <see cref="Templates.Gallery" /> is the catalog's common set; <see cref="Templates.Offer" /> turns one into the
/// command that actually lays it onto a plan, at a placement the caller names.
/// </summary>
public static class Templates
{
    /// <summary>The number of straights run along each road of a fiddle yard and each platform road of a station throat.</summary>
    public const int RoadStraights = 6;

    /// <summary>The number of straights run along each platform road of a terminus.</summary>
    public const int TerminusStraights = 3;

    /// <summary>The number of straights run along the last road of a station throat.</summary>
    public const int ThroughStraights = 10;

    /// <summary>
    /// What <paramref name="template" /> would lay onto <paramref name="plan" /> at <paramref name="at" />, built with
    /// <c>PlanBuilder</c>. A template that does not fit is offered with no command and the reason it failed.
    /// </summary>
    public static TemplateOffer Offer(LayoutPlan plan, TrackLibrary library, LayoutTemplate template, Placement at)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        // Taken before building so that pieces counts only what the template added.
        var before = plan.Count;
        LayoutPlan built;
        try
        {
            // An unknown kind returns the plan untouched. That gives zero pieces and the "nothing
            // to lay" offer below.
            built = template.Kind switch
            {
                TemplateKind.FiddleYard => FiddleYard(library, plan, at, template.Roads),
                TemplateKind.PassingLoop => PassingLoop(library, plan, at),
                TemplateKind.Crossover => Crossover(library, plan, at),
                TemplateKind.StationThroat => Throat(library, plan, at, template.Roads, buffered: false),
                TemplateKind.Terminus => Throat(library, plan, at, template.Roads, buffered: true),
                _ => plan,
            };
        }
        catch (InvalidOperationException e)
        {
            // Only InvalidOperationException becomes a refused offer, and its message is what the
            // menu shows. Any other exception propagates.
            return new TemplateOffer(null, 0, e.Message);
        }

        var pieces = built.Count - before;
        if (pieces <= 0)
        {
            return new TemplateOffer(null, 0, "There is nothing in that template to lay.");
        }

        // The title is lowercased into the undo name, so "Passing loop" becomes "Lay a passing
        // loop".
        return new TemplateOffer(new LayTemplateCommand(built, $"Lay a {template.Title.ToLowerInvariant()}"), pieces, string.Create(
            CultureInfo.InvariantCulture,
            $"{template.Title}: {pieces} pieces, ordinary track from the moment it lands."));
    }

    /// <summary>
    /// Road 1 runs straight out of <paramref name="at" />; every later road is one turnout further along the ladder,
    /// alternating the turnout kind from road to road, and each road runs <see cref="RoadStraights" /> straights.
    /// </summary>
    private static LayoutPlan FiddleYard(TrackLibrary library, LayoutPlan into, Placement at, int roads)
    {
        var builder = new PlanBuilder(library, into);
        // Roads outside 2..8 are clamped, so 1 lays 2 roads and 12 lays 8. count roads need count
        // - 1 turnouts: 4 roads are laid off 3 turnouts.
        var count = Math.Clamp(roads, 2, 8);

        var first = builder.Place("ST-240", at, mirrored: false);
        // Port 1 carries the ladder on, and port 2 starts the road off this turnout.
        var road = new PortRef(first, 1);
        builder.Run(new PortRef(first, 2), "ST-200", RoadStraights, mirrored: false);
        for (var i = 2; i < count; i++)
        {
            // i starts at 2, so the second turnout is ST-241 and the third is ST-240. The kinds
            // alternate from the first, which is ST-240.
            var toward = i % 2 == 0 ? "ST-241" : "ST-240";
            // The literal 0 is the port of the new turnout that meets the ladder.
            var next = builder.Attach(road, toward, mirrored: false, 0);
            builder.Run(new PortRef(next, 2), "ST-200", RoadStraights, mirrored: false);
            road = new PortRef(next, 1);
        }

        // The last road runs straight off the ladder's end, so it needs no turnout of its own.
        builder.Run(road, "ST-200", RoadStraights, mirrored: false);
        return builder.Plan;
    }

    /// <summary>
    /// A main line with a turnout off onto the loop and back onto the same line - the loop is where the other
    /// train waits. The loop's own road between its two pieces is two straights long.
    /// </summary>
    private static LayoutPlan PassingLoop(TrackLibrary library, LayoutPlan into, Placement at)
    {
        var builder = new PlanBuilder(library, into);

        var heading = builder.Place("ST-240", at, mirrored: false);
        // The main line runs four straights from port 1 to the exit turnout. Port 2 leads onto the
        // loop side.
        var forward = builder.Run(new PortRef(heading, 1), "ST-200", 4, mirrored: false);
        var exit = builder.Attach(forward, "ST-240", mirrored: true, usingPort: 1);

        var second = builder.Attach(new PortRef(heading, 2), "ST-225", mirrored: true, usingPort: 0);
        var loop = builder.Run(new PortRef(second, 1), "ST-200", 2, mirrored: false);
        var back = builder.Attach(loop, "ST-225", mirrored: true, usingPort: 0);

        // This closes the loop onto the exit turnout's port 2. Without it the loop road would end
        // open.
        builder.Join(new PortRef(back, 1), new PortRef(exit, 2));
        return builder.Plan;
    }

    /// <summary>
    /// Two turnouts back to back, each with two straights run off it: a train running either way can be switched
    /// across to the other line.
    /// </summary>
    private static LayoutPlan Crossover(TrackLibrary library, LayoutPlan into, Placement at)
    {
        var builder = new PlanBuilder(library, into);

        var first = builder.Place("ST-240", at, mirrored: false);
        // The second turnout is mirrored and meets the first port 2 to port 2. This is what
        // carries a train across from one line to the other.
        var second = builder.Attach(new PortRef(first, 2), "ST-240", mirrored: true, usingPort: 2);
        builder.Run(new PortRef(first, 1), "ST-200", 2, mirrored: false);
        builder.Run(new PortRef(second, 1), "ST-200", 2, mirrored: false);

        return builder.Plan;
    }

    /// <summary>
    /// A ladder off <paramref name="into" />'s main line: <paramref name="platforms" /> parallel roads stepping off it
    /// one turnout at a time. A terminus (<paramref name="buffered" /> true) runs <see cref="TerminusStraights" />
    /// straights per road; a throat runs <see cref="RoadStraights" /> and <see cref="ThroughStraights" /> on its last road.
    /// </summary>
    private static LayoutPlan Throat(TrackLibrary library, LayoutPlan into, Placement at, int platforms, bool buffered)
    {
        var builder = new PlanBuilder(library, into);
        // Platforms are clamped to 2..6. A 3-platform throat or terminus lays 2 turnouts.
        var count = Math.Clamp(platforms, 2, 6);
        var step = buffered ? TerminusStraights : RoadStraights;

        var first = builder.Place("ST-241", at, mirrored: false);
        var platform = new PortRef(first, 1);
        builder.Run(new PortRef(first, 2), "ST-200", step, mirrored: false);

        for (var i = 2; i < count; i++)
        {
            var next = builder.Attach(platform, "ST-241", mirrored: false, 0);
            builder.Run(new PortRef(next, 2), "ST-200", step, mirrored: false);
            platform = new PortRef(next, 1);
        }

        // The last road is the through road: ThroughStraights (10) for a throat. A terminus gives
        // every road the same 3.
        builder.Run(platform, "ST-200", buffered ? step : ThroughStraights, mirrored: false);
        return builder.Plan;
    }

    /// <summary>
    /// The shapes the console offers out of the box.
    /// </summary>
    public static IReadOnlyList<LayoutTemplate> Gallery { get; } =
    [
        new(TemplateKind.FiddleYard, 3, "Fiddle yard, 3 roads", "Three parallel roads off a ladder of turnouts, long enough for a short train each."),
        new(TemplateKind.FiddleYard, 4, "Fiddle yard, 4 roads", "Four parallel roads off a ladder of turnouts - the commonest size on a home layout."),
        new(TemplateKind.FiddleYard, 5, "Fiddle yard, 5 roads", "Five parallel roads off a ladder of turnouts."),
        new(TemplateKind.FiddleYard, 6, "Fiddle yard, 6 roads", "Six parallel roads off a ladder of turnouts, for a layout with plenty of stock."),
        new(TemplateKind.PassingLoop, 2, "Passing loop", "Two turnouts and a loop road beside the main line, so two trains can pass."),
        new(TemplateKind.Crossover, 2, "Crossover", "Two turnouts back to back, taking a train from one line across to the other."),
        new(TemplateKind.StationThroat, 3, "Station throat, 3 platforms", "A ladder off the main line opening into three platform roads."),
        new(TemplateKind.Terminus, 3, "Terminus, 3 platforms", "Three platform roads ending at the buffers, fed by a throat off one line."),
    ];
}
