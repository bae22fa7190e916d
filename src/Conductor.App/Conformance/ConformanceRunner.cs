using System.Text;

namespace Conductor.App.Conformance;

/// <summary>Suite A's checks in order, and a run of them: a check whose needs the bench cannot
/// meet is reported as not run, and every other check runs.</summary>
public static class ConformanceRunner
{
    /// <summary>The whole requirement set, TA-03 to TA-11.</summary>
    public static readonly IReadOnlyList<IConformanceCheck> Checks =
    [
        new IdentityLegalAndStable(),
        new ProbeMovesNothing(),
        new ReservedHostIdIgnored(),
        new NonConformingRejected(),
        new SurvivesBurst(),
        new RecoversFromBusOff(),
        new HttpAtAnnouncedAddress(),
        new SettingsRoundTrip(),
        new AnnounceJitter(),
    ];

    /// <summary>Runs every check against the bench in <paramref name="context"/>.</summary>
    public static async Task<SuiteResult> RunAsync(ConformanceContext context, CancellationToken cancellationToken = default)
    {
        var results = new List<CheckResult>();
        // Checks run one after another in list order. An exception from a check ends the whole
        // run.
        foreach (var check in Checks)
        {
            var unmet = Unmet(check.Needs, context);
            // A check with any unmet need is not run at all, not even partly.
            results.Add(unmet == CheckNeeds.None
                ? await check.RunAsync(context, cancellationToken).ConfigureAwait(false)
                : CheckResult.NotRun(check.Id, check.Title, $"Not run: this bench lacks {Describe(unmet)}."));
        }
        return new SuiteResult(results);
    }

    /// <summary>The needs the bench in <paramref name="context"/> cannot meet.</summary>
    private static CheckNeeds Unmet(CheckNeeds needs, ConformanceContext context)
    {
        // A bus that can only listen does not meet BusTransmit. An UnattendedOperator means no
        // physical acts.
        var met = (context.Bus is { CanTransmit: true } ? CheckNeeds.BusTransmit : 0)
            | (context.Api is not null ? CheckNeeds.Http : 0)
            | (context.SimulatorPresent ? CheckNeeds.Simulator : 0)
            | (context.Operator is not UnattendedOperator ? CheckNeeds.PhysicalAct : 0);
        // Clearing met bits leaves the unmet ones: needing Http and BusTransmit with only Http met
        // gives BusTransmit.
        return needs & ~met;
    }

    /// <summary>The needs as the bench would supply them.</summary>
    private static string Describe(CheckNeeds needs) => string.Join(", ", new[]
    {
        needs.HasFlag(CheckNeeds.BusTransmit) ? "an adaptor that can transmit" : null,
        needs.HasFlag(CheckNeeds.Http) ? "the boards' HTTP" : null,
        needs.HasFlag(CheckNeeds.Simulator) ? "the simulator" : null,
        needs.HasFlag(CheckNeeds.PhysicalAct) ? "an operator at the bench (--attended)" : null,
    }.OfType<string>());

    /// <summary>The suite as the operator reads it: a verdict line per check, its sentence,
    /// its board rows and notes, then the tally.</summary>
    public static string Format(SuiteResult suite)
    {
        var text = new StringBuilder();
        foreach (var result in suite.Results)
        {
            // Labels are padded to 8 characters so titles line up; "NOT RUN" is the longest at 7.
            text.AppendLine($"{result.Id}  {Label(result.Verdict),-8}  {result.Title}");
            text.AppendLine($"       {result.Sentence}");
            foreach (var board in result.Boards)
            {
                text.AppendLine($"       - {board.Board}: {Label(board.Verdict)} - {board.Detail}");
            }
            foreach (var note in result.Notes)
            {
                text.AppendLine($"       * {note}");
            }
        }
        // Verdicts are tallied in enum order, and verdicts with no results are left out.
        var tally = suite.Results.GroupBy(r => r.Verdict).OrderBy(g => g.Key).Select(g => $"{g.Count()} {Label(g.Key)}");
        text.AppendLine();
        // Only Fail makes the suite unclean; not-run and known-exception checks leave it clean.
        text.AppendLine($"Suite A {(suite.Clean ? "clean" : "NOT clean")}: {string.Join(", ", tally)}.");
        return text.ToString();
    }

    /// <summary>
    /// Any other verdict, including not run, is shown as "NOT RUN".
    /// </summary>
    private static string Label(Verdict verdict) => verdict switch
    {
        Verdict.Pass => "PASS",
        Verdict.Fail => "FAIL",
        Verdict.KnownException => "KNOWN",
        _ => "NOT RUN",
    };
}

/// <summary>One run of Suite A: every check's result, in order.</summary>
public sealed record SuiteResult(IReadOnlyList<CheckResult> Results)
{
    /// <summary>No check failed.</summary>
    public bool Clean => Results.All(r => r.Verdict != Verdict.Fail);
}
