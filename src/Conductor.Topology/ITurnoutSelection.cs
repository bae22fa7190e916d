using Conductor.Model;

namespace Conductor.Topology;

/// <summary>
/// Reports which road of each turnout the traversal currently finds selected.
/// </summary>
public interface ITurnoutSelection
{
    /// <summary>Gets the selected road of the given turnout.</summary>
    /// <param name="turnout">The turnout.</param>
    /// <returns>The selected road.</returns>
    int SelectedRoad(PieceId turnout);
}

/// <summary>Reports that every turnout is set normal.</summary>
public sealed class AllNormal : ITurnoutSelection
{
    /// <summary>The shared, stateless instance.</summary>
    public static AllNormal Instance { get; } = new();

    /// <inheritdoc />
    public int SelectedRoad(PieceId turnout) => 0;
}
