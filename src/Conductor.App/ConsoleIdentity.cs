using System.Security.Cryptography;

namespace Conductor.App;

/// <summary>
/// The MQTT console's client identifier: generated once, stored in the home directory and
/// reused on every later start.
/// </summary>
public static class ConsoleIdentity
{
    private const string FileName = "mqtt-identity.txt";

    public static string Resolve(string homeDirectory)
    {
        var path = Path.Combine(homeDirectory, FileName);
        try
        {
            if (File.Exists(path))
            {
                // Trimming lets a trailing newline from a hand edit pass the check.
                var held = File.ReadAllText(path).Trim();
                // Anything without the prefix or over 40 characters is replaced by a fresh
                // identity.
                if (held.StartsWith("megaconsole-", StringComparison.Ordinal) && held.Length <= 40) return held;
            }
        }
        catch (IOException) { /* An unreadable file earns a fresh identity, not a refusal. */ }

        // 12-character prefix plus 8 lowercase hex characters gives 20 characters, well inside the
        // 40 accepted.
        var fresh = $"megaconsole-{RandomNumberGenerator.GetHexString(8, true)}";
        try
        {
            Directory.CreateDirectory(homeDirectory);
            File.WriteAllText(path, fresh);
        }
        catch (IOException) { /* A console that cannot persist still connects. */ }
        return fresh;
    }
}
