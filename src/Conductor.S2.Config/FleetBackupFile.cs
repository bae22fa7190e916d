/*
 * Writes a fleet backup as indented camelCase JSON and reads it back, refusing text that doesn't
 * parse, lacks the exact format tag, or carries a version above 1. Parse turns every refusal into
 * a FormatException, so callers handle one exception type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Conductor.S2.Config;

/// <summary>A stored fleet backup: every captured board, with the format tag and version.</summary>
public sealed record FleetBackupFile
{
    /// <summary>
    /// Case-insensitive property names let files whose keys differ only in letter case still load.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public string Format { get; init; } = "renlavex-fleet-backup";
    public int Version { get; init; } = 1;
    public required string Taken { get; init; }
    public string? Label { get; init; }
    public required IReadOnlyList<BoardBackup> Boards { get; init; }

    /// <summary>True when every board in the file had its settings captured.</summary>
    [JsonIgnore]
    public bool IsFullCoverage => Boards.All(b => b.Export is not null);

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    public static FleetBackupFile Parse(string json)
    {
        FleetBackupFile? file;
        try
        {
            file = JsonSerializer.Deserialize<FleetBackupFile>(json, Options);
        }
        catch (JsonException e)
        {
            // Wrapping keeps the parser's own message, so the caller still sees why the JSON was
            // refused.
            throw new FormatException("not a fleet backup file: " + e.Message);
        }
        if (file is null || file.Format != "renlavex-fleet-backup")
        {
            throw new FormatException("not a fleet backup file (missing the format tag)");
        }
        // Versions of 1 and below, including 0 or negative, pass; only newer files are refused.
        if (file.Version > 1)
        {
            throw new FormatException($"backup file is version {file.Version}; this build reads up to 1 - update MegaConsole");
        }
        return file;
    }
}
