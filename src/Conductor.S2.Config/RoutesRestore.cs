using System.Text.Json;
using System.Text.Json.Nodes;

namespace Conductor.S2.Config;

/// <summary>
/// One slot of a route.
/// </summary>
public sealed record RouteSlot
{
    /// <summary>
    /// The slot's position in the route - the wire index, and the editor's grid too.
    /// </summary>
    public required int Index { get; init; }

    /// <summary>0 EMPTY</summary>
    public int VPort { get; init; }

    public bool Reversed { get; init; }

    public int Delay { get; init; }

    public int Tag { get; init; }

    /// <summary>
    /// A VPort of 0 marks the slot as unused, and Used counts only the other slots.
    /// </summary>
    public bool Empty => VPort == 0;
}

/// <summary>
/// One route as the device reports it.
/// </summary>
public sealed record Route
{
    public required int Id { get; init; }

    /// <summary>
    /// The route version.
    /// </summary>
    public int Version { get; init; } = 2;

    public string Name { get; init; } = "";

    public int DefaultDelay { get; init; } = 100;

    public int Enable { get; init; }

    public int Feedback { get; init; }

    public int Rfid { get; init; }

    public IReadOnlyList<RouteSlot> Slots { get; init; } = [];

    public int Used => Slots.Count(s => !s.Empty);

    public bool Gated { get; init; }

    public string Title => string.IsNullOrWhiteSpace(Name) ? "Unnamed route" : Name;
}

/// <summary>
/// Splits a route restore into batches the device can take, and reads the device's reply.
/// </summary>
public static class RoutesRestore
{
    /// <summary>
    /// Peel the routes array out of a settings payload - the array held under
    /// <paramref name="routesKey"/> in the <c>"settings"</c> object.
    /// </summary>
    /// <returns>
    /// The payload without its routes in it, and each route as its own JSON text - one
    /// array element a piece.
    /// <para>No settings object, or no array under the key: payload unchanged, no entries.</para>
    /// </returns>
    /// <exception cref="FormatException">The payload is not JSON.</exception>
    public static (string Payload, IReadOnlyList<string> Routes) Split(string payload, string routesKey)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(payload)
                ?? throw new FormatException("settings document is null");
        }
        catch (JsonException e)
        {
            throw new FormatException($"settings document is not JSON: {e.Message}");
        }

        if (root["settings"] is not JsonObject settings
            || !settings.TryGetPropertyValue(routesKey, out JsonNode? node)
            || node is not JsonArray routes)
        {
            // The original text is returned as given, not re-serialized.
            return (payload, []);
        }

        // A null array element is kept as the text "null" so the entries keep the array's count
        // and order.
        var pieces = routes.Select(r => r?.ToJsonString() ?? "null").ToList();
        // Only the parsed tree loses the routes; the caller's string is untouched.
        settings.Remove(routesKey);
        return (root.ToJsonString(), pieces);
    }

    /// <summary>
    /// Whether <paramref name="payload"/> is too big for one request - the payload is longer
    /// than the single-shot cap, or it holds more routes than one request may carry.
    /// </summary>
    /// <remarks>
    /// The size cap is checked first; <paramref name="routeCount"/> stays -1 when the
    /// payload is already past it.
    /// </remarks>
    public static bool NeedsBatching(string payload, RoutesBatchSpec spec, out int routeCount)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(spec);

        routeCount = -1;
        // The size cap is checked first so an oversized payload is never parsed.
        if (payload.Length > spec.SingleShotCap)
        {
            return true;
        }

        // A payload under the cap that is not JSON throws FormatException here.
        routeCount = Split(payload, spec.RoutesKey).Routes.Count;
        return routeCount > spec.SingleShotRoutes;
    }

    /// <inheritdoc cref="NeedsBatching(string, RoutesBatchSpec, out int)"/>
    public static bool NeedsBatching(string payload, RoutesBatchSpec spec)
        => NeedsBatching(payload, spec, out _);

    /// <summary>
    /// Group route entries into as few arrays as the batch limits allow, in order.
    /// </summary>
    /// <remarks>
    /// Greedy: a batch is closed when the next route would push it past
    /// <paramref name="batchBytes"/> or it already holds <paramref name="maxRoutes"/> routes.
    /// Order is preserved.
    /// </remarks>
    /// <exception cref="FormatException">
    /// A single route is already past the byte cap - it cannot travel in any batch.
    /// </exception>
    public static IReadOnlyList<string> Batches(
        IReadOnlyList<string> routes, int batchBytes, int maxRoutes)
    {
        ArgumentNullException.ThrowIfNull(routes);
        // A cap of at least one route keeps every batch non-empty.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxRoutes, 1);

        var pieces = new List<string>();
        var current = new List<string>();
        var size = 2;                 // the [] around the array itself

        foreach (var route in routes)
        {
            // Checking each route alone first guarantees that a route opening a fresh batch always
            // fits, so the closing step below cannot loop or overflow.
            if (route.Length + 2 > batchBytes)
            {
                throw new FormatException(
                    $"one route is {route.Length} bytes - larger than the {batchBytes}-byte batch cap itself");
            }

            var added = route.Length + (current.Count > 0 ? 1 : 0);  // the comma
            // A batch is closed only when it already holds a route, so no empty "[]" is ever
            // emitted. Example: with a cap of 10, "abc" brings size to 5 and ",defg" adds 5 more,
            // giving exactly 10, which still fits as "[abc,defg]".
            if (current.Count > 0 && (size + added > batchBytes || current.Count >= maxRoutes))
            {
                pieces.Add("[" + string.Join(',', current) + "]");
                current.Clear();
                size = 2;
                // The first route of a new batch needs no leading comma.
                added = route.Length;
            }
            current.Add(route);
            size += added;
        }

        // An empty route list yields no batches at all.
        if (current.Count > 0)
        {
            pieces.Add("[" + string.Join(',', current) + "]");
        }

        return pieces;
    }

    /// <summary>
    /// The device's own count of what a <c>restore_routes</c> restored.
    /// </summary>
    /// <returns>
    /// The reply's <c>"restored"</c> number, or <see langword="null"/> when the reply has
    /// none (or is not JSON).
    /// </returns>
    public static int? RestoredCount(string? reply)
    {
        if (reply is null)
        {
            return null;
        }

        try
        {
            // Disposing the document returns its pooled buffers.
            using var doc = JsonDocument.Parse(reply);
            return doc.RootElement.TryGetProperty("restored", out var r)
                && r.ValueKind == JsonValueKind.Number
                    ? r.GetInt32()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
