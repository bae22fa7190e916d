namespace Conductor.S2.Config;

/// <summary>The control a <see cref="FaceColumn"/> grows in each row; the default is a plain entry box.</summary>
public enum FaceCell
{
    /// <summary>
    /// Values follow declaration order, so reordering renumbers every member.
    /// </summary>
    Number,
    Check,
    Choice,
    Action,
    Colour,
    Swatch,
}
