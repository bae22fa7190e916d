using System.Collections.Immutable;
using Conductor.Model;
using Conductor.Geometry;

namespace Conductor.App;

/// <summary>
/// Lays a new baseboard down on the layout plan. The outline is snapped against every board already on the plan.
/// When it sticks to one, the new board is bonded to the edge it met.
/// </summary>
public sealed class PlaceBoardCommand : IPlanCommand
{
    private readonly string? name;
    private readonly ImmutableArray<Point2> outline;
    private readonly double toleranceMm;

    /// <summary>The outline the board was laid with, after any snap.</summary>
    public ImmutableArray<Point2> Settled { get; private set; }

    /// <summary>The edge it stuck to, if it did.</summary>
    public BoardSnapResult? Stuck { get; private set; }

    /// <param name="name">The name the board is placed under.</param>
    /// <param name="outline">The board as the pointer has it.</param>
    /// <param name="toleranceMm">How near is near enough to join.</param>
    public PlaceBoardCommand(string name, ImmutableArray<Point2> outline, double toleranceMm = 25.0)
    {
        this.name = name;
        this.outline = outline;
        this.toleranceMm = toleranceMm;
        Name = string.IsNullOrWhiteSpace(this.name) ? "Lay a baseboard" : $"Lay {this.name}";
    }

    public string Name { get; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // A degenerate outline is a rectangle that was dragged to nothing; the plan is left as it was.
        if (outline.Length < 3)
        {
            Settled = outline;
            // Fewer than three points add no board, and the plan returned is the same instance.
            return plan;
        }

        // Every board already on the plan counts as fixed ground, because the new board has no
        // bonds yet.
        var edges = plan.Boards
            .Select(b => (b.Id, b.Outline))
            .ToList();

        BoardSnapResult? attempt =
            BoardSnap.Offer(outline, edges, toleranceMm);

        // The snap's delta shifts every vertex alike. A delta of (3, -2) takes the vertex (0, 0)
        // to (3, -2).
        ImmutableArray<Point2> settled = attempt is { } snap
            ? outline.Select(p => p.Plus(snap.Delta)).ToImmutableArray()
            : outline;

        // Both are recorded before the board is added, so they describe this application even when
        // nothing stuck.
        Settled = settled;
        Stuck = attempt;

        (LayoutPlan next, BoardId id) = plan.AddBoard(name ?? string.Empty, settled);

        // The bond is recorded only when the snap joined the new board to another.
        return attempt is { } joined
            ? next.Bond(new BoardEdge(id, joined.MovingEdge), joined.FixedEdge)
            : next;
    }
}
