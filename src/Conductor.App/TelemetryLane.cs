using System.Text.Json.Nodes;
using Conductor.Entitlement;
using Conductor.S2.Config;
using Conductor.S2.Depot;
using Conductor.S2.Fleet;

namespace Conductor.App;

/// <summary>
/// The console's telemetry lane. Each collection pass becomes this console's one report, which is spooled and drained
/// to the cloud when it is due. Each configuration backup that changed is relayed to the cloud copy when the consents
/// allow it.
/// </summary>
public sealed class TelemetryLane : System.IAsyncDisposable
{
    private readonly string _home;
    private readonly string _appVersion;
    private readonly string _consoleName;
    private readonly System.Func<ConsoleRegistration?> _registration;
    private readonly IBoardApi _api;
    private readonly AnalyticsClient _client;
    private readonly HttpAnalyticsTransport? _ownedTransport;
    private readonly CustodyBackupScheduler _backups;
    private readonly System.Func<DateTime> _clock;
    private readonly ConsoleCredentialStore _credentials;
    private CloudAccess? _access;
    private ConsoleCredential? _credential;
    private DateTime? _lastUploaded;
    private readonly Lock _gate = new();
    private readonly Dictionary<uint, DateTime> _lastCollectedByKey = new();

    public TelemetryLane(string home, string appVersion, string consoleName, System.Func<ConsoleRegistration?> registration, IBoardApi api, IAnalyticsTransport? transport = null, System.Func<DateTime>? clock = null)
    {
        _home = home;
        _appVersion = appVersion;
        _consoleName = consoleName;
        _registration = registration;
        _api = api;
        _clock = clock ?? (static () => DateTime.UtcNow);
        _credentials = new ConsoleCredentialStore(home, null);
        _credential = _credentials.Load();
        if (transport is null)
        {
            // The transport reads the endpoint and credential through these lambdas at each send,
            // so it picks up a later discovery, a fresh enrolment, or a credential cleared after
            // rejection without being rebuilt.
            _ownedTransport = new HttpAnalyticsTransport(() => _access, () => _credential, _clock);
            transport = _ownedTransport;
        }

        // The spool is capped at 2 × 1024 × 1024 = 2,097,152 bytes.
        _client = new AnalyticsClient(transport, new ReportSpool(home, 2L * 1024 * 1024), _clock);
        _backups = new CustodyBackupScheduler(home, null, 8);
    }

    /// <summary>The board addresses used to discover the cloud endpoint, supplied by the session.</summary>
    public System.Func<IEnumerable<string>> BoardAddresses { get; set; } = () => Array.Empty<string>();

    /// <summary>The count waiting in the spool.</summary>
    public int ReportsWaiting => _client.Waiting;

    /// <summary>When a drain last sent a report this run, for the UI's "reports waiting" strip; null if it never has.</summary>
    public DateTime? LastUploaded
    {
        // This is read under _gate, the same lock DrainAsync uses when it writes the value.
        get { lock (_gate) { return _lastUploaded; } }
    }

    /// <summary>
    /// When this console last collected from the board with this key, or <c>null</c> when it never has.
    /// </summary>
    public DateTime? LastCollected(uint key)
    {
        lock (_gate)
        {
            return _lastCollectedByKey.TryGetValue(key, out var at) ? at : (DateTime?)null;
        }
    }

    /// <summary>
    /// What this console is allowed to send just now. Read fresh rather than cached, so switching one off stops the
    /// next send rather than the next start.
    /// </summary>
    public Consents Consents => new Consents(_home).Load();

    /// <summary>What this console reports about its custody capabilities, given the consents and the registration.</summary>
    public CustodyCapability Capabilities() => TelemetryFlow.CapabilitiesFor(Consents, _registration());

    /// <summary>
    /// Turn one collection pass into this console's one report and deliver anything the uplink holds once it is due.
    /// Refused when reports are not allowed at all or this console is not signed in.
    /// </summary>
    public async Task OnCollectedAsync(FleetSession session, CollectionPass pass, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(pass);

        if (!Consents.ReportsAllowed)
        {
            return;
        }

        var registration = _registration();
        if (registration is null)
        {
            return;
        }

        var console = TelemetryFlow.ConsoleFor(new DeviceIdentity(_home).Resolve(_appVersion), _consoleName, registration);
        var boards = new List<JsonObject>(pass.Boards.Count);
        var now = _clock();
        foreach (var board in pass.Boards)
        {
            var record = session.Custody?.For(board.Key);
            boards.Add(TelemetryFlow.ToEnvelope(board, TelemetryFlow.MayAssociate(record, board.Identity.RegState)));
            // Every board in one pass gets the same timestamp. Nothing is recorded when reports
            // are refused or the console is not signed in, because those checks return first.
            lock (_gate) { _lastCollectedByKey[board.Key] = now; }
        }

        // Completeness is judged over the boards with a known address: those not reachable over HTTP and those whose
        // telemetry this console does not hold are counted apart.
        var adopted = session.Fleet.Boards.Where(b => b.Ip is not null).ToList();
        var awaitingConfigCheck = adopted.Count(b => !b.HttpReachable);
        // A session with no custody counts every adopted board as missing, because a null
        // comparison is not true.
        var telemetryMissing = adopted.Count(b => session.Custody?.HoldsTelemetry(b.Key) != true);
        var complete = ConsoleReportBuilder.IsComplete(session.CensusLive, pass.Boards.Count, awaitingConfigCheck, telemetryMissing);
        // The report is spooled before the due check, so it is kept even when no upload happens
        // now or the drain fails.
        _client.Spool(ConsoleReport.Build(console, boards, now, complete));

        if (_client.DueToUpload())
        {
            await DrainAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deliver anything the uplink holds and forget what the depot has confirmed, after making sure the cloud
    /// endpoint is known and this console is enrolled.
    /// </summary>
    public async Task<ReportDrain> DrainAsync(CancellationToken ct)
    {
        await EnsureAccessAsync(ct).ConfigureAwait(false);
        await EnsureEnrolledAsync(ct).ConfigureAwait(false);
        // Consents are read again here rather than taken from spool time, so a switch made while a
        // report waited in the spool still counts.
        var drain = await _client.DrainAsync(Consents.ReportsAllowed, ct, CurrentConsole()).ConfigureAwait(false);
        if (drain.Sent > 0)
        {
            // This is only set when at least one report actually went out. An empty or failed
            // drain leaves the previous value in place.
            lock (_gate) { _lastUploaded = _clock(); }
        }

        // The depot refused the standing credential, so it is dropped and the next drain enrols afresh.
        if (drain.CredentialRejected)
        {
            // Both the saved copy and the in-memory copy are cleared. This way the transport
            // lambda sees no credential, and the next EnsureEnrolledAsync enrols again.
            _credentials.Clear();
            _credential = null;
        }

        return drain;
    }

    private ReportingConsole? CurrentConsole()
    {
        try
        {
            return TelemetryFlow.ConsoleFor(new DeviceIdentity(_home).Resolve(_appVersion), _consoleName, _registration());
        }
        catch (IOException)
        {
            return null;
        }
    }

    private async Task EnsureEnrolledAsync(CancellationToken ct)
    {
        // A usable credential skips enrolment, and so does a missing registration. In both cases
        // the drain still goes ahead.
        if (_credential is { Usable: true })
        {
            return;
        }

        var registration = _registration();
        if (registration is null)
        {
            return;
        }

        // A failed enrolment leaves nothing held and is tried again on the next drain.
        try
        {
            var console = TelemetryFlow.ConsoleFor(new DeviceIdentity(_home).Resolve(_appVersion), _consoleName, registration);
            var credential = await _client.EnrolAsync(console, ct).ConfigureAwait(false);
            // A null credential saves nothing, so enrolment is tried again on the next drain.
            if (credential is not null)
            {
                _credential = credential;
                _credentials.Save(credential);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Back up the configuration of every board with a known address whose registration this console holds, and relay
    /// each backup that changed to the cloud copy when cloud backup is allowed.
    /// </summary>
    public async Task<CustodyCapture> BackUpAsync(FleetSession session, System.Func<BackupTarget, bool> isBusy, System.Func<string, CancellationToken, Task<IWsConfigSession>> connectWs, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Nothing is backed up until the operator has allowed backups and acknowledged the prompt.
        var consents = Consents;
        if (!consents.Backup || !consents.Acknowledged)
        {
            return CustodyCapture.None(CustodyCaptureReason.Absent);
        }

        var targets = session.Fleet.Boards
            .Where(b => b.Ip is not null && (session.Custody?.For(b.Key)?.HoldsRegistration ?? false))
            .Select(b => new BackupTarget
            {
                Ip = b.Ip,
                CanId = b.CanId != 0 ? b.CanId : null,
                Hostname = b.Hostname,
                Name = b.Hostname,
                Mac = b.Mac,
                FirmwareMajor = b.FirmwareMajor,
            })
            .ToList();
        if (targets.Count == 0)
        {
            return CustodyCapture.None(CustodyCaptureReason.NoTargets);
        }

        // With the default UTC clock, the cast gives an offset of +00:00.
        var capture = await _backups.RunAsync(_api, connectWs, targets, isBusy, (System.DateTimeOffset)_clock(), TextWriter.Null, ct).ConfigureAwait(false);
        // This uses the consents read at the start of this backup, not a fresh read. A backup that
        // captured nothing new never triggers discovery or a relay.
        if (!capture.Captured || capture.ChangedBoards.Count == 0 || !consents.CloudBackupAllowed)
        {
            return capture;
        }

        await RelayAsync(capture, ct).ConfigureAwait(false);
        return capture;
    }

    private async Task RelayAsync(CustodyCapture capture, CancellationToken ct)
    {
        await EnsureAccessAsync(ct).ConfigureAwait(false);
        var device = new DeviceIdentity(_home).Resolve(_appVersion);
        var console = TelemetryFlow.ConsoleFor(device, _consoleName, _registration());
        // All backups relayed in one pass share a single capture time.
        var capturedAt = _clock();
        foreach (var backup in capture.ChangedBoards)
        {
            // Cancellation is checked between boards, so backups already relayed stay relayed.
            ct.ThrowIfCancellationRequested();
            var mac = backup.Mac;
            // Backups without a MAC are not relayed.
            if (string.IsNullOrEmpty(mac))
            {
                continue;
            }

            var settings = TelemetryFlow.SettingsOf(backup.Export);
            if (settings is not null)
            {
                await _client.RelayBackupAsync(true, mac, settings, console, capturedAt, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Discover the cloud endpoint once; until it is known, nothing is sent.</summary>
    private async Task EnsureAccessAsync(CancellationToken ct)
    {
        // Once found, the endpoint is kept for the life of the lane. A cancelled discovery leaves
        // it unset, so the next call tries again. Other exceptions reach the caller.
        if (_access is not null)
        {
            return;
        }

        try
        {
            _access = await TelemetryFlow.DiscoverCloudAccessAsync(_api, BoardAddresses(), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        // Only a transport this lane built is disposed. One passed in by the caller is left to the
        // caller.
        _ownedTransport?.Dispose();
        return ValueTask.CompletedTask;
    }
}
