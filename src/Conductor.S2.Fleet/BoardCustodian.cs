using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Conductor.S2.Protocol;

namespace Conductor.S2.Fleet;

/// <summary>One board's custody as this console sees it, and the moment it last changed.</summary>
/// <remarks>
/// Telemetry and discovery present boards; they do not <i>hold</i> them. A claim is the only
/// thing that lets the field computer's own state machine decide to hold.
/// </remarks>
public sealed record BoardCustodyRecord(
    uint Key,
    CustodyState State,
    CustodyCapability Capabilities,
    TimeSpan? ClaimedAt,
    TimeSpan? RenewedAt)
{
    /// <summary>Still flowing — what the telemetry stream is gated on.</summary>
    public bool HoldsTelemetry => State == CustodyState.Held &&
        Capabilities.HasFlag(CustodyCapability.Telemetry);

    /// <summary>Still held for registration.</summary>
    public bool HoldsRegistration => State == CustodyState.Held &&
        Capabilities.HasFlag(CustodyCapability.Registration);
}

/// <summary>The outcome of one sweep's custody pass.</summary>
public sealed record CustodySweep(int Claimed, int Unsupported, int Silent)
{
    /// <summary>Nothing was claimed, unsupported, or silent this pass.</summary>
    public static readonly CustodySweep Nothing = new(0, 0, 0);
}

/// <summary>
/// Holds each reachable board's custody lease and keeps it current.
/// </summary>
/// <remarks>
/// Sweep-driven so an idle console sends nothing at all.
///
/// A silent board keeps its record: it stays in the list, its position untouched, until a real
/// answer or a removal says otherwise. A 404 is the only thing that remembers the resource does not
/// exist there, so it alone stops the rest of the session from asking that board again.
/// </remarks>
public sealed class BoardCustodian
{
    /// <summary>The lease a sweep asks for, in seconds — three days.</summary>
    public const int DefaultTtlSeconds = 3 * 24 * 60 * 60;

    /// <summary>The well-known resource a claim is posted to.</summary>
    public const string CustodyPath = "/api/console/custody";

    /// <summary>
    /// Builds the claim's wire form, with the TTL riding along as the computer's own backstop.
    /// </summary>
    public static string BuildClaim(
        CustodyCapability capabilities,
        string consoleName,
        string installId,
        int ttlSeconds)
    {
        // Only the two named flags become wire names, so any other bit in the flags never reaches
        // the board; the list is sized for those two.
        var requested = new List<string>(2);
        if (capabilities.HasFlag(CustodyCapability.Telemetry))
        {
            requested.Add("telemetry");
        }
        if (capabilities.HasFlag(CustodyCapability.Registration))
        {
            requested.Add("registration");
        }

        // The TTL goes out in seconds, unchanged; with the default that is 3 × 24 × 60 × 60 =
        // 259200.
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["console"] = consoleName,
            ["installId"] = installId,
            ["capabilities"] = requested,
            ["ttl"] = ttlSeconds,
        });
    }

    /// <summary>
    /// What the 201 says was granted. The request is never trusted over the answer, and an answer
    /// that cannot be read back as an object falls back to what was asked: the holding signal is
    /// what matters, and the body cannot change it.
    /// </summary>
    private static CustodyCapability GrantedBy(string? body, CustodyCapability asked)
    {
        // An empty or whitespace 2xx body still counts as a grant of everything asked.
        if (string.IsNullOrWhiteSpace(body))
        {
            return asked;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return asked;
            }

            // Only a literal false refuses. True or a missing field falls through to the
            // capability list, and None here makes the sweep record the board as Lapsing.
            if (doc.RootElement.TryGetProperty("held", out var held) && held.ValueKind == JsonValueKind.False)
            {
                return CustodyCapability.None;
            }

            // A missing or non-array list keeps the whole request rather than granting nothing.
            if (!doc.RootElement.TryGetProperty("capabilities", out var granted) ||
                granted.ValueKind != JsonValueKind.Array)
            {
                return asked;
            }

            var named = CustodyCapability.None;
            foreach (var element in granted.EnumerateArray())
            {
                // Non-string entries are skipped and unknown names add nothing, so a list of only
                // unknowns grants None.
                if (element.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                named |= element.GetString() switch
                {
                    "telemetry" => CustodyCapability.Telemetry,
                    "registration" => CustodyCapability.Registration,
                    _ => CustodyCapability.None,
                };
            }

            // Never more than was asked: a capability the console did not request is never held.
            return named & asked;
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like an unreadable body: the request stands.
            return asked;
        }
    }

    private readonly FleetModel _fleet;
    private readonly IBoardApi _api;
    private readonly Func<CustodyCapability> _capabilities;
    private readonly Func<string> _consoleName;
    private readonly Func<string> _installId;
    private readonly Func<TimeSpan> _clock;
    private readonly int _ttlSeconds;
    /// <summary>
    /// Keyed by board key; every read and write goes through _gate.
    /// </summary>
    private readonly Dictionary<uint, BoardCustodyRecord> _records = new();
    private readonly object _gate = new();

    public BoardCustodian(
        FleetModel fleet,
        IBoardApi api,
        Func<CustodyCapability> capabilities,
        Func<string> consoleName,
        Func<string> installId,
        Func<TimeSpan> clock,
        int ttlSeconds = DefaultTtlSeconds)
    {
        _fleet = fleet;
        _api = api;
        _capabilities = capabilities;
        _consoleName = consoleName;
        _installId = installId;
        _clock = clock;
        _ttlSeconds = ttlSeconds;
    }

    /// <summary>Every record this session holds.</summary>
    public IReadOnlyList<BoardCustodyRecord> Records
    {
        get
        {
            lock (_gate)
            {
                // A copied array, so callers enumerate it outside the lock.
                return _records.Values.ToArray();
            }
        }
    }

    /// <summary>The record for one board, or null if this session has never spoken to it.</summary>
    public BoardCustodyRecord? For(uint key)
    {
        lock (_gate)
        {
            return _records.GetValueOrDefault(key);
        }
    }

    /// <summary>True while this board still holds telemetry for us — what the sweep's stream filter reads.</summary>
    public bool HoldsTelemetry(uint key) => For(key)?.HoldsTelemetry ?? false;

    /// <summary>
    /// One discovery pass's share of custody: claim every board with a known address, unless it
    /// has already shown it does not support the resource.
    /// </summary>
    /// <remarks>
    /// Asking for nothing releases instead — every held or silent record goes unheld so the next
    /// sweep's filter stops the streams.
    /// </remarks>
    public async Task<CustodySweep> SweepAsync(CancellationToken cancellationToken = default)
    {
        // Read once per sweep, so a change made mid-sweep takes effect on the next one.
        var wanted = _capabilities();
        if (wanted == CustodyCapability.None)
        {
            lock (_gate)
            {
                // Iterates a copy so entries can be rewritten inside the loop.
                foreach (var (key, record) in _records.ToList())
                {
                    // NotSupported and Lapsing records are left alone, so a 404 verdict survives a
                    // release.
                    if (record.State is CustodyState.Held or CustodyState.Silent)
                    {
                        _records[key] = record with { State = CustodyState.Lapsing, Capabilities = CustodyCapability.None };
                    }
                }
            }

            return CustodySweep.Nothing;
        }

        var claimed = 0;
        var unsupported = 0;
        var silent = 0;
        // Built once and posted unchanged to every board in this pass.
        var body = BuildClaim(wanted, _consoleName(), _installId(), _ttlSeconds);

        // Boards without an address are neither asked nor recorded.
        foreach (var board in _fleet.Boards.Where(b => b.Ip is not null))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // For takes the lock briefly; it is never held across the await below.
            var held = For(board.Key);

            if (held?.State == CustodyState.NotSupported)
            {
                // Decided once per board: nothing here speaks the resource, so it is not asked again.
                unsupported++;
                continue;
            }

            var result = await _api.PostDetailedAsync(board.Ip!, CustodyPath, body, cancellationToken).ConfigureAwait(false);
            // Read after the answer arrives, so timestamps mark the response, not the request.
            var now = _clock();

            if (!result.Transported)
            {
                // Only the state changes: capabilities and timestamps stay, yet HoldsTelemetry
                // reads false because it requires Held.
                Record(board.Key, existing => (existing ?? new BoardCustodyRecord(board.Key, CustodyState.Silent, CustodyCapability.None, null, null))
                    with { State = CustodyState.Silent });
                silent++;
                continue;
            }

            // Replaces the record outright, dropping timestamps; later sweeps skip this board
            // until Forget removes it.
            if (result.StatusCode == 404)
            {
                Record(board.Key, _ => new BoardCustodyRecord(board.Key, CustodyState.NotSupported, CustodyCapability.None, null, null));
                unsupported++;
                continue;
            }

            // Any other non-2xx status is counted as silence, not as refusal.
            if (result.StatusCode is < 200 or >= 300)
            {
                Record(board.Key, existing => (existing ?? new BoardCustodyRecord(board.Key, CustodyState.Silent, CustodyCapability.None, null, null))
                    with { State = CustodyState.Silent });
                silent++;
                continue;
            }

            var granted = GrantedBy(result.Body, wanted);
            // ClaimedAt survives renewals while RenewedAt moves: first success at 10 s and a
            // renewal at 40 s give ClaimedAt 10 s, RenewedAt 40 s. A grant of None still counts as
            // claimed.
            Record(board.Key, existing => new BoardCustodyRecord(
                board.Key,
                granted == CustodyCapability.None ? CustodyState.Lapsing : CustodyState.Held,
                granted,
                existing?.ClaimedAt ?? now,
                now));
            claimed++;
        }

        // All-zero counts, such as when no board has an address, return the shared Nothing
        // instance.
        return claimed == 0 && unsupported == 0 && silent == 0
            ? CustodySweep.Nothing
            : new CustodySweep(claimed, unsupported, silent);
    }

    /// <summary>Forgets one board's record.</summary>
    public void Forget(uint key)
    {
        lock (_gate)
        {
            _records.Remove(key);
        }
    }

    private void Record(uint key, Func<BoardCustodyRecord?, BoardCustodyRecord> update)
    {
        lock (_gate)
        {
            // Read and write happen under one lock, so two updates to the same key cannot
            // interleave.
            _records[key] = update(_records.GetValueOrDefault(key));
        }
    }
}
