using Avalonia;
using SkiaSharp;

namespace Conductor.Ui.Editors.Rendering;

/// <summary>
/// Draws a <see cref="LayoutScene"/> on a Skia canvas: the tiles in view, and each piece in them once,
/// as its centreline at <see cref="DetailLevel.Schematic"/> and as two rails above it.
/// </summary>
public sealed class SceneRenderer
{
    /// <summary>
    /// Rail spacing in layout millimetres; each rail is drawn half of it either side of the
    /// centreline.
    /// </summary>
    private const double GaugeMm = 16.5;

    private static readonly SKColor Paper = new(0xF4, 0xF1, 0xE8);
    private static readonly SKColor Rail = new(0x3A, 0x3A, 0x3A);

    /// <summary>
    /// The budget for the p99 draw time at <paramref name="pieces"/>: one 60 Hz frame up to
    /// 5,000 pieces, one 30 Hz frame for the larger layouts.
    /// </summary>
    public static double BudgetMsFor(int pieces) => pieces <= 5000 ? 16.0 : 33.0;

    /// <summary>Fills <paramref name="area"/> and draws the pieces <paramref name="viewport"/> sees in it.</summary>
    public RenderCounters Render(SKCanvas canvas, SKRect area, Viewport viewport, LayoutScene scene, CanvasRenderOptions options, FrameStats stats)
    {
        var scale = viewport.PixelsPerMm;
        // The layout rectangle in millimetres that fills area. At 100 % (about 3.78 px/mm), 800 px
        // wide spans about 211.7 mm.
        var view = new Rect(
            viewport.CentreXMm - (area.Width / 2 / scale),
            viewport.CentreYMm - (area.Height / 2 / scale),
            area.Width / scale,
            area.Height / scale);
        var detail = DetailLevels.ForZoom(viewport.ZoomPercent);
        // A piece can sit in several tiles; this set draws and counts it once.
        var drawn = new HashSet<int>();
        var tiles = 0;

        // All lines go into one path, so the frame makes a single DrawPath call with the rail
        // paint.
        using var path = new SKPath();

        for (var column = scene.TileOf(view.Left); column <= scene.TileOf(view.Right); column++)
        {
            for (var row = scene.TileOf(view.Top); row <= scene.TileOf(view.Bottom); row++)
            {
                if (scene.Tile(column, row) is not { } tile)
                {
                    continue;
                }

                // Only non-empty tiles in view are counted; empty ones were skipped above.
                tiles++;

                foreach (var index in tile)
                {
                    var piece = scene.Pieces[index];

                    // Tiles are coarse, so a piece in a visible tile may still be off screen. Its
                    // bounds are tested before Add, so off-screen pieces never enter drawn or the
                    // Pieces count.
                    if (!piece.Bounds.Intersects(view) || !drawn.Add(index))
                    {
                        continue;
                    }

                    if (detail == DetailLevel.Schematic)
                    {
                        AddLine(path, piece.Centreline, 0, area, view, scale);
                    }
                    else
                    {
                        AddLine(path, piece.Centreline, GaugeMm / 2, area, view, scale);
                        AddLine(path, piece.Centreline, -GaugeMm / 2, area, view, scale);
                    }
                }
            }
        }

        using var paper = new SKPaint { Color = Paper };
        using var rail = new SKPaint { Color = Rail, IsStroke = true, StrokeWidth = 1.5f, IsAntialias = true };

        // Save and Restore keep the clip from reaching whatever draws on this canvas afterwards.
        canvas.Save();
        // Lines running past area are cut off at its edge.
        canvas.ClipRect(area);
        canvas.DrawRect(area, paper);
        canvas.DrawPath(path, rail);
        canvas.Restore();

        return new RenderCounters(drawn.Count, tiles);
    }

    /// <summary>Adds <paramref name="line"/>, moved <paramref name="offsetMm"/> to its left, in screen pixels.</summary>
    private static void AddLine(SKPath path, Point[] line, double offsetMm, SKRect area, Rect view, double scale)
    {
        for (var i = 0; i < line.Length; i++)
        {
            // The direction at a point comes from its neighbours, or from the point itself at
            // either end. The left normal is (from.Y - to.Y, to.X - from.X) / length.
            var from = line[Math.Max(i - 1, 0)];
            var to = line[Math.Min(i + 1, line.Length - 1)];
            // The 1e-9 floor avoids dividing by zero when the neighbours coincide or there is one
            // point; the offset is then zero.
            var length = Math.Max(Math.Sqrt(((to.X - from.X) * (to.X - from.X)) + ((to.Y - from.Y) * (to.Y - from.Y))), 1e-9);
            var x = line[i].X + (offsetMm * (from.Y - to.Y) / length);
            var y = line[i].Y + (offsetMm * (to.X - from.X) / length);
            // Millimetres to pixels: measured from the view's top-left, scaled, then moved to
            // area's origin.
            var screen = new SKPoint(area.Left + (float)((x - view.X) * scale), area.Top + (float)((y - view.Y) * scale));

            // Each line starts its own contour, so separate pieces and rails are never joined. An
            // empty line adds nothing.
            if (i == 0)
            {
                path.MoveTo(screen);
            }
            else
            {
                path.LineTo(screen);
            }
        }
    }
}
