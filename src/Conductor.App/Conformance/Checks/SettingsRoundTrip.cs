/*
 * For each board in the context, taken in CAN id order, the check fetches the settings export over
 * HTTP, posts that export back to the import endpoint, fetches it again and compares the two
 * strings ordinally. A mismatch gets one re-export a second later before the board fails. One
 * verdict row per board goes into the result, and CheckResult.Roll combines the rows into the
 * overall verdict. When the exports still differ, SettingsDiff walks both as JSON trees to name up
 * to eight differing leaf paths for the failure sentence.
 */
using System.Text.Json;
using Conductor.S2.Fleet;

namespace Conductor.App.Conformance;

/// <summary>TA-10 - settings round-trip is lossless. Export the board's own
/// document, import it unchanged, export again, diff byte for byte.</summary>
/// <remarks>Reuses the census's board list - a board already in hand announced
/// an address, which is all this needs.</remarks>
public sealed class SettingsRoundTrip : IConformanceCheck
{
    public string Id => "TA-10";
    public string Title => "Settings round-trip is lossless";
    public CheckNeeds Needs => CheckNeeds.Http;

    public async Task<CheckResult> RunAsync(ConformanceContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Without an HTTP client the whole check reports NotRun instead of failing.
        if (context.Api is null)
            return CheckResult.NotRun(Id, Title, "No HTTP client - the boards are not on a network.");

        var rows = new List<BoardVerdict>();
        // Sorting by CanId keeps the rows in the same order from run to run.
        foreach (var board in context.Boards.OrderBy(b => b.CanId))
        {
            var name = ConformanceContext.Name(board);
            // The pattern rejects both a null and an empty address and binds ip as a non-null
            // string for the calls below.
            if (board.Ip is not { Length: > 0 } ip)
            {
                rows.Add(new(name, Verdict.NotRun, "announced no address"));
                continue;
            }

            var first = await context.Api.GetAsync(ip, "/api/settings/export", cancellationToken).ConfigureAwait(false);
            // An empty export leaves nothing to compare, so the board is NotRun rather than Fail.
            if (string.IsNullOrWhiteSpace(first))
            {
                rows.Add(new(name, Verdict.NotRun, "no settings export to round-trip"));
                continue;
            }

            var imported = await context.Api.PostDetailedAsync(ip, "/api/settings/import", first, cancellationToken).ConfigureAwait(false);
            // When Transported is false the board is recorded as NotRun. Only a status that did
            // come back can fail it.
            if (!imported.Transported)
            {
                rows.Add(new(name, Verdict.NotRun, "the board did not accept an import request"));
                continue;
            }

            // Any 2xx status counts as accepted. For example, 204 goes on, while 199 and 300 fail.
            if (imported.StatusCode is < 200 or >= 300)
            {
                rows.Add(new(name, Verdict.Fail, $"the board refused its own export (HTTP {imported.StatusCode})"));
                continue;
            }

            var second = await context.Api.GetAsync(ip, "/api/settings/export", cancellationToken).ConfigureAwait(false);
            // Ordinal comparison is exact, so a change in whitespace or key order alone fails the
            // board. Length counts the characters of the string.
            if (string.Equals(first, second, StringComparison.Ordinal))
            {
                rows.Add(new(name, Verdict.Pass, $"{first.Length} bytes, byte-identical after import"));
                continue;
            }

            // The board may still be saving when the first re-export runs.
            // Re-export once, a second later, before calling it.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            var settled = await context.Api.GetAsync(ip, "/api/settings/export", cancellationToken).ConfigureAwait(false);
            if (string.Equals(first, settled, StringComparison.Ordinal))
            {
                rows.Add(new(name, Verdict.Pass, $"{first.Length} bytes, byte-identical once the board had finished saving"));
                continue;
            }

            // If settled is null, the diff falls back to second and then to an empty string. An
            // empty string fails to parse, yields no differences and leads to the generic message.
            var diff = SettingsDiff(first, settled ?? second ?? "");
            // Settled but not equal, and the diff names what changed.
            rows.Add(new(name, Verdict.Fail,
                diff.Count > 0 ? "re-importing its own export changed " + string.Join("; ", diff) : "the export changed after importing its own bytes"));
        }

        var verdict = CheckResult.Roll(rows);
        return new CheckResult
        {
            Id = Id, Title = Title, Verdict = verdict, Boards = rows,
            Sentence = verdict == Verdict.Pass
                ? "Every board's settings survived a round-trip through its own import byte-for-byte."
                : "A board's settings changed when it re-imported its own export - see the rows.",
        };
    }

    /// <summary>The leaf paths at which two settings documents disagree, capped at 8
    /// for a sentence. This compares structure rather than carrying a field list of
    /// its own. Documents that do not parse yield no differences.</summary>
    internal static IReadOnlyList<string> SettingsDiff(string before, string after)
    {
        var found = new List<string>();
        // Limit is checked only on entry to each Walk call.
        const int Limit = 8;
        try
        {
            // Both documents are disposed on every path, including when the second parse throws.
            using var left = JsonDocument.Parse(before);
            using var right = JsonDocument.Parse(after);
            Walk(left.RootElement, right.RootElement, "");
            return found;
        }
        catch (JsonException) { return Array.Empty<string>(); }

        void Walk(JsonElement a, JsonElement b, string path)
        {
            if (found.Count >= Limit) return;
            // Mismatched kinds and scalars fall through to a raw-text comparison, so 1 and 1.0
            // count as different. Only keys from the before document are enumerated, so a key
            // added afterwards goes unreported. A missing key at the root is reported with a
            // leading dot, as ".mode disappeared".
            if (a.ValueKind == JsonValueKind.Object && b.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in a.EnumerateObject())
                    if (b.TryGetProperty(p.Name, out var other)) Walk(p.Value, other, string.IsNullOrEmpty(path) ? p.Name : path + "." + p.Name);
                    else found.Add(path + "." + p.Name + " disappeared");
            }
            else if (a.ValueKind == JsonValueKind.Array && b.ValueKind == JsonValueKind.Array)
            {
                var xs = a.EnumerateArray().ToList();
                var ys = b.EnumerateArray().ToList();
                // Elements are paired only up to the shorter length. For example, [1,2,3] against
                // [1,5] at the root reports "[1]: 2 became 5", and the extra element is not
                // reported.
                for (var i = 0; i < Math.Min(xs.Count, ys.Count); i++) Walk(xs[i], ys[i], $"{path}[{i}]");
            }
            else if (a.GetRawText() != b.GetRawText()) found.Add($"{path}: {a.GetRawText()} became {b.GetRawText()}");
        }
    }
}
