using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>
/// Turns a finished run of flex into a placeable piece, so laying it down and
/// dragging it about are the same act as any stock piece.
/// </summary>
/// <remarks>
/// The radius here is the tightest the path ever makes rather than a single
/// number the piece is drawn on, because flex does not have one.
/// </remarks>
public static class FlexPieces
{
    /// <summary>
    /// The reference entry stock pieces are keyed by, since a flex run is not
    /// one of them.
    /// </summary>
    public static PieceDefinition Definition(FlexPath path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // RadiusMm is the tightest radius anywhere on the path. Hand is −1 only for a net
        // clockwise turn, so a straight or a balanced S counts as 1.
        return new PieceDefinition
        {
            Code = "FLEX",
            Name = "Flex track",
            Form = PieceForm.Flex,
            LengthMm = path.LengthMm,
            RadiusMm = path.MinimumRadiusMm,
            ArcDegrees = path.TurnRadians * 180.0 / System.Math.PI,
            Hand = path.TurnRadians < 0 ? -1 : 1,
            Path = path,
        };
    }
}
