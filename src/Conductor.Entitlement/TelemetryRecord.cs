using System.Text.Json;

namespace Conductor.Entitlement;

/// <summary>The appending half of the spool.</summary>
public sealed partial class TelemetrySpool
{
    /// <summary>Appends one event, sanitised, dropping the older half once the cap is reached.</summary>
    public void Record(TelemetryEvent evt)
    {
        // The lock keeps the trim and the append together, so concurrent callers cannot interleave
        // lines or trim mid-write.
        lock (_gate)
        {
            try
            {
                // Trimming first means the new event is never among the ones dropped.
                TrimIfOversizeLocked();
                // The trailing newline keeps exactly one serialised event per line.
                File.AppendAllText(_path, JsonSerializer.Serialize(Sanitise(evt), Compact) + "\n");
            }
            catch (IOException)
            {
                // The event goes uncounted.
            }
        }
    }
}

/// <summary>
/// The process-wide usage recorder: records into the spool only while the
/// person has switched usage reporting on.
/// </summary>
public static class Telemetry
{
    /// <summary>
    /// Stays null until Configure runs; until then Record does nothing.
    /// </summary>
    private static TelemetrySpool? _spool;

    /// <summary>Whether events are recorded.</summary>
    public static bool Enabled { get; private set; }

    public static void Configure(TelemetrySpool spool, bool enabled)
    {
        _spool = spool;
        // Configure may be called again to switch reporting off or to change the spool.
        Enabled = enabled;
    }

    public static void Record(string kind, string name, IReadOnlyDictionary<string, string>? detail = null, long? durationMs = null)
    {
        if (Enabled)
        {
            _spool?.Record(kind, name, detail, durationMs);
        }
    }
}
