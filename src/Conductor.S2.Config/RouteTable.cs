using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Conductor.S2.Config;

/// <summary>
/// The settings walk of the Routes tab. Firmware key names live here.
/// Reads routes out of the document's settings object, lines them up with what the device
/// reports, and puts an edited copy back into the wire shape Save will post.
/// </summary>
public static class RouteTable
{
    /// <summary>Slots a route holds.</summary>
    public const int Slots = 16;

    /// <summary>Saved routes the firmware holds.</summary>
    public const int MaxRoutes = 100;

    /// <summary>
    /// The delay a blank slot, a slot without "dly", and a route without "defDly" all get.
    /// </summary>
    public const int BlankDelay = 100;

    /// <summary>Parses every saved route out of the settings object into our type.
    /// Unknown and missing fields fall back so a firmware rename draws blank, not a crash.</summary>
    public static IReadOnlyList<Route> Read(SettingsDocument document, string routesKey)
    {
        ArgumentNullException.ThrowIfNull(document);

        // A missing settings object or routes key reads as no routes, not an error.
        JsonArray? array = JsonNode.Parse(document.Raw)?["settings"]?[routesKey] as JsonArray;
        if (array is null) return [];

        var routes = new List<Route>();
        foreach (JsonNode? node in array)
        {
            if (node is not JsonObject held) continue;

            // Every slot starts blank; the firmware omits the ones that sit out.
            var slots = new RouteSlot[Slots];
            // Every route read here has exactly 16 slots, indexed 0 to 15, whatever the firmware
            // sent.
            for (int i = 0; i < Slots; i++) slots[i] = new RouteSlot { Index = i, Delay = BlankDelay };

            if (held["slots"] is JsonArray heldSlots)
            {
                int listed = 0;
                foreach (JsonNode? entry in heldSlots)
                {
                    // A non-object entry still advances the count, so an entry without "i" falls
                    // back to its true position.
                    if (entry is not JsonObject s) { listed++; continue; }

                    // "i" names the slot - the firmware omits what sits out, so position alone would lose it.
                    int at = Number(s, "i", listed);
                    // An index outside 0 to 15 drops that entry. Two entries with the same index
                    // leave the later one.
                    if (at is >= 0 and < Slots)
                        slots[at] = new RouteSlot
                        {
                            Index    = at,
                            VPort    = Number(s, "vp", 0),
                            Reversed = Number(s, "rev", 0) != 0,
                            Delay    = Number(s, "dly", BlankDelay),
                            Tag      = Number(s, "tag", 0),
                        };
                    listed++;
                }
            }

            routes.Add(new Route
            {
                Id           = Number(held, "id", 0),
                Version      = Number(held, "v", 2),
                Name         = Text(held, "name"),
                DefaultDelay = Number(held, "defDly", BlankDelay),
                Enable       = (held["trig"] as JsonObject) is { } trig ? Number(trig, "vp", 0) : 0,
                Feedback     = Number(held, "fb", 0),
                Rfid         = (held["trig"] as JsonObject) is { } rfid ? Number(rfid, "rfid", 0) : 0,

                // Set when the route holds a condition or step setting this tab does not decode.
                Gated = held["cond"] is not null || held["chain"] is not null || held["sched"] is not null
                     || held["nx"] is not null || held["timerFire"] is not null
                     || held["timerInterval"] is not null || held["trigEdge"] is not null
                     || held["deferTtl"] is not null,

                Slots = slots,
            });
        }

        return routes;
    }

    /// <summary>Returns the whole document with one route edited - the same route, the same
    /// place, every condition and step setting riding along untouched.</summary>
    public static string Write(string payload, string routesKey, Route route)
    {
        ArgumentNullException.ThrowIfNull(route);

        JsonNode? document = JsonNode.Parse(payload);
        // With no routes array or no matching id, the payload comes back unchanged rather than
        // with an added route.
        if (document?["settings"]?[routesKey] is not JsonArray array) return payload;

        foreach (JsonNode? node in array)
        {
            // Only the first route with this id is edited.
            if (node is not JsonObject held || Number(held, "id", -1) != route.Id) continue;

            held["name"] = JsonValue.Create(Clean(route.Name));
            held["defDly"] = JsonValue.Create(route.DefaultDelay);
            held["fb"] = JsonValue.Create(route.Feedback);

            // Enable and RFID live under trig.
            if (held["trig"] is JsonObject trig) { trig["vp"] = JsonValue.Create(route.Enable); trig["rfid"] = JsonValue.Create(route.Rfid); }
            else held["trig"] = new JsonObject { ["vp"] = JsonValue.Create(route.Enable), ["rfid"] = JsonValue.Create(route.Rfid) };

            held["slots"] = Slotted(held["slots"] as JsonArray, route);
            return document.ToJsonString();
        }

        return payload;
    }

    /// <summary>The slots array in firmware shape: sparse, a held slot's keys overwritten,
    /// a blank one omitted. Unknown keys on a held slot survive.</summary>
    static JsonArray Slotted(JsonArray? existing, Route route)
    {
        // Entries without a valid "i" are dropped. A repeated index keeps the last entry's extra
        // keys.
        var byIndex = new Dictionary<int, JsonObject>();
        foreach (JsonNode? node in existing ?? [])
            if (node is JsonObject held && Number(held, "i", -1) is var index && index >= 0)
                byIndex[index] = (JsonObject)held.DeepClone();

        var array = new JsonArray();
        // Slots that report Empty are left out, and the rest go out in index order.
        foreach (RouteSlot slot in route.Slots.Where(s => !s.Empty).OrderBy(s => s.Index))
        {
            var entry = byIndex.TryGetValue(slot.Index, out JsonObject? held) ? held : new JsonObject();
            entry["i"] = JsonValue.Create(slot.Index);   // position is illegible once a blank is omitted
            entry["vp"] = JsonValue.Create(slot.VPort);
            entry["rev"] = JsonValue.Create(slot.Reversed ? 1 : 0);
            entry["dly"] = JsonValue.Create(slot.Delay);
            entry["tag"] = JsonValue.Create(slot.Tag);
            array.Add(entry);
        }

        return array;
    }

    /// <summary>Returns the whole document with <paramref name="route"/> added in id order,
    /// replacing any route that held its id.</summary>
    public static string Add(string payload, string routesKey, Route route)
    {
        ArgumentNullException.ThrowIfNull(route);

        JsonNode? document = JsonNode.Parse(payload);
        if (document?["settings"] is not JsonObject settings) return payload;

        // A missing routes array is created, so the first route can be added.
        JsonArray existing = settings[routesKey] as JsonArray ?? new JsonArray();
        var array = new JsonArray();
        bool inserted = false;
        foreach (JsonNode? node in existing)
        {
            if (node is not JsonObject held) continue;

            int id = Number(held, "id", 0);
            if (id == route.Id) continue;   // overwritten

            // Assumes the array is already in id order. Example: ids 1, 3, 7 plus route 5 gives 1,
            // 3, 5, 7. Adding 3 again swaps in the fresh 3 at the old 3's place. Non-object
            // entries are dropped.
            if (id > route.Id && !inserted) { array.Add(Fresh(route)); inserted = true; }
            array.Add(held.DeepClone());
        }

        if (!inserted) array.Add(Fresh(route));  // nothing above: append
        settings[routesKey] = array;
        return document.ToJsonString();
    }

    /// <summary>Returns the document with the route at <paramref name="id"/> removed, the rest intact.</summary>
    public static string Remove(string payload, string routesKey, int id)
    {
        JsonNode? document = JsonNode.Parse(payload);
        // Every route with this id goes, along with any non-object entries.
        if (document?["settings"] is not JsonObject settings || settings[routesKey] is not JsonArray array) return payload;

        var kept = new JsonArray();
        foreach (JsonNode? node in array)
            if (node is JsonObject held && Number(held, "id", 0) != id) kept.Add(held.DeepClone());

        settings[routesKey] = kept;
        return document.ToJsonString();
    }

    /// <summary>Returns the document with route <paramref name="from"/> copied to <paramref name="to"/>
    /// - condition, every slot - replacing any route that held <paramref name="to"/>.</summary>
    public static string Copy(string payload, string routesKey, int from, int to)
    {
        JsonNode? document = JsonNode.Parse(payload);
        if (document?["settings"] is not JsonObject settings || settings[routesKey] is not JsonArray array) return payload;

        // Only the first route with id "from" is copied. With none, the payload is unchanged.
        JsonObject? source = array.OfType<JsonObject>().FirstOrDefault(r => Number(r, "id", 0) == from);
        if (source is null) return payload;

        // The copy starts unbound: no feedback, no trigger.
        var copy = (JsonObject)source.DeepClone();
        copy["id"] = JsonValue.Create(to);
        copy["fb"] = JsonValue.Create(0);
        copy["trig"] = new JsonObject { ["vp"] = JsonValue.Create(0), ["rfid"] = JsonValue.Create(0) };

        var reordered = new JsonArray();
        bool placed = false;
        foreach (JsonObject r in array.OfType<JsonObject>())
        {
            int id = Number(r, "id", 0);
            if (id == to) continue;

            // The same id-order insertion as Add, replacing any route that held "to".
            if (id > to && !placed) { reordered.Add(copy); placed = true; }
            reordered.Add(r.DeepClone());
        }
        if (!placed) reordered.Add(copy);

        settings[routesKey] = reordered;
        return document.ToJsonString();
    }

    /// <summary>True when two routes would post the same bytes. Identity is positional - a
    /// slot index is how the wire and the firmware name one - so a route whose rows sit in a
    /// different order has changed even where one is empty.</summary>
    public static bool Same(Route left, Route right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        // Version is not compared.
        return left.Id == right.Id
            && left.Name == right.Name
            && left.DefaultDelay == right.DefaultDelay
            && left.Enable == right.Enable
            && left.Feedback == right.Feedback
            && left.Rfid == right.Rfid
            && left.Gated == right.Gated
            && left.Slots.Count == right.Slots.Count
            && left.Slots.SequenceEqual(right.Slots);
    }

    /// <summary>A fresh route with every slot blank.</summary>
    public static Route Blank(int id) => new()
    {
        Id = id,
        Slots = [.. Enumerable.Range(0, Slots).Select(static i => new RouteSlot { Index = i, Delay = BlankDelay })],
    };

    /// <summary>The lowest free route id, or null at the 100 route ceiling.</summary>
    public static int? NextFree(IEnumerable<Route> held)
    {
        ArgumentNullException.ThrowIfNull(held);

        var taken = held.Select(r => r.Id).ToHashSet();
        // Ids run from 1 to 100, so 0 is never handed out.
        for (int id = 1; id <= MaxRoutes; id++) if (!taken.Contains(id)) return id;
        return null;
    }

    static JsonObject Fresh(Route route) => new()
    {
        ["id"] = JsonValue.Create(route.Id),
        ["v"] = JsonValue.Create(route.Version),
        ["defDly"] = JsonValue.Create(route.DefaultDelay),
        ["fb"] = JsonValue.Create(route.Feedback),
        ["trig"] = new JsonObject { ["vp"] = JsonValue.Create(route.Enable), ["rfid"] = JsonValue.Create(route.Rfid) },
        ["name"] = JsonValue.Create(Clean(route.Name)),
        ["slots"] = Slotted(null, route),
    };

    /// <summary>Keeps printable ASCII bar quotes and backslashes, and caps it at the firmware's 24.</summary>
    public static string Clean(string name)
    {
        // Example: a 30-character name with quotes keeps its other printable characters, cut to
        // 24. Characters outside ASCII are dropped.
        string kept = new([.. (name ?? string.Empty).Where(static c => c is >= ' ' and <= '~' && c != '"' && c != '\\')]);
        return kept.Length <= 24 ? kept : kept[..24];
    }

    /// <summary>The posts a save must issue, in order. One post when it fits; otherwise the
    /// schema's two-step restore - the settings without the routes first, then the routes
    /// in batches at its size budget.</summary>
    public static IReadOnlyList<RoutePost> SavePlan(string payload, ConfigSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);

        RoutesBatchSpec? spec = schema.RoutesBatch;
        // One post unless the schema defines route batching and the payload exceeds its budget.
        if (spec is null || !RoutesRestore.NeedsBatching(payload, spec))
            return [new RoutePost(schema.WritePath, payload, "the whole document in one import")];

        (string serialInformation, IReadOnlyList<string> routeEntries) = RoutesRestore.Split(payload, spec.RoutesKey);
        IReadOnlyList<string> batches = RoutesRestore.Batches(routeEntries, spec.BatchBytes, spec.BatchRoutes);

        // The first batch wipes, the last flushes; a lone batch does both.
        var posts = new List<RoutePost> { new(schema.WritePath, serialInformation, "settings without the routes") };
        for (int i = 0; i < batches.Count; i++)
        {
            // Example: three batches post ?wipe=1, then no flag, then ?flush=1.
            string flags = (i == 0, i == batches.Count - 1) switch
            {
                (true, true)  => "?wipe=1&flush=1",
                (true, false) => "?wipe=1",
                (false, true) => "?flush=1",
                _             => "",
            };
            posts.Add(new(spec.Path + flags, batches[i], string.Create(CultureInfo.InvariantCulture, $"routes batch {i + 1} of {batches.Count}")));
        }
        return posts;
    }

    /// <summary>
    /// Any value that is not an int-sized JSON number, including a numeric string, gives the
    /// fallback.
    /// </summary>
    static int Number(JsonObject holder, string key, int fallback)
        => holder[key] is JsonValue value && value.TryGetValue<int>(out int number) ? number : fallback;

    /// <summary>
    /// A missing or non-string value reads as an empty name.
    /// </summary>
    static string Text(JsonObject holder, string key)
        => holder[key] is JsonValue value && value.TryGetValue<string>(out string? text) ? text! : "";
}

/// <summary>One post of a save: where it goes, what it carries, and a line saying what it is.</summary>
public sealed record RoutePost(string Path, string Body, string Says);
