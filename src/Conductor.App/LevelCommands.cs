using System.Globalization;
using System.Collections.Immutable;
using Conductor.Model;
using Conductor.Geometry;

namespace Conductor.App;

/// <summary>
/// Plan editor commands for design work that is too awkward to place by hand: levelling a
/// whole join set flat, and turning a run of track into a uniform grade.
/// </summary>
public static class LevelCommands
{
    /// <summary>
    /// The levelling as a command, or <c>null</c> when the climb is not possible. One command
    /// rather than one per port, so undo puts the whole climb back in a single step (S2 REQ-025).
    /// </summary>
    public static IPlanCommand? AsCommand(this ClimbPlan climb)
    {
        // An impossible climb gives null rather than an empty command.
        if (!climb.Possible)
        {
            return null;
        }

        // The name assumes two heights per piece: ten heights read "Grade 5 pieces", and an odd
        // count rounds down.
        return new SetHeightsCommand(climb.Heights, string.Create(CultureInfo.InvariantCulture, $"Grade {climb.Heights.Length / 2} pieces"));
    }
}

/// <summary>
/// Sets a join's height. The two ends of a join are the same geometric point (a leaf is only
/// in its parent's frame, so its two ports are handled as one by its owner), so both ends get
/// the one height.
/// </summary>
public sealed class SetHeightCommand : IPlanCommand
{
    private readonly Joint _joint;
    private readonly double _heightMm;

    public SetHeightCommand(Joint joint, double heightMm)
    {
        _joint = joint;
        _heightMm = heightMm;
    }

    public string Name => string.Create(CultureInfo.InvariantCulture, $"Set {_joint} to {_heightMm:0.#} mm");

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Both ends get the same height, so the two sides of the join cannot disagree.
        return plan.SetHeight(_joint.A, _heightMm).SetHeight(_joint.B, _heightMm);
    }
}

/// <summary>
/// Raises a whole piece to one height, both ends: the mass command the operator reaches for
/// when a stretch of flyover is wrong (REQ-025). Applied per layout it is the chiclet lift.
/// </summary>
public sealed class SetPieceHeightCommand : IPlanCommand
{
    private readonly PieceId _id;
    private readonly double _heightMm;

    public SetPieceHeightCommand(PieceId id, double heightMm)
    {
        _id = id;
        _heightMm = heightMm;
    }

    public string Name => string.Create(
        CultureInfo.InvariantCulture,
        $"Raise piece {_id} to {_heightMm:0.#} mm");

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Only ports 0 and 1 are set; any other port on the piece keeps its height.
        return plan.SetHeight(new PortRef(_id, 0), _heightMm).SetHeight(new PortRef(_id, 1), _heightMm);
    }
}

/// <summary>
/// Sets any set of port heights as one undoable step: grading a run of track to a uniform
/// slope, or flattening a join set that has drifted.
/// </summary>
public sealed class SetHeightsCommand : IPlanCommand
{
    private readonly ImmutableArray<(PortRef Port, double HeightMm)> _heights;

    public SetHeightsCommand(ImmutableArray<(PortRef Port, double HeightMm)> heights, string what)
    {
        // Stored as given; the ImmutableArray cannot change after construction.
        _heights = heights;
        Name = what;
    }

    public string Name { get; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var result = plan;
        // Heights apply in array order, so a port listed twice ends with its last height.
        foreach (var (port, height) in _heights)
        {
            result = result.SetHeight(port, height);
        }

        return result;
    }
}
