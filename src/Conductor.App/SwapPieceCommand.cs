using System;
using System.Collections.Generic;
using Conductor.Model;

namespace Conductor.App;
/// <summary>
/// Replaces what one piece is - a straight with a set of points, or the mould it
/// is printed to - without this being a deletion followed by a placement.
///
/// A swap keeps the piece's identity, and the port map says which old port
/// becomes which new one.
/// </summary>
public sealed class SwapPieceCommand : IPlanCommand
{
    private readonly PieceId _id;
    private readonly string _definitionCode;
    private readonly Placement _at;
    private readonly bool _mirrored;
    private readonly IReadOnlyList<int> _portMap;

    /// <summary>Replace: new definition and placement,
    /// custom port map (e.g. dropping a turnout's third port).</summary>
    public SwapPieceCommand(PieceId id, string definitionCode, Placement at, bool mirrored,
        IReadOnlyList<int> portMap, string what)
    {
        // The port map is kept by reference, so later changes the caller makes to that list show
        // up when Apply runs.
        _id = id; _definitionCode = definitionCode; _at = at; _mirrored = mirrored; _portMap = portMap;
        Name = what;
    }

    public string Name { get; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        // A null plan throws before any swap is attempted.
        ArgumentNullException.ThrowIfNull(plan);

        // The piece id is passed unchanged, so the piece keeps its identity across the swap.
        return plan.Swap(_id, _definitionCode, _at, _mirrored, _portMap);
    }
}
