namespace Conductor.S2.Link;

/// <summary>
/// The USB-CAN-A serial framing (CH340 adaptor). A 20-byte settings packet
/// <c>AA 55 12 speed frametype filter[4] mask[4] mode 01 00 00 00 00 checksum</c> sets the bitrate
/// and the mode; a data frame is <c>AA</c>, <c>C0 | extended&lt;&lt;5 | remote&lt;&lt;4 | dlc</c>, the identifier
/// little-endian (2 bytes standard, 4 extended), the data and <c>55</c>, in both directions.
/// </summary>
public static class UsbCanAFraming
{
    public const byte Start = 0xAA, End = 0x55, DataFrame = 0xC0, SettingsLength = 20;

    /// <summary>The settings packet: bitrate, standard frames, accept everything, and the mode (0 normal, 2 silent).</summary>
    public static byte[] EncodeSettings(CanBitrate bitrate, CanBusMode mode)
    {
        // Only 125 kbit/s has a speed code here; any other bitrate throws.
        byte speed = bitrate switch
        {
            CanBitrate.Rate125K => 0x07,
            _ => throw new ArgumentOutOfRangeException(nameof(bitrate), bitrate, "The adaptor is only driven at 125 kbit/s."),
        };
        var packet = new byte[SettingsLength];
        packet[0] = Start;
        packet[1] = End;
        packet[2] = 0x12;                // variable-length protocol
        packet[3] = speed;
        packet[4] = 0x01;                // standard frames
        // ListenOnly maps to 2 (silent), every other mode to 0 (normal). The filter and mask bytes
        // 5 to 12 stay zero.
        packet[13] = mode == CanBusMode.ListenOnly ? (byte)0x02 : (byte)0x00;
        packet[14] = 0x01;
        // Checksum is the low byte of the sum of bytes 2 to 18, leaving out the AA 55 header. For
        // normal mode: 0x12+0x07+0x01+0x01 = 0x1B.
        var sum = 0;
        for (var i = 2; i < SettingsLength - 1; i++)
        {
            sum += packet[i];
        }
        packet[SettingsLength - 1] = (byte)sum;
        return packet;
    }

    /// <summary>One frame as the adaptor takes it.</summary>
    public static byte[] Encode(CanFrame frame)
    {
        var idBytes = frame.Extended ? 4 : 2;
        // Start, type and end bytes, plus id and data. A standard frame with 8 data bytes is 3+2+8
        // = 13 bytes.
        var packet = new byte[3 + idBytes + frame.Dlc];
        packet[0] = Start;
        // Dlc fills the low nibble. Example: an extended remote frame with Dlc 0 gives
        // 0xC0|0x20|0x10 = 0xF0.
        packet[1] = (byte)(DataFrame | (frame.Extended ? 0x20 : 0) | (frame.Remote ? 0x10 : 0) | frame.Dlc);
        for (var i = 0; i < idBytes; i++)
        {
            // Identifier little-endian. Bits above the 16 or 32 written are dropped.
            packet[2 + i] = (byte)(frame.Id >> (8 * i));
        }
        frame.CopyDataTo(packet.AsSpan(2 + idBytes));
        packet[^1] = End;
        return packet;
    }
}

/// <summary>
/// Reassembles frames from the adaptor's byte stream, which arrives in arbitrary pieces. Bytes that
/// do not make a frame are skipped up to the next start byte and counted in <see cref="FramingErrors"/>.
/// </summary>
public sealed class UsbCanAParser
{
    private readonly List<byte> _pending = [];

    public long FramingErrors { get; private set; }

    public IReadOnlyList<CanFrame> Push(ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            _pending.Add(b);
        }
        var frames = new List<CanFrame>();
        // The start and type bytes are needed before a packet's length is known.
        while (_pending.Count > 1)
        {
            if (_pending[0] != UsbCanAFraming.Start)
            {
                Resync();
                continue;
            }
            var type = _pending[1];
            int length;
            // A 0x55 after AA marks a settings echo. It is consumed whole but yields no frame.
            if (type == UsbCanAFraming.End)
            {
                length = UsbCanAFraming.SettingsLength;   // the adaptor echoing a settings packet
            }
            else if ((type & UsbCanAFraming.DataFrame) == UsbCanAFraming.DataFrame && (type & 0x0F) <= 8)
            {
                // Example: type 0xC8 (standard, Dlc 8) gives 3+2+8 = 13 bytes. A type without both
                // C0 bits, or with Dlc over 8, is no start and resyncs.
                length = 3 + ((type & 0x20) != 0 ? 4 : 2) + (type & 0x0F);
            }
            else
            {
                Resync();
                continue;
            }
            // Incomplete packet: keep the bytes and wait for the next Push.
            if (_pending.Count < length)
            {
                break;
            }
            if (type != UsbCanAFraming.End)
            {
                // Only data frames are checked for the end byte. A mismatch resyncs from the next
                // AA instead of trusting the length.
                if (_pending[length - 1] != UsbCanAFraming.End)
                {
                    Resync();
                    continue;
                }
                frames.Add(Decode(type));
            }
            _pending.RemoveRange(0, length);
        }
        return frames;
    }

    private CanFrame Decode(byte type)
    {
        var extended = (type & 0x20) != 0;
        var idBytes = extended ? 4 : 2;
        uint id = 0;
        for (var i = 0; i < idBytes; i++)
        {
            id |= (uint)_pending[2 + i] << (8 * i);
        }
        var data = _pending.GetRange(2 + idBytes, type & 0x0F).ToArray();
        return CanFrame.Create(id, data, remote: (type & 0x10) != 0, extended: extended);
    }

    /// <summary>Drops bytes up to the next start byte after the first; one error per run skipped.</summary>
    private void Resync()
    {
        // One error per call, however many bytes it drops.
        FramingErrors++;
        // The search starts at 1, so the AA that failed is dropped. With no AA left, everything
        // pending goes.
        var next = _pending.IndexOf(UsbCanAFraming.Start, 1);
        _pending.RemoveRange(0, next < 0 ? _pending.Count : next);
    }
}

/// <summary>Finds the USB-CAN-A adaptor (CH340, USB 1a86:7523) among the serial ports.</summary>
public static class UsbCanAPorts
{
    /// <summary>The adaptor's port, or null when none is plugged in.</summary>
    public static string? Locate()
    {
        const string ttys = "/sys/class/tty";
        // Without this sysfs directory, no port is found.
        if (!Directory.Exists(ttys))
        {
            return null;
        }
        // Sorted, so the first matching adaptor is picked the same way on every run.
        foreach (var tty in Directory.EnumerateDirectories(ttys).Order())
        {
            // device is the ttyUSB port; the USB device directory, holding idVendor and idProduct, sits above its interface.
            var device = Path.Combine(tty, "device", "..", "..");
            // Both ids must match. A port whose ids cannot be read is skipped.
            if (ReadId(device, "idVendor") == "1a86" && ReadId(device, "idProduct") == "7523")
            {
                return "/dev/" + Path.GetFileName(tty);
            }
        }
        return null;
    }

    private static string? ReadId(string device, string name)
    {
        var path = Path.Combine(device, name);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }
}
