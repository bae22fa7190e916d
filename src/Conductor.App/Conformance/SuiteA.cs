using System.Text.Json;
using Conductor.S2.Protocol;

namespace Conductor.App.Conformance;

/// <summary>What Suite A's checks share: reading announces out of what the bus witnessed, and
/// asking a board for its status.</summary>
public static class SuiteA
{
    /// <summary>The first announce heard from each identifier, with how long after the window
    /// opened it came.</summary>
    public static Dictionary<uint, (Announce, TimeSpan)> AnnouncesIn(IEnumerable<WitnessedFrame> frames)
    {
        var announces = new Dictionary<uint, (Announce, TimeSpan)>();
        foreach (var witnessed in frames)
        {
            if (S2Decoder.Decode(witnessed.Frame) is Announce announce)
            {
                announces.TryAdd(witnessed.Frame.Id, (announce, witnessed.SinceProbe));
            }
        }
        return announces;
    }

    /// <summary>The board's <c>/api/status</c> document, or null when there is no HTTP, no
    /// answer, or an answer that is not JSON.</summary>
    public static async Task<JsonElement?> StatusAsync(ConformanceContext context, string ip, CancellationToken cancellationToken = default)
    {
        if (context.Api is null) return null;
        var body = await context.Api.GetAsync(ip, "/api/status", cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
