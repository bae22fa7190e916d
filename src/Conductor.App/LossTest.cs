using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Conductor.S2.Link;

namespace Conductor.App;

/// <summary>
/// <c>loss-test</c>: B floods numbered frames at A through the cable between them - an optional
/// probe, a ramp of rising rates up to the top, then a soak at the highest clean rate - and the
/// ledger on A says what arrived at each stage.
/// </summary>
public static class LossTest
{
    /// <summary>How long a stage waits, after its last write, for frames still on their way.</summary>
    private static readonly TimeSpan Tail = TimeSpan.FromSeconds(1);

    /// <summary>Opens the two USB-CAN-A adaptors, runs the test and returns 0 when it passed.</summary>
    public static async Task<int> RunAsync(LossTestOptions options, TextWriter console, CancellationToken cancellationToken = default)
    {
        // await using closes both adaptors on every exit, including a failed open or a cancelled
        // run.
        await using var a = new UsbCanASerialAdaptor(options.PortA);
        await using var b = new UsbCanASerialAdaptor(options.PortB);
        await a.OpenAsync(CanBusMode.Normal, cancellationToken).ConfigureAwait(false);
        await b.OpenAsync(CanBusMode.Normal, cancellationToken).ConfigureAwait(false);
        var report = await RunAsync(options, a, b, console, cancellationToken).ConfigureAwait(false);
        return report.Passed ? 0 : 1;
    }

    /// <summary>Runs every stage over two open adaptors: <paramref name="b"/> sends, <paramref name="a"/> counts.</summary>
    public static async Task<LossTestReport> RunAsync(
        LossTestOptions options, ICanAdaptor a, ICanAdaptor b, TextWriter console, CancellationToken cancellationToken = default)
    {
        var run = new Run(a, b);
        var stages = new List<LossStageResult>();
        // The probe is reported but never sets the ceiling; only ramp stages do.
        if (!options.SkipProbe)
        {
            stages.Add(await run.StageAsync("probe", options.ProbeRate, options.ProbeSeconds, console, cancellationToken).ConfigureAwait(false));
        }

        int? ceiling = null;
        // Ten steps at 10% to 100% of RampTop, with integer division: RampTop 1000 gives 100, 200,
        // ... 1000. The ramp stops at the first unclean stage, and the ceiling is the last clean
        // rate.
        for (var step = 1; step <= 10; step++)
        {
            var stage = await run.StageAsync("ramp", options.RampTop * step / 10, options.DwellSeconds, console, cancellationToken).ConfigureAwait(false);
            stages.Add(stage);
            if (!stage.Clean)
            {
                break;
            }
            ceiling = stage.TargetRate;
        }

        // The soak runs only if at least one ramp stage was clean.
        if (ceiling is { } rate)
        {
            stages.Add(await run.StageAsync("soak", rate, options.SoakSeconds, console, cancellationToken).ConfigureAwait(false));
        }

        var report = new LossTestReport
        {
            Stages = stages,
            MeasuredCeiling = ceiling,
            OtherTraffic = run.OtherTraffic,
            Corrupt = run.Corrupt,
            CountingSideTransmitted = b.Statistics.FramesTransmitted,
            CountingSideSilent = b.Statistics.FramesReceived == 0,
        };
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"ceiling {(ceiling is null ? "none" : ceiling + " frames/s")}, other traffic {report.OtherTraffic}, corrupt {report.Corrupt}, " +
            $"B transmitted {report.CountingSideTransmitted}{(report.CountingSideSilent ? ", B heard nothing" : "")}: " +
            $"{(report.Passed ? "PASSED" : "FAILED")}")).ConfigureAwait(false);
        if (options.ReportPath is not null)
        {
            await File.WriteAllTextAsync(options.ReportPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }),
                cancellationToken).ConfigureAwait(false);
            await console.WriteLineAsync($"report written to {options.ReportPath}").ConfigureAwait(false);
        }
        return report;
    }

    /// <summary>The two adaptors and what the whole run has counted so far.</summary>
    private sealed class Run(ICanAdaptor a, ICanAdaptor b)
    {
        /// <summary>
        /// The sequence continues across stages, so no number is sent twice in one run.
        /// </summary>
        private uint _next;

        public long OtherTraffic { get; private set; }

        public long Corrupt { get; private set; }

        /// <summary>B writes at <paramref name="rate"/> frames a second for <paramref name="seconds"/>; A's ledger counts.</summary>
        public async Task<LossStageResult> StageAsync(string kind, int rate, double seconds, TextWriter console, CancellationToken cancellationToken)
        {
            // The ledger starts at this stage's first number. A straggler from the previous stage
            // then counts as a duplicate or out of order, not as missing.
            var ledger = new LossLedger(_next);
            // Counters are cumulative, so the stage reports the difference between before and
            // after.
            var before = Errors();
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Reading starts before the first write so no early frame is lost.
            var reading = ReadAsync(ledger, stop.Token);

            // Truncated: 500/s for 2.5 s gives 1250 frames.
            long sent = 0, total = (long)(rate * seconds);
            var clock = Stopwatch.StartNew();
            while (sent < total)
            {
                // Every millisecond, B catches up to elapsed × rate, so frames go out in small
                // bursts at the average rate.
                await Task.Delay(1, cancellationToken).ConfigureAwait(false);
                for (var due = Math.Min(total, (long)(clock.Elapsed.TotalSeconds * rate)); sent < due; sent++)
                {
                    await b.WriteAsync(FloodFrames.Create(_next++), cancellationToken).ConfigureAwait(false);
                }
            }
            // Taken before the tail wait, so the offered and achieved rates reflect only the
            // sending time.
            var elapsed = clock.Elapsed.TotalSeconds;
            // Waits for every sent frame, or at most Tail, whichever comes first.
            for (var wait = Stopwatch.StartNew(); ledger.Received < sent && wait.Elapsed < Tail;)
            {
                await Task.Delay(5, cancellationToken).ConfigureAwait(false);
            }
            await stop.CancelAsync().ConfigureAwait(false);
            await reading.ConfigureAwait(false);

            var after = Errors();
            var (received, _, duplicates, outOfOrder) = ledger.Snapshot();
            // Out-of-order frames join OtherTraffic, which counts for the whole run.
            OtherTraffic += outOfOrder;     // frames at the wrong sequence, beside those that are no flood frame
            var stage = new LossStageResult
            {
                Kind = kind,
                Label = $"{kind} {rate}/s",
                TargetRate = rate,
                OfferedRate = sent / elapsed,
                AchievedRate = received / elapsed,
                Received = received,
                // The ledger counts holes before the highest frame seen; frames lost after it count too.
                Missing = sent - (received - duplicates - outOfOrder),
                Duplicates = duplicates,
                Overflows = after.Overflows - before.Overflows,
                DriverErrors = after.Driver - before.Driver,
                FramingErrors = after.Framing - before.Framing,
            };
            await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
                $"{stage.Label,-16} offered {stage.OfferedRate,7:0.0}/s  achieved {stage.AchievedRate,7:0.0}/s  received {stage.Received}  " +
                $"missing {stage.Missing}  duplicates {stage.Duplicates}  overflows {stage.Overflows}  driver {stage.DriverErrors}  " +
                $"framing {stage.FramingErrors}  {stage.Verdict}")).ConfigureAwait(false);
            return stage;
        }

        /// <summary>A's frames into the ledger until stopped; anything not a flood frame is other traffic or corrupt.</summary>
        private async Task ReadAsync(LossLedger ledger, CancellationToken cancellationToken)
        {
            try
            {
                await foreach (var frame in a.Frames.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (FloodFrames.TryReadSequence(frame.Frame, out var corrupt) is { } sequence)
                    {
                        ledger.Observe(sequence);
                    }
                    else if (corrupt)
                    {
                        Corrupt++;
                    }
                    else
                    {
                        OtherTraffic++;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>Both adaptors' error counters together.</summary>
        private (long Overflows, long Driver, long Framing) Errors()
        {
            var (sa, sb) = (a.Statistics, b.Statistics);
            return (sa.ReceiveOverflows + sb.ReceiveOverflows, sa.DriverErrors + sb.DriverErrors, sa.FramingErrors + sb.FramingErrors);
        }
    }
}
