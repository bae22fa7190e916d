using System.Text;

namespace Conductor.S2.Protocol;

/// <summary>
/// One credential frame, by its index.
/// </summary>
public sealed partial record CredentialV4Chunk
{
    /// <summary>
    /// Index 0 is the v4 header frame with the XOR check. Data frames use indices 1 to 20.
    /// </summary>
    public bool IsHeader => Index == 0;
}

/// <summary>
/// Builds the frames that give a board Wi-Fi credentials.
/// </summary>
public static class WifiShare
{
    /// <summary>
    /// The capacities credentials are stored at on a board that holds them.
    /// </summary>
    public const int MaxSsidBytes = 32, MaxPasswordBytes = 64;

    /// <summary>
    /// The frames that give a board credentials, in the order they go on the bus.
    /// </summary>
    /// <remarks>
    /// A name and password of up to 19 bytes each go out as protocol v3 frames; anything longer goes
    /// out as protocol v4 frames.
    /// </remarks>
    public static IReadOnlyList<Link.CanFrame> CredentialFrames(string ssid, string password)
    {
        // Names are sent as UTF-8 bytes.
        ArgumentNullException.ThrowIfNull(ssid);
        ArgumentNullException.ThrowIfNull(password);
        // The limits below count UTF-8 bytes, not characters. A 19-character name containing one
        // two-byte character is 20 bytes and goes out as v4.
        byte[] n = Encoding.UTF8.GetBytes(ssid), p = Encoding.UTF8.GetBytes(password);
        // Only the name must be non-empty. An empty password is sent as an all-zero field.
        if (n.Length == 0)
        {
            throw new InvalidOperationException("The network name is empty.");
        }

        if (n.Length > MaxSsidBytes)
        {
            throw new InvalidOperationException($"The network name is longer than boards can store ({MaxSsidBytes} characters).");
        }
        if (p.Length > MaxPasswordBytes)
        {
            throw new InvalidOperationException($"The password is longer than boards can store ({MaxPasswordBytes} characters).");
        }

        // A field longer than 19 bytes can only go out as v4 frames.
        return n.Length > 19 || p.Length > 19 ? V4(n, p) : V3(n, p);
    }

    /// <summary>
    /// The frames that put the credentials back the way a freshly erased board has them: this is
    /// exactly what <see cref="CredentialFrames"/> sends for "NotSet" and "NoPass", as v3 frames.
    /// </summary>
    public static IReadOnlyList<Link.CanFrame> RevokeFrames() =>
        V3(Encoding.ASCII.GetBytes("NotSet"), Encoding.ASCII.GetBytes("NoPass"));

    /// <summary>
    /// Protocol v4: a header frame carrying an XOR check over both fields, then seven frames of the
    /// name and thirteen of the password.
    /// </summary>
    private static List<Link.CanFrame> V4(byte[] ssid, byte[] pass)
    {
        // One XOR check across every data byte.
        byte[] n = Field(ssid, 35), p = Field(pass, 65);
        // The fields are 35 and 65 bytes wide, which is seven and thirteen frames of five. Zero
        // padding leaves an XOR unchanged, so the check depends only on the name and password
        // bytes.
        byte check = 0;
        foreach (byte b in n)
        {
            check ^= b;
        }

        foreach (byte b in p)
        {
            check ^= b;
        }

        // The list holds 21 frames: the header, then 7 name frames, then 13 password frames. The
        // check goes in byte 3.
        List<Link.CanFrame> frames = new(21) { Link.CanFrame.Create(HostTxPolicy.HostId, [8, 4, 0, check, 0, 0, 0, 0]) };
        for (int i = 0; i < 7; i++)
        {
            frames.Add(Frame(4, (byte)(i + 1), n, i * 5));
        }

        for (int i = 0; i < 13; i++)
        {
            // Password indices continue at 8 to 20, so the index alone tells the two fields apart.
            frames.Add(Frame(4, (byte)(i + 8), p, i * 5));
        }

        return frames;
    }

    private static List<Link.CanFrame> V3(byte[] ssid, byte[] pass)
    {
        // Fields are fixed width and zero filled.
        byte[] n = Field(ssid, 20), p = Field(pass, 20);
        // Each field is four frames of five bytes. Because v3 is only used up to 19 bytes, every
        // field ends in at least one zero byte.
        List<Link.CanFrame> frames = new(8);

        // Indices 1-4 are the SSID fragments, 5-8 the password fragments.
        for (int i = 0; i < 4; i++)
        {
            frames.Add(Frame(3, (byte)(i + 1), n, i * 5));
        }

        for (int i = 0; i < 4; i++)
        {
            frames.Add(Frame(3, (byte)(i + 5), p, i * 5));
        }

        return frames;
    }

    /// <summary>
    /// A value padded with zeros to its fixed width.
    /// </summary>
    private static byte[] Field(byte[] value, int size)
    {
        byte[] field = new byte[size];
        // CopyTo throws if the value is longer than the field. Callers size fields above the
        // length limits: 19 into 20, 32 into 35 and 64 into 65.
        value.CopyTo(field, 0);
        return field;
    }

    /// <summary>
    /// One data frame: <c>08</c>, the protocol, the index and five bytes of the field from the offset.
    /// </summary>
    private static Link.CanFrame Frame(byte protocol, byte index, byte[] field, int offset) =>
        Link.CanFrame.Create(HostTxPolicy.HostId, [8, protocol, index, field[offset], field[offset + 1],
            field[offset + 2], field[offset + 3], field[offset + 4]]);

    /// <summary>The spacing the credential frames are sent at.</summary>
    public static readonly TimeSpan FrameSpacing = TimeSpan.FromMilliseconds(10);
}
