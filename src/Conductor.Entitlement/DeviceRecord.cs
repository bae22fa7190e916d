using System.Text.Json.Serialization;

namespace Conductor.Entitlement;

/// <summary>What the application knows about the PC it is running on.</summary>
/// <remarks>
/// One file in the user profile, created on the first run and refreshed on every launch. It is
/// there so that a key can say which PC it works on, and so that a support conversation can open
/// with something better than "my PC". The install identity is the important part; the fingerprint
/// is secondary information inside it, never a secret and never used for anything that matters.
/// </remarks>
public sealed record DeviceRecord
{
    /// <summary>The record format, not the application version. Bumped only if a field's meaning changes.</summary>
    [JsonPropertyName("schema")]
    public int Schema { get; init; } = 1;

    /// <summary>
    /// The identity of this installation - what owner keys, bind requests and updates are tied to.
    /// 32 lower-case hex characters.
    /// </summary>
    [JsonPropertyName("installId")]
    public required string InstallId { get; init; }

    /// <summary>Secondary device information; never an identity, never a name.</summary>
    [JsonPropertyName("fingerprint")]
    public required string Fingerprint { get; init; }

    /// <summary>
    /// These JSON names, not the C# names, are what the file holds. Renaming one leaves existing
    /// files with the value under the old name and nothing under the new one.
    /// </summary>
    [JsonPropertyName("os")]
    public required string Os { get; init; }

    /// <summary>
    /// Like the other descriptive fields, this is written as a plain string. Nothing in this
    /// assembly compares it or decides anything from it.
    /// </summary>
    [JsonPropertyName("arch")]
    public required string Arch { get; init; }

    /// <summary>
    /// The record is rewritten on launch, so this holds whichever build wrote it last.
    /// </summary>
    [JsonPropertyName("appVersion")]
    public required string AppVersion { get; init; }

    [JsonPropertyName("locale")]
    public required string Locale { get; init; }

    /// <summary>The identifier of the local time zone, as the system reports it.</summary>
    [JsonPropertyName("timeZone")]
    public required string TimeZone { get; init; }

    /// <summary>When this installation was first run, UTC, <c>yyyy-MM-ddTHH:mm:ssZ</c>. Informational.</summary>
    [JsonPropertyName("firstSeen")]
    public required string FirstSeen { get; init; }
}
