namespace Conductor.Ui.Editors.Rendering;

/// <summary>The tool and board-mode icons <see cref="ToolIcons"/> draws.</summary>
public enum IconKind
{
    /// <summary>
    /// Select is 0, so a default IconKind is Select.
    /// </summary>
    Select,
    Board,
    BoardShape,
    BoardStick,
    Track,
    Points,
    Flex,
    Pen,
    Ring,
    Parallel,
    Template,
    Block,
    BlockDivide,
    Signal,
    Straighten,
    CurveHandle,
    Commission,
    Join,
}
