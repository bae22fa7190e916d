/*
 * Runs a live bench check and returns an exit code: 0 when every check passes, 1 when a check
 * fails, 2 when setup cannot go ahead. It reads two Servo-8 boards' settings over HTTP, binds one
 * channel as a turnout and the other's feedback vPort as a detector on a sample passing-loop
 * layout, then steps a kernel loop in 100 ms slices. Each slice drains CAN frames from a
 * listen-only USB-CAN adaptor, runs the kernel, hands the snapshot to the commission session and
 * flushes its outgoing commands. Local functions share the counters that DrainWire fills, and the
 * verdict at the end reads them.
 */
namespace Conductor.App;

using System.Globalization;
using Conductor.Drivers.S2;
using Conductor.Entitlement;
using Conductor.Geometry;
using Conductor.Hal;
using Conductor.Model;
using Conductor.Movement;
using Conductor.Runtime;
using Conductor.S2.Config;
using Conductor.S2.Fleet;
using Conductor.S2.Link;
using Conductor.S2.Protocol;
using Conductor.Simulation;
using Conductor.Topology;

// A bench check: the kernel throws a real point through the driver, and a second board's servo stands
// in as a detector whose feedback stops the running train and later lets it roll again.
public static class RevealChecks
{
    // Each board argument is an address, optionally carrying its channel: "192.168.1.26" or
    // "192.168.1.26:3"; without one the channel is 1.
    public static async Task<int> RunAsync(
        string pointSpec,
        string detectorSpec,
        string? port,
        TextWriter console,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(console);

        // Both the licence gate and the commission session's Gate delegate go through this one
        // licence state.
        var licence = LicenceState.Load();
        var gate = licence.Change("throwing a point on the bench");
        if (!gate.Allowed)
        {
            await console.WriteLineAsync($"  GATED  {gate.Reason}").ConfigureAwait(false);
            return 2;
        }

        // Both specs are parsed before any network call, so a bad channel only shows when a
        // settings index is read.
        var (pointIp, pointChannel) = Parse(pointSpec);
        var (detectorIp, detectorChannel) = Parse(detectorSpec);

        var schema = ConfigSchema.ForProduct(S2Products.Servo8);
        using var api = new HttpBoardApi();
        var point = await ReadBoardAsync(api, schema, pointIp, pointChannel, cancellationToken).ConfigureAwait(false);
        var detector = await ReadBoardAsync(api, schema, detectorIp, detectorChannel, cancellationToken).ConfigureAwait(false);
        // When both boards fail to answer, only the point's address is reported.
        if (point is null || detector is null)
        {
            await console.WriteLineAsync($"  ERROR  no settings from {(point is null ? pointIp : detectorIp)}").ConfigureAwait(false);
            return 2;
        }

        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"reveal-test: point = board {point.WireId} at {pointIp} ch {pointChannel} (feedback vPort {point.FeedbackVPort})")).ConfigureAwait(false);
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"             detector stand-in = board {detector.WireId} at {detectorIp} ch {detectorChannel} (feedback vPort {detector.FeedbackVPort})")).ConfigureAwait(false);
        // WireId here is the masked board id from ReadBoardAsync, so one board is allowed as long
        // as the channels differ.
        if (point.WireId == detector.WireId && pointChannel == detectorChannel)
        {
            await console.WriteLineAsync("  ERROR  point and detector must be different channels").ConfigureAwait(false);
            return 2;
        }

        // An explicit port wins; otherwise the adaptor is looked up, and finding none ends the run
        // with code 2.
        var portName = port ?? UsbCanAPorts.Locate();
        if (portName is null)
        {
            await console.WriteLineAsync("  ERROR  no USB-CAN adaptor to listen with").ConfigureAwait(false);
            return 2;
        }

        await using var adaptor = new UsbCanASerialAdaptor(portName);
        // Listen-only mode means the adaptor never transmits; commands go out over the
        // commission's WebSocket connection, and the adaptor only supplies the frames DrainWire
        // reads back.
        await adaptor.OpenAsync(CanBusMode.ListenOnly, cancellationToken).ConfigureAwait(false);

        // The graph hands the kernel pieces and devices, not coordinates.
        var layout = SampleLayouts.PassingLoop(TrackLibrary.SetrackOO);
        using var plan = new PlanSession(TrackLibrary.SetrackOO, layout.Plan);
        var point_piece = layout.Turnouts[0];
        // The detector sits on the long run, on a span at least 1.5 m along it; the train starts at the
        // head of that run.
        var detectorRun = plan.Graph.Edges.Single(e => e.LengthMm > 3000);
        var detectorSpan = detectorRun.Spans.First(s => s.StartMm >= 1500);
        var detectorPiece = detectorSpan.Road.Piece;
        plan.Railway.AddTrain(detectorRun.Id, 0, forward: true);
        using var loop = new KernelLoop(plan.Railway, new KernelOptions());
        // One kernel pass runs with the train added before the snapshot is searched for the
        // turnout below.
        loop.RunFlatOut(1);

        int turnoutIndex = -1;
        // There is no break, so if several turnouts matched, the last index would win; -1 stays
        // when none match.
        for (int i = 0; i < plan.Snapshot.TurnoutCount; i++)
        {
            if (plan.Snapshot.Turnouts[i].Piece == point_piece)
            {
                turnoutIndex = i;
            }
        }

        if (turnoutIndex < 0)
        {
            await console.WriteLineAsync("  ERROR  the sample layout lost its turnout").ConfigureAwait(false);
            return 2;
        }

        var sent = new List<string>();
        var trouble = new List<string>();
        // The commission session sees only these two boards, and each action it takes is gated
        // through the same licence check.
        await using var commission = new CommissionSession(new CommissionOptions
        {
            Boards = () => [point.Board, detector.Board],
            Gate = action => licence.Change(action),
            Connect = async (target, ct) => await LiveWsClient.ConnectAsync(target, ct).ConfigureAwait(false)
        });
        commission.Sent += (_, line) => sent.Add(line);
        commission.Trouble += trouble.Add;
        // This handler is how a wire detection reaches the kernel: a change reported by the driver
        // becomes a Detection command on the plan.
        commission.DetectionChanged += (piece, active) =>
            plan.Send(RailwayCommand.Detection(piece.Value, active));
        // The simulation driver and the commission driver are composed into one session, and the
        // report line lists both names.
        await using var session = new ConductorSession(new IDriver[] { new SimulationDriver(), commission.Driver });
        await session.StartAsync(cancellationToken).ConfigureAwait(false);
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  composed  {string.Join(" + ", session.Drivers.Select(d => d.Name))}  ({session.Devices.Count()} devices; the simulator rides along, CON-ARC-10)")).ConfigureAwait(false);

        commission.BindPoint(point_piece, point.WireId, pointChannel);
        commission.BindDetector(detectorPiece, detector.FeedbackVPort);
        // The first snapshot is handed over right after binding, before the railway is told to
        // run.
        commission.Observe(plan.Snapshot);
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  bind   point piece {point_piece.Value} -> board {point.WireId} ch {pointChannel}   " +
            $"track piece {detectorPiece.Value} (span at {detectorSpan.StartMm:0} mm of the outer oval) -> vPort {detector.FeedbackVPort}")).ConfigureAwait(false);

        var frames = new List<string>();
        int pointTransits = 0;
        byte? detectorState = null;
        int detectorFrames = 0;
        plan.Send(RailwayCommand.Run());

        async Task StepAsync(double seconds)
        {
            // One iteration per 100 ms of asked-for time, at least one; 2.5 s gives 25 iterations,
            // each running four kernel passes and then a 100 ms real delay.
            int steps = Math.Max(1, (int)(seconds / 0.1));
            for (int i = 0; i < steps; i++)
            {
                // Frames are drained before the kernel runs, so detections that arrived during the
                // last delay reach the plan in this slice.
                DrainWire();
                loop.RunFlatOut(4);
                commission.Observe(plan.Snapshot);
                await commission.DrainAsync().ConfigureAwait(false);
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }

        async Task<bool> UntilAsync(Func<bool> done, double timeoutSeconds)
        {
            // Polls done after every 0.1 s step and returns early on success; after the last step
            // it checks once more and returns that result.
            int steps = Math.Max(1, (int)(timeoutSeconds / 0.1));
            for (int i = 0; i < steps; i++)
            {
                await StepAsync(0.1).ConfigureAwait(false);
                if (done())
                {
                    return true;
                }
            }

            return done();
        }

        void DrainWire()
        {
            // TryRead takes only frames already queued and does not wait, so each slice handles
            // whatever has arrived since the last one.
            while (adaptor.Frames.TryRead(out var stamped))
            {
                if (S2Decoder.Decode(stamped.Frame) is VPortWrite write)
                {
                    // Every VPortWrite is passed to the commission session, not only those on the
                    // two bound vPorts.
                    commission.OnVPort(stamped.Frame.Id, write.VPort, write.State);
                    if (write.VPort == point.FeedbackVPort || write.VPort == detector.FeedbackVPort)
                    {
                        frames.Add(string.Create(CultureInfo.InvariantCulture,
                            $"+{stamped.Timestamp.TotalSeconds:0.000}s vPort {write.VPort} state {write.State} from {stamped.Frame.Id}"));
                    }

                    // State 3 on the point's feedback vPort is what pointTransits counts.
                    if (write.VPort == point.FeedbackVPort && write.State == 3)
                    {
                        pointTransits++;
                    }

                    if (write.VPort == detector.FeedbackVPort)
                    {
                        detectorFrames++;
                        // State 3 frames still count in detectorFrames but never overwrite
                        // detectorState, so detectorState keeps the last other state seen.
                        if (write.State != 3)
                        {
                            detectorState = write.State;
                        }
                    }
                }
            }
        }

        // A train counts as rolling only above 40 mm/s.
        bool TrainRolls() => Train().SpeedMmPerSec > 40.0;
        bool PointUnlocked() => !plan.Snapshot.Turnouts[turnoutIndex].IsLocked;

        TrainView Train() => plan.Snapshot.Trains[0];

        // Let the train roll before the first report.
        bool rolling = await UntilAsync(TrainRolls, 15.0).ConfigureAwait(false);
        await console.WriteLineAsync($"  play   train rolling at {Train().SpeedMmPerSec:0} mm/s ({Train().ScaleMph:0} scale mph): {(rolling ? "YES" : "NO")}").ConfigureAwait(false);

        // Wait for the point to be free, then throw it and throw it back, letting each move run a while.
        await UntilAsync(PointUnlocked, 30.0).ConfigureAwait(false);
        plan.Send(RailwayCommand.Throw(turnoutIndex));
        await StepAsync(2.5).ConfigureAwait(false);
        // The second Throw of the same index is meant to put the turnout back, which the final
        // check reads as road 0.
        plan.Send(RailwayCommand.Throw(turnoutIndex));
        await StepAsync(2.5).ConfigureAwait(false);
        await console.WriteLineAsync($"  point  thrown and restored while running; commands sent: {sent.Count} [{string.Join("; ", sent)}]").ConfigureAwait(false);

        // Second beat: a real detection stops the train. Moving the second servo settles its feedback
        // vPort at a non-zero state, which the driver reports as a detection on the bound piece.
        var detectorAccessory = commission.Driver.AccessoryFor(detector.WireId, detectorChannel);
        if (detectorAccessory is null)
        {
            await console.WriteLineAsync("  ERROR  the detector board offers no movable channel").ConfigureAwait(false);
            return 2;
        }

        async Task<byte?> PressAndSettleAsync(AccessoryPosition position)
        {
            // Clearing the state first means only a frame seen after this move can answer; it
            // returns null if none arrives within 6 s.
            detectorState = null;
            await detectorAccessory.SetPositionAsync(position, cancellationToken).ConfigureAwait(false);
            await UntilAsync(() => detectorState is not null, 6.0).ConfigureAwait(false);
            return detectorState;
        }

        var pressed = AccessoryPosition.Reverse;
        var occupied = await PressAndSettleAsync(pressed).ConfigureAwait(false);
        // Null (no settled frame) and 0 both count as no detection.
        if (occupied is null or 0)
        {
            // One retry from the other side before giving up.
            pressed = AccessoryPosition.Normal;
            occupied = await PressAndSettleAsync(pressed).ConfigureAwait(false);
        }

        if (occupied is null or 0)
        {
            await console.WriteLineAsync("  FAIL   the stand-in detector never reported a non-zero settled state on either side").ConfigureAwait(false);
            return 1;
        }

        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  detect vPort {detector.FeedbackVPort} settled state {occupied} - occupied on the wire")).ConfigureAwait(false);
        // Stopping needs both a Stopped or Blocked mode and a speed of exactly 0.0, within 60 s.
        bool stopped = await UntilAsync(() => Train().Mode is TrainMode.Stopped or TrainMode.Blocked && Train().SpeedMmPerSec == 0.0, 60.0).ConfigureAwait(false);
        var stoppedState = Train();
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  stop   train {(stopped ? "STOPPED" : "did NOT stop")} - mode {stoppedState.Mode}, {stoppedState.ToConstraintMm:0} mm short of the reported piece")).ConfigureAwait(false);

        // And the clear: the opposite move should settle the vPort back at 0; only then is the train
        // given the chance to roll again.
        var clear = pressed == AccessoryPosition.Reverse ? AccessoryPosition.Normal : AccessoryPosition.Reverse;
        byte? cleared = await PressAndSettleAsync(clear).ConfigureAwait(false);
        // The && short-circuits, so the train is only polled for movement when the vPort settled
        // back at 0.
        bool resumed = cleared == 0 && await UntilAsync(TrainRolls, 20.0).ConfigureAwait(false);
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  clear  vPort settled {cleared?.ToString(CultureInfo.InvariantCulture) ?? "never"} - train {(resumed ? "rolling again" : "still standing")} at {Train().SpeedMmPerSec:0} mm/s")).ConfigureAwait(false);

        foreach (var line in frames)
        {
            await console.WriteLineAsync("    " + line).ConfigureAwait(false);
        }

        foreach (var problem in trouble)
        {
            await console.WriteLineAsync($"  TROUBLE  {problem}").ConfigureAwait(false);
        }

        // The turnout's road is read after all stepping, when the detector moves have run too.
        int road = plan.Snapshot.Turnouts[turnoutIndex].Road;
        // The point half: the train rolled, both throws were sent, the point is back on its first road
        // and its feedback was seen moving on the wire.
        var pointHalf = rolling && sent.Count == 2 && road == 0 && pointTransits != 0;
        if (!pointHalf)
        {
            await console.WriteLineAsync($"  FAIL   point half: rolling={rolling} sends={sent.Count} road={road} transits={pointTransits}").ConfigureAwait(false);
            return 1;
        }

        // The checks run in order: the point half, then the stop, then the restart; the first
        // failure sets exit code 1.
        if (!stopped || detectorFrames == 0)
        {
            await console.WriteLineAsync("  FAIL   detector half: the train did not stop for the reported piece").ConfigureAwait(false);
            return 1;
        }

        if (!resumed)
        {
            await console.WriteLineAsync("  FAIL   the train did not move off when the detection cleared").ConfigureAwait(false);
            return 1;
        }

        await console.WriteLineAsync(
            "  PASS   the kernel drove the real point through the driver (feedback witnessed on CAN)," + Environment.NewLine +
            "         and the train stopped because a real detection said so - then rolled again when" + Environment.NewLine +
            "         it cleared. The kernel spoke pieces and devices throughout; the wire vocabulary" + Environment.NewLine +
            "         lives in Conductor.Drivers.S2, and CON-ARC-09 stayed green (no detector board is" + Environment.NewLine +
            "         fitted to this bench, so a second servo's feedback vPort stands in per SYS-30).").ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// The text after the first colon is the channel; a missing or unparsable one gives 1, so
    /// "host:x" gives channel 1 and "host:3" gives 3, and parts after a second colon are ignored.
    /// </summary>
    private static (string Ip, int Channel) Parse(string spec)
    {
        var parts = spec.Split(':');
        return (parts[0], parts.Length > 1 && int.TryParse(parts[1], CultureInfo.InvariantCulture, out var ch) ? ch : 1);
    }

    private static async Task<BoardReading?> ReadBoardAsync(
        HttpBoardApi api, ConfigSchema schema, string ip, int channel, CancellationToken cancellationToken)
    {
        // A null reply means no settings could be read, and the caller treats it as a setup error.
        var json = await api.GetAsync(ip, schema.ReadPath, cancellationToken).ConfigureAwait(false);
        if (json is null)
        {
            return null;
        }

        var document = new SettingsDocument(json);
        // The schema must hold exactly one repeated (per-channel) group and one fixed group, or
        // Single throws.
        var servo = schema.Groups.Single(g => g.Repeat is not null);
        var fixedGroup = schema.Groups.Single(g => g.Repeat is null);
        // Read must give a boxed int here; a null or other type throws on the unbox.
        uint wireId = (uint)(int)document.Read(fixedGroup.Fields.Single(f => f.Key == "settings.canId"), fixedGroup, 0)!;
        // Channels are 1-based, so channel 1 reads repeat index 0.
        int feedback = (int)document.Read(servo.Fields.Single(f => f.Key == "feedbackVport"), servo, channel - 1)!;
        var (throwWire, control, state) = S2Boards.ThrowWireOf(schema);
        // Only the low 11 bits are kept, so a value of 0x1234 gives board id 0x234; this masked
        // value becomes both the board id and the record's WireId.
        uint boardId = wireId & 0x7FFu;
        // The same generated name is passed for both of the name arguments.
        string piece = string.Create(CultureInfo.InvariantCulture, $"Servo-8 Driver {boardId}");
        return new BoardReading(
            new CommissionBoard(boardId, "Servo-8 Driver", piece, piece, ip, throwWire, control, state),
            boardId,
            feedback);
    }

    // One board the pair names, as the settings document reads.
    private sealed record BoardReading(CommissionBoard Board, uint WireId, int FeedbackVPort);
}
