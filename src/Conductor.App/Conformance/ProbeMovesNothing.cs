/*
 * Decides row TA-04 by listening on the bus for one probe window, then probing for one window, and
 * comparing the decoded vPort writes keyed by frame id and vPort. A write heard during the probe
 * fails if its state differs from the last state heard beforehand, or if it is non-zero for a key
 * that was silent beforehand. Every other write is kept as a note. Only the failures become board
 * rows and decide the verdict.
 */
using Conductor.S2.Link;
using Conductor.S2.Protocol;

namespace Conductor.App.Conformance;

/// <summary>
///  A probe is a read, and it must move nothing: recording a node's identity must not raise a motor or throw a
///  switch (SYS-16).
/// </summary>
public sealed class ProbeMovesNothing : IConformanceCheck
{
    public string Id => "TA-04";

    public string Title => "Probe causes no physical movement";

    public CheckNeeds Needs => CheckNeeds.BusTransmit;

    public async Task<CheckResult> RunAsync(ConformanceContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        var bus = context.Bus;

        if (bus is null || !bus.CanTransmit)
            return CheckResult.NotRun(Id, Title, "No adaptor that can transmit - a probe cannot be sent.");

        // Capture every vPort write arriving BEFORE the probe: a board already in motion is not what the probe did.
        var before = await bus.ListenAsync(context.ProbeWindow, cancellationToken).ConfigureAwait(false);

        // Later writes for the same key overwrite earlier ones, so each entry holds the last state
        // heard before the probe.
        var prior = new Dictionary<(uint, int), byte>();
        foreach (var f in before)
            if (S2Decoder.Decode(f.Frame) is VPortWrite w) prior[(f.Frame.Id, w.VPort)] = w.State;

        var during = await bus.ProbeAsync(context.ProbeWindow, cancellationToken).ConfigureAwait(false);

        var changed = new List<string>();
        var reports = new List<string>();

        foreach (var f in during)
            if (S2Decoder.Decode(f.Frame) is VPortWrite w)
            {
                var key = (f.Frame.Id, w.VPort);

                // Example: a prior state of 1 then 0 is a change, no prior state then 0 is a
                // report, and a prior 1 then 1 is a re-report.
                if (prior.TryGetValue(key, out byte was) && was != w.State)
                    changed.Add($"id {f.Frame.Id} vPort {w.VPort} changed {was} -> {w.State} after the probe");
                else if (!prior.TryGetValue(key, out _) && w.State != 0)
                    changed.Add($"id {f.Frame.Id} vPort {w.VPort} went to state {w.State} after the probe, " +
                                "having said nothing beforehand - a non-zero state is activity");
                else
                    reports.Add(prior.ContainsKey(key)
                            ? $"id {f.Frame.Id} vPort {w.VPort} re-reported state {w.State}"
                            : $"id {f.Frame.Id} vPort {w.VPort} first reported state 0 (off) - a report, not a movement");
            }

        // Each change text starts "id <number>", so Split(' ')[1] gives the frame id. A frame id
        // with several changes gets several rows.
        var boards = changed.Select(c => new BoardVerdict("id " + c.Split(' ')[1], Verdict.Fail, c)).ToList();

        return new CheckResult
        {
            Id = Id,
            Title = Title,
            Verdict = changed.Count == 0 ? Verdict.Pass : Verdict.Fail,
            Boards = boards,
            Notes = reports,
            Sentence = changed.Count != 0
                ? $"{changed.Count} vPort state change(s) followed the probe - a probe must move nothing (SYS-16)."
                : reports.Count != 0
                    ? $"The probe provoked {reports.Count} vPort report(s), none of which changed a state."
                    : "The probe provoked no vPort traffic at all.",
        };
    }
}
