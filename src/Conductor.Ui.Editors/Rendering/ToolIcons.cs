/*
 * Maps each IconKind to a ToolArt made of a stroke list and a dot list, with every coordinate a
 * fraction of the icon's unit square; kinds the switch does not list get ToolArt.Empty. Each call
 * to Art runs a builder that constructs a new ToolArt, so no instance is shared between calls.
 * Curved strokes take their point arrays from two generators: Arc bends a quadratic curve between
 * two endpoints, and Oval samples an ellipse as a polygon. The file also declares two records, one
 * for an options-bar entry and one for that entry with its measured bounds.
 */
using System;
using System.Collections.Generic;
using Conductor.Model;

namespace Conductor.Ui.Editors.Rendering;

// ToolIcons
// ----------
// The vector line-art for every craft tool and the board modes. Coordinates
// are fractions of the icon's square, y down; strokes first, then dots.

/// <summary>
/// Looks up the line-art for each <see cref="IconKind"/>.
/// </summary>
public static class ToolIcons
{
    /// <summary>The art for <paramref name="kind"/>, or <see cref="ToolArt.Empty"/> if it has none.</summary>
    public static ToolArt Art(IconKind kind) => kind switch
    {
        IconKind.Select => Select(),
        IconKind.Board => Board(),
        IconKind.BoardShape => BoardShape(),
        IconKind.BoardStick => BoardStick(),
        IconKind.Track => Track(),
        IconKind.Points => Points(),
        IconKind.Flex => Flex(),
        IconKind.Pen => Pen(),
        IconKind.Ring => Ring(),
        IconKind.Parallel => Parallel(),
        IconKind.Template => Template(),
        IconKind.Block => Block(),
        IconKind.BlockDivide => BlockDivide(),
        IconKind.Signal => Signal(),
        IconKind.Straighten => Straighten(),
        IconKind.CurveHandle => Handle(),
        IconKind.Commission => Commission(),
        IconKind.Join => Join(),
        _ => ToolArt.Empty,
    };

    /// <summary>
    /// A single seven-vertex outline starting at (0.3, 0.14), built with the same flag values as
    /// the other outlines in this class.
    /// </summary>
    private static ToolArt Select() => new(
        [
            new IconStroke(new Point2[] { new(0.3, 0.14), new(0.3, 0.8), new(0.46, 0.64), new(0.57, 0.88), new(0.68, 0.82), new(0.57, 0.59), new(0.76, 0.56) }, true, false, 1.2),
        ],
        []);

    /// <summary>
    /// A rectangle spanning x 0.16 to 0.84 and y 0.3 to 0.72. The horizontal line at y 0.2 runs
    /// exactly across the rectangle's width, and the vertical line at x 0.9 runs exactly down its
    /// height. Each of those two lines ends in short perpendicular ticks 0.08 long.
    /// </summary>
    private static ToolArt Board() => new(
        [
            new IconStroke(new Point2[] { new(0.16, 0.3), new(0.84, 0.3), new(0.84, 0.72), new(0.16, 0.72) }, true, false, 1.4),
            new IconStroke(new Point2[] { new(0.16, 0.2), new(0.84, 0.2) }, false, true, 1.0),
            new IconStroke(new Point2[] { new(0.16, 0.16), new(0.16, 0.24) }, false, false, 1.0),
            new IconStroke(new Point2[] { new(0.84, 0.16), new(0.84, 0.24) }, false, false, 1.0),
            new IconStroke(new Point2[] { new(0.9, 0.3), new(0.9, 0.72) }, false, true, 1.0),
            new IconStroke(new Point2[] { new(0.86, 0.3), new(0.94, 0.3) }, false, false, 1.0),
            new IconStroke(new Point2[] { new(0.86, 0.72), new(0.94, 0.72) }, false, false, 1.0),
        ],
        []);

    /// <summary>
    /// A six-vertex L outline whose inner corner is at (0.58, 0.52); the single dot sits on that
    /// corner.
    /// </summary>
    private static ToolArt BoardShape() => new(
        [
            new IconStroke(new Point2[] { new(0.16, 0.2), new(0.58, 0.2), new(0.58, 0.52), new(0.86, 0.52), new(0.86, 0.82), new(0.16, 0.82) }, true, false, 1.4),
        ],
        [
            new IconDot(new Point2(0.58, 0.52), 0.07, false),
        ]);

    /// <summary>
    /// Two rectangles that meet along x = 0.5 and overlap between y 0.4 and 0.8. The third stroke
    /// retraces exactly that shared edge at width 2.0, heavier than the 1.3 outlines.
    /// </summary>
    private static ToolArt BoardStick() => new(
        [
            new IconStroke(new Point2[] { new(0.1, 0.22), new(0.5, 0.22), new(0.5, 0.8), new(0.1, 0.8) }, true, false, 1.3),
            new IconStroke(new Point2[] { new(0.5, 0.4), new(0.9, 0.4), new(0.9, 0.9), new(0.5, 0.9) }, true, false, 1.3),
            new IconStroke(new Point2[] { new(0.5, 0.4), new(0.5, 0.8) }, false, false, 2.0),
        ],
        []);

    /// <summary>
    /// This builder is a block body rather than one expression because the cross bars are generated
    /// in a loop.
    /// </summary>
    private static ToolArt Track()
    {
        // Two rails at y 0.38 and y 0.62, both spanning x 0.1 to 0.9.
        var strokes = new List<IconStroke>
        {
            new IconStroke(new Point2[] { new(0.1, 0.38), new(0.9, 0.38) }, false, false, 1.3),
            new IconStroke(new Point2[] { new(0.1, 0.62), new(0.9, 0.62) }, false, false, 1.3),
        };
        // Five bars, each running from y 0.32 to 0.68, so each one overshoots both rails by 0.06.
        for (int i = 0; i < 5; i++)
        {
            // The bars are spaced 0.17 apart, giving x = 0.16, 0.33, 0.50, 0.67 and 0.84. This
            // keeps the last bar 0.06 inside the rail ends, matching the 0.06 gap at the first
            // bar.
            double x = 0.16 + i * 0.17;
            strokes.Add(new IconStroke(new Point2[] { new(x, 0.32), new(x, 0.68) }, false, false, 0.8));
        }
        // The dot list is left empty; Array.Empty supplies it here, where the other builders use a
        // collection expression.
        return new ToolArt(strokes, Array.Empty<IconDot>());
    }

    /// <summary>
    /// A straight line at y 0.62, plus a second polyline that leaves it at (0.34, 0.62) and climbs
    /// to (0.9, 0.28). The dot marks the shared point at (0.34, 0.62).
    /// </summary>
    private static ToolArt Points() => new(
        [
            new IconStroke(new Point2[] { new(0.1, 0.62), new(0.9, 0.62) }, false, false, 1.4),
            new IconStroke(new Point2[] { new(0.34, 0.62), new(0.52, 0.58), new(0.68, 0.46), new(0.9, 0.28) }, false, false, 1.4),
            new IconStroke(new Point2[] { new(0.3, 0.56), new(0.42, 0.6) }, false, false, 0.9),
        ],
        [
            new IconDot(new Point2(0.34, 0.62), 0.045, true),
        ]);

    /// <summary>
    /// The bend from Arc has its endpoints exactly at the two dots. For this chord the control
    /// point works out to about (0.67, 0.77): dx = 0.76, dy = -0.52, length ≈ 0.921.
    /// </summary>
    private static ToolArt Flex() => new(
        [
            new IconStroke(Arc(new Point2(0.12, 0.78), new Point2(0.88, 0.26), 0.3), false, false, 1.6),
        ],
        [
            new IconDot(new Point2(0.12, 0.78), 0.06, false),
            new IconDot(new Point2(0.88, 0.26), 0.06, false),
        ]);

    /// <summary>
    /// A four-point polyline ending at (0.56, 0.4), where a second, four-vertex stroke begins.
    /// </summary>
    private static ToolArt Pen() => new(
        [
            new IconStroke(new Point2[] { new(0.1, 0.72), new(0.26, 0.52), new(0.42, 0.66), new(0.56, 0.4) }, false, false, 1.5),
            new IconStroke(new Point2[] { new(0.56, 0.4), new(0.8, 0.16), new(0.9, 0.26), new(0.66, 0.5) }, true, false, 1.1),
        ],
        []);

    /// <summary>
    /// A border rectangle at width 1.0 around an Oval. The Oval spans x 0.16 to 0.84 and y 0.26 to
    /// 0.74, leaving a 0.06 margin inside the border on every side.
    /// </summary>
    private static ToolArt Ring() => new(
        [
            new IconStroke(new Point2[] { new(0.1, 0.2), new(0.9, 0.2), new(0.9, 0.8), new(0.1, 0.8) }, true, true, 1.0),
            new IconStroke(Oval(0.5, 0.5, 0.34, 0.24), true, false, 1.5),
        ],
        []);

    /// <summary>
    /// Both arcs use the same bulge on chords that are identical except for a 0.18 shift in y, so
    /// the second curve is the first one moved down by 0.18. The short stroke at x 0.46 is also
    /// 0.18 long (0.53 to 0.71).
    /// </summary>
    private static ToolArt Parallel() => new(
        [
            new IconStroke(Arc(new Point2(0.1, 0.72), new Point2(0.9, 0.34), 0.22), false, false, 1.4),
            new IconStroke(Arc(new Point2(0.1, 0.9), new Point2(0.9, 0.52), 0.22), false, false, 1.4),
            new IconStroke(new Point2[] { new(0.46, 0.53), new(0.46, 0.71) }, false, true, 0.8),
        ],
        []);

    /// <summary>
    /// Several branches fan out from (0.4, 0.5), and the dot marks that point; one extra short
    /// stroke joins it to (0.48, 0.62).
    /// </summary>
    private static ToolArt Template() => new(
        [
            new IconStroke(new Point2[] { new(0.08, 0.5), new(0.4, 0.5) }, false, false, 1.4),
            new IconStroke(new Point2[] { new(0.4, 0.5), new(0.62, 0.24), new(0.92, 0.24) }, false, false, 1.3),
            new IconStroke(new Point2[] { new(0.48, 0.5), new(0.7, 0.4), new(0.92, 0.4) }, false, false, 1.3),
            new IconStroke(new Point2[] { new(0.4, 0.5), new(0.92, 0.56) }, false, false, 1.3),
            new IconStroke(new Point2[] { new(0.48, 0.62), new(0.7, 0.74), new(0.92, 0.74) }, false, false, 1.3),
            new IconStroke(new Point2[] { new(0.4, 0.5), new(0.48, 0.62) }, false, false, 1.3),
        ],
        [
            new IconDot(new Point2(0.4, 0.5), 0.045, true),
        ]);

    /// <summary>
    /// A 2.2-wide bar at x 0.5 crosses both lines and reaches 0.12 past each of them, 0.26 above
    /// and 0.74 below.
    /// </summary>
    private static ToolArt Block() => new(
        [
            new IconStroke(new Point2[] { new(0.08, 0.38), new(0.92, 0.38) }, false, false, 1.3),
            new IconStroke(new Point2[] { new(0.08, 0.62), new(0.92, 0.62) }, false, false, 1.3),
            new IconStroke(new Point2[] { new(0.5, 0.26), new(0.5, 0.74) }, false, false, 2.2),
        ],
        []);

    /// <summary>
    /// The same two lines are drawn slightly wider, with three bars at x 0.32, 0.56 and 0.8, spaced
    /// 0.24 apart. Each bar is drawn at width 2.0.
    /// </summary>
    private static ToolArt BlockDivide() => new(
        [
            new IconStroke(new Point2[] { new(0.06, 0.38), new(0.94, 0.38) }, false, false, 1.2),
            new IconStroke(new Point2[] { new(0.06, 0.62), new(0.94, 0.62) }, false, false, 1.2),
            new IconStroke(new Point2[] { new(0.32, 0.26), new(0.32, 0.74) }, false, false, 2.0),
            new IconStroke(new Point2[] { new(0.56, 0.26), new(0.56, 0.74) }, false, false, 2.0),
            new IconStroke(new Point2[] { new(0.8, 0.26), new(0.8, 0.74) }, false, false, 2.0),
        ],
        []);

    /// <summary>
    /// A vertical line from y 0.9 up to 0.18 with a base line across its foot. A rectangle hangs
    /// from x 0.34 to 0.76 and y 0.26 to 0.4, and the dot at (0.68, 0.33) sits inside it.
    /// </summary>
    private static ToolArt Signal() => new(
        [
            new IconStroke(new Point2[] { new(0.34, 0.9), new(0.34, 0.18) }, false, false, 1.6),
            new IconStroke(new Point2[] { new(0.22, 0.9), new(0.46, 0.9) }, false, false, 1.4),
            new IconStroke(new Point2[] { new(0.34, 0.26), new(0.76, 0.26), new(0.76, 0.4), new(0.34, 0.4) }, true, false, 1.3),
        ],
        [
            new IconDot(new Point2(0.68, 0.33), 0.05, false),
        ]);

    /// <summary>
    /// A zigzag polyline above a straight line at y 0.76. Between them is a shaft from y 0.48 to
    /// 0.64, ending in a downward chevron whose tip is at (0.5, 0.66).
    /// </summary>
    private static ToolArt Straighten() => new(
        [
            new IconStroke(new Point2[] { new(0.08, 0.32), new(0.24, 0.22), new(0.4, 0.38), new(0.58, 0.2), new(0.74, 0.36), new(0.92, 0.26) }, false, false, 1.3),
            new IconStroke(new Point2[] { new(0.08, 0.76), new(0.92, 0.76) }, false, false, 1.8),
            new IconStroke(new Point2[] { new(0.5, 0.48), new(0.5, 0.64) }, false, false, 1.1),
            new IconStroke(new Point2[] { new(0.44, 0.58), new(0.5, 0.66), new(0.56, 0.58) }, false, false, 1.1),
        ],
        []);

    /// <summary>
    /// With a horizontal chord, Arc puts the control point at y 0.76 + 0.34 = 1.10. The curve's
    /// midpoint is then y 0.93, half the bulge off the chord, on the side of larger y, which is
    /// lower in this y-down space. The dots sit on both endpoints, plus a larger one at (0.5,
    /// 0.36).
    /// </summary>
    private static ToolArt Handle() => new(
        [
            new IconStroke(Arc(new Point2(0.1, 0.76), new Point2(0.9, 0.76), 0.34), false, false, 1.5),
            new IconStroke(new Point2[] { new(0.5, 0.76), new(0.5, 0.4) }, false, true, 0.9),
        ],
        [
            new IconDot(new Point2(0.5, 0.36), 0.1, true),
            new IconDot(new Point2(0.1, 0.76), 0.05, false),
            new IconDot(new Point2(0.9, 0.76), 0.05, false),
        ]);

    /// <summary>
    /// A polyline with a branch from (0.3, 0.34), an L stroke from (0.36, 0.42), and a rectangle
    /// holding two short lines. The dot marks the start of the L stroke.
    /// </summary>
    private static ToolArt Commission() => new(
        [
            new IconStroke(new Point2[] { new(0.08, 0.34), new(0.6, 0.34) }, false, false, 1.3),
            new IconStroke(new Point2[] { new(0.3, 0.34), new(0.6, 0.18) }, false, false, 1.3),
            new IconStroke(new Point2[] { new(0.36, 0.42), new(0.36, 0.68), new(0.58, 0.68) }, false, true, 1.0),
            new IconStroke(new Point2[] { new(0.6, 0.58), new(0.92, 0.58), new(0.92, 0.84), new(0.6, 0.84) }, true, false, 1.3),
            new IconStroke(new Point2[] { new(0.66, 0.66), new(0.86, 0.66) }, false, false, 0.8),
            new IconStroke(new Point2[] { new(0.66, 0.76), new(0.86, 0.76) }, false, false, 0.8),
        ],
        [
            new IconDot(new Point2(0.36, 0.42), 0.04, true),
        ]);

    /// <summary>
    /// Two segments separated by a gap, each with a chevron. The tips at x 0.48 and 0.52 point
    /// toward the centre, 0.04 apart.
    /// </summary>
    private static ToolArt Join() => new(
        [
            new IconStroke(new Point2[] { new(0.08, 0.5), new(0.38, 0.5) }, false, false, 1.5),
            new IconStroke(new Point2[] { new(0.62, 0.5), new(0.92, 0.5) }, false, false, 1.5),
            new IconStroke(new Point2[] { new(0.4, 0.42), new(0.48, 0.5), new(0.4, 0.58) }, false, false, 1.0),
            new IconStroke(new Point2[] { new(0.6, 0.42), new(0.52, 0.5), new(0.6, 0.58) }, false, false, 1.0),
        ],
        []);

    /// <summary>
    /// A quadratic curve from <paramref name="from"/> to <paramref name="to"/>, its control point
    /// pushed <paramref name="bulge"/> off the chord's midpoint along the chord's normal.
    /// </summary>
    private static Point2[] Arc(Point2 from, Point2 to, double bulge)
    {
        // There are 16 segments, so the curve is returned as 17 points, both endpoints included.
        const int segments = 16;
        var points = new Point2[segments + 1];
        double midX = (from.X + to.X) / 2.0;
        double midY = (from.Y + to.Y) / 2.0;
        // dx and dy form the chord vector. Dividing by its length gives a unit normal (-dy, dx),
        // so bulge is measured in icon units regardless of chord length.
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length chord has no normal, so the method returns just the two endpoints and
        // avoids a division by zero.
        if (length <= 0.0)
        {
            return new[] { from, to };
        }
        // The normal is (-dy, dx). For a left-to-right chord with dy = 0, a positive bulge moves
        // the control point to larger y, and a negative bulge moves it to smaller y.
        double controlX = midX - dy / length * bulge;
        double controlY = midY + dx / length * bulge;
        for (int i = 0; i <= segments; i++)
        {
            // At t = 0 the blend yields exactly from, and at t = 1 exactly to, so dots placed on
            // the endpoints line up with the curve. At t = 0.5 the point is halfway between the
            // chord midpoint and the control point.
            double t = i / (double)segments;
            double u = 1.0 - t;
            points[i] = new Point2(
                u * u * from.X + 2.0 * u * t * controlX + t * t * to.X,
                u * u * from.Y + 2.0 * u * t * controlY + t * t * to.Y);
        }
        // The points run in order from from to to, so swapping the arguments reverses the order
        // and flips the side the curve bends toward.
        return points;
    }

    /// <summary>An ellipse around (<paramref name="cx"/>, <paramref name="cy"/>) as a closed polygon.</summary>
    private static Point2[] Oval(double cx, double cy, double rx, double ry)
    {
        // The ellipse is sampled at 28 evenly spaced angles, a step of 2π/28.
        const int segments = 28;
        // The array has one point per segment, and the start point is not repeated at the end.
        var points = new Point2[segments];
        for (int i = 0; i < segments; i++)
        {
            double angle = 2.0 * Math.PI * i / segments;
            // Sampling starts at (cx + rx, cy). Because y grows downward, increasing angles move
            // toward larger y first.
            points[i] = new Point2(cx + rx * Math.Cos(angle), cy + ry * Math.Sin(angle));
        }
        return points;
    }
}

/// <summary>
/// One entry in a tool's option bar: a named button, its keyboard shortcut, and
/// what clicking it programs.
/// </summary>
public readonly record struct ToolOption(
    string Id,
    string Label,
    string Key = "",
    bool Selected = false,
    string Teaches = "");

/// <summary>
/// An option entry with its measured bounds on the options bar (controller
/// coordinates), so a click can be hit-tested and a test can read the buttons'
/// widths.
/// </summary>
public readonly record struct PlacedOption(ToolOption Option, Avalonia.Rect Bounds);
