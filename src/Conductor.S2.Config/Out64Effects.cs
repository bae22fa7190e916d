/*
 * Converts between colon-separated effect-slot payloads and Out64Slot records, and builds the
 * command strings that change slots. ReadData turns a payload of two header flags, followed by 16
 * numbers for each of 8 slots, into an Out64Panel; it leaves Name empty, because names come
 * separately through ReadNames. The Write methods clamp every field to its range before
 * formatting, so out-of-range record values never reach a command. Names and Modes hold the labels
 * for Effect and Mode indexes, and the Choices lists pair each label with its position.
 */
using System.Globalization;

namespace Conductor.S2.Config;

/// <summary>
/// One slot's settings, in the same field order as the data payload. ReadData sets Index to the
/// slot number 0–7.
/// </summary>
public sealed record Out64Slot
{
    public required int Index { get; init; }
    public string Name { get; init; } = "";
    public bool On { get; init; }
    public int Chain { get; init; }
    public int From { get; init; }
    public int To { get; init; }
    public int Effect { get; init; }
    public int Bright { get; init; }
    public int Speed { get; init; }
    public int Depth { get; init; }
    public int Red { get; init; }
    public int Green { get; init; }
    public int Blue { get; init; }
    public int AccentRed { get; init; }
    public int AccentGreen { get; init; }
    public int AccentBlue { get; init; }
    public int Trigger { get; init; }
    public int Mode { get; init; }
}

public static class Out64Effects
{
    public const int Slots = 8;
    /// <summary>
    /// Used twice: as the count of numbers per slot in ReadData, and as the range 0–15 that Write
    /// clamps From and To to.
    /// </summary>
    public const int Pixels = 16;
    public const int Chains = 4;
    public const string DataEvent = "fxData";
    public const string NameEvent = "fxName";
    /// <summary>
    /// Effect labels by index. Write clamps Effect to 0–16, so the count of labels sets the highest
    /// effect number.
    /// </summary>
    public static readonly IReadOnlyList<string> Names = new[]
    {
        "(none)",
        "Television",
        "Electric arc welding",
        "Candle / oil lamp",
        "Coal fire / brazier",
        "Fluorescent tube",
        "Lightning storm",
        "Rotating beacon",
        "Level crossing",
        "Dusk to dawn lamp",
        "Loco firebox",
        "Town windows",
        "Passing train",
        "Camera flashes",
        "Neon, failing tube",
        "Water reflections",
        "Emergency blues",
    };
    /// <summary>
    /// Mode labels by index, clamped the same way to 0–3.
    /// </summary>
    public static readonly IReadOnlyList<string> Modes = new[]
    {
        "Always",
        "While on",
        "One shot",
        "Dusk -> dawn",
    };
    /// <summary>
    /// Each choice's value is the label's position in its list.
    /// </summary>
    public static IReadOnlyList<SchemaChoice> EffectChoices { get; } = new List<SchemaChoice>(Names.Select((name, index) => new SchemaChoice(index, name)));
    public static IReadOnlyList<SchemaChoice> ModeChoices { get; } = new List<SchemaChoice>(Modes.Select((name, index) => new SchemaChoice(index, name)));

    // A trigger port only changes what the slot does for the two modes that
    // WAIT on it. Everywhere else it is ignored, which is true even when its
    // number is nonsense - so the designer must say which mode is in play
    // rather than stranding a port number that has silently stopped meaning
    // anything.
    public static bool TriggerIsRead(int mode) => mode is 1 or 2;

    /// <summary>
    /// Hint text for a mode in which the trigger is ignored. Returns null for modes 1 and 2 and for
    /// any number outside 0–3.
    /// </summary>
    public static string? TriggerIsIdle(int mode) => mode switch
    {
        0 => "Not used while When is Always - this slot free-runs. Choose While on or One shot to make a trigger vPort do something.",
        3 => "Not used while When is Dusk to dawn - that mode is driven by the clock, not by a vPort.",
        _ => null,
    };

    public static Out64Panel? ReadData(string payload)
    {
        var values = (payload ?? string.Empty).Split(':');
        // Needs at least 130 fields: 2 header fields plus 8 × 16. Extra fields are allowed but
        // must still parse.
        if (values.Length < 2 + Slots * Pixels) return null;
        var numbers = new int[values.Length];
        for (var index = 0; index < values.Length; index++)
            if (!int.TryParse(values[index].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out numbers[index])) return null;
        var slots = new List<Out64Slot>(Slots);
        for (var slot = 0; slot < Slots; slot++)
        {
            // For example, slot 3 starts at field 2 + 3 × 16 = 50, so its Mode is field 65.
            var offset = 2 + slot * Pixels;
            slots.Add(new Out64Slot
            {
                Index = slot,
                On = numbers[offset] != 0,
                Chain = numbers[offset + 1],
                From = numbers[offset + 2],
                To = numbers[offset + 3],
                Effect = numbers[offset + 4],
                Bright = numbers[offset + 5],
                Speed = numbers[offset + 6],
                Depth = numbers[offset + 7],
                Red = numbers[offset + 8],
                Green = numbers[offset + 9],
                Blue = numbers[offset + 10],
                AccentRed = numbers[offset + 11],
                AccentGreen = numbers[offset + 12],
                AccentBlue = numbers[offset + 13],
                Trigger = numbers[offset + 14],
                Mode = numbers[offset + 15],
            });
        }
        // Fields 0 and 1 are the master and boost flags, and any nonzero value means on.
        return new Out64Panel { Master = numbers[0] != 0, Boost = numbers[1] != 0, Slots = slots };
    }

    /// <summary>
    /// Always returns 8 names. Missing fields become empty strings and extra fields are ignored.
    /// </summary>
    public static IReadOnlyList<string> ReadNames(string payload)
    {
        var values = (payload ?? string.Empty).Split(':');
        var names = new string[Slots];
        for (var slot = 0; slot < Slots; slot++)
            names[slot] = slot < values.Length ? values[slot].Trim() : "";
        return names;
    }

    /// <summary>
    /// Writes "fx:", the slot index, then the 16 slot fields in ReadData's order, each clamped. For
    /// example, Bright 300 becomes 255, Speed -5 becomes 0 and Chain 9 becomes 3. Index is written
    /// unclamped.
    /// </summary>
    public static string Write(Out64Slot slot) => string.Create(CultureInfo.InvariantCulture,
        $"fx:{slot.Index}:{(slot.On ? 1 : 0)}:{Bound(slot.Chain, Chains - 1)}:{Bound(slot.From, Pixels - 1)}:{Bound(slot.To, Pixels - 1)}:{Bound(slot.Effect, Names.Count - 1)}:{Bound(slot.Bright, 255)}:{Bound(slot.Speed, 100)}:{Bound(slot.Depth, 100)}:{Bound(slot.Red, 255)}:{Bound(slot.Green, 255)}:{Bound(slot.Blue, 255)}:{Bound(slot.AccentRed, 255)}:{Bound(slot.AccentGreen, 255)}:{Bound(slot.AccentBlue, 255)}:{Trigger(slot.Trigger)}:{Bound(slot.Mode, Modes.Count - 1)}");

    /// <summary>
    /// The name passes through CleanName, so it cannot add a field separator.
    /// </summary>
    public static string WriteName(int slot, string name) => string.Create(CultureInfo.InvariantCulture,
        $"fxName:{slot}:{CleanName(name)}");

    /// <summary>
    /// Keeps only printable ASCII from space to tilde, drops colons because they separate fields,
    /// and cuts the result to 15 characters.
    /// </summary>
    public static string CleanName(string? name) =>
        new string((name ?? string.Empty).Where(c => c is >= ' ' and <= '~' && c != ':').ToArray()) is { Length: > 15 } cleaned
            ? cleaned[..15]
            : new string((name ?? string.Empty).Where(c => c is >= ' ' and <= '~' && c != ':').ToArray());
    public static string WriteMaster(bool running) => "fxMaster:" + (running ? 1 : 0);
    public static string WriteBoost(bool boosted) => "fxBoost:" + (boosted ? 1 : 0);
    public static string WriteTest(int slot) => string.Create(CultureInfo.InvariantCulture, $"fxTest:{slot}");

    static int Bound(int value, int max) => Math.Clamp(value, 0, max);

    /// <summary>
    /// Maps 0, negative values and 65535 or more to 0. Values from 1 to 65534 pass through
    /// unchanged.
    /// </summary>
    static int Trigger(int vport) => vport is <= 0 or >= 65535 ? 0 : vport;
}
