using System.Text.Json;
using Conductor.S2.Analysis;

namespace Conductor.App;

/// <summary>What one loss-test stage found.</summary>
public sealed record LossStageResult
{
    /// <summary>
    /// LossTestReport.Passed compares this exactly against "ramp" and "soak", and at least one
    /// "soak" stage is needed to pass. Stages of any other kind never count for or against a pass.
    /// </summary>
    public required string Kind { get; init; }
    public required string Label { get; init; }
    public required int TargetRate { get; init; }

    /// <summary>Write rate ask, or the mean Link byte-rate for a monitoring soak.</summary>
    public required double OfferedRate { get; init; }
    public required double AchievedRate { get; init; }
    public required long Received { get; init; }
    /// <summary>
    /// This is the only counter that can make a stage dirty without one of the named local causes.
    /// </summary>
    public required long Missing { get; init; }
    public required long Duplicates { get; init; }
    public required long Overflows { get; init; }
    public required long DriverErrors { get; init; }
    public required long FramingErrors { get; init; }

    /// <summary>True when every number is zero - the link held at this rate.</summary>
    public bool Clean => Missing == 0 && Overflows == 0 && DriverErrors == 0 && FramingErrors == 0;

    /// <summary>Every delivery number reconciles; this names where a counting side's number bottoms out.</summary>
    public string Verdict
    {
        get
        {
            // Clean never looks at Duplicates, so a stage with duplicates but nothing missing,
            // overflowed or errored still returns "clean" here.
            if (Clean)
                return "clean";

            // The order of the checks below fixes the order of the reasons: read loop, then
            // driver, then stream.
            var reasons = new List<string>();
            // The causes are not exclusive. Every non-zero counter adds its own reason, so one
            // stage can name several.
            if (Overflows > 0)
                reasons.Add("our read loop (bounded channel overflowed - the reader stalled)");

            if (DriverErrors > 0)
                reasons.Add("the serial driver (UART overrun - bytes never arrived)");

            if (FramingErrors > 0)
                reasons.Add("the serial stream (resync - bytes arrived damaged)");

            // Reached only when Missing is above zero and all three local counters are zero. Loss
            // with no trace in our own counters is put below the serial stream.
            if (reasons.Count == 0)
                reasons.Add(
                    "below our serial stream - the adaptor pair or the wire"
                    + " (B's dongle shedding its TX queue, or A's dongle RX)");

            // For example, Overflows 3 and FramingErrors 1 give "our read loop (...); the serial
            // stream (...)".
            return string.Join("; ", reasons);
        }
    }
}

/// <summary>
/// The whole test. Every claim the test makes is here, so the console, the CSV export
/// and a test all read the one object.
/// </summary>
public sealed record LossTestReport
{
    /// <summary>Every stage, ramp and soak alike, in run order.</summary>
    public required IReadOnlyList<LossStageResult> Stages { get; init; }

    /// <summary>
    /// The highest COMMANDS/SECOND the device accepted cleanly - a measured ceiling. Commands, not bytes:
    /// each tamper command is a fixed 27 bytes, so the wire rate in bytes is this times 27, never more.
    /// </summary>
    public double? MeasuredCeiling { get; init; }

    /// <summary>
    /// Which cap ended a climb that didn't report a clean link - "throughput" (offered and achieved both
    /// fell short: the send path itself), "link" (achieved held but received didn't: the device dropped
    /// what it was offered), or null when a dirty number was still found. Both are honest CEILINGS; this
    /// says which part of the device's output rate one came from, so a reader doesn't have to infer it
    /// from two numbers. A climb that found no clean link at all sets neither this nor MeasuredCeiling.
    /// </summary>
    public string? CeilingNote { get; init; }

    /// <summary>
    /// Frames received at the wrong sequence. Expected zero at every rate: the bootloader "RX Starting"
    /// handshake discards the stale boot print on reconnect, and ordering through the one channel is by
    /// construction - this is the proof, not an assumption.
    /// </summary>
    public long OtherTraffic { get; init; }

    /// <summary>
    /// Frames whose body bytes did not match what the counting side wrote at that sequence. Expected zero
    /// at every rate - together with <see cref="OtherTraffic"/> it closes what delivery alone could not:
    /// the serial adaptor can fabricate length-valid bytes under electrical stress, and only reading the
    /// bytes back verifies they carry what was written rather than any junk that looked like a frame.
    /// </summary>
    public long Corrupt { get; init; }

    /// <summary>
    /// How many command frames the COUNTING side put on the wire - the only side whose writes this link
    /// can see (commands to the device, 27 bytes each). The other side's transmissions go through its
    /// own tooling and are never observed on this I/O stream; 0 on that side is correct, not a failure.
    /// </summary>
    public long CountingSideTransmitted { get; init; }

    /// <summary>
    /// True when this side received NO command frames at all - the expectation for the signals-only receiver.
    /// Any command reading at the unpatched command-comparison breakpoint is evidence the commands reached it and
    /// went unrecognised by the patch; absence is the expected outcome on the side we stage.
    /// </summary>
    public bool CountingSideSilent { get; init; }

    /// <summary>
    /// True when every ramp and soak stage came out clean and at least one soak stage ran.
    /// </summary>
    public bool Passed =>
        Stages.Where(s => s.Kind is "ramp" or "soak").All(s => s.Clean)
        && Stages.Any(s => s.Kind == "soak");
}
