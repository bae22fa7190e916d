// A settings document held as a JSON TREE, edited in place.

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Conductor.S2.Config;

/// <summary>
/// A board's settings held as a JSON tree rather than a flat array of strings, so that a
/// reader can edit one value and serialise the whole document back with everything else
/// in place. Serialising into a flat array would reorder the keys, and a board given such
/// a document may reject it and keep its previous settings, with nothing here able to
/// say why.
/// </summary>
/// <remarks>
/// The schemas name their static facts as dotted paths into the root, with a decimal
/// array index written as <c>name[0]</c> and <c>{i}</c> standing for the enclosing group's
/// repeat count. Hand-rolled rather than <c>SelectToken</c> because that uses JSONPath,
/// where an array index is written <c>[0]</c> at the path's root and so cannot mean
/// "the first <b>button</b>".
/// </remarks>
public sealed class SettingsDocument
{
    /// <summary>
    /// The one parsed tree. Write edits it in place, and ToJson serialises it with all other keys
    /// left where they were.
    /// </summary>
    private readonly JsonNode _root;

    public SettingsDocument(string json)
    {
        // Raw is the text as given and is not updated by Write; only ToJson reflects edits.
        Raw = json;
        try
        {
            // Parsing the JSON literal null gives a null node. It is turned into FormatException
            // so callers handle one exception type for every unusable document.
            _root = JsonNode.Parse(json) ?? throw new FormatException("settings document is null");
        }
        catch (JsonException error)
        {
            throw new FormatException("settings document is not JSON: " + error.Message);
        }
    }

    public string Raw { get; }

    /// <summary>
    /// A scalar reads as <c>int</c> or <c>string</c>; anything else reads back as JSON text
    /// so that an unknown shape is shown rather than dropped.
    /// </summary>
    public object? Read(SchemaField field, SchemaGroup group, int index = 0)
    {
        var node = Resolve(field, group, index);
        // The integer arms come first. A number with a fraction, such as 1.5, matches neither and
        // falls through to its JSON text "1.5" rather than being rounded.
        return node switch
        {
            JsonValue value when value.TryGetValue<long>(out var number) => (int)number,
            JsonValue value when value.TryGetValue<int>(out var number) => number,
            JsonValue value when value.TryGetValue<string>(out var text) => text,
            _ => node?.ToJsonString(),
        };
    }

    /// <summary>
    /// A <c>bool</c> is written as 1 or 0, an <c>int</c> or <c>string</c> as itself; any
    /// other value is refused.
    /// </summary>
    public void Write(SchemaField field, SchemaGroup group, object? value, int index = 0)
    {
        // The value is converted before the path is resolved, so an unsupported type fails before
        // the document is touched. A bool is stored as 1 or 0, which reads back as an int.
        var node = value switch
        {
            bool flag => JsonValue.Create(flag ? 1 : 0)!,
            int number => JsonValue.Create(number)!,
            string text => JsonValue.Create(text)!,
            _ => throw new ArgumentOutOfRangeException(nameof(value), value.GetType().Name, null),
        };

        var slot = ResolveSlot(field, group, index);
        // A missing object property is created. An array element that is missing or out of range
        // is not written at all.
        slot.Set(node);
    }

    public string ToJson() => _root.ToJsonString();

    // ----- what the board declares about itself --------------------------------------------

    /// <summary>
    /// The settings a board reports as FACTS about itself — BE476651 <c>hostname</c>,
    /// <c>swVersion</c>, <c>mac</c>, all top-level.
    /// </summary>
    /// <remarks>
    /// A backup that names one of these differently is wrong about the board it is restored
    /// onto; <see cref="AlignBoardOwned"/> keeps the board's own.
    /// </remarks>
    public static readonly string[] BoardOwnedKeys = { "hostname", "swVersion", "mac" };

    /// <summary>
    /// <b>What the BOARD reports about itself, wherever the backup says something else.</b>
    /// Each of <see cref="BoardOwnedKeys"/> the live board reports is set to the board's
    /// value, and every change is listed in <paramref name="corrections"/>.
    /// </summary>
    /// <remarks>
    /// When either document cannot be read as a JSON object, or nothing differs, the backup
    /// is returned exactly as given.
    /// </remarks>
    public static string AlignBoardOwned(string captured, string live, out IReadOnlyList<string> corrections)
    {
        var notes = new List<string>();
        // Assigned before any early return, so callers always get a list, which stays empty when
        // the documents cannot be read.
        corrections = notes;

        JsonNode? backup;
        JsonNode? board;
        try
        {
            backup = JsonNode.Parse(captured);
            board = JsonNode.Parse(live);
        }
        catch (JsonException)
        {
            // No reading of the board — best effort: the backup as given.
            return captured;
        }
        // A backup or board that is a JSON array or scalar leaves the backup untouched, just like
        // unparsable text.
        if (backup is not JsonObject told || board is not JsonObject actual) return captured;

        foreach (var key in BoardOwnedKeys)
        {
            // A key the board does not report, or reports as null, keeps whatever the backup says.
            if (!actual.TryGetPropertyValue(key, out var reported) || reported is null) continue;

            var claimed = told.TryGetPropertyValue(key, out var said) ? said : null;
            // Compared as serialised JSON, so the string "1" and the number 1 count as different
            // and the board's value wins.
            if (claimed is not null &&
                string.Equals(claimed.ToJsonString(), reported.ToJsonString(), StringComparison.Ordinal))
                continue;

            notes.Add(string.Create(CultureInfo.InvariantCulture,
                $"{key} stays the board's own: {Shown(reported)} (backup said {Shown(claimed)})"));
            // Cloned because a node can belong to only one parent, and reported is still attached
            // to the board's tree.
            told[key] = reported.DeepClone();
        }

        // With no corrections the original text comes back byte for byte, with no re-serialising
        // of its whitespace.
        return notes.Count == 0 ? captured : told.ToJsonString();
    }

    /// <summary>
    /// Every value where the two documents differ, as <c>path: left -&gt; right</c>, with
    /// a value one side lacks shown as <c>(absent)</c>.
    /// </summary>
    public static IReadOnlyList<string> Diff(string left, string right)
    {
        var differences = new List<string>();
        // Unlike AlignBoardOwned, malformed text is not caught here; the JsonException reaches the
        // caller.
        DiffNodes(JsonNode.Parse(left), JsonNode.Parse(right), "", differences);
        return differences;
    }

    private static void DiffNodes(JsonNode? left, JsonNode? right, string path, List<string> differences)
    {
        // A JSON null and a missing property both arrive as null, so they are not told apart and
        // both show as (absent).
        if (left is null && right is null) return;

        if (left is JsonObject leftObject && right is JsonObject rightObject)
        {
            // Left keys come first in their order, then keys only the right has; each key is
            // visited once.
            foreach (var key in leftObject.Select(p => p.Key).Union(rightObject.Select(p => p.Key)))
            {
                DiffNodes(
                    leftObject.TryGetPropertyValue(key, out var leftChild) ? leftChild : null,
                    rightObject.TryGetPropertyValue(key, out var rightChild) ? rightChild : null,
                    path.Length == 0 ? key : path + "." + key,
                    differences);
            }
            return;
        }

        if (left is JsonArray leftArray && right is JsonArray rightArray)
        {
            // The longer array sets the length. For [1,2] against [1] under path "a", this adds
            // "a[1]: 2 -> (absent)".
            for (var at = 0; at < Math.Max(leftArray.Count, rightArray.Count); at++)
            {
                DiffNodes(
                    at < leftArray.Count ? leftArray[at] : null,
                    at < rightArray.Count ? rightArray[at] : null,
                    string.Create(CultureInfo.InvariantCulture, $"{path}[{at}]"),
                    differences);
            }
            return;
        }

        // Scalars, and mismatched kinds such as an object against an array, are compared as whole
        // JSON text.
        var was = left?.ToJsonString() ?? "(absent)";
        var now = right?.ToJsonString() ?? "(absent)";
        if (was != now)
            differences.Add(string.Create(CultureInfo.InvariantCulture, $"{path}: {was} -> {now}"));
    }

    /// <summary>
    /// A JSON node as shown to someone reviewing what a rewrite changes. A string is shown
    /// as the string, not as its serialised quoting, and a missing node says so rather than
    /// reading as the empty string.
    /// </summary>
    internal static string Shown(JsonNode? node) =>
        node is null ? "nothing" : node is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : node.ToJsonString();

    /// <summary>
    /// Where a dotted path leads: a property of an object, or an element of an array.
    /// </summary>
    private readonly record struct Slot(JsonObject? Holder, string? Property, JsonArray? Array, int Index)
    {
        /// <summary>
        /// A property or an element missing where the schema expects one is a
        /// <c>null</c>, not an error, so a gap reads as a gap rather than stopping the
        /// whole page.
        /// </summary>
        public JsonNode? Value => Holder is not null
            ? Holder.TryGetPropertyValue(Property!, out var node) ? node : null
            : Array is not null && Index >= 0 && Index < Array.Count
                ? Array[Index]
                : null;

        public void Set(JsonNode value)
        {
            if (Holder is not null) Holder[Property!] = value;
            else if (Array is not null && Index >= 0 && Index < Array.Count) Array[Index] = value;
        }
    }

    private JsonNode? Resolve(SchemaField field, SchemaGroup group, int index)
        => ResolveSlot(field, group, index).Value;

    private Slot ResolveSlot(SchemaField field, SchemaGroup group, int index)
    {
        JsonNode scope = _root;

        // A repeat group whose rows live in an array is addressed by its ROW; every other
        // group resolves from the root.
        if (group.Repeat is { Array: { } arrayName })
        {
            // A missing rows array or an out-of-range row throws, unlike a missing final element,
            // which reads as null.
            var node = (_root[arrayName] is JsonArray rows && index >= 0 && index < rows.Count ? rows[index] : null)
                       ?? throw new FormatException($"document has no {arrayName}[{index}]");
            scope = node;
        }

        // Only a repeat group without an array substitutes {i}. For example, "ch{i}.type" at index
        // 3 becomes "ch3.type".
        var path = group.Repeat is { Array: null }
            ? field.Key.Replace("{i}", index.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            : field.Key;

        // Every segment but the last must exist; only the final property or element may be a gap.
        var segments = path.Split('.');
        for (var step = 0; step < segments.Length - 1; step++)
        {
            scope = Step(scope, segments[step])
                    ?? throw new FormatException($"document has no '{segments[step]}' on the way to {path}");
        }

        var last = segments[^1];
        var bracket = last.IndexOf('[', StringComparison.Ordinal);
        if (bracket >= 0 && last[^1] == ']')
        {
            var name = last[..bracket];
            // NumberStyles.None refuses signs and spaces, so "[-1]" and "[ 1]" throw instead of
            // parsing.
            if (!int.TryParse(last[(bracket + 1)..^1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var at))
                throw new FormatException($"{path} does not end in a number in brackets");

            // An empty slot reads as null and makes Write a no-op.
            if (scope[name] is not JsonArray array || at < 0 || at >= array.Count)
                return new Slot(null, null, null, -1);
            return new Slot(null, null, array, at);
        }

        // A plain last segment needs an object to hold it; an array or scalar at this point
        // throws.
        if (scope is not JsonObject holder)
            throw new FormatException($"{path} does not resolve to an object property");

        return new Slot(holder, last, null, 0);
    }

    private static JsonNode? Step(JsonNode scope, string segment)
    {
        var bracket = segment.IndexOf('[');
        // A segment without a trailing bracket is a plain property name. A non-numeric index
        // returns null, and the caller reports that as a missing step.
        if (bracket < 0 || segment[^1] != ']') return scope[segment];

        var name = segment[..bracket];
        if (!int.TryParse(segment[(bracket + 1)..^1], NumberStyles.None,
                CultureInfo.InvariantCulture, out var at))
            return null;

        return scope[name]?[at];
    }
}
