using System.Globalization;

namespace Conductor.S2.Hub;

/// <summary>One decoded server-sent event from the board's GET /api/update stream.</summary>
/// <param name="Name">The event's own name, from its <c>event:</c> line (e.g. "progress", "done",
/// "log").</param>
/// <param name="Payload">Its <c>data:</c> field, joined with "\n" if it spans more than one data
/// line - the same way an SSE parser reassembles a multi-line payload.</param>
public sealed record OtaEvent(string Name, string Payload);

/// <summary>One decoded "progress" event's payload, e.g. "firmware:47".</summary>
/// <param name="Phase">The text before the colon, e.g. "firmware" or "spiffs".</param>
/// <param name="Percent">0-100.</param>
public sealed record OtaProgress(string Phase, int Percent);

/// <summary>
/// A pure parser for the board's GET /api/update server-sent-events response.
/// <para/>
/// Deliberately stateless and network-free: this class only turns already-received lines into
/// <see cref="OtaEvent"/>s, so the same parser can serve a live HTTP read, a replayed capture, or a
/// test's own string arrays unchanged.
/// </summary>
public static class OtaEventStream
{
    /// <summary>
    /// Splits a sequence of already-read lines on blank-line boundaries, yielding one
    /// <see cref="OtaEvent"/> per complete event.
    /// </summary>
    /// <param name="lines">Lines in board's own transmit order, without trailing newlines.</param>
    public static IEnumerable<OtaEvent> ParseLines(IEnumerable<string> lines)
    {
        string? name = null;
        string? payload = null;

        foreach (var raw in lines)
        {
            if (raw.Length == 0)
            {
                // A blank line ends an event. One lacking its name or any data line is dropped.
                // The state resets either way, so nothing leaks into the next event.
                if (name is not null && payload is not null)
                    yield return new OtaEvent(name, payload);
                name = payload = null;
                continue;
            }
            // Prefixes are case-sensitive. Other lines, such as id:, retry: or comments starting
            // with ':', are ignored.
            if (raw.StartsWith("event:", StringComparison.Ordinal))
            {
                // A second event: line in the same block replaces the first name.
                name = raw["event:".Length..].Trim();
            }
            else if (raw.StartsWith("data:", StringComparison.Ordinal))
            {
                // Only leading whitespace is trimmed, so trailing spaces stay in the payload.
                // Example: "data: a" then "data:b" gives "a\nb".
                var chunk = raw["data:".Length..].TrimStart();
                payload = payload is null ? chunk : payload + "\n" + chunk;
            }
        }

        // An event the board never terminated with a blank line (a truncated stream, e.g. the board
        // blipped mid-transfer) - yield what was accumulated rather than silently dropping it.
        if (name is not null && payload is not null)
            yield return new OtaEvent(name, payload);
    }

    /// <summary>Parses a progress event payload such as <c>"firmware:47"</c>.</summary>
    /// <param name="payload">Payload of an already-routed event.</param>
    public static bool TryParseProgress(string payload, out OtaProgress progress)
    {
        // Always assigned, as out requires. Callers read it only on true.
        progress = new OtaProgress("", 0);
        // The first colon splits, so "a:b:3" fails on the percent text "b:3".
        var colon = payload.IndexOf(':');
        // A payload with no phase before the colon or no percent after it is not a progress payload.
        if (colon <= 0 || colon == payload.Length - 1) return false;
        var phase = payload[..colon];
        // NumberStyles.None rejects signs, spaces and separators, so "-5", " 47" and "4,7" fail
        // and percent is never negative. "firmware:47" gives ("firmware", 47).
        if (!int.TryParse(payload[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var percent))
            return false;
        // A percent above 100 is not a progress value - reject it rather than pass it on.
        if (percent > 100) return false;
        progress = new OtaProgress(phase, percent);
        return true;
    }

    /// <summary>True if an event's payload carries one of the two error markers: "[ERR]" or
    /// "ABORTED".</summary>
    /// <param name="payload">The event's <c>data:</c> payload.</param>
    public static bool IsErrorLine(string payload) =>
        payload.Contains("[ERR]", StringComparison.Ordinal) || payload.Contains("ABORTED", StringComparison.Ordinal);
}
