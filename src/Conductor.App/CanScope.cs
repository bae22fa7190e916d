/*
 * Picks one of three frame sources: a recorded trace, a live serial adaptor on a named port, or a
 * virtual bus with emulated boards. Each source is opened listen-only unless a probe is requested,
 * then handed to one shared watch loop. The loop prints every frame, decodes it, counts message
 * types, feeds announces into a fleet model and times each board's first announce after the latest
 * probe. Once the watch ends, it optionally writes the captured trace, prints a summary and a
 * board table, and returns the counts as a report.
 */
using System.Globalization;
using Conductor.S2.Emulation;
using Conductor.S2.Fleet;
using Conductor.S2.Link;
using Conductor.S2.Protocol;

namespace Conductor.App;

/// <summary>
/// <c>can-scope</c>: listen to the S2 bus and report what is on the wire, frame by frame like a
/// logic analyser. It stays listen-only unless a single presence probe is asked for.
/// </summary>
public static class CanScope
{
    public static async Task<CanScopeReport> RunAsync(
        CanScopeOptions options, TextWriter console, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(console);

        // Replay is checked first, so a replay path wins even when a port is also given; with
        // neither, the virtual bench is used.
        return options switch
        {
            { ReplayPath: not null } => await RunReplayAsync(options, console, cancellationToken).ConfigureAwait(false),
            { Port: not null } => await RunLiveAsync(options, console, cancellationToken).ConfigureAwait(false),
            _ => await RunBenchAsync(options, console, cancellationToken).ConfigureAwait(false),
        };
    }

    private static async Task<CanScopeReport> RunLiveAsync(
        CanScopeOptions options, TextWriter console, CancellationToken cancellationToken)
    {
        // With no duration given, the live watch lasts 10 seconds.
        var duration = options.Duration ?? TimeSpan.FromSeconds(10);
        await using var adaptor = new UsbCanASerialAdaptor(options.Port!);
        // Normal mode is used only when the probe must be transmitted, so a plain watch leaves the
        // TX counter at zero for the summary to report.
        var mode = options.Probe ? CanBusMode.Normal : CanBusMode.ListenOnly;

        await adaptor.OpenAsync(mode, cancellationToken).ConfigureAwait(false);
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"can-scope: live on {options.Port}, 125 kbit/s, {(options.Probe ? "one probe" : "listen-only")}, " +
            $"{duration.TotalSeconds:0.#} s")).ConfigureAwait(false);

        TimeSpan? probeAt = null;
        if (options.Probe)
        {
            var client = new HostCanClient(adaptor, () => adaptor.Now);
            await client.TryProbeAsync(cancellationToken).ConfigureAwait(false);
            // The probe time is read after TryProbeAsync returns, so reply delays are measured
            // from the end of the probe call, not its start.
            probeAt = adaptor.Now;
        }

        // The deadline is computed after opening and probing, so the whole duration is spent
        // watching.
        return await WatchAsync(adaptor, options, console, DateTime.UtcNow + duration, probeAt, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<CanScopeReport> RunReplayAsync(
        CanScopeOptions options, TextWriter console, CancellationToken cancellationToken)
    {
        await console.WriteLineAsync($"can-scope: replaying {options.ReplayPath}").ConfigureAwait(false);
        await using var adaptor = new ReplayAdaptor(options.ReplayPath!);
        await adaptor.OpenAsync(CanBusMode.ListenOnly, cancellationToken).ConfigureAwait(false);

        // A replay's frames are the recorded ones and they keep their recorded clock.
        return await WatchAsync(adaptor, options, console, deadline: null, probeAt: null, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<CanScopeReport> RunBenchAsync(
        CanScopeOptions options, TextWriter console, CancellationToken cancellationToken)
    {
        // A board count of zero or less falls back to six boards.
        var boards = options.BenchBoards > 0 ? options.BenchBoards : 6;
        var duration = options.Duration ?? TimeSpan.FromSeconds(10);
        var bus = new VirtualBus();
        // Because of the await using order, the adaptor created below is disposed before the bench
        // at method exit.
        await using var bench = BuildBench(bus, boards, options.TimeCompression);
        await bench.StartAsync(cancellationToken).ConfigureAwait(false);

        await using var adaptor = bus.CreateAdaptor();
        await adaptor.OpenAsync(options.Probe ? CanBusMode.Normal : CanBusMode.ListenOnly, cancellationToken)
            .ConfigureAwait(false);

        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"can-scope: virtual bench, {boards} boards, {(options.Probe ? "one probe" : "listen-only")}, " +
            $"{duration.TotalSeconds:0.#} s")).ConfigureAwait(false);

        TimeSpan? probeAt = null;
        if (options.Probe)
        {
            var client = new HostCanClient(adaptor, () => bus.Now);
            await client.TryProbeAsync(cancellationToken).ConfigureAwait(false);
            probeAt = bus.Now;      // virtual time: the same clock as the adaptor's
        }

        return await WatchAsync(adaptor, options, console, DateTime.UtcNow + duration, probeAt, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>The default rig of emulated boards on the virtual bus.</summary>
    private static EmulatedBench BuildBench(VirtualBus bus, int boardCount, int timeCompression)
    {
        return FleetBench.BuildDefault(bus, boardCount, timeCompression);
    }

    /// <summary>
    /// Classify frames, then account for the bus as a whole: what was heard, which boards
    /// announced themselves and how soon each answered a probe.
    /// </summary>
    private static async Task<CanScopeReport> WatchAsync(
        ICanAdaptor adaptor, CanScopeOptions options, TextWriter console,
        DateTime? deadline, TimeSpan? probeAt, CancellationToken cancellationToken)
    {
        // Keys are the runtime type names of decoded messages, so each message class gets its own
        // tally.
        var breakdown = new Dictionary<string, int>();
        // The list exists only when a trace path is set; otherwise captured?.Add below does
        // nothing.
        var captured = options.TracePath is null ? null : new List<TimestampedFrame>();
        long received = 0;
        var model = new FleetModel();
        // Maps a CAN id to the delay between the current probe time and that board's first
        // announce after it.
        var repliedAt = new Dictionary<uint, TimeSpan>();

        // Linking the tokens lets either the caller's cancellation or the deadline end the loop
        // through the same token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (deadline is not null)
        {
            // The timeout is the wall time left until the deadline, so time already spent before
            // this point shortens the watch.
            cts.CancelAfter(deadline.Value - DateTime.UtcNow);
        }

        while (true)
        {
            try
            {
                // Drains every frame already buffered before waiting again, so bursts are printed
                // without an await per frame.
                while (adaptor.Frames.TryRead(out var timestamped))
                {
                    await console.WriteLineAsync(S2Describer.Describe(timestamped)).ConfigureAwait(false);
                    captured?.Add(timestamped);
                    received++;

                    var message = S2Decoder.Decode(timestamped.Frame);
                    var type = message.GetType().Name;
                    // GetValueOrDefault yields 0 on first sight of a type; for example, three
                    // announces and one probe give Announce 3 and PresenceProbe 1.
                    breakdown[type] = breakdown.GetValueOrDefault(type) + 1;

                    switch (message)
                    {
                        case Announce announce:
                            model.ApplyAnnounce(timestamped.Frame.Id, announce, timestamped.Timestamp);
                            // The first announce after a probe is that round's answer.
                            if (probeAt is { } probeTime && timestamped.Timestamp >= probeTime
                                && !repliedAt.ContainsKey(timestamped.Frame.Id))
                            {
                                // For example, a probe at 2.000 s and an announce at 2.035 s
                                // record 35 ms; later announces from the same id leave the entry
                                // unchanged until the next probe.
                                repliedAt[timestamped.Frame.Id] = timestamped.Timestamp - probeTime;
                            }
                            break;
                        case PresenceProbe:
                            // A new round is starting; measure each board against the latest one.
                            probeAt = timestamped.Timestamp;
                            repliedAt.Clear();
                            break;
                    }
                }

                // A false result means the channel has completed with nothing left, which ends the
                // watch normally.
                if (!await adaptor.Frames.WaitToReadAsync(cts.Token).ConfigureAwait(false))
                {
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation by deadline or by the caller is treated as a normal end, so the
                // trace and summary are still produced.
                break;
            }
        }

        if (captured is not null)
        {
            // Frames are written in the order they were received, after watching has stopped.
            CanTrace.Write(options.TracePath!, captured);
            await console.WriteLineAsync($"trace recorded to {options.TracePath}").ConfigureAwait(false);
        }

        // Adaptor counters are read only after the loop, so they cover the whole watch.
        var stats = adaptor.Statistics;
        var boards = model.Boards;

        var report = new CanScopeReport
        {
            FramesReceived = received,
            Transmitted = stats.FramesTransmitted,
            Breakdown = breakdown,
            BoardsHeard = boards.Count,
            FramingErrors = stats.FramingErrors,
        };

        // A blank line before the account, so the scroll reads as two halves: the roll call above,
        // the read-out below.
        await console.WriteLineAsync().ConfigureAwait(false);
        await console.WriteLineAsync("can-scope summary").ConfigureAwait(false);
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  frames received   {report.FramesReceived}")).ConfigureAwait(false);
        // Message types are listed from most to least frequent.
        foreach (var (type, count) in breakdown.OrderByDescending(p => p.Value))
        {
            await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
                $"    {type,-18} {count}")).ConfigureAwait(false);
        }

        // The note appears only when the adaptor counted no transmitted frames.
        var txNote = report.Transmitted == 0 ? "   (listen-only proven)" : "";
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  TX counter        {report.Transmitted}{txNote}")).ConfigureAwait(false);
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  framing errors    {stats.FramingErrors}")).ConfigureAwait(false);
        await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
            $"  rx overflows      {stats.ReceiveOverflows}")).ConfigureAwait(false);

        if (boards.Count > 0)
        {
            await console.WriteLineAsync().ConfigureAwait(false);
            await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
                $"boards heard ({boards.Count})")).ConfigureAwait(false);
            await console.WriteLineAsync(
                "  canId  product                        fw  ip               reply").ConfigureAwait(false);
            // Boards are listed in ascending CAN id order, whatever order they announced in.
            foreach (var board in boards.OrderBy(b => b.CanId))
            {
                // A delay of 35 ms prints as "+35.0 ms"; boards with no announce after the latest
                // probe show "-".
                var reply = repliedAt.TryGetValue(board.CanId, out var delay)
                    ? string.Create(CultureInfo.InvariantCulture, $"+{delay.TotalMilliseconds:0.0} ms")
                    : "-";
                await console.WriteLineAsync(string.Create(CultureInfo.InvariantCulture,
                    $"  {board.CanId,-5}  {board.ProductName,-29}  {board.FirmwareMajor,2}  " +
                    $"{board.Ip ?? "(no wifi)",-15}  {reply}")).ConfigureAwait(false);
            }
        }
        else if (received == 0 && probeAt is null)
        {
            // This hint appears only when no boards were heard, no frames arrived at all and no
            // probe was sent or seen.
            await console.WriteLineAsync().ConfigureAwait(false);
            await console.WriteLineAsync(
                "  0 frames is the normal reading of an idle System 2 bus - boards speak").ConfigureAwait(false);
            await console.WriteLineAsync(
                "  at boot, on WiFi connect and when asked, not on a timer. Silence is").ConfigureAwait(false);
            await console.WriteLineAsync(
                "  not a dead bus: --probe to ask the layout to introduce itself.").ConfigureAwait(false);
        }

        // The report carries the counts only; the board table and the reply times exist only in
        // the console output.
        return report;
    }
}
