using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.Topology;

/// <summary>
/// Resolve pieces to shared track-workspace geometry with identity-aware reuse.
/// </summary>
public sealed class TrackGeometryCache
{
    private readonly Dictionary<PieceId, PieceGeometry> _byPiece = new();

    private int _misses;

    /// <summary>
    /// The number of actual <see cref="PieceGeometry"/> materializations; cache hits do not
    /// increment this count.
    /// </summary>
    public int GeometryBuilds => _misses;

    /// <summary>The number of piece identities with cached geometry.</summary>
    public int Count => _byPiece.Count;

    /// <summary>
    /// Return geometry for <paramref name="piece"/>'s catalog definition. The result is reused
    /// when the cached <see cref="PieceGeometry.Piece"/> reference is identical.
    /// </summary>
    /// <returns>The cached or created geometry, or <see langword="null"/> for unknown catalog.</returns>
    public PieceGeometry? Get(PlacedPiece piece, TrackLibrary library)
    {
        ArgumentNullException.ThrowIfNull(piece);
        ArgumentNullException.ThrowIfNull(library);

        // A hit needs both the same id and the same PlacedPiece reference. A different object
        // under the same id is rebuilt, and the new geometry replaces the entry.
        if (_byPiece.TryGetValue(piece.Id, out var cached) && ReferenceEquals(cached.Piece, piece))
        {
            return cached;
        }

        PieceDefinition? definition = TrackLibraryPieces.DefinitionFor(library, piece);
        if (definition is null)
        {
            // An unknown definition is neither cached nor counted, so each call looks it up again.
            return null;
        }

        PieceGeometry geometry = new(piece, definition);
        _byPiece[piece.Id] = geometry;
        _misses++;
        return geometry;
    }

    /// <summary>Return cached geometry for a piece, or <see langword="null"/>.</summary>
    public PieceGeometry? Find(PieceId piece) =>
        _byPiece.TryGetValue(piece, out PieceGeometry? geometry) ? geometry : null;

    /// <summary>Drop cached entries that no longer appear in the supplied plan.</summary>
    public void Retain(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        if (_byPiece.Count <= plan.Count)
        {
            return;
        }

        HashSet<PieceId> ids = new(plan.Count);
        foreach (PlacedPiece piece in plan.Pieces)
        {
            ids.Add(piece.Id);
        }

        // The keys are copied first because removing from a dictionary while enumerating its keys
        // throws.
        foreach (PieceId id in _byPiece.Keys.ToList())
        {
            if (!ids.Contains(id))
            {
                _byPiece.Remove(id);
            }
        }
    }
}

/// <summary>A placed piece's roads in layout coordinates — one for a plain piece, main and diverging for a
/// turnout, each from the entry port — and their lengths along the drawn line.</summary>
public sealed class PieceGeometry
{
    public PieceGeometry(PlacedPiece piece, PieceDefinition definition)
    {
        Piece = piece;
        Definition = definition;
        Roads = PieceShapes.Roads(definition, piece.At, piece.Mirrored);
        // Lengths are computed once, in the same order as Roads, so RoadLengthMm[i] belongs to
        // Roads[i].
        RoadLengthMm = [.. Roads.Select(road => Polyline.Length(road))];
    }

    /// <summary>The placed piece this was made from.</summary>
    public PlacedPiece Piece { get; }

    /// <summary>The definition the piece resolves to.</summary>
    public PieceDefinition Definition { get; }

    /// <summary>Each road's polyline, from the entry port to its exit port.</summary>
    public IReadOnlyList<Point2[]> Roads { get; }

    /// <summary>Each road's length, in millimetres.</summary>
    public IReadOnlyList<double> RoadLengthMm { get; }
}
