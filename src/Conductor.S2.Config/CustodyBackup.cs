using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Conductor.S2.Fleet;

namespace Conductor.S2.Config;

/// <summary>
/// "Keep a backup of my boards, periodically, for as long as this runs", without the GUI.
/// This is the headless half - the part that runs with no operator.
///
/// The safety:
///
/// * Per-board dedupe against the stored hashes. Same device, same
///   exported bytes - the board counts as unchanged (<see cref="HashOf"/>).
/// * A board that's down today doesn't erase yesterday's restore point: the prune keeps
///   an older capture for as long as it holds the only copy of some board's settings.
///
/// Same folder as the GUI's own backups: one list to restore from, one place to look.
/// The prune below only ever touches files THIS scheduler wrote (labelled <see cref="Label"/>) -
/// a manual capture is never a pruning candidate.
///
/// The state file caches each board's capture hash; the daily runs then say
/// "unchanged" straight from it. Best-effort: a stale or missing state only costs a re-capture.
/// </summary>
public sealed class CustodyBackupScheduler
{
    public const string Label = "custody";
    public const int DefaultKeep = 8;

    public static readonly TimeSpan DefaultInterval = TimeSpan.FromDays(1);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _home;
    private readonly string _statePath;
    private readonly TimeSpan _interval;
    private readonly int _keep;

    public CustodyBackupScheduler(string home, TimeSpan? interval = null, int keep = DefaultKeep)
    {
        ArgumentNullException.ThrowIfNull(home);
        Directory.CreateDirectory(home);
        _home = home;
        _statePath = Path.Combine(home, "custody-backups.json");
        _interval = interval ?? DefaultInterval;
        // A keep below 1 is raised to 1, so Prune never deletes the first listed scheduled backup.
        _keep = Math.Max(1, keep);
    }

    /// <summary>When the last scheduled backup was stored, or null if never.</summary>
    public DateTimeOffset? LastCapture
    {
        get
        {
            var text = ReadState().LastCapture;
            if (text is null ||
                !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when))
                return null;
            return when;
        }
    }

    public bool ScheduledDue(DateTimeOffset now)
    {
        // A missing stored time, or one that does not parse, makes a capture due.
        return LastCapture is not { } when || now - when >= _interval;
    }

    /// <summary>
    /// Captures every board that isn't busy and stores one backup when there was no prior
    /// capture, any board's settings changed, or the interval is due.
    /// </summary>
    public async Task<CustodyCapture> RunAsync(
        IBoardApi api,
        Func<string, CancellationToken, Task<IWsConfigSession>> connectWs,
        IReadOnlyList<BackupTarget> targets,
        Func<BackupTarget, bool> isBusy, DateTimeOffset now, TextWriter console,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(isBusy);

        var notCaptured = new List<string>();
        var free = new List<BackupTarget>();

        foreach (var t in targets)
        {
            // Busy boards are not contacted, and they appear in Skipped on every return below.
            if (isBusy(t))
            {
                notCaptured.Add(NameOf(t) + ": busy - not captured this time");
            }
            else
            {
                free.Add(t);
            }
        }

        if (free.Count == 0)
        {
            return CustodyCapture.None(CustodyCaptureReason.NothingCaptured) with { Skipped = notCaptured };
        }

        var export = await FleetBackup.TakeAsync(api, connectWs, free, now, console, cancellationToken).ConfigureAwait(false);

        var state = ReadState();
        var known = new Dictionary<string, string>(state.Hashes ?? [], StringComparer.OrdinalIgnoreCase);
        var changed = new List<BoardBackup>();
        var boardCount = 0;
        foreach (var board in export.Boards)
        {
            // A board whose export is missing is not counted and keeps its old hash, so it is
            // judged against its last good capture.
            if (board.Export is null) continue;
            boardCount++;
            var key = KeyOf(board);
            var hash = HashOf(board);
            if (!known.TryGetValue(key, out var seen) ||
                !string.Equals(seen, hash, StringComparison.Ordinal))
                changed.Add(board);
            // The hash is updated for every captured board but persisted only when a backup is
            // stored below.
            known[key] = hash;
        }

        if (boardCount == 0)
        {
            return CustodyCapture.None(CustodyCaptureReason.NothingCaptured) with { Skipped = notCaptured };
        }

        var lastRunText = state.LastCapture;
        // The order sets the reason: no prior capture beats changed settings, which beats the
        // interval. A stored time that does not parse still counts as a prior capture here, though
        // ScheduledDue treats it as due.
        var reason = string.IsNullOrEmpty(lastRunText)
            ? CustodyCaptureReason.NoPriorCapture
            : changed.Count > 0
                ? CustodyCaptureReason.SettingsChanged
                : ScheduledDue(now) ? CustodyCaptureReason.Scheduled : CustodyCaptureReason.None;
        if (reason == CustodyCaptureReason.None)
        {
            return CustodyCapture.None(CustodyCaptureReason.NotDue) with { Skipped = notCaptured };
        }

        var keep = export with { Label = Label };
        var file = BackupStore.Save(_home, keep);
        // Pruned after saving, so the new backup is among the candidates. The first _keep entries
        // in BackupStore.List order are the ones kept.
        var pruned = Prune();

        // The state is written last; if writing fails, the next run reads the old hashes and
        // captures again.
        WriteState(new CustodyState
        {
            LastCapture = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            Hashes = known,
        });
        return new CustodyCapture(reason, file, keep, changed, notCaptured, pruned);
    }

    /// <summary>
    /// Deletes this scheduler's own backups beyond the newest ones kept, except an older
    /// one that still holds the only copy of some board's settings. Returns how many were deleted.
    /// </summary>
    public int Prune()
    {
        var ours = BackupStore.List(_home)
            .Where(s => string.Equals(s.Label, Label, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (ours.Count <= _keep)
        {
            return 0;
        }

        var covered = ours.Take(_keep)
            .SelectMany(s => s.Boards.Where(b => b.HasSettings).Select(BoardKey))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var deleted = 0;
        foreach (var old in ours.Skip(_keep))
        {
            // An older backup is kept if it holds a board no kept backup covers, and its boards
            // then count as covered. With keep 2, the first older backup holding the only copy of
            // board B is kept, and a still older one holding B is deleted.
            var onlyHere = old.Boards.Where(b => b.HasSettings).Select(BoardKey)
                .Where(k => !covered.Contains(k))
                .ToList();
            if (onlyHere.Count > 0)
            {
                foreach (var k in onlyHere)
                {
                    covered.Add(k);
                }
                continue;
            }

            try
            {
                BackupStore.Delete(_home, old.Path);
                deleted++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
            }
        }
        return deleted;
    }

    public static string KeyOf(BoardBackup board)
    {
        ArgumentNullException.ThrowIfNull(board);
        if (!string.IsNullOrEmpty(board.Mac))
            return "mac:" + board.Mac.ToUpperInvariant();
        if (board.CanId != 0)
            return "can:" + (board.CanId & 0x7FFu).ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(board.Hostname))
            return "host:" + board.Hostname.ToLowerInvariant();
        // Boards with no MAC, CAN id or hostname all share this key and overwrite each other's
        // hash.
        return "unknown";
    }

    public static string HashOf(BoardBackup board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // The zero character separates the two parts, so moving text from Export to Ws changes the
        // hash. The stored value is lower-case hex and is compared ordinally.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(board.Export + "\0" + board.Ws))).ToLowerInvariant();
    }

    private static string BoardKey(StoredBoardSummary board)
    {
        if (!string.IsNullOrEmpty(board.Mac))
            return "mac:" + board.Mac.ToUpperInvariant();
        if (board.CanId != 0)
            return "can:" + (board.CanId & 0x7FFu).ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(board.Hostname))
            return "host:" + board.Hostname.ToLowerInvariant();
        return "unknown";
    }

    private static string NameOf(BackupTarget target)
    {
        if (!string.IsNullOrEmpty(target.Name))
            return target.Name;
        if (!string.IsNullOrEmpty(target.Hostname))
            return target.Hostname;
        return "the board at " + target.Ip;
    }

    private CustodyState ReadState()
    {
        // A missing or unreadable state file reads as empty, so the next stored capture is
        // reported as NoPriorCapture.
        if (!File.Exists(_statePath))
        {
            return new CustodyState();
        }
        try
        {
            return JsonSerializer.Deserialize<CustodyState>(File.ReadAllText(_statePath)) ?? new CustodyState();
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            return new CustodyState();
        }
    }

    private void WriteState(CustodyState state)
    {
        try
        {
            File.WriteAllText(_statePath, JsonSerializer.Serialize(state, Json));
        }
        catch (IOException)
        {
        }
    }

    private sealed record CustodyState
    {
        [JsonPropertyName("lastCapture")]
        public string? LastCapture { get; init; }

        [JsonPropertyName("hashes")]
        public Dictionary<string, string>? Hashes { get; init; }
    }
}
