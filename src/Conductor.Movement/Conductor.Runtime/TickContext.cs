namespace Conductor.Runtime;

/// <summary>Something the kernel ticks: one call per tick, on the tick thread.</summary>
public interface ITickTarget
{
    /// <summary>
    /// The context is passed by readonly reference, so the struct is not copied for each call.
    /// </summary>
    void Tick(in TickContext context);
}

/// <summary>What one tick is told: its number, the seconds since the last tick and since the first.</summary>
public readonly record struct TickContext(long Tick, double DeltaSeconds, double ElapsedSeconds);
