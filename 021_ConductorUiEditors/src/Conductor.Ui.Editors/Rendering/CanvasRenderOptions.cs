namespace Conductor.Ui.Editors.Rendering;

/// <summary>How the canvas draws a frame.</summary>
public sealed record CanvasRenderOptions
{
    /// <summary>The detail level to draw at; null takes it from the zoom (<see cref="DetailLevels.ForZoom"/>).</summary>
    public DetailLevel? Detail { get; init; }
}
