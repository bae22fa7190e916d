using System.Collections.Immutable;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// Parts two boards that are bonded edge to edge on the layout plan, leaving both boards where they are.
/// </summary>
public sealed class UnbondBoardCommand : IPlanCommand
{
    private readonly BoardBond bond;

    public UnbondBoardCommand(BoardBond bond)
    {
        this.bond = bond;
    }

    public string Name => "Unstick the baseboards";

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The bond captured at construction is handed to the plan, and no board is moved.
        return plan.Unbond(bond);
    }
}
