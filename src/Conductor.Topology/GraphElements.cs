using System.Collections.Immutable;
using System.Globalization;

using Conductor.Model;

namespace Conductor.Topology;

/// <summary>
/// Identity for a spatial node. Use one allocated by the enclosing graph/build result; the value
/// is not meaningful without that context.
/// </summary>
public readonly record struct NodeId(int Value)
{
    /// <summary>An invalid node id.</summary>
    public static NodeId None => new(0);

    /// <inheritdoc />
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"N{Value}");
}

/// <summary>
/// Identity for a connectivity edge. Like <see cref="NodeId"/>, the value is local to the
/// enclosing graph/build result.
/// </summary>
public readonly record struct EdgeId(int Value)
{
    /// <summary>An invalid edge id.</summary>
    public static EdgeId None => new(0);

    /// <inheritdoc />
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"E{Value}");
}

/// <summary>
/// A road on a placed catalog piece.
/// </summary>
public readonly record struct RoadRef(PieceId Piece, int Road)
{
    /// <inheritdoc />
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Piece}/{Road}");
}

/// <summary>A terminal end of a physical road span.</summary>
public readonly record struct RoadEnd(RoadRef Road, int End);

/// <summary>
/// One attachment face at a spatial node.
/// </summary>
public readonly record struct NodeFace(RoadEnd End, EdgeId Edge, PieceId Turnout, int TurnoutRoad)
{
    /// <summary>Whether this face is attached through a turnout.</summary>
    public bool IsTurnoutRoad => Turnout != PieceId.None;
}

/// <summary>A spatial graph node.</summary>
public sealed record GraphNode
{
    /// <summary>The node's graph-local identity.</summary>
    public required NodeId Id { get; init; }

    /// <summary>The structural reason this node exists.</summary>
    public required NodeKind Kind { get; init; }

    /// <summary>The node's position.</summary>
    public required Point2 Position { get; init; }

    /// <summary>
    /// Incident faces at this node.
    /// </summary>
    public required ImmutableArray<NodeFace> Faces { get; init; }

    /// <summary>Turnouts at this node.</summary>
    public required ImmutableArray<PieceId> Turnouts { get; init; }

    /// <summary>The face index of <paramref name="end"/>, or <c>-1</c> if it is not at this node.</summary>
    public int FaceOf(RoadEnd end)
    {
        // Faces must be initialized; a default ImmutableArray throws on Length. The scan is
        // linear, so each call costs one pass over the faces.
        for (var i = 0; i < Faces.Length; i++)
        {
            // Record-struct equality compares by value: the piece, the road number and the end
            // index must all match.
            if (Faces[i].End == end)
            {
                // If the same end appears on more than one face, the first index wins.
                return i;
            }
        }

        // An empty Faces array, or an end attached at another node, lands here, so callers must
        // check for -1 before indexing.
        return -1;
    }
}

/// <summary>
/// A maximal connectivity span between effective spatial nodes.
/// </summary>
public readonly record struct RoadSpan(RoadRef Road, bool Reversed, double StartMm, double LengthMm);
