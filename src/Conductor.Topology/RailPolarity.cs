using Conductor.Model;

namespace Conductor.Topology;

/// <summary>A joint at which the rails meet their opposites: a reverse loop closes there.</summary>
/// <param name="Joint">The joint that closes the loop.</param>
/// <param name="BrokenByInsulation">Whether both rails are already cut on the loop, so it is not a short yet.</param>
public readonly record struct PolarityConflict(Joint Joint, bool BrokenByInsulation);

/// <summary>
/// Which rail is which along the layout. Looking from a piece's entry (port 0) to any of its exits the left
/// rail is one rail; a joint of entry to exit carries it on as the left rail of the next piece, a joint of
/// entry to entry or exit to exit turns it into the right.
/// </summary>
public static class RailPolarity
{
    /// <summary>Whether the joint of these two ports swaps the rails over: entry met entry, or exit met exit.</summary>
    public static bool Swaps(PortRef a, PortRef b) => (a.Port == 0) == (b.Port == 0);

    /// <summary>
    /// Every joint that closes a loop on which the rails come back swapped. Joints left through in both rails
    /// are followed first, so a loop that a cut in both rails already breaks is reported at a cut joint, as
    /// broken by insulation.
    /// </summary>
    public static IEnumerable<PolarityConflict> Conflicts(LayoutPlan plan)
    {
        // Each piece's polarity relative to a piece it is joined to, union-find style.
        var up = new Dictionary<PieceId, (PieceId Up, bool Flip)>();
        (PieceId Root, bool Flip) Find(PieceId id)
        {
            var flip = false;
            // This walks to the root, XORing each link's flip, and gives polarity relative to the
            // root. Paths are not compressed.
            while (up.TryGetValue(id, out var next))
            {
                flip ^= next.Flip;
                id = next.Up;
            }
            return (id, flip);
        }

        // False sorts first, so joints not cut in both rails are joined before fully insulated
        // ones. The remaining keys make the order, and so the reported joints, stable.
        var joints = plan.Joints
            .OrderBy(j => plan.InsulationAt(j) == RailSide.Both)
            .ThenBy(j => j.A.Piece.Value).ThenBy(j => j.A.Port).ThenBy(j => j.B.Piece.Value).ThenBy(j => j.B.Port)
            .ToList();
        var conflicts = new List<PolarityConflict>();
        foreach (var joint in joints)
        {
            var (rootA, flipA) = Find(joint.A.Piece);
            var (rootB, flipB) = Find(joint.B.Piece);
            var swaps = Swaps(joint.A, joint.B);
            if (rootA != rootB)
            {
                // The flip is chosen so that A's and B's polarities relative to the new root
                // differ exactly when this joint swaps.
                up[rootA] = (rootB, flipA ^ flipB ^ swaps);
            }
            else if ((flipA ^ flipB) != swaps)
            {
                // The pieces are already connected, and this joint disagrees with their relative
                // polarity. For example, two pieces with equal polarity meeting entry to entry
                // close a reverse loop here.
                conflicts.Add(new PolarityConflict(joint, plan.InsulationAt(joint) == RailSide.Both));
            }
        }
        return conflicts;
    }
}
