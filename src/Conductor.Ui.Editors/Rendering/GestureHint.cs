namespace Conductor.Ui.Editors.Rendering;

/// <summary>How a tool is used, as the palette's gesture picture shows it.</summary>
public enum GestureHint
{
    /// <summary>
    /// None is 0, so a default GestureHint is None.
    /// </summary>
    None,
    DragBox,
    ClickTwoEnds,
    ClickOnce,
    DragAlong,
    DragHandle,
    ClickThenType,
}
