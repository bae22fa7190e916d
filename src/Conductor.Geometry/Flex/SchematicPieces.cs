using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>
/// Turns a schematic span into a placeable piece, so drawing one is the same
/// act as laying a stock length.
/// </summary>
/// <remarks>
/// The editor measures between the two ends and hands the result in as a
/// <see cref="SchematicSpec"/>. Each piece then carries its own, exactly as a
/// flex run carries its own path, so the length printed on a schematic is the
/// length drawn rather than the size of one ruled box.
/// </remarks>
public static class SchematicPieces
{
    /// <summary>
    /// The piece a diagram link is placed as.
    /// </summary>
    public static PieceDefinition Definition(SchematicSpec spec)
    {
        // Turnout specs become turnouts and every other form a straight. ArcDegrees carries the
        // branch angle, with no radius and a hand fixed at 1.
        return new PieceDefinition
        {
            Code = "SCHEM",
            Name = spec.Form == SchematicForm.Turnout ? "Diagram turnout" : "Diagram line",
            Form = spec.Form == SchematicForm.Turnout ? PieceForm.Turnout : PieceForm.Straight,
            LengthMm = spec.LengthMm,
            RadiusMm = 0.0,
            ArcDegrees = spec.BranchDegrees,
            Hand = 1,
            Diagrammatic = true,
        };
    }
}
