using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.App;

public readonly record struct BlockCut(Joint Joint, double AlongMm, double WantedMm)
{
    /// <summary>How far from where the person asked the cut actually landed.</summary>
    public double DriftMm => AlongMm - WantedMm;
}

/// <summary>
/// A layout command together with what it plans, or <c>null</c> with the reason one
/// is not possible.
/// </summary>
public readonly record struct BlockPlan(IPlanCommand? Command, IReadOnlyList<BlockCut> Cuts, string Explanation)
{
    /// <summary>
    /// A plan is possible exactly when it carries a command; every refusal returns a null command
    /// and no cuts.
    /// </summary>
    public bool Possible => Command is not null;
}

/// <summary>What the editor asks of a run of track when the person asks it to be divided into blocks.</summary>
public static class BlockMethods
{
    public static string Name(this BlockMethod method) => method switch
    {
        BlockMethod.Evenly => "Divide evenly",
        BlockMethod.Spaced => "Every so far",
        BlockMethod.Clicked => "Click a spot",
        BlockMethod.Dragged => "Drag a boundary",
        _ => "Blocks",
    };

    public static string Teaches(this BlockMethod method) => method switch
    {
        BlockMethod.Evenly =>
            "Click one end of the run and then the other, say how many blocks, and the editor spaces them out along it.",
        BlockMethod.Spaced =>
            "Click one end of the run and then the other, and a boundary drops every so many centimetres along it.",
        BlockMethod.Clicked =>
            "Click the track where two pieces meet and the rails are cut there. One boundary per click.",
        BlockMethod.Dragged =>
            "Drag a boundary you already have along the rail; it lands at the nearest place two pieces meet.",
        _ => string.Empty,
    };
}

/// <summary>
/// Dividing a run of track into block sections. A boundary is insulated on both rails
/// and has to sit where two pieces are joined, so every cut is snapped onto the
/// nearest joint along the run that is not already taken.
/// </summary>
public static class BlockDivide
{
    public static BlockPlan Plan(LayoutPlan plan, TrackLibrary library, PieceId from, PieceId to, int blocks)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);
        // Zero, negative and one block are all refused, since each would ask for no cuts.
        if (blocks <= 1)
        {
            return new BlockPlan(null, Array.Empty<BlockCut>(), "That is one block, which needs no cuts. Ask for two or more.");
        }

        var path = Path(plan, from, to);
        if (path is null)
        {
            return new BlockPlan(null, Array.Empty<BlockCut>(),
                "There is no way along the track from one of those to the other. Join them up first, or pick two pieces on the same run.");
        }

        var walked = Walk(plan, library, path);
        var length = walked.LengthMm;
        var joints = walked.Joints;
        // A run with n joints allows at most n + 1 blocks, for example 3 joints allow 4 blocks.
        if (joints.Count < blocks - 1)
        {
            return new BlockPlan(null, Array.Empty<BlockCut>(),
                FormattableString.Invariant($"{blocks} blocks needs {blocks - 1} cuts and this run has only {joints.Count} joint{(joints.Count == 1 ? "" : "s")} to cut at. Lay more pieces, or ask for {joints.Count + 1} blocks."));
        }

        var cuts = new List<BlockCut>(blocks - 1);
        var used = new HashSet<Joint>();
        for (var i = 1; i < blocks; i++)
        {
            // Even targets are at i/blocks of the run; for 1000 mm and 4 blocks they are 250, 500
            // and 750 mm.
            var wanted = length * i / blocks;
            // Picking is greedy: each target takes the nearest joint still free, so a later target
            // can land before an earlier one, and that is why the cuts are sorted afterwards.
            var at = Nearest(joints, used, wanted);
            if (at is null)
            {
                // Because the joint count was checked against blocks above, this break is not
                // expected here; it only guards against a lookup that comes back empty.
                break;
            }
            var (joint, along) = at.Value;
            used.Add(joint);
            cuts.Add(new BlockCut(joint, along, wanted));
        }

        cuts.Sort((a, b) => a.AlongMm.CompareTo(b.AlongMm));

        var drift = cuts.Count == 0 ? 0 : cuts.Max(c => Math.Abs(c.DriftMm));
        // Under half a millimetre of worst drift counts as even, and the message then gives the
        // ideal block length.
        var explanation = drift < 0.5
            ? FormattableString.Invariant($"{blocks} blocks of {length / blocks:0} mm along {length:0} mm of track.")
            : FormattableString.Invariant($"{blocks} blocks along {length:0} mm. Rails cut only where pieces meet, so the worst boundary lands {drift:0} mm from even.");

        var command = new CutBlocksCommand(ImmutableArray.Create(cuts.Select(c => c.Joint).ToArray()), FormattableString.Invariant($"Cut {blocks} blocks"));
        return new BlockPlan(command, cuts, explanation);
    }

    /// <summary>
    /// Cut a block boundary wherever two pieces meet along a run, one every
    /// <paramref name="spacingMm"/>. This is what the editor asks for when it is given
    /// a distance instead of a count.
    /// </summary>
    /// <remarks>
    /// A boundary has to be at a joint, so each one lands at the nearest free joint.
    /// Asking for more boundaries than there are joints is not an error: every joint
    /// there is, is cut.
    /// </remarks>
    public static BlockPlan Every(LayoutPlan plan, TrackLibrary library, PieceId from, PieceId to, double spacingMm)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);
        // Written as a negated comparison so that NaN is refused along with zero and negatives.
        if (!(spacingMm > 0))
        {
            return new BlockPlan(null, Array.Empty<BlockCut>(), "A spacing has to be a distance. Try 90 cm.");
        }

        var path = Path(plan, from, to);
        if (path is null)
        {
            return new BlockPlan(null, Array.Empty<BlockCut>(),
                "There is no way along the track from one of those to the other. Join them up first, or pick two pieces on the same run.");
        }

        var walked = Walk(plan, library, path);
        var length = walked.LengthMm;
        var joints = walked.Joints;

        if (spacingMm >= length)
        {
            return new BlockPlan(null, Array.Empty<BlockCut>(),
                FormattableString.Invariant($"This run is {length / 10:0} cm long, so a boundary every {spacingMm / 10:0} cm puts none on it at all. Ask for a shorter spacing."));
        }

        var cuts = new List<BlockCut>();
        var used = new HashSet<Joint>();
        // Targets stop more than 1 mm short of the far end, so no boundary is asked for at the end
        // of the run; for 1000 mm every 300 mm they are 300, 600 and 900.
        for (var wanted = spacingMm; wanted < length - 1; wanted += spacingMm)
        {
            var at = Nearest(joints, used, wanted);
            if (at is null)
            {
                // Once every joint is taken the loop stops, so asking for more boundaries than
                // there are joints cuts every joint instead of failing.
                break;
            }
            var (joint, along) = at.Value;
            used.Add(joint);
            cuts.Add(new BlockCut(joint, along, wanted));
        }

        if (cuts.Count == 0)
        {
            return new BlockPlan(null, Array.Empty<BlockCut>(), "This run has no joints to cut at between its ends. Lay more pieces along it first.");
        }

        cuts.Sort((a, b) => a.AlongMm.CompareTo(b.AlongMm));

        var drift = cuts.Max(c => Math.Abs(c.DriftMm));
        var explanation = drift < 0.5
            ? FormattableString.Invariant($"{cuts.Count + 1} blocks, a boundary every {spacingMm / 10:0} cm along {length / 10:0} cm of track.")
            : FormattableString.Invariant($"{cuts.Count + 1} blocks along {length / 10:0} cm. Rails cut only where pieces meet, so the worst boundary lands {drift:0} mm from where it was asked for.");

        var command = new CutBlocksCommand(ImmutableArray.Create(cuts.Select(c => c.Joint).ToArray()), FormattableString.Invariant($"Cut a block every {spacingMm / 10:0} cm"));
        return new BlockPlan(command, cuts, explanation);
    }

    /// <summary>Move the boundary on <paramref name="from"/> to the joint <paramref name="to"/>, keeping the rails it insulates.</summary>
    public static BlockPlan Slide(LayoutPlan plan, Joint from, Joint to)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var rail = plan.InsulationAt(from);
        if (rail == RailSide.None)
        {
            return new BlockPlan(null, Array.Empty<BlockCut>(), "There is no block boundary there to move.");
        }

        if (from == to)
        {
            return new BlockPlan(null, Array.Empty<BlockCut>(), "That boundary is already where you have put it.");
        }

        if (!plan.Joints.Contains(to))
        {
            return new BlockPlan(null, Array.Empty<BlockCut>(), "A boundary can only sit where two pieces meet, and nothing meets there.");
        }

        if (plan.InsulationAt(to) != RailSide.None)
        {
            return new BlockPlan(null, Array.Empty<BlockCut>(), "There is already a boundary there. Two in one place is a block no train is ever in.");
        }

        // The rail side of the old boundary carries over to the new joint unchanged.
        return new BlockPlan(new SlideBlockCommand(from, to, rail), [new BlockCut(to, 0, 0)], "Boundary moved to the next place the rails meet.");
    }

    /// <summary>
    /// Ties keep the earlier joint in the list, because only a strictly smaller distance replaces
    /// the best one.
    /// </summary>
    private static (Joint Joint, double AlongMm)? Nearest(IReadOnlyList<(Joint Joint, double AlongMm)> joints, HashSet<Joint> taken, double wantedMm)
    {
        var best = -1;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < joints.Count; i++)
        {
            if (taken.Contains(joints[i].Joint))
            {
                continue;
            }
            var distance = Math.Abs(joints[i].AlongMm - wantedMm);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best >= 0 ? joints[best] : null;
    }

    /// <summary>
    /// A breadth-first search, so the route has the fewest pieces, not the shortest length in
    /// millimetres.
    /// </summary>
    private static IReadOnlyList<PieceId>? Path(LayoutPlan plan, PieceId from, PieceId to)
    {
        if (plan.Find(from) is null || plan.Find(to) is null)
        {
            return null;
        }

        if (from == to)
        {
            return [from];
        }

        var neighbours = new Dictionary<PieceId, List<PieceId>>();
        foreach (var joint in plan.Joints)
        {
            if (!neighbours.TryGetValue(joint.A.Piece, out var ofA))
            {
                neighbours[joint.A.Piece] = ofA = new List<PieceId>();
            }
            if (!neighbours.TryGetValue(joint.B.Piece, out var ofB))
            {
                neighbours[joint.B.Piece] = ofB = new List<PieceId>();
            }
            ofA.Add(joint.B.Piece);
            ofB.Add(joint.A.Piece);
        }

        // Seeding the start as its own parent marks it visited, and the walk back stops at it.
        var cameFrom = new Dictionary<PieceId, PieceId> { [from] = from };
        var queue = new Queue<PieceId>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var piece = queue.Dequeue();
            if (piece == to)
            {
                var route = new List<PieceId>();
                for (var at = to; at != from; at = cameFrom[at])
                {
                    route.Add(at);
                }
                route.Add(from);
                route.Reverse();
                return route;
            }

            if (neighbours.TryGetValue(piece, out var next))
            {
                foreach (var other in next)
                {
                    if (cameFrom.TryAdd(other, piece))
                    {
                        queue.Enqueue(other);
                    }
                }
            }
        }

        return null;
    }

    private static (double LengthMm, IReadOnlyList<(Joint Joint, double AlongMm)> Joints) Walk(LayoutPlan plan, TrackLibrary library, IReadOnlyList<PieceId> path)
    {
        var joints = new List<(Joint Joint, double AlongMm)>();
        var along = 0.0;
        for (var i = 0; i < path.Count; i++)
        {
            var piece = plan.Find(path[i]);
            var definition = piece is null ? null : TrackLibraryPieces.DefinitionFor(library, piece);
            // A piece with no definition in the library adds no length, so its joint gets the same
            // position as the one before it.
            along += definition is null ? 0 : PieceShapes.MainRoadLengthMm(definition);
            if (i + 1 >= path.Count)
            {
                break;
            }

            if (Between(plan, path[i], path[i + 1]) is { } joint)
            {
                // A joint is placed at the far end of piece i, the running length including that
                // piece; the far end of the last piece is never a joint.
                joints.Add((joint, along));
            }
        }

        return (along, joints);
    }

    private static Joint? Between(LayoutPlan plan, PieceId first, PieceId second)
    {
        foreach (var joint in plan.Joints)
        {
            // Either orientation counts, and if two pieces share more than one joint the first one
            // listed is used.
            if ((joint.A.Piece == first && joint.B.Piece == second) || (joint.A.Piece == second && joint.B.Piece == first))
            {
                return joint;
            }
        }

        return null;
    }
}

/// <summary>
/// Move a boundary that is already there to another place two pieces meet.
/// A boundary sits on a rail joiner between them, so sliding one sideways means
/// lifting it from that joiner and putting it back on the other one, rather than
/// trying to cut the rail where there is no joint to put it on.
/// </summary>
public sealed class SlideBlockCommand : IPlanCommand
{
    private readonly Joint from;
    private readonly Joint to;
    private readonly RailSide rail;

    public SlideBlockCommand(Joint from, Joint to, RailSide rail)
    {
        this.from = from;
        this.to = to;
        this.rail = rail;
    }

    public string Name => "Move the block boundary";

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The old joint is cleared before the new one is insulated, and the rail side recorded
        // when the plan was made goes to the new joint.
        return plan.Insulate(from, RailSide.None).Insulate(to, rail);
    }
}

/// <summary>Insulates a set of joints in one command, so dividing a run is a single edit one can undo.</summary>
public sealed class CutBlocksCommand : IPlanCommand
{
    private readonly ImmutableArray<Joint> joints;

    public CutBlocksCommand(ImmutableArray<Joint> joints, string what)
    {
        this.joints = joints;
        Name = what;
    }

    public string Name { get; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var done = plan;
        foreach (var joint in joints)
        {
            // Every joint is insulated on both rails, whatever side it had before, and all of them
            // land in one returned plan, so undo treats them as one edit.
            done = done.Insulate(joint, RailSide.Both);
        }
        return done;
    }
}

/// <summary>Whether something was added, with a sentence saying what happened.</summary>
public readonly record struct AddBoardResult(bool Added, string Sentence);
