namespace Conductor.S2.Hub;

/// <summary>
/// Run tuning for an update wave: polling and timeout intervals, the
/// concurrency mode, and optional session guard callbacks. Unset guards
/// mean no session, no freeze, no backup.
/// </summary>
public sealed record UpdateRunOptions
{
    /// <summary>How often board status is polled.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Per-board hard timeout.</summary>
    public TimeSpan BoardTimeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Update all targets at once instead of one after another.</summary>
    public bool Parallel { get; init; }

    /// <summary>Delay between starting boards.</summary>
    public TimeSpan StartInterval { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Time after which the next board is started.</summary>
    public TimeSpan NextBoardAfter { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>Whether an update session is active.</summary>
    public Func<bool>? SessionActive { get; init; }

    /// <summary>Whether channel and catalog changes are frozen.</summary>
    public Func<bool>? Frozen { get; init; }

    /// <summary>Backup step run before updating; false aborts.</summary>
    public Func<CancellationToken, Task<bool>>? Backup { get; init; }
}
