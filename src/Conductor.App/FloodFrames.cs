using Conductor.S2.Link;
using Conductor.S2.Protocol;

namespace Conductor.App;

/// <summary>
/// The traffic the flood test sends, and the only traffic it may send.
///
/// <para><b>Why a frame type at all, and why this one:</b> the decoder classifies
/// a board's traffic by id, and every classifying type already owned is TAKEN on
/// the LIVE bus - a type the tool invented, or reused, would read as board state
/// and could drive the fleet display. So the synthetic type sits OUTSIDE the range
/// every decoder classifies by id (architecture 9.7.9) - the same wiring as the
/// trace marker, and for the same reason: a type the decoders turn into board state
/// would put an invented verdict on that board's screen. MUST stay mirrored in
/// tools/zebra-bench.ps1 (SyntheticType) so the bench drives the exchange.</para>
///
/// <para>Layout of the 8 bytes: type 0xF2, "W2" (bytes easy to spot in a capture),
/// a big-endian sequence in bytes 3 to 6, then one byte making all eight XOR to
/// zero. The receiver checks the id, the length, the marker and the check byte, and
/// takes the sequence from bytes 3 to 6.</para>
/// </summary>
public static class FloodFrames
{
    public const byte FloodType = 0xF2;

    public static CanFrame Create(uint sequence)
    {
        Span<byte> data = stackalloc byte[8];
        data[0] = FloodType;
        data[1] = (byte)'W';
        data[2] = (byte)'2';
        // Big-endian: sequence 0x01020304 puts 01, 02, 03, 04 in bytes 3 to 6.
        data[3] = (byte)(sequence >> 24);
        data[4] = (byte)(sequence >> 16);
        data[5] = (byte)(sequence >> 8);
        data[6] = (byte)sequence;
        // Byte 7 is zeroed first because Xor folds it in. The result is then the XOR of bytes 0 to
        // 6, and storing it makes all eight XOR to zero.
        data[7] = 0;
        data[7] = Xor(data);
        var frame = CanFrame.Create(HostTxPolicy.HostId, data, extended: false, remote: false);

        // If this ever throws the wire classifies these bytes as state - and with no
        // board there is nothing else that would say so.
        HostTxPolicy.Validate(frame);
        return frame;
    }

    /// <summary>
    /// The sequence number of a received flood frame, or null when this frame is not
    /// one. A corrupt frame (right shape, wrong check byte) is counted as corrupt, not
    /// as a frame that never arrived, so the two can never be mistaken for one another.
    /// </summary>
    public static uint? TryReadSequence(CanFrame frame, out bool corrupt)
    {
        corrupt = false;
        // Any frame that fails this shape check is not a flood frame and leaves corrupt false.
        // Only the right shape with a bad check byte counts as corrupt.
        if (frame.Id != HostTxPolicy.HostId || frame.Dlc != 8 ||
            frame[0] != FloodType || frame[1] != (byte)'W' || frame[2] != (byte)'2')
            return null;

        Span<byte> data = stackalloc byte[8];
        frame.CopyDataTo(data);
        if (Xor(data) != 0)
        {
            corrupt = true;
            return null;
        }

        // The reverse of Create: bytes 01 02 03 04 in positions 3 to 6 give 0x01020304.
        return (uint)frame[3] << 24 | (uint)frame[4] << 16 | (uint)frame[5] << 8 | frame[6];
    }

    /// <summary>
    /// Returns the XOR of all eight bytes, which is zero for an intact frame. The span needs at
    /// least eight bytes.
    /// </summary>
    private static byte Xor(ReadOnlySpan<byte> data)
    {
        byte x = 0;
        foreach (var b in data[..7])
            x ^= b;
        return (byte)(x ^ data[7]);
    }
}
