using System.Collections.Immutable;
using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// Moves one board on the layout plan. After the move the board is snapped against every board that did not
/// travel with it. A board that sticks is bonded to the edge it met.
///
/// The boards bonded to the dragged one, directly or through others, travel with it and are not offered to it
/// as fixed ground.
/// </summary>
public sealed class MoveBoardCommand : IPlanCommand
{
    private readonly BoardId id;
    private readonly Point2 delta;
    private readonly double toleranceMm;

    /// <summary>
    /// Where the move stuck, or null when nothing was near enough to meet.
    /// </summary>
    public BoardSnapResult? Stuck { get; private set; }

    public MoveBoardCommand(BoardId id, Point2 delta, double toleranceMm = 25.0)
    {
        this.id = id;
        this.delta = delta;
        this.toleranceMm = toleranceMm;
    }

    public string Name => "Move the baseboard";

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        LayoutPlan moved = plan.MoveBoard(id, delta);

        // An unchanged plan or a board that is not on it leaves nothing to snap.
        if (ReferenceEquals(moved, plan) || moved.FindBoard(id) is not { } dragged)
        {
            return moved;
        }

        // Everything the board's bonds bring along, walked to its fixpoint.
        HashSet<BoardId> travelled = Travelling(plan, id);

        // The boards that stayed still: everything on the plan but the group the move carried.
        var fixedEdges = moved.Boards
            .Where(b => !travelled.Contains(b.Id))
            .Select(b => (b.Id, b.Outline))
            .ToList();

        // The dragged outline is offered after the move. The boards in its group are left out of
        // the fixed ground, so it cannot stick to a board that travelled with it.
        BoardSnapResult? snap =
            BoardSnap.Offer(dragged.Outline, fixedEdges, toleranceMm);

        // Each Apply overwrites this, with null when nothing was met, so it reports only the
        // latest application.
        Stuck = snap;

        if (snap is not { } s)
        {
            return moved;
        }

        // The snap's delta is a second move on top of the pointer's, and it goes through the same
        // MoveBoard.
        LayoutPlan settled = moved.MoveBoard(id, s.Delta);

        // Bonded, not merely left where the pointer stopped.
        return settled.Bond(new BoardEdge(id, s.MovingEdge), s.FixedEdge);
    }

    /// <summary>
    /// The boards a move of <paramref name="from"/> carries, which is <paramref name="from"/> itself and every
    /// board bonded to it, to the fixpoint.
    /// </summary>
    private static HashSet<BoardId> Travelling(LayoutPlan plan, BoardId from)
    {
        var travelled = new HashSet<BoardId> { from };
        var frontier = new Queue<BoardId>();
        frontier.Enqueue(from);

        while (frontier.Count > 0)
        {
            BoardId current = frontier.Dequeue();

            // Every bond is scanned for each board taken off the queue, so the walk costs boards
            // visited times bonds.
            foreach (BoardBond bond in plan.Bonds)
            {
                if (!bond.Touches(current))
                {
                    continue;
                }

                BoardId other = bond.Away(current).Board;

                // The starting board is already in the set. Add returns false for a board seen
                // before, so a cycle of bonds cannot loop and no board is queued twice.
                if (travelled.Add(other))
                {
                    frontier.Enqueue(other);
                }
            }
        }

        return travelled;
    }
}
