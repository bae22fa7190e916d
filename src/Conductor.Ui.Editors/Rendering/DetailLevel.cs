namespace Conductor.Ui.Editors.Rendering;

/// <summary>How much of the track the canvas draws (section 8C.6), coarsest first.</summary>
public enum DetailLevel
{
    Schematic,
    Outline,
    Detailed,
    Inspection,
}
