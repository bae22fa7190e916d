using System.Globalization;

namespace Conductor.S2.Config;

/// <summary>
/// The panel family's input types and the latch time each one sets: choosing a
/// type sets that type's usual latch, in milliseconds.
/// </summary>
public static class PanelInputTypes
{
    /// <summary>
    /// List order is display order, so Stateless comes first even though its value is 5. Look
    /// choices up by value, never by position.
    /// </summary>
    public static readonly IReadOnlyList<SchemaChoice> Choices =
    [
        new(5, "Stateless"),
        new(1, "Push to make btn"),
        new(2, "Toggle Switch"),
        new(3, "Occupancy Sensor"),
        new(4, "Points Pos Sensor")
    ];

    /// <summary>The usual latch time, in milliseconds, for an input type.</summary>
    public static int LatchFor(int type) => type switch
    {
        1 => 400, // Push to make btn
        2 => 100, // Toggle Switch
        3 => 800, // Occupancy Sensor
        4 => 800, // Points Pos Sensor
        5 => 600, // Stateless
        _ => 600
    };

    /// <summary>
    /// A type missing from Choices still gets a label. It is built with the invariant culture so
    /// the number reads the same everywhere.
    /// </summary>
    public static string Describe(int type) =>
        Choices.FirstOrDefault(c => c.Value == type)?.Label ?? string.Create(CultureInfo.InvariantCulture, $"Type {type}");
}
