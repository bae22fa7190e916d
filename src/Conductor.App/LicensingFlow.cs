using System.Net.Http;
using Conductor.Entitlement;
using Conductor.S2.Depot;

namespace Conductor.App;

/// <summary>The headless CLI entry points for registering a purchased equipment licence.</summary>
public static class LicensingFlow
{
    /// <summary>
    /// Only the part before the first dot is read: "0.9.1" gives true and "1.0" gives false. A
    /// major part that is not a number, including an empty version, also gives false.
    /// </summary>
    public static bool IsBetaProgramme(string appVersion)
    {
        // The programme is betas, and "0." is what this build always carries
        // (Directory.Build.props). It exists to say plainly that the software
        // may not work yet, which is true of every build until 1.0 ships.
        var major = appVersion.Split('.')[0];
        return int.TryParse(major, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var m)
               && m == 0;
    }

    /// <summary>
    /// Blocks on the async call, since the CLI entry points are synchronous. The exit code is 0
    /// only when registration succeeded.
    /// </summary>
    public static int Register(string email, string appVersion, TextWriter console)
    {
        using var transport = new HttpLicensingTransport();
        var home = ConductorHome.Resolve();
        var client = LicensingClient.ForHome(transport, home, appVersion);
        var result = client.RegisterAsync(email, CancellationToken.None).GetAwaiter().GetResult();
        console.WriteLine(result.Message);
        return result.Ok ? 0 : 1;
    }

    public static int Verify(string email, string code, string appVersion, TextWriter console)
    {
        using var transport = new HttpLicensingTransport();
        var home = ConductorHome.Resolve();
        var client = LicensingClient.ForHome(transport, home, appVersion);
        var result = client.VerifyAsync(email, code, CancellationToken.None).GetAwaiter().GetResult();
        console.WriteLine(result.Message);
        // Only Rejected and Offline fail the command; every other outcome exits 0.
        return result.Outcome is KeyRefreshOutcome.Rejected or KeyRefreshOutcome.Offline ? 1 : 0;
    }

    public static int Refresh(string appVersion, TextWriter console)
    {
        using var transport = new HttpLicensingTransport();
        var home = ConductorHome.Resolve();
        var client = LicensingClient.ForHome(transport, home, appVersion);
        var result = client.RefreshKeyAsync(CancellationToken.None).GetAwaiter().GetResult();
        console.WriteLine(result.Message);
        // Always exits 0, whatever the refresh says; the message carries the outcome.
        return 0;
    }

    public static int Report(string appVersion, TextWriter console)
    {
        var home = ConductorHome.Resolve();
        var consent = new Consents(home).Load();
        // Both flags are required: analytics switched on and the notice answered. Being switched
        // off is not an error, so it exits 0 without touching the network.
        if (!consent.Analytics || !consent.Acknowledged)
        {
            console.WriteLine("Usage reporting is switched off on this PC - nothing was sent.");
            return 0;
        }
        using var transport = new HttpLicensingTransport();
        var client = LicensingClient.ForHome(transport, home, appVersion);
        var result = client.ReportAsync(CancellationToken.None).GetAwaiter().GetResult();
        console.WriteLine(result.Message);
        return result.Ok ? 0 : 1;
    }

    public static int Status(string appVersion, TextWriter console)
    {
        var home = ConductorHome.Resolve();
        var device = new DeviceIdentity(home).Resolve(appVersion);
        var spool = new TelemetrySpool(home);
        var consents = new Consents(home).Load();
        var registration = new Registration(home);
        var keyStore = new KeyStore(home, new DpapiProtector());
        // The key is checked against today's UTC date. The load fault is not shown here; a missing
        // or unusable key just reads as "no licence key held".
        var heldKey = keyStore.Load(DateOnly.FromDateTime(DateTime.UtcNow), out var fault);
        console.WriteLine($"This PC reports as install {device.InstallId} (fingerprint {device.Fingerprint}).");
        console.WriteLine($"  {device.Os}  {device.Arch}  app {device.AppVersion}  {device.Locale}");
        console.WriteLine(registration.Registered
            ? $"  registered to {registration.Email}."
            : "  not registered - use --register <email>, or the Home screen dialog.");
        console.WriteLine(heldKey is null
            ? "  no licence key held - viewing only; fetching firmware and every recovery stay available."
            : $"  licence key {heldKey.Claims.KeyId}: {string.Join(", ", heldKey.Claims.Products)} ({string.Join(", ", heldKey.Claims.Channels)}).");
        console.WriteLine(!consents.Acknowledged
            ? "  consents not yet answered - nothing is collected or sent until they are."
            : string.Concat(
                $"  settings backup: {(consents.Backup ? "on" : "off")}.  usage reporting: {(consents.Analytics ? "on" : "off")}.",
                $"  board health reports: {(consents.Reports ? "on" : "off")}.",
                $"  cloud copy of backups: {(consents.CloudBackupAllowed ? "on" : "off")}."));
        console.WriteLine($"  {spool.Count()} usage records waiting to send.");
        // Reports wait in their own spool and their own cap (architecture 11.8.6),
        // never competing with usage records for space they need.
        var reportSpool = new ReportSpool(home);
        console.WriteLine($"  {reportSpool.Count()} board health reports waiting to send.");
        return 0;
    }

    public static Consents LoadConsents() => new Consents(ConductorHome.Resolve()).Load();

    /// <summary>
    /// Points telemetry at the durable spool and switches it on or off by the machine's own
    /// consent (architecture 20.17.6). Called once at launch, before any record is taken.
    /// </summary>
    public static void ConfigureTelemetryAtLaunch(string appVersion)
    {
        var home = ConductorHome.Resolve();
        var consents = new Consents(home).Load();
        // Telemetry is on only when analytics is chosen and the notice has been answered, the same
        // gate Report uses.
        Telemetry.Configure(new TelemetrySpool(home), consents.Analytics && consents.Acknowledged);
    }

    /// <summary>True until the customer has been shown and has answered the notice.</summary>
    public static bool ConsentNoticeDue() =>
        !new Consents(ConductorHome.Resolve()).Load().Acknowledged;

    public static void SaveConsents(bool backup, bool analytics, bool reports, bool cloudBackup) =>
        SaveConsentsIn(ConductorHome.Resolve(), backup, analytics, reports, cloudBackup);

    public static void SaveConsentsIn(string home, bool backup, bool analytics,
                                      bool reports, bool cloudBackup)
    {
        // The previous consents are read before saving, so the comparisons below see the old
        // answers, not the new ones.
        var was = new Consents(home).Load();
        var telemetryWasOn = was.Analytics && was.Acknowledged;
        var reportsWereOn = was.ReportsAllowed;
        was.Save(backup, analytics, reports, cloudBackup);
        var spool = new TelemetrySpool(home);
        // Waiting usage records are dropped only on a switch from on to off; a repeated "off"
        // leaves the spool alone.
        if (telemetryWasOn && !analytics)
            spool.Clear();

        // Turning board health reports off takes the waiting reports with it - they
        // were consent-gated the day they were written (architecture 20.17.4).
        if (reportsWereOn && !reports)
            new ReportSpool(home).Clear();
        // Configure runs before Record, so the "analytics-on" event is taken with telemetry
        // already enabled.
        Telemetry.Configure(spool, analytics);
        if (analytics)
            Telemetry.Record("consent", "analytics-on");
    }

    /// <summary>
    /// The silent part: refresh the key and report. Failure is quiet and benign -
    /// what is already installed keeps working (architecture 7.6.1).
    /// </summary>
    public static async Task<string> SilentSyncAsync(string appVersion, CancellationToken ct)
    {
        // Only network, cancellation/timeout and IO failures become the offline message; any other
        // exception still reaches the caller.
        try
        {
            using var transport = new HttpLicensingTransport();
            var client = LicensingClient.ForHome(transport, ConductorHome.Resolve(), appVersion);
            var refresh = await client.RefreshKeyAsync(ct).ConfigureAwait(false);
            // Reporting follows the telemetry switch set at launch or by SaveConsentsIn, not a
            // fresh read of the consents.
            if (Telemetry.Enabled)
                await client.ReportAsync(ct).ConfigureAwait(false);
            return refresh.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return "Offline - entitlement unchanged.";
        }
    }
}
