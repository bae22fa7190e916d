using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Conductor.S2.Config;

/// <summary>
/// One row of the out64 panel: a back and a fore source, each with its colour, and
/// whether the back source is inverted.
/// </summary>
/// <remarks>
/// <see cref="Group"/> and <see cref="Row"/> are one-based to match what the panel shows.
/// </remarks>
public sealed record Out64Cell
{
    /// <summary>The group this row belongs to, one-based.</summary>
    public required int Group { get; init; }

    /// <summary>The row within its group, one-based, from the top.</summary>
    public required int Row { get; init; }

    /// <summary>The panel's own number for the row: sixteen for every group before this one, plus the row.</summary>
    public int Number => (Group - 1) * Out64Mimic.Rows + Row;

    /// <summary>The wall's vPort for the back source.</summary>
    public int BackVPort { get; init; }

    /// <summary>The back source's colour, an index into <see cref="Out64Mimic.Colours"/>; anything outside it reads as zero.</summary>
    public int BackColour { get; init; }

    /// <summary>Whether the back source's lit state is inverted.</summary>
    public bool Inverted { get; init; }

    /// <summary>The wall's vPort for the fore source, drawn over the back one.</summary>
    public int ForeVPort { get; init; }

    /// <summary>The fore source's colour: the same numbering as <see cref="BackColour"/>.</summary>
    public int ForeColour { get; init; }
}

/// <summary>
/// The out64 panel as a whole: whether it is lit, whether its boost is on, and its slots.
/// </summary>
public sealed record Out64Panel
{
    /// <summary>Whether the whole panel is lit.</summary>
    public required bool Master { get; init; }

    /// <summary>Whether the panel's backlighting boost is on.</summary>
    public required bool Boost { get; init; }

    /// <summary>The panel's slots, in panel order.</summary>
    public required IReadOnlyList<Out64Slot> Slots { get; init; }
}

/// <summary>
/// The out64 panel: its rows read from an <c>exportConfig</c> reply, and the commands
/// that edit them.
/// </summary>
/// <remarks>
/// Every row is a back source and a fore source over it; <see cref="Commands"/> says
/// what edits a row, <see cref="CustomColourCommand"/> a custom colour.
/// </remarks>
public static class Out64Mimic
{
    /// <summary>The number of slots on the panel; every group takes two of them.</summary>
    public const int Columns = 8;

    /// <summary>The number of rows in a group.</summary>
    public const int Rows = 16;

    /// <summary>The total number of rows on the panel, in panel order — group by group.</summary>
    public const int Cells = 64;

    /// <summary>The number of custom colours the panel holds.</summary>
    public const int CustomColours = 3;

    /// <summary>The most a vPort can be on a panel.</summary>
    public const int MaxVPort = 60_000;

    /// <summary>The colours a row's colour refers to, in the order of their numbers from zero.</summary>
    public static readonly IReadOnlyList<string> Colours = ["White", "Red", "Blue", "Green", "Yellow", "Custom 1", "Custom 2", "Custom 3"];

    /// <summary>
    /// Every row of the panel, in group order, read from an <c>exportConfig</c> reply.
    /// </summary>
    public static IReadOnlyList<Out64Cell> Read(string exportJson)
    {
        // Each blob must be present, valid hex and exactly its length, or the whole read gives
        // nothing. cellData holds two bytes for each of the 128 slot rows (8 slots of 16), rev and
        // ddCol one byte each.
        if (Blobs(exportJson) is not { } blobs ||
            Hex(blobs, "cellData", 256) is not { } cellData ||
            Hex(blobs, "rev", 128) is not { } reversed ||
            Hex(blobs, "ddCol", 128) is not { } colour)
        {
            // A reply missing any blob, or with any blob malformed, gives an empty list, never a
            // partial panel.
            return Array.Empty<Out64Cell>();
        }

        var rows = new List<Out64Cell>(Cells);
        // Columns / 2 gives four groups, each a back slot and a fore slot, so 4 × 16 rows make
        // Cells.
        for (var group = 1; group <= Columns / 2; group++)
        {
            var backSlot = (group - 1) * 2; // The back slots of a group are even, its fore slots the following odd one.
            var foreSlot = backSlot + 1;
            for (var row = 1; row <= Rows; row++)
            {
                // The blobs are laid out slot by slot, 16 entries a slot, so group 2 row 3 has
                // back = 2 × 16 + 2 = 34 and fore = 3 × 16 + 2 = 50.
                var back = backSlot * Rows + row - 1;
                var fore = foreSlot * Rows + row - 1;
                // The vPort is two bytes, low byte first: bytes 0x34 then 0x12 read as 0x1234,
                // 4660. Only the back slot's rev byte is read, and the fore slot's never is.
                rows.Add(new Out64Cell
                {
                    Group = group,
                    Row = row,
                    BackVPort = cellData[back * 2] | (cellData[back * 2 + 1] << 8),
                    BackColour = Bounded(colour[back]),
                    Inverted = reversed[back] != 0,
                    ForeVPort = cellData[fore * 2] | (cellData[fore * 2 + 1] << 8),
                    ForeColour = Bounded(colour[fore]),
                });
            }
        }

        return rows;
    }

    /// <summary>
    /// The three custom colours, red green and blue each 0..255, as the firmware has
    /// them from its <c>custCol</c> export.
    /// </summary>
    public static IReadOnlyList<(int R, int G, int B)> CustomColoursOf(string exportJson)
    {
        // custCol is three bytes, red then green then blue, for each custom colour: nine bytes,
        // eighteen hex digits.
        if (Blobs(exportJson) is not { } blobs || Hex(blobs, "custCol", CustomColours * 3) is not { } bytes)
        {
            return Array.Empty<(int, int, int)>();
        }

        return [.. Enumerable.Range(0, CustomColours).Select(i => ((int)bytes[i * 3], (int)bytes[i * 3 + 1], (int)bytes[i * 3 + 2]))];
    }

    /// <summary>
    /// The panel's <c>settings.brightness</c> from an <c>exportConfig</c> reply; null if
    /// the reply is unreadable or carries no brightness of its own.
    /// </summary>
    public static int? BrightnessOf(string exportJson)
    {
        try
        {
            // ToString gives a number's JSON text, so 120 and "120" both read as 120, while 1.5 or
            // text that is not a number gives null.
            return JsonNode.Parse(exportJson)?["settings"]?["brightness"]?.ToString() is { } brightness
                && int.TryParse(brightness, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                    ? value
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The commands making <paramref name="edited"/> out of <paramref name="asRead"/>: a
    /// <c>vPort</c> for a changed vPort and a <c>ddCol</c> for a changed colour, one
    /// each per side, and one <c>rev</c> for a changed inversion; empty if the edit
    /// changes nothing.
    /// </summary>
    public static IReadOnlyList<string> Commands(Out64Cell edited, Out64Cell asRead)
    {
        ArgumentNullException.ThrowIfNull(edited);
        ArgumentNullException.ThrowIfNull(asRead);

        // The commands number slots and rows from zero, while the cell numbers them from one.
        // Group 2 row 3 goes out as slot 2 row 2, e.g. "vPort:2:2:4660". Group and row come from
        // edited only.
        var backSlot = (edited.Group - 1) * 2; // Two slots a group, its back one then its fore one.
        var foreSlot = backSlot + 1;
        var row = edited.Row - 1;
        // Five is the most this can hold: one command for each field that can change.
        var say = new List<string>(5);
        if (edited.BackVPort != asRead.BackVPort) say.Add(Say($"vPort:{backSlot}:{row}:{edited.BackVPort}"));
        if (edited.BackColour != asRead.BackColour) say.Add(Say($"ddCol:{backSlot}:{row}:{edited.BackColour}"));
        // Inversion is only ever sent for the back slot, matching how Read takes it.
        if (edited.Inverted != asRead.Inverted) say.Add(Say($"rev:{backSlot}:{row}:{(edited.Inverted ? "true" : "false")}"));
        if (edited.ForeVPort != asRead.ForeVPort) say.Add(Say($"vPort:{foreSlot}:{row}:{edited.ForeVPort}"));
        if (edited.ForeColour != asRead.ForeColour) say.Add(Say($"ddCol:{foreSlot}:{row}:{edited.ForeColour}"));
        return say;
    }

    /// <summary>
    /// The command making custom colour <paramref name="which"/> (one to three) the
    /// colour <paramref name="r"/>/<paramref name="g"/>/<paramref name="b"/>,
    /// each clamped to its byte.
    /// </summary>
    public static string CustomColourCommand(int which, int r, int g, int b) =>
        Say($"cust{Math.Clamp(which, 1, CustomColours)}:{Byte(r)}:{Byte(g)}:{Byte(b)}");

    /// <summary>
    /// The command setting the panel's brightness to <paramref name="brightness"/>,
    /// clamped to 1 to 200.
    /// </summary>
    public static string BrightnessCommand(int brightness) =>
        Say($"bright:{Math.Clamp(brightness, 1, 200)}");

    /// <summary>
    /// Null when the text is not JSON or has no blobs entry. Both Read and CustomColoursOf treat
    /// that as nothing to read.
    /// </summary>
    private static JsonNode? Blobs(string exportJson)
    {
        try
        {
            return JsonNode.Parse(exportJson)?["blobs"];
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static byte[]? Hex(JsonNode blobs, string key, int bytes)
    {
        var text = blobs[key]?.ToString();
        // Two hex digits a byte, so a blob of any other length is rejected before parsing.
        if (text is null || text.Length != bytes * 2)
        {
            return null;
        }

        var value = new byte[bytes];
        for (var i = 0; i < bytes; i++)
        {
            // Any pair that is not hex rejects the whole blob, not just that byte.
            if (!byte.TryParse(text.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value[i]))
            {
                return null;
            }
        }

        return value;
    }

    // A colour the panel does not name reads as zero rather than as its own number.
    private static int Bounded(byte colour) => colour < Colours.Count ? colour : 0;

    private static int Byte(int value) => Math.Clamp(value, 0, 255);

    // Every number goes out in the invariant culture, never a locale's.
    private static string Say(FormattableString text) => FormattableString.Invariant(text);
}

/// <summary>
/// A round trip through the export then the same reply back through the import, compared.
/// </summary>
public static class RoundTrip
{
    /// <summary>
    /// Reads the settings, writes them back unchanged, reads them again and compares the two reads.
    /// </summary>
    /// <param name="api">The access to the board's own interface.</param>
    /// <param name="ip">The panel's address.</param>
    /// <param name="schema">Where the settings are read from and written to.</param>
    /// <param name="cancellationToken">Gives up on whichever request is in flight when it is cancelled.</param>
    public static async Task<RoundTripReport> RunAsync(Conductor.S2.Fleet.IBoardApi api, string ip, ConfigSchema schema, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(schema);
        var first = await api.GetAsync(ip, schema.ReadPath, cancellationToken).ConfigureAwait(false);
        if (first is null)
        {
            return new RoundTripReport { Error = "no answer from " + ip + schema.ReadPath };
        }

        // The first read is posted back exactly as it came. The write's reply only has to be
        // non-null.
        var got = await api.PostAsync(ip, schema.WritePath, first, cancellationToken).ConfigureAwait(false);
        if (got is null)
        {
            // Bytes counts the characters of the export text.
            return new RoundTripReport { Error = "no answer from " + ip + schema.WritePath, Bytes = first.Length };
        }

        var second = await api.GetAsync(ip, schema.ReadPath, cancellationToken).ConfigureAwait(false);
        if (second is null)
        {
            return new RoundTripReport { Error = "no answer on re-read from " + ip + schema.ReadPath, Bytes = first.Length };
        }

        // The comparison is ordinal on the whole text, so a change in key order or spacing alone
        // fails the round trip, and the Diff below reports where.
        if (string.Equals(first, second, StringComparison.Ordinal))
        {
            return new RoundTripReport { Pass = true, Bytes = first.Length };
        }

        return new RoundTripReport { Pass = false, Bytes = first.Length, Differences = SettingsDocument.Diff(first, second) };
    }
}

/// <summary>Whether a round trip through <c>importConfig</c> landed exactly as <c>exportConfig</c> read it, and if not, where it did not land.</summary>
public sealed record RoundTripReport
{
    /// <summary>Whether the re-read matched the export exactly.</summary>
    public bool Pass { get; init; }

    /// <summary>The length of the export that was put back down.</summary>
    public int Bytes { get; init; }

    /// <summary>The paths the re-read did not carry as they were sent down — empty when <see cref="Pass"/> is set, and empty when <see cref="Error"/> is.</summary>
    public IReadOnlyList<string> Differences { get; init; } = Array.Empty<string>();

    /// <summary>The reason no round trip could be run at all, or null if one could.</summary>
    public string? Error { get; init; }
}

/// <summary>The condition a route rule is carried on: a group or a vPort, and an op.</summary>
public sealed record RouteCondition(bool IsGroup, int Id, string Op = "set", bool OrJoin = false)
{
    /// <summary>No condition: vPort 0, set.</summary>
    public static RouteCondition None => new(false, 0);

    /// <summary>No condition at all — the id is zero or less.</summary>
    public bool Empty => Id <= 0;

    /// <summary>A short label — "vPort 4020 is SET".</summary>
    public string Says => Empty ? "not used" : string.Create(CultureInfo.InvariantCulture, $"{(IsGroup ? "group" : "vPort")} {Id} is {Op.ToUpperInvariant()}");
}
