namespace Conductor.App.Conformance;

/// <summary>TA-06 - non-conforming frames are rejected. SIMULATOR-ONLY: the
/// host adaptor deliberately cannot emit these frames (HostTxPolicy refuses a
/// DLC other than 8), and the simulator's abuse-mode driver is not wired up.
/// The row still exists so `ta list` is the whole requirement set.</summary>
public sealed class NonConformingRejected : IConformanceCheck
{
    public string Id => "TA-06";
    public string Title => "Non-conforming frames are rejected";
    public CheckNeeds Needs => CheckNeeds.Simulator;

    /// <summary>
    /// This never runs anything: both branches return NotRun, and only the sentence changes. It
    /// says whether the simulator is absent or its driver is missing. It returns a completed task
    /// because nothing is awaited.
    /// </summary>
    public Task<CheckResult> RunAsync(ConformanceContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The host cannot emit these frames itself: a short-DLC frame is refused
        // before it can leave the process. So the row stays not-run, with a sentence
        // saying which piece is missing.
        return Task.FromResult(context.SimulatorPresent
            ? CheckResult.NotRun(Id, Title,
                "A simulator is present but its abuse-mode driver is not wired yet - the fuzzer produces exactly the short-DLC, RTR and extended-id frames this row needs.")
            : CheckResult.NotRun(Id, Title,
                "No simulator on the bus. The host adaptor deliberately cannot emit these frames (HostTxPolicy refuses a DLC other than 8), so this row needs the simulator's fuzzer."));
    }
}

/// <summary>TA-07 - survives a burst. SIMULATOR-ONLY: needs 80% bus load, and
/// the panel family is the lead observer - a 32-deep receive buffer against
/// 128 elsewhere.</summary>
public sealed class SurvivesBurst : IConformanceCheck
{
    public string Id => "TA-07";
    public string Title => "Survives a burst";
    public CheckNeeds Needs => CheckNeeds.Simulator;

    public Task<CheckResult> RunAsync(ConformanceContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // This is always NotRun. The null check still runs first, so a null context throws here
        // the same way it does in the other checks.
        return Task.FromResult(CheckResult.NotRun(Id, Title,
            context.SimulatorPresent
                ? "A simulator is present but its traffic generator is not wired yet."
                : "No simulator on the bus to generate 80% load. Watch the panel family when this runs - a 32-deep receive buffer against 128 elsewhere."));
    }
}
