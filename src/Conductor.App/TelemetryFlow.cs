using System.Text.Json;
using System.Text.Json.Nodes;
using Conductor.Entitlement;
using Conductor.S2.Depot;
using Conductor.S2.Fleet;

namespace Conductor.App;

/// <summary>
/// Pure seams of the desktop's S2 telemetry pipeline - everything that has to
/// be headlessly testable lives here, NOT in a window or a File: the
/// capability gate the telemetry consent is enforced through, the envelope
/// shape the cloud's telemetry route parses, and the permission to associate
/// a pushed identity with a customer.
/// </summary>
public static class TelemetryFlow
{
    /// <summary>
    /// The path on a board that reports which cloud it is set to talk to.
    /// </summary>
    public const string CloudConfigPath = "/api/cloud/config";

    /// <summary>
    /// What this console is entitled to report, as a custody capability:
    /// nothing without a registration; with one, registration always, and
    /// reports only with Reports consent.
    /// </summary>
    public static CustodyCapability CapabilitiesFor(Consents consents,
        ConsoleRegistration? registration)
    {
        ArgumentNullException.ThrowIfNull(consents);

        // Without a registration nothing is granted, even when Reports consent is on.
        if (registration is null)
            return CustodyCapability.None;

        // Registration is granted whenever a registration exists, whatever the consents say. Only
        // Telemetry depends on consent.
        CustodyCapability capability = CustodyCapability.Registration;
        if (consents.ReportsAllowed)
            capability |= CustodyCapability.Telemetry;
        return capability;
    }

    /// <summary>The console block the V3 folds into its projection line.</summary>
    public static ReportingConsole ConsoleFor(DeviceRecord device, string consoleName,
        ConsoleRegistration? registration)
    {
        ArgumentNullException.ThrowIfNull(device);

        return new(device.InstallId, device.Fingerprint, device.AppVersion, consoleName,
            registration?.Email, registration?.CustomerName);
    }

    /// <summary>
    /// The JSON the cloud's telemetry route parses: one board's handshake and
    /// consented snapshot packed into a single flat request.
    /// </summary>
    public static JsonObject ToEnvelope(BoardTelemetry board, bool associate)
    {
        ArgumentNullException.ThrowIfNull(board);

        var identity = new JsonObject
        {
            ["mac"] = board.Identity.Mac,
            ["productId"] = board.Identity.ProductId,
            ["version"] = board.Identity.Version,
        };
        // A beta build of 0 is treated as not being a beta, and the key is left out.
        if (board.Identity.BetaBuild != 0)
            identity["betaBuild"] = board.Identity.BetaBuild;
        // Identity facts that only newer builds report: a reboot counter, a
        // registration state and the owning customer's site token. Each is
        // written only when it was actually reported - an older build's
        // handshake still reaches the cloud intact. The site token is
        // additionally size-checked, because it is what claims the board on
        // the cloud's host: a mis-sized value is dropped here rather than
        // trusted over there.
        if (board.Identity.BootCount is { } boots) identity["bootCount"] = boots;
        if (board.Identity.RegState is { } regState) identity["regState"] = regState;
        if (board.Identity.SiteToken is { Length: 32 } site) identity["siteToken"] = site;
        // An empty local time or hostname counts as not reported, the same as null.
        if (board.Identity.LocalTime is { Length: > 0 } localTime) identity["localTime"] = localTime;
        if (board.Identity.Hostname is { Length: > 0 } hostname) identity["hostname"] = hostname;
        // The flag is only ever written as true. A push that may not associate carries no
        // associate key at all.
        if (associate) identity["associate"] = true;

        var envelope = new JsonObject
        {
            ["identity"] = identity,
            ["lastSeenAt"] = board.LastSeenAt,
        };
        if (board.Snapshot is { } snapshot)
            envelope["snapshot"] = snapshot.DeepClone();
        // What is newest is what a board's log page is read for, so send the
        // newest 200 and let what is older go rather than failing the whole
        // push, identity and snapshot included.
        if (board.Events.Count > 0)
        {
            const int carried = 200;
            var events = new JsonArray();
            // Skip drops from the front. With 350 events it skips 150 and keeps the last 200, so
            // these are the newest only while Events is ordered oldest first.
            IEnumerable<JsonObject> newest = board.Events.Count <= carried
                ? board.Events
                : board.Events.Skip(board.Events.Count - carried);
            foreach (var entry in newest)
                events.Add(entry.DeepClone());
            envelope["events"] = events;
        }
        return envelope;
    }

    /// <summary>
    /// Whether this push may carry the associate flag for a console account:
    /// only when the custody record holds the registration and the board
    /// reports a registration state of 0 or 2.
    /// </summary>
    public static bool MayAssociate(BoardCustodyRecord? custody, int? regState)
    {
        if (custody is not { HoldsRegistration: true })
            return false;
        // A null regState, from a build that does not report one, never allows association.
        return regState is 0 or 2;
    }

    /// <summary>
    /// The cloud's reach as its own GET /api/cloud/config reports it.
    /// Null on anything that is not that answer: absent, not an object,
    /// unparseable, or naming no base or no key - a half-answer is not an
    /// adoption. Both values are returned trimmed.
    /// </summary>
    public static CloudAccess? ReadCloudAccess(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // Valid JSON that is an array, string or number parses fine but is still not a config
            // answer.
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            JsonElement root = document.RootElement;
            // A base or key that is present but not a JSON string, such as a number, counts as
            // missing.
            string? baseUrl = root.TryGetProperty("base", out JsonElement br)
                && br.ValueKind == JsonValueKind.String ? br.GetString() : null;
            string? key = root.TryGetProperty("key", out JsonElement kr)
                && kr.ValueKind == JsonValueKind.String ? kr.GetString() : null;
            // A whitespace-only value counts as missing. A value is trimmed only after it has
            // passed this check.
            return string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(key)
                ? null
                : new CloudAccess(baseUrl.Trim(), key.Trim());
        }
        catch (JsonException)
        {
            return null; // unparseable is an answer that proves nothing
        }
    }

    /// <summary>
    /// Asks boards - in the order given - which account cloud they report to and returns the first
    /// well-formed answer. A board that does not give one is skipped so the rest can still answer.
    /// Cancellation ends the whole walk rather than looking like one more board that did not answer.
    /// </summary>
    public static async Task<CloudAccess?> DiscoverCloudAccessAsync(
        IBoardApi api, IEnumerable<string> boardAddresses, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(boardAddresses);

        foreach (string address in boardAddresses)
        {
            // Checked before each board so that a cancelled walk starts no further request.
            cancellationToken.ThrowIfCancellationRequested();
            // A null body or a half-answer gives null here, and the walk moves on to the next
            // address.
            CloudAccess? access = ReadCloudAccess(
                await api.GetAsync(address, CloudConfigPath, cancellationToken).ConfigureAwait(false));
            // The first well-formed answer wins. Boards later in the sequence are not asked.
            if (access is not null) return access;
        }
        return null;
    }

    /// <summary>
    /// The export document as a JSON object. Null when it is empty, not an
    /// object or unparseable.
    /// </summary>
    public static JsonNode? SettingsOf(string? export)
    {
        if (string.IsNullOrWhiteSpace(export)) return null;
        try
        {
            // A body that parses to an array, a scalar or the literal null gives null through the
            // cast.
            return JsonNode.Parse(export) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
