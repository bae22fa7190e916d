using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Conductor.Entitlement;

/// <summary>
/// Tells the user, once, that what they were already using reports back - and
/// records that they knew.
///
/// Shown <b>without</b> a button, and deliberately. While this software is in
/// beta, analytics is not something anybody chooses. It is on so that a
/// defective beta can be found and fixed, and it goes when the beta ends.
///
/// Without a button the one thing that could kill it - an audit finding that
/// data flowing before consent is a breach - cannot arise: there is no flow
/// before the consent. The user is told that the very first time the application
/// talks to anything of ours at all, and that is enough of a consent model for
/// beta testing.
///
/// What replaces it at the full release is a genuine choice; see DEC-0000073.
/// </summary>
public sealed class BetaNotice
{
    /// <summary>
    /// Indented so the consent file stays readable when opened by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;

    /// <summary>The wording. Deliver material - written to be shown plainly.</summary>
    public const string Text =
        "MegaConsole is a beta (preview) release.\n\n"
        + "So we can find and fix problems quickly, this beta reports back to RenlaVex "
        + "how the application is used: which screens you open, which operations you run, how "
        + "long they take, and any errors - together with your PC's operating system, this "
        + "application's version, and the country your internet connection is in.\n\n"
        + "It does NOT record what you type, your files, your passwords, or anything you do in "
        + "other applications.\n\n"
        + "This helps us ship a solid 1.0. You can read the detail on the MegaConsole page. "
        + "Continuing accepts beta reporting; it stops when the full release replaces this preview.";

    public BetaNotice(string homeDirectory)
    {
        // Created here so that Accept only has to write the file. This does nothing when the
        // directory already exists.
        Directory.CreateDirectory(homeDirectory);
        _path = Path.Combine(homeDirectory, "beta-consent.json");
    }

    /// <summary>True once the user has been shown <see cref="Text"/>.</summary>
    public bool Accepted => TryLoad() is { Accepted: true };

    public void Accept()
    {
        // Invariant culture and a literal Z keep the stamp in the same UTC form whatever the
        // user's locale.
        var record = new ConsentRecord { Accepted = true, At = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) };
        try
        {
            // Overwrites any earlier record in full.
            File.WriteAllText(_path, JsonSerializer.Serialize(record, Json));
        }
        // The notice will simply be shown again next launch - which is the right
        // failure mode for a notice.
        catch (IOException) { }
    }

    private ConsentRecord? TryLoad()
    {
        // A missing file, an unreadable file, malformed JSON or a literal null all come back as
        // null, so Accepted is false and the notice shows again.
        if (!File.Exists(_path)) return null;
        try { return JsonSerializer.Deserialize<ConsentRecord>(File.ReadAllText(_path)); }
        catch (Exception ex) when (ex is JsonException or IOException) { return null; }
    }

    private sealed record ConsentRecord
    {
        /// <summary>
        /// A missing "accepted" key deserialises as false.
        /// </summary>
        [JsonPropertyName("accepted")] public bool Accepted { get; init; }
        [JsonPropertyName("at")] public string? At { get; init; }
    }
}
