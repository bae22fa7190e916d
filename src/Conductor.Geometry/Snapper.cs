namespace Conductor.Geometry;

using Conductor.Model;

/// <summary>
/// Joins a piece being dragged onto a free port, and nothing else.
///
/// Availability is asked of the plan rather than tracked here: a port this class joins to becomes unavailable on the
/// next call without anything being cleared first.
/// </summary>
public static class Snapper
{
    /// <summary>
    /// Every port on the board that nothing is joined to. The drop helpers act on these.
    /// </summary>
    public static IEnumerable<(PortRef Port, PortPose Pose)> FreePorts(LayoutPlan plan, TrackLibrary library)
    {
        // This is an iterator, so these checks throw at the first step of enumeration, not at the
        // call.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        foreach (var piece in plan.Pieces)
        {
            // A piece with no definition offers no ports rather than failing the whole list.
            if (TrackLibraryPieces.DefinitionFor(library, piece) is not { } definition) continue;
            var ports = PieceShapes.Ports(definition, piece.At, piece.Mirrored);
            for (var i = 0; i < ports.Count; i++)
            {
                var port = new PortRef(piece.Id, i);
                // Joined state is read as each port is reached, against the plan passed in.
                if (!plan.IsPortJoined(port)) yield return (port, ports[i]);
            }
        }
    }

    /// <summary>
    /// Rigidly moves <paramref name="dragged"/> by a drag delta so a free end of it lands on some free port outside the
    /// dragged set, and returns the move, or null if none is within the tolerance.
    ///
    /// Called once, on release. The pair is the free port of the dragged pieces, carried by the delta, that is nearest
    /// to a free port elsewhere, and the whole selection turns by what joining that one pair needs, so a run dropped
    /// with all of its pieces joins by one of its ends and holds the shape it was dragged in.
    /// </summary>
    public static RigidMove? MateRunOnDrop(LayoutPlan plan, TrackLibrary library, IReadOnlyCollection<PieceId> dragged, Point2 dropDeltaMm, double toleranceMm)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(dragged);
        if (dragged.Count == 0) return null;

        var set = new HashSet<PieceId>(dragged);
        // The ports are listed once, so both loops below see the same ports and the plan is walked
        // only once.
        var free = FreePorts(plan, library).ToList();
        var smallest = double.MaxValue;
        var offered = default(PortPose);
        var taken = default(PortPose);
        var found = false;
        foreach (var (port, pose) in free)
        {
            // Ports joined within the run are not free, so only its open ends are offered.
            if (!set.Contains(port.Piece)) continue;
            // Only the position is carried by the delta; the heading is the one the port had
            // before the drag.
            var carrying = new PortPose(pose.Position.Plus(dropDeltaMm), pose.OutwardHeadingRadians);
            foreach (var (other, open) in free)
            {
                if (set.Contains(other.Piece)) continue;      // a piece cannot mate with itself, or another being dropped
                var between = carrying.Position.DistanceTo(open.Position);
                // The tolerance is inclusive, and an equal distance keeps the pair found first.
                if (between >= smallest || between > toleranceMm) continue;
                smallest = between; offered = carrying; taken = open; found = true;
            }
        }
        if (!found) return null;

        // The turn is how far the dragged port has to turn to point into the one it is about to join. The pivot is the
        // dragged port after the delta.
        var turn = Placement.Normalise(taken.OutwardHeadingRadians + Math.PI - offered.OutwardHeadingRadians);
        // Turning about the offered port leaves it in place, so the last translation is simply
        // taken minus offered: from (100, 0) to (103, 4) it is (3, 4), a SlideMm of 5.
        return new RigidMove(dropDeltaMm, offered.Position,
            turn, new Point2(taken.Position.X - offered.Position.X, taken.Position.Y - offered.Position.Y));
    }
    /// <summary>
    /// The placement that puts <paramref name="dragged"/> — already placed at <paramref name="droppedAt"/> — onto the
    /// nearest free port within the tolerance, matching which of its ports meets it; null if none is in range.
    /// </summary>
    public static Placement? MateOnDrop(LayoutPlan plan, TrackLibrary library, PieceId dragged, Placement droppedAt, double toleranceMm)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        if (plan.Find(dragged) is not { } piece) return null;
        if (TrackLibraryPieces.DefinitionFor(library, piece) is not { } definition) return null;
        // Ports are taken where the piece was dropped, not where the plan still has it.
        var droppedPorts = PieceShapes.Ports(definition, droppedAt, piece.Mirrored);

        var best = double.MaxValue;
        var bestPartner = -1;
        PortPose bestTarget = default;

        foreach (var (port, target) in FreePorts(plan, library))
        {
            // The piece's own free ports are listed at its old place and must not be offered as
            // targets.
            if (port.Piece == dragged) continue;
            for (var index = 0; index < droppedPorts.Count; index++)
            {
                // A port already joined keeps its joint, so only the piece's free ports can take
                // the new one.
                if (plan.IsPortJoined(new PortRef(dragged, index))) continue;
                var distance = droppedPorts[index].Position.DistanceTo(target.Position);
                if (distance >= best || distance > toleranceMm) continue;
                best = distance; bestPartner = index; bestTarget = target;
            }
        }
        // A partner of -1 means nothing came within the tolerance.
        return bestPartner < 0 ? null : PieceShapes.MateTo(definition, piece.Mirrored, bestPartner, bestTarget);
    }

    /// <summary>
    /// The best place for <paramref name="definition"/> as it is dragged: mated to the nearest free port when that is
    /// within reach, the cursor (on the grid when that is on) otherwise. Angles are left to the drag and the keyboard.
    /// </summary>
    public static SnapCandidate Choose(
        LayoutPlan plan,
        TrackLibrary library,
        PieceDefinition definition,
        bool mirrored,
        Point2 cursor,
        double toleranceMm,
        double freeHeadingRadians,
        int joinPort = 0,
        SnapSettings settings = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(definition);
        // An unset settings is the documented radius, not switched off: an unset struct reads every bool as false.
        if (settings.RadiusPx <= 0 && !settings.ToPorts && !settings.ToGrid) settings = SnapSettings.Default;
        // The reach compared below is the tolerance as the settings scale it.
        var reach = settings.Scale(toleranceMm);

        PortRef? nearest = null;
        PortPose nearestPose = default;
        var nearestDistance = double.MaxValue;

        foreach (var (port, pose) in FreePorts(plan, library))
        {
            // The nearest free port is found by distance to the cursor alone, whatever the reach;
            // on a tie the first one listed wins.
            var d = pose.Position.DistanceTo(cursor);
            if (d < nearestDistance) { nearestDistance = d; nearest = port; nearestPose = pose; }
        }

        // A port exactly at the reach still snaps.
        if (nearest is not null && nearestDistance <= reach)
        {
            // Prefer the port the piece was picked up by when it is one of its ports; otherwise the first.
            var partner = joinPort >= 0 && joinPort < definition.PortCount ? joinPort : 0;
            return new SnapCandidate(
                PieceShapes.MateTo(definition, mirrored, partner, nearestPose),
                mirrored,
                nearest,
                partner,
                nearestDistance);
        }

        // Out of reach, or with no free ports at all, the piece follows the cursor, rounded by the
        // settings, at the heading it was given. The offset is still the distance to the nearest
        // port, or zero when there is none.
        return new SnapCandidate(
            new Placement(new Point2(settings.Round(cursor.X), settings.Round(cursor.Y)), freeHeadingRadians),
            mirrored,
            null,
            0,
            nearestDistance == double.MaxValue ? 0 : nearestDistance);
    }
}

/// <summary>Where a dragged piece would go: the <see cref="Placement"/> to give it, whether it is mirrored, the open
/// port it joins to if any, which of its own ports is the one that joins, and how far the cursor was from the nearest
/// free port.</summary>
/// <param name="At">Where the piece goes.</param>
/// <param name="Mirrored">Whether it is dropped mirrored.</param>
/// <param name="JoinTo">The port it is joined to, or null for a free placement.</param>
/// <param name="PortIndex">Which of its ports is the one that joins.</param>
/// <param name="CursorOffsetMm">How far the cursor was from the nearest free port, or zero when there is none.</param>
public readonly record struct SnapCandidate(
    Placement At,
    bool Mirrored,
    PortRef? JoinTo,
    int PortIndex,
    double CursorOffsetMm)
{
    /// <summary>Whether this candidate closes a joint at all.</summary>
    public bool IsSnapped => JoinTo.HasValue;
}

/// <summary>
/// What it takes for a dragged selection to meet the port it is about to close: a translation by the drag, then a turn
/// about the dragged port, then a translation that carries that port onto the open one.
/// </summary>
/// <param name="PreMm">The translation applied first: the drag itself.</param>
/// <param name="PivotMm">The dragged port after <see cref="PreMm"/>, in board millimetres.</param>
/// <param name="Radians">The turn about <see cref="PivotMm"/>, after <see cref="PreMm"/>.</param>
/// <param name="PostMm">The translation from the dragged port onto the open port.</param>
public readonly record struct RigidMove(Point2 PreMm, Point2 PivotMm, double Radians, Point2 PostMm)
{
    /// <summary>How far the turn is, for the readout.</summary>
    public double Degrees => Radians * 180.0 / Math.PI;

    /// <summary>How far the last translation is, for the readout.</summary>
    public double SlideMm => Math.Sqrt(PostMm.X * PostMm.X + PostMm.Y * PostMm.Y);
}
