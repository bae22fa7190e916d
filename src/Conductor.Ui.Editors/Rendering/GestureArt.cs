using System;
using System.Collections.Generic;
using Conductor.Model;

namespace Conductor.Ui.Editors.Rendering;

/// <summary>
/// The small pictures in the tool palette that show HOW a tool is used: a dashed box is "drag a
/// box", a dot with a ring is "click the point", a pointer is "drag". They are drawn from
/// their own lines and dots.
/// </summary>
public static class GestureArt
{
    /// <summary>The art for one gesture, in the unit square.</summary>
    public static ToolArt Art(GestureHint gesture) => gesture switch
    {
        GestureHint.DragBox => DragBox(),
        GestureHint.ClickTwoEnds => ClickTwoEnds(),
        GestureHint.ClickOnce => ClickOnce(),
        GestureHint.DragAlong => DragAlong(),
        GestureHint.DragHandle => DragHandle(),
        GestureHint.ClickThenType => ClickThenType(),
        _ => ToolArt.Empty,
    };

    /// <summary>The words that go with the picture.</summary>
    public static string Caption(this GestureHint gesture) => gesture switch
    {
        GestureHint.DragBox => "press, drag a box, let go",
        GestureHint.ClickTwoEnds => "click one end, then the other",
        GestureHint.ClickOnce => "one click",
        GestureHint.DragAlong => "take hold and slide it",
        GestureHint.DragHandle => "take hold and move it",
        GestureHint.ClickThenType => "click, then type a number",
        _ => string.Empty,
    };

    /// <summary>
    /// The dot marks the corner where the press starts, and the solid line runs from it to the
    /// pointer tip. The tip stops at (0.7, 0.66), inside the far corner (0.76, 0.74), so the arrow
    /// reads as still dragging. The pointer reaches at most 0.13 right and 0.16 down from its tip,
    /// so it ends at (0.83, 0.82) and stays in the square.
    /// </summary>
    private static ToolArt DragBox() => new(
        // A frame being drawn, with its corner followed by the pointer down and across.
        new IconStroke[]
        {
            new(new Point2[] { new(0.14, 0.22), new(0.76, 0.22), new(0.76, 0.74), new(0.14, 0.74) }, Closed: true, Dashed: true),
            new(new Point2[] { new(0.14, 0.22), new(0.7, 0.66) }, Weight: 0.8),
            Pointer(new Point2(0.7, 0.66)),
        },
        new[] { new IconDot(new Point2(0.14, 0.22), Radius: 0.05) });

    /// <summary>
    /// The dashed route starts and ends exactly where the solid stubs end. Each end has a filled
    /// dot of radius 0.07 and a ring of radius 0.13 around the same centre, so the two read as one
    /// ringed point.
    /// </summary>
    private static ToolArt ClickTwoEnds() => new(
        // Two ends ringed, and the dashed route between them.
        new IconStroke[]
        {
            new(new Point2[] { new(0.1, 0.62), new(0.3, 0.62) }, Weight: 1.4),
            new(new Point2[] { new(0.66, 0.34), new(0.88, 0.34) }, Weight: 1.4),
            new(new Point2[] { new(0.3, 0.62), new(0.48, 0.6), new(0.66, 0.34) }, Dashed: true, Weight: 0.9),
        },
        new[]
        {
            new IconDot(new Point2(0.3, 0.62), Radius: 0.07),
            new IconDot(new Point2(0.66, 0.34), Radius: 0.07),
            new IconDot(new Point2(0.3, 0.62), Radius: 0.13, Filled: false),
            new IconDot(new Point2(0.66, 0.34), Radius: 0.13, Filled: false),
        });

    /// <summary>
    /// The pointer tip sits on the ring's centre, and the arrow hangs down and right from it,
    /// because y grows down.
    /// </summary>
    private static ToolArt ClickOnce() => new(
        // A target with its ring, and the pointer on it.
        new IconStroke[]
        {
            new(new Point2[] { new(0.12, 0.58), new(0.88, 0.58) }, Weight: 1.4),
            Pointer(new Point2(0.5, 0.58)),
        },
        new[] { new IconDot(new Point2(0.5, 0.58), Radius: 0.13, Filled: false) });

    /// <summary>
    /// The dashed part starts at 0.42, leaving a gap after the crossing at 0.34. The arrowhead's
    /// point at 0.72 sits just past the dash's end at 0.7, so the head closes the line.
    /// </summary>
    private static ToolArt DragAlong() => new(
        // A crossing being moved along it, with the arrow that shows which way.
        new IconStroke[]
        {
            new(new Point2[] { new(0.1, 0.6), new(0.9, 0.6) }, Weight: 1.4),
            new(new Point2[] { new(0.34, 0.4), new(0.34, 0.8) }, Weight: 2.0),
            new(new Point2[] { new(0.42, 0.6), new(0.7, 0.6) }, Dashed: true, Weight: 0.9),
            new(new Point2[] { new(0.64, 0.54), new(0.72, 0.6), new(0.64, 0.66) }, Weight: 0.9),
        },
        Array.Empty<IconDot>());

    /// <summary>
    /// The dashed outline overlaps the solid box (0.46 against 0.48), so the two read as one box
    /// moving. The path runs from near the box's centre to the pointer tip.
    /// </summary>
    private static ToolArt DragHandle() => new(
        // A box, an outline of where it will land, the path between them and the pointer.
        new IconStroke[]
        {
            new(new Point2[] { new(0.12, 0.3), new(0.48, 0.3), new(0.48, 0.72), new(0.12, 0.72) }, Closed: true, Weight: 1.2),
            new(new Point2[] { new(0.46, 0.26), new(0.84, 0.26), new(0.84, 0.68), new(0.46, 0.68) }, Closed: true, Dashed: true),
            new(new Point2[] { new(0.3, 0.5), new(0.62, 0.46) }, Weight: 0.8),
            Pointer(new Point2(0.62, 0.46)),
        },
        Array.Empty<IconDot>());

    /// <summary>
    /// The ring is centred on the pointer tip, like the click in the other art. The caret at x =
    /// 0.64 sits inside the box's left edge (0.58), between its top and bottom.
    /// </summary>
    private static ToolArt ClickThenType() => new(
        // A line clicked on, and a box with a text caret for the number.
        new IconStroke[]
        {
            new(new Point2[] { new(0.08, 0.62), new(0.52, 0.62) }, Weight: 1.4),
            Pointer(new Point2(0.3, 0.62)),
            new(new Point2[] { new(0.58, 0.3), new(0.92, 0.3), new(0.92, 0.58), new(0.58, 0.58) }, Closed: true, Weight: 1.0),
            new(new Point2[] { new(0.64, 0.36), new(0.64, 0.52) }, Weight: 1.4),
        },
        new[] { new IconDot(new Point2(0.3, 0.62), Radius: 0.11, Filled: false) });

    /// <summary>
    /// A pointer, drawn as its shape: a slim arrow with the point on the line, in the unit square.
    /// </summary>
    private static IconStroke Pointer(Point2 tip) => new(
        new[]
        {
            tip,
            new Point2(tip.X + 0.02, tip.Y + 0.16),
            new Point2(tip.X + 0.06, tip.Y + 0.11),
            new Point2(tip.X + 0.11, tip.Y + 0.13),
            new Point2(tip.X + 0.07, tip.Y + 0.08),
            new Point2(tip.X + 0.13, tip.Y + 0.06),
        },
        Closed: true,
        Weight: 0.9);
}

/// <summary>
/// One picture for one gesture, as drawing instructions rather than as finished geometry, so the
/// same art fits any tile.
/// </summary>
/// <param name="Strokes">The lines to draw, in the unit square.</param>
/// <param name="Dots">The points to mark, in the unit square.</param>
public readonly record struct ToolArt(IReadOnlyList<IconStroke> Strokes, IReadOnlyList<IconDot> Dots)
{
    /// <summary>No picture at all.</summary>
    public static ToolArt Empty => new(Array.Empty<IconStroke>(), Array.Empty<IconDot>());
}

/// <summary>A point in the unit square, for the art above: y is down the screen.</summary>
public readonly record struct IconDot(Point2 At, double Radius, bool Filled = true);

/// <summary>
/// A line to draw in the unit square.
/// </summary>
/// <param name="Points">The line, with no curves. In the unit square, so it fits any tile.</param>
/// <param name="Closed">True when the shape joins back on itself, as a box does.</param>
/// <param name="Dashed">True for a line drawn dashed.</param>
/// <param name="Weight">How heavy the line is, 1 being normal.</param>
public readonly record struct IconStroke(Point2[] Points, bool Closed = false, bool Dashed = false, double Weight = 1);
