using Conductor.S2.Link;

namespace Conductor.S2.Protocol;

/// <summary>
/// Decodes a frame by its type and subtype bytes. A type or control subtype that is not
/// part of System 2 becomes <see cref="UnknownMessage"/> or <see cref="UnknownControl"/>,
/// never an assumption.
/// </summary>
public static class S2Decoder
{
    /// <summary>Decode one validated frame. Anything off-contract comes back as a reason.</summary>
    public static S2Message Decode(CanFrame frame)
    {
        // These checks run before the switch, so every branch below may read bytes 0 to 7 without
        // checking the length.
        if (frame.Extended)
        {
            return new NonConforming("extended identifier - System 2 is standard 11-bit only");
        }
        if (frame.Remote)
        {
            // SYS-21: receivers decode RTR against stale buffer bytes; the estate sends none.
            return new NonConforming("remote frame - nothing in the estate sends RTR");
        }
        if (frame.Dlc != 8)
        {
            // Every sender pads to DLC 8 unconditionally.
            return new NonConforming($"short DLC {frame.Dlc} - products pad to 8 unconditionally");
        }

        // Casting a byte to an enum never fails, so a type other than 1, 8 or 9 reaches the
        // default arm.
        return (S2MessageType)frame[0] switch
        {
            S2MessageType.VPort => DecodeType1(frame),
            S2MessageType.Control => DecodeControl(frame),
            S2MessageType.Announce => new Announce(
                ProductId: frame[1],
                Ip0: frame[2],
                Ip1: frame[3],
                Ip2: frame[4],
                Ip3: frame[5],
                FirmwareMajor: frame[6],
                Trailing: frame[7]),
            _ => new UnknownMessage(frame[0]),
        };
    }

    private static S2Message DecodeType1(CanFrame frame)
    {
        // The vPort is big-endian: bytes 0x01 then 0x2C give 300.
        var vPort = (frame[1] << 8) | frame[2];
        // Byte 7 is ignored for a tag read. The bytes '0', '4', '2', '7' give tag 427.
        return IsDigit(frame[3]) && IsDigit(frame[4]) && IsDigit(frame[5]) && IsDigit(frame[6])
            // All four ASCII digits: an RFID tag as text, tag = d1000+d100+d10+d1.
            ? new RfidTagRead(vPort, ((frame[3] - '0') * 1000) + ((frame[4] - '0') * 100) + ((frame[5] - '0') * 10) + (frame[6] - '0'))
            : new VPortWrite(vPort, frame[3], frame[4], frame[5], frame[6], frame[7]);
    }

    private static S2Message DecodeControl(CanFrame frame)
    {
        // An undefined subtype falls to the default arm, as for byte 0.
        return (S2ControlType)frame[1] switch
        {
            S2ControlType.Presence => new PresenceProbe(),
            S2ControlType.GlobalOta => new GlobalUpdate(frame[2]),
            S2ControlType.CredentialsV3 => new CredentialV3Chunk(frame[2]),
            S2ControlType.CredentialsV4 => new CredentialV4Chunk(frame[2]),
            S2ControlType.SiteIdentity => new SiteIdentityChunk(frame[2]),
            _ => new UnknownControl(frame[1]),
        };
    }

    /// <summary>
    /// Only ASCII '0' to '9' pass.
    /// </summary>
    private static bool IsDigit(byte b) => b is >= (byte)'0' and <= (byte)'9';
}
