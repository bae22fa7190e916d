using System.Globalization;
using System.Text;

namespace Conductor.Entitlement;

/// <summary>What this PC is, for a report or a file we keep for nobody else.</summary>
public sealed record DeviceFacts(string InstallId, string AppVersion, string Os, string Arch);

/// <summary>
/// The record of a failure that lived in a console window and went with it.
///
/// <para>
/// Written at the point of failure rather than handed to the unhandled-exception
/// hook, because the failures in this application are mostly not crashes: a
/// command the flow did not expect, a record it could not read, a board that
/// refused. Those used to leave no trace at all - the window held them and a
/// keypress discarded them.
/// </para>
///
/// <para>
/// <b>Not contingent on the consent question.</b> A file on the user's own disk
/// is not "gone as dust if the console is closed", and holding it is what makes
/// "nothing is gone" true. The switch that gates everything else here - whether
/// what is kept is also <i>sent</i> - is deliberately left alone: a person who
/// never answered the question has told us nothing about how they would answer.
/// </para>
/// </summary>
public sealed class CrashBundle
{
    /// <summary>The trail is the last few dozen steps, not the whole session.</summary>
    private const int BreadcrumbCount = 40;
    private readonly string _directory;
    /// <summary>
    /// Optional. Without a spool the trail is empty even when analytics is on.
    /// </summary>
    private readonly TelemetrySpool? _spool;

    public CrashBundle(string homeDirectory, TelemetrySpool? spool = null)
    {
        // Only the path is fixed here. Nothing touches the disk until Write.
        _directory = Path.Combine(homeDirectory, "crashes");
        _spool = spool;
    }

    /// <summary>Where bundles are kept. For display and for tests.</summary>
    public string Directory => _directory;

    /// <summary>Writes the report; <c>null</c> when the directory cannot be written to.</summary>
    public string? Write(Exception error, DeviceFacts device, bool analyticsOn, DateTime utcNow)
    {
        try
        {
            // Does nothing when the folder exists. Doing it on every write means a folder deleted
            // between failures comes back.
            System.IO.Directory.CreateDirectory(_directory);
            // Named to the second, so two reports written in the same second share a name and the
            // later one replaces the earlier.
            var name = "crash-" + utcNow.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture) + ".txt";
            var path = Path.Combine(_directory, name);
            // UTF-8 without a byte-order mark, so the file starts with the heading itself.
            File.WriteAllText(path, Compose(error, device, analyticsOn, utcNow), new UTF8Encoding(false));
            return path;
        }
        // The caller decides what to tell the person when no file could be written.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The visible text. Split out so it is testable without a disk.</summary>
    public string Compose(Exception error, DeviceFacts device, bool analyticsOn, DateTime utcNow)
    {
        var text = new StringBuilder()
            .Append("MegaConsole crash report\n")
            .Append("========================\n\n")
            .Append("when          : ").Append(utcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(" UTC\n")
            .Append("application   : ").Append(device.AppVersion).Append('\n')
            .Append("operating sys : ").Append(device.Os).Append("  ").Append(device.Arch).Append('\n')
            .Append("this PC       : install ").Append(device.InstallId).Append('\n');
        text.Append("\nWhat went wrong\n---------------\n");
        AppendChain(text, error);

        text.Append("\nWhat the application was doing\n------------------------------\n");
        // The switch decides only whether the trail is filled in. The rest of the report is
        // written either way.
        if (!analyticsOn)
        {
            // Said plainly rather than left silent - an empty trail with no
            // explanation reads exactly like a bug, and a trail we never promised
            // is evidence of nothing.
            text.Append("No trail was kept. Usage reporting is switched off on this PC, so\n")
                .Append("MegaConsole recorded nothing about what you were doing before the\n")
                .Append("fault. This is by your choice, not a fault in the report - the\n")
                .Append("details above are still worth sending us.\n");
        }
        else
        {
            var trail = ReadTrail();
            // With analytics on, an absent spool and an empty spool both show as nothing recorded.
            text.Append(trail.Count == 0
                ? "Nothing recorded yet this session.\n"
                : string.Join("\n", trail) + "\n");
        }

        text.Append("\nWhat to do with this file\n-------------------------\n");
        text.Append("Send it to us and we will read it. It contains no passwords, no files\n")
            .Append("of yours, and nothing about your layout beyond what is written above.\n");
        return text.ToString();
    }

    /// <summary>
    /// The last steps the application took, newest last, read from the spool
    /// already on this PC.
    ///
    /// <para>
    /// <b>Bounded in count</b>, and deliberately: the spool holds far more than a
    /// report needs, and this is the record of what was happening when the thing
    /// broke, not of the whole history.
    /// </para>
    /// </summary>
    private List<string> ReadTrail()
    {
        var trail = new List<string>();
        if (_spool == null) return trail;
        try
        {
            // Newest last, at most 40 entries. A spool of 100 entries yields entries 61 to 100.
            foreach (var entry in _spool.Read().TakeLast(BreadcrumbCount))
            {
                // The suffix appears only when a duration was recorded, e.g. " (250 ms)".
                var later = entry.DurationMs is { } ms ? $" ({ms} ms)" : string.Empty;
                trail.Add($"  {entry.At}  {entry.Kind}/{entry.Name}{later}");
            }
        }
        catch (IOException) { trail.Add("  (the activity trail could not be read)"); }
        return trail;
    }

    private static void AppendChain(StringBuilder text, Exception error)
    {
        // Walked rather than Linq'd, because the depth is the thing being bounded.
        var depth = 0;
        // At most five exceptions are written, the outermost and four inner causes. Anything
        // deeper is dropped.
        for (var current = error; current is not null && depth < 5; current = current.InnerException, depth++)
        {
            text.Append(depth == 0 ? string.Empty : "\ncaused by:\n");
            text.Append(current.GetType().FullName).Append(": ").Append(current.Message).Append('\n');
            // An exception that was never thrown has no stack trace, so only its type and message
            // appear.
            if (!string.IsNullOrWhiteSpace(current.StackTrace))
            {
                text.Append(current.StackTrace).Append('\n');
            }
        }
    }
}
