using Avalonia;

namespace Conductor.Ui.Editors.Rendering;

/// <summary>One piece of track as the canvas draws it: its centreline in millimetres and the box round it.</summary>
public sealed class TrackPiece
{
    /// <summary>The centreline, in millimetres, as a polyline.</summary>
    public Point[] Centreline { get; init; } = [];

    /// <summary>
    /// Bounds is not worked out from Centreline here; whoever builds a piece sets it, for example
    /// with BoundsOf.
    /// </summary>
    public PieceKind Kind { get; init; }

    /// <summary>The box round <see cref="Centreline"/>, in millimetres.</summary>
    public Rect Bounds { get; init; }

    /// <summary>The smallest box holding every one of <paramref name="points"/>.</summary>
    public static Rect BoundsOf(Point[] points)
    {
        // Starting from the extremes lets the first point set every edge; an empty array leaves
        // them as they are.
        double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;

        foreach (var point in points)
        {
            left = Math.Min(left, point.X);
            top = Math.Min(top, point.Y);
            right = Math.Max(right, point.X);
            bottom = Math.Max(bottom, point.Y);
        }

        // Points (0,0) and (10,-5) give left 0, top -5, right 10, bottom 0.
        return new Rect(new Point(left, top), new Point(right, bottom));
    }
}
