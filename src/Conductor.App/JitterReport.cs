using System.Globalization;

namespace Conductor.App;

/// <summary>
/// What the section 11.1 measurement found. The bet, from the architecture doc: p99.9
/// kernel tick overrun under 10 ms decides the .NET platform choice, so jitter and
/// allocation evidence lives downstream of S0.
/// </summary>
public sealed record JitterReport
{
    /// <summary>The p99.9 figure the platform choice is bet on, in milliseconds.</summary>
    public const double BudgetMs = 10.0;

    public required JitterSpikeOptions Options { get; init; }
    public required TimeSpan Elapsed { get; init; }
    /// <summary>
    /// Copied from the kernel's statistics; any missed tick fails the budget whatever the
    /// percentiles say.
    /// </summary>
    public required long Ticks { get; init; }
    public required long Missed { get; init; }

    /// <summary>
    /// Overrun is how late a tick ran, in milliseconds; only p99.9 is compared with BudgetMs.
    /// </summary>
    public required double OverrunP50Ms { get; init; }
    public required double OverrunP99Ms { get; init; }
    public required double OverrunP999Ms { get; init; }
    public required double OverrunMaxMs { get; init; }

    /// <summary>
    /// Time spent doing a tick's work, reported beside overrun but not part of the budget.
    /// </summary>
    public required double WorkP50Ms { get; init; }
    public required double WorkP999Ms { get; init; }
    public required double WorkMaxMs { get; init; }

    /// <summary>Collections the run produced, the direct measure of garbage generated.</summary>
    public required int Gen0 { get; init; }
    public required int Gen1 { get; init; }
    public required int Gen2 { get; init; }

    /// <summary>How far the (now moving) trains travelled across the run.</summary>
    public required double TrainMetres { get; init; }

    /// <summary>True when the p99.9 overrun stayed inside the 10 ms bet and nothing was missed.</summary>
    public bool BudgetMet => OverrunP999Ms <= BudgetMs && Missed == 0;

    public override string ToString()
    {
        // Invariant culture keeps separators and decimal points the same on every machine, so
        // reports from different hosts compare line for line.
        var invariant = CultureInfo.InvariantCulture;
        // The FAIL line prints the p99.9 overrun even when it is inside the budget and the failure
        // comes only from missed ticks, so read it with the missed count.
        string[] lines =
        [
            "RenlaVex Conductor - S8 kernel tick jitter spike",
            "Bet: section 11.1 - p99.9 tick overrun under 10 ms decides the .NET platform choice",
            "",
            string.Format(invariant, "  trains              {0,10:N0}", Options.Trains),
            string.Format(invariant, "  tick interval       {0,10:0.0} ms", Options.IntervalMs),
            string.Format(invariant, "  duration            {0,10}", Elapsed.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)),
            string.Format(invariant, "  adversarial load    {0,10}", Options.Load),
            "",
            string.Format(invariant, "  ticks               {0,10:N0}", Ticks),
            string.Format(invariant, "  missed ticks        {0,10:N0}", Missed),
            string.Format(invariant, "  train distance      {0,10:N0} m", TrainMetres),
            "",
            string.Format(invariant, "  overrun p50         {0,10:0.000} ms", OverrunP50Ms),
            string.Format(invariant, "  overrun p99         {0,10:0.000} ms", OverrunP99Ms),
            string.Format(invariant, "  overrun p99.9       {0,10:0.000} ms   <- the bet", OverrunP999Ms),
            string.Format(invariant, "  overrun max         {0,10:0.000} ms", OverrunMaxMs),
            "",
            string.Format(invariant, "  tick work p50       {0,10:0.000} ms", WorkP50Ms),
            string.Format(invariant, "  tick work p99.9     {0,10:0.000} ms", WorkP999Ms),
            string.Format(invariant, "  tick work max       {0,10:0.000} ms", WorkMaxMs),
            "",
            string.Format(invariant, "  collections         gen0 {0:N0}   gen1 {1:N0}   gen2 {2:N0}", Gen0, Gen1, Gen2),
            "",
            BudgetMet
                ? string.Format(invariant, "  RESULT: PASS - p99.9 overrun {0:0.000} ms is inside the {1:0} ms bet, no missed ticks.", OverrunP999Ms, BudgetMs)
                : string.Format(invariant, "  RESULT: FAIL - p99.9 overrun {0:0.000} ms against a {1:0} ms bet, {2:N0} missed ticks.", OverrunP999Ms, BudgetMs, Missed),
        ];
        return string.Join(Environment.NewLine, lines);
    }
}
