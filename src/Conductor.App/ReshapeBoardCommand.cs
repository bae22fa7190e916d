using System.Collections.Immutable;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// Gives one board a new outline. How the vertices are worked out is the caller's business; this command only
/// carries the answer through the plan.
/// </summary>
public sealed class ReshapeBoardCommand : IPlanCommand
{
    private readonly BoardId id;
    private readonly ImmutableArray<Point2> outline;

    /// <summary>
    /// <paramref name="what"/> is what the command is called; a blank one falls back on "Reshape the baseboard".
    /// </summary>
    public ReshapeBoardCommand(BoardId id, ImmutableArray<Point2> outline, string what)
    {
        this.id = id;
        this.outline = outline;
        // A name of only whitespace counts as blank here.
        Name = string.IsNullOrWhiteSpace(what) ? "Reshape the baseboard" : what;
    }

    public string Name { get; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Unlike placing or moving, nothing is snapped or bonded here. The outline goes to the
        // plan just as the caller worked it out.
        return plan.ReshapeBoard(id, outline);
    }
}
