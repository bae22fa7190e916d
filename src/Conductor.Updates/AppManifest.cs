using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Conductor.Updates;

/// <summary>
/// The manifest <c>conductor/conductorversion.json</c> announces - six keys:
/// <c>version, file, sha256, sig, date, notes</c>.
/// </summary>
public sealed record AppManifest
{
    /// <summary>The announced version - compared NUMERICALLY (<see cref="AppVersion.Compare"/>), never string-compared.</summary>
    [JsonPropertyName("version")]
    public required string Version { get; init; }

    /// <summary>Package filename, bucket-relative beside the manifest - the updater builds the full URL from this name.</summary>
    [JsonPropertyName("file")]
    public required string File { get; init; }

    /// <summary>Lowercase hex SHA-256 of the package bytes - compared BY VALUE after download; a mismatch means tampering or corruption, both fail loudly.</summary>
    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }

    /// <summary>Base64 RSA-PSS/SHA-256 signature over the package bytes.</summary>
    [JsonPropertyName("sig")]
    public required string Sig { get; init; }

    /// <summary>Release date - presentation only, never authority.</summary>
    [JsonPropertyName("date")]
    public string? Date { get; init; }

    /// <summary>One-line release note for logs and support - presentation only, never authority.</summary>
    [JsonPropertyName("notes")]
    public string? Notes { get; init; }

    /// <summary>
    /// Tolerant parse: unknown keys ignored, and an unparseable document (or one without a
    /// version or file) yields <c>null</c> - never an exception out of the update loop.
    /// </summary>
    public static AppManifest? Parse(string json)
    {
        try
        {
            // Because the members are required, a document missing version, file, sha256 or sig
            // throws JsonException and so yields null. Unknown keys are ignored.
            AppManifest? manifest = JsonSerializer.Deserialize<AppManifest>(json);
            // This also rejects a JSON null literal and an empty version or file. An empty sha256
            // or sig passes here but fails the updater's later checks.
            return manifest is { Version.Length: > 0, File.Length: > 0 } ? manifest : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
