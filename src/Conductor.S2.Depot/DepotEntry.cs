using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

using Conductor.S2.Flash;


namespace Conductor.S2.Depot;

/// <summary>
/// All five members are required, so deserializing JSON missing any key fails.
/// </summary>
public sealed record DepotEntry
{
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("sha256")] public required string Sha256 { get; init; }
    [JsonPropertyName("length")] public required long Length { get; init; }
    [JsonPropertyName("signature")] public required string Signature { get; init; }
    [JsonPropertyName("fetched")] public required string Fetched { get; init; }
}

/// <summary>
/// The pure half of the reading console - the decision of whether a report may
/// claim COMPLETE, kept apart so the claim can be inspected and tested without a
/// board line or a wall clock.
///
/// A sweep is complete only with a live census, at least one board collected, and
/// no board unreachable or merely merged; otherwise the report names the gap
/// instead of asserting completeness it does not have.
/// </summary>
public static class ConsoleReportBuilder
{
    /// <summary>
    /// Checks run in a fixed order and only the first gap is returned, so a sweep with several gaps
    /// names just the earliest; null means complete.
    /// </summary>
    public static string? WhyNotComplete(
        bool censusLive, int boardsCollected, int boardsUnreachable, int boardsWithoutCustody)
    {
        if (!censusLive)
            return "no discovery lane is live - the console has not taken a census to be complete about";
        // Zero boards fails even with a live census, so an empty sweep never reads as complete.
        if (boardsCollected == 0)
            return "no boards were collected - an empty report is not a claim that the layout is empty";
        if (boardsUnreachable > 0)
            return $"{boardsUnreachable} board(s) did not answer this pass - a board we cannot reach is not a board we can call gone";
        if (boardsWithoutCustody > 0)
            return $"{boardsWithoutCustody} board(s) are not held by this console - their absence would be ours to infer, not to observe";
        return null;
    }

    /// <summary>
    /// Derived from WhyNotComplete, so the verdict and its stated reason cannot disagree.
    /// </summary>
    public static bool IsComplete(
        bool censusLive, int boardsCollected, int boardsUnreachable, int boardsWithoutCustody)
        => WhyNotComplete(censusLive, boardsCollected, boardsUnreachable, boardsWithoutCustody) is null;
}
