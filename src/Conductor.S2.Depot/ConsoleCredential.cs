using System.Text.Json;
using Conductor.Entitlement;

namespace Conductor.S2.Depot;

/// <summary>The identity the service issued this PC at <c>console-enrol</c>: what its requests are signed with.</summary>
/// <param name="CredentialId">The credential's id, sent with each signed request.</param>
/// <param name="Secret">The signing secret.</param>
/// <param name="IssuedAt">When the service issued it.</param>
public sealed record ConsoleCredential(string CredentialId, string Secret, string IssuedAt)
{
    /// <summary>Whether it has an id and a secret to sign with.</summary>
    public bool Usable => !string.IsNullOrWhiteSpace(CredentialId) && !string.IsNullOrWhiteSpace(Secret);
}

/// <summary>
/// Keeps this PC's <see cref="ConsoleCredential"/> in <c>keys/console.cred</c>, protected at rest.
/// </summary>
public sealed class ConsoleCredentialStore
{
    private readonly string _path;
    private readonly IAtRestProtector _protector;

    public ConsoleCredentialStore(string homeDirectory, IAtRestProtector? protector = null)
    {
        _path = Path.Combine(homeDirectory, "keys", "console.cred");
        // Without a protector given, DpapiProtector is used for both saving and loading.
        _protector = protector ?? new DpapiProtector();
    }

    /// <summary>The stored credential; null when there is none or it cannot be read back.</summary>
    public ConsoleCredential? Load()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            // A damaged file, bad JSON or a failed unprotect all read as no credential instead of
            // throwing, so the PC is simply treated as not enrolled.
            return JsonSerializer.Deserialize<ConsoleCredential>(_protector.Unprotect(File.ReadAllBytes(_path)));
        }
        catch (Exception ex) when (ex is JsonException or IOException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    public void Save(ConsoleCredential credential)
    {
        // The keys directory is created first. WriteAllBytes replaces any earlier credential.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(credential)));
    }

    public void Clear()
    {
        // Clearing when no file exists does nothing.
        if (File.Exists(_path)) File.Delete(_path);
    }
}
