namespace Conductor.Ui.Editors.Rendering;

/// <summary>How the canvas draws a frame; the detail level follows the zoom (<see cref="DetailLevels.ForZoom"/>).</summary>
public sealed record CanvasRenderOptions;
