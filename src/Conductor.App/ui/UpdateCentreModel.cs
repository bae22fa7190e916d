using System.Linq;
using Conductor.Entitlement;
using Conductor.S2.Depot;
using Conductor.S2.Flash;

namespace Conductor.App;

/// <summary>
/// The Update centre's data: per catalogued product, the newest stable and
/// beta tags from its manifests, whether the stable image is already cached,
/// and the user's key — loaded off the UI thread (the manifests are network
/// reads).
/// </summary>
public sealed class UpdateCentreModel
{
    private readonly string _home;
    private readonly DepotStore _store;
    private readonly IHttpFetcher _fetcher;

    public UpdateCentreModel(string homeDirectory, DepotStore store, IHttpFetcher fetcher)
    {
        _home = homeDirectory;
        _store = store;
        _fetcher = fetcher;
    }

    /// <summary>The depot the detail view reads from.</summary>
    public DepotStore Store => _store;

    /// <summary>The user's verified key from home, or none.</summary>
    public VerifiedOwnerKey LoadKey()
    {
        KeyStore store = new(_home, new DpapiProtector());
        OwnerKeyFault fault;
        // The fault is discarded, and the gate below is built from whatever Load returned.
        return store.Load(DateOnly.FromDateTime(DateTime.UtcNow), out fault);
    }

    /// <summary>
    /// Per catalogued product, its newest stable/beta tags, whether the
    /// stable image is cached and its depot file count. The first failed
    /// network read turns the rest of the load offline.
    /// </summary>
    public async Task<UpdateCentreState> LoadAsync(CancellationToken ct)
    {
        VerifiedOwnerKey key = LoadKey();
        EntitlementGate gate = new(key);
        DepotSync sync = new(_fetcher, _store, gate);
        bool offline = false;
        IReadOnlyList<CatalogueProduct> products;
        try
        {
            products = await sync.ProductsAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            offline = true;
            // The built-in catalogue stands in, and every row then skips its manifest reads.
            products = FirmwareCatalogue.BuiltIn;
        }

        List<UpdateCentreRow> rows = new();
        foreach (CatalogueProduct product in products)
        {
            string? stableTag = null;
            bool stableCached = false;
            string? betaTag = null;
            // Once offline, the remaining products get no tags but still get their depot counts.
            if (!offline)
            {
                try
                {
                    List<ManifestRelease> catalogued = new();
                    // Every channel and layout manifest is pooled, so stable and beta tags come
                    // from all of them together.
                    foreach ((string channel, PartitionLayoutKind layout, _) in product.AllManifestKeys())
                    {
                        Manifest? manifest = await sync.ManifestAsync(product, channel, layout, ct)
                            .ConfigureAwait(false);
                        // A missing manifest is skipped without turning the load offline.
                        if (manifest is null)
                        {
                            continue;
                        }
                        IEnumerable<ManifestRelease> releases = manifest.Releases;
                        // Only the beta channel's manifest is filtered. Its non-beta releases
                        // still count toward the stable tag.
                        if (channel == "beta" && !gate.BetaVisible(product.Folder))
                        {
                            releases = releases.Where(static r => !r.Beta);
                        }
                        catalogued.AddRange(releases);
                    }

                    // Version decides first and BetaBuild breaks ties, so version 42 beats 41
                    // whatever the builds.
                    ManifestRelease? stable = Newest(catalogued.Where(static r => !r.Beta));
                    if (stable is not null)
                    {
                        stableTag = stable.Tag;
                        string? firmware = stable.Firmware;
                        stableCached = firmware != null && _store.Holds(product.Folder, firmware);
                    }
                    betaTag = Newest(catalogued.Where(static r => r.Beta))?.Tag;
                }
                catch (HttpRequestException)
                {
                    // A failure partway through a product drops everything collected for it. That
                    // row gets no tags, and later products make no network reads.
                    offline = true;
                }
            }
            rows.Add(new UpdateCentreRow
            {
                Folder = product.Folder,
                Name = product.Name,
                StableTag = stableTag,
                StableCached = stableCached,
                BetaTag = betaTag,
                DepotFiles = _store.Entries(product.Folder).Count,
            });
        }
        return new UpdateCentreState
        {
            Rows = rows,
            Key = key,
            Offline = offline,
            RememberedBoards = new FleetMemory(_home).Boards.Count,
        };
    }

    /// <summary>
    /// One product's detail by its folder — the catalogue read is
    /// offline-tolerant (the built-in catalogue stands in), and an unknown
    /// folder yields an empty, offline detail.
    /// </summary>
    public async Task<UpdateCentreDetail> LoadDetailAsync(string folder, CancellationToken ct)
    {
        EntitlementGate gate = new(LoadKey());
        DepotSync sync = new(_fetcher, _store, gate);
        IReadOnlyList<CatalogueProduct> products;
        try
        {
            products = await sync.ProductsAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            products = FirmwareCatalogue.BuiltIn;
        }

        // The live catalogue is looked up first. The built-in one catches a folder the origin no
        // longer lists.
        CatalogueProduct? product = FirmwareCatalogue.ByFolder(products, folder)
            ?? FirmwareCatalogue.ByFolder(FirmwareCatalogue.BuiltIn, folder);
        if (product is null)
        {
            // Unknown folder: an empty detail marked offline, with no manifest read attempted.
            return new UpdateCentreDetail { Releases = Array.Empty<DetailRelease>(),
                DepotFiles = Array.Empty<DepotEntry>(), Offline = true };
        }
        return await LoadDetailAsync(product, ct).ConfigureAwait(false);
    }

    /// Offline-tolerant per-product detail: a manifest that cannot be read
    /// marks the detail offline, and the depot files are still listed.
    public async Task<UpdateCentreDetail> LoadDetailAsync(
        CatalogueProduct product, CancellationToken ct)
    {
        EntitlementGate gate = new(LoadKey());
        DepotSync sync = new(_fetcher, _store, gate);
        bool offline = false;
        Dictionary<string, DetailRelease> releases = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string channel, PartitionLayoutKind layout, string url) in product.AllManifestKeys())
        {
            // Non-beta channels are always visible. A beta manifest is hidden only when the gate
            // refuses the folder.
            bool betaVisible = channel != "beta" || gate.BetaVisible(product.Folder);
            Manifest? manifest = null;
            try
            {
                manifest = await sync.ManifestAsync(product, channel, layout, ct)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                // A failed manifest is treated as empty. The loop goes on to the remaining
                // manifests.
                offline = true;
            }
            foreach (ManifestRelease release in manifest?.Releases ?? Array.Empty<ManifestRelease>())
            {
                if (release.Beta && !betaVisible)
                {
                    continue;
                }
                // An explicit release layout wins. Otherwise a product with layout twins takes the
                // layout of the manifest it came from, and a product without twins gets none.
                string? twin = release.Layout ?? (product.HasLayoutTwins
                    ? (layout == PartitionLayoutKind.Repart1536 ? "repart1536" : "legacy1280")
                    : null);
                // Example: tag "4.2" from the Repart1536 manifest of a twinned product keys as
                // "4.2|repart1536". A product without twins keys as "4.2|".
                string key = release.Tag + "|" + (twin ?? string.Empty);
                // Keys compare case-insensitively, so "V4.2|" and "v4.2|" collide. AllManifestKeys
                // order decides which one is kept.
                if (releases.ContainsKey(key))
                {
                    continue; // first wins
                }
                releases[key] = new DetailRelease
                {
                    Tag = release.Tag,
                    Version = release.Version,
                    Beta = release.Beta,
                    BetaBuild = release.BetaBuild,
                    LayoutId = twin,
                    Date = release.Date,
                    Summary = release.Summary,
                    Notes = release.Notes,
                    Held = release.Firmware != null
                        && _store.Holds(product.Folder, release.Firmware!),
                    IsMigrator = RecoveryTargets.IsMigrator(release),
                };
            }
        }
        return new UpdateCentreDetail
        {
            Releases = OrderNewestFirst(releases.Values),
            DepotFiles = _store.Entries(product.Folder).Values
                .OrderBy(static e => e.Name, StringComparer.OrdinalIgnoreCase).ToArray(),
            Offline = offline,
        };
    }

    /// <summary>The newest (by CI integer then beta build) of a tag set.</summary>
    public static ManifestRelease? Newest(IEnumerable<ManifestRelease> releases)
        => releases.OrderByDescending(static r => r.Version)
            .ThenByDescending(static r => r.BetaBuild ?? 0).FirstOrDefault();

    /// Newest-first: version desc, then stable before beta, then build desc,
    /// then layout id.
    public static IReadOnlyList<DetailRelease> OrderNewestFirst(IEnumerable<DetailRelease> releases)
    {
        List<DetailRelease> ordered = new();
        ordered.AddRange(releases.OrderByDescending(static r => r.Version)
            .ThenBy(static r => r.Beta)
            .ThenByDescending(static r => r.BetaBuild ?? 0)
            .ThenBy(static r => r.LayoutId, StringComparer.Ordinal));
        return ordered;
    }

    /// <summary>Run a depot refresh, the app's sync path.</summary>
    public async Task<SyncReport> SyncAsync(IProgress<string> progress, CancellationToken ct)
    {
        EntitlementGate gate = new(LoadKey());
        DepotSync sync = new(_fetcher, _store, gate);
        // Syncs every product. Unlike the console command, there is no folder filter.
        return await sync.SyncAsync(progress, ct).ConfigureAwait(false);
    }

}

/// <summary>
/// One detail release row: tag · beta/stable · build/CI · layout · date ·
/// summary · notes · held · migrator flag.
/// </summary>
public sealed record DetailRelease
{
    public required string Tag { get; init; }
    public required int Version { get; init; }
    public bool Beta { get; init; }
    public int? BetaBuild { get; init; }
    public string? LayoutId { get; init; }
    public string? Date { get; init; }
    public string? Summary { get; init; }
    public string? Notes { get; init; }

    /// <summary>The manifest's released firmware is already in the depot.</summary>
    public bool Held { get; init; }

    /// <summary>Flags the migrator-bridge row.</summary>
    public bool IsMigrator { get; init; }
}

/// <summary>
/// One product's detail: its release rows newest-first plus its depot files.
/// </summary>
public sealed record UpdateCentreDetail
{
    public required IReadOnlyList<DetailRelease> Releases { get; init; }

    /// <summary>The files in the product's depot folder, sorted by name.</summary>
    public required IReadOnlyList<DepotEntry> DepotFiles { get; init; }

    /// <summary>At least one manifest could not be read (the depot is still shown).</summary>
    public bool Offline { get; init; }
}

/// <summary>A Wi-Fi network's name and password.</summary>
public sealed record WifiNetwork
{
    public required string Ssid { get; init; }
    public required string Password { get; init; }
}
