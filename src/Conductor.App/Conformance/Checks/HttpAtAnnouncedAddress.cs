using System.Linq;
using Conductor.S2.Fleet;
using Conductor.S2.Protocol;

namespace Conductor.App.Conformance;

/// <summary>TA-09 - HTTP is genuinely reachable at the announced IP. This is
/// the join between the two transports and the single most load-bearing
/// assumption in Part 8C.</summary>
/// <remarks>Reuses the census's board list - a board already in hand announced
/// an address, which is what the join needs. Three GETs per board.</remarks>
public sealed class HttpAtAnnouncedAddress : IConformanceCheck
{
    public string Id => "TA-09";
    public string Title => "HTTP reachable at the announced IP";
    public CheckNeeds Needs => CheckNeeds.Http;

    /// <summary>The three endpoints every Suite A board serves (CHECKLIST O2).</summary>
    public static readonly IReadOnlyList<string> Endpoints = ["/api/status", "/api/settings", "/api/settings/export"];

    public async Task<CheckResult> RunAsync(ConformanceContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (context.Api is null)
            return CheckResult.NotRun(Id, Title, "No HTTP client - the boards are not on a network.");

        var rows = new List<BoardVerdict>();
        // Ordered by CanId so the rows come out in the same order on every run.
        foreach (var board in context.Boards.OrderBy(b => b.CanId))
        {
            var name = ConformanceContext.Name(board);
            // A null or empty address is NotRun rather than Fail, since there is no announced
            // address to try.
            if (board.Ip is not { Length: > 0 } ip)
            {
                rows.Add(new(name, Verdict.NotRun, "announced no address"));
                continue;
            }
            var missing = new List<string>();
            // Every endpoint is tried even after one fails, so the row names all the missing ones.
            // A blank or whitespace-only body counts as not answering.
            foreach (var endpoint in Endpoints)
                if (string.IsNullOrWhiteSpace(await context.Api.GetAsync(ip, endpoint, cancellationToken).ConfigureAwait(false)))
                    missing.Add(endpoint);
            rows.Add(missing.Count == 0
                ? new(name, Verdict.Pass, $"all three endpoints answered at {ip}")
                : new(name, Verdict.Fail, $"{ip} did not answer {string.Join(", ", missing)}"));
        }

        var verdict = CheckResult.Roll(rows);
        return new CheckResult
        {
            Id = Id, Title = Title, Verdict = verdict, Boards = rows,
            Sentence = verdict == Verdict.Pass
                ? "Every board answered all three endpoints at the address it announced."
                : "A board did not answer at the address it announced - this is the join between the two transports and the most load-bearing assumption in Part 8C.",
        };
    }
}
