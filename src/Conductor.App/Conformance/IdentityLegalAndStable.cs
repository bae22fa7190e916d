/*
 * Decides conformance row TA-03 by asking each board over HTTP for the identity it stores, in two
 * passes. The first pass, in CanId order, reads each board's reported "canId", remembers it under
 * the board's name, passes values 0 to 2047 and fails any outside that range. After the operator
 * confirms a power cycle, a second pass rereads the remembered boards and fails any whose value
 * changed, reading the board's auto-assign setting to word why. Rows from both passes are rolled
 * into one result whose sentence depends on which half failed.
 */
using System.Text.Json;
using Conductor.S2.Fleet;

namespace Conductor.App.Conformance;

/// <summary>
///  Half of the identity contract: the number <i>we</i> assign must be a number the wire can think with, and must
///  still be that number when the board has been switched off.
/// </summary>
/// <remarks>
///  <para>
///   The wire masks the identifier to its low 11 bits. A stored identity out of range is announced masked, so the
///   bus alone reports such a board as healthy (FW-27). Because the wire cannot say it, this row asks each board over
///   HTTP what it actually stores. With no HTTP the row is not run.
///  </para>
/// </remarks>
public sealed class IdentityLegalAndStable : IConformanceCheck
{
    public string Id => "TA-03";

    public string Title => "Node ID is legal and stable";

    public CheckNeeds Needs => CheckNeeds.Http | CheckNeeds.PhysicalAct;

    public async Task<CheckResult> RunAsync(ConformanceContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (context.Api is null)
            return CheckResult.NotRun(Id, Title,
                "No HTTP: the wire masks the identifier to 11 bits, so an illegal stored value is invisible on the bus " +
                "and this row cannot be decided from a census.");

        // Maps board name to its first-pass value. The second pass revisits only boards present
        // here, so a board that was NotRun the first time is not asked again.
        var before = new Dictionary<string, long>(StringComparer.Ordinal);
        var boards = new List<BoardVerdict>();

        foreach (var board in context.Boards.OrderBy(b => b.CanId))
        {
            string id = ConformanceContext.Name(board);
            string? ip = board.Ip;

            // A board with no address cannot be asked, so it is marked NotRun rather than failed.
            if (ip is null || ip.Length == 0)
            {
                boards.Add(new BoardVerdict(id, Verdict.NotRun, "no address to ask"));
                continue;
            }

            var status = await SuiteA.StatusAsync(context, ip, cancellationToken).ConfigureAwait(false);

            // A missing status, a missing "canId" or a value that does not fit a long all make
            // this board NotRun.
            if (status is null ||
                !status.Value.TryGetProperty("canId", out var reported) ||
                !reported.TryGetInt64(out long value))
            {
                boards.Add(new BoardVerdict(id, Verdict.NotRun, "the board did not report its stored identity"));
                continue;
            }

            before[id] = value;
            // 2047 is the largest 11-bit value. Example: a stored 2050 fails, and the detail shows
            // 2050 & 2047 = 2, the identity the wire announces.
            boards.Add(value is >= 0 and <= 2047
                ? new BoardVerdict(id, Verdict.Pass, $"stores {value}")
                : new BoardVerdict(id, Verdict.Fail,
                    $"stores {value}, past the 2047 ceiling - it announces {value & 2047}, " +
                    "so the bus alone reports this board as healthy (FW-27)"));
        }

        var notes = new List<string>();

        // Half two: the identity must survive having no power.
        bool decliningStability = false;

        // If the operator declines, no second pass runs and decliningStability stays false, so a
        // Pass sentence claims legality only.
        if (!await context.Operator.RequestAsync(
                "Power-cycle every board on the bench, then continue - TA-03 checks the identity survives.", cancellationToken).ConfigureAwait(false))
        {
            notes.Add("Stability half not run: the power cycle was declined, so only legality was decided.");
        }
        else
        {
            // Set only once the power cycle is confirmed, and cleared if any board goes silent
            // after power returns, so a Pass sentence claims stability only when every remembered
            // board reported again.
            decliningStability = true;
            foreach (var board in context.Boards.OrderBy(b => b.CanId))
            {
                string id = ConformanceContext.Name(board);

                // The pattern binds ip only when the address is non-null and non-empty.
                if (board.Ip is not { Length: > 0 } ip || !before.TryGetValue(id, out long was))
                    continue;

                var status = await SuiteA.StatusAsync(context, ip, cancellationToken).ConfigureAwait(false);
                if (status is null ||
                    !status.Value.TryGetProperty("canId", out var now) ||
                    !now.TryGetInt64(out long after))
                {
                    boards.Add(new BoardVerdict(id, Verdict.NotRun, "the board did not report its stored identity once power returned"));
                    decliningStability = false;
                    continue;
                }

                // An unchanged identity adds no row, so the board's first-pass verdict stands for
                // it.
                if (after == was)
                    continue;

                // The board's auto-assign setting explains which way the identity was lost.
                bool? autoAssigns = await AutoAssignsAsync(context, ip, cancellationToken).ConfigureAwait(false);

                // The detail must contain "power cycle", because the Fail sentence below finds
                // stability failures by searching for that text.
                boards.Add(new BoardVerdict(id, Verdict.Fail,
                    $"identity changed across the power cycle: {was} became {after}" +
                    (autoAssigns switch
                    {
                        true => " - autoCanId is ON, so the board drew a new one as configured; a layout cannot hold bindings to a board that renumbers itself at every boot",
                        false => " - autoCanId is OFF, so the board lost an identity it was told to keep",
                        null => String.Empty,
                    })));
            }

            notes.Add("Stability half run: identities compared either side of a power cycle.");
        }

        var verdict = CheckResult.Roll(boards);

        // When a board failed both halves, the stability wording wins, because its Fail arm is
        // tested before the range arm.
        return new CheckResult
        {
            Id = Id,
            Title = Title,
            Verdict = verdict,
            Boards = boards,
            Notes = notes,
            Sentence = verdict switch
            {
                Verdict.Pass => decliningStability
                    ? "Every stored identity is legal, and every one survived a power cycle unchanged."
                    : "Every stored identity is inside the legal 11-bit range.",

                Verdict.Fail when boards.Any(r => r.Detail.Contains("power cycle", StringComparison.Ordinal)) =>
                    "A board did not keep its identity across a power cycle - see the rows for whether it was told to " +
                    "renumber or lost one it was told to keep.",

                Verdict.Fail =>
                    "A board stores an identity outside the legal range - the wire cannot show you this (FW-27).",

                _ => "No board reported a stored identity.",
            },
        };
    }

    /// <summary>
    /// Returns whether settings.autoCanId in the exported settings is non-zero. Returns null when
    /// there is no HTTP, no body, unparseable JSON, or a field that is missing or not an int; null
    /// adds nothing to the failure detail.
    /// </summary>
    private static async Task<bool?> AutoAssignsAsync(ConformanceContext context, string ip, CancellationToken cancellationToken)
    {
        if (context.Api is null) return null;
        string? body = await context.Api.GetAsync(ip, "/api/settings/export", cancellationToken).ConfigureAwait(false);
        if (body is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("settings", out var s) &&
                   s.TryGetProperty("autoCanId", out var a) && a.TryGetInt32(out int i) ? i != 0 : null;
        }
        catch (JsonException) { return null; }
    }
}
