namespace Conductor.S2.Config;

/// <summary>
/// Slow to fast, held at 1-200 on the wire and on the card as a 1-100 percent.
/// </summary>
public static class ServoSpeed
{
    /// <summary>
    /// Percent 1 stores as 1 and percent 100 as 200.
    /// </summary>
    public const int MinStored = 1;

    /// <summary>
    /// Stored 1-200 across percent 1-100: 50 stores as 99, and 99 shows as 50 again.
    /// </summary>
    public const int MaxStored = 200;

    /// <summary>Maps a 1-100 percent onto the integer the device takes.</summary>
    public static int ToStored(int percent)
        => (int)Math.Round(1 + (Math.Clamp(percent, 1, 100) - 1) * (MaxStored - 1) / 99.0, MidpointRounding.AwayFromZero);

    /// <summary>The percent a stored integer shows as.</summary>
    public static int ToPercent(int stored)
        => (int)Math.Round(1 + (Math.Clamp(stored, MinStored, MaxStored) - 1) * 99.0 / (MaxStored - 1), MidpointRounding.AwayFromZero);
}
