using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>
/// Turns whatever a plan holds into a piece the geometry can measure.
/// </summary>
/// <remarks>
/// A placed piece undercuts either to its library entry, a flex run or a
/// schematic link, so anything that works a plan over has to go through this
/// rather than assume the first.
/// </remarks>
public static class TrackLibraryPieces
{
    /// <summary>
    /// The piece a placed piece undercuts to, whatever it was built from.
    /// </summary>
    public static PieceDefinition? DefinitionFor(this TrackLibrary library, PlacedPiece piece)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(piece);

        // A flex path is checked first, then a schematic spec, then the library code. A piece
        // carrying both a flex path and a schematic spec is measured as flex.
        if (piece.Flex is { } path)
        {
            return FlexPieces.Definition(path);
        }

        if (piece.Schematic is { } spec)
        {
            return SchematicPieces.Definition(spec);
        }

        // This can be null when the code is not in the library. PartnerOf treats that as no
        // partner.
        return library.Find(piece.DefinitionCode);
    }
}
