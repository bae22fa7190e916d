namespace Conductor.Ui.Editors.Rendering;

/// <summary>What one frame drew: the pieces in view and the non-empty tiles it visited.</summary>
public readonly record struct RenderCounters(int Pieces, int Tiles);
