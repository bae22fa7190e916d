using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Conductor.S2.Depot;

/// <summary>The outcome of one pass over the spool.</summary>
/// <param name="Ok">Whether the spool was emptied as far as it got.</param>
/// <param name="Sent">Reports removed from the spool this pass.</param>
/// <param name="Waiting">Reports still on disk afterwards.</param>
/// <param name="Message">What to show the operator.</param>
public sealed record ReportDrain(
    bool Ok,
    int Sent,
    int Waiting,
    string Message)
{
    /// <summary>Whether the problem is this PC's own identity.</summary>
    public bool CredentialRejected { get; init; }
}

/// <summary>Whether one board's settings history was kept, and why not if it was not.</summary>
/// <param name="Ok">Whether the service has the copy (or already had an identical one).</param>
/// <param name="Unchanged">Whether the board's settings had not changed since the last copy.</param>
/// <param name="Message">What to show the operator.</param>
public sealed record BackupRelay(bool Ok, bool Unchanged, string Message);

/// <summary>
/// The reporting console's conversation with the licensing service:
/// <list type="bullet">
///   <item><description><c>POST console-enrol</c> - requests this PC's identity and reads back the
///   signing secret.</description></item>
///   <item><description><c>POST console-report</c> - the route the queued health reports drain
///   to.</description></item>
///   <item><description><c>POST backup</c> - one board's whole settings history.</description></item>
/// </list>
/// </summary>
public sealed class AnalyticsClient
{
    /// <summary>The relative path reports are sent to.</summary>
    public const string ConsoleReportPath = "console-report";

    /// <summary>The relative path board settings copies are sent to.</summary>
    public const string BackupPath = "backup";

    /// <summary>The relative path this PC's identity is requested from.</summary>
    public const string EnrolPath = "console-enrol";

    /// <summary>The schema enrolment requests are sent in.</summary>
    public const string EnrolSchema = "s2.console-enrol.v1";

    /// <summary>The floor between two uploads, in case a caller schedules badly.</summary>
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(60);

    private readonly IAnalyticsTransport _transport;
    private readonly ReportSpool _spool;
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Guards only _lastUpload. Spool calls are made outside it.
    /// </summary>
    private readonly Lock _gate = new();
    private DateTime _lastUpload = DateTime.MinValue;

    /// <summary>Binds the client to a transport and a spool.</summary>
    public AnalyticsClient(IAnalyticsTransport transport, ReportSpool spool, Func<DateTime>? clock = null)
    {
        _transport = transport;
        _spool = spool;
        // The same clock drives the upload floor and the timestamps written into report and backup
        // bodies.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>Creates the live client, spooling under <paramref name="homeDirectory"/>.</summary>
    public static AnalyticsClient ForHome(IAnalyticsTransport transport, string homeDirectory)
        => new(transport, new ReportSpool(homeDirectory, 2097152L));

    /// <summary>How many reports are waiting to be sent.</summary>
    public int Waiting => _spool.Count();

    /// <summary>Spools one report - always local, independent of whether anything is sent.</summary>
    public void Spool(ConsoleReport report) => _spool.Add(report);

    /// <summary>Drops everything waiting, on the operator's say-so.</summary>
    public void Discard() => _spool.Clear();

    /// <summary>Whether enough time has passed since the last upload.</summary>
    public bool DueToUpload()
    {
        using (_gate.EnterScope())
        {
            // _lastUpload starts at MinValue, so the first call is always due. If the clock steps
            // backwards, the difference goes negative and nothing is due until it catches up.
            return _clock() - _lastUpload >= MinimumInterval;
        }
    }

    /// <summary>
    /// Sends every spooled report, oldest first, and removes the ones the service accepted or
    /// refused for good. Stops at the first other failure - the rest will go next time.
    /// </summary>
    /// <param name="consentToSend">The install's one "send" switch.</param>
    /// <param name="ct">Ends the pass.</param>
    /// <param name="sender">This console's details, passed to each report's body; may be absent.</param>
    public async Task<ReportDrain> DrainAsync(
        bool consentToSend,
        CancellationToken ct,
        ReportingConsole? sender = null)
    {
        if (!consentToSend)
        {
            // Still Ok, since declining to send is not a failure. The spool is left as it is.
            return new ReportDrain(true, 0, _spool.Count(), "Board health reports are switched off on this PC - nothing was sent.");
        }

        var waiting = _spool.Read();
        if (waiting.Count == 0)
        {
            return new ReportDrain(true, 0, 0, "No board health reports waiting.");
        }

        var sent = 0;
        var touched = false;
        AnalyticsResponse last = default;
        foreach (var report in waiting)
        {
            // A cancel here throws before DropOldest and the timestamp update. Reports the service
            // already accepted this pass stay spooled and go again on the next pass.
            ct.ThrowIfCancellationRequested();
            touched = true;
            // The body is built per attempt with the current clock, so a report retried later
            // carries the time of that attempt.
            last = await _transport.PostJsonAsync(ConsoleReportPath, report.BodyFor(_clock(), sender), ct).ConfigureAwait(false);
            if (last.Ok)
            {
                sent++;
                continue;
            }

            // A refusal that can never be fixed by retrying the same report is dropped rather than
            // wedging the queue behind it forever - every other failure is kept and tried again
            // next time, in order.
            if (last.Status is >= 400 and < 500 && last.Status is not 401 and not 403)
            {
                // Counted with the sent ones so that DropOldest removes it too. 401 and 403 are
                // kept because they concern this PC's key rather than the report, so they may
                // succeed once the key is sorted out.
                sent++;
                continue;
            }

            break;
        }

        if (sent > 0)
        {
            // This removes the first `sent` reports, which is right only because accepted and
            // permanently refused reports always form an unbroken run from the front of `waiting`.
            // The loop stops at the first other failure, so nothing after it is counted.
            _spool.DropOldest(sent);
        }

        // Any attempted post stamps the time, failed ones too, so DueToUpload also spaces out
        // retries. Passes that sent nothing, because consent was off or the spool was empty, leave
        // the floor untouched.
        if (touched)
        {
            using (_gate.EnterScope())
            {
                _lastUpload = _clock();
            }
        }

        var left = _spool.Count();
        if (left == 0)
        {
            return new ReportDrain(true, sent, 0, string.Create(CultureInfo.InvariantCulture, $"Sent {sent} board health report(s)."));
        }

        // Order matters: -1 and the transport's own flags are checked before the bare 401/403
        // status. That way a revoked or rejected credential gets its specific message.
        var message = last.Status switch
        {
            -1 => "No board has told this PC where to send reports yet - they are kept until one does.",
            _ when last.Unreachable => "Offline - board health reports will be sent when the connection returns.",
            _ when last.Revoked => "This PC is no longer permitted to send board health reports - reports are kept.",
            _ when last.CredentialRejected => "This PC needs to register with the service again - reports are kept until it has.",
            401 or 403 => "The service did not accept this PC's key - reports are kept.",
            _ => "The service did not accept the board health reports this time - they are kept.",
        };
        return new ReportDrain(false, sent, left, message) { CredentialRejected = last.CredentialRejected };
    }

    /// <summary>
    /// Requests this PC's identity from the service and reads back the secret it answers with.
    /// Returns <c>null</c> when the customer's name or e-mail is missing, when the service refuses,
    /// or when it returns something this console cannot read.
    /// </summary>
    public async Task<ConsoleCredential?> EnrolAsync(ReportingConsole console, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(console);
        // Nothing is sent without both customer fields, and the caller sees the same null as for a
        // refusal.
        if (string.IsNullOrWhiteSpace(console.CustomerName) || string.IsNullOrWhiteSpace(console.CustomerEmail))
        {
            return null;
        }

        var body = new JsonObject
        {
            ["schema"] = EnrolSchema,
            ["console"] = new JsonObject
            {
                ["installId"] = console.InstallId,
                ["fingerprint"] = console.Fingerprint,
                ["appVersion"] = console.AppVersion,
                ["consoleName"] = console.ConsoleName,
                ["customer"] = new JsonObject
                {
                    ["name"] = console.CustomerName,
                    ["email"] = console.CustomerEmail,
                },
            },
        };

        var response = await _transport.PostJsonAsync(EnrolPath, body.ToJsonString(), ct).ConfigureAwait(false);
        if (!response.Ok)
        {
            return null;
        }

        return ReadCredential(response.Body);
    }

    /// <summary>
    /// Reads an enrolment answer - tolerant in the same way <see cref="ReadUnchanged"/> is: a body
    /// this console cannot read becomes "no credential this time", not an exception, and a
    /// credential with nothing in it is treated as unusable rather than returned as though real.
    /// </summary>
    internal static ConsoleCredential? ReadCredential(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // An array or bare value at the root is treated like an unreadable body.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var credentialId = root.TryGetProperty("credentialId", out var idNode) && idNode.ValueKind == JsonValueKind.String
                ? idNode.GetString()
                : null;
            var secret = root.TryGetProperty("secret", out var secretNode) && secretNode.ValueKind == JsonValueKind.String
                ? secretNode.GetString()
                : null;
            var issuedAt = root.TryGetProperty("issuedAt", out var issuedNode) && issuedNode.ValueKind == JsonValueKind.String
                ? issuedNode.GetString()
                : null;

            // Missing or non-string fields become empty strings, so Usable alone decides whether
            // the answer counts. An answer lacking its secret, for example, comes back as null.
            var credential = new ConsoleCredential(credentialId ?? string.Empty, secret ?? string.Empty, issuedAt ?? string.Empty);
            return credential.Usable ? credential : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends one board's whole settings history to the service, if the operator has said the
    /// console may. A board with no identifier is skipped rather than sent as something
    /// half-formed.
    /// </summary>
    public async Task<BackupRelay> RelayBackupAsync(
        bool consentToSend,
        string mac,
        JsonNode settings,
        ReportingConsole console,
        DateTime capturedAtUtc,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(console);

        if (!consentToSend)
        {
            return new BackupRelay(false, false, "The cloud copy of backups is switched off on this PC - nothing was sent.");
        }

        if (string.IsNullOrWhiteSpace(mac))
        {
            return new BackupRelay(false, false, "That capture has no board identifier, so it was not sent.");
        }

        var body = new JsonObject
        {
            ["mac"] = mac.Trim().ToUpperInvariant(),
            ["settings"] = settings.DeepClone(),
            ["trigger"] = "custody",
            ["console"] = new JsonObject
            {
                ["installId"] = console.InstallId,
                ["appVersion"] = console.AppVersion,
                ["collectedAt"] = ConsoleReport.Iso(capturedAtUtc),
                ["uploadedAt"] = ConsoleReport.Iso(_clock()),
            },
        };

        // A failure here is reported but nothing is kept for retry, unlike the report spool.
        var response = await _transport.PostJsonAsync(BackupPath, body.ToJsonString(), ct).ConfigureAwait(false);
        if (!response.Ok)
        {
            var message = response.Status switch
            {
                -1 => "No board has told this PC where to send a backup copy yet.",
                _ when response.Unreachable => "Offline - the cloud copy of that backup was not made this time.",
                _ => "The service did not accept the cloud copy of that backup this time.",
            };
            return new BackupRelay(false, false, message);
        }

        // Ok with an unreadable body is still a success. It is just not reported as unchanged.
        var unchanged = ReadUnchanged(response.Body);
        return new BackupRelay(
            true,
            unchanged,
            unchanged ? "That board's settings have not changed, so no new cloud copy was needed." : "A cloud copy of that board's settings was kept.");
    }

    /// <summary>
    /// Reads <c>unchanged</c> out of the backup answer - a body this console cannot read becomes
    /// "no", not an exception.
    /// </summary>
    private static bool ReadUnchanged(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("unchanged", out var node)
                   && node.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
