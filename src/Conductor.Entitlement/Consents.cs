using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Conductor.Entitlement;

/// <summary>
/// The decisions the user has made, and the one question everything else asks
/// before it sends anything.
///
/// <para>
/// Kept separately from the entitlement record, because they are different kinds
/// of data and the difference is enforced rather than hoped for. The entitlement
/// carries nothing personal and is re-signed by the server; this carries a
/// personal preference, is ours alone to read, and is never re-signed. CON-0000059.
/// </para>
///
/// <para>
/// <b>There is one gate.</b> Every outbound datum in the application is meant to
/// pass through <see cref="GatedAnalyticsSink"/>, which asks this class. There
/// is deliberately no second way to reach the network - in a beta that obligation
/// buys the right to say honestly that nothing is collected without consent.
/// </para>
///
/// <para>
/// <b>A change takes effect at once.</b> The user is never asked for a restart,
/// and either change stops collection or stops transmission on its very next
/// event - the same promise the beta notice makes, now applying to both.
/// </para>
///
/// <b>Migration is one-way, and the old record is left where it is.</b> Replacing
/// <c>beta-consent.json</c> with <c>consent.json</c> would mean anything
/// that re-signs the entitlement must now know about a new consent, or it
/// discards one - exactly the hazard the entitlement document now carries warnings
/// about. A stale notice consent is harmless on its own: it gates nothing, because
/// <see cref="Acknowledged"/> is false in it.
/// </summary>
public sealed class Consents
{
    /// <summary>
    /// Indented output keeps consent.json readable when opened by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _home;
    private readonly string _path;
    private readonly string _legacyPath;

    /// <summary>The backup wording. Deliver material - written to be shown plainly.</summary>
    public const string BackupText =
        "MegaConsole keeps a copy of your boards' settings so a board that fails can be "
        + "replaced without you setting it up again from memory.\n\n"
        + "This copy stays on this PC. A second copy is kept with us only if you ask for one, "
        + "which is a separate switch further down.\n\n"
        + "What that copy holds: each board's own settings, its name and the number that "
        + "identifies it on your layout - the same things the board itself already stores.\n\n"
        + "It is your data, kept for you. You can switch this off here at any time, and you can "
        + "delete the copies from the Backups page.";

    /// <summary>The analytics wording. Beta-honest: it does not promise what it does not do.</summary>
    public const string AnalyticsText =
        "Separately, you can help us improve MegaConsole by letting it report how the "
        + "application is used: which screens you open, which operations you run, how long they "
        + "take, and any errors - together with your PC's operating system and this "
        + "application's version.\n\n"
        + "It does NOT record what you type, your files, your passwords, anything you do in "
        + "other applications, or anything about your layout.\n\n"
        + "This is entirely optional and nothing is sent unless you turn it on.";

    /// <summary>The reports wording.</summary>
    public const string ReportsText =
        "MegaConsole can send us a health report about your boards: how much memory each one "
        + "has free, how long it has been running, and anything that went wrong while it was "
        + "updating itself.\n\n"
        + "It goes with your name and the address you registered, so your boards show up as "
        + "yours. It does NOT include what your layout does - no track plan, no routes, no "
        + "signalling, nothing you have set up.\n\n"
        + "Why we ask: a board running short of memory usually says so weeks before it starts "
        + "misbehaving, and we cannot help with a fault we cannot see. It also lets us stop "
        + "counting boards you no longer have.\n\n"
        + "This starts switched on. Turn it off here at any time and nothing further is sent.";

    /// <summary>The cloud-backup wording. Deliver material.</summary>
    public const string CloudBackupText =
        "MegaConsole always keeps its copy of your boards' settings on this PC. It can also keep "
        + "a second copy with us, so a lost, stolen or failed PC does not take your settings "
        + "with it.\n\n"
        + "This one is your own layout settings leaving your house, so it is a separate choice "
        + "from the health report above: you can have the health report and refuse this, or the "
        + "other way round.\n\n"
        + "It is your data either way. Ask us and we will delete it.";

    /// <summary>Creates the store in the given directory.</summary>
    public Consents(string homeDirectory)
    {
        // The directory is created up front so a later Save has somewhere to write. This is a
        // no-op when it already exists.
        Directory.CreateDirectory(homeDirectory);
        _home = homeDirectory;
        _path = Path.Combine(homeDirectory, "consent.json");
        _legacyPath = Path.Combine(homeDirectory, "beta-consent.json");
    }

    /// <summary>
    /// Local backup starts on, as Load does when the field is missing.
    /// </summary>
    public bool Backup { get; private set; } = true;

    /// <summary>Starts OFF: nothing is reported about usage unless the user turns it on.</summary>
    public bool Analytics { get; private set; }

    /// <summary>
    /// Starts switched ON. The alternative - off until someone remembers to turn it
    /// on later - means most boards never send a single heartbeat for most of their
    /// life, which is no cost to them and removes our only dependable way of knowing
    /// how many boards are running or whether the update machinery is healthy.
    ///
    /// <para>
    /// What makes this defensible rather than presumptuous is the same switch
    /// <see cref="CloudBackup"/> uses and for the same reason: it is seen before
    /// anything leaves, and switching it off stops
    /// the send on the spot. A report offered and never switched off is better
    /// evidence about our users than one that stayed blank because they never looked.
    /// </para>
    /// </summary>
    public bool Reports { get; private set; } = true;

    /// <summary>
    /// On by default, because refusing it would mean the backup could not be used when
    /// it is needed - which is the whole point of taking one.
    /// </summary>
    public bool CloudBackup { get; private set; } = true;

    /// <summary>
    /// Whether it is allowed - which differs from <see cref="CloudBackup"/>: it also
    /// needs the local backup on and the question answered (<see cref="Acknowledged"/>).
    /// </summary>
    public bool CloudBackupAllowed => Backup && CloudBackup && Acknowledged;

    /// <summary>The health report is allowed only once the question has been answered.</summary>
    public bool ReportsAllowed => Reports && Acknowledged;

    /// <summary>
    /// Whether the person has been through the question. Until then a board keeps its
    /// own local copy and does nothing that needs us - which, on a board with no
    /// account at all, is all there is to do anyway.
    /// </summary>
    public bool Acknowledged { get; private set; }

    /// <summary>True when the analytics choice came from a prior notice consent.</summary>
    public bool CarriedForward { get; private set; }

    /// <summary>
    /// Reads the decisions from consent.json. Without one, a prior notice consent
    /// (beta-consent.json) carries its analytics choice forward, unacknowledged;
    /// the old record is left where it is.
    /// </summary>
    public Consents Load()
    {
        // When consent.json can be read, the legacy file is never consulted. A field missing from
        // the record falls back to the same default as its property.
        if (TryRead<ConsentRecord>(_path) is { } record)
        {
            Backup = record.Backup ?? true;
            Analytics = record.Analytics ?? false;
            Reports = record.Reports ?? true;
            CloudBackup = record.CloudBackup ?? true;
            /// <summary>
            /// A record without "acknowledged" counts as unanswered, so ReportsAllowed and
            /// CloudBackupAllowed stay false.
            /// </summary>
            Acknowledged = record.Acknowledged ?? false;
            CarriedForward = false;
        }
        else if (TryRead<LegacyRecord>(_legacyPath) is { } legacy)
        {
            // Only the analytics choice comes across. Backup, Reports and CloudBackup keep their
            // current values.
            Analytics = legacy.Accepted;
            // A carried-forward choice does not count as answering the question, so the gated
            // sends stay off until Save runs.
            Acknowledged = false;
            CarriedForward = true;
        }

        // When neither file can be read, nothing changes and the defaults stand.
        return this;
    }

    public void Save(bool backup, bool analytics, bool reports, bool cloudBackup)
    {
        // The in-memory state changes before the write, so the new choice applies at once even if
        // the file cannot be written.
        Backup = backup;
        Analytics = analytics;
        Reports = reports;
        CloudBackup = cloudBackup;
        // Any save, including one through a single setter, marks the question as answered.
        Acknowledged = true;
        CarriedForward = false;
        var record = new ConsentRecord
        {
            Backup = backup,
            Analytics = analytics,
            Reports = reports,
            CloudBackup = cloudBackup,
            Acknowledged = true,
            At = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        };
        try
        {
            // If this write fails, this session keeps the new choice. The file on disk keeps
            // whatever it last held.
            File.WriteAllText(_path, JsonSerializer.Serialize(record, Json));
        }
        // Undecided again next launch is the right failure mode for a permission.
        catch (IOException) { }
    }

    /// <summary>
    /// Each setter re-saves all four choices from current state, so changing one never resets the
    /// others.
    /// </summary>
    public void SetBackup(bool on) => Save(on, Analytics, Reports, CloudBackup);

    public void SetAnalytics(bool on) => Save(Backup, on, Reports, CloudBackup);

    public void SetReports(bool on) => Save(Backup, Analytics, on, CloudBackup);

    public void SetCloudBackup(bool on) => Save(Backup, Analytics, Reports, on);

    /// <summary>The directory the consent records are kept in.</summary>
    public string Home => _home;

    /// <summary>Reads one file, or <c>null</c> when it is absent or unreadable.</summary>
    private static T? TryRead<T>(string path) where T : class
    {
        // An absent file reads as null, the same as an unreadable one.
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is JsonException or IOException) { return null; }
    }

    private sealed record ConsentRecord
    {
        /// <summary>
        /// Nullable fields let a missing entry take its default instead of reading as false.
        /// </summary>
        [JsonPropertyName("backup")] public bool? Backup { get; init; }
        [JsonPropertyName("analytics")] public bool? Analytics { get; init; }
        [JsonPropertyName("reports")] public bool? Reports { get; init; }
        [JsonPropertyName("cloudBackup")] public bool? CloudBackup { get; init; }
        [JsonPropertyName("acknowledged")] public bool? Acknowledged { get; init; }
        [JsonPropertyName("at")] public string? At { get; init; }
    }

    /// <summary>
    /// Only the notice's own record. Kept as a bare bool because that is all the
    /// notice ever recorded.
    /// </summary>
    private sealed record LegacyRecord
    {
        /// <summary>
        /// A legacy record without "accepted" reads as false.
        /// </summary>
        [JsonPropertyName("accepted")] public bool Accepted { get; init; }
    }
}
