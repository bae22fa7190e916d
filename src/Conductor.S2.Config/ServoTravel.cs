namespace Conductor.S2.Config;

/// <summary>
/// How far a servo slot swings: a pulse inside 650-2350us, mapped onto 0-1 for editing
/// and clamped to the wire range when posted.
/// </summary>
public static class ServoTravel
{
    /// <summary>The lower end of a full swing.</summary>
    public const int MinUs = 650;

    /// <summary>The upper end of a full swing.</summary>
    public const int MaxUs = 2350;

    /// <summary>The lower end of the range a post carries.</summary>
    public const int WireMinUs = 600;

    /// <summary>See <see cref="WireMinUs"/>.</summary>
    public const int WireMaxUs = 2400;

    /// <summary>Maps a pulse onto 0-1 across the 650-2350 swing, which is not the 600-2400 the
    /// wire carries: a pulse outside the swing is clamped to its nearer end.</summary>
    public static double ToFraction(int us)
        => (Math.Clamp(us, MinUs, MaxUs) - MinUs) / (double)(MaxUs - MinUs);

    /// <summary>Inverse of <see cref="ToFraction"/>, whole microseconds.</summary>
    public static int FromFraction(double fraction)
        => (int)Math.Round(MinUs + Math.Clamp(fraction, 0, 1) * (MaxUs - MinUs), MidpointRounding.AwayFromZero);

    /// <summary>Clamps to the wire range - the value every config post and every servo write carries.</summary>
    public static int ClampUs(int us) => Math.Clamp(us, WireMinUs, WireMaxUs);

    /// <summary>The value posted: clamped to the wire range, an odd microsecond rounded up to
    /// the next even one.</summary>
    public static int OnTheWire(int us)
    {
        // Clamping runs before the even bump, and both wire ends are even, so the result never
        // leaves 600-2400: 2401 posts as 2400, 2399 as 2400.
        int clamped = ClampUs(us);
        // An odd pulse always moves up by one, never down, so 1501 posts as 1502.
        return clamped % 2 != 0 ? clamped + 1 : clamped;
    }
}
