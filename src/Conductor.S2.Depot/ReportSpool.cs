using System.Text.Json;
using System.Text.Json.Serialization;

namespace Conductor.S2.Depot;

/// <summary>A console report, kept until it can be sent.</summary>
/// <remarks>
/// What is stored is the envelope exactly as it will be sent - never the raw
/// inventory.
/// </remarks>
public sealed class ReportSpool {
    /// Ceiling on queued reports; past it the older half goes.
    private const long DefaultCapBytes = 2 * 1024 * 1024;

    private readonly string _path;
    private readonly long _capBytes;
    private readonly Lock _gate = new();

    // A queued envelope is itself JSON - re-serialising it would change the bytes - so
    // the envelope travels as an embedded string, untouched.
    private sealed record SpooledReport {
        [JsonPropertyName("collectedAt")] public string CollectedAt { get; init; } = string.Empty;
        [JsonPropertyName("boards")] public int Boards { get; init; }
        [JsonPropertyName("fleetComplete")] public bool FleetComplete { get; init; }
        [JsonPropertyName("envelope")] public string Envelope { get; init; } = string.Empty;
    }

    private static readonly JsonSerializerOptions Compact = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public ReportSpool(string homeDirectory, long capBytes = DefaultCapBytes) {
        string dir = Path.Combine(homeDirectory, "reports");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "spool.jsonl");
        _capBytes = capBytes;
    }

    /// <summary>Queues a report. A storage fault is swallowed.</summary>
    public void Add(ConsoleReport report) {
        ArgumentNullException.ThrowIfNull(report);
        try {
            string line = JsonSerializer.Serialize(new SpooledReport {
                CollectedAt = report.CollectedAt,
                Boards = report.Boards,
                FleetComplete = report.FleetComplete,
                Envelope = report.Json
            }, Compact);
            using (_gate.EnterScope()) {
                // Trimming happens before the append, against the size already on disk, so the
                // file can exceed the cap by up to one line.
                TrimIfOversizeLocked();
                // One JSON object per line; the serializer escapes newlines inside the envelope
                // string, so an entry never spans lines.
                File.AppendAllText(_path, line + "\n");
            }
        } catch (Exception ex) when (ex is IOException or JsonException) {
            // The report goes unsent.
        }
    }

    /// <summary>The queued reports, oldest first. Unreadable lines are skipped - one
    /// bad entry must not strand the rest.</summary>
    public IReadOnlyList<ConsoleReport> Read() {
        using (_gate.EnterScope()) {
            if (!File.Exists(_path)) return Array.Empty<ConsoleReport>();
            var result = new List<ConsoleReport>();
            foreach (string line in File.ReadLines(_path)) {
                if (string.IsNullOrWhiteSpace(line)) continue;
                SpooledReport? rec = null;
                // A malformed line leaves rec null and is skipped rather than failing the whole
                // read.
                try { rec = JsonSerializer.Deserialize<SpooledReport>(line); } catch (JsonException) { }
                // Entries missing an envelope or a timestamp are dropped as well.
                if (rec is not null && !string.IsNullOrEmpty(rec.Envelope) && !string.IsNullOrEmpty(rec.CollectedAt))
                    result.Add(new ConsoleReport {
                        Json = rec.Envelope, CollectedAt = rec.CollectedAt,
                        Boards = rec.Boards, FleetComplete = rec.FleetComplete
                    });
            }
            return result;
        }
    }

    /// <summary>Removes the <paramref name="count"/> oldest queued reports - what a
    /// drain calls once those reports are confirmed delivered.</summary>
    public void DropOldest(int count) {
        if (count <= 0) return;
        using (_gate.EnterScope()) {
            if (!File.Exists(_path)) return;
            try {
                // Blank lines are filtered so that count applies to the same non-blank lines Count
                // reports.
                var lines = File.ReadAllLines(_path).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
                // Dropping as many as are queued, or more, removes the file instead of writing it
                // empty.
                if (count >= lines.Length) { File.Delete(_path); return; }
                File.WriteAllLines(_path, lines.Skip(count));
            } catch (IOException) { /* a leftover report is re-sent later */ }
        }
    }

    /// <summary>Removes every queued report.</summary>
    public void Clear() {
        using (_gate.EnterScope())
            try { if (File.Exists(_path)) File.Delete(_path); } catch (IOException) { }
    }

    public int Count() {
        using (_gate.EnterScope()) {
            // A read fault reports zero rather than throwing.
            try { return File.Exists(_path) ? File.ReadLines(_path).Count(l => !string.IsNullOrWhiteSpace(l)) : 0; }
            catch (IOException) { return 0; }
        }
    }

    /// <summary>
    /// Caller must hold _gate. File faults propagate to Add, which swallows them.
    /// </summary>
    private void TrimIfOversizeLocked() {
        var info = new FileInfo(_path);
        if (!info.Exists || info.Length < _capBytes) return;
        var lines = File.ReadAllLines(_path);
        // Halves by line count, not bytes: from 9 lines the oldest 4 go and the newest 5 stay.
        File.WriteAllLines(_path, lines.Skip(lines.Length / 2));
    }
}
