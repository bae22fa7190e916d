namespace Conductor.S2.Link;

/// <summary>
/// One classic CAN frame: an 11- or 29-bit identifier and up to eight data bytes.
/// </summary>
public readonly record struct CanFrame
{
    /// <summary>
    /// Data packed little-endian: byte i sits at bits 8i to 8i+7, so eight bytes fill the ulong
    /// exactly.
    /// </summary>
    private readonly ulong _data;

    private CanFrame(uint id, ulong data, int dlc, bool extended, bool remote)
    {
        Id = id;
        _data = data;
        Dlc = dlc;
        Extended = extended;
        Remote = remote;
    }

    public uint Id { get; }

    public int Dlc { get; }

    public bool Extended { get; }

    public bool Remote { get; }

    /// <summary>A frame of the payload's length; the identifier must fit the chosen format.</summary>
    public static CanFrame Create(uint id, ReadOnlySpan<byte> payload, bool remote = false, bool extended = false)
    {
        ulong data = 0;
        for (var i = 0; i < payload.Length; i++)
        {
            // Example: payload {0x01, 0x02} packs to 0x0201 with Dlc 2.
            data |= (ulong)payload[i] << (8 * i);
        }
        return new CanFrame(id, data, payload.Length, extended, remote);
    }

    /// <summary>Data byte <paramref name="index"/> (0 to <see cref="Dlc"/> - 1).</summary>
    public byte this[int index] => (byte)(_data >> (8 * index));

    /// <summary>Copies the <see cref="Dlc"/> data bytes to the start of <paramref name="destination"/>.</summary>
    public void CopyDataTo(Span<byte> destination)
    {
        // Writes exactly Dlc bytes. The destination must hold at least that many.
        for (var i = 0; i < Dlc; i++)
        {
            destination[i] = this[i];
        }
    }
}

/// <summary>A received frame and the adaptor-clock time it arrived.</summary>
public readonly record struct TimestampedFrame(CanFrame Frame, TimeSpan Timestamp);

/// <summary>An adaptor's counters at one moment.</summary>
public sealed record AdaptorStatistics(long FramesTransmitted, long FramesReceived, long FramingErrors,
    long DriverErrors, long ReceiveOverflows);
