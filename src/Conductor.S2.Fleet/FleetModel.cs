using System.Globalization;
using System.Text.Json;
using Conductor.S2.Protocol;

namespace Conductor.S2.Fleet;

/// <summary>
/// What happened to one board — the shell's Changed stream, which the activity log narrates and
/// which keeps the shell from polling the model for changes it already caused.
/// </summary>
public readonly record struct FleetChange(uint Key, FleetChangeKind Kind);

/// <summary>
/// The console's view of the fleet, assembled from both channels. CAN supplies the ground truth
/// that discovers a board and names its type; HTTP, once that board's address is known,
/// supplies everything CAN cannot carry — hostname, MAC, protocol, firmware partitioning,
/// MQTT state — and is the only channel that attaches a board to a room.
/// </summary>
public sealed class FleetModel
{
    /// <summary>
    /// Past this since the last report a board is shown as quiet, not removed.
    /// </summary>
    public static readonly TimeSpan QuietAfter = TimeSpan.FromMinutes(2);

    /// <summary>The shell's activity log subscribes here — discovery, updates, room arrivals.</summary>
    public event Action<FleetChange>? Changed;

    /// <summary>
    /// Guards _boards, _byHost, _nextSurrogate and the boards' fields. Changed is always raised
    /// after the lock is released, because subscribers call back into this class.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<uint, FleetBoard> _boards = [];
    private readonly Dictionary<string, FleetBoard> _byHost = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Surrogate keys count up from SurrogateKeyBase and are never reused. CAN-sourced records use
    /// their CAN id as key.
    /// </summary>
    private uint _nextSurrogate = FleetBoard.SurrogateKeyBase;

    /// <summary>A consistent point-in-time listing.</summary>
    public IReadOnlyList<FleetBoard> Boards
    {
        get
        {
            using var _ = _gate.EnterScope();
            // A copy of the list taken under the lock; the board objects in it are shared with the
            // model.
            return [.. _boards.Values];
        }
    }

    public FleetBoard? BoardByKey(uint key)
    {
        using var _ = _gate.EnterScope();
        return _boards.GetValueOrDefault(key);
    }

    public FleetBoard? BoardByCanId(uint canId) => canId == FleetBoard.UnknownCanId ? null : BoardByKey(canId);

    public FleetBoard? BoardByHostname(string hostname)
    {
        using var _ = _gate.EnterScope();
        return _byHost.GetValueOrDefault(hostname);
    }

    /// <summary>
    /// A CAN-bridge announce: the board's NAME defines it (wire spec §7.4, rule 6), and the
    /// arbitration-claimed source address is the identity. First sighting discovers the board.
    /// </summary>
    public void ApplyAnnounce(uint canId, Announce announce, TimeSpan at)
    {
        FleetChangeKind kind;
        using (_gate.EnterScope())
        {
            if (!_boards.TryGetValue(canId, out var board))
            {
                board = new FleetBoard(canId, canId);
                _boards.Add(canId, board);
                kind = FleetChangeKind.Discovered;
            }
            else
            {
                kind = FleetChangeKind.Updated;
            }
            board.ApplyAnnounce(announce, at);
        }
        Changed?.Invoke(new FleetChange(canId, kind));
    }

    /// <summary>
    /// An MQTT sighting — hostname and IP, plus what else the broker carried. First sighting of an
    /// unknown hostname discovers a surrogate-keyed record (MQTT carries no CAN id); a later join
    /// reconciles that record with the board's CAN-announced one.
    /// </summary>
    public void ApplyMqttAnnounce(string hostname, string ip, byte? productId, int? firmwareMajor, string? location, TimeSpan at)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hostname);
        uint key;
        FleetChangeKind kind;
        using (_gate.EnterScope())
        {
            if (!_byHost.TryGetValue(hostname, out var board))
            {
                // MQTT carries no CAN id, so an unknown hostname gets a fresh surrogate record. A
                // later status report with that hostname can merge it with the board's CAN record.
                board = new FleetBoard(_nextSurrogate++, FleetBoard.UnknownCanId);
                _boards.Add(board.Key, board);
                _byHost[hostname] = board;
                kind = FleetChangeKind.Discovered;
            }
            else
            {
                kind = FleetChangeKind.Updated;
            }
            key = board.Key;
            board.ApplyMqttSighting(hostname, ip, productId, firmwareMajor, location, at);
        }
        Changed?.Invoke(new FleetChange(key, kind));
    }

    /// <summary>
    /// A hand-entry: an operator-typed name and IP, for when no scan answered. The name is matched
    /// case-insensitively, so a manual entry of an already-known board improves that board rather
    /// than discovering a duplicate. The entered IP always wins: a name resolving to the wrong box
    /// is the exact situation a manual entry exists to correct.
    /// </summary>
    /// <returns>The record's key — the CAN id for CAN-sourced boards, the surrogate for hostname-only ones.</returns>
    public uint ApplyManualSighting(string hostname, string ip, TimeSpan at)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hostname);
        ArgumentException.ThrowIfNullOrWhiteSpace(ip);
        uint key;
        FleetChangeKind kind;
        using (_gate.EnterScope())
        {
            if (!_byHost.TryGetValue(hostname, out var board))
            {
                board = new FleetBoard(_nextSurrogate++, FleetBoard.UnknownCanId);
                _boards.Add(board.Key, board);
                _byHost[hostname] = board;
                board.Hostname = hostname;
                kind = FleetChangeKind.Discovered;
            }
            else
            {
                kind = FleetChangeKind.Updated;
            }
            key = board.Key;
            board.Ip = ip;
            board.LastHeard = at;
            // Manual becomes the source only for a record that had none; an existing source is
            // kept.
            if (board.Source == BoardSource.None) board.Source = BoardSource.Manual;
        }
        Changed?.Invoke(new FleetChange(key, kind));
        return key;
    }

    /// <summary>
    /// The network-segment pass — `GET /api/boards` on any answering board: each row is a board THIS
    /// BOARD knows about. Rows carrying a CanId are matched by key; rows with CanId 0 match by
    /// hostname instead. A board that already has a source keeps its record as it is; one without
    /// gains hostname, location, IP, firmware and product where absent.
    /// </summary>
    /// <exception cref="FormatException">The body is not the documented shape.</exception>
    public void ApplyBoardsReport(string json, TimeSpan at)
    {
        var rows = new List<(uint CanId, string? Name, string? Ip, string? Type, int? SwVer, string? Location)>();
        // Every row is read before any is applied, so a malformed body throws before the fleet
        // changes.
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var row in doc.RootElement.EnumerateArray())
            {
                var rowCanId = ReadNumber(row, "canId");
                var rowName = NullIfEmpty(ReadString(row, "name"));
                // A row is dropped only when it has neither a non-zero CanId nor a non-blank name.
                if (rowCanId is null or 0 && rowName is null) continue; // no identity at all — unusable row
                rows.Add(((uint)(rowCanId ?? 0), rowName, ReadString(row, "ip"),
                    ReadString(row, "type"), ReadNumber(row, "swVer"), ReadString(row, "location")));
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // EnumerateArray on a non-array root, and property reads on a non-object row, throw
            // InvalidOperationException. Both kinds of failure surface as FormatException.
            throw new FormatException("/api/boards body is not the documented shape: " + ex.Message);
        }

        foreach (var (canId, name, ip, type, swVer, location) in rows)
        {
            FleetChangeKind kind;
            uint key;
            // The lock is taken per row and Changed is raised between rows, so subscribers see
            // each row as it lands.
            using (_gate.EnterScope())
            {
                FleetBoard board;
                if (canId != FleetBoard.UnknownCanId)
                {
                    if (!_boards.TryGetValue(canId, out board!))
                    {
                        board = new FleetBoard(canId, canId);
                        _boards.Add(canId, board);
                        kind = FleetChangeKind.Discovered;
                    }
                    else
                    {
                        kind = FleetChangeKind.Updated;
                    }
                }
                else if (!_byHost.TryGetValue(name!, out board!))
                {
                    board = new FleetBoard(_nextSurrogate++, FleetBoard.UnknownCanId);
                    _boards.Add(board.Key, board);
                    _byHost[name!] = board;
                    board.Hostname = name;
                    kind = FleetChangeKind.Discovered;
                }
                else
                {
                    kind = FleetChangeKind.Updated;
                }
                key = board.Key;
                // This only fills gaps: ??= keeps any value already present, and a record with a
                // source is left entirely as it is.
                if (board.Source == BoardSource.None)
                {
                    if (board.Hostname is null && name is not null)
                    {
                        board.Hostname = name;
                        // TryAdd, so a hostname another record already holds is not taken from it.
                        _byHost.TryAdd(name, board);
                    }
                    board.Location ??= NullIfEmpty(location);
                    board.Ip ??= NullIfEmpty(ip);
                    board.FirmwareMajor ??= swVer;
                    board.ProductName ??= NullIfEmpty(type);
                }
            }
            Changed?.Invoke(new FleetChange(key, kind));
        }
    }

    /// <summary>
    /// /api/status — the board's full record. A hostname it reports is reconciled with the fleet
    /// (a hostname that this status proves to be mis-keyed is moved, not ignored); every other
    /// field present in the body overwrites the record's, and a field that is absent keeps its value.
    /// An answer also marks the board HTTP-reachable.
    /// </summary>
    /// <exception cref="FormatException">The body is not the documented shape.</exception>
    public void ApplyStatus(uint key, string json, TimeSpan at)
    {
        FleetChange[] pending;
        var updatedKey = key;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var o = doc.RootElement;
            using (_gate.EnterScope())
            {
                // An unknown key returns before any change is queued, so no event is raised.
                if (!_boards.TryGetValue(key, out var b)) return;
                var hostname = NullIfEmpty(ReadString(o, "hostname"));
                pending = hostname is null ? [] : ReconcileHostname(b, hostname);
                // Reconciliation may have merged this record into the hostname's holder and
                // removed it. The rest of the status then applies to the keeper, and the keeper's
                // key is the one reported.
                if (!_boards.ContainsKey(key)) b = _byHost[hostname!];
                updatedKey = b.Key;
                // Each present, non-blank field overwrites; absent or whitespace-only fields keep
                // the old value. betaBuild, urgent and mqttConnected apply only when they have the
                // right JSON type.
                b.Location = NullIfEmpty(ReadString(o, "location")) ?? b.Location;
                b.Protocol = NullIfEmpty(ReadString(o, "protocol")) ?? b.Protocol;
                b.Mac = NullIfEmpty(ReadString(o, "mac")) ?? b.Mac;
                b.RegState = ReadNumber(o, "regState") ?? b.RegState;
                b.Layout = NullIfEmpty(ReadString(o, "partitionLayoutId")) ?? b.Layout;
                if (o.TryGetProperty("betaBuild", out var beta) && beta.TryGetInt32(out var betaBuild))
                    b.BetaBuild = betaBuild;
                if (o.TryGetProperty("urgent", out var urgent) && urgent.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    b.UrgentTelemetry = urgent.GetBoolean();
                if (o.TryGetProperty("mqttConnected", out var connected) && connected.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    b.MqttConnected = connected.GetBoolean();
                b.MqttServer = NullIfEmpty(ReadString(o, "mqttServer")) ?? b.MqttServer;
                b.MqttPort = NullIfEmpty(ReadString(o, "mqttPort")) ?? b.MqttPort;
                b.MqttTx = ReadLong(o, "mqttTx") ?? b.MqttTx;
                b.MqttRx = ReadLong(o, "mqttRx") ?? b.MqttRx;
                b.MqttErrors = ReadLong(o, "mqttErrors") ?? b.MqttErrors;
                b.MqttReconnects = ReadLong(o, "mqttReconnects") ?? b.MqttReconnects;
                b.HttpReachable = true;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new FormatException("/api/status body is not the documented shape: " + ex.Message);
        }
        // Merge events go out first, then the update for the surviving record.
        foreach (var change in pending) Changed?.Invoke(change);
        Changed?.Invoke(new FleetChange(updatedKey, FleetChangeKind.Updated));
    }

    /// <summary>
    /// Marks a known board HTTP-unreachable without touching anything else — the enricher's
    /// "both GETs failed" finding. A no-op for an unknown key (the board may have been discovered
    /// away or never HTTP-known).
    /// </summary>
    public void MarkHttpUnreachable(uint key)
    {
        using var _ = _gate.EnterScope();
        if (_boards.TryGetValue(key, out var board)) board.HttpReachable = false;
    }

    /// <summary>
    /// GET /api/settings/status — ONLY the registration prompt state ({"regState": n}). A body that
    /// is not JSON, or carries no regState, changes nothing.
    /// </summary>
    public void ApplyRegistrationStatus(uint key, string json)
    {
        int? regState;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A non-object root is not an error; it simply carries no regState.
            regState = doc.RootElement.ValueKind == JsonValueKind.Object
                ? ReadNumber(doc.RootElement, "regState") : null;
        }
        // The next enrichment pass repeats the fetch, so an unreadable body is simply skipped.
        catch (JsonException) { return; }
        if (regState is null) return;
        using (_gate.EnterScope())
        {
            if (_boards.TryGetValue(key, out var b)) b.RegState = regState;
        }
        Changed?.Invoke(new FleetChange(key, FleetChangeKind.Updated));
    }

    /// <summary>
    /// The board was registered from this console. When its registration prompt was cleared as
    /// well, its registration state reads as done (1).
    /// </summary>
    /// <param name="promptCleared">Whether the board's registration prompt was cleared.</param>
    public void MarkRegisteredByConsole(uint key, bool promptCleared)
    {
        // Flip under the lock, notify outside it — Changed subscribers re-enter this class
        // through BoardByKey et al.
        using (_gate.EnterScope())
        {
            if (!_boards.TryGetValue(key, out var board)) return;
            board.RegisteredByConsole = true;
            // RegState 1 is the value BoardRegistrar.Decide reads as already registered.
            if (promptCleared) board.RegState = 1;
        }
        Changed?.Invoke(new FleetChange(key, FleetChangeKind.Updated));
    }

    /// <summary>
    /// Clears a known board's urgent-telemetry flag. Raises no change.
    /// </summary>
    public void ClearUrgentTelemetry(uint key)
    {
        using (_gate.EnterScope())
        {
            if (_boards.TryGetValue(key, out var board)) board.UrgentTelemetry = false;
        }
    }

    /// <summary>
    /// Fleet-list liveness: a board last heard within <see cref="QuietAfter"/> is heard,
    /// one silent for longer is quiet.
    /// </summary>
    /// <param name="key">The board's fleet key (CAN id, or surrogate for hostname-only records).</param>
    /// <param name="now">The shell's own clock — a TimeSpan read the shell already owns (BoardStatus timestamps).</param>
    public BoardLiveness LivenessOf(uint key, TimeSpan now)
    {
        using var _ = _gate.EnterScope(); // writers mutate LastHeard under this lock — read the same way
        // This indexes directly, so an unknown key throws KeyNotFoundException, unlike the other
        // lookups here.
        var board = _boards[key];
        // The bound is inclusive. With QuietAfter at two minutes, a board last heard at 10:00 is
        // heard at exactly 10:02 and quiet just after.
        return now - board.LastHeard <= QuietAfter
            ? BoardLiveness.Heard
            : BoardLiveness.Quiet;
    }

    // ---------------------------------------------------------------------
    // Reconciliation (wire spec §7.5)
    // ---------------------------------------------------------------------

    /// <summary>
    /// Every board is two records until a join proves otherwise, so the hostname join has exactly
    /// three outcomes: (1) this hostname's board already is this record — nothing to do;
    /// (2) no other record carries it — this record now lives under it; (3) another record carries
    /// it — if both have a CAN id they are two boards and the hostname moves to this one, otherwise
    /// they are one board: the record with a CAN id absorbs the other (or, between two without, the
    /// one with a source), and the absorbed record is removed.
    /// </summary>
    private FleetChange[] ReconcileHostname(FleetBoard board, string hostname)
    {
        var prevHost = board.Hostname;
        // A rename, not only an addition: the old hostname is released before the new one is taken.
        if (prevHost is not null && !string.Equals(prevHost, hostname, StringComparison.OrdinalIgnoreCase)
            && _byHost.TryGetValue(prevHost, out var prevHolder) && ReferenceEquals(prevHolder, board))
        {
            _byHost.Remove(prevHost);
        }
        board.Hostname = hostname;
        if (!_byHost.TryGetValue(hostname, out var holder) || ReferenceEquals(holder, board))
        {
            _byHost[hostname] = board;
            return [];
        }
        if (board.CanId != FleetBoard.UnknownCanId && holder.CanId != FleetBoard.UnknownCanId)
        {
            // Two different boards reporting the same hostname: the last one heard takes it,
            // nothing is merged.
            _byHost[hostname] = board;
            return [];
        }
        // The record without a CAN id is absorbed into the one that has it.
        var (keeper, loser) = board.CanId == FleetBoard.UnknownCanId
            ? (holder, board)
            : (board, holder);
        // Between two records without a CAN id, the one with a source keeps the identity.
        // Otherwise the record already holding the hostname keeps it.
        if (keeper.CanId == FleetBoard.UnknownCanId
            && keeper.Source == BoardSource.None
            && loser.Source != BoardSource.None)
        {
            (keeper, loser) = (loser, keeper);
        }
        keeper.Absorb(loser);
        // The loser leaves _boards, so a key a caller passed in may no longer resolve once this
        // returns.
        _boards.Remove(loser.Key);
        _byHost[hostname] = keeper;
        // Two records and one truth: the loser is retracted, the keeper is updated.
        return [new FleetChange(loser.Key, FleetChangeKind.Merged), new FleetChange(keeper.Key, FleetChangeKind.Updated)];
    }

    /// <summary>
    /// A number comes back as its raw text, so a string field that arrives numeric is kept as
    /// written.
    /// </summary>
    private static string? ReadString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var prop)
            ? prop.ValueKind switch
            {
                JsonValueKind.String => prop.GetString(),
                JsonValueKind.Number => prop.GetRawText(), // stayed numeric in the source — never guess
                _ => null, // null, true/false, objects and arrays are not fields this console uses
            }
            : null;

    private static int? ReadNumber(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var prop)) return null;
        switch (prop.ValueKind)
        {
            // GetInt32 throws FormatException for a fractional number or one outside int range.
            // ReadLong instead yields null for a number that does not fit.
            case JsonValueKind.Number: return prop.GetInt32();
            case JsonValueKind.String: return int.TryParse(prop.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;
            default: return null;
        }
    }

    private static long? ReadLong(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var prop)) return null;
        switch (prop.ValueKind)
        {
            case JsonValueKind.Number: return prop.TryGetInt64(out var n) ? n : null;
            case JsonValueKind.String: return long.TryParse(prop.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;
            default: return null;
        }
    }

    /// <summary>
    /// Whitespace-only counts as empty, so a blank field never overwrites or fills a value.
    /// </summary>
    internal static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
