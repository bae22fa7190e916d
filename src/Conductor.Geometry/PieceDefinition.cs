using System.Collections.Generic;
using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>Which geometric template a <see cref="PieceDefinition"/> instantiates.</summary>
public enum PieceForm
{
    /// <summary>A straight section: <see cref="PieceDefinition.LengthMm"/> long.</summary>
    Straight,
    /// <summary>A constant-radius curved section: <see cref="PieceDefinition.RadiusMm"/> and
    /// <see cref="PieceDefinition.ArcDegrees"/>, in the piece's <see cref="PieceDefinition.Hand"/>.</summary>
    Curve,
    /// <summary>A one-in, two-out turnout: a straight main line <see cref="PieceDefinition.LengthMm"/> long
    /// with a branch leaving at <see cref="PieceDefinition.ArcDegrees"/> towards the piece's
    /// <see cref="PieceDefinition.Hand"/>. The branch is an arc of <see cref="PieceDefinition.RadiusMm"/>,
    /// or, when <see cref="PieceDefinition.Diagrammatic"/>, a straight <see cref="PieceDefinition.LengthMm"/>
    /// long.</summary>
    Turnout,
    /// <summary>A flex rail: an arbitrary centre-line taken from <see cref="PieceDefinition.Path"/>.</summary>
    Flex
}

/// <summary>The static geometry of one section of track: the recipe for a
/// <see cref="TrackPiece"/>.</summary>
public sealed record PieceDefinition
{
    public required string Code { get; init; }
    public required string Name { get; init; }
    public required PieceForm Form { get; init; }

    /// <summary>Length, millimetres, of a <see cref="PieceForm.Straight"/> and of a turnout's main line
    /// (and of its branch when <see cref="Diagrammatic"/>).</summary>
    public double LengthMm { get; init; }

    /// <summary>Radius, millimetres, of a <see cref="PieceForm.Curve"/> or of a turnout's branch.</summary>
    public double RadiusMm { get; init; }

    /// <summary>Angle, degrees, swept by a <see cref="PieceForm.Curve"/>, or a turnout's divergence.</summary>
    public double ArcDegrees { get; init; }

    /// <summary>Left-hand or right-hand. <c>-1</c> is one hand of curve or turnout, <c>1</c> the
    /// other.</summary>
    public int Hand { get; init; } = 1;

    /// <summary>The centre-line a <see cref="PieceForm.Flex"/> piece draws, exactly as the
    /// caller gave it.</summary>
    public FlexPath? Path { get; init; }

    /// <summary>Whether a turnout's branch is drawn as a straight rather than as an arc.</summary>
    public bool Diagrammatic { get; init; }

    /// <summary><see cref="ArcDegrees"/> in radians.</summary>
    public double ArcRadians => ArcDegrees * System.Math.PI / 180.0;

    /// <summary>The three ports of a turnout, the two ports of any other form.</summary>
    public int PortCount => Form == PieceForm.Turnout ? 3 : 2;

    /// <summary>A short label for the piece.</summary>
    public string ShortLabel =>
        Diagrammatic
            ? Form == PieceForm.Turnout
                ? $"diagram  junction, {LengthMm:0} mm at {ArcDegrees:0.#}°"
                : $"diagram  line, {LengthMm:0} mm"
            : Form switch
            {
                PieceForm.Straight => $"{Code}  {LengthMm:0} mm",
                PieceForm.Curve => $"{Code}  R{RadiusMm:0}/{ArcDegrees:0.#}°",
                PieceForm.Turnout => $"{Code}  {(Hand > 0 ? "RH" : "LH")} turnout",
                PieceForm.Flex => Path?.ToString() ?? Code,
                _ => Code
            };

    /// <summary>The ports of the piece in its own frame, in port order: the entry first, then the main
    /// exit, then — for a turnout — the diverging one.</summary>
    /// <param name="mirrored">Whether the piece is flipped over before use. Mirroring is just a reversal of
    /// the curve's hand, so there is not a second definition for it.</param>
    public IReadOnlyList<PortSpec> Ports(bool mirrored)
    {
        // Only the sign of Hand counts, and zero counts as 1. Mirroring flips that sign, so a
        // mirrored right-hand piece is laid out exactly as a left-hand one.
        int sense = (mirrored ? -1 : 1) * System.Math.Sign(Hand == 0 ? 1 : Hand);
        // Every form's entry port sits at the local origin with outward heading π, so the piece
        // itself runs off along +x from there.
        switch (Form)
        {
            case PieceForm.Straight:
                return new[]
                {
                    new PortSpec(Point2.Origin, System.Math.PI),
                    new PortSpec(new Point2(LengthMm, 0), 0)
                };

            case PieceForm.Curve:
            {
                var (outEnd, outHeading) = ArcEnd(RadiusMm, ArcRadians, sense);
                return new[] { new PortSpec(Point2.Origin, System.Math.PI), new PortSpec(outEnd, outHeading) };
            }

            case PieceForm.Turnout:
            {
                (Point2 divergeEnd, double divergeHeading) =
                    Diagrammatic ? BranchEnd(LengthMm, ArcRadians, sense) : ArcEnd(RadiusMm, ArcRadians, sense);
                // Port order is fixed. Index 1 is always the straight main exit at LengthMm, and
                // index 2 is the diverging one. Both the arc branch and the diagrammatic branch
                // start at the entry.
                return new[]
                {
                    new PortSpec(Point2.Origin, System.Math.PI),
                    new PortSpec(new Point2(LengthMm, 0), 0),
                    new PortSpec(divergeEnd, divergeHeading)
                };
            }

            // A flex piece without a Path drops to default and has no ports at all, so callers
            // that index ports must handle an empty list.
            case PieceForm.Flex when Path != null:
            {
                // A flex piece mirrors its path instead of using sense, since its shape comes from
                // the path alone.
                var (end, heading) = FlexShapes.EndPose(mirrored ? Path.Mirrored() : Path);
                return new[] { new PortSpec(Point2.Origin, System.Math.PI), new PortSpec(end, heading) };
            }

            default:
                return System.Array.Empty<PortSpec>();
        }
    }

    /// <summary>
    /// Assumes the piece starts at the origin heading along +x. The returned heading is simply the
    /// signed angle, e.g. 30° with sense -1 gives -π/6.
    /// </summary>
    internal static (Point2 End, double Heading) ArcEnd(double radiusMm, double arcRadians, int sense)
    {
        // A centre at (0, ±radius) keeps the arc tangent to +x at the origin, so it leaves the
        // entry without a kink, bending to the side sense picks.
        var centre = new Point2(0, sense * radiusMm);
        double turn = sense * arcRadians;
        return (Point2.Origin.RotatedAbout(centre, turn), turn);
    }

    /// <summary>
    /// Branch end for a diagrammatic turnout: a straight of lengthMm at the signed angle. For
    /// example, 200 mm at 30° ends at (173.2, 100) for sense 1 and at (173.2, -100) for sense -1.
    /// </summary>
    internal static (Point2 End, double Heading) BranchEnd(double lengthMm, double angleRadians, int sense)
    {
        double heading = sense * angleRadians;
        return (new Point2(lengthMm * System.Math.Cos(heading), lengthMm * System.Math.Sin(heading)), heading);
    }
}

/// <summary>The centre-line of one port, in the piece's own frame: position and the direction a track
/// bolted to that port leaves the piece.</summary>
public readonly record struct PortPose(Point2 Position, double OutwardHeadingRadians);
