using System.Collections.Immutable;

namespace Conductor.Model;

/// <summary>
/// The whole diagram: every piece put down, how they are joined, and the signals on the line.
/// </summary>
/// <remarks>
/// Immutable. Every change — adding a track, moving one, setting the points — hands back a new
/// plan. Nothing can change a plan in place.
/// </remarks>
public sealed record LayoutPlan
{
    readonly ImmutableList<PlacedPiece> _pieces;
    readonly ImmutableHashSet<Joint> _joints;
    readonly ImmutableList<PlacedSignal> _signals;
    readonly ImmutableDictionary<Joint, RailSide> _insulations;
    readonly ImmutableDictionary<PortRef, double> _heights;
    readonly ImmutableList<Baseboard> _boards;
    readonly ImmutableHashSet<BoardBond> _bonds;
    /// <summary>
    /// This holds every port named by a joint. Join, Separate, Remove and Swap keep it in step with
    /// _joints so IsPortJoined is a single lookup.
    /// </summary>
    readonly ImmutableHashSet<PortRef> _joinedPorts;
    /// <summary>
    /// The counters only ever rise; removing a piece, signal or board never frees its id for reuse.
    /// </summary>
    readonly int _nextId;
    readonly int _nextSignalId;
    readonly int _nextBoardId;

    LayoutPlan(ImmutableList<PlacedPiece> pieces, ImmutableHashSet<Joint> joints,
        ImmutableHashSet<PortRef> joinedPorts, ImmutableDictionary<Joint, RailSide> insulations,
        ImmutableList<PlacedSignal> signals, ImmutableDictionary<PortRef, double> heights,
        ImmutableList<Baseboard> boards, ImmutableHashSet<BoardBond> bonds,
        int nextId, int nextSignalId, int nextBoardId)
    {
        _heights = heights; _pieces = pieces; _joints = joints; _signals = signals;
        _insulations = insulations;
        _boards = boards;
        _bonds = bonds;
        _joinedPorts = joinedPorts;
        _nextId = nextId;
        _nextSignalId = nextSignalId;
        _nextBoardId = nextBoardId;
    }

    public ImmutableList<PlacedPiece> Pieces => _pieces;
    public ImmutableHashSet<Joint> Joints => _joints;
    public ImmutableList<PlacedSignal> Signals => _signals;
    /// <summary>Which rail each joint insulates — only those that do; see <see cref="Insulate"/>.</summary>
    public ImmutableDictionary<Joint, RailSide> Insulations => _insulations;

    public static LayoutPlan Empty { get; } = new(
        ImmutableList<PlacedPiece>.Empty, ImmutableHashSet<Joint>.Empty,
        ImmutableHashSet<PortRef>.Empty, ImmutableDictionary<Joint, RailSide>.Empty,
        ImmutableList<PlacedSignal>.Empty, ImmutableDictionary<PortRef, double>.Empty,
        ImmutableList<Baseboard>.Empty, ImmutableHashSet<BoardBond>.Empty,
        nextId: 1, nextSignalId: 1, nextBoardId: 1);

    public int Count => Pieces.Count;

    /// <summary>The placed piece with this id, or null.</summary>
    public PlacedPiece? Find(PieceId id)
    {
        // A linear scan, so each lookup costs the number of pieces.
        foreach (var piece in Pieces)
            if (piece.Id == id) return piece;
        return null;
    }

    /// <summary>Puts down a piece, reporting the id it was given back alongside the new plan.</summary>
    public (LayoutPlan Plan, PieceId Piece) Add(string definitionCode, Placement at, bool mirrored = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(definitionCode);

        var id = new PieceId(_nextId);
        var piece = new PlacedPiece(id, definitionCode, at, mirrored);
        // The counter advances in the same new plan that holds the piece, so the returned id is
        // never handed out twice.
        return (With(pieces: Pieces.Add(piece), nextId: _nextId + 1), id);
    }

    /// <summary>Puts down a flexible path, with the id it is given back alongside the new plan.</summary>
    /// <remarks>
    /// A flex path is an ordinary piece under the code <c>FLEX</c> that carries
    /// <see cref="PlacedPiece.Flex"/>. It shares the id allocation of <see cref="Add"/>.
    /// </remarks>
    public (LayoutPlan Plan, PieceId Piece) AddFlex(FlexPath path, Placement at, bool mirrored = false)
    {
        ArgumentNullException.ThrowIfNull(path);

        var id = new PieceId(_nextId);
        var piece = new PlacedPiece(id, "FLEX", at, mirrored) { Flex = path };
        return (With(pieces: Pieces.Add(piece), nextId: _nextId + 1), id);
    }

    /// <summary>Puts down a piece drawn from its specification, reporting the id it was given back alongside the new plan.</summary>
    /// <remarks>
    /// The piece is placed under the code <c>SCHEM</c> and carries its <see cref="SchematicSpec"/>.
    /// Ids are allocated exactly as for <see cref="Add"/> — the two share the one counter.
    /// </remarks>
    public (LayoutPlan Plan, PieceId Piece) AddSchematic(SchematicSpec spec, Placement at,
        bool mirrored = false)
    {
        var id = new PieceId(_nextId);
        var piece = new PlacedPiece(id, "SCHEM", at, mirrored) { Schematic = spec };
        return (With(pieces: Pieces.Add(piece), nextId: _nextId + 1), id);
    }

    /// <summary>
    /// Gives a drawn piece a new specification — point angle, radius or length changed.
    /// </summary>
    /// <remarks>
    /// Every joint and every signal on the piece stays exactly where it was. Left unchanged when
    /// the piece is gone, is not schematic, or the specification is identical.
    /// </remarks>
    public LayoutPlan Respecify(PieceId id, SchematicSpec spec)
    {
        var piece = Find(id);
        // An identical spec returns this same plan, so callers can spot "no change" by reference.
        if (piece is null || !piece.IsSchematic || spec.Equals(piece.Schematic)) return this;

        var pieces = Pieces.Replace(piece, piece with { Schematic = spec });
        return With(pieces: pieces);
    }

    /// <summary>
    /// Gives a flexible piece a new shape — an end pulled elsewhere, or its bend changed.
    /// </summary>
    /// <remarks>
    /// Joints and signals on the piece are left as they were. Left unchanged when the piece is
    /// gone, is not flexible, or the path is identical.
    /// </remarks>
    public LayoutPlan Reshape(PieceId id, FlexPath path)
    {
        ArgumentNullException.ThrowIfNull(path);

        var piece = Find(id);
        if (piece is null || !piece.IsFlex || path.Equals(piece.Flex)) return this;

        var pieces = Pieces.Replace(piece, piece with { Flex = path });
        return With(pieces: pieces);
    }

    /// <summary>Takes a piece off the diagram, and every joint and signal that rested on it.</summary>
    public LayoutPlan Remove(PieceId id)
    {
        var piece = Find(id);
        if (piece is null) return this;

        var joints = Joints;
        var joinedPorts = _joinedPorts;
        var insulations = Insulations;

        // The loop walks the original set while the local copies shrink, so removing entries never
        // disturbs the iteration.
        foreach (var joint in Joints)
        {
            if (joint.A.Piece != id && joint.B.Piece != id) continue;

            joints = joints.Remove(joint);
            // Both ends are cleared, which includes the partner port on the other piece; that port
            // becomes free.
            joinedPorts = joinedPorts.Remove(joint.A).Remove(joint.B);
            insulations = insulations.Remove(joint);
        }

        var signals = Signals;
        foreach (var signal in Signals)
            if (signal.Where.Piece == id) signals = signals.Remove(signal);

        return With(pieces: Pieces.Remove(piece), joints: joints, joinedPorts: joinedPorts,
            insulations: insulations, signals: signals);
    }

    /// <summary>Joins two ports. Leaving either free is never an error; some scenic pieces end in the empty air.</summary>
    public LayoutPlan Join(PortRef a, PortRef b) =>
        With(joints: Joints.Add(Joint.Between(a, b)),
             joinedPorts: _joinedPorts.Add(a).Add(b));

    /// <summary>Separates two rails. Returns the plan unchanged if they were not joined.</summary>
    public LayoutPlan Separate(Joint joint)
    {
        if (!Joints.Contains(joint)) return this;

        // The insulation goes with the joint, so no setting is left behind on a joint that no
        // longer exists.
        return With(joints: Joints.Remove(joint),
                    joinedPorts: _joinedPorts.Remove(joint.A).Remove(joint.B),
                    insulations: Insulations.Remove(joint));
    }

    /// <summary>Moves a piece somewhere else, keeping whatever is joined to it joined.</summary>
    public LayoutPlan MovePiece(PieceId id, Placement to)
    {
        var piece = Find(id);
        if (piece is null || piece.At == to) return this;

        // Joints and signals name ports and pieces rather than positions, so they follow the piece
        // unchanged.
        var pieces = Pieces.Replace(piece, piece with { At = to });
        return With(pieces: pieces);
    }

    /// <summary>
    /// Replaces a piece with another type in the same position — salvaging its track when the
    /// definition allows it. Reports the plan unchanged if the piece is not placed here.
    /// </summary>
    /// <param name="portMap">
    /// For each port of the piece it replaces, the port of <paramref name="definitionCode"/>
    /// that corresponds to it. A port outside the map keeps its number.
    /// </param>
    public LayoutPlan Swap(PieceId id, string definitionCode, Placement at,
        bool mirrored, IReadOnlyList<int> portMap)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(definitionCode);
        ArgumentNullException.ThrowIfNull(portMap);

        var piece = Find(id);
        if (piece is null) return this;

        var joints = Joints;
        var joinedPorts = _joinedPorts;
        var insulations = Insulations;

        // Remap the ports the saved joints name, so the track stays on the right rails of the
        // replacement, carrying each joint's insulation with it.
        foreach (var joint in Joints)
        {
            var a = Remap(joint.A, id, portMap);
            var b = Remap(joint.B, id, portMap);
            // Only joints that touch this piece and whose port numbers actually change are
            // rewritten.
            if (a == joint.A && b == joint.B) continue;

            // This reads the original plan's insulations, because the local copy may already have
            // had this joint's entry removed.
            var side = InsulationAt(joint);
            var renewed = Joint.Between(a, b);

            joints = joints.Remove(joint).Add(renewed);
            // Ports are cleared here and rebuilt from the final joint set below. A port that one
            // remapped joint gives up but another lands on is therefore not lost.
            joinedPorts = joinedPorts.Remove(joint.A).Remove(joint.B);
            insulations = insulations.Remove(joint);
            if (side != RailSide.None) insulations = insulations.SetItem(renewed, side);
        }
        // Every port of every surviving joint is put back, which undoes any over-eager clearing
        // above.
        foreach (var joint in joints)
            joinedPorts = joinedPorts.Add(joint.A).Add(joint.B);

        // Heights move with the joints they belong to, or a joint would have two ends at two heights.
        var heights = Heights.RemoveRange(Heights.Keys.Where(port => port.Piece == id))
            .SetItems(Heights.Where(height => height.Key.Piece == id)
                .Select(height => KeyValuePair.Create(Remap(height.Key, id, portMap), height.Value)));

        // The piece is built afresh, so no Flex path or Schematic spec carries over from the one
        // it replaces.
        var replacement = new PlacedPiece(id, definitionCode, at, mirrored);
        return With(pieces: Pieces.Replace(piece, replacement), joints: joints,
            joinedPorts: joinedPorts, insulations: insulations, heights: heights);
    }

    /// <summary>The port on the new piece corresponding to the one a joint named on the old.</summary>
    static PortRef Remap(PortRef port, PieceId id, IReadOnlyList<int> portMap) =>
        port.Piece == id && port.Port >= 0 && port.Port < portMap.Count
            ? new PortRef(id, portMap[port.Port])
            : port;

    // -------------------------------------------- the height of every joint

    /// <summary>
    /// Where each port sits, in millimetres above the level line — one absent rests on the line.
    /// </summary>
    public ImmutableDictionary<PortRef, double> Heights => _heights;

    /// <summary>
    /// Raises or drops a port, and every port joined to it — a joint is two ends at one height,
    /// so there is no way to set one alone.
    /// </summary>
    public LayoutPlan SetHeight(PortRef port, double heightMm)
    {
        // The port itself is written even when it has no joint.
        var heights = Write(Heights, port, heightMm);

        // Only direct partners are raised with it; the height is not passed on further along the
        // line.
        foreach (var joint in Joints)
        {
            if (joint.A == port) heights = Write(heights, joint.B, heightMm);
            else if (joint.B == port) heights = Write(heights, joint.A, heightMm);
        }

        // SetItem hands back the same dictionary when the value is unchanged, so an unchanged
        // height returns this plan.
        return ReferenceEquals(heights, Heights) ? this : With(heights: heights);
    }

    /// <summary>The height of a port, resting on the level line where none has been set.</summary>
    public double HeightAt(PortRef port) => Heights.GetValueOrDefault(port);

    /// <summary>Records the height of one port.</summary>
    static ImmutableDictionary<PortRef, double> Write(
        ImmutableDictionary<PortRef, double> heights, PortRef port, double heightMm) =>
        heights.SetItem(port, heightMm);

    // ----------------------------------------------------- the baseboards

    /// <summary>Where the track is built, in the order they went down. Empty is a layout with no boards at all.</summary>
    public ImmutableList<Baseboard> Boards => _boards;

    /// <summary>The joins between them. Unordered; held in a set so the same join cannot be made twice.</summary>
    public ImmutableHashSet<BoardBond> Bonds => _bonds;

    /// <summary>The board with this id, or null.</summary>
    public Baseboard? FindBoard(BoardId id)
    {
        foreach (var board in Boards)
            if (board.Id == id) return board;

        return null;
    }

    /// <summary>Lays down a flat board for the track to be drawn onto, with the id it is given back alongside the new plan.</summary>
    public (LayoutPlan Plan, BoardId Board) AddBoard(string name, ImmutableArray<Point2> outline)
    {
        // Fewer than three corners throws here. ReshapeBoard instead ignores such an outline and
        // leaves the board as it was.
        if (outline.Length < 3) throw new ArgumentException(
            "A baseboard needs at least three corners.", nameof(outline));

        var id = new BoardId(_nextBoardId);
        // A null name is stored as empty, as RenameBoard also does.
        var board = new Baseboard(id, name ?? string.Empty, outline);

        return (With(boards: Boards.Add(board), nextBoardId: _nextBoardId + 1), id);
    }

    /// <summary>
    /// Moves a board together with every board bonded to it, directly or through others, as one.
    /// </summary>
    /// <remarks>
    /// This is how a section of a layout stays joined while things are dragged about: bond two
    /// boards that meet and they stay together from then on.
    ///
    /// There is no snapping and no overlap check. Two boards left a little apart are simply two
    /// boards, which is to be allowed rather than corrected.
    /// </remarks>
    public LayoutPlan MoveBoard(BoardId id, Point2 delta)
    {
        if (FindBoard(id) is null || (delta.X == 0.0 && delta.Y == 0.0)) return this;

        // Gather everything that is bonded to it, by one and then another. A set, because boards
        // can be bonded in a ring, and following a neighbour back to where the queue began is the
        // normal case rather than an error — it staying in the set keeps it from being walked twice.
        var moved = new HashSet<BoardId> { id };
        // A breadth-first walk over bonds, starting from the board itself.
        var frontier = new Queue<BoardId>();
        frontier.Enqueue(id);

        while (frontier.Count > 0)
        {
            var here = frontier.Dequeue();

            // Every bond is scanned for each board reached, so the cost is boards reached times
            // bonds.
            foreach (var bond in Bonds)
            {
                if (!bond.Touches(here)) continue;

                var neighbour = bond.Away(here).Board;
                // Add returns false for a board already gathered, which is what stops a ring of
                // bonds from looping.
                if (moved.Add(neighbour)) frontier.Enqueue(neighbour);
            }
        }

        // A list, so the boards keep the order they were laid down in.
        var boards = Boards;
        // The loop walks the original list while the local copy is replaced into, which keeps the
        // laying-down order.
        foreach (var board in Boards)
            if (moved.Contains(board.Id)) boards = boards.Replace(board, board.MovedBy(delta));

        return With(boards: boards);
    }

    /// <summary>Gives a board's outline another polygon.</summary>
    /// <remarks>
    /// Reshaping keeps all that board's place in the layout, but a bond is stored on an edge by
    /// its index, and a new outline can have fewer corners. A bond whose edge is no longer there
    /// is dropped rather than naming whatever edge happens to share its number now.
    /// </remarks>
    public LayoutPlan ReshapeBoard(BoardId id, ImmutableArray<Point2> outline)
    {
        var board = FindBoard(id);
        if (board is null || outline.Length < 3
            || outline.SequenceEqual(board.Outline)) return this;

        var bonds = Bonds;
        foreach (var bond in Bonds)
        {
            // Bond refuses a board bonded to itself, so at most one end of any bond is this board.
            var edge = bond.A.Board == id ? bond.A
                : bond.B.Board == id ? bond.B
                : (BoardEdge?)null;

            // For example, reshaping a square into a triangle drops bonds on edge 3 but keeps
            // those on edges 0 to 2.
            if (edge is { Index: var index } && index >= outline.Length)
                bonds = bonds.Remove(bond);
        }

        return With(boards: Boards.Replace(board, board with { Outline = outline }),
                    bonds: bonds);
    }

    /// <summary>Gives a board a new name; a no-op for a board that is not here, or one it already has.</summary>
    public LayoutPlan RenameBoard(BoardId id, string name)
    {
        var board = FindBoard(id);
        if (board is null || board.Name == (name ?? string.Empty)) return this;

        return With(boards: Boards.Replace(board, board with { Name = name ?? string.Empty }));
    }

    /// <summary>Takes a board off the layout, and every bond made at it.</summary>
    /// <remarks>
    /// Taking the bonds out is the same decision <see cref="Remove(PieceId)"/> makes about the
    /// joints of a removed piece: the plan never keeps a bond to a board that is no longer there.
    /// </remarks>
    public LayoutPlan RemoveBoard(BoardId id)
    {
        var board = FindBoard(id);
        if (board is null) return this;

        var bonds = Bonds;
        // Each bond touching the board is dropped, whichever end it is on.
        foreach (var bond in Bonds)
            if (bond.Touches(id)) bonds = bonds.Remove(bond);

        return With(boards: Boards.Remove(board), bonds: bonds);
    }

    /// <summary>
    /// Lays two boards edge to edge, so they are carried together.
    /// </summary>
    /// <remarks>
    /// No snapping and no overlap check: the two edges are meant to lie where they are laid, and
    /// a gap between two boards is a real thing — a road between them, a tunnel under one — not
    /// a mistake to be pulled shut. Bonding board to itself is refused, which is the one mistake
    /// that is unambiguous.
    /// </remarks>
    public LayoutPlan Bond(BoardEdge a, BoardEdge b)
    {
        if (a.Board == b.Board) return this;

        // Between puts the two edges in order, so the same pair given either way round is added
        // once.
        return With(bonds: Bonds.Add(BoardBond.Between(a, b)));
    }

    /// <summary>Undoes one bond.</summary>
    public LayoutPlan Unbond(BoardBond bond)
    {
        if (!Bonds.Contains(bond)) return this;

        return With(bonds: Bonds.Remove(bond));
    }

    // -------------------------------------------------- the track circuits

    /// <summary>
    /// The rail a joint insulates, or <see cref="RailSide.None"/> where it leaves both.
    /// </summary>
    public RailSide InsulationAt(Joint joint) =>
        Insulations.TryGetValue(joint, out var side) ? side : RailSide.None;

    /// <summary>Sets the insulation on a joint. None joins the rails; see <see cref="Insulations"/>.</summary>
    public LayoutPlan Insulate(Joint joint, RailSide side)
    {
        if (!Joints.Contains(joint)) return this;

        // None is stored as no entry, so Insulations only ever holds joints that actually cut.
        var insulations = side == RailSide.None
            ? Insulations.Remove(joint)
            : Insulations.SetItem(joint, side);

        // When neither the remove nor the set changes the dictionary, the same instance comes back
        // and so does this plan.
        return ReferenceEquals(insulations, Insulations) ? this : With(insulations: insulations);
    }

    // ------------------------------------------------------------- signals

    /// <summary>Puts a signal down beside the line, reporting the id it was given back alongside the new plan.</summary>
    /// <param name="leftHand">
    /// Which side of the track the mast stands on — the left when left unsaid. Kept with the
    /// signal; it plays no other part in the layout.
    /// </param>
    public (LayoutPlan Plan, SignalId Signal) AddSignal(TrackPosition where, SignalKind kind, string name,
        bool leftHand = true)
    {
        // Signals draw on their own counter, separate from piece ids.
        var id = new SignalId(_nextSignalId);
        var signal = new PlacedSignal(id, where, kind, name ?? string.Empty, leftHand);

        return (With(signals: Signals.Add(signal), nextSignalId: _nextSignalId + 1), id);
    }

    /// <summary>The signal with this id, or null.</summary>
    public PlacedSignal? FindSignal(SignalId id)
    {
        foreach (var signal in Signals)
            if (signal.Id == id) return signal;
        return null;
    }

    /// <summary>
    /// Puts a signal's record back in place — its name, its setting or its position changed —
    /// keeping its id and everything the plan already knows about it.
    /// </summary>
    /// <remarks>
    /// Left unchanged when the signal is not on the diagram, rather than a new signal being
    /// put down where there was none, or when the record is equal to the one already there.
    /// </remarks>
    public LayoutPlan ReplaceSignal(PlacedSignal signal)
    {
        ArgumentNullException.ThrowIfNull(signal);

        var existing = FindSignal(signal.Id);
        // Record equality compares every field, so an identical record leaves the plan untouched.
        if (existing is null || existing == signal) return this;

        return With(signals: Signals.Replace(existing, signal));
    }

    /// <summary>Takes a signal off the layout.</summary>
    public LayoutPlan RemoveSignal(SignalId id)
    {
        var signal = FindSignal(id);
        return signal is null ? this : With(signals: Signals.Remove(signal));
    }

    /// <summary>The same plan with the next ids to be given out set, so a loader can lay pieces, signals and boards back under their saved ids.</summary>
    public LayoutPlan NumberedFrom(int? nextId = null, int? nextSignalId = null, int? nextBoardId = null) =>
        With(nextId: nextId, nextSignalId: nextSignalId, nextBoardId: nextBoardId);

    // ------------------------------------------------------------ internal

    LayoutPlan With(
        ImmutableList<PlacedPiece>? pieces = null,
        ImmutableHashSet<Joint>? joints = null,
        ImmutableHashSet<PortRef>? joinedPorts = null,
        ImmutableDictionary<Joint, RailSide>? insulations = null,
        ImmutableList<PlacedSignal>? signals = null,
        ImmutableDictionary<PortRef, double>? heights = null,
        ImmutableList<Baseboard>? boards = null,
        ImmutableHashSet<BoardBond>? bonds = null,
        int? nextId = null, int? nextSignalId = null, int? nextBoardId = null) => new(
            pieces ?? Pieces,
            joints ?? Joints,
            joinedPorts ?? _joinedPorts,
            insulations ?? Insulations,
            signals ?? Signals,
            heights ?? Heights,
            boards ?? Boards,
            bonds ?? Bonds,
            nextId ?? _nextId,
            nextSignalId ?? _nextSignalId,
            nextBoardId ?? _nextBoardId);

    /// <summary>
    /// This is true for any port named by a joint, with no check on which piece it belongs to.
    /// </summary>
    public bool IsPortJoined(PortRef port) => _joinedPorts.Contains(port);
}

/// <summary>One junction between two rails.</summary>
/// <remarks>
/// The two ends are stored in a fixed order, so the same junction is always the same value
/// whichever way it was made.
/// </remarks>
public readonly record struct Joint
{
    /// <summary>
    /// The constructor is private, so every Joint is made through Between and its ends are always
    /// ordered; default(Joint) is the only exception.
    /// </summary>
    Joint(PortRef a, PortRef b)
    {
        A = a; B = b;
    }

    public PortRef A { get; }
    public PortRef B { get; }

    /// <summary>The two ends of a junction, ordered so a junction has one value regardless of how it was made.</summary>
    public static Joint Between(PortRef a, PortRef b) =>
        (a.Piece.Value, a.Port).CompareTo((b.Piece.Value, b.Port)) <= 0
            ? new Joint(a, b)
            : new Joint(b, a);

    public override string ToString() => $"{A} - {B}";
}
