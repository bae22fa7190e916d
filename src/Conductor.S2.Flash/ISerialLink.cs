using System.IO.Ports;
using System.Text.Json;

namespace Conductor.S2.Flash;

/// <summary>The programming lead as the ROM protocol drives it: baud, the two reset wires, raw bytes.</summary>
public interface ISerialLink : IDisposable
{
    void Open(int baud);
    void ChangeBaud(int baud);
    void SetDtr(bool on);
    void SetRts(bool on);
    void DiscardInput();
    void Write(byte[] bytes);

    /// <summary>Whatever has arrived, without waiting; empty when nothing has.</summary>
    byte[] ReadAvailable();
}

/// <summary>A programming lead on a serial port of this PC.</summary>
public sealed class SystemSerialLink(string port) : ISerialLink
{
    private readonly SerialPort _port = new(port);

    public void Open(int baud)
    {
        _port.BaudRate = baud;
        _port.Open();
    }

    public void ChangeBaud(int baud) => _port.BaudRate = baud;
    public void SetDtr(bool on) => _port.DtrEnable = on;
    public void SetRts(bool on) => _port.RtsEnable = on;
    public void DiscardInput() => _port.DiscardInBuffer();
    public void Write(byte[] bytes) => _port.Write(bytes, 0, bytes.Length);

    public byte[] ReadAvailable()
    {
        var bytes = new byte[_port.BytesToRead];
        // Read can return fewer bytes than were asked for, so the array is cut to the count Read
        // reports.
        return bytes[..(bytes.Length == 0 ? 0 : _port.Read(bytes, 0, bytes.Length))];
    }

    public void Dispose() => _port.Dispose();
}

/// <summary>SLIP framing (RFC 1055) as the ESP32 ROM loader speaks it: C0 ends a frame, DB escapes C0 and DB.</summary>
public static class Slip
{
    private const byte End = 0xC0, Esc = 0xDB, EscEnd = 0xDC, EscEsc = 0xDD;

    public static byte[] Encode(byte[] packet)
    {
        // The capacity covers the two delimiters; escaped bytes grow the list beyond it. The
        // leading End closes off any noise the receiver has buffered; Reader discards the empty
        // frame this produces.
        var frame = new List<byte>(packet.Length + 2) { End };
        foreach (var b in packet)
        {
            if (b == End) frame.AddRange([Esc, EscEnd]);
            else if (b == Esc) frame.AddRange([Esc, EscEsc]);
            else frame.Add(b);
        }
        frame.Add(End);
        return [.. frame];
    }

    /// <summary>Reassembles frames from bytes arriving in arbitrary pieces.</summary>
    public sealed class Reader
    {
        /// <summary>
        /// This state survives between Feed calls, so a frame or an escape that is split across
        /// reads is completed by the next call.
        /// </summary>
        private readonly List<byte> _frame = [];
        private bool _escaped;

        /// <summary>The frames these bytes complete, unescaped and without delimiters.</summary>
        public IEnumerable<byte[]> Feed(byte[] bytes)
        {
            var done = new List<byte[]>();
            foreach (var b in bytes)
            {
                if (b == End)
                {
                    // Back-to-back End bytes, like the leading one Encode writes, never yield an
                    // empty frame.
                    if (_frame.Count > 0) done.Add([.. _frame]);
                    _frame.Clear();
                    _escaped = false;
                }
                else if (_escaped)
                {
                    // An escape followed by anything other than DC or DD passes that byte through
                    // unchanged.
                    _frame.Add(b == EscEnd ? End : b == EscEsc ? Esc : b);
                    _escaped = false;
                }
                else if (b == Esc) _escaped = true;
                else _frame.Add(b);
            }
            return done;
        }
    }
}

/// <summary>The log of serial flash operations: one JSON line per record in <c>&lt;home&gt;/serial-flash.jsonl</c>.</summary>
public sealed class SerialFlashLog(string homeDirectory)
{
    public string FilePath { get; } = Path.Combine(homeDirectory, "serial-flash.jsonl");

    public static string Timestamp() =>
        DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    public void Append(SerialFlashRecord record)
    {
        // This creates the home directory the first time a record is written.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The serializer's default output is unindented, so each record stays on a single line.
        File.AppendAllText(FilePath, JsonSerializer.Serialize(record) + "\n");
    }
}
