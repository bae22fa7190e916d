using System.Collections.Immutable;
using Conductor.Geometry;

namespace Conductor.Topology;

/// <summary>A stretch of track between two nodes of the layout, measured in millimetres from its <see cref="From"/> end.</summary>
public sealed record GraphEdge
{
    /// <summary>The edge's identifier, unique within the layout.</summary>
    public required EdgeId Id { get; init; }

    /// <summary>The node at the end from which the distance is measured.</summary>
    public required NodeId From { get; init; }

    /// <summary>The face of <see cref="From"/> the edge attaches to.</summary>
    public required int FromFace { get; init; }

    /// <summary>The node at the other end.</summary>
    public required NodeId To { get; init; }

    /// <summary>The face of <see cref="To"/> the edge attaches to.</summary>
    public required int ToFace { get; init; }

    /// <summary>The length of the edge, in millimetres.</summary>
    public required double LengthMm { get; init; }

    /// <summary>The roads of the pieces of track the edge comprises, in order from <see cref="From"/>.</summary>
    public required ImmutableArray<RoadSpan> Spans { get; init; }

    /// <summary>Gets a value indicating whether the edge's two ends meet the same node.</summary>
    public bool IsLoop => From == To;
}
