using System.Globalization;
using Conductor.S2.Link;

namespace Conductor.App;

/// <summary>
/// The trace <c>can-scope --trace</c> records and <see cref="ReplayAdaptor"/> plays back: one frame a
/// line, <c>seconds id format data</c>, e.g. <c>0.512345 0D6 S 0905C0A801281B00</c>, where the
/// format is S (standard) or X (extended), with R after it for a remote frame.
/// </summary>
public static class CanTrace
{
    public static void Write(string path, List<TimestampedFrame> frames)
    {
        using var writer = new StreamWriter(path);
        writer.WriteLine("# can-scope trace: seconds id format data");
        // A frame carries at most 8 data bytes. Only the first Dlc of them are written, so a frame
        // with no data ends in an empty field.
        Span<byte> data = stackalloc byte[8];
        foreach (var (frame, at) in frames)
        {
            frame.CopyDataTo(data);
            // Six decimals keep microseconds. The invariant culture always uses '.' as the decimal
            // point, which is what Read parses back.
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"{at.TotalSeconds:0.000000} {frame.Id:X3} {(frame.Extended ? "X" : "S")}{(frame.Remote ? "R" : "")} {Convert.ToHexString(data[..frame.Dlc])}"));
        }
    }

    /// <summary>
    /// The file is read lazily as the result is enumerated, so a malformed line throws at that
    /// point, from Parse or FromHexString.
    /// </summary>
    public static IEnumerable<TimestampedFrame> Read(string path)
    {
        foreach (var line in File.ReadLines(path))
        {
            // Skips blank lines and the '#' header written by Write.
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            // Fields must be separated by exactly one space; a doubled space shifts every later
            // field.
            var parts = line.Split(' ');
            yield return new TimestampedFrame(
                CanFrame.Create(uint.Parse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    Convert.FromHexString(parts[3]), remote: parts[2].EndsWith('R'), extended: parts[2][0] == 'X'),
                TimeSpan.FromSeconds(double.Parse(parts[0], CultureInfo.InvariantCulture)));
        }
    }
}
