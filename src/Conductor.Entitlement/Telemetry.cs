using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Conductor.Entitlement;

/// <summary>
/// One instrumented event: something that actually ran, in this build, on this controller.
/// There is no install identifier, user name, file path or network address among its fields.
/// </summary>
public sealed record TelemetryEvent
{
    /// <summary>UTC, ISO 8601 (yyyy-MM-dd'T'HH:mm:ss'Z').</summary>
    [JsonPropertyName("t")] public required string At { get; init; }

    /// <summary>The kind of event.</summary>
    [JsonPropertyName("kind")] public required string Kind { get; init; }

    /// <summary>The specific name within the kind: the function or product being counted.</summary>
    [JsonPropertyName("name")] public required string Name { get; init; }

    /// <summary>Small key->value context.</summary>
    [JsonPropertyName("detail")]
    public IReadOnlyDictionary<string, string>? Detail { get; init; }

    /// <summary>Milliseconds, client clock: how long the operation took.</summary>
    [JsonPropertyName("ms")] public long? DurationMs { get; init; }
}

/// <summary>
/// Local accumulation of telemetry events in a JSON-lines file under the caller's home directory.
/// </summary>
public sealed partial class TelemetrySpool
{
    /// <summary>
    /// 512 x 1024 = 524,288 bytes.
    /// </summary>
    private const long DefaultCapBytes = 512L * 1024L;
    private readonly string _path;
    private readonly long _capBytes;
    private readonly object _gate = new();

    public TelemetrySpool(string homeDirectory, long capBytes = DefaultCapBytes)
    {
        var dir = Path.Combine(homeDirectory, "telemetry");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "spool.jsonl");
        _capBytes = capBytes;
    }

    public void Record(string kind, string name, IReadOnlyDictionary<string, string>? detail = null, long? durationMs = null)
        => Record(new TelemetryEvent
        {
            At = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            Kind = kind, Name = name, Detail = detail, DurationMs = durationMs,
        });

    /// <summary>
    /// Everything currently spooled, oldest first. Lines that do not parse are skipped.
    /// </summary>
    public IReadOnlyList<TelemetryEvent> Read()
    {
        // _gate is shared by Read, Clear and Count, so within one instance a read never overlaps a
        // delete. It does not guard against other processes.
        lock (_gate)
        {
            if (!File.Exists(_path)) return Array.Empty<TelemetryEvent>();

            var all = new List<TelemetryEvent>();
            foreach (var line in File.ReadLines(_path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                TelemetryEvent? evt = null;
                // A line missing a required property also throws JsonException, so it is skipped
                // like any corrupt line.
                try { evt = JsonSerializer.Deserialize<TelemetryEvent>(line); } catch (JsonException) { /* skip corrupt */ }

                if (evt is not null) all.Add(evt);
            }
            return all;
        }
    }

    public void Clear()
    {
        lock (_gate) { if (File.Exists(_path)) File.Delete(_path); }
    }

    public int Count()
    {
        // Counts every non-blank line, including lines Read skips as unparseable, so Count can be
        // higher than Read().Count.
        lock (_gate) return File.Exists(_path) ? File.ReadLines(_path).Count(l => !string.IsNullOrWhiteSpace(l)) : 0;
    }

    /// <summary>Once the spool file reaches the byte cap, drops the older half of its lines.
    /// Caller must hold _gate.</summary>
    private void TrimIfOversizeLocked()
    {
        var file = new FileInfo(_path);
        // Trimming starts once the file reaches the cap, not only after it passes it.
        if (!file.Exists || file.Length < _capBytes) return;

        var lines = File.ReadAllLines(_path);
        // Keeps the newer half, with odd counts rounding in favour of what is kept: 9 lines drop 4
        // and keep 5. Blank lines count toward the halving.
        File.WriteAllLines(_path, lines.Skip(lines.Length / 2).ToArray());
    }

    /// <summary>Caps the number of detail pairs and the length of each detail value.</summary>
    private static TelemetryEvent Sanitise(TelemetryEvent evt)
    {
        // A null or empty detail is returned unchanged.
        if (evt.Detail is null || evt.Detail.Count == 0) return evt;

        var sanitised = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in evt.Detail)
        {
            // Keeps the first 12 pairs in the dictionary's enumeration order and drops the rest.
            if (sanitised.Count >= MaxDetailPairs) break;
            // A 250-character value keeps its first 200 characters.
            var trimmed = value.Length > MaxValueLength ? value[..MaxValueLength] : value;
            sanitised[key] = trimmed;
        }
        return evt with { Detail = sanitised };
    }

    /// <summary>The most detail pairs one event keeps.</summary>
    private const int MaxDetailPairs = 12;

    /// <summary>The most characters one detail value keeps.</summary>
    private const int MaxValueLength = 200;

    private static readonly JsonSerializerOptions Compact = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
}
