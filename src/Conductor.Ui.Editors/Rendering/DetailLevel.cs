namespace Conductor.Ui.Editors.Rendering;

/// <summary>How much of the track the canvas draws, coarsest first.</summary>
public enum DetailLevel
{
    /// <summary>
    /// SceneRenderer draws only the centreline here, and two rails at every other level.
    /// </summary>
    Schematic,
    Outline,
    Detailed,
    Inspection,
}
