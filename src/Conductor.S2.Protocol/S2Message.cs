namespace Conductor.S2.Protocol;

/// <summary>
/// A decoded System 2 message.
/// </summary>
public abstract record S2Message;

/// <summary>A type-9 announce; <see cref="HasIp"/> tells a station with an IP address from a CAN-only one.</summary>
public sealed partial record Announce(byte ProductId, byte Ip0, byte Ip1, byte Ip2, byte Ip3,
    byte FirmwareMajor, byte Trailing) : S2Message
{
    /// <summary>Whether the announce carries an IP address.</summary>
    public bool HasIp => IpText != "0.0.0.0";

    public string IpText => $"{Ip0}.{Ip1}.{Ip2}.{Ip3}";
}

/// <summary>Type-1 vPort write: bytes 1-2 the vPort (high, low), byte 3 the state, 4-6 rgb, 7 background.</summary>
public sealed record VPortWrite(int VPort, byte State, byte Red, byte Green,
    byte Blue, byte Background) : S2Message;

/// <summary>Type-1 with four ASCII digits in bytes 3-6: an RFID tag as text, tag = d1000+d100+d10+d1.</summary>
public sealed record RfidTagRead(int VPort, int Tag) : S2Message;

/// <summary>8/1: the presence probe.</summary>
public sealed record PresenceProbe : S2Message;

/// <summary>8/2 carrying a code: 1 begins a global OTA, 3-6 are its phases, anything else an addressed port-dump request.</summary>
public sealed record GlobalUpdate(byte Code) : S2Message;

/// <summary>8/3: one chunk of the plaintext WiFi credentials.</summary>
public sealed record CredentialV3Chunk(byte Index) : S2Message;

/// <summary>8/4: one chunk of the WiFi credentials, or their header.</summary>
public sealed partial record CredentialV4Chunk(byte Index) : S2Message;

/// <summary>8/5: one step of the site identity exchange.</summary>
public sealed record SiteIdentityChunk(byte Step) : S2Message;

/// <summary>8/&lt;other&gt;: a control subtype nothing in the estate transmits.</summary>
public sealed record UnknownControl(byte Subtype) : S2Message;

/// <summary>Top-level type outside {1, 8, 9}: not part of System 2.</summary>
public sealed record UnknownMessage(byte Type) : S2Message;

/// <summary>A frame off the contract: extended identifier, remote frame, or non-8 DLC.</summary>
public sealed record NonConforming(string Reason) : S2Message;
