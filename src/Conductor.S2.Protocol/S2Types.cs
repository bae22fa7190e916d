namespace Conductor.S2.Protocol;

/// <summary>Byte 0 of a System 2 frame: the top-level message type.</summary>
public enum S2MessageType : byte
{
    /// <summary>
    /// These values are the bytes on the wire. The decoder casts bytes 0 and 1 straight to these
    /// enums, so renumbering changes decoding.
    /// </summary>
    VPort = 1,
    Control = 8,
    Announce = 9,
}

/// <summary>Byte 1 of a type-8 control frame: its subtype (8/1 to 8/5).</summary>
public enum S2ControlType : byte
{
    Presence = 1,
    GlobalOta = 2,
    CredentialsV3 = 3,
    CredentialsV4 = 4,
    SiteIdentity = 5,
}

/// <summary>The state byte of a type-1 vPort write; above 3 the receiver defines the meaning.</summary>
public enum S2VPortValue : byte
{
    Off = 0,
    On = 1,
    Toggle = 2,
    InMotion = 3,
}
