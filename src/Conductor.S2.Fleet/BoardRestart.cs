namespace Conductor.S2.Fleet;

/// <summary>How fast to ask a board during a restart, and how long to wait for one.</summary>
/// <remarks>
/// A board must be seen to go away and to come back on its own.
/// <para>
/// <see cref="Delay"/> and <see cref="Now"/> are the only ways a restart
/// waits or reads the clock, so both can be replaced.  The defaults are a
/// real sleep and the real clock.
/// </para>
/// </remarks>
public sealed record RestartPacing
{
    public TimeSpan Poll { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan AwayTimeout { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan BackTimeout { get; init; } = TimeSpan.FromSeconds(90);
    /// <summary>Consecutive misses that count as the board having gone away.</summary>
    public int MissesForAway { get; init; } = 2;
    /// <summary>
    /// The token is passed on, so cancelling ends a pending wait at once instead of sleeping out
    /// the poll.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } =
        (span, token) => Task.Delay(span, token);
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
}

/// <summary>What one board's restart turned out to be.</summary>
public sealed record RestartReport
{
    /// <summary>"restarted", "silent", "ignored", "refused", "unreachable" or "cancelled".</summary>
    public required string Outcome { get; init; }
    /// <summary>
    /// Empty rather than null by default.
    /// </summary>
    public IReadOnlyList<string> Detail { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Only the exact, case-sensitive text "restarted" counts; any other outcome, including a
    /// differently cased one, reads as not restarted.
    /// </summary>
    public bool Restarted => Outcome == "restarted";
}
