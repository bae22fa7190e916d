namespace Conductor.Ui.Editors.Rendering;

/// <summary>The editor's current tool; the command palette puts its commands first.</summary>
public enum EditorTool
{
    /// <summary>
    /// Select is 0, so a default EditorTool is Select.
    /// </summary>
    Select,
    Track,
    Flex,
    Shape,
    Signal,
    Insulate,
    Board,
}
