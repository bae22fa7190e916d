using System.Collections.Generic;
using System.Globalization;

namespace Conductor.App;

/// <summary>
/// The baseboard sizes worth offering as one-click presets. They are kept as data, so a new size is a line at
/// the end of a list.
///
/// Sizes are in millimetres, with the inch and foot sizes converted. <see cref="Describe"/> shows the label and
/// the millimetres together.
/// </summary>
public readonly record struct BoardSize(string Label, double WidthMm, double DepthMm)
{
    /// <summary>The first preset.</summary>
    public static BoardSize Default => Common[0];

    /// <summary>
    /// Invariant culture keeps the text the same in every locale, e.g. "4 x 2 ft - 1220 x 610 mm".
    /// The "0" format prints whole millimetres.
    /// </summary>
    public string Describe() => string.Create(
        CultureInfo.InvariantCulture,
        $"{Label} - {WidthMm:0} x {DepthMm:0} mm");

    /// <summary>
    /// The presets, labelled in imperial sizes.
    /// </summary>
    public static IReadOnlyList<BoardSize> Common { get; } =
    [
        new("4 x 2 ft", 1220, 610),
        new("4 x 18 in", 1220, 457),
        new("3 x 2 ft", 915, 610),
        new("6 x 2 ft", 1830, 610),
        new("2 x 2 ft", 610, 610),
        new("8 x 4 ft", 2440, 1220),
    ];
}
