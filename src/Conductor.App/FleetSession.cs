using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Conductor.S2.Analysis;
using Conductor.S2.Fleet;
using Conductor.S2.Link;
using Conductor.S2.Mqtt;
using Conductor.S2.Protocol;

namespace Conductor.App;

/// <summary>
/// Everything the dashboard does with the bus, as lanes running side by
/// side:
///
/// <b>CAN lane</b> (<see cref="CanLaneAsync"/>) - find an adaptor, listen
/// first, then probe so boards introduce themselves. Moves on to the next
/// adaptor while a port stays silent and another candidate remains.
///
/// <b>MQTT lane</b> (<see cref="MqttLaneAsync"/>) - boards also announce
/// themselves on the broker. Present only when a broker has been configured.
///
/// <b>Housekeeping</b> (<see cref="HousekeepingAsync"/>) - sweeps the
/// analyser and runs enrichment, health polls, registration, custody and
/// collection, each on its own clock, so a slow one never stalls the others.
///
/// A board discovered on either lane lands on the same fleet model.
/// </summary>
public sealed class FleetSession : IAsyncDisposable
{
    private readonly FleetSessionOptions _options;
    private readonly Func<TimeSpan> _clock;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<ManagementBatch> _outbox = new();
    private Task? _run;
    private ICanAdaptor? _live;
    private MqttCensus? _census;

    public FleetSession(FleetSessionOptions options)
    {
        _options = options;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Without an injected clock, session time counts from construction rather than from Start.
        _clock = options.Clock ?? (() => stopwatch.Elapsed);
        Analysis = new BusAnalyser(options.Analyser);
        // Subscribed before any lane starts, so the first discovery already re-arms enrichment.
        Fleet.Changed += OnFleetChanged;

        // Found here is not configured: when a board turns up unnamed and
        // the console has a name it can give it, the console does.
        if (options.RegistrationApi is { } registrationApi &&
            options.ConsoleRegistration is { } consoleRegistration)
            _registrar = new BoardRegistrar(Fleet, registrationApi,
                consoleRegistration, note => BoardRegistered?.Invoke(note));

        // A board the console finds on the layout, and cannot reclaim because
        // whatever claimed it is here no more, is the console's again rather
        // than nobody's.
        if (options.Api is { } custodyApi && options.TelemetryCapabilities is { } capabilities)
        {
            _custodian = new BoardCustodian(
                Fleet, custodyApi, capabilities,
                () => options.ConsoleName ?? "MegaConsole",
                options.ConsoleInstallId ?? (() => string.Empty),
                _clock);

            // The collection: files the readings of the boards the custodian holds.
            _collector = new TelemetryCollector(Fleet, custodyApi, _custodian, _clock,
                collectionInterval: options.CollectionInterval);
        }
    }

    /// <summary>
    /// The custodian: the console's standing answer to "whose is this board".
    /// <c>null</c> without an API client or telemetry capabilities.
    /// </summary>
    public BoardCustodian? Custody => _custodian;
    private readonly BoardRegistrar? _registrar;
    private readonly BoardCustodian? _custodian;
    private readonly TelemetryCollector? _collector;

    /// <summary>
    /// The console's collector. <c>null</c> without an API client or
    /// telemetry capabilities.
    /// </summary>
    public TelemetryCollector? Collector => _collector;

    /// <summary>
    /// The fleet: a live view that the console keeps current.
    /// </summary>
    public FleetModel Fleet { get; } = new();

    /// <summary>Everything the console has to say that is not counting CAN nodes.</summary>
    public BusAnalyser Analysis { get; }

    /// <summary>Where the CAN lane has got to.</summary>
    public FleetSessionState State { get; private set; }

    public string StatusLine { get; private set; } = "starting...";
    /// <summary>
    /// Local wall-clock time, separate from the session clock.
    /// </summary>
    public DateTime StartedAtLocal { get; } = DateTime.Now;

    /// <summary>Where the CAN lane got to. Called from the session's thread.</summary>
    public event Action<FleetSessionState, string>? StateChanged;

    /// <summary>Where the MQTT lane got to. Called from the session's thread.</summary>
    public event Action<MqttLaneState, string>? MqttStateChanged;

    /// <summary>
    /// Every frame on the S2 bus, node id plus decoded payload and a
    /// session-clock timestamp. Fed from both the listening and the live pass.
    /// </summary>
    public event Action<uint, S2Message, TimeSpan>? Traffic;

    /// <summary>Every S2 frame the console heard, as received.</summary>
    public event Action<TimestampedFrame>? FrameSeen;

    /// <summary>Every settled MQTT publication, retained or live, with a session-clock time.</summary>
    public event Action<MqttDelivery, TimeSpan>? MqttTopicSeen;

    /// <summary>One thing the console did about a retained record on the broker.</summary>
    public event Action<string>? BoardRegistered;

    /// <summary>What the custodian did on its last pass, when it did anything.</summary>
    public event Action<CustodySweep>? CustodyChanged;

    /// <summary>
    /// One collection pass that filed readings.
    /// </summary>
    public event Action<CollectionPass>? Collected;

    /// <summary>The session clock.</summary>
    public TimeSpan Now => _clock();

    /// <summary>
    /// null whenever no adaptor is live.
    /// </summary>
    public AdaptorStatistics? Statistics => _live?.Statistics;

    /// <summary>Where the MQTT lane has got to.</summary>
    public MqttLaneState MqttState => _census?.State ?? MqttLaneState.NotConfigured;

    public string MqttStatusLine => _census?.StatusLine ??
        "not set up - name your broker and boards on WiFi appear on their own";

    /// <summary>Every settled MQTT publication seen so far, retained or live.</summary>
    public long MqttMessagesSeen => _census?.MessagesSeen ?? 0;

    /// <summary>
    /// Whether either census lane is up with something behind it - the
    /// fleet-level "bus connected" figure the status bar shows once for
    /// the whole console rather than once per lane.
    /// </summary>
    public bool CensusLive => State == FleetSessionState.Live ||
        _census?.State == MqttLaneState.Live;

    /// <summary>
    /// Queue already-encoded frames for transmission on the console's
    /// live CAN adaptor, paced <paramref name="spacing"/> apart.
    /// Completes when the frames have been written, or when the session
    /// has closed first, or at once with <c>false</c> when there is no live
    /// adaptor at all.
    /// </summary>
    public Task<bool> SendManagementAsync(IReadOnlyList<CanFrame> frames,
        TimeSpan spacing)
    {
        ArgumentNullException.ThrowIfNull(frames);
        // With no live adaptor the batch is never queued. A batch queued as a live pass ends waits
        // for the next live pass or for DisposeAsync.
        if (_live is null) return Task.FromResult(false);
        // RunContinuationsAsynchronously keeps the caller's continuation from running inside the
        // CAN lane's write loop.
        var batch = new ManagementBatch(frames, spacing,
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
        _outbox.Enqueue(batch);
        return batch.Done.Task;
    }

    /// <summary>Start the bus work. Calling this twice is a no-op.</summary>
    public void Start()
    {
        // ??= makes a second call reuse the running task. The session token is left to RunAsync
        // itself rather than to Task.Run.
        _run ??= Task.Run(() => RunAsync(_stop.Token), CancellationToken.None);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets every lane unwind. _stop is disposed only after the run ends,
        // because the lanes still read its token.
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_run is not null)
        {
            // A cancelled run is the expected end of a stop. Any other fault still propagates.
            try { await _run.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        // Anything still queued would otherwise wait forever on a console
        // that has closed.
        while (_outbox.TryDequeue(out var batch)) batch.Done.TrySetResult(false);

        _stop.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Jobs that each follow their own clock and never stop for one
        // another: keeping the bus heard, keeping the broker heard, and
        // keeping the fleet record current.
        var lanes = new List<Task> { CanLaneAsync(cancellationToken), HousekeepingAsync(cancellationToken) };
        if (_options.MqttConnectionFactory is not null && _options.BrokerSettings is not null)
            lanes.Add(MqttLaneAsync(cancellationToken));
        await Task.WhenAll(lanes).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds a layout the protocol actually answers, rather than a port the OS
    /// happens to hold open.
    /// </summary>
    /// <remarks>
    /// Each candidate is listened to first, then opened live and probed. A
    /// port that stays silent is set aside while another candidate remains;
    /// one that fails to open is set aside and retried after the reprobe
    /// interval.
    /// </remarks>
    private async Task CanLaneAsync(CancellationToken cancellationToken)
    {
        // Ports compare case-insensitively here and in AnotherWorthTrying alike. IntersectWith in
        // PickPort uses this comparer too.
        var silent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (!cancellationToken.IsCancellationRequested)
        {
            // When no port is found, listening is skipped and GoLiveAsync is still tried with a
            // null port.
            var port = PickPort(silent);

            try
            {
                // Listening first says nothing - the probe that asks everyone
                // to introduce themselves comes with going live.
                var heardListening = port is not null &&
                    await ListenFirstAsync(port, cancellationToken).ConfigureAwait(false);

                var pass = await GoLiveAsync(port, () => AnotherWorthTrying(port, silent),
                    cancellationToken).ConfigureAwait(false);
                // Anything heard on either pass clears every silence mark, which makes all
                // candidates eligible again. A port that heard nothing is marked so PickPort
                // prefers another one next lap.
                if (pass.Heard || heardListening) silent.Clear();
                else if (port is not null) silent.Add(port);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the lane quietly, and the exception never reaches RunAsync.
                break;
            }
            catch (Exception ex)
            {
                // This port may well be grabbed for a moment when the driver
                // first loads; the next attempt finds it again.
                if (port is not null) silent.Add(port);
                // Any failure other than cancellation keeps the lane alive. It reports, then waits
                // the reprobe interval, so a failing open retries at that pace rather than
                // spinning.
                SetState(FleetSessionState.Searching, $"could not open {port}: {ex.Message}");
                try { await Task.Delay(_options.ReprobeInterval, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private string? PickPort(HashSet<string> silent)
    {
        // Without a candidate list the locator's single answer is used each lap, null included,
        // and silence marks never come into it.
        if (_options.PortCandidates is null) return _options.PortLocator?.Invoke();

        // Candidates are re-read on every lap, so adaptors that come or go are noticed.
        var candidates = _options.PortCandidates();

        // A port that heard nothing may still be the right one: the first
        // answer can simply arrive a moment later.
        silent.IntersectWith(candidates);
        // When every candidate is marked silent, the first candidate is tried again rather than
        // none. With no candidates at all the result is null.
        return candidates.FirstOrDefault(p => !silent.Contains(p))
            ?? candidates.FirstOrDefault();
    }

    /// <summary>
    /// True only when a candidate list exists and holds an unmarked port other than this one. A
    /// null port or no list gives false, so GoLiveAsync stays where it is.
    /// </summary>
    private bool AnotherWorthTrying(string? port, IReadOnlySet<string> silent) =>
        port is not null && _options.PortCandidates?.Invoke()
            .Any(p => !silent.Contains(p) &&
                      !string.Equals(p, port, StringComparison.OrdinalIgnoreCase)) is true;

    /// <summary>
    /// Opens a candidate on the listening monitor, listens for the first
    /// sign of the bus, and reports whether anything was heard on it.
    /// </summary>
    /// <remarks>
    /// No frame goes out: boards speak when spoken to, and this is the check
    /// that asking was premature rather than that there is nothing there.
    /// </remarks>
    private async Task<bool> ListenFirstAsync(string port, CancellationToken cancellationToken)
    {
        // await using closes the listening adaptor before GoLiveAsync opens the same port in
        // normal mode.
        await using var listen = _options.AdaptorFactory(CanBusMode.ListenOnly, port);
        await listen.OpenAsync(CanBusMode.ListenOnly, cancellationToken).ConfigureAwait(false);
        SetState(FleetSessionState.Listening, $"listening on {listen.Name}, saying nothing");

        var decoded = 0;
        var refused = 0;
        // With a ListenQuiet of 2 s and a TickInterval of 100 ms, the channel is drained about
        // twenty times.
        var until = _clock() + _options.ListenQuiet;
        while (_clock() < until && !cancellationToken.IsCancellationRequested)
        {
            while (listen.Frames.TryRead(out var frame))
            {
                if (Handle(frame) is NonConforming) refused++;
                else decoded++;
            }
            await Task.Delay(_options.TickInterval, cancellationToken).ConfigureAwait(false);
        }

        // With 3 refused and 2 decoded the hint is shown; a tie or zero refused never shows it.
        if (refused > decoded && refused > 0)
            SetState(FleetSessionState.Listening,
                "there is CAN traffic here but it does not decode as System 2 - is this a CBUS layout?");

        // Any frame, decodable or not, counts as hearing the bus, so a layout that is not System 2
        // still clears the silence marks.
        return decoded + refused > 0;
    }

    /// <summary>
    /// Opens the port live, probes, and stays there: frames are handled as
    /// they arrive, the layout is re-probed on the reprobe interval, and
    /// queued management frames are written, paced.
    /// </summary>
    /// <remarks>
    /// The first probe goes out the instant the port opens. A port that then
    /// stays silent is abandoned for the next candidate while one remains.
    /// </remarks>
    private async Task<LivePass> GoLiveAsync(string? port,
        Func<bool> anotherWorthTrying, CancellationToken cancellationToken)
    {
        var adaptor = _options.AdaptorFactory(CanBusMode.Normal, port);
        await using (adaptor)
        {
            await adaptor.OpenAsync(CanBusMode.Normal, cancellationToken).ConfigureAwait(false);
            // _live is set only once the open has succeeded, so SendManagementAsync refuses
            // batches until frames can be written. The finally clears it on every exit, exceptions
            // included.
            _live = adaptor;
            try
            {
                var host = new HostCanClient(adaptor, _clock);
                SetState(FleetSessionState.Probing, "asking the layout to introduce itself");
                await host.TryProbeAsync(cancellationToken).ConfigureAwait(false);
                SetState(FleetSessionState.Live, "live - boards appear as they answer");

                var lastReprobe = _clock();
                var listenedSince = _clock();
                var heard = false;
                var movedOn = false;

                // One pending wait is kept across laps and renewed only once it has completed. A
                // tick that wins the race therefore leaves the pending read in place for the next
                // lap.
                var wait = adaptor.Frames.WaitToReadAsync(cancellationToken).AsTask();
                while (!cancellationToken.IsCancellationRequested)
                {
                    // The tick lets probes and queued management writes proceed
                    // even when no bus traffic arrives.
                    var tick = Task.Delay(_options.TickInterval, cancellationToken);
                    if (await Task.WhenAny(wait, tick).ConfigureAwait(false) == wait)
                    {
                        // false means the channel was completed. The pass then returns normally
                        // and the lane picks a port again.
                        if (!await wait.ConfigureAwait(false)) break;   // the adaptor ended
                        while (adaptor.Frames.TryRead(out var frame))
                        {
                            heard = true;
                            Handle(frame);
                        }
                        wait = adaptor.Frames.WaitToReadAsync(cancellationToken).AsTask();
                    }

                    // A port that accepted the open but carries nothing is not a
                    // layout. Abandon it while another candidate remains, or wait
                    // it out on the last one.
                    if (!heard && _clock() - listenedSince >= _options.SilentPortGrace)
                    {
                        if (anotherWorthTrying())
                        {
                            SetState(FleetSessionState.Searching,
                                $"nothing heard on {adaptor.Name} - trying another adaptor");
                            movedOn = true;
                            break;
                        }
                        // Restarting the grace means anotherWorthTrying is asked again once per
                        // grace period, not on every tick.
                        listenedSince = _clock();
                    }

                    var now = _clock();
                    // lastReprobe starts at the first probe, so the second probe comes one full
                    // ReprobeInterval later.
                    if (now - lastReprobe >= _options.ReprobeInterval)
                    {
                        lastReprobe = now;
                        await host.TryProbeAsync(cancellationToken).ConfigureAwait(false);
                        // The census re-reads on the probe's own schedule rather
                        // than only when a board's say-so changes.
                        ArmEnrich(fullSweep: true);
                    }

                    // Anything queued is written by the laps of the loop, paced.
                    // The batches are already encoded: this layer never interprets
                    // a management payload.
                    while (_outbox.TryDequeue(out var batch))
                    {
                        // sent stays false when a write or delay throws, cancellation included, so
                        // the caller sees false while the exception still ends the pass. Done
                        // always completes through the finally.
                        var sent = false;
                        try
                        {
                            foreach (var item in batch.Frames)
                            {
                                await host.WriteAsync(item, cancellationToken).ConfigureAwait(false);
                                // The spacing also follows the last frame, so back-to-back batches
                                // stay paced too.
                                await Task.Delay(batch.Spacing, cancellationToken).ConfigureAwait(false);
                            }
                            sent = true;
                        }
                        finally { batch.Done.TrySetResult(sent); }
                    }
                }

                _live = null;
                // A cancelled pass throws rather than returning, so the lane's catch ends the lane
                // instead of marking the port silent.
                cancellationToken.ThrowIfCancellationRequested();
                return new LivePass(heard, movedOn);
            }
            finally { _live = null; }
        }
    }

    /// <summary>
    /// The broker census: boards sighted on the broker land on the fleet,
    /// retained ghosts go to the analyser, and every delivery is passed on.
    /// Runs until the session stops.
    /// </summary>
    private async Task MqttLaneAsync(CancellationToken cancellationToken)
    {
        // The null-forgiving operators rest on RunAsync adding this lane only when both are set.
        var census = new MqttCensus(new MqttCensusOptions
        {
            ConnectionFactory = _options.MqttConnectionFactory!,
            Settings = _options.BrokerSettings!,
            ConsoleName = _options.ConsoleName
                ?? throw new InvalidOperationException("the MQTT lane needs the console's unique name"),
            WhoInterval = _options.ReprobeInterval,
            RetryInterval = _options.MqttRetryInterval,
            Clock = _clock,
        });
        // Published before Start, so MqttState and MqttStatusLine read the census from here on;
        // before this they report NotConfigured.
        _census = census;
        census.StateChanged += (state, line) => MqttStateChanged?.Invoke(state, line);
        census.BoardSighted += sighting => Fleet.ApplyMqttAnnounce(
            sighting.Announce.Hostname, sighting.Announce.Ip, sighting.Announce.ProductId,
            sighting.Announce.FirmwareMajor, sighting.Announce.Location, sighting.At);

        // Retained records the census takes for ghosts are warned about, and
        // the warning is taken back the moment the census clears one.
        census.GhostSighted += sighting => Analysis.OnRetainedGhost(
            sighting.Announce.Hostname, sighting.At);
        census.GhostCleared += hostname => Analysis.ClearRetainedGhost(hostname);

        // Heard at the broker, whatever the console did about it. Entered
        // here, on the single boundary every seen-delivery crosses.
        census.TopicSeen += (delivery, at) =>
        {
            if (MqttTopics.VPortOf(delivery.Topic) is { } vPort)
                Analysis.OnMqttVPort(vPort, at);
            MqttTopicSeen?.Invoke(delivery, at);
        };
        census.Start();
        // The current state is reported once directly, not only through the census's own
        // StateChanged.
        MqttStateChanged?.Invoke(census.State, census.StatusLine);
        try
        {
            // The lane only waits here while the census works on its own. Stopping disposes the
            // census in the finally.
            await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await census.DisposeAsync().ConfigureAwait(false);
        }
    }

    private sealed record ManagementBatch(
        IReadOnlyList<CanFrame> Frames, TimeSpan Spacing, TaskCompletionSource<bool> Done);

    /// <summary>What one pass on a live port produced and how it ended.</summary>
    private readonly record struct LivePass(bool Heard, bool MovedOn);

    private async Task HousekeepingAsync(CancellationToken cancellationToken)
    {
        // Every job but custody first runs one interval after housekeeping starts. Custody starts
        // as null so that it runs on the first tick.
        var now = _clock();
        var lastSweep = now;
        var lastEnrichAttempt = now;
        var lastHealthPoll = now;
        var lastRegistrationSweep = now;
        TimeSpan? lastCustodySweep = null;
        var lastCollectionSweep = now;

        while (!cancellationToken.IsCancellationRequested)
        {
            now = _clock();
            // Sweep and broker-health observation run on every tick, not on an interval.
            Analysis.Sweep(now);
            ObserveBrokerHealth(now);

            // While the broker is connected, the fleet is re-enriched on the
            // probe's interval.
            if (_census?.State == MqttLaneState.Live &&
                now - lastSweep >= _options.ReprobeInterval)
            {
                lastSweep = now;
                ArmEnrich(fullSweep: true);
            }

            // The retry ladder - evaluated on its own clock, independent of the
            // full-sweep interval, so a slow enrichment completion can never
            // stall the recovery of boards that did not answer.
            if (_options.Api is not null && now - lastEnrichAttempt >= _options.EnrichRetryInterval)
            {
                lastEnrichAttempt = now;
                // The retry arms only when no pass is due or running and some board with an
                // address is not HTTP-reachable. It arms for now, not after EnrichDelay.
                lock (_enrichGate)
                    if (!_enrichDue && !_enriching &&
                        Fleet.Boards.Any(b => b.Ip is not null && !b.HttpReachable))
                    {
                        _enrichAt = now;
                        _enrichDue = true;
                    }
            }

            var runEnrich = false;
            // The due flag is taken and _enriching is set under one lock. Two ticks therefore
            // never start overlapping passes, and ArmEnrich may re-arm during a running pass
            // without starting a second one.
            lock (_enrichGate)
                if (_enrichDue && now >= _enrichAt && !_enriching && _options.Api is not null)
                {
                    _enrichDue = false;
                    _enriching = true;
                    runEnrich = true;
                }

            if (runEnrich)
                _ = Task.Run(() => EnrichAsync(cancellationToken), CancellationToken.None);

            // Board health is polled on its own interval, one GET per board
            // with an address.
            if (_options.Api is not null && !_healthPolling &&
                now - lastHealthPoll >= _options.HealthPollInterval)
            {
                // The interval is measured from the last pass that started; a skipped tick does
                // not move it.
                lastHealthPoll = now;
                _healthPolling = true;
                _ = Task.Run(() => PollHealthAsync(cancellationToken), CancellationToken.None);
            }

            // Registration runs on its own interval, off while a pass is running.
            if (_registrar is not null && !_registering &&
                now - lastRegistrationSweep >= _options.RegistrationInterval)
            {
                lastRegistrationSweep = now;
                _registering = true;
                _ = Task.Run(() => RegisterBoardsAsync(cancellationToken),
                    CancellationToken.None);
            }

            // The custodian: at once on the first tick, then on the reprobe
            // interval, and off while a pass is running.
            if (_custodian is not null && !_claiming &&
                (lastCustodySweep is null || now - lastCustodySweep >= _options.ReprobeInterval))
            {
                lastCustodySweep = now;
                _claiming = true;
                _ = Task.Run(() => ClaimCustodyAsync(cancellationToken), CancellationToken.None);
            }

            // The collection: on the collection scan interval, off while a
            // pass is running, as every other lane is.
            if (_collector is not null && !_collecting &&
                now - lastCollectionSweep >= _options.CollectionScanInterval)
            {
                lastCollectionSweep = now;
                _collecting = true;
                _ = Task.Run(() => CollectAsync(cancellationToken), CancellationToken.None);
            }

            try { await Task.Delay(_options.TickInterval, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private bool _enrichDue;
    private TimeSpan _enrichAt;
    private bool _enriching;
    private readonly Lock _enrichGate = new();

    private void ArmEnrich(bool fullSweep)
    {
        lock (_enrichGate)
        {
            // Each arm pushes the due time out to EnrichDelay from now, so a burst of discoveries
            // yields one pass after the last of them. With EnrichDelay 2 s and boards found at 0,
            // 1 and 1.5 s, the pass falls due at 3.5 s.
            _enrichAt = _clock() + _options.EnrichDelay;
            _enrichDue = true;
        }
    }

    /// <summary>
    /// Passes each board's broker health to the analyser. The name printed
    /// against an anomaly is the hostname where the board announced one,
    /// else its CAN ID, else its address.
    /// </summary>
    private void ObserveBrokerHealth(TimeSpan now)
    {
        foreach (var board in Fleet.Boards)
        {
            if (board.MqttConnected is null && board.MqttServer is null) continue;
            var label = board.Hostname ??
                (board.CanId != 0
                    ? $"board {board.CanId.ToString(CultureInfo.InvariantCulture)}"
                    : $"a board at {board.Ip ?? "?"}");
            Analysis.OnBrokerHealth(label, board.MqttConnected,
                board.MqttServer, board.MqttPort, now);
        }
    }

    private bool _healthPolling;

    /// <summary>
    /// One poll of <c>/api/can</c> for every known board that has an
    /// address. No answer reads as no news.
    /// </summary>
    private async Task PollHealthAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Taken as a list first, so boards that join during the awaits do not disturb the
            // enumeration.
            var polls = Fleet.Boards
                .Where(b => b.Ip is not null)
                .Select(b => (b.Key, Label: b.Hostname ?? ("board " + b.CanId), b.Ip!))
                .ToList();
            foreach (var (key, label, ip) in polls)
            {
                // Boards are polled one after another, and the flag is cleared whatever ends the
                // pass.
                var body = await _options.Api!.GetAsync(ip, "/api/can", cancellationToken)
                    .ConfigureAwait(false);
                if (body is not null)
                    Analysis.OnHealth(key, label, ReadBusOffCount(body), _clock());
            }
        }
        catch (OperationCanceledException) { }
        finally { _healthPolling = false; }
    }

    private bool _registering;

    /// <summary>
    /// One registration pass, run by the registrar.
    /// </summary>
    private async Task RegisterBoardsAsync(CancellationToken cancellationToken)
    {
        try { await _registrar!.SweepAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        finally { _registering = false; }
    }

    private bool _claiming;

    /// <summary>
    /// One custodian pass. Only a pass that claimed something or found a
    /// board unsupported is reported.
    /// </summary>
    private async Task ClaimCustodyAsync(CancellationToken cancellationToken)
    {
        try
        {
            var sweep = await _custodian!.SweepAsync(cancellationToken).ConfigureAwait(false);
            if (sweep.Claimed > 0 || sweep.Unsupported > 0) CustodyChanged?.Invoke(sweep);
        }
        catch (OperationCanceledException) { }
        finally { _claiming = false; }
    }

    private bool _collecting;

    /// <summary>
    /// One collection pass. Only a pass that covered any board is reported
    /// and delivered.
    /// </summary>
    private async Task CollectAsync(CancellationToken cancellationToken)
    {
        try
        {
            var pass = await _collector!.CollectAsync(cancellationToken).ConfigureAwait(false);
            // The early return still clears _collecting through the finally.
            if (pass.Boards.Count == 0) return;

            Collected?.Invoke(pass);
            if (_options.OnCollected is { } deliver)
                await deliver(pass, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        // A delivery that could not be completed is left to the next pass.
        catch (Exception ex) when (ex is IOException or System.Net.Http.HttpRequestException
            or JsonException) { }
        finally { _collecting = false; }
    }

    /// <summary>
    /// The "busOffCount" field off <c>/api/can</c>. A missing or non-numeric
    /// field, or a body that does not parse, means nothing - not zero.
    /// </summary>
    private static long? ReadBusOffCount(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("busOffCount", out var count) &&
                   count.ValueKind == JsonValueKind.Number
                ? count.GetInt64()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// One enrichment pass, run on the threadpool so it never holds up the
    /// housekeeping tick.
    /// </summary>
    private async Task EnrichAsync(CancellationToken cancellationToken)
    {
        try { await new FleetEnricher(Fleet, _options.Api!, _clock).EnrichAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        finally { _enriching = false; }
    }

    private S2Message Handle(TimestampedFrame frame)
    {
        var now = _clock();
        var message = S2Decoder.Decode(frame.Frame);
        // Only Announce frames touch the fleet. Every frame, NonConforming ones included, reaches
        // analysis and both events.
        if (message is Announce a) Fleet.ApplyAnnounce(frame.Frame.Id, a, now);
        Analysis.OnFrame(frame.Frame.Id, message, frame.Frame.Dlc, now);
        Traffic?.Invoke(frame.Frame.Id, message, now);
        FrameSeen?.Invoke(frame);
        // Returned so ListenFirstAsync can count conforming against non-conforming frames.
        return message;
    }

    /// <summary>
    /// A board the discovery added to the fleet, from either lane, re-arms
    /// one enrichment pass shortly afterwards, and the live status line is
    /// recomputed.
    /// </summary>
    private void OnFleetChanged(FleetChange change)
    {
        if (change.Kind == FleetChangeKind.Discovered)
        {
            ArmEnrich(fullSweep: false);
            // The count is reworded only while Live, so a board discovered over MQTT never
            // overwrites a Searching or Listening line.
            if (State == FleetSessionState.Live)
                SetState(FleetSessionState.Live, $"live - {Fleet.Boards.Count} board{(Fleet.Boards.Count == 1 ? "" : "s")}");
        }
    }

    private void SetState(FleetSessionState state, string line)
    {
        // Properties are set before the event, so handlers that read them see the new values.
        State = state;
        StatusLine = line;
        StateChanged?.Invoke(state, line);
    }
}
