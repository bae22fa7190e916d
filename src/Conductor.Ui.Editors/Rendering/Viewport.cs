namespace Conductor.Ui.Editors.Rendering;

/// <summary>
/// What the canvas looks at: the layout point at the centre of the view, in millimetres, and the
/// zoom, where 100 % draws the layout life size (96 pixels to the inch).
/// </summary>
public readonly record struct Viewport(double CentreXMm, double CentreYMm, double ZoomPercent)
{
    /// <summary>Screen pixels to one layout millimetre.</summary>
    public double PixelsPerMm => ZoomPercent / 100.0 * 96.0 / 25.4;
}
