using Conductor.S2.Link;

namespace Conductor.S2.Protocol;

/// <summary>
/// What the host is allowed to put on the wire, enforced in code. A board renumbers itself
/// when a frame carries its own ID (SYS-12), so the host framer refuses anything outside
/// the one thing it should ever send: a standard data frame from the reserved host ID with
/// DLC 8.
/// </summary>
public static class HostTxPolicy
{
    /// <summary>The reserved host identifier.</summary>
    public const uint HostId = 2047;

    /// <summary>
    /// Refuse a frame the estate should never see from the host ID. Throws
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    public static void Validate(CanFrame frame)
    {
        // Checks run in this order, so a frame breaking several rules reports only the first one
        // hit.
        if (frame.Extended)
        {
            throw new InvalidOperationException(
                $"Host TX refused: extended identifier. System 2 is standard 11-bit only.");
        }
        if (frame.Remote)
        {
            throw new InvalidOperationException(
                $"Host TX refused: remote frame. SYS-21 - receivers decode RTR frames against " +
                $"stale buffer bytes, so the host never sends one.");
        }
        // Only the one ID passes; 2047 is the highest value an 11-bit standard identifier can
        // hold.
        if (frame.Id != HostId)
        {
            throw new InvalidOperationException(
                $"Host TX refused: identifier {frame.Id} is not the reserved host ID 2047. " +
                $"SYS-12 - transmitting with a board's ID makes that board renumber itself.");
        }
        // Exactly 8: longer lengths are refused as well as short ones.
        if (frame.Dlc != 8)
        {
            throw new InvalidOperationException(
                $"Host TX refused: DLC {frame.Dlc}. SYS-21 - short frames dispatch on stale " +
                $"bytes in every product; the host only ever emits DLC-8.");
        }
    }
}
