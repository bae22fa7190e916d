namespace Conductor.Ui.Editors.Rendering;

/// <summary>
/// The pieces the canvas draws, cut into square tiles of <see cref="RealWorldLengthMm"/> a side so a
/// frame only visits the tiles in view. A piece sits in every tile its bounds touch.
/// </summary>
public sealed class LayoutScene
{
    /// <summary>
    /// Keyed by (column, row); each list holds indices into Pieces. Only tiles that some piece
    /// touches get an entry.
    /// </summary>
    private readonly Dictionary<(int Column, int Row), List<int>> m_tiles = [];

    /// <param name="pieces">The pieces, in millimetres.</param>
    /// <param name="realWorldLengthMm">The side of one tile, in real-world millimetres.</param>
    public LayoutScene(IReadOnlyList<TrackPiece> pieces, double realWorldLengthMm)
    {
        Pieces = pieces;
        RealWorldLengthMm = realWorldLengthMm;

        for (var i = 0; i < pieces.Count; i++)
        {
            var bounds = pieces[i].Bounds;

            // Both ends are inclusive, so bounds ending exactly on an edge reach the next tile.
            // With 1000 mm tiles, Left 1500 and Right 2000 give columns 1 and 2.
            for (var column = TileOf(bounds.Left); column <= TileOf(bounds.Right); column++)
            {
                for (var row = TileOf(bounds.Top); row <= TileOf(bounds.Bottom); row++)
                {
                    if (!m_tiles.TryGetValue((column, row), out var tile))
                    {
                        m_tiles[(column, row)] = tile = [];
                    }

                    // Each tile is visited once per piece and i only rises, so a tile's list is
                    // ascending with no duplicates.
                    tile.Add(i);
                }
            }
        }
    }

    public IReadOnlyList<TrackPiece> Pieces { get; }

    public double RealWorldLengthMm { get; }

    /// <summary>The tile column or row holding <paramref name="mm"/>.</summary>
    internal int TileOf(double mm) => (int)Math.Floor(mm / RealWorldLengthMm);

    /// <summary>The indices of the pieces in one tile, or null for an empty tile.</summary>
    internal List<int>? Tile(int column, int row) => m_tiles.GetValueOrDefault((column, row));
}
