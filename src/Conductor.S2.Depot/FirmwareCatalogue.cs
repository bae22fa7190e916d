using System.Text.Json;

namespace Conductor.S2.Depot;

/// <summary>
/// The browse catalogue. The firmware server publishes its list as <c>fwProducts.json</c>; where
/// that cannot be read, the built-in list stands in.
///
/// Products are looked up by numeric id or by folder. Where a product is sold under a name other
/// than the one the list gives, the <see cref="SoldAs">sold name</see> replaces it.
/// </summary>
public static class FirmwareCatalogue
{
    /// <summary>Bucket root. Public, no credentials, anonymous <c>HEAD</c>/<c>GET</c>.
    /// The setting CONDUCTOR_FIRMWARE_ORIGIN names another.</summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("CONDUCTOR_FIRMWARE_ORIGIN") is { Length: > 0 } origin
            ? origin.TrimEnd('/')
            : "https://firmware-store.example";

    /// <summary>
    /// The same name that ProductsAsync requests, though there it is written out inline.
    /// </summary>
    public const string ProductsKey = "fwProducts.json";

    /// <summary>
    /// The catalogue to offer: the server's own list when it parses, otherwise the built-in one.
    /// </summary>
    public static IReadOnlyList<CatalogueProduct> Parse(string json)
    {
        List<CatalogueProduct>? listed;
        // Malformed JSON falls back to the built-in list.
        try { listed = JsonSerializer.Deserialize<List<CatalogueProduct>>(json); }
        catch (JsonException) { return BuiltIn; }

        // A JSON null or an empty array also falls back. Only a non-empty server list gets the
        // sold names applied here; BuiltIn already has them.
        return listed is { Count: > 0 } ? WithSoldNames(listed) : BuiltIn;
    }

    /// <summary>
    /// <see cref="SoldAs">Sold names</see> applied to any list, the server's included.
    /// </summary>
    public static IReadOnlyList<CatalogueProduct> WithSoldNames(
        IEnumerable<CatalogueProduct> products) =>
        [.. products.Select(product =>
            SoldAs.TryGetValue(product.Id, out var name) && product.Name != name
                ? product with { Name = name }
                : product)];

    /// <summary>
    /// The folder match ignores case and the first match wins. Returns null when no product
    /// matches.
    /// </summary>
    public static CatalogueProduct? ByFolder(IReadOnlyList<CatalogueProduct> products, string folder) =>
        products.FirstOrDefault(p => string.Equals(p.Folder, folder, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first product with this id, or null when there is none.
    /// </summary>
    public static CatalogueProduct? ById(IReadOnlyList<CatalogueProduct> products, int id) =>
        products.FirstOrDefault(p => p.Id == id);

    // The names these products are sold under, by product id.
    private static readonly Dictionary<int, string> SoldAs = new()
    {
        [1]  = "IN-32",
        [2]  = "OUT-32",
        [20] = "out64",
    };

    /// <summary>
    /// The fields are id, list name, folder and prefix. Ids 1, 2 and 20 already carry their sold
    /// names, so WithSoldNames returns those entries unchanged.
    /// </summary>
    private static readonly (int Id, string Name, string Folder, string Prefix)[] Seed =
    [
        (1,  "IN-32",               "in32",   "in32"),
        (2,  "OUT-32",              "out32",  "out32"),
        (3,  "Kato/Stall Driver",   "stka",   "stka"),
        (5,  "Servo-8 Driver",      "serv8",  "serv8"),
        (6,  "RFID Reader",         "rfidr",  "rfidr"),
        (7,  "RFID Display",        "rfidd",  "rfidd"),
        (8,  "Relay Driver",        "relay8", "relay8"),
        (10, "Panel Controller",    "panel",  "panel"),
        (11, "DCC Decoder",         "dcc",    "dcc"),
        (14, "Route Processor",     "route",  "route"),
        (16, "Mini Panel",          "mini",   "mini"),
        (17, "Solenoid-4 Driver",   "sold",   "sold"),
        (20, "out64",               "out64",  "out64"),
        (21, "MegaSim",             "sim",    "sim"),
        (22, "AutoSignal",          "asig",   "asig"),
    ];

    /// <summary>
    /// Static initialisers run in textual order. BuiltIn must stay below SoldAs and Seed, or both
    /// would still be null when it is built.
    /// </summary>
    public static IReadOnlyList<CatalogueProduct> BuiltIn { get; } = WithSoldNames(
        Seed.Select(p => new CatalogueProduct { Id = p.Id, Name = p.Name, Folder = p.Folder, Prefix = p.Prefix }));
}
