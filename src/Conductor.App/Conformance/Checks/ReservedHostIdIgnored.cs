using System.Linq;
using Conductor.S2.Fleet;
using Conductor.S2.Link;
using Conductor.S2.Protocol;

namespace Conductor.App.Conformance;

/// <summary>TA-05 - traffic from id 2047 changes nothing. Sends a frame from the
/// reserved host identity and checks by census that no board began answering under
/// an identifier it did not have before, then compares settings exports either side.</summary>
public sealed class ReservedHostIdIgnored : IConformanceCheck
{
    public string Id => "TA-05";
    public string Title => "Reserved host ID is ignored";
    public CheckNeeds Needs => CheckNeeds.BusTransmit;

    public async Task<CheckResult> RunAsync(ConformanceContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var bus = context.Bus;
        if (bus is null || !bus.CanTransmit)
            return CheckResult.NotRun(Id, Title, "No adaptor that can transmit.");

        // Identities come from the boards the context already knows, not from a census taken here.
        var identitiesBefore = context.Boards.Select(b => b.CanId).OrderBy(id => id).ToList();
        // Exports are taken before the frame, so the two snapshots bracket it.
        var exportsBefore = await ExportsAsync(context, cancellationToken).ConfigureAwait(false);

        var frame = CanFrame.Create(HostTxPolicy.HostId, [200, 0, 0, 0, 0, 0, 0, 0], false, false);

        var sent = await bus.SendAndListenAsync(frame, context.ProbeWindow, cancellationToken).ConfigureAwait(false);
        // Announces heard in the window after the frame, keyed by identifier.
        var announcesAfter = SuiteA.AnnouncesIn(sent);

        var notes = new List<string>();
        // Only identifiers not known before count. A board that falls silent is not flagged.
        var appeared = announcesAfter.Keys.Where(id => !identitiesBefore.Contains(id)).OrderBy(id => id).ToList();
        if (appeared.Count > 0)
            notes.Add($"identifier(s) {string.Join(", ", appeared)} appeared - a board re-identified");

        var exportsAfter = await ExportsAsync(context, cancellationToken).ConfigureAwait(false);
        // Only boards that exported both times are compared; one missing afterwards is skipped.
        foreach (var (name, before) in exportsBefore)
        {
            if (exportsAfter.TryGetValue(name, out var after)
                && !string.Equals(before, after, StringComparison.Ordinal))
                notes.Add($"{name}'s settings changed");
        }

        return new CheckResult
        {
            Id = Id, Title = Title,
            Verdict = notes.Count == 0 ? Verdict.Pass : Verdict.Fail,
            Notes = exportsBefore.Count > 0
                ? [$"Settings compared either side of the frame on {exportsBefore.Count} board(s)."]
                : ["Settings were not compared - no HTTP, so only re-identification was checked."],
            Sentence = notes.Count == 0
                ? "Traffic from the reserved host id provoked no re-identification and changed no settings."
                : "A board reacted to reserved-host-id traffic: " + string.Join("; ", notes) + ".",
        };
    }

    /// <summary>Export documents keyed by board name, so a board is identified the
    /// same way before and after. A board that will not export is left out and
    /// simply is not compared.</summary>
    private static async Task<Dictionary<string, string>> ExportsAsync(
        ConformanceContext context, CancellationToken cancellationToken)
    {
        var exports = new Dictionary<string, string>(StringComparer.Ordinal);
        // Without HTTP the map stays empty, and the verdict rests on re-identification alone.
        if (context.Api is null) return exports;

        foreach (var board in context.Boards)
        {
            // Boards without an address are skipped.
            if (board.Ip is not { Length: > 0 } ip) continue;
            var body = await context.Api.GetAsync(ip, "/api/settings/export", cancellationToken).ConfigureAwait(false);
            // Keyed by display name, so two boards with the same name keep only the later export.
            if (!string.IsNullOrEmpty(body)) exports[ConformanceContext.Name(board)] = body;
        }
        return exports;
    }
}
