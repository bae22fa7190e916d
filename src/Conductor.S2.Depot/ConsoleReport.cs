using System.Globalization;
using System.Text.Json.Nodes;

namespace Conductor.S2.Depot;

/// <summary>One console report: the envelope exactly as it will be sent, with what the spool
/// keeps beside it.</summary>
public sealed class ConsoleReport {
    /// <summary>The envelope's JSON text.</summary>
    public string Json { get; init; } = string.Empty;

    /// <summary>When the report was collected (ISO 8601, UTC).</summary>
    public string CollectedAt { get; init; } = string.Empty;

    /// <summary>How many boards the report covers.</summary>
    public int Boards { get; init; }

    /// <summary>Whether every board of the fleet was collected.</summary>
    public bool FleetComplete { get; init; }

    /// <summary>The schema reports are sent in.</summary>
    public const string Schema = "s2.console-report.v1";

    /// <summary>One report of <paramref name="boards"/> (each a board's envelope), collected by <paramref name="console"/> at <paramref name="now"/> (UTC).</summary>
    public static ConsoleReport Build(ReportingConsole console, List<JsonObject> boards, DateTime now, bool complete) {
        var envelope = new JsonObject {
            ["schema"] = Schema,
            ["console"] = ConsoleBlock(console),
            ["collectedAt"] = Iso(now),
            ["fleetComplete"] = complete,
            ["boards"] = new JsonArray(boards.Select(b => b.DeepClone()).ToArray()),
        };
        // CollectedAt and the envelope's collectedAt come from the same now, so they always match.
        return new ConsoleReport { Json = envelope.ToJsonString(), CollectedAt = Iso(now), Boards = boards.Count, FleetComplete = complete };
    }

    /// <summary>The body sent for this report at <paramref name="nowUtc"/>: the envelope with its upload time,
    /// and the sender's details as they are now where they are known.</summary>
    public string BodyFor(DateTime nowUtc, ReportingConsole? sender) {
        // The stored Json is re-parsed on every send and never changed. uploadedAt is set per
        // attempt, and the console block is replaced only when a sender is given.
        var envelope = JsonNode.Parse(Json)!.AsObject();
        envelope["uploadedAt"] = Iso(nowUtc);
        if (sender is not null) envelope["console"] = ConsoleBlock(sender);
        return envelope.ToJsonString();
    }

    /// <summary>A UTC time as the service reads it: ISO 8601 to the second.</summary>
    public static string Iso(DateTime utc) =>
        utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static JsonObject ConsoleBlock(ReportingConsole console) => new() {
        ["installId"] = console.InstallId,
        ["fingerprint"] = console.Fingerprint,
        ["appVersion"] = console.AppVersion,
        ["consoleName"] = console.ConsoleName,
        ["customer"] = new JsonObject { ["name"] = console.CustomerName, ["email"] = console.CustomerEmail },
    };
}
