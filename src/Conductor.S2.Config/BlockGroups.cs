using System.Text.Json;
using System.Text.Json.Nodes;

namespace Conductor.S2.Config;

/// <summary>A group of vPorts, backed by one block instantiation.</summary>
/// <remarks>
/// A mapping record is an <c>id</c> - the block instantiation this maps to - a name,
/// a first vPort, and a last.
/// </remarks>
public sealed record BlockGroup
{
    /// <summary>The block id this mapping instantiates.</summary>
    public required int Id { get; init; }

    /// <summary>The name the console knows the group by; empty needs none.</summary>
    public string Name { get; init; } = "";

    /// <summary>The first vPort the group covers, numbered from zero.</summary>
    public int First { get; init; }

    /// <summary>The last vPort the group covers.</summary>
    public int Last { get; init; }

    /// <summary>How many vPorts the group covers, counting both ends.</summary>
    public int Span => Last < First ? 0 : Last - First + 1;

    /// <summary>The group's name, or a plain statement that it has none rather than an empty string.</summary>
    public string Title => string.IsNullOrWhiteSpace(Name) ? "Unnamed group" : Name;
}

/// <summary>
/// The vPort-block payload inside a board's export: read and write the groups it holds.
///
/// The payload is edited here as JSON rather than as named types deliberately - every
/// other member in the payload must survive an edit verbatim, and a typed round-trip
/// would be a chance to lose some of it.
/// </summary>
public static class BlockGroups
{
    /// <summary>The width block names are stored at.</summary>
    public const int NameLength = 15;

    /// <summary>The highest vPort a boundary is written at; higher values are clamped.</summary>
    public const int MaxVPort = 60_000;

    /// <summary>A table is at most this many groups; any beyond it are not written.</summary>
    public const int MaxGroups = 32;

    /// <summary>The most vPorts a single group may cover.</summary>
    public const int MaxSpan = 1000;

    /// <summary>
    /// Why this group cannot be saved, or <c>null</c> when it can.
    ///
    /// Nothing here removes a group, narrows a boundary, or renames one for the user.
    /// </summary>
    public static string? Refusal(BlockGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Checked before the span, because a reversed group has a Span of 0 and would otherwise
        // pass.
        if (group.Last < group.First)
        {
            return "the last vPort is below the first, so this group covers nothing";
        }

        // Both ends count: First 0 with Last 999 is a span of 1000 and passes, while Last 1000 is
        // refused.
        if (group.Span <= MaxSpan)
        {
            return null;
        }

        return
            $"this group covers {group.Span} vPorts and the board takes at most {MaxSpan}";
    }

    /// <summary>
    /// Read the groups out of a payload.
    ///
    /// A payload that carries no block groups, or is not JSON, yields none rather than
    /// failing, so an editor can open its tables rather than refuse it.
    /// </summary>
    public static IReadOnlyList<BlockGroup> Read(string payload)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(payload);
        }
        catch (JsonException)
        {
            return [];
        }

        // Groups are read only from an array at settings.blocks; any other shape yields none.
        if (root?["settings"]?["blocks"] is not JsonArray array)
        {
            return [];
        }

        var groups = new List<BlockGroup>();
        foreach (var item in array)
        {
            if (item is not JsonObject holder)
            {
                // Entries that are not objects are skipped. An entry without a usable id takes its
                // 1-based position among the groups kept so far.
                continue;
            }

            groups.Add(new BlockGroup
            {
                Id = Number(holder, "id", groups.Count + 1),
                Name = Text(holder, "name"),
                First = Number(holder, "first", 0),
                Last = Number(holder, "last", 0),
            });
        }

        return groups;
    }

    /// <summary>
    /// Copy <paramref name="groups" /> into a payload, and hand the result back.
    ///
    /// The whole payload is kept; only the <c>blocks</c> array is replaced. A group keeps
    /// the rest of the record it already had under its id, and is renumbered by its
    /// position. A payload without <c>settings</c> comes back unchanged.
    /// </summary>
    public static string Write(string payload, IReadOnlyList<BlockGroup> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);

        // Unlike Read, this does not catch bad JSON; the exception from JsonNode.Parse reaches the
        // caller.
        var root = JsonNode.Parse(payload);
        if (root?["settings"] is not JsonObject settings)
        {
            return payload;
        }

        // Where each instantiation already is - the rest of its record, which the console
        // carries and the device acts on.
        var remembered = new Dictionary<int, JsonObject>();
        if (settings["blocks"] is JsonArray previous)
        {
            foreach (var item in previous)
            {
                if (item is JsonObject holder)
                {
                    // When two records share an id, the later one is remembered.
                    remembered[Number(holder, "id", remembered.Count + 1)] = (JsonObject)holder.DeepClone();
                }
            }
        }

        var next = new JsonArray();
        // Groups past MaxGroups are dropped without notice.
        for (var i = 0; i < groups.Count && i < MaxGroups; i++)
        {
            // The lookup uses the group's old id before the group is renumbered by position, so a
            // group moved from third to first keeps its extra members under id 1. It is cloned
            // again because two groups sharing an id would otherwise put one node under two
            // parents.
            var slot = remembered.TryGetValue(groups[i].Id, out var holder) ? (JsonObject)holder.DeepClone() : new JsonObject();
            slot["id"] = i + 1;
            // Clamped rather than refused, so a table that would not load still loads.
            slot["first"] = Math.Clamp(groups[i].First, 0, MaxVPort);
            slot["last"] = Math.Clamp(groups[i].Last, 0, MaxVPort);
            slot["name"] = Clean(groups[i].Name);
            next.Add(slot);
        }

        settings["blocks"] = next;
        return root.ToJsonString();
    }

    /// <summary>
    /// A name as it can be stored: printable ASCII only, without quotes or backslashes,
    /// cut to <see cref="NameLength" />.
    /// </summary>
    public static string Clean(string? name)
    {
        // For example, Yard "A" followed by a tab and 1 is stored as Yard A1.
        var kept = new string((name ?? string.Empty).Where(c => c is >= ' ' and <= '~' and not '"' and not '\\').ToArray());
        return kept.Length <= NameLength ? kept : kept[..NameLength];
    }

    /// <summary>
    /// Anything not readable as an int, including a missing key, gives the fallback.
    /// </summary>
    private static int Number(JsonObject holder, string key, int fallback) =>
        holder[key] is JsonValue value && value.TryGetValue(out int number) ? number : fallback;

    private static string Text(JsonObject holder, string key) =>
        holder[key] is JsonValue value && value.TryGetValue(out string? text) ? text : "";
}
