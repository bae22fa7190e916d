using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>
/// Finds the free ends that are nearly meeting and joins them, which is the
/// whole task once an inserted piece has been laid between two ends that almost
/// open out across each other.
/// </summary>
public static class GapClosing
{
    /// <summary>
    /// How far two free ends may be apart and still be said to nearly meet, in
    /// millimetres.
    /// </summary>
    public const double NearMissMm = 29.0;

    /// <summary>
    /// Every pair of free ends that meets within the tolerance, each end used at
    /// most once.
    /// </summary>
    public static IEnumerable<(PortRef A, PortRef B)> Meeting(LayoutPlan plan, TrackLibrary library,
        double? toleranceMm = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        // The default reach is 2 mm, not NearMissMm.
        double reach = toleranceMm ?? 2.0;
        List<(PortRef Port, PortPose Pose)> free = Snapper.FreePorts(plan, library).ToList();
        var taken = new HashSet<PortRef>();

        // Pairing is greedy in the order FreePorts gives. An end takes the first qualifying
        // partner, not the nearest one.
        for (int i = 0; i < free.Count; i++)
        {
            if (taken.Contains(free[i].Port))
            {
                continue;
            }

            for (int j = i + 1; j < free.Count; j++)
            {
                // Two ends of the same piece are never paired.
                if (taken.Contains(free[j].Port) || free[i].Port.Piece == free[j].Port.Piece)
                {
                    continue;
                }

                if (Meet(free[i].Pose, free[j].Pose, reach))
                {
                    // Both ends are marked before the yield, so an end is never offered twice,
                    // even when enumeration is lazy.
                    taken.Add(free[i].Port);
                    taken.Add(free[j].Port);
                    yield return (free[i].Port, free[j].Port);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Every pair of free ends close enough to be worth drawing between that
    /// does not already meet.
    /// </summary>
    public static IEnumerable<NearMiss> NearMisses(LayoutPlan plan, TrackLibrary library)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        List<(PortRef Port, PortPose Pose)> free = Snapper.FreePorts(plan, library).ToList();
        var taken = new HashSet<PortRef>();

        for (int i = 0; i < free.Count; i++)
        {
            if (taken.Contains(free[i].Port))
            {
                continue;
            }

            for (int j = i + 1; j < free.Count; j++)
            {
                if (taken.Contains(free[j].Port) || free[i].Port.Piece == free[j].Port.Piece)
                {
                    continue;
                }

                double gap = free[i].Pose.Position.DistanceTo(free[j].Pose.Position);
                if (gap > NearMissMm)
                {
                    continue;
                }

                double off = OffOpposite(free[i].Pose, free[j].Pose);
                // Pairs within 2 mm and 1.5° already meet under the default reach of Meeting, so
                // they are not reported as near misses.
                if (gap <= 2.0 && off <= 1.5)
                {
                    continue;
                }

                // A reported near miss also uses up both ends, so each end appears in at most one.
                taken.Add(free[i].Port);
                taken.Add(free[j].Port);
                yield return new NearMiss(free[i].Port, free[j].Port, gap, off);
                break;
            }
        }
    }

    /// <summary>
    /// The plan with every meeting pair joined.
    /// </summary>
    public static LayoutPlan CloseAll(LayoutPlan plan, TrackLibrary library, double? toleranceMm = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        double reach = toleranceMm ?? 2.0;
        LayoutPlan current = plan;
        // The pairs are found in the plan as given, not in the joined copy being built up.
        foreach ((PortRef a, PortRef b) in Meeting(plan, library, reach))
        {
            current = current.Join(a, b);
        }

        return current;
    }

    private static bool Meet(PortPose a, PortPose b, double reachMm)
    {
        if (a.Position.DistanceTo(b.Position) > reachMm)
        {
            return false;
        }

        return OffOpposite(a, b) <= 1.5;
    }

    /// <summary>
    /// How far the two ends' headings are from pointing straight at one another,
    /// in degrees, which is zero when they are face to face.
    /// </summary>
    private static double OffOpposite(PortPose a, PortPose b)
    {
        double difference = Placement.Normalise(
            a.OutwardHeadingRadians - b.OutwardHeadingRadians + System.Math.PI);
        // The difference is folded so that 350° reads as 10°, and both sides of facing count
        // alike.
        double off = System.Math.Min(difference, (2 * System.Math.PI) - difference);
        return off * 180.0 / System.Math.PI;
    }

    /// <param name="A">One of the two ends.</param>
    /// <param name="B">The other.</param>
    /// <param name="GapMm">How far apart they are.</param>
    /// <param name="AngleDegrees">How far off meeting straight the headings are.</param>
    public readonly record struct NearMiss(PortRef A, PortRef B, double GapMm, double AngleDegrees);
}
