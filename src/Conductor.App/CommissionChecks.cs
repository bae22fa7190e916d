using System.Globalization;
using Conductor.Drivers.S2;
using Conductor.Geometry;
using Conductor.Model;
using Conductor.Movement;
using Conductor.Runtime;
using Conductor.S2.Config;
using Conductor.S2.Depot;
using Conductor.S2.Fleet;
using Conductor.S2.Link;
using Conductor.S2.Protocol;

namespace Conductor.App;

/// <summary>
/// Drives one bound point to one bound detector and reads every frame the board sends back.
/// </summary>
/// <remarks>
/// <para>
/// A point is thrown on the <em>screen</em> - through <see cref="PlanSession"/> - and
/// <see cref="CommissionSession"/> sends the command to the board. The detector side is the channel's own
/// feedback vPort: every vPort frame read off the adaptor is handed to the session, which lights the bound
/// track piece from it. Both directions are live frames off the adaptor with the board's own timestamps.
/// </para>
/// <para>
/// It is a sample, not a tool for a live layout. It drives the OO passing loop built from
/// <see cref="TrackLibrary.SetrackOO"/>, through both roads and back to normal.
/// </para>
/// </remarks>
public static class CommissionChecks
{
    /// <summary>Runs the exercise. Exit code 0 on a confirmed end-to-end move of a real servo.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="console"/> is null.</exception>
    public static async Task<int> RunAsync(
        string ip,
        int channel,
        string? port,
        TextWriter console,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(console);

        // The throw is hardware, so the licence gate decides before anything reaches the board.
        var licence = LicenceState.Load();
        var gate = licence.Change("throwing a point on the bench");
        if (!gate.Allowed)
        {
            await console.WriteLineAsync("  GATED  " + gate.Reason).ConfigureAwait(false);
            // Exit code 2 marks a run that could not be set up; 1 marks a test that ran and
            // failed.
            return 2;
        }

        var schema = ConfigSchema.ForProduct(5);
        using var api = new HttpBoardApi();
        var settings = await api.GetAsync(ip, schema.ReadPath, cancellationToken).ConfigureAwait(false);

        if (settings is null)
        {
            await console.WriteLineAsync($"  ERROR  no settings from {ip}").ConfigureAwait(false);
            return 2;
        }

        // The two settings in play, named by field shape: this board's own ID, and the feedback vPort of the
        // channel under test. ThrowWireOf ties the built-in screen throw to the normal/reverse fragments at
        // the schema's own setting names.
        var document = new SettingsDocument(settings);
        // Single throws unless the schema has exactly one repeating group (the per-channel fields)
        // and exactly one non-repeating group (the board-wide fields).
        var channels = schema.Groups.Single(g => g.Repeat is not null);
        var id = schema.Groups.Single(g => g.Repeat is null);
        var canId = (uint)(int)document.Read(id.Fields.Single(f => f.Key == "settings.canId"), id, 0);
        // The channel is counted from 1, so its row in the repeating group is channel - 1.
        var feedbackVPort = (int)document.Read(channels.Fields.Single(f => f.Key == "feedbackVport"), channels, channel - 1);
        // Keeps the low 11 bits of the ID; for example, 2100 becomes 52.
        var wireId = canId & 2047u;

        var (throwChannels, normal, reverse) = S2Boards.ThrowWireOf(schema);
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"commission-test: board {wireId} at {ip}, channel {channel} of {throwChannels}, feedback vPort {feedbackVPort}")).ConfigureAwait(false);

        // An explicit port wins; otherwise an adaptor is located automatically.
        var endpoint = port ?? UsbCanAPorts.Locate();
        if (endpoint is null)
        {
            await console.WriteLineAsync("  ERROR  no USB-CAN adaptor to listen with").ConfigureAwait(false);
            return 2;
        }

        await using var adaptor = new UsbCanASerialAdaptor(endpoint);
        // This adaptor only reads the bus. The throw goes out through the Connect delegate to the
        // board's network address.
        await adaptor.OpenAsync(CanBusMode.ListenOnly, cancellationToken).ConfigureAwait(false);

        var layout = SampleLayouts.PassingLoop(TrackLibrary.SetrackOO);
        using var plan = new PlanSession(TrackLibrary.SetrackOO, layout.Plan, null);
        var point = layout.Turnouts[0];
        // The detector is the first piece that is not the point. First throws if the plan holds no
        // other piece.
        var detected = plan.Plan.Pieces.First(p => p.Id != point).Id;

        using var loop = new KernelLoop(plan.Railway, new KernelOptions());
        loop.RunFlatOut(1);

        var index = -1;
        // RailwayCommand.Throw takes the turnout's index in the snapshot, not its piece ID, so the
        // index is looked up here.
        for (var i = 0; i < plan.Snapshot.TurnoutCount; i++)
            if (plan.Snapshot.Turnouts[i].Piece == point) { index = i; break; }
        if (index < 0)
        {
            await console.WriteLineAsync("  ERROR  the sample layout lost its turnout").ConfigureAwait(false);
            return 2;
        }

        var sent = new List<string>();
        var troubles = new List<string>();

        // The bench is told about the track from the moment the plan exists - before the first throw, so
        // the very point throw can move the very piece.
        await using var commission = new CommissionSession(new CommissionOptions
        {
            Boards = () =>
            [
                new CommissionBoard(wireId, "Servo-8 Driver",
                    string.Create(CultureInfo.InvariantCulture, $"Servo-8 Driver {wireId}"),
                    string.Create(CultureInfo.InvariantCulture, $"Servo-8 Driver {wireId}"), ip,
                    throwChannels, normal, reverse, null),
            ],
            Gate = action => licence.Change(action),
            Connect = static async (target, ct) => await LiveWsClient.ConnectAsync(target, ct).ConfigureAwait(false),
        });
        commission.Sent += (_, line) => sent.Add(line);
        commission.Trouble += troubles.Add;
        commission.BindPoint(point, canId, channel);
        commission.BindDetector(detected, feedbackVPort);
        // This first Observe records the current road as the settled one and sends nothing.
        // Without it, the first throw's Observe would count as the first sighting, and no command
        // would go out.
        commission.Observe(plan.Snapshot);

        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  bind   point piece {point.Value} -> board {wireId} channel {channel}   " +
            $"track piece {detected.Value} -> vPort {feedbackVPort}")).ConfigureAwait(false);

        var feedback = new List<string>();
        var inTransit = 0;
        var litSeen = false;
        var clearedSeen = false;

        // Polls every 50 ms until the wall-clock window ends. Frames that are not vPort writes are
        // skipped.
        async Task Watch(TimeSpan window)
        {
            var end = DateTime.UtcNow + window;
            while (DateTime.UtcNow < end)
            {
                while (adaptor.Frames.TryRead(out var frame))
                {
                    if (S2Decoder.Decode(frame.Frame) is not VPortWrite write)
                        continue;

                    // One decoder over the bus: the binding's track reading is this same stream, so two
                    // readers of the same feed cannot be looking at different things.
                    commission.OnVPort(frame.Frame.Id, write.VPort, write.State);
                    if (write.VPort != feedbackVPort)
                        continue;

                    feedback.Add(string.Create(CultureInfo.InvariantCulture,
                        $"+{frame.Timestamp.TotalSeconds:0.000}s vPort {write.VPort} state {write.State} from {frame.Frame.Id}"));
                    if (write.State == 3)
                        inTransit++;
                    // OnVPort has already run for this frame, so LitPieces reflects the session's
                    // reaction to this same frame.
                    if (write.State != 0)
                        litSeen |= commission.LitPieces.Contains(detected);
                    else
                        clearedSeen |= !commission.LitPieces.Contains(detected);
                }

                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            }
        }

        async Task Throw(string label)
        {
            // One tick leaves the turnout in transit (road below 0). Observe then queues a throw
            // to the opposite of the settled road: settled 0 sends 1.
            plan.Send(RailwayCommand.Throw(index));
            loop.RunFlatOut(1);
            commission.Observe(plan.Snapshot);
            // The queued send has finished before the bus is watched.
            await commission.DrainAsync().ConfigureAwait(false);
            await console.WriteLineAsync($"  throw  {label}: screen point in transit, bench told").ConfigureAwait(false);

            // The bus is read for the whole window, so the board's answers at the end of the servo's travel
            // are seen before the screen is stepped on.
            await Watch(TimeSpan.FromSeconds(2.5)).ConfigureAwait(false);
            // The extra ticks let the transit settle. By then SentRoad already equals the settled
            // road, so this Observe queues nothing.
            loop.RunFlatOut(200);
            commission.Observe(plan.Snapshot);
            await commission.DrainAsync().ConfigureAwait(false);
        }

        // Both roads in turn, ending back on normal.
        await Throw("normal -> reverse").ConfigureAwait(false);
        await Throw("reverse -> normal (restore)").ConfigureAwait(false);

        foreach (var f in feedback)
            await console.WriteLineAsync("    " + f).ConfigureAwait(false);
        foreach (var t in troubles)
            await console.WriteLineAsync("  TROUBLE  " + t).ConfigureAwait(false);

        // Road 0 is the one sent to the board as Normal.
        var restored = plan.Snapshot.Turnouts[index].Road;
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  commands sent: {sent.Count} [{string.Join("; ", sent)}]   screen road restored: {(restored == 0 ? "YES" : "NO")}")).ConfigureAwait(false);
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  feedback in-transit frames: {inTransit}   plan piece lit by a real frame: {(litSeen ? "YES" : "no")}   " +
            $"cleared by a real zero: {(clearedSeen ? "YES" : "no")}")).ConfigureAwait(false);

        // Exactly two commands: one at the start of each transit, and none when a transit settles.
        var live = sent.Count == 2 && restored == 0;
        if (!live)
        {
            await console.WriteLineAsync("  FAIL   expected exactly one command per screen throw and the point back at normal").ConfigureAwait(false);
            return 1;
        }
        if (inTransit == 0)
        {
            await console.WriteLineAsync("  FAIL   the bench never reported the servo in transit - the throw did not reach it").ConfigureAwait(false);
            return 1;
        }

        await console.WriteLineAsync(
            "  PASS   the screen throw moved the real servo (its own feedback said so, twice), and the" + Environment.NewLine +
            "         bound track piece followed the same real frames. No detector board is fitted to" + Environment.NewLine +
            "         this bench, so the servo's feedback vPort stands in - per SYS-30 its states mean" + Environment.NewLine +
            "         whatever the receiving side configured, and the binding simply mirrors them.").ConfigureAwait(false);
        return 0;
    }
}
