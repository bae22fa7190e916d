using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>
/// Reads the plan's port heights as slopes and crossings. A report only: nothing here moves a port.
/// </summary>
public static class Levels
{
    /// <summary>
    /// The slope of a piece's main road, rising from its entry (port 0) to its main exit (port 1); unknown
    /// when the piece or its definition cannot be found.
    /// </summary>
    public static Gradient GradientOf(LayoutPlan plan, TrackLibrary library, PieceId id)
    {
        if (plan.Find(id) is not { } piece || library.DefinitionFor(piece) is not { } definition) return default;
        var length = PieceShapes.MainRoadLengthMm(definition);
        // Guards the division below. A zero-length road reads as unknown, like a missing piece.
        if (length <= 0) return default;
        var rise = plan.HeightAt(new PortRef(id, 1)) - plan.HeightAt(new PortRef(id, 0));
        // Rise per length in thousandths: 12 mm over 600 mm gives 20.
        return new Gradient(rise / length * 1000.0, true);
    }

    /// <summary>
    /// Every place one piece's road crosses another's with less than <paramref name="clearanceMm"/> between
    /// their heights there — a level crossing of two roads counts, with no clearance at all. Heights run
    /// evenly along each road from its entry port to its exit port.
    /// </summary>
    public static IReadOnlyList<Crossing> Clearances(LayoutPlan plan, TrackLibrary library, double clearanceMm = 60)
    {
        var roads = new List<(PieceId Piece, Point2[] Points, double From, double To)>();
        foreach (var piece in plan.Pieces)
        {
            if (library.DefinitionFor(piece) is not { } definition) continue;
            var lines = PieceShapes.Roads(definition, piece.At, piece.Mirrored);
            for (var road = 0; road < lines.Count; road++)
            {
                // Road k runs from port 0 to port k+1, so the order of Roads must match the exit
                // port numbers.
                roads.Add((piece.Id, lines[road], plan.HeightAt(new PortRef(piece.Id, 0)),
                    plan.HeightAt(new PortRef(piece.Id, road + 1))));
            }
        }

        var found = new List<Crossing>();
        for (var i = 0; i < roads.Count; i++)
        {
            // Starting at i + 1 visits each pair of roads once.
            for (var j = i + 1; j < roads.Count; j++)
            {
                // Roads of the same piece are never tested against each other.
                if (roads[i].Piece == roads[j].Piece) continue;
                if (Cross(roads[i].Points, roads[j].Points) is not { } hit) continue;
                // Height runs linearly along the road. From 0 to 40, a hit a quarter along gives
                // 10.
                var a = roads[i].From + (roads[i].To - roads[i].From) * hit.AlongA;
                var b = roads[j].From + (roads[j].To - roads[j].From) * hit.AlongB;
                var gap = Math.Abs(a - b);
                // A gap exactly equal to the clearance is not reported.
                if (gap >= clearanceMm) continue;
                // The higher road's piece goes first; at equal heights, road i's piece does.
                found.Add(a >= b
                    ? new Crossing(roads[i].Piece, roads[j].Piece, hit.Where, gap)
                    : new Crossing(roads[j].Piece, roads[i].Piece, hit.Where, gap));
            }
        }
        return found;
    }

    /// <summary>
    /// The first place two polylines cross, away from their ends, with how far along each it lies as a
    /// fraction of that polyline's length; null when they do not.
    /// </summary>
    private static (Point2 Where, double AlongA, double AlongB)? Cross(Point2[] a, Point2[] b)
    {
        // Hits within this fraction of either polyline's ends are ignored, so roads that merely
        // meet end to end are not reported.
        const double Ends = 1e-6;
        double lengthA = Polyline.Length(a), lengthB = Polyline.Length(b), walkedA = 0;
        if (lengthA <= 0 || lengthB <= 0) return null;
        for (var i = 1; i < a.Length; i++)
        {
            Point2 p = a[i - 1], r = new(a[i].X - p.X, a[i].Y - p.Y);
            double walkedB = 0;
            for (var j = 1; j < b.Length; j++)
            {
                Point2 q = b[j - 1], s = new(b[j].X - q.X, b[j].Y - q.Y);
                var denominator = r.X * s.Y - r.Y * s.X;
                // Parallel and collinear segments are skipped, so roads running along each other
                // never count as a crossing.
                if (Math.Abs(denominator) > 1e-12)
                {
                    var t = ((q.X - p.X) * s.Y - (q.Y - p.Y) * s.X) / denominator;
                    var u = ((q.X - p.X) * r.Y - (q.Y - p.Y) * r.X) / denominator;
                    var stepA = Math.Sqrt(r.X * r.X + r.Y * r.Y);
                    var stepB = Math.Sqrt(s.X * s.X + s.Y * s.Y);
                    var alongA = (walkedA + t * stepA) / lengthA;
                    var alongB = (walkedB + u * stepB) / lengthB;
                    if (t >= 0 && t <= 1 && u >= 0 && u <= 1
                        && alongA > Ends && alongA < 1 - Ends && alongB > Ends && alongB < 1 - Ends)
                    {
                        // Only the first hit is returned; further crossings between the same two
                        // roads go unreported.
                        return (new Point2(p.X + t * r.X, p.Y + t * r.Y), alongA, alongB);
                    }
                }
                walkedB += q.DistanceTo(b[j]);
            }
            walkedA += p.DistanceTo(a[i]);
        }
        return null;
    }
}
