using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace Conductor.Entitlement;

/// <summary>Reads and, if it is the first run, writes the installation's <c>device.json</c>.</summary>
public sealed class DeviceIdentity
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;

    public DeviceIdentity(string homeDirectory)
    {
        // Creating the directory here lets Persist write the file later without creating it first.
        // It does nothing when the directory already exists.
        Directory.CreateDirectory(homeDirectory);
        _path = Path.Combine(homeDirectory, "device.json");
    }

    /// <summary>The install id, or <c>null</c> when there is nothing to read it from yet.</summary>
    public string? InstallIdOrNull() => TryLoad()?.InstallId;

    /// <summary>
    /// Returns the device record.
    /// </summary>
    /// <remarks>
    /// The install id survives every field-refresh - it is the part of the record that must not
    /// change - because it is the identity our keys, bind requests and updates are tied to. The
    /// fingerprint and the first-seen date are kept as well. The remaining fields are facts about
    /// the PC that can change and are therefore refreshed on each run rather than frozen at install.
    /// </remarks>
    public DeviceRecord Resolve(string appVersion)
    {
        DeviceRecord? existing = TryLoad();

        if (existing is not null)
        {
            // The `with` copy keeps InstallId, Fingerprint, FirstSeen and every other unlisted
            // field. Only the five listed fields are refreshed.
            DeviceRecord refreshed = existing with
            {
                Os = OsDescription(),
                Arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
                AppVersion = appVersion,
                Locale = System.Globalization.CultureInfo.CurrentUICulture.Name,
                TimeZone = TimeZoneInfo.Local.Id,
            };
            // A failed write is swallowed, so the refreshed record is still returned even when the
            // disk copy stays stale.
            Persist(refreshed);
            return refreshed;
        }

        DeviceRecord fresh = new()
        {
            InstallId = Guid.NewGuid().ToString("N"),
            Fingerprint = Fingerprint(),
            Os = OsDescription(),
            Arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            AppVersion = appVersion,
            Locale = System.Globalization.CultureInfo.CurrentUICulture.Name,
            TimeZone = TimeZoneInfo.Local.Id,
            FirstSeen = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture),
        };

        Persist(fresh);
        return fresh;
    }

    private DeviceRecord? TryLoad()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            DeviceRecord? record = JsonSerializer.Deserialize<DeviceRecord>(File.ReadAllText(_path));
            // A null or empty InstallId counts as absent. Resolve then mints a new identity and
            // overwrites the file.
            return record is { InstallId.Length: > 0 } ? record : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Unreadable = absent = identity starts again. 
            // Safe because the file is not a credential.
            return null;
        }
    }

    private void Persist(DeviceRecord record)
    {
        try
        {
            // Rewrites the whole file each time. Only IO and access failures are swallowed;
            // anything else propagates.
            File.WriteAllText(_path, JsonSerializer.Serialize(record, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cannot be written - the identity still holds for this session, and a failure here would keep the app off the air entirely
        }
    }

    private static string OsDescription() =>
        System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim();

    /// <summary>
    /// A stable summary of the machine - enough to tell crash reports apart, not enough to be a
    /// secret or for the app to depend on. Lower-case hex, 16 characters.
    /// </summary>
    private static string Fingerprint()
    {
        string machine;
        string user;
        try
        {
            machine = Environment.MachineName;
            user = Environment.UserName;
        }
        catch (InvalidOperationException)
        {
            // Both parts fall back to the same text, so every such machine hashes to the same
            // fingerprint.
            machine = user = "unknown";
        }

        // The prefix and the separators are part of the hashed input, so changing them changes
        // every new fingerprint. Existing records keep theirs, because it is computed only for a
        // fresh record.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes($"mp-device-v1|{machine}|{user}"));
        // SHA-256 gives 32 bytes, or 64 upper-case hex characters. The first 16 (8 bytes) are kept
        // and lower-cased.
        return Convert.ToHexString(digest).Substring(0, 16).ToLowerInvariant();
    }
}
