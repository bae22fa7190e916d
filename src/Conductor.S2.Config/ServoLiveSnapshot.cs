using System.Globalization;
using System.Text.Json;

namespace Conductor.S2.Config;

/// <summary>One channel of the board's live state, one-based to match the firmware and
/// the wire. <see cref="Direction"/> is −1, 0 or +1, <b>reported and never interpreted</b>;
/// 0 from a board older than the firmware that added it.</summary>
public sealed record ServoLiveChannel(int Channel, int CurrentUs, int Direction);

/// <summary>
/// Reads the board's live state off the egress messages it replays at subscribe — the
/// <c>servo&lt;n&gt;CurrentPos</c> events (BE476761), or the one <c>CFG:</c>-prefixed
/// JSON snapshot a newer firmware adds to them.
/// </summary>
public static class ServoLiveSnapshot
{
    public const string Prefix = "CFG:";

    /// <summary>
    /// The JSON snapshot, with or without its prefix; empty when the payload is not one.
    /// </summary>
    /// <remarks>
    /// Firmware that predates the snapshot replays only <c>servo&lt;n&gt;CurrentPos</c>;
    /// <see cref="ReadPosition"/> reads those.
    /// </remarks>
    public static IReadOnlyList<ServoLiveChannel> Read(string message)
    {
        // Ordinal, case-sensitive prefix match; "cfg:" stays on and the parse falls through to an
        // empty result.
        var json = message.StartsWith(Prefix, StringComparison.Ordinal)
            ? message[Prefix.Length..]
            : message;

        // Malformed JSON returns an empty list, the same as a payload that is not a snapshot.
        try
        {
            using var document = JsonDocument.Parse(json);
            // Any root other than an object with a "ch" array counts as not a snapshot.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("ch", out var arrayElement) ||
                arrayElement.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<ServoLiveChannel>();
            }

            var channels = new List<ServoLiveChannel>();
            var number = 0;

            foreach (var element in arrayElement.EnumerateArray())
            {
                // Channels are numbered by array position, counted before use, so the first
                // element is channel 1.
                number++;
                channels.Add(new ServoLiveChannel(
                    number,
                    Number(element, "curr"),
                    Number(element, "dir")));
            }

            return channels;
        }
        catch (JsonException)
        {
            return Array.Empty<ServoLiveChannel>();
        }
    }

    /// <summary>
    /// One event of the legacy form, or <c>null</c>.
    /// </summary>
    /// <remarks>
    /// <b>Direction cannot be read this way.</b> The numeric event is the position in µs
    /// and nothing else, so this reports a direction of <c>0</c> — and 0 is <i>at rest</i>,
    /// which reads like knowledge it does not have. It is only ever a <i>safe</i> way for a
    /// caller to get its position.
    /// </remarks>
    public static ServoLiveChannel? ReadPosition(BoardEvent sent)
    {
        if (!sent.Name.StartsWith("servo", StringComparison.Ordinal) ||
            !sent.Name.EndsWith("CurrentPos", StringComparison.Ordinal))
        {
            return null;
        }

        var name = sent.Name;
        // "servo12CurrentPos" gives channel 12. NumberStyles.None takes digits only, so signs
        // fail, and Data is trimmed first: "1500\n" reads 1500.
        if (!int.TryParse(name[("servo".Length)..^("CurrentPos".Length)], NumberStyles.None,
                CultureInfo.InvariantCulture, out var channel) ||
            !int.TryParse(sent.Data.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var us))
        {
            return null;
        }

        return new ServoLiveChannel(channel, us, 0);
    }

    /// <summary>
    /// Missing, non-numeric, fractional or out-of-range values read as 0, so a bare element still
    /// yields a channel.
    /// </summary>
    private static int Number(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.TryGetInt32(out var number)
            ? number
            : 0;
}
