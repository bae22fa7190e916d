using System.Linq;
using Conductor.S2.Protocol;

namespace Conductor.App.Conformance;

/// <summary>TA-11 - announce jitter is within measured bounds. Recorded, not
/// gated: the spread of reply times across the fleet, which is the real burst
/// profile and what a listener's overlapping windows should expect. Echo
/// arithmetic only, no marker-query semantics attached.</summary>
public sealed class AnnounceJitter : IConformanceCheck
{
    public string Id => "TA-11";
    public string Title => "Announce jitter measured";
    public CheckNeeds Needs => CheckNeeds.BusTransmit;

    public async Task<CheckResult> RunAsync(ConformanceContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var bus = context.Bus;
        if (bus is null || !bus.CanTransmit)
            return CheckResult.NotRun(Id, Title, "No adaptor that can transmit.");

        var announces = SuiteA.AnnouncesIn(await bus.ProbeAsync(context.ProbeWindow, cancellationToken).ConfigureAwait(false));
        if (announces.Count == 0)
            return CheckResult.NotRun(Id, Title, "Nothing announced, so there is no spread to measure.");

        // Per product, so each family's spread is read on its own.
        var notes = announces.GroupBy(a => a.Value.Item1.ProductId).OrderBy(g => g.Key).Select(g =>
        {
            // Sorted ascending, so ms[0] is the fastest reply and ms[^1] the slowest. A lone board
            // prints one time rather than a range. Replies at 40, 12 and 19 ms print "12-40 ms
            // across 3 boards".
            var ms = g.Select(a => a.Value.Item2.TotalMilliseconds).OrderBy(t => t).ToList();
            return $"{S2Products.Describe(g.Key)}: " + (ms.Count == 1 ? $"{ms[0]:0} ms" : $"{ms[0]:0}-{ms[^1]:0} ms across {ms.Count} boards");
        }).ToList();

        // Once anything announced, the verdict is always Pass. This row records the spread and
        // never gates on it.
        return new CheckResult
        {
            Id = Id, Title = Title, Verdict = Verdict.Pass, Notes = notes,
            Sentence = $"Measured the reply spread across {announces.Count} boards - " +
                       "this row records the real burst profile rather than gating on it.",
        };
    }
}
