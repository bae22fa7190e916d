using System.Collections.Immutable;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// Takes one board off the layout plan. What goes with it is for <see cref="LayoutPlan.RemoveBoard(BoardId)"/>
/// to rule. The label the caller gives is carried in the command's name.
/// </summary>
public sealed class RemoveBoardCommand : IPlanCommand
{
    private readonly BoardId id;

    public RemoveBoardCommand(BoardId id, string label)
    {
        this.id = id;
        // Concatenating a null label gives "Remove " rather than throwing.
        Name = "Remove " + label;
    }

    public string Name { get; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Any bonds or other things that go with the board are left to the plan.
        return plan.RemoveBoard(id);
    }
}
