using System.Collections.Immutable;
using System.Globalization;
using Conductor.Model;

namespace Conductor.Topology;

/// <summary>Identifies one continuous run of track — a prospective detection block.</summary>
/// <remarks>
/// Runs are measured without reference to any locomotive.
/// </remarks>
public readonly record struct BlockId(int Value)
{
    /// <summary>The block reported for a piece the map does not know.</summary>
    public static BlockId None => new(0);

    public override string ToString() => string.Create(
        CultureInfo.InvariantCulture, $"B{Value}");
}

/// <summary>One run of track between insulated joints.</summary>
public sealed record TrackBlock
{
    public required BlockId Id { get; init; }

    /// <summary>The pieces the run occupies, wherever they are on the layout.</summary>
    public required ImmutableArray<PieceId> Pieces { get; init; }

    /// <summary>Its insulated joints, in whichever order they are met.</summary>
    public required ImmutableArray<Joint> Boundaries { get; init; }

    /// <summary>Total road length of the run, so a turn-out's legs both count.</summary>
    public required double LengthMm { get; init; }

    /// <summary>The longest unbroken stretch of road the block's pieces form along the graph's edges.</summary>
    public required double LongestRunMm { get; init; }

    /// <summary>How many pieces the run occupies.</summary>
    public int PieceCount => Pieces.Length;

    public override string ToString() => string.Create(
        CultureInfo.InvariantCulture,
        $"{Id}  {PieceCount} pieces  {LengthMm:0} mm  longest run {LongestRunMm:0} mm");
}

/// <summary>
/// The block map: a plan carved into runs of track between insulated joints.
///
/// Pieces joined by a joint that no insulation cuts are fused into one run; a joint that an
/// insulation cuts is a boundary of the runs on either side.
/// </summary>
public sealed class BlockMap
{
    /// <summary>An empty map, for a layout with nothing on it.</summary>
    public static BlockMap Empty { get; } = new(
        ImmutableArray<TrackBlock>.Empty,
        new Dictionary<PieceId, BlockId>());

    /// <summary>
    /// Holds every piece of the plan, each mapped to its block, so Of answers None only for pieces
    /// outside the plan.
    /// </summary>
    private readonly Dictionary<PieceId, BlockId> _byPiece;

    private BlockMap(
        ImmutableArray<TrackBlock> blocks, Dictionary<PieceId, BlockId> byPiece)
    {
        Blocks = blocks;
        _byPiece = byPiece;
    }

    /// <summary>Every block, in reading order.</summary>
    public ImmutableArray<TrackBlock> Blocks { get; }

    /// <summary>How many blocks the layout has.</summary>
    public int Count => Blocks.Length;

    /// <summary>The block a piece belongs to, or <see cref="BlockId.None"/> for an unknown one.</summary>
    public BlockId Of(PieceId piece) =>
        _byPiece.TryGetValue(piece, out BlockId block) ? block : BlockId.None;

    /// <summary>A block by its identifier, or <c>null</c>.</summary>
    public TrackBlock? Find(BlockId id)
    {
        foreach (TrackBlock block in Blocks)
        {
            if (block.Id == id)
            {
                return block;
            }
        }

        return null;
    }

    /// <summary>The block whose longest run is shortest.</summary>
    public TrackBlock? Tightest()
    {
        TrackBlock? tightest = null;
        foreach (TrackBlock block in Blocks)
        {
            if (tightest is null || block.LongestRunMm < tightest.LongestRunMm)
            {
                tightest = block;
            }
        }

        return tightest;
    }

    /// <summary>Carves a plan into its blocks.</summary>
    /// <remarks>
    /// A block's length is the sum of its pieces' road lengths; its longest run is read from the
    /// spans of the graph's edges.
    /// </remarks>
    public static BlockMap Build(LayoutPlan plan, TrackGraph graph)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(graph);

        // An empty plan gets the shared Empty map and never reaches the union-find below.
        if (plan.Count == 0)
        {
            return Empty;
        }

        // Every piece starts as its own root; Find and Union index this dictionary directly, so it
        // must hold every piece first.
        var parent = new Dictionary<PieceId, PieceId>(plan.Count);
        foreach (PlacedPiece placed in plan.Pieces)
        {
            parent[placed.Id] = placed.Id;
        }

        // Union first: a joint that no insulation cuts fuses the pieces on its two sides into
        // one run; a cut joint keeps them apart.
        foreach (Joint joint in plan.Joints)
        {
            if (!RailSides.Cuts(plan.InsulationAt(joint)))
            {
                Union(parent, joint.A.Piece, joint.B.Piece);
            }
        }

        // Group the pieces by the root of their run.
        var byRoot = new Dictionary<PieceId, List<PieceId>>();
        foreach (PlacedPiece placed in plan.Pieces)
        {
            // Find also shortens the paths it walks, so later lookups in the same run are quicker.
            PieceId root = Find(parent, placed.Id);
            if (!byRoot.TryGetValue(root, out List<PieceId>? members))
            {
                members = [];
                byRoot[root] = members;
            }

            members.Add(placed.Id);
        }

        // Numbered in piece order: the smallest piece a run contains decides its place.
        List<List<PieceId>> runs = byRoot.Values
            .Select(member => { member.Sort((x, y) => x.Value.CompareTo(y.Value)); return member; })
            .OrderBy(member => member[0].Value)
            .ToList();

        var byPiece = new Dictionary<PieceId, BlockId>(plan.Count);
        for (int index = 0; index < runs.Count; index++)
        {
            // Numbering starts at 1 so no real block ever equals BlockId.None, which is 0; Of and
            // Offer rely on that.
            var id = new BlockId(index + 1);
            foreach (PieceId piece in runs[index])
            {
                byPiece[piece] = id;
            }
        }

        Dictionary<BlockId, double> longest = LongestRuns(graph, byPiece);

        ImmutableArray<TrackBlock>.Builder blocks =
            ImmutableArray.CreateBuilder<TrackBlock>(runs.Count);
        for (int index = 0; index < runs.Count; index++)
        {
            var id = new BlockId(index + 1);
            List<PieceId> members = runs[index];

            double length = 0;
            foreach (PieceId piece in members)
            {
                // A piece without geometry adds nothing to the length but still belongs to the
                // block.
                PieceGeometry? geometry = graph.Geometry.Find(piece);
                if (geometry is null)
                {
                    continue;
                }

                // Every road of a piece is added, so a turn-out with legs of 150 and 160 mm adds
                // 310 mm.
                foreach (double roadLength in geometry.RoadLengthMm)
                {
                    length += roadLength;
                }
            }

            // Boundaries are the joints an insulation cuts that have an end in this block.
            ImmutableArray<Joint>.Builder boundaries = ImmutableArray.CreateBuilder<Joint>();
            // A cut joint between two blocks is listed in the Boundaries of both.
            foreach (Joint joint in plan.Joints)
            {
                if (!RailSides.Cuts(plan.InsulationAt(joint)))
                {
                    continue;
                }

                if ((byPiece.TryGetValue(joint.A.Piece, out BlockId fromA) && fromA == id)
                    || (byPiece.TryGetValue(joint.B.Piece, out BlockId fromB) && fromB == id))
                {
                    boundaries.Add(joint);
                }
            }

            blocks.Add(new TrackBlock
            {
                Id = id,
                Pieces = System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(members.ToArray()),
                Boundaries = boundaries.ToImmutable(),
                LengthMm = length,
                LongestRunMm = longest.TryGetValue(id, out double run) ? run : length,
            });
        }

        return new BlockMap(blocks.ToImmutable(), byPiece);
    }

    /// <summary>
    /// The longest unbroken stretch of road each block's pieces form.
    ///
    /// A pass over the graph's edges, attributing each span to its piece's block and closing a
    /// run at a block change.
    /// </summary>
    private static Dictionary<BlockId, double> LongestRuns(
        TrackGraph graph, Dictionary<PieceId, BlockId> byPiece)
    {
        var best = new Dictionary<BlockId, double>();
        foreach (GraphEdge edge in graph.Edges)
        {
            // Starting at None means the first block change offers nothing, because Offer drops
            // None.
            BlockId current = BlockId.None;
            double running = 0;
            foreach (RoadSpan span in edge.Spans)
            {
                BlockId block = byPiece.TryGetValue(span.Road.Piece, out BlockId owner)
                    ? owner : BlockId.None;
                // A block's run closes whenever another block intervenes, and it also closes at
                // the end of every edge. For example, spans B1 100, B1 50, B2 30, B1 80 offer B1
                // 150 and then 80, and B1 keeps 150.
                if (block != current)
                {
                    Offer(best, current, running);
                    current = block;
                    running = 0;
                }

                running += span.LengthMm;
            }

            Offer(best, current, running);
        }

        return best;
    }

    private static void Offer(Dictionary<BlockId, double> best, BlockId block, double run)
    {
        // Spans on unknown pieces and empty runs are never recorded.
        if (block == BlockId.None || run <= 0)
        {
            return;
        }

        // Only the largest run offered for a block is kept.
        if (!best.TryGetValue(block, out double existing) || run > existing)
        {
            best[block] = run;
        }
    }

    /// <summary>
    /// Two passes: the first finds the root and the second points every node on the path straight
    /// at it. The dictionary indexer throws for an id that is not a key, so callers must pass plan
    /// pieces only.
    /// </summary>
    private static PieceId Find(Dictionary<PieceId, PieceId> parent, PieceId id)
    {
        PieceId root = id;
        while (parent[root] != root)
        {
            root = parent[root];
        }

        while (parent[id] != root)
        {
            PieceId next = parent[id];
            parent[id] = root;
            id = next;
        }

        return root;
    }

    private static void Union(Dictionary<PieceId, PieceId> parent, PieceId a, PieceId b)
    {
        // A joint with an end outside the plan fuses nothing.
        if (!parent.ContainsKey(a) || !parent.ContainsKey(b))
        {
            return;
        }

        PieceId rootA = Find(parent, a);
        PieceId rootB = Find(parent, b);
        if (rootA == rootB)
        {
            return;
        }

        // The lower value wins, so a block is known by the smallest piece it contains.
        if (rootA.Value < rootB.Value)
        {
            parent[rootB] = rootA;
        }
        else
        {
            parent[rootA] = rootB;
        }
    }
}
