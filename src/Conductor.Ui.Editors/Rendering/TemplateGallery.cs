using System;
using System.Collections.Generic;
using Avalonia;
using Conductor.App;
using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.Ui.Editors.Rendering;

/// <summary>
/// Lays the design templates out as a grid of cards, so they can be told apart at a glance and
/// each one can be clicked.
/// </summary>
public static class TemplateGallery
{
    /// <summary>One card, in canvas pixels.</summary>
    public const double CardWidth = 164;
    /// <summary>One card, in canvas pixels.</summary>
    public const double CardHeight = 122;
    /// <summary>How many cards across.</summary>
    public const int Columns = 4;
    /// <summary>The spacing between cards.</summary>
    public const double Pad = 10;
    /// <summary>The strip at the top of a card that carries the name.</summary>
    public const double TitleHeight = 26;

    /// <summary>
    /// Where the gallery sits: at a fixed place near the top left, as many columns wide as the
    /// canvas allows, up to <see cref="Columns"/>.
    /// </summary>
    public static Rect Panel(Size canvas)
    {
        // 92 plus Pad is 102, the panel's left offset, so this counts the cards that fit right of
        // that edge. For example, a canvas 800 wide gives 698 / 174, so 4 columns, and 500 wide
        // gives 2. There is always at least one column, even on a canvas too narrow for it.
        int columns = Math.Max(1, Math.Min(Columns, (int)((canvas.Width - 92 - Pad) / (CardWidth + Pad))));
        int rows = (int)Math.Ceiling(Templates.Gallery.Count / (double)columns);
        // There is one Pad per card plus a closing Pad, so 4 columns are 4 × 174 + 10 = 706 wide.
        double width = columns * (CardWidth + Pad) + Pad;
        double height = rows * (CardHeight + Pad) + Pad;
        // Clear of the top of the canvas, and close to the left edge.
        return new Rect(102d, 86, width, height);
    }

    /// <summary>Where each template's card is, in canvas pixels.</summary>
    public static IReadOnlyList<PlacedTemplate> LayOut(Size canvas)
    {
        Rect panel = Panel(canvas);
        // This undoes Panel's width formula: (706 − 10) / 174 = 4 exactly. The two must change
        // together, or cards land outside the panel.
        int columns = Math.Max(1, (int)((panel.Width - Pad) / (CardWidth + Pad)));

        var placed = new List<PlacedTemplate>(Templates.Gallery.Count);
        for (int index = 0; index < Templates.Gallery.Count; index++)
        {
            // Cards fill left to right, then down. With 4 columns, index 5 is column 1, row 1.
            int column = index % columns;
            int row = index / columns;
            placed.Add(new PlacedTemplate(
                Templates.Gallery[index],
                new Rect(panel.X + Pad + column * (CardWidth + Pad), panel.Y + Pad + row * (CardHeight + Pad), CardWidth, CardHeight)));
        }

        return placed;
    }

    /// <summary>
    /// The template under a point, or null when the point is on no card.
    /// </summary>
    public static LayoutTemplate? At(Size canvas, Point at)
    {
        foreach (PlacedTemplate card in LayOut(canvas))
        {
            if (card.Bounds.Contains(at))
            {
                return card.Template;
            }
        }

        // Points in the Pad gaps between cards fall through to here, though Over is true for them.
        return null;
    }

    /// <summary>True when a point is over the gallery, even between cards.</summary>
    public static bool Over(Size canvas, Point at) => Panel(canvas).Contains(at);

    /// <summary>
    /// Every template with its card, its drawn roads and whether it is the chosen one.
    /// </summary>
    public static IReadOnlyList<GalleryCard> Cards(TrackLibrary library, Size canvas, LayoutTemplate chosen)
    {
        ArgumentNullException.ThrowIfNull(library);

        var cards = new List<GalleryCard>(Templates.Gallery.Count);
        foreach (PlacedTemplate placed in LayOut(canvas))
        {
            cards.Add(new GalleryCard(
                placed.Template,
                placed.Bounds,
                TemplateThumbnails.Draw(library, placed.Template),
                placed.Template.Id == chosen.Id));
        }

        return cards;
    }
}

/// <summary>A template and where its card is, in canvas pixels.</summary>
public readonly record struct PlacedTemplate(LayoutTemplate Template, Rect Bounds);

/// <summary>One template's card: where it is, and its roads.</summary>
public readonly record struct GalleryCard(LayoutTemplate Template, Rect Bounds, IReadOnlyList<Point2[]> Roads, bool Chosen);
