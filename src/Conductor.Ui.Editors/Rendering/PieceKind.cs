namespace Conductor.Ui.Editors.Rendering;

/// <summary>The shape of one piece on the canvas.</summary>
public enum PieceKind
{
    /// <summary>
    /// Straight is 0, so a piece built without setting Kind is Straight.
    /// </summary>
    Straight,
    Curve,
}
