using System.Text.Json;
using System.Text.Json.Serialization;
using Conductor.S2.Flash;

namespace Conductor.S2.Depot;

/// <summary>
/// One firmware product as the catalogue publishes it, in the same row shape the V3 origins
/// carry on the wire.
/// </summary>
public sealed record CatalogueProduct
{
    [JsonPropertyName("id")]
    public required int Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("folder")]
    public required string Folder { get; init; }

    [JsonPropertyName("prefix")]
    public required string Prefix { get; init; }

    /// <summary>
    /// The manifest's key on the origin for one channel and partition layout. Products with
    /// layout twins keep their 1536 layout manifests under a "-1536" sibling key.
    /// </summary>
    public string ManifestKey(string channel, PartitionLayoutKind layout)
    {
        // The -1536 suffix needs both a twin product and the Repart1536 layout. Folder "serv8"
        // with prefix "s8" on beta gives "serv8/s8early-1536.json". Any channel other than "beta"
        // gets the stable key.
        var suffix = HasLayoutTwins && layout == PartitionLayoutKind.Repart1536
            ? "-1536"
            : string.Empty;

        return string.Equals(channel, "beta", StringComparison.OrdinalIgnoreCase)
            ? $"{Folder}/{Prefix}early{suffix}.json"
            : $"{Folder}/{Prefix}version{suffix}.json";
    }

    /// <summary>Every manifest key this product serves - stable and beta, twin layouts included.</summary>
    public IEnumerable<(string Channel, PartitionLayoutKind Layout, string Key)> AllManifestKeys()
    {
        // Legacy keys are always listed; only twin products add the two 1536 keys.
        yield return ("stable", PartitionLayoutKind.Legacy1280, ManifestKey("stable", PartitionLayoutKind.Legacy1280));
        yield return ("beta", PartitionLayoutKind.Legacy1280, ManifestKey("beta", PartitionLayoutKind.Legacy1280));
        if (HasLayoutTwins)
        {
            yield return ("stable", PartitionLayoutKind.Repart1536, ManifestKey("stable", PartitionLayoutKind.Repart1536));
            yield return ("beta", PartitionLayoutKind.Repart1536, ManifestKey("beta", PartitionLayoutKind.Repart1536));
        }
    }

    static readonly string[] LayoutTwinFolders =
    [
        "serv8", "panel", "mini", "in32", "out32", "sold", "rfidd", "rfidr",
        "out64", "stka", "dcc", "relay8", "route",
    ];

    /// <summary>
    /// Folder names match without regard to case, so "Serv8" counts as a twin.
    /// </summary>
    public bool HasLayoutTwins => LayoutTwinFolders.Contains(Folder, StringComparer.OrdinalIgnoreCase);
}
