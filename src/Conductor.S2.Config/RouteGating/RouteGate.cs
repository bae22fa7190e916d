/*
 * Holds one route's gating settings as an immutable record and derives views from them. These
 * views are the non-empty conditions, whether those conditions need per-line connectors, the
 * shared logic word, whether any gating is set at all, and a one-sentence summary. Every derived
 * property rebuilds Used from Conditions on each read. Off is MaxConditions copies of
 * RouteCondition.None with all other settings at their defaults.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Conductor.S2.Config;

public sealed record RouteGate
{
    public IReadOnlyList<RouteCondition> Conditions { get; init; } = System.Array.Empty<RouteCondition>();

    public bool PerLine { get; init; }

    public bool DropOnFail { get; init; }

    public int DeferTtl { get; init; }

    public string Edge { get; init; } = "rise";

    public int Chain { get; init; }

    public bool ScheduleOn { get; init; }

    public int ScheduleStart { get; init; }

    public int ScheduleEnd { get; init; }

    public int TimerFire { get; init; }

    public int TimerIntervalSec { get; init; }

    public IReadOnlyList<RouteCondition> Used
    {
        get
        {
            var list = new List<RouteCondition>();
            // Only entries whose Empty is false are kept, in their original order, so padding
            // slots never count toward Used.
            list.AddRange(Conditions.Where(c => !c.Empty));
            return list.AsReadOnly();
        }
    }

    /// <summary>
    /// Needs at least two conditions, and then either the PerLine flag or a mix of connectors after
    /// the first line; for example or, and, or gives two distinct values, so this is true. The
    /// first line's OrJoin is skipped because it joins nothing.
    /// </summary>
    public bool IsPerLine => Used.Count >= 2 && (PerLine || Used
        .Skip(1)
        .Select(c => c.OrJoin)
        .Distinct()
        .Count() > 1);

    /// <summary>
    /// One OrJoin on any line after the first makes the whole gate "or"; this value matters only
    /// when the connectors are uniform.
    /// </summary>
    public string UniformLogic => Used.Skip(1).Any(c => c.OrJoin) ? "or" : "and";

    public bool Any
    {
        get
        {
            // A non-default edge or a defer TTL counts as gating, but PerLine and DropOnFail on
            // their own do not.
            return Used.Count > 0
                || Chain > 0
                || ScheduleOn
                || TimerFire > 0
                || TimerIntervalSec > 0
                || Edge != "rise"
                || DeferTtl > 0;
        }
    }

    /// <summary>
    /// The gate as one plain sentence.
    /// </summary>
    public string Says
    {
        get
        {
            var parts = new List<string>();

            if (Used.Count > 0)
                parts.Add(string.Create(
                    CultureInfo.InvariantCulture,
                    $"{Used.Count} condition{(Used.Count == 1 ? "" : "s")}"));

            if (Edge != "rise")
                parts.Add(Edge == "fall" ? "fires on clear" : "fires on either edge");

            if (Chain > 0)
                parts.Add(string.Create(CultureInfo.InvariantCulture, $"chains to {Chain}"));

            if (ScheduleOn)
                parts.Add(string.Create(
                    CultureInfo.InvariantCulture,
                    $"{RouteGating.Clock(ScheduleStart)}-{RouteGating.Clock(ScheduleEnd)} only"));

            if (TimerFire > 0)
                parts.Add(string.Create(
                    CultureInfo.InvariantCulture,
                    $"fires at {RouteGating.Clock(TimerFire)}"));

            if (TimerIntervalSec > 0)
                parts.Add(string.Create(
                    CultureInfo.InvariantCulture,
                    $"every {TimerIntervalSec / 60} min"));

            return parts.Count == 0
                ? "nothing between its trigger and its steps"
                : string.Join(", ", parts);
        }
    }

    public static RouteGate Off { get; } = new()
    {
        Conditions = new List<RouteCondition>(Enumerable
                .Range(0, RouteGating.MaxConditions)
                .Select(_ => RouteCondition.None))
            .AsReadOnly(),
    };
}
