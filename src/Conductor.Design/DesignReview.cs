using System.Collections.Immutable;
using System.Globalization;
using Conductor.Geometry;
using Conductor.Model;
using Conductor.Topology;

namespace Conductor.Design;

/// <summary>
/// Examines a layout as a whole and gathers up what is wrong with it.
/// </summary>
/// <remarks>
/// <para>
/// Every issue is produced from state that already exists — the plan, the library, the
/// graph, the blocks — and asserts nothing of its own. There is no stored list of
/// warnings to fall stale. A problem is gone the moment the layout ceases to have it,
/// and reappears the moment it does.
/// </para>
/// <para>
/// <see cref="Run"/> is deterministic — the same layout gives the same
/// list in the same order.
/// </para>
/// </remarks>
public static class DesignReview
{
    /// <summary>
    /// Reviews a layout.
    /// </summary>
    /// <param name="plan">The layout.</param>
    /// <param name="library">The library its pieces come from; needed for geometry, since a
    /// plan is topology only.</param>
    /// <param name="graph">Which pieces are linked, and by which rail.</param>
    /// <param name="blocks">The detection sections, which need one another.</param>
    /// <param name="options">Which rules to apply and at what thresholds; null for all, at
    /// their defaults.</param>
    public static ImmutableArray<DesignIssue> Run(LayoutPlan plan, TrackLibrary library,
        TrackGraph graph, BlockMap blocks, DesignReviewOptions? options = null)
    {
        // Each argument is checked here, so the rule helpers below can assume non-null inputs.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(blocks);

        // A null options value means every rule runs at its default thresholds.
        var o = options ?? DesignReviewOptions.Default;
        var found = ImmutableArray.CreateBuilder<DesignIssue>();

        // The order of these calls has no effect on the final order, which the sort below fixes.
        // LINQ ordering is stable, so issues equal in severity, code and key keep the order they
        // were added here.
        Radius(plan, library, o, found);
        Strain(plan, library, found);
        SBends(plan, library, found);
        OpenEnds(plan, library, found);
        NearMisses(plan, library, found);
        Islands(plan, found);
        Polarity(plan, library, found);
        Gradients(plan, library, o, found);
        Clearance(plan, library, o, found);
        Cuts(plan, library, o, found);
        Sections(plan, blocks, o, found);
        Signals(plan, graph, found);

        // Errors first, then everything else grouped by rule and subject so the order is
        // the same on every run.
        return found.ToArray()
            .OrderByDescending(i => i.Severity)
            .ThenBy(i => i.Code, StringComparer.Ordinal)
            .ThenBy(i => i.Key, StringComparer.Ordinal)
            .ToImmutableArray();
    }

    /// <summary>
    /// Reviews a layout and sets aside what has been dismissed.
    /// </summary>
    /// <param name="plan">The layout.</param>
    /// <param name="library">The library its pieces come from.</param>
    /// <param name="graph">Which pieces are linked, and by which rail.</param>
    /// <param name="blocks">The detection sections, which need one another.</param>
    /// <param name="dismissals">What the operator has accepted, with their reasons; null or
    /// empty for none.</param>
    /// <param name="options">Which rules to apply and at what thresholds; null for all, at
    /// their defaults.</param>
    /// <returns>What is to be shown, and what has been accepted.</returns>
    public static ReviewResult Review(LayoutPlan plan, TrackLibrary library, TrackGraph graph,
        BlockMap blocks, IssueDismissals? dismissals = null, DesignReviewOptions? options = null)
    {
        // Dismissals only filter the result; every rule still runs in full.
        var all = Run(plan, library, graph, blocks, options);
        var set = dismissals ?? IssueDismissals.Empty;
        // With nothing dismissed, everything is visible and nothing is accepted, so the split is
        // skipped.
        if (set.Count == 0)
        {
            return new ReviewResult(all, ImmutableArray<DesignIssue>.Empty);
        }

        // All issues is an upper bound on the visible count, so the builder never grows.
        var visible = ImmutableArray.CreateBuilder<DesignIssue>(all.Length);
        var accepted = ImmutableArray.CreateBuilder<DesignIssue>();
        foreach (var issue in all)
        {
            // Each issue goes to exactly one of the two lists, and each list keeps the sorted
            // order of Run.
            if (set.IsDismissed(issue))
            {
                accepted.Add(issue);
            }
            else
            {
                visible.Add(issue);
            }
        }
        return new ReviewResult(visible.ToImmutable(), accepted.ToImmutable());
    }

    // ----- Geometry --------------------------------------------------------------------

    private static void Gradients(LayoutPlan plan, TrackLibrary library, DesignReviewOptions options,
        ImmutableArray<DesignIssue>.Builder found)
    {
        foreach (var item in plan.Pieces)
        {
            // Pieces whose gradient cannot be worked out are skipped rather than reported.
            var gradient = Levels.GradientOf(plan, library, item.Id);
            // The absolute value treats a descent like a climb. A gradient exactly at the maximum
            // passes. The message converts per mille to "1 in N": a maximum of 25 reads as 1 in
            // 40.
            if (!gradient.IsKnown || Math.Abs(gradient.PerMille) <= options.MaximumPerMille)
            {
                continue;
            }

            found.Add(new DesignIssue(
                "GEO-GRADIENT",
                IssueClass.Geometric,
                IssueSeverity.Warning,
                Text($"{item.DefinitionCode} climbs at {gradient.OneIn}, steeper than the ",
                    $"1 in {1000.0 / options.MaximumPerMille:0} this scale takes with a train behind it."),
                Where: item.At.Origin,
                Piece: item.Id,
                item.Id.ToString()));
        }
    }

    private static void Clearance(LayoutPlan plan, TrackLibrary library, DesignReviewOptions options,
        ImmutableArray<DesignIssue>.Builder found)
    {
        // Levels.Clearances is given the threshold, so every crossing it returns is reported as an
        // error.
        foreach (var crossing in Levels.Clearances(plan, library, options.ClearanceMm))
        {
            found.Add(new DesignIssue(
                "GEO-CLEARANCE",
                IssueClass.Geometric,
                IssueSeverity.Error,
                Text($"Track crosses track with {crossing.ClearanceMm:0} mm between them. ",
                    $"This scale needs about {options.ClearanceMm:0} mm railhead to underside, so nothing will get through."),
                Where: crossing.Where,
                Piece: crossing.Over,
                Key: $"{crossing.Over}/{crossing.Under}"));
        }
    }

    private static void Radius(LayoutPlan plan, TrackLibrary library, DesignReviewOptions options,
        ImmutableArray<DesignIssue>.Builder found)
    {
        // A minimum radius of zero or less switches this rule off.
        if (options.MinimumRadiusMm <= 0)
        {
            return;
        }

        foreach (var item in plan.Pieces)
        {
            var definition = TrackLibraryPieces.DefinitionFor(library, item);
            // A radius of zero or less means the piece has no curve. A radius equal to the minimum
            // passes.
            if (definition is null || definition.RadiusMm <= 0 || definition.RadiusMm >= options.MinimumRadiusMm)
            {
                continue;
            }

            found.Add(new DesignIssue(
                "GEO-RADIUS",
                IssueClass.Geometric,
                IssueSeverity.Warning,
                Text($"{definition.Code} curves at {definition.RadiusMm:0} mm radius, tighter than the ",
                    $"{options.MinimumRadiusMm:0} mm minimum set for this layout."),
                Where: item.At.Origin,
                Piece: item.Id,
                Key: item.Id.ToString()));
        }
    }

    private static void Strain(LayoutPlan plan, TrackLibrary library, ImmutableArray<DesignIssue>.Builder found)
    {
        foreach (var measured in JointStrain.MeasureAll(plan, library))
        {
            // Joints that are not strained produce nothing.
            if (!measured.IsStrained)
            {
                continue;
            }

            // Only Major strain is an error. Every lesser strained level is a note.
            var severe = measured.Level == StrainLevel.Major;
            found.Add(new DesignIssue(
                "GEO-STRAIN",
                IssueClass.Geometric,
                severe ? IssueSeverity.Error : IssueSeverity.Note,
                severe
                    ? Text($"Joint {measured.Joint} is {measured.GapMm:0.0} mm and ",
                        $"{measured.AngleDegrees:0.0} deg out. That is past fishplate slack: ",
                        $"something has to be cut or re-laid.")
                    : Text($"Joint {measured.Joint} is {measured.GapMm:0.0} mm and ",
                        $"{measured.AngleDegrees:0.0} deg out — within fishplate slack, ",
                        $"but it will need persuading."),
                JointPoint(plan, library, measured.Joint),
                Piece: measured.Joint.A.Piece,
                Key: measured.Joint.ToString()));
        }
    }

    /// <summary>
    /// Two curves joined so they bend opposite ways, with no straight run between.
    /// </summary>
    private static void SBends(LayoutPlan plan, TrackLibrary library, ImmutableArray<DesignIssue>.Builder found)
    {
        foreach (var joint in plan.Joints)
        {
            var a = plan.Find(joint.A.Piece);
            var b = plan.Find(joint.B.Piece);
            if (a is null || b is null)
            {
                continue;
            }

            var first = TrackLibraryPieces.DefinitionFor(library, a);
            var second = TrackLibraryPieces.DefinitionFor(library, b);
            if (first is null || second is null
                || first.Form != PieceForm.Curve || second.Form != PieceForm.Curve)
            {
                continue;
            }

            // Two curves bend opposite ways when their senses agree across a joint that swaps the
            // rails, or differ across one that does not. Only that combination reaches the report.
            var curvesOneWay = Sense(first, a.Mirrored) == Sense(second, b.Mirrored);
            if (curvesOneWay != RailPolarity.Swaps(joint.A, joint.B))
            {
                continue;
            }

            found.Add(new DesignIssue(
                "GEO-SBEND",
                IssueClass.Geometric,
                IssueSeverity.Warning,
                Text($"{first.Code} and {second.Code} curve opposite ways with no straight between them. ",
                    $"Long stock will lurch here and close-coupled stock can buffer-lock."),
                Where: JointPoint(plan, library, joint),
                Piece: joint.A.Piece,
                Key: joint.ToString()));
        }
    }

    // ----- Topology --------------------------------------------------------------------

    private static void OpenEnds(LayoutPlan plan, TrackLibrary library, ImmutableArray<DesignIssue>.Builder found)
    {
        foreach (var (port, pose) in Snapper.FreePorts(plan, library))
        {
            var host = plan.Find(port.Piece);
            var definition = host is null ? null : TrackLibraryPieces.DefinitionFor(library, host);
            // Port 0 counts as the turnout's common end. A free end at any other port of a turnout
            // is a stub. Port 2 is worded as the diverging road and any other as the main road.
            var diverging = definition?.Form == PieceForm.Turnout && port.Port != 0;

            found.Add(new DesignIssue(
                diverging ? "TOP-STUB" : "TOP-OPENEND",
                IssueClass.Topological,
                diverging ? IssueSeverity.Warning : IssueSeverity.Note,
                diverging
                    ? Text($"The {(port.Port == 2 ? "diverging" : "main")} road of turnout {port.Piece} ",
                        $"ends in mid-air. A point that leads nowhere is either unfinished or a trap.")
                    : Text($"Track ends at {port}. Nothing here stops a train — a buffer stop ",
                        $"belongs at the end of a siding."),
                Where: pose.Position,
                Piece: port.Piece,
                Key: port.ToString()));
        }
    }

    private static void NearMisses(LayoutPlan plan, TrackLibrary library, ImmutableArray<DesignIssue>.Builder found)
    {
        foreach (var miss in GapClosing.NearMisses(plan, library))
        {
            // Anchored at the joint that is missing, which is where the repair belongs,
            // not at one of the two ends that almost met.
            var at = PlanPicking.PortPoint(plan, library, miss.A) ?? Point2.Origin;
            // The wording depends on this: above 1.5 degrees the message says the angle is the
            // fault. At or below it, the message says the ends can be nudged shut.
            var turned = miss.AngleDegrees > 1.5;

            found.Add(new DesignIssue(
                "TOP-NEARMISS",
                IssueClass.Topological,
                IssueSeverity.Warning,
                Text($"These two ends do not meet: {miss.GapMm:0.0} mm apart and ",
                    $"{miss.AngleDegrees:0.0} degrees askew. ",
                    $"{(turned ? "The angle is what is wrong, and nudging cannot turn a piece" : "Nudge it shut")}",
                    $" - drag the piece onto the other end and it will mate exactly."),
                at,
                Piece: miss.A.Piece,
                Key: $"{miss.A}~{miss.B}"));
        }
    }

    private static void Islands(LayoutPlan plan, ImmutableArray<DesignIssue>.Builder found)
    {
        // An empty plan has no components, so it can have no islands.
        if (plan.Count == 0)
        {
            return;
        }

        var components = Components(plan);
        // A plan that is all one component has no islands.
        if (components.Count <= 1)
        {
            return;
        }

        // The mainland is the one with most to show; the rest are islands. Ties go to
        // whichever came first so the choice does not move between runs.
        var mainland = components.OrderByDescending(g => g.Count).First();
        foreach (var island in components)
        {
            if (ReferenceEquals(island, mainland))
            {
                continue;
            }

            // Each island is keyed by its first piece in plan order, so the key stays the same
            // between runs.
            found.Add(new DesignIssue(
                "TOP-ISLAND",
                IssueClass.Topological,
                IssueSeverity.Warning,
                Text($"{island.Count} {(island.Count == 1 ? "piece is" : "pieces are")} not connected to the ",
                    $"rest of the layout. No train can reach this track."),
                Where: null,
                Piece: island[0],
                Key: island[0].ToString()));
        }
    }

    private static void Polarity(LayoutPlan plan, TrackLibrary library, ImmutableArray<DesignIssue>.Builder found)
    {
        foreach (var conflict in RailPolarity.Conflicts(plan))
        {
            found.Add(new DesignIssue(
                "ELE-REVERSE",
                IssueClass.Electrical,
                conflict.BrokenByInsulation ? IssueSeverity.Note : IssueSeverity.Error,
                conflict.BrokenByInsulation
                    ? Text($"A reverse loop closes at joint {conflict.Joint}. It is already cut, ",
                        $"so it needs a polarity reverser on the section inside the loop.")
                    : Text($"A reverse loop closes at joint {conflict.Joint} with both rails running ",
                        $"through. The outside rail meets the inside rail: this is a dead short. ",
                        $"Cut both rails at each end of the loop and fit a reverser."),
                Where: JointPoint(plan, library, conflict.Joint),
                Piece: conflict.Joint.A.Piece,
                Key: conflict.Joint.ToString()));
        }
    }

    private static void Cuts(LayoutPlan plan, TrackLibrary library, DesignReviewOptions options,
        ImmutableArray<DesignIssue>.Builder found)
    {
        // One-rail cuts matter only when detection reads both rails. Otherwise this rule is off.
        if (!options.DetectsInBothRails)
        {
            return;
        }

        foreach (var (joint, side) in plan.Insulations)
        {
            // Cuts in both rails are what this rule asks for.
            if (side == RailSide.Both)
            {
                continue;
            }

            found.Add(new DesignIssue(
                "ELE-ONERAIL",
                IssueClass.Electrical,
                IssueSeverity.Warning,
                Text($"Joint {joint} is cut in the {RailSides.Label(side)} only. Detection that reads both rails ",
                    $"needs both cut, or current finds its way round the boundary."),
                Where: JointPoint(plan, library, joint),
                Piece: joint.A.Piece,
                Key: joint.ToString()));
        }
    }

    private static void Sections(LayoutPlan plan, BlockMap blocks, DesignReviewOptions options,
        ImmutableArray<DesignIssue>.Builder found)
    {
        if (plan.Count == 0)
        {
            return;
        }

        // Sections need at least one insulated joint. Without one the plan is treated as a single
        // section.
        if (plan.Insulations.Count == 0)
        {
            // One section is not a fault — it is what every layout starts as — but it
            // is worth saying, once, because nothing can be detected separately.
            found.Add(new DesignIssue(
                "ELE-NOSECTIONS",
                IssueClass.Electrical,
                IssueSeverity.Note,
                Text($"The whole layout is one section, because no rails are cut. Nothing can be ",
                    $"detected separately until there is a boundary — press B on a joint to put one in."),
                Where: null,
                Piece: PieceId.None,
                Key: "layout"));
            // With one section there is no boundary to stand over, so the short-block check is
            // skipped.
            return;
        }

        // A longest-train length of zero or less switches the short-block check off.
        if (options.LongestTrainMm <= 0)
        {
            return;
        }

        foreach (var block in blocks.Blocks)
        {
            // A block exactly as long as the longest train passes.
            if (block.LongestRunMm >= options.LongestTrainMm)
            {
                continue;
            }

            found.Add(new DesignIssue(
                "OPS-SHORTBLOCK",
                IssueClass.Operational,
                IssueSeverity.Warning,
                Text($"Section {block.Id} holds {block.LongestRunMm:0} mm in one run, and the longest train ",
                    $"is {options.LongestTrainMm:0} mm. A train shut in here will stand over the boundary."),
                Where: null,
                Piece: block.Pieces.Length > 0 ? block.Pieces[0] : PieceId.None,
                Key: block.Id.ToString()));
        }
    }

    // ----- Signals ---------------------------------------------------------------------

    private static void Signals(LayoutPlan plan, TrackGraph graph, ImmutableArray<DesignIssue>.Builder found)
    {
        foreach (var signal in plan.Signals)
        {
            var host = plan.Find(signal.Where.Piece);
            // A signal whose piece is no longer in the plan is skipped without an issue.
            if (host is null)
            {
                continue;
            }

            var located = graph.Locate(signal.Where);
            if (located is null)
            {
                found.Add(new DesignIssue(
                    "TOP-SIGNALOFF",
                    IssueClass.Topological,
                    IssueSeverity.Warning,
                    Text($"Signal {signal.ShortLabel} stands on track the graph does not carry, so nothing ",
                        $"can ever read it."),
                    Where: host.At.Origin,
                    Piece: host.Id,
                    Key: signal.Id.ToString()));
                continue;
            }

            // A signal with no track of its edge ahead of it protects nothing — it has
            // been stood at the end of the section it is supposed to watch.
            var (edge, offset, forward) = located.Value;
            // This is the track left ahead in the direction the signal faces. On a 300 mm edge at
            // offset 299.5 facing forward, 0.5 mm is ahead and the signal is flagged.
            var ahead = forward ? edge.LengthMm - offset : offset;
            // Anything more than 1 mm ahead counts as protecting track.
            if (ahead > 1)
            {
                continue;
            }

            found.Add(new DesignIssue(
                "OPS-SIGNALFACE",
                IssueClass.Operational,
                IssueSeverity.Warning,
                Text($"Signal {signal.ShortLabel} faces the very end of its own section of track. ",
                    $"Turn it round, or move it back, or it protects nothing."),
                Where: graph.PointAt(edge, offset).Item1,
                Piece: host.Id,
                Key: signal.Id.ToString()));
        }
    }

    // ----- Shared helpers --------------------------------------------------------------

    /// <summary>
    /// Connected components of the plan's pieces, each a list of piece ids.
    /// </summary>
    /// <remarks>
    /// This is topology only: it follows the plan's joints and nothing else.
    /// </remarks>
    private static List<List<PieceId>> Components(LayoutPlan plan)
    {
        // Every piece gets an entry, even one with no joints, so the walk below can index any
        // piece it meets.
        var adjacency = new Dictionary<PieceId, List<PieceId>>(plan.Count);
        foreach (var item in plan.Pieces)
        {
            adjacency[item.Id] = new List<PieceId>();
        }

        foreach (var joint in plan.Joints)
        {
            // A joint that names a piece not in the plan is ignored rather than adding a dangling
            // neighbour.
            if (!adjacency.TryGetValue(joint.A.Piece, out var fromA)
                || !adjacency.TryGetValue(joint.B.Piece, out var fromB))
            {
                continue;
            }
            // Links are added both ways, so the walk can reach a piece from either end of a joint.
            fromA.Add(joint.B.Piece);
            fromB.Add(joint.A.Piece);
        }

        // Walked in plan order, so which component a given piece is found in, and
        // where each one starts, are both decided by the plan rather than allocation.
        var seen = new HashSet<PieceId>();
        var components = new List<List<PieceId>>();
        foreach (var item in plan.Pieces)
        {
            // Add returns false when the piece was already reached from an earlier seed. Each
            // piece therefore lands in exactly one component.
            if (!seen.Add(item.Id))
            {
                continue;
            }

            // The seed goes first, so group[0] is always the component's earliest piece in plan
            // order.
            var group = new List<PieceId> { item.Id };
            var queue = new Queue<PieceId>();
            queue.Enqueue(item.Id);
            while (queue.Count > 0)
            {
                foreach (var next in adjacency[queue.Dequeue()])
                {
                    if (seen.Add(next))
                    {
                        group.Add(next);
                        queue.Enqueue(next);
                    }
                }
            }
            components.Add(group);
        }
        return components;
    }

    /// <summary>
    /// Where two joined pieces meet, for anchoring an issue.
    /// </summary>
    private static Point2? JointPoint(LayoutPlan plan, TrackLibrary library, Joint joint)
    {
        // The point is taken from side A of the joint. It is null when that piece or its
        // definition cannot be found, or when its port index is out of range.
        var placed = plan.Find(joint.A.Piece);
        if (placed is null)
        {
            return null;
        }
        var definition = TrackLibraryPieces.DefinitionFor(library, placed);
        if (definition is null)
        {
            return null;
        }
        var ports = PieceShapes.Ports(definition, placed.At, placed.Mirrored);
        return joint.A.Port >= 0 && joint.A.Port < ports.Count ? ports[joint.A.Port].Position : null;
    }

    /// <summary>
    /// The sense a piece curves, after mirroring: +1 or -1; a piece with no hand counts as +1.
    /// </summary>
    private static int Sense(PieceDefinition definition, bool mirrored)
    {
        // Math.Sign reduces any hand to -1, 0 or +1, and 0 becomes +1. For example, a hand of -3
        // on a mirrored piece gives +1.
        var hand = definition.Hand == 0 ? 1 : Math.Sign(definition.Hand);
        return mirrored ? -hand : hand;
    }

    /// <summary>
    /// Joins the invariant-formatted fragments of an issue's wording, so every message in
    /// this class reads the decimal points the same way regardless of the host's culture.
    /// </summary>
    private static string Text(params FormattableString[] parts)
    {
        var text = new System.Text.StringBuilder();
        foreach (var part in parts)
        {
            // Invariant formatting keeps 12.5 from reading as "12,5" on hosts that use a decimal
            // comma.
            text.Append(part.ToString(CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }
}
