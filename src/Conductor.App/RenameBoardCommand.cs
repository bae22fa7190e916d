using System.Collections.Immutable;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// Renames one board on the layout plan. A name changes no geometry, so nothing is snapped.
/// </summary>
public sealed class RenameBoardCommand : IPlanCommand
{
    private readonly BoardId id;
    private readonly string? name;

    public RenameBoardCommand(BoardId id, string? name)
    {
        this.id = id;
        this.name = name;
    }

    public string Name => "Rename the baseboard";

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The name is passed on as given, null included. Whether a null or blank name is allowed
        // is the plan's rule.
        return plan.RenameBoard(id, name);
    }
}
