namespace Conductor.S2.Protocol;

/// <summary>
/// A board's announce: its product ID, address and firmware version.
/// </summary>
public sealed record Announce(byte ProductId, byte Ip0, byte Ip1, byte Ip2, byte Ip3, byte FirmwareMajor, byte Trailing) : S2Message
{
    /// <summary>Whether these bytes carry an address at all.</summary>
    public bool HasIp => Ip0 != 0 || Ip1 != 0 || Ip2 != 0 || Ip3 != 0;

    public string IpText => $"{Ip0}.{Ip1}.{Ip2}.{Ip3}";
}

/// <summary>A control message that this layer does not have a decoder for, by its subtype.</summary>
public sealed record UnknownControl(byte Subtype) : S2Message;

/// <summary>A frame read off the bus that this layer does not have a decoder for.</summary>
public sealed record UnknownMessage(byte Type) : S2Message;

/// <summary>A frame that broke a rule of its message type.</summary>
public sealed record NonConforming(string Reason) : S2Message;
