/*
 * Reads and writes one route's gate inside a JSON settings payload. Find picks the object in
 * settings[routesKey] whose integer id matches. ReadFrom maps that object's cond block, sched
 * block and flat keys into a RouteGate, and WriteInto maps a RouteGate back, removing keys that
 * hold defaults or out-of-range values. The Ops and Edges choice indexes line up with
 * OpAt/IndexOfOp and EdgeAt/IndexOfEdge, which turn any unrecognised string or index into "set" or
 * "rise". Clock and FromClock convert between hhmm integers and "HH:MM" text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Conductor.S2.Config;

public static class RouteGating
{
    public const int MaxConditions = 4;
    public const int MaxGroupId = 32;
    public const int MaxVPort = 60000;
    public const int MaxDeferTtl = 300;
    public const int DefaultDeferTtl = 5;
    public const int MaxTimerIntervalMinutes = 1092;

    public const string OpSet = "set";
    public const string OpClear = "clear";
    public const string OpUnknown = "unknown";

    public const string EdgeRise = "rise";
    public const string EdgeFall = "fall";
    public const string EdgeBoth = "both";

    public static readonly IReadOnlyList<SchemaChoice> Ops =
    [
        new(0, "is SET"),
        new(1, "is CLEAR"),
        new(2, "is UNKNOWN"),
    ];

    public static readonly IReadOnlyList<SchemaChoice> Edges =
    [
        new(0, "vPort turns ON (set) - default"),
        new(1, "vPort turns OFF (clear)"),
        new(2, "either (ON or OFF)"),
    ];

    public static string OpAt(int index) => index switch
    {
        1 => OpClear,
        2 => OpUnknown,
        _ => OpSet,
    };

    public static int IndexOfOp(string op) => op switch
    {
        OpClear => 1,
        OpUnknown => 2,
        _ => 0,
    };

    public static string EdgeAt(int index) => index switch
    {
        1 => EdgeFall,
        2 => EdgeBoth,
        _ => EdgeRise,
    };

    public static int IndexOfEdge(string edge) => edge switch
    {
        EdgeFall => 1,
        EdgeBoth => 2,
        _ => 0,
    };

    public static RouteGate Read(string payload, string routesKey, int id)
    {
        // Malformed JSON throws from JsonNode.Parse, while a missing routes array or id yields
        // RouteGate.Off instead of an error.
        JsonObject? route = Find(JsonNode.Parse(payload), routesKey, id);

        return route is null ? RouteGate.Off : ReadFrom(route);
    }

    public static RouteGate ReadFrom(JsonObject route)
    {
        ArgumentNullException.ThrowIfNull(route);

        var list = new List<RouteCondition>();
        var logic = "and";
        var drop = false;
        var perLine = false;

        if (route["cond"] is JsonObject cond)
        {
            // Any logic value other than "or", including a missing one, becomes "and"; any fail
            // value other than "drop" leaves drop false.
            logic = Text(cond, "logic") == "or" ? "or" : "and";
            drop = Text(cond, "fail") == "drop";

            if (cond["items"] is JsonArray items)
            {
                // Non-object items are skipped, and at most MaxConditions objects are read; any
                // beyond that are ignored.
                foreach (var line in items.OfType<JsonObject>().Take(MaxConditions))
                {
                    // A conn key with any value counts as a connector, and a single such line
                    // makes the whole gate per-line.
                    var connector = line["conn"] is not null;
                    perLine |= connector;

                    list.Add(new RouteCondition(
                        IsGroup: Text(line, "kind") == "group",
                        Id: Number(line, "id"),
                        Op: OpAt(IndexOfOp(Text(line, "op"))),
                        OrJoin: connector && Text(line, "conn") == "or"));
                }
            }
        }

        // Without connectors, every line takes the block-level logic, so "or" sets OrJoin on all
        // lines, the first included; IsPerLine and UniformLogic ignore that first one.
        if (!perLine)
            list = list
                .Select(line => line with { OrJoin = logic == "or" })
                .ToList();

        // Because Take capped the input, padding leaves exactly MaxConditions entries.
        while (list.Count < MaxConditions)
            list.Add(RouteCondition.None);

        var schedule = route["sched"] as JsonObject;

        return new RouteGate
        {
            Conditions = list,
            PerLine = perLine,
            DropOnFail = drop,
            DeferTtl = Number(route, "deferTtl"),
            Edge = EdgeAt(IndexOfEdge(Text(route, "trigEdge"))),
            Chain = Number(route, "chain"),
            ScheduleOn = schedule is not null,
            ScheduleStart = schedule is null ? 0 : Number(schedule, "start"),
            ScheduleEnd = schedule is null ? 0 : Number(schedule, "end"),
            TimerFire = Number(route, "timerFire"),
            TimerIntervalSec = Number(route, "timerInterval"),
        };
    }

    public static string Write(string payload, string routesKey, int id, RouteGate gate)
    {
        ArgumentNullException.ThrowIfNull(gate);

        JsonNode root = JsonNode.Parse(payload)!;
        JsonObject? route = Find(root, routesKey, id);

        // An unmatched route returns the caller's string untouched rather than a re-serialised
        // copy.
        if (route is null) return payload;

        WriteInto(route, gate);
        return root.ToJsonString();
    }

    public static void WriteInto(JsonObject route, RouteGate gate)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(gate);

        IReadOnlyList<RouteCondition> used = gate.Used;
        bool perLine = used.Count > 0 && gate.IsPerLine;

        // Version 3 marks per-line connectors and 2 marks everything else; it is written even when
        // there are no conditions.
        route["v"] = perLine ? 3 : 2;

        if (used.Count == 0)
        {
            route.Remove("cond");
        }
        else
        {
            var items = new JsonArray();

            for (var i = 0; i < used.Count; i++)
            {
                RouteCondition line = used[i];
                var node = new JsonObject
                {
                    ["kind"] = line.IsGroup ? "group" : "vport",
                    ["id"] = line.Id,
                    ["op"] = line.Op,
                };

                if (perLine)
                    node["conn"] = i > 0 && line.OrJoin ? "or" : "and";

                items.Add(node);
            }

            route["cond"] = new JsonObject
            {
                ["logic"] = perLine ? "and" : gate.UniformLogic,
                ["fail"] = gate.DropOnFail ? "drop" : "defer",
                ["items"] = items,
            };
        }

        // Out-of-range values become 0, which Set turns into key removal; for example, chain 150
        // or deferTtl 301 drops the key. timerFire checks only 1–2359, so 1275 is kept.
        Set(route, "chain", gate.Chain > 0 && gate.Chain < 101 ? gate.Chain : 0);
        Set(route, "deferTtl", gate.DeferTtl is >= 1 and <= MaxDeferTtl ? gate.DeferTtl : 0);
        Set(route, "timerFire", gate.TimerFire is >= 1 and <= 2359 ? gate.TimerFire : 0);
        Set(route, "timerInterval", gate.TimerIntervalSec > 0 ? gate.TimerIntervalSec : 0);

        if (gate.Edge == EdgeRise)
            route.Remove("trigEdge");
        else
            route["trigEdge"] = gate.Edge;

        // A 0-to-0 schedule counts as off and is removed even when ScheduleOn is set; out-of-range
        // times are clamped, so 2500 becomes 2359.
        if (gate.ScheduleOn && (gate.ScheduleStart != 0 || gate.ScheduleEnd != 0))
        {
            route["sched"] = new JsonObject
            {
                ["start"] = Math.Clamp(gate.ScheduleStart, 0, 2359),
                ["end"] = Math.Clamp(gate.ScheduleEnd, 0, 2359),
            };
        }
        else
        {
            route.Remove("sched");
        }
    }

    public static string Clock(int hhmm)
    {
        // Only the range is checked, so 1275 formats as "12:75".
        if (hhmm is < 0 or > 2359) return string.Empty;

        return string.Create(
            CultureInfo.InvariantCulture,
            $"{hhmm / 100:00}:{hhmm % 100:00}");
    }

    public static int FromClock(string? typed)
    {
        if (typed is null) return 0;

        // "7:5" gives 705 and "25:99" clamps to 2359. Text without exactly one colon, or with a
        // non-integer part, gives 0, which cannot be told apart from midnight.
        var parts = typed.Trim().Split(':');

        if (parts.Length != 2
            || !int.TryParse(
                parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hours)
            || !int.TryParse(
                parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes))
            return 0;

        return Math.Clamp(hours, 0, 23) * 100
             + Math.Clamp(minutes, 0, 59);
    }

    private static void Set(JsonObject route, string key, int value)
    {
        // Zero or negative means default, so the key is dropped rather than stored.
        if (value <= 0)
            route.Remove(key);
        else
            route[key] = value;
    }

    private static JsonObject? Find(JsonNode? root, string routesKey, int id)
    {
        if (root?["settings"]?[routesKey] is not JsonArray routes)
            return null;

        return routes
            .OfType<JsonObject>()
            .FirstOrDefault(r => r["id"] is JsonValue value && value.TryGetValue<int>(out int n) && n == id);
    }

    private static int Number(JsonObject holder, string key, int fallback = 0)
    {
        // Missing keys, strings and non-integer numbers all fall back to the default of 0.
        if (holder[key] is not JsonValue value || !value.TryGetValue<int>(out int number))
            return fallback;

        return number;
    }

    private static string Text(JsonObject holder, string key)
    {
        // A missing or non-string value reads as an empty string, which the callers' comparisons
        // then treat as the default case.
        if (holder[key] is not JsonValue value || !value.TryGetValue<string>(out string? text))
            return string.Empty;

        return text;
    }
}
