using System.Text.Json;
using Conductor.Entitlement;
using Conductor.S2.Mqtt;

namespace Conductor.App;

/// <summary>
/// The MQTT console's configured broker: host and port, stored as separate fields in
/// <c>broker.bin</c> and protected at rest.
/// </summary>
public sealed class BrokerStore
{
    private const string FileName = "broker.bin";
    private readonly string _path;
    private readonly IAtRestProtector _protector;

    public BrokerStore(string homeDirectory, IAtRestProtector? protector = null)
    {
        _path = Path.Combine(homeDirectory, FileName);
        _protector = protector ?? new DpapiProtector();
    }

    /// <summary>
    /// Reads the two fields back and lets <see cref="BrokerSettings.TryCreate"/> decide whether
    /// they make a usable broker. A file that cannot be unprotected or parsed gives nothing.
    /// </summary>
    public BrokerSettings? Load()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            // Only unprotect and parse failures become null below; an IOException from reading the
            // file still reaches the caller.
            var json = System.Text.Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(_path)));
            var stored = JsonSerializer.Deserialize<Stored>(json);
            // A document holding the JSON literal null deserializes to null and yields nothing, as
            // does one missing Host, which fails as required.
            return stored == null ? null : BrokerSettings.TryCreate(stored.Host, stored.Port);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or System.Security.Cryptography.CryptographicException)
        { return null; }
    }

    public void Save(BrokerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The containing directory may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = JsonSerializer.Serialize(new Stored { Host = settings.Host, Port = settings.Port });
        // Overwrites any previous file whole, so one save never leaves old fields behind.
        File.WriteAllBytes(_path, _protector.Protect(System.Text.Encoding.UTF8.GetBytes(json)));
    }

    public void Delete()
    {
        // Deleting when no broker is stored is a no-op.
        if (File.Exists(_path)) File.Delete(_path);
    }

    // A stored document without a port falls back to the unencrypted MQTT port 1883.
    private sealed record Stored
    {
        public required string Host { get; init; }
        public int Port { get; init; } = 1883;
    }
}
