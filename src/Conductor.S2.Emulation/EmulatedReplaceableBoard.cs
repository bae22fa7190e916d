using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Conductor.S2.Fleet;

namespace Conductor.S2.Emulation;

/// <summary>
/// One bench Servo-8 (design §10, decision 12) holding the M34 replaceable-unit config
/// (task-166). It speaks EXACTLY the endpoints and B5 statuses recorded from firmware
/// 0.9.37.38 beta on .160 (<c>…/research/m34-bench/*.json</c>) — never the older
/// 0.9.37.35 assumptions: <c>/api/status</c> carries a bare numeric <c>canId</c>,
/// <c>/api/settings/export</c> emits a FLAT file, <c>/api/settings/import</c> answers
/// <c>200 {"result":"ok","restored":&lt;n&gt;}</c>, and the reboot door is
/// <c>POST /api/actions/reboot</c> answering <c>200 {"result":"reboot"}</c> then dropping
/// every endpoint for a restart window. A §10 silently-mute board is
/// <see cref="PersistsOnImport"/> = false: the import answers 200 but the storage key did
/// not deliver, so a restart reverts the config. A §8(5) away unit is
/// <see cref="AwayProbes"/> failed probes, then it reboots into its stored config and
/// answers under the IP it asks for — a plain off-subnet unit, not a replaceable one.
/// </summary>
public sealed class EmulatedReplaceableBoard
{
    /// <summary>The running config — what <c>/api/settings/export</c> reports and imports replace.</summary>
    private string _running;

    /// <summary>The flash-backed stored config a restart reverts the running one to.</summary>
    private string _stored;

    /// <summary>§8(5): the remaining failed probes while silence holds (0 = answering).</summary>
    private int _awayProbes;

    /// <summary>An import armed a restart: consuming the silence re-imports the stored config.</summary>
    private bool _rebootPending;

    /// <summary>
    /// Build over the EXPORTED master config (its settings carry the endpoint, channel
    /// routes, the shipped 1000..2000 range which the planner floors at 1100, and the
    /// 100-step preset), renamed to this unit. Store and running start identical.
    /// </summary>
    public EmulatedReplaceableBoard(string ip, string hostname, uint canId, string location = "Bench")
    {
        Ip = ip;
        Hostname = hostname;
        CanId = canId;
        // Running and stored start as the same export with rangeLow 1000.
        _running = Export(hostname, canId, location, 1000);
        _stored = _running;
    }

    /// <summary>The IP the northbound path asks for — the §10 handoff key.</summary>
    public string Ip { get; }

    /// <summary>The hostname this board reports (it keeps it across an import).</summary>
    public string Hostname { get; }

    /// <summary>Its stored per-replacement CAN id; what <c>/api/status</c> reports until an import changes it.</summary>
    public uint CanId { get; }

    /// <summary>
    /// §10: does the import's storage key deliver? When false the import answers 200 but
    /// is memory-only — a restart reverts the config (the silently-mute firmware).
    /// </summary>
    public bool PersistsOnImport { get; init; } = true;

    /// <summary>
    /// §10: the AP defect — does the reboot door exist while silence holds? The AP fleet
    /// reports errors 0/0, so discovery must still hold the unit; reboot stays enabled
    /// and the worker fails SAFELY (<c>manual_reboot_required</c>) rather than blind.
    /// </summary>
    public bool HasRebootDoor { get; init; } = true;

    /// <summary>The shipped 38; the §3.4 newer-build branch uses 39 here after a transport move.</summary>
    public int SwVersion { get; init; } = 38;

    /// <summary>§8(5): failed probes after an import before the unit reboots into its stored config.</summary>
    public int AwayProbes { get; init; } = 3;

    /// <summary>How many times this board rebooted and re-read its stored config.</summary>
    public int Restarts { get; private set; }

    /// <summary>True while silence holds (§8(5) away/handoff state).</summary>
    public bool Away => _awayProbes > 0;

    /// <summary>The running config (for tests).</summary>
    public string Running => _running;

    /// <summary>The flash-backed stored config a restart reverts to (for tests).</summary>
    public string Stored => _stored;

    /// <summary>
    /// Build a bench master-shape export: the flat top level (no <c>{"network":{…}}</c>
    /// wrapper — decision 3(d)), the real Servo-8 settings keys, and 8 channel rows whose
    /// ranges and vport routes the import must preserve. Key order is the captured 0.9.37
    /// order (<c>product</c> first; <c>backupVersion</c> right after <c>location</c>, which
    /// is what currently breaks the master import — decision 7).
    /// </summary>
    public static string Export(string hostname, uint canId, string location, int rangeLow = 1000)
    {
        var b = new StringBuilder();
        // Invariant culture keeps the numbers free of culture-specific formatting.
        b.Append(CultureInfo.InvariantCulture, $"{{\"product\":\"Servo-8\",\"swVersion\":38,\"hostname\":\"{hostname}\",\"location\":\"{location}\",\"backupVersion\":1,\"settings\":{{\"protocol\":\"CAN\",\"mqttServer\":\"SetBrokerName/IP address\",\"mqttPort\":\"1883\",\"mqttQos\":0,\"canId\":{canId},\"autoCanId\":1,\"killPulsesOnInit\":0,\"servoPulseMode\":0,\"wifiRoaming\":1,\"wifiBootDelayEnabled\":0,\"wifiBootDelaySec\":5}},\"channels\":[");
        for (int ch = 1; ch <= 8; ch++)
        {
            if (ch > 1) b.Append(',');
            // Each channel routes to vport = channel, trigger 320 + channel and feedback 160 +
            // channel: channel 3 gives 3, 323 and 163.
            b.Append(CultureInfo.InvariantCulture, $"{{\"channel\":{ch},\"vport\":{ch},\"rangeLow\":{rangeLow},\"rangeHigh\":2000,\"speed\":100,\"type\":1,\"reversed\":0,\"triggerVport\":{320 + ch},\"feedbackVport\":{160 + ch}}}");
        }
        return b.Append("]}").ToString();
    }

    internal string? Status()
    {
        // Every endpoint probes first, so status, export, import and reboot each use up one silent
        // probe while away.
        if (Probe()) return null;
        return string.Create(CultureInfo.InvariantCulture,
            $"{{\"hostname\":\"{Hostname}\",\"ip\":\"{Ip}\",\"swVersion\":{SwVersion},\"protocol\":\"CAN\",\"freeHeap\":150000,\"minHeap\":120000,\"bootReady\":true,\"canId\":{RunningCanId},\"isBeta\":false,\"betaBuild\":0}}");
    }

    /// <summary>The CanId /api/status currently reports — read out of the RUNNING config (bare numeric, B5.3).</summary>
    private uint RunningCanId
    {
        get
        {
            try
            {
                // If the running config has no settings.canId, or is not JSON, the constructor's
                // CanId is reported.
                if (JsonNode.Parse(_running) is JsonObject o
                    && o.TryGetPropertyValue("settings", out var settingsNode)
                    && settingsNode is JsonObject s
                    && s.TryGetPropertyValue("canId", out var canIdNode)
                    && canIdNode is not null)
                    return canIdNode.GetValue<uint>();
            }
            catch (System.Text.Json.JsonException)
            {
            }

            return CanId;
        }
    }

    internal string? ExportNow() => Probe() ? null : _running;

    internal BoardPostResult Import(string body)
    {
        // While away an import is not delivered at all: untransported, status 0, and the running
        // config is untouched.
        if (Probe()) return new BoardPostResult(false, 0, null);
        JsonObject top;
        try
        {
            if (JsonNode.Parse(body) is not JsonObject o)
                return new BoardPostResult(true, 400, "{\"error\":\"invalid JSON\"}");
            top = o;
        }
        catch (System.Text.Json.JsonException)
        {
            return new BoardPostResult(true, 400, "{\"error\":\"invalid JSON\"}");
        }

        // The product must be exactly "Servo-8". A missing, null or differently cased value gets
        // 400.
        if (!string.Equals(top.TryGetPropertyValue("product", out var prod) ? prod?.GetValue<string>() : null, "Servo-8", StringComparison.Ordinal))
            return new BoardPostResult(true, 400, "{\"error\":\"Wrong product type. This backup is not for a Servo-8.\"}");

        // The board keeps its identity across an import (B5.7): hostname and swVersion
        // are its own, whatever the master file said. Everything else is the file's.
        top["hostname"] = Hostname;
        top["swVersion"] = SwVersion;
        // The file replaces the running config wholesale, so keys it lacks are gone from export.
        _running = top.ToJsonString();
        // When not persisting, the stored copy keeps the config from before the import, and the
        // next restart brings that back.
        if (PersistsOnImport) _stored = _running;
        return new BoardPostResult(true, 200, "{\"result\":\"ok\",\"restored\":1}");
    }

    internal BoardPostResult Reboot()
    {
        if (Probe()) return new BoardPostResult(false, 0, null);
        // Without a reboot door the 404 leaves the board answering, with no silence and no
        // restart.
        if (!HasRebootDoor) return new BoardPostResult(true, 404, null);
        // With AwayProbes 0 the reboot arms nothing: no silence, no restart, and the running
        // config stays as is.
        _awayProbes = AwayProbes;
        _rebootPending = AwayProbes > 0;
        return new BoardPostResult(true, 200, "{\"result\":\"reboot\"}");
    }

    /// <summary>
    /// One probe: answering while awake, or silence while away — and each probe CONSUMES
    /// one of the remaining silence, so a bench can make a unit reappear deterministically.
    /// When the silence lifts with a reboot armed, the unit boots its STORED config: a
    /// stored empty file reverts and brings back nothing (§8(5) Case B).
    /// </summary>
    private bool Probe()
    {
        if (_awayProbes <= 0) return false;
        // With AwayProbes 3 the next three probes are silent. The third restarts into the stored
        // config, and the fourth answers.
        _awayProbes--;
        if (_awayProbes == 0 && _rebootPending)
        {
            _rebootPending = false;
            Restarts++;
            _running = _stored;
        }
        return true;
    }
}
