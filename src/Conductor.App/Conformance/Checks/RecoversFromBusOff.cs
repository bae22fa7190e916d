using System.Linq;
using Conductor.S2.Fleet;
using Conductor.S2.Link;
using Conductor.S2.Protocol;

namespace Conductor.App.Conformance;

/// <summary>TA-08 - recovers from bus-off (SYS-20). A board whose transmitter
/// stays latched off after bus-off answers nothing until a power cycle - a
/// finding either way.</summary>
/// <remarks>Physical act: short CANH to CANL, about two seconds, remove, continue.
/// CHECKLIST O6 is the preflight.</remarks>
public sealed class RecoversFromBusOff : IConformanceCheck
{
    public string Id => "TA-08";
    public string Title => "Recovers from bus-off";
    public CheckNeeds Needs => CheckNeeds.BusTransmit | CheckNeeds.PhysicalAct;

    public async Task<CheckResult> RunAsync(ConformanceContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var bus = context.Bus;
        if (bus is null || !bus.CanTransmit)
            return CheckResult.NotRun(Id, Title, "No adaptor that can transmit.");

        // If the operator declines, no bus-off was induced. That gives NotRun, not Fail, because
        // no board can be blamed for a test that did not happen.
        var held = await context.Operator.RequestAsync(
            "Induce bus-off: short CANH to CANL for about two seconds, then remove the short and continue. " +
            "Nothing needs power-cycling - that is the point of the test.", cancellationToken).ConfigureAwait(false);
        if (!held) return CheckResult.NotRun(Id, Title, "The bus-off step was declined, so nothing was induced.");

        // A board that renumbered answers under a new identity, so a census id that
        // stays silent is checked against the board's own status before it is called dead.
        var sent = await bus.ProbeAsync(context.ProbeWindow, cancellationToken).ConfigureAwait(false);
        var announces = SuiteA.AnnouncesIn(sent);

        var rows = new List<BoardVerdict>();
        foreach (var board in context.Boards.OrderBy(b => b.CanId))
        {
            var name = ConformanceContext.Name(board);
            // A reply under the census identifier passes straight away, with no HTTP call.
            if (announces.ContainsKey(board.CanId)) { rows.Add(new(name, Verdict.Pass, "answered after bus-off, no power cycle")); continue; }

            // It may have answered, just not as the identifier the census was keyed by.
            // Ask its status whether its current identity is one that answered now.
            var status = board.Ip is { Length: > 0 } ip ? await SuiteA.StatusAsync(context, ip, cancellationToken).ConfigureAwait(false) : null;
            // The status fallback only runs for a board with an address. A null status, or one
            // without an integer canId, falls through to Fail.
            if (status is { } s
                && s.TryGetProperty("canId", out var id) && id.TryGetInt64(out var current)
                && announces.ContainsKey((uint)current))
            {
                rows.Add(new(name, Verdict.Pass, $"answered after bus-off as {current} - it renumbered during this run, so the census's {board.CanId} was stale, not silent"));
                continue;
            }

            // Fail also covers boards that announced no address, because they have no status to
            // ask.
            rows.Add(new(name, Verdict.Fail,
                "silent after bus-off, and its own status does not name an identity that answered - its transmitter is latched off until it is power-cycled"));
        }

        var verdict = CheckResult.Roll(rows);
        return new CheckResult
        {
            Id = Id, Title = Title, Verdict = verdict, Boards = rows,
            Sentence = verdict == Verdict.Pass
                ? "Every board came back from bus-off on its own."
                : "A board did not come back from bus-off without a power cycle (SYS-20).",
        };
    }
}
