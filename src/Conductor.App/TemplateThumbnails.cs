using System.Collections.Immutable;
using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// The faces the Quick Layout wizard shows for each shape. Each one is the real answer
/// for the owner's catalogue, computed by the same code that would build it, so the
/// picture can never promise a track the wizard cannot lay.
/// </summary>
public static class TemplateThumbnails
{
    /// <summary>
    /// The road lines of <paramref name="template"/> laid in the owner's
    /// <paramref name="library"/>, sized into a unit box. An empty result is a truthful
    /// answer - the layout simply does not fit.
    /// </summary>
    public static IReadOnlyList<Point2[]> Draw(TrackLibrary library, LayoutTemplate template)
    {
        ArgumentNullException.ThrowIfNull(library);
        // Offer against an empty plan, so the picture ignores whatever the owner has already laid.
        TemplateOffer offer = Templates.Offer(LayoutPlan.Empty, library, template, Placement.Default);
        if (!offer.Possible || offer.Command is null)
        {
            return [];
        }
        LayoutPlan laid = offer.Command.Apply(LayoutPlan.Empty);
        List<Point2[]> roads = [];
        foreach (PlacedPiece piece in laid.Pieces)
        {
            // Pieces with no definition in the library are left out of the picture.
            PieceDefinition? definition = TrackLibraryPieces.DefinitionFor(library, piece);
            if (definition is null)
            {
                continue;
            }
            foreach (Point2[] centreline in PieceShapes.Roads(definition, piece.At, piece.Mirrored))
            {
                roads.Add(centreline);
            }
        }
        return Normalise(roads);
    }

    /// <summary>Fit the whole shape, whatever its handedness, into the unit box.</summary>
    private static IReadOnlyList<Point2[]> Normalise(List<Point2[]> roads)
    {
        // Without this, the bounds below would stay at MaxValue and MinValue.
        if (roads.Count == 0)
        {
            return Array.Empty<Point2[]>();
        }
        double minX = double.MaxValue;
        double maxX = double.MinValue;
        double minY = double.MaxValue;
        double maxY = double.MinValue;
        foreach (Point2[] road in roads)
        {
            foreach (Point2 point in road)
            {
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
            }
        }
        // Floor each span so a shape with no extent on one axis, such as a single straight along
        // X, still gets a finite scale instead of dividing by zero.
        double width = Math.Max(maxX - minX, 1e-6);
        double height = Math.Max(maxY - minY, 1e-6);
        // One scale for both axes keeps the aspect ratio: a 4 by 2 shape gets scale 0.25 and
        // becomes 1 by 0.5.
        double scale = 1d / Math.Max(width, height);
        // Centre the shorter side in the box: for that 0.5 height, top is (1 - 0.5) / 2 = 0.25.
        double left = (1d - width * scale) / 2d;
        double top = (1d - height * scale) / 2d;
        ImmutableArray<Point2[]>.Builder result = ImmutableArray.CreateBuilder<Point2[]>(roads.Count);
        foreach (Point2[] road in roads)
        {
            Point2[] scaled = new Point2[road.Length];
            for (int i = 0; i < road.Length; i++)
            {
                scaled[i] = new Point2(
                    (road[i].X - minX) * scale + left,
                    (road[i].Y - minY) * scale + top);
            }
            result.Add(scaled);
        }
        return result.ToImmutable();
    }
}
