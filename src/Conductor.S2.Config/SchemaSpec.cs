/*
 * Immutable records describe a configuration schema: a group bundles a title, its required fields,
 * optional buttons, an optional repeat and a source that falls back to "http". Fields carry
 * optional bounds, option lists and bindings. The snapshot and routes-batch records stand alone
 * here. Every property is init-only, and required members must be set in each object initializer.
 */
using System.Collections.Generic;

namespace Conductor.S2.Config;

public sealed record SchemaRepeat
{
    public string? Array { get; init; }
    public required int Count { get; init; }
}

/// <summary>Buttons below the box.</summary>
public sealed record SchemaAction
{
    public required string Label { get; init; }
    public required string Send { get; init; }
    public string? Help { get; init; }
}

public sealed record SchemaGroup
{
    public required string Title { get; init; }

    public SchemaRepeat? Repeat { get; init; }

    // Default "http".
    public string Source { get; init; } = "http";

    public required IReadOnlyList<SchemaField> Fields { get; init; }

    /// <summary>
    /// Starts as an empty list rather than null, so a group with no buttons can be enumerated
    /// directly.
    /// </summary>
    public IReadOnlyList<SchemaAction> Actions { get; init; } = [];
}

public sealed record WsSnapshot
{
    public required string Request { get; init; }
    public required string Prefix { get; init; }
    public required string Save { get; init; }
}

public sealed record RoutesBatchSpec
{
    public required string Path { get; init; }
    public required string RoutesKey { get; init; }
    /// <summary>
    /// Each of these four limits keeps its listed default only when an initializer leaves it out.
    /// </summary>
    public int SingleShotCap { get; init; } = 16_384;
    public int BatchBytes { get; init; } = 8_192;
    public int SingleShotRoutes { get; init; } = 16;
    public int BatchRoutes { get; init; } = 8;
}

public sealed record SchemaField
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public required string Type { get; init; }
    /// <summary>
    /// A null Min or Max means that bound is not given.
    /// </summary>
    public int? Min { get; init; }
    public int? Max { get; init; }
    public string? Unit { get; init; }
    public string? Help { get; init; }
    public bool ReadOnly { get; init; }
    /// <summary>
    /// Values and Choices default to empty lists, so callers can enumerate them unless an
    /// initializer sets null.
    /// </summary>
    public IReadOnlyList<string> Values { get; init; } = [];
    public IReadOnlyList<SchemaChoice> Choices { get; init; } = [];
    public LiveBinding? Live { get; init; }
    public string? WsSet { get; init; }
}
