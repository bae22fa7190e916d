namespace Conductor.Runtime;

/// <summary>What a flight-recorder entry records.</summary>
public enum FlightEventKind
{
    /// <summary>A command taken from the command ring.</summary>
    Command,

    /// <summary>A request that was refused.</summary>
    Refused,

    /// <summary>A change of state: a turnout moving, a train stopping or starting.</summary>
    Transition,
}

/// <summary>
/// The tick thread's black box: the last <c>capacity</c> events in a fixed ring, written without
/// allocating so that recording never disturbs the tick it records.
/// </summary>
public sealed class FlightRecorder
{
    private readonly (long Tick, FlightEventKind Kind, int Code, int Subject, double Value)[] _entries;
    private long _written;

    public FlightRecorder(int capacity) => _entries = new (long, FlightEventKind, int, int, double)[capacity];

    /// <summary>Records one event, overwriting the oldest once the ring is full.</summary>
    public void Record(long tick, FlightEventKind kind, int code, int subject, double value = 0)
    {
        // _written only grows. With capacity 4096, the 4097th event lands in slot 0 and overwrites
        // the first.
        _entries[_written % _entries.Length] = (tick, kind, code, subject, value);
        // The count keeps growing past capacity, so it is the total recorded, not the number held.
        _written++;
    }
}
