using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Conductor.S2.Config;

/// <summary>
/// The shape of one editable product: the values the user edits and the
/// paths they are read from and written to. Schemas are JSON files embedded
/// as resources in this assembly.
/// </summary>
public sealed record ConfigSchema
{
    /// <summary>
    /// Case-insensitive property names let schema files use any key casing.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        // Schema files may carry // lines and /* */ blocks; they are skipped.
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    /// <summary>
    /// Lazy defers loading to first use and runs LoadAll once; if it throws, the same exception is
    /// rethrown on every later access.
    /// </summary>
    static readonly Lazy<IReadOnlyList<ConfigSchema>> All = new(LoadAll);

    /// <summary>
    /// All bundled product schemas, loaded once. Every schema embedded as
    /// a resource is returned - no hand-maintained registry to update when
    /// a new schema file is added.
    /// </summary>
    public static IReadOnlyList<ConfigSchema> Every => All.Value;

    static IReadOnlyList<ConfigSchema> LoadAll()
    {
        var asm = Assembly.GetExecutingAssembly();
        var all = new List<ConfigSchema>();

        // Every .json resource is read as a schema, so any other JSON file embedded here makes
        // loading fail. Resource order is not guaranteed, so when two schemas share a product id
        // or name, which one the lookups match first depends on it.
        var resources = asm.GetManifestResourceNames()
            .Where(n => n.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
        foreach (var res in resources)
        {
            // The name came from this assembly's own resource list, so the stream is expected to
            // exist.
            using var stream = asm.GetManifestResourceStream(res)!;
            // Deserialize gives null only for a literal null document; that is treated as a broken
            // resource rather than skipped.
            all.Add(JsonSerializer.Deserialize<ConfigSchema>(stream, Options)
                ?? throw new InvalidOperationException($"schema resource {res} deserialised to null"));
        }
        return all;
    }

    /// <summary>Looks a schema up by its ProductId or one of its
    /// AliasProductIds. Null for a product without a schema.</summary>
    public static ConfigSchema? ForProduct(int productId) =>
        All.Value.FirstOrDefault(s => s.ProductId == productId
            || s.AliasProductIds.Contains(productId));

    /// <summary>
    /// Looks a schema up by its product name, ignoring case. Null when no
    /// bundled schema claims the name.
    /// </summary>
    public static ConfigSchema? ForExportProduct(string product) =>
        All.Value.FirstOrDefault(s => s.Product.Equals(product,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>Short name shown in UI and logs.</summary>
    public required string Product { get; init; }

    /// <summary>The stable identifier a schema is looked up by.</summary>
    public required int ProductId { get; init; }

    /// <summary>
    /// Extra product keys resolving to this schema alongside
    /// <see cref="ProductId"/> in <see cref="ForProduct"/>. Empty by default.
    /// </summary>
    public IReadOnlyList<int> AliasProductIds { get; init; } = [];

    /// <summary>Optional free-text hint.</summary>
    public string? Note { get; init; }

    /// <summary>Where values are read from.</summary>
    public required string ReadPath { get; init; }

    /// <summary>Where edited values are written to.</summary>
    public required string WritePath { get; init; }

    /// <summary>Optional command used to save; null where there is none.</summary>
    public string? SaveCommand { get; init; }

    /// <summary>Optional WebSocket snapshot surface for this product.</summary>
    public WsSnapshot? Ws { get; init; }

    /// <summary>Optional routes-batched write spec; null for most schemas.</summary>
    public RoutesBatchSpec? RoutesBatch { get; init; }

    public required IReadOnlyList<SchemaGroup> Groups { get; init; }

    /// <summary>
    /// Loader scaffold - every property is assigned by the deserialiser;
    /// real schemas are JSON resources embedded in the assembly
    /// (see <see cref="Every"/>).
    /// </summary>
    public ConfigSchema() { }
}
