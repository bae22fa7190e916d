using System.Globalization;
using System.Linq;

namespace Conductor.Geometry;

using Conductor.Model;

/// <summary>
/// The user does not want to pick which end to move. They pick "close the gap" and the
/// helper reads both pull lines, decides which piece run is cheaper to move, and turns and
/// slides the whole of it on its rigid plates - one move, nothing else changed.
/// </summary>
public static class LoopSolver
{
    /// <summary>How far apart two free ports may be and still count as a gap to close.</summary>
    public const double EnvelopeMm = 400.0;

    /// <summary>How far from facing each other two free ports may be and still count as a gap.
    /// A wider convergence is refused rather than acted on.</summary>
    public const double FacingWithinDegrees = 40.0;

    /// <param name="scope">When given, only gaps between free ports on these pieces are
    /// considered - the group a selection belongs to.</param>
    public static LoopSolution Solve(LayoutPlan plan, TrackLibrary library, IReadOnlyCollection<PieceId>? scope = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        // The nearest pair of free ports that face each other.
        var (a, pa, c, pc, gap) = Nearest(plan, library, scope);
        // Nearest reports a gap of -1 when no pair passes its filters; a real distance is never
        // negative, so this is the only "none found" signal.
        if (gap < 0)
        {
            // No facing pair within reach: relieve the most strained joint instead.
            return Straighten(plan, library);
        }

        // OffOpposite is in degrees and is 0 when the ports face squarely. A pair within 2 mm and
        // 1.5° counts as already joined.
        var off = OffOpposite(pa, pc);
        if (gap <= 2.0 && off <= 1.5)
        {
            return null; // already close enough - nothing to do
        }

        // Both runs are read from the plan as it stands, with the gap still open.
        var runA = PlanPicking.RigidRun(plan, a.Piece);
        var runC = PlanPicking.RigidRun(plan, c.Piece);

        // Both ends are on one rigid run, so there is no run to move - say why instead.
        if (runA.Contains(c.Piece))
        {
            return new LoopSolution(a, c, gap, off, null, Array.Empty<PieceId>(),
                Refusal(library, gap, off, runA.Count));
        }

        // The cheaper one to move: fewer pieces to carry and less of the layout disturbed.
        var moveOnC = runC.Count <= runA.Count;
        var moved = moveOnC ? runC : runA;
        var movedPose = moveOnC ? pc : pa;
        var keepPose = moveOnC ? pa : pc;

        // This turns the moved port to face exactly opposite the kept one. For example, kept
        // heading 0 and moved heading 0.2 rad give a turn of π − 0.2, which leaves the moved port
        // heading π.
        var rotation = Placement.Normalise(keepPose.OutwardHeadingRadians + Math.PI - movedPose.OutwardHeadingRadians);
        // The slide is measured port to port before any turning: the kept position minus the moved
        // position.
        var slide = new Point2(keepPose.Position.X - movedPose.Position.X, keepPose.Position.Y - movedPose.Position.Y);
        var move = new RigidMove(Point2.Origin, movedPose.Position, rotation, slide);

        return new LoopSolution(a, c, gap, off, move, moved,
            Report(moved.Count, move));
    }

    /// <summary>
    /// When no facing pair is in reach, takes the most strained joint apart and pulls it
    /// straight by moving the cheaper of the two runs either side of it.
    /// </summary>
    private static LoopSolution Straighten(LayoutPlan plan, TrackLibrary library)
    {
        JointMeasurement? strained = null;
        foreach (var measurement in JointStrain.MeasureAll(plan, library))
        {
            if (measurement.IsStrained && (strained is null || measurement.GapMm > strained.Value.GapMm))
            {
                strained = measurement;
            }
        }
        if (strained is not { } worst)
        {
            // Nothing is over-stretched, so there is genuinely no misalignment to relieve.
            return null;
        }

        var joint = worst.Joint;
        var a = joint.A;
        var c = joint.B;
        // The poses come from the joined plan; separating the joint below changes no placement, so
        // they still hold.
        var pa = PortPoseOf(plan, library, a);
        var pc = PortPoseOf(plan, library, c);
        if (pa is not { } poseA || pc is not { } poseC)
        {
            return null;
        }

        // Without this separation the strained joint itself would tie both sides into one run, and
        // every case would be refused.
        var relaxing = plan.Separate(joint);
        var runA = PlanPicking.RigidRun(relaxing, a.Piece);
        // If the far piece is still in the same run after the separation, the two sides are
        // connected another way round, so no single run can move.
        if (runA.Contains(c.Piece))
        {
            return new LoopSolution(a, c, worst.GapMm, worst.AngleDegrees, null, Array.Empty<PieceId>(),
                Refusal(library, worst.GapMm, worst.AngleDegrees, runA.Count));
        }

        var runC = PlanPicking.RigidRun(relaxing, c.Piece);
        // The same tie rule as in Solve: on equal counts C's side is moved.
        var moveOnC = runC.Count <= runA.Count;
        var moved = moveOnC ? runC : runA;
        var away = moveOnC ? poseC : poseA;
        var toward = moveOnC ? poseA : poseC;

        // The same turn as in Solve, which aims the moved port back at the partner it was
        // separated from.
        var rotation = Placement.Normalise(toward.OutwardHeadingRadians + Math.PI - away.OutwardHeadingRadians);
        var translation = new Point2(toward.Position.X - away.Position.X, toward.Position.Y - away.Position.Y);
        var move = new RigidMove(Point2.Origin, away.Position, rotation, translation);

        return new LoopSolution(a, c, worst.GapMm, worst.AngleDegrees, move, moved,
            Pulled(moved.Count, move));
    }

    /// <summary>Where a port of a placed piece sits in the layout, or nothing when the piece,
    /// its definition or the port cannot be found.</summary>
    private static PortPose? PortPoseOf(LayoutPlan plan, TrackLibrary library, PortRef port)
    {
        var piece = plan.Find(port.Piece);
        if (piece is null)
        {
            return null;
        }
        var definition = TrackLibraryPieces.DefinitionFor(library, piece);
        if (definition is null)
        {
            return null;
        }

        var ports = PieceShapes.Ports(definition, piece.At, piece.Mirrored);
        // A negative or out-of-range port index gives nothing rather than an exception.
        if (port.Port < 0 || port.Port >= ports.Count)
        {
            return null;
        }
        return ports[port.Port];
    }

    private static (PortRef Near, PortPose NearPose, PortRef Far, PortPose FarPose, double Gap) Nearest(
        LayoutPlan plan, TrackLibrary library, IReadOnlyCollection<PieceId> scope)
    {
        // An empty scope counts as no scope, so every free port is considered.
        var only = scope is { Count: > 0 } ? new HashSet<PieceId>(scope) : null;
        var ports = Snapper.FreePorts(plan, library).Where(p => only is null || only.Contains(p.Port.Piece)).ToList();
        var best = (Near: default(PortRef), NearPose: default(PortPose), Far: default(PortRef), FarPose: default(PortPose), Gap: -1.0);
        var nearest = double.MaxValue;
        for (var i = 0; i < ports.Count; i++)
        {
            for (var j = i + 1; j < ports.Count; j++)
            {
                // Two ports of the same piece are never paired; the distance between them is the
                // piece's own shape.
                if (ports[i].Port.Piece == ports[j].Port.Piece)
                {
                    continue;
                }
                var gap = ports[i].Pose.Position.DistanceTo(ports[j].Pose.Position);
                // The cheap distance test runs before the angle test. Using >= means that, at
                // equal distances, the first pair found is kept.
                if (gap >= nearest || gap > EnvelopeMm)
                {
                    continue;
                }
                if (OffOpposite(ports[i].Pose, ports[j].Pose) > FacingWithinDegrees)
                {
                    continue;
                }
                nearest = gap;
                best = (ports[i].Port, ports[i].Pose, ports[j].Port, ports[j].Pose, gap);
            }
        }
        return best;
    }

    /// <summary>
    /// How far from 180° off the two outward headings are — zero when the ports point
    /// straight at each other.
    /// </summary>
    private static double OffOpposite(PortPose a, PortPose b)
    {
        // For example, headings 0 and π give an offset of 0, so 0°. Headings 0 and π/2 give 90°.
        var offset = Placement.Normalise(a.OutwardHeadingRadians - b.OutwardHeadingRadians + Math.PI);
        return Math.Min(offset, 2 * Math.PI - offset) * 180.0 / Math.PI;
    }

    /// <summary>Shortest turning either way round - a solution is never further than 180°.</summary>
    private static double Shortest(double degrees) => degrees > 180.0 ? degrees - 360.0 : degrees;

    private static string Pulled(int count, RigidMove move)
    {
        var turned = string.Create(CultureInfo.InvariantCulture,
            $"Pulled the joint straight: turned {count} {(count == 1 ? "piece" : "pieces")} by ");
        var tail = string.Create(CultureInfo.InvariantCulture,
            $"{Shortest(move.Degrees):0.0}° and slid them {move.SlideMm:0.0} mm. Residual: none.");
        return turned + tail;
    }

    private static string Report(int count, RigidMove move)
    {
        var prefix = string.Create(CultureInfo.InvariantCulture,
            $"Closed the loop: turned {count} {(count == 1 ? "piece" : "pieces")} by ");
        var tail = string.Create(CultureInfo.InvariantCulture,
            $"{Shortest(move.Degrees):0.0}° and slid them {move.SlideMm:0.0} mm. Residual: none.");
        return prefix + tail;
    }

    /// <summary>
    /// Says why there is nothing to move, and offers the one thing that would.
    /// </summary>
    private static string Refusal(TrackLibrary library, double gapMm, double angleDegrees, int inBody)
    {
        var measured = string.Create(CultureInfo.InvariantCulture,
            $"{gapMm:0.0} mm short and {angleDegrees:0.0}° out. ");
        var shape = string.Create(CultureInfo.InvariantCulture,
            $"Every one of the {inBody} pieces in this loop is bolted to the next, so there is nothing to move. ");
        var why = measured + shape;

        // Past 1.5° the advice is about curves, because no straight length can take out a turn.
        if (angleDegrees > 1.5)
        {
            return why + "The angle is the real problem: a different radius on this side, or one curve fewer, will do more than any amount of shortening.";
        }

        var bridge = Bridging(library, gapMm);
        if (bridge is null)
        {
            return why + "No catalogue piece is that length, so lift one out with Alt and a drag and re-lay that side.";
        }

        var offer = string.Create(CultureInfo.InvariantCulture,
            $"A {bridge.Code} is {bridge.LengthMm:0} mm, which bridges it. ");
        return why + offer + "Lift a piece out with Alt and a drag, then lay one in.";
    }

    /// <summary>
    /// Which catalogue piece's length the gap measures, if any does - within a fifth of the
    /// gap or two millimetres, whichever is more.
    /// </summary>
    private static PieceDefinition Bridging(TrackLibrary library, double gapMm)
    {
        // Only straights are tried. The closest length wins, and the first one seen is kept on
        // ties.
        PieceDefinition best = null;
        var deviation = double.MaxValue;
        foreach (var piece in library.Pieces)
        {
            if (piece.Form != PieceForm.Straight)
            {
                continue;
            }
            var difference = Math.Abs(piece.LengthMm - gapMm);
            if (difference < deviation)
            {
                (deviation, best) = (difference, piece);
            }
        }
        // The tolerance is the larger of a fifth of the gap and 2 mm. A 5 mm gap allows 2 mm; a
        // 100 mm gap allows 20 mm.
        return deviation <= Math.Max(gapMm * 0.2, 2.0) ? best : null;
    }
}
