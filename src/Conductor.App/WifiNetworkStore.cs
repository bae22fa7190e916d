/*
 * Keeps the saved wifi networks as one JSON list, encoded as UTF-8 and passed through the
 * protector before it reaches a single file in the home directory. Save and Delete each load the
 * whole list through List, change it in memory and hand it to Write, which rewrites the file in
 * full.
 */
using System.Text.Json;
using Conductor.Entitlement;

namespace Conductor.App;

/// <summary>The wifi networks the user has saved, kept in one file protected at rest
/// (DPAPI unless another protector is given).</summary>
public sealed class WifiNetworkStore
{
    private const string FileName = "wifi-networks.bin";
    private readonly string _path;
    private readonly IAtRestProtector _protector;

    public WifiNetworkStore(string homeDirectory, IAtRestProtector? protector = null)
    {
        _path = Path.Combine(homeDirectory, FileName);
        _protector = protector ?? new DpapiProtector();
    }

    public IReadOnlyList<WifiNetwork> List()
    {
        if (!File.Exists(_path))
        {
            return Array.Empty<WifiNetwork>();
        }
        try
        {
            var json = _protector.Unprotect(File.ReadAllBytes(_path));
            return JsonSerializer.Deserialize<List<WifiNetwork>>(System.Text.Encoding.UTF8.GetString(json))
                   ?? new List<WifiNetwork>();
        }
        catch (Exception ex) when (ex is JsonException or FormatException or System.Security.Cryptography.CryptographicException)
        {
            // A file that cannot be unprotected or parsed reads as empty, so a later Save replaces
            // it with just the new network.
            return Array.Empty<WifiNetwork>();
        }
    }

    /// <summary>Saves a network, replacing any saved one with the same SSID.</summary>
    public void Save(WifiNetwork network)
    {
        ArgumentNullException.ThrowIfNull(network);
        var all = new List<WifiNetwork>(List());
        // Ordinal match, so "Home" and "home" are kept as separate entries.
        var existing = all.FindIndex(n => string.Equals(n.Ssid, network.Ssid, StringComparison.Ordinal));
        if (existing >= 0) { all[existing] = network; } else { all.Add(network); }
        Write(all);
    }

    public void Delete(string ssid)
    {
        var all = new List<WifiNetwork>(List());
        // Removes every match; with none, the file is still rewritten, or created when absent.
        all.RemoveAll(n => string.Equals(n.Ssid, ssid, StringComparison.Ordinal));
        Write(all);
    }

    private void Write(List<WifiNetwork> all)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
        var json = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(all));
        File.WriteAllBytes(_path, _protector.Protect(json));
    }
}
