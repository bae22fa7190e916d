using System.Globalization;
using Conductor.S2.Link;

namespace Conductor.S2.Protocol;

/// <summary>
/// Renders a captured frame as one human-readable summary line: a time, the identifier,
/// a label and a detail.
/// </summary>
public static class S2Describer
{
    /// <summary>Session-relative form: seconds since the session start, identifier, label, detail.</summary>
    public static string Describe(TimestampedFrame frame)
    {
        var (label, detail) = Render(S2Decoder.Decode(frame.Frame), frame.Frame);
        // Invariant culture keeps '.' as decimal mark: 1.5 s prints '+1.500000'; the ID pads to 4
        // columns, the label to 12.
        return string.Create(CultureInfo.InvariantCulture,
            $"+{frame.Timestamp.TotalSeconds:0.000000}  {frame.Frame.Id,4}  {label,-12} {detail}");
    }

    /// <summary>Wall-time form: the session start plus the frame's offset.</summary>
    public static string Describe(TimestampedFrame frame, DateTime sessionStart)
    {
        var (label, detail) = Render(S2Decoder.Decode(frame.Frame), frame.Frame);
        // Only the time of day is printed, so a session crossing midnight shows times wrapping to
        // 00.
        return string.Create(CultureInfo.InvariantCulture,
            $"{sessionStart + frame.Timestamp:HH:mm:ss.ffffff}  {frame.Frame.Id,4}  {label,-12} {detail}");
    }

    /// <summary>
    /// Arms match top to bottom, so each property-pattern arm must stay above the general arm for
    /// its type.
    /// </summary>
    private static (string Label, string Detail) Render(S2Message message, CanFrame frame) => message switch
    {
        PresenceProbe => ("probe", "who is out there? (8/1)"),
        Announce { HasIp: true } a => ("announce", $"{S2Products.Describe(a.ProductId)} v{a.FirmwareMajor} at {a.IpText}"),
        Announce a => ("announce", $"{S2Products.Describe(a.ProductId)} v{a.FirmwareMajor}, no WiFi (CAN only)"),
        VPortWrite w => ($"vPort {w.VPort}", DescribeState(w)),
        RfidTagRead r => ($"vPort {r.VPort}", string.Create(CultureInfo.InvariantCulture, $"RFID tag {r.Tag:0000}")),
        GlobalUpdate { Code: 1 } => ("control 8/2", "global OTA begin (broadcast)"),
        GlobalUpdate { Code: >= 3 and <= 6 } g => ("control 8/2", $"global OTA phase {g.Code - 2}"),
        GlobalUpdate g => ("control 8/2", $"code {g.Code} - addressed port-dump request (inert in shipping firmware)"),
        CredentialV3Chunk c => ("cred v3", $"chunk {c.Index}/8 (plaintext WiFi credentials)"),
        CredentialV4Chunk { IsHeader: true } => ("cred v4", "header (XOR over the 100 payload bytes)"),
        CredentialV4Chunk c => ("cred v4", $"chunk {c.Index}/20 (plaintext WiFi credentials)"),
        SiteIdentityChunk s => ("site id", $"step {s.Step} (8/5)"),
        UnknownControl u => ("control 8/?", $"subtype {u.Subtype} - nothing in the estate transmits this"),
        UnknownMessage m => ("type ?", $"top-level type {m.Type} - not part of System 2"),
        NonConforming n => ("nonconform", n.Reason),
        // Any other message falls back to the raw payload bytes.
        _ => ("?", FormatHex(frame)),
    };

    private static string DescribeState(VPortWrite write)
    {
        // Values with no named case fall to the last arm rather than failing.
        var state = (S2VPortValue)write.State switch
        {
            S2VPortValue.Off => "off",
            S2VPortValue.On => "on",
            S2VPortValue.Toggle => "toggle",
            S2VPortValue.InMotion => "in-motion/flash/aspect - receiver-defined, SYS-30",
            _ => "receiver-defined value",
        };
        var detail = $"state {write.State} ({state})";
        // Colours are shown only when one is non-zero.
        if (write.Red != 0 || write.Green != 0 || write.Blue != 0 || write.Background != 0)
        {
            detail += $"  rgb {write.Red},{write.Green},{write.Blue} bg {write.Background}";
        }
        return detail;
    }

    private static string FormatHex(CanFrame frame)
    {
        var hex = new string[frame.Dlc];
        for (var i = 0; i < frame.Dlc; i++)
        {
            hex[i] = frame[i].ToString("X2", CultureInfo.InvariantCulture);
        }
        return string.Join(' ', hex);
    }
}
