using System.Collections.Generic;
using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>Turns a <see cref="PieceDefinition"/> into the points the rest of the app draws — and, going
/// the other way, finds where a piece has to go to meet another one.</summary>
public static class PieceShapes
{
    // Chords per quarter turn when an arc is sampled into a polyline.
    const int SamplesPerQuarterTurn = 24;

    /// <summary>The points of each rail line, in layout coordinates: one for every form but a turnout,
    /// two there — the main line and the diverging one. Each is a polyline including both ends.</summary>
    public static IReadOnlyList<Point2[]> Roads(PieceDefinition definition, Placement at, bool mirrored)
    {
        System.ArgumentNullException.ThrowIfNull(definition);
        // This follows the same rule as PieceDefinition.Ports: the sign of Hand, zero as 1,
        // flipped when mirrored. If the two ever differ, drawn rails stop meeting the port poses.
        int sense = Sense(definition, mirrored);
        switch (definition.Form)
        {
            case PieceForm.Straight:
                return new[] { Transform(StraightLocal(definition.LengthMm), at) };
            case PieceForm.Curve:
                return new[] { Transform(ArcLocal(definition.RadiusMm, definition.ArcRadians, sense), at) };
            case PieceForm.Turnout:
                // A turnout's main line is always drawn straight. Only the branch switches between
                // the diagrammatic straight and the arc, matching its third port.
                return new[]
                {
                    Transform(StraightLocal(definition.LengthMm), at),
                    Transform(definition.Diagrammatic
                        ? BranchLocal(definition.LengthMm, definition.ArcRadians, sense)
                        : ArcLocal(definition.RadiusMm, definition.ArcRadians, sense), at)
                };
            case PieceForm.Flex when definition.Path != null:
                // A flex piece with a null Path drops to default and draws nothing.
                return new[] { Transform(FlexShapes.Points(mirrored ? definition.Path.Mirrored() : definition.Path), at) };
            default:
                return System.Array.Empty<Point2[]>();
        }
    }

    /// <summary>The port poses in layout coordinates, in port order (entry, main exit, diverging
    /// exit); a two-port piece answers with two.</summary>
    public static IReadOnlyList<PortPose> Ports(PieceDefinition definition, Placement at, bool mirrored)
    {
        System.ArgumentNullException.ThrowIfNull(definition);
        var ports = definition.Ports(mirrored);
        // Poses keep the same indexing as definition.Ports, so port index i names the same port in
        // both.
        var poses = new PortPose[ports.Count];
        for (int index = 0; index < ports.Count; index++)
        {
            poses[index] = new PortPose(
                at.ToLayout(ports[index].Local),
                at.ToLayoutHeading(ports[index].OutwardHeadingRadians));
        }
        return poses;
    }

    /// <summary>Main-line length, millimetres: the length along the arc for a
    /// <see cref="PieceForm.Curve"/>, not the chord between its ports; the
    /// <see cref="PieceDefinition.LengthMm"/> of a straight or a turnout; the path's own length for a
    /// <see cref="PieceForm.Flex"/> piece.</summary>
    public static double MainRoadLengthMm(PieceDefinition definition)
    {
        System.ArgumentNullException.ThrowIfNull(definition);
        return definition.Form switch
        {
            PieceForm.Straight => definition.LengthMm,
            PieceForm.Curve => definition.RadiusMm * definition.ArcRadians,
            PieceForm.Turnout => definition.LengthMm,
            PieceForm.Flex => definition.Path?.LengthMm ?? 0,
            _ => 0
        };
    }

    /// <summary>The placement that brings port <paramref name="portIndex"/> of this
    /// <paramref name="definition"/> onto the <paramref name="target"/> pose, facing it.</summary>
    public static Placement MateTo(PieceDefinition definition, bool mirrored, int portIndex, PortPose target)
    {
        System.ArgumentNullException.ThrowIfNull(definition);
        var ports = definition.Ports(mirrored)!;
        // A flex piece without a path has no ports, so every index is rejected here.
        if (portIndex < 0 || portIndex >= ports.Count) { throw new System.ArgumentOutOfRangeException(nameof(portIndex)); }

        var mated = ports[portIndex];

        // The piece turns so that its port leaves in the reverse of the direction the target leaves.
        double turn = target.OutwardHeadingRadians + System.Math.PI - mated.OutwardHeadingRadians;
        // Rotating alone first shows where the port lands relative to the origin. Subtracting that
        // from the target position gives the shift that puts the port exactly on the target. For
        // example, mating the entry (heading π) to a target heading 0 gives turn 0, so the piece
        // only shifts. The turn is not wrapped into any range.
        var rotated = new Placement(Point2.Origin, turn);
        var rotatedAt = rotated.ToLayout(mated.Local);
        return new Placement(
            new Point2(target.Position.X - rotatedAt.X, target.Position.Y - rotatedAt.Y),
            turn);
    }

    static int Sense(PieceDefinition definition, bool mirrored) =>
        (mirrored ? -1 : 1) * System.Math.Sign(definition.Hand == 0 ? 1 : definition.Hand);

    static Point2[] StraightLocal(double lengthMm) =>
        new[] { Point2.Origin, new Point2(lengthMm, 0) };

    static Point2[] BranchLocal(double lengthMm, double angleRadians, int sense)
    {
        var (end, _) = PieceDefinition.BranchEnd(lengthMm, angleRadians, sense);
        return new[] { Point2.Origin, end };
    }

    static Point2[] ArcLocal(double radiusMm, double arcRadians, int sense)
    {
        // The chord count scales with the angle: 30° is a third of a quarter turn, so it gets 8
        // chords and 9 points, while 90° gets 24. There are never fewer than 2 chords, so even a
        // zero-angle arc yields three points, all at the origin.
        int segments = System.Math.Max(2, (int)System.Math.Ceiling(System.Math.Abs(arcRadians) / (System.Math.PI / 2) * SamplesPerQuarterTurn));
        var centre = new Point2(0, sense * radiusMm);
        double turn = sense * arcRadians;
        var points = new Point2[segments + 1];
        for (int index = 0; index <= segments; index++)
        {
            // The last point sweeps the full turn about the same centre ArcEnd uses, so up to
            // rounding the polyline ends on the curve's exit port.
            points[index] = Point2.Origin.RotatedAbout(centre, turn * index / segments);
        }
        return points;
    }

    static Point2[] Transform(Point2[] local, Placement at)
    {
        var points = new Point2[local.Length];
        for (int index = 0; index < local.Length; index++) { points[index] = at.ToLayout(local[index]); }
        return points;
    }
}
