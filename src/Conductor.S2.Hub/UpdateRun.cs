using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using Conductor.S2.Depot;
using Conductor.S2.Fleet;

namespace Conductor.S2.Hub;

/// <summary>
/// The worker that tells every board to update and watches whether they did.
/// </summary>
/// <remarks>
/// Canary first, staggered after that: a bad image found on the first board stops the run before
/// the rest are touched.
/// </remarks>
public sealed class UpdateRun
{
    private readonly DepotStore _store;
    private readonly DepotHttpServer _server;
    private readonly IBoardApi _api;
    private readonly HubTrigger _trigger;
    private readonly UpdatePlan _plan;
    private readonly UpdateRunOptions _options;
    private readonly List<BoardMeter> _meters;
    /// <summary>
    /// Volatile so the run loop sees a stop set from another thread, such as the UI's.
    /// </summary>
    private volatile bool _stopRequested;

    /// <param name="store">The verified depot - expected sizes are read from its own manifest.</param>
    /// <param name="server">The update server the boards fetch from.</param>
    /// <param name="api">The board client.</param>
    public UpdateRun(DepotStore store, DepotHttpServer server, IBoardApi api, UpdatePlan plan, UpdateRunOptions options)
    {
        _store = store;
        _server = server;
        _api = api;
        _trigger = new HubTrigger(api);
        _plan = plan;
        _options = options;
        // Targets must hold at least one entry, because the first meter becomes the canary read as
        // _meters[0].
        _meters = plan.Targets.Select(t => new BoardMeter(t)).ToList();
    }

    /// <summary>The meters, in the order the run works through them - the same order the hub shows
    /// them in, so no index mapping is needed.</summary>
    public IReadOnlyList<BoardMeter> Meters => _meters;

    /// <summary>Where the run is now.</summary>
    public RunState State { get; private set; } = RunState.Idle;

    /// <summary>
    /// Raised whenever something the hub should look at has changed - a meter moved, or the run's own
    /// state did. May fire on a worker thread, so the subscriber is expected to marshal back to the
    /// UI thread before touching any control.
    /// </summary>
    public event Action? Changed;

    /// <summary>Stops after the board in hand - Stop does not take a board out mid-download.</summary>
    public void RequestStop() => _stopRequested = true;

    /// <summary>
    /// Tells every board to update, watches it happen, and ends with every meter in a definite phase.
    /// </summary>
    /// <param name="hostIp">The address the boards reach this server at.</param>
    public async Task RunAsync(string hostIp, CancellationToken ct)
    {
        // The freeze check runs first so it outranks the session refusal, and both are read at run
        // time rather than at build time - a session can start while the owner is reading the
        // confirm prompt.
        if (_options.Frozen?.Invoke() ?? false)
        {
            State = RunState.Refused;
            FailAll(BoardPhase.Skipped, "The exhibition freeze is on - updates are refused until it is lifted.");
            Notify();
            return;
        }
        if (_options.SessionActive?.Invoke() ?? false)
        {
            State = RunState.Refused;
            FailAll(BoardPhase.Skipped, "Trains are running - stop the session before updating boards.");
            Notify();
            return;
        }
        long expected;
        try
        {
            var entries = _store.Entries(_plan.Folder);
            // A board counts as fully served once its served bytes reach this sum. For example,
            // firmware 1,200,000 plus spiffs 800,000 gives 2,000,000. A missing name in the
            // manifest surfaces as KeyNotFoundException, which is caught below.
            expected = entries[_plan.Firmware].Length + entries[_plan.Spiffs].Length;
            // The board-fetch route opens the same files at fetch time; checking them here first
            // lets the refusal be seen before the owner stakes a whole fleet on it.
            _store.OpenVerified(_plan.Folder, _plan.Firmware);
            _store.OpenVerified(_plan.Folder, _plan.Spiffs);
        }
        catch (KeyNotFoundException)
        {
            State = RunState.FailedPreflight;
            FailAll(BoardPhase.Skipped, $"The depot does not hold every file for V{_plan.Tag} - download it first.");
            Notify();
            return;
        }
        catch (FileNotFoundException)
        {
            State = RunState.FailedPreflight;
            FailAll(BoardPhase.Skipped, $"The depot does not hold every file for V{_plan.Tag} - download it first.");
            Notify();
            return;
        }
        catch (InvalidDataException)
        {
            State = RunState.FailedPreflight;
            FailAll(BoardPhase.Skipped, $"A file for V{_plan.Tag} failed its integrity check and was quarantined - download it again.");
            Notify();
            return;
        }

        // The server's own pre-flight: the same HEAD the boards will make, against this process's
        // own listener - a proof the listener is up and reading the depot, not that the radio will
        // deliver bytes. A board that cannot fetch from here cannot install either way.
        if (!await SelfProbeAsync(ct).ConfigureAwait(false))
        {
            State = RunState.FailedPreflight;
            FailAll(BoardPhase.Skipped, "The update server did not answer its own pre-flight check.");
            Notify();
            return;
        }

        // Set only after every pre-flight check passes. If both files are zero bytes, the watch's
        // ExpectedBytes > 0 tests never hold, so fullServe is never true.
        foreach (var meter in _meters) meter.ExpectedBytes = expected;

        // A pre-update backup, once per run, before the first board is touched. A failed backup
        // blocks the run rather than being ignored.
        if (_options.Backup is not null && !await _options.Backup(ct).ConfigureAwait(false))
        {
            State = RunState.FailedPreflight;
            FailAll(BoardPhase.Skipped, "The pre-update backup did not complete - nothing was updated.");
            Notify();
            return;
        }

        // Set only after the backup, so a refused or failed run never shows Running.
        State = RunState.Running;
        Notify();

        var canary = _meters[0];
        await RunBoardAsync(canary, hostIp, ct).ConfigureAwait(false);
        // Failed and RolledBack both end the run here. The state is still Complete, not Stopped,
        // because the canary was checked.
        if (canary.Phase != BoardPhase.Done)
        {
            foreach (var skipped in _meters.Skip(1))
            {
                skipped.Phase = BoardPhase.Skipped;
                skipped.Sentence = $"Skipped - the first board did not come back at V{_plan.Tag}.";
            }
            State = RunState.Complete;
            Notify();
            return;
        }

        // The rest, staggered: in parallel mode the next board starts after StartInterval; otherwise
        // after the previous board has finished or NextBoardAfter has passed, whichever comes first.
        var started = new List<Task>();
        var stoppedEarly = false;
        foreach (var meter in _meters.Skip(1))
        {
            // Checked only before each later board starts, never during one. A freeze that starts
            // mid-run ends it as Stopped, not Refused.
            if (_stopRequested || (_options.Frozen?.Invoke() ?? false) || ct.IsCancellationRequested)
            {
                stoppedEarly = true;
                break;
            }
            if (started.Count >= 1)
            {
                // Only the most recently started board is waited on. In serial mode, an earlier
                // board that outlasted NextBoardAfter can still be running alongside it.
                var inFlight = started[^1];
                // In parallel mode both arms are the same StartInterval delay. In serial mode the
                // next board starts at whichever comes first: the previous board finishing or
                // NextBoardAfter passing. With NextBoardAfter at 10 minutes and a board done in 3,
                // the next starts at 3. These delays ignore ct, so a cancellation is only noticed
                // at the next check above.
                await Task.WhenAny(_options.Parallel ? Task.Delay(_options.StartInterval) : inFlight,
                    Task.Delay(_options.Parallel ? _options.StartInterval : _options.NextBoardAfter)).ConfigureAwait(false);
            }
            started.Add(RunBoardAsync(meter, hostIp, ct));
        }
        // Boards already started are still awaited after a stop, each until its own watch ends.
        await Task.WhenAll(started).ConfigureAwait(false);

        if (stoppedEarly)
        {
            // Only boards that never started become Skipped; started boards keep whatever phase
            // their watch gave them.
            foreach (var unstarted in _meters.Where(m => m.Phase == BoardPhase.Waiting))
            {
                unstarted.Phase = BoardPhase.Skipped;
                unstarted.Sentence = "Skipped - the run was stopped.";
            }
            State = RunState.Stopped;
            Notify();
            return;
        }

        // Complete means every board was checked, not that every board succeeded.
        State = _stopRequested ? RunState.Stopped : RunState.Complete;
        Notify();
    }

    /// <summary>
    /// HEAD against this process's own listener - the same request a board makes, over loopback.
    /// Catches the listener that will not even stay bound, which is what would fail the first board
    /// with nothing actionable said.
    /// </summary>
    private async Task<bool> SelfProbeAsync(CancellationToken ct)
    {
        // Only the firmware file is probed here; both files were already opened through
        // OpenVerified above.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        using var request = new HttpRequestMessage(HttpMethod.Head,
            $"http://127.0.0.1:{_server.Port}/b/0/{_plan.Folder}/{_plan.Firmware}");
        try
        {
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            // Only 200 passes; any other status fails the pre-flight.
            return response.StatusCode == System.Net.HttpStatusCode.OK;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            // HttpClient's own timeout reports itself as a cancellation - the same answer a
            // refused connection gets, which is what it is.
            return false;
        }
    }

    private async Task RunBoardAsync(BoardMeter meter, string hostIp, CancellationToken ct)
    {
        var target = meter.Target;
        // The source carries the board's WireId, matching the key the watch reads served bytes
        // under.
        var source = SourceOverride.Format(hostIp, _server.Port, target.WireId);
        // Read the board's current version before it is told, so a board already at the target is
        // not taken as done on its first status read.
        var startedAtTarget = await AlreadyAtTargetAsync(target, ct).ConfigureAwait(false);

        var outcome = await _trigger.TriggerAsync(target, _plan.Version, _plan.Firmware, _plan.Spiffs, source, ct)
            .ConfigureAwait(false);
        switch (outcome)
        {
            case TriggerOutcome.Accepted:
                meter.Phase = BoardPhase.Told;
                break;
            case TriggerOutcome.Busy:
                meter.Phase = BoardPhase.Failed;
                meter.Sentence = "The board is already installing an update - let it finish, then try again.";
                Notify();
                return;
            case TriggerOutcome.Refused:
                meter.Phase = BoardPhase.Failed;
                meter.Sentence = "The board refused the update request - it may need one more update the old way first.";
                Notify();
                return;
            case TriggerOutcome.InvalidSource:
                meter.Phase = BoardPhase.Failed;
                meter.Sentence = "The update server address failed its own check - nothing was sent.";
                Notify();
                return;
            // Covers Unreachable and any outcome not named above.
            default:
                meter.Phase = BoardPhase.Failed;
                meter.Sentence = "The board did not answer - check it has power and WiFi, or use the programming lead.";
                Notify();
                return;
        }
        // The accepted path notifies here; every failure path above has already notified before
        // returning.
        Notify();

        await WatchBoardAsync(meter, startedAtTarget, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// True when the board's reported version already equals the plan's version (and its beta build,
    /// when the plan names one) - the case <c>WatchBoardAsync</c> must not read as "done" on its
    /// first status read.
    /// </summary>
    private async Task<bool> AlreadyAtTargetAsync(HubTarget target, CancellationToken ct)
    {
        var json = await _api.GetAsync(target.Ip, "/api/status", ct).ConfigureAwait(false);
        // A board that gives no status counts as not at target, so its first matching read later
        // counts as done. With no BetaBuild in the plan, the beta number is not compared.
        return json is not null
            && TryReadVersion(json, out var v, out var b)
            && v == _plan.Version
            && (_plan.BetaBuild is not { } expectedBeta || b == expectedBeta);
    }

    /// <summary>
    /// Watches one board until it is done or has clearly failed. A board counts as done on a
    /// status blob that reports the target version (and beta, when the plan names one); a board that
    /// already reported that version before it was told counts only after a full serve or an
    /// observed disappearance.
    /// </summary>
    /// <param name="startedAtTarget">Read once before the update request was sent - keeps a board
    /// already at the target from being reported as installed on its first status read.</param>
    private async Task WatchBoardAsync(BoardMeter meter, bool startedAtTarget, CancellationToken ct)
    {
        var target = meter.Target;
        // One clock for the whole watch.
        var deadline = Stopwatch.StartNew();
        // Two sights of a version other than the target, after a full serve and a spell of silence,
        // mean the board rebooted into its old image.
        var oldVersionSeenAfterServe = 0;
        // Sticky: once set, it is never cleared for the rest of the watch.
        bool wentAwayAfterServe = false;
        while (deadline.Elapsed < _options.BoardTimeout)
        {
            if (ct.IsCancellationRequested)
            {
                meter.Phase = BoardPhase.Failed;
                meter.Sentence = "The run was cancelled while this board was still updating.";
                Notify();
                return;
            }

            var served = _server.ServedBytes(target.WireId);
            // The phase moves only when the served count changes. Told becomes Fetching on the
            // first bytes, and Rebooting once the count reaches the expected total.
            if (served != meter.ServedBytes)
            {
                meter.ServedBytes = served;
                if (meter.Phase == BoardPhase.Told)
                    meter.Phase = BoardPhase.Fetching;
                if (served >= meter.ExpectedBytes && meter.ExpectedBytes > 0)
                    meter.Phase = BoardPhase.Rebooting;
                Notify();
            }

            // Served bytes can pass the expected total if a board fetches again, so this is a >=
            // test, not an equality.
            var fullServe = meter.ExpectedBytes > 0 && served >= meter.ExpectedBytes;
            var json = await _api.GetAsync(target.Ip, "/api/status", ct).ConfigureAwait(false);
            if (json is null)
            {
                if (served > 0) // only meaningful once it has actually been asked for something
                {
                    // This is set on any silence once some bytes were served, not only after a
                    // full serve.
                    wentAwayAfterServe = true;
                    if (meter.Phase is BoardPhase.Told or BoardPhase.Fetching)
                    {
                        // The reboot into the new version has gone quiet - that is the expected case,
                        // not a failure; the next reachable status decides which.
                        meter.Phase = BoardPhase.Rebooting;
                        Notify();
                    }
                }
                // No give-up branch for a board that went quiet - it is watched to the deadline,
                // not guessed at.
            }
            else if (TryReadVersion(json, out var version, out var betaBuild))
            {
                var matchesTarget = version == _plan.Version
                    && (_plan.BetaBuild is not { } expectedBeta || betaBuild == expectedBeta);
                // A board that was not at target before being told is done on its first matching
                // read. One that already was needs a full serve or a silence after serving.
                if (matchesTarget && (!startedAtTarget || fullServe || wentAwayAfterServe))
                {
                    meter.Phase = BoardPhase.Done;
                    meter.Sentence = null;
                    Notify();
                    return;
                }
                // Only blaming a rollback once the server did its full part and the board went quiet
                // afterwards - a board that reports the wrong number before any update was ever
                // requested, or mid-transfer, is not a rollback.
                if (fullServe && wentAwayAfterServe && ++oldVersionSeenAfterServe >= 2)
                {
                    meter.Phase = BoardPhase.RolledBack;
                    // The invariant culture keeps the number free of locale formatting; a null
                    // FirmwareMajor falls back to the words.
                    meter.Sentence = $"The board put V{target.FirmwareMajor?.ToString(CultureInfo.InvariantCulture) ?? "the old version"}" +
                        $" back after installing - it did not pass its own checks at V{_plan.Tag}.";
                    Notify();
                    return;
                }
            }

            try
            {
                // Task.Delay with ct throws on cancellation, which ends the watch with the same
                // sentence as the check at the top of the loop.
                await Task.Delay(_options.PollInterval, ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                meter.Phase = BoardPhase.Failed;
                meter.Sentence = "The run was cancelled while this board was still updating.";
                Notify();
                return;
            }
        }

        // Deadline reached while never settling on DONE - one last read before calling it a dead end.
        var last = await _api.GetAsync(target.Ip, "/api/status", ct).ConfigureAwait(false);
        if (last is not null && TryReadVersion(last, out var v, out var b) && v == _plan.Version &&
            (_plan.BetaBuild is not { } exp || b == exp))
        {
            meter.Phase = BoardPhase.Done;
            meter.Sentence = null;
            Notify();
            return;
        }

        meter.Phase = BoardPhase.Failed;
        // The sentence depends on whether any byte was ever served to this board.
        meter.Sentence = meter.ServedBytes > 0
            ? $"The board downloaded V{_plan.Tag} but is not answering at it - use the programming lead if it stays dark."
            : "The board accepted the update but never fetched it - check its WiFi, or use the programming lead.";
        Notify();
    }

    /// <summary>
    /// The board's reported own version out of its status blob - <c>swVersion</c> and the optional
    /// <c>betaBuild</c>, both plain integers.
    /// </summary>
    private static bool TryReadVersion(string statusJson, out int version, out int betaBuild)
    {
        // Zeroed first so callers see 0 in both values whenever this returns false.
        version = 0;
        betaBuild = 0;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(statusJson);
            // swVersion must be a whole number that fits Int32; anything else means no version was
            // read.
            if (!doc.RootElement.TryGetProperty("swVersion", out var versionElement) || !versionElement.TryGetInt32(out version))
                return false;
            // betaBuild is optional - a build that does not report it leaves it at 0.
            if (doc.RootElement.TryGetProperty("betaBuild", out var betaElement))
                betaElement.TryGetInt32(out betaBuild);
            return true;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// <summary>Every meter gets the same outcome - used when the whole run is refused before any
    /// board is touched (freeze on, session running, pre-flight failed).</summary>
    private void FailAll(BoardPhase phase, string sentence)
    {
        // This overwrites every meter's phase and sentence, so it belongs only before any board
        // has been touched.
        foreach (var meter in _meters)
        {
            meter.Phase = phase;
            meter.Sentence = sentence;
        }
    }

    /// <summary>
    /// Handlers run inline on the calling thread, so a slow subscriber delays the watch loop.
    /// </summary>
    private void Notify() => Changed?.Invoke();
}

/// <summary>Where an update run is, as a whole - as opposed to each board's own <see cref="BoardPhase"/>.</summary>
public enum RunState
{
    /// <summary>No run has been started yet.</summary>
    Idle,
    /// <summary>Nothing was sent - a freeze or an open session stopped it before any board was
    /// touched, and the summary says which.</summary>
    Refused,
    /// <summary>The pre-flight (depot verification, the server's own self-probe, or the
    /// pre-update backup) failed before any board was touched.</summary>
    FailedPreflight,
    /// <summary>Working through the targets.</summary>
    Running,
    /// <summary>Stop was pressed - the board in hand finished, the rest were not started.</summary>
    Stopped,
    /// <summary>Every target was checked to a terminal phase.</summary>
    Complete,
}

/// <summary>Where one board is in an update run.</summary>
public enum BoardPhase
{
    /// <summary>Not started yet.</summary>
    Waiting,
    /// <summary>The board accepted the update request.</summary>
    Told,
    /// <summary>The board is fetching its files from the update server.</summary>
    Fetching,
    /// <summary>The files were served or the board went quiet - waiting for it to come back.</summary>
    Rebooting,
    /// <summary>The board reports the target version.</summary>
    Done,
    /// <summary>The board did not complete the update.</summary>
    Failed,
    /// <summary>The board went back to its old version after installing.</summary>
    RolledBack,
    /// <summary>The board was not touched.</summary>
    Skipped,
}
