using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Conductor.Entitlement;

/// <summary>
/// Remembers who the owner registered as, so the owner need not type the email again on a machine that
/// has already seen it.
/// </summary>
public sealed class Registration
{
    private readonly string _path;

    /// <summary>
    /// Every read reloads the file, so an email saved by Record shows at once. A missing,
    /// unreadable or malformed file counts as not registered.
    /// </summary>
    public bool Registered => TryLoad()?.Email is { Length: > 0 };

    public string? Email => TryLoad()?.Email is { Length: > 0 } e ? e : null;

    public void Record(string email)
    {
        var record = new RegistrationRecord
        {
            Email = email.Trim(),
            At = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        };

        // The whole file is rewritten each time, so only the latest email is kept.
        try { File.WriteAllText(_path, JsonSerializer.Serialize(record, Json)); }
        catch (IOException) { /* not losing an apply because a status file could not be written */ }
    }

    private RegistrationRecord? TryLoad()
    {
        if (!File.Exists(_path)) return null;

        try { return JsonSerializer.Deserialize<RegistrationRecord>(File.ReadAllText(_path)); }
        catch (Exception ex) when (ex is JsonException or IOException) { return null; }
    }

    public Registration(string homeDirectory)
    {
        // The folder is created up front so a later Record does not fail on a missing directory.
        Directory.CreateDirectory(homeDirectory);
        _path = Path.Combine(homeDirectory, "licensing-registration.json");
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private sealed record RegistrationRecord
    {
        [JsonPropertyName("email")] public string? Email { get; init; }
        [JsonPropertyName("at")] public string? At { get; init; }
    }
}
