using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Conductor.Entitlement;
using Conductor.S2.Flash;

namespace Conductor.S2.Depot;

/// <summary>What a sync run achieved.</summary>
public sealed record SyncReport
{
    public int ProductsChecked { get; set; }
    public List<string> Fetched { get; } = [];
    public int AlreadyHeld { get; set; }
    public List<string> Problems { get; } = [];

    public string Summary() =>
        string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0} products checked, {1} new images fetched, {2} already held, {3} problems.",
            ProductsChecked,
            Fetched.Count,
            AlreadyHeld,
            Problems.Count);
}

/// <summary>
/// Builds the local depot from the V3 origin: each product's manifests, the releases its
/// entitlement allows, every artefact checked against its own hashes before it is stored.
/// The catalogue is itself fetched, with a built-in list as the fallback.
/// </summary>
public sealed class DepotSync
{
    /// <summary>
    /// Read on every use, so CONDUCTOR_FIRMWARE_ORIGIN is consulted per request rather than once.
    /// </summary>
    private static string OriginRoot => FirmwareCatalogue.BaseUrl;

    private readonly IHttpFetcher _fetcher;
    private readonly DepotStore _store;
    private readonly EntitlementGate _gate;

    public DepotSync(IHttpFetcher fetcher, DepotStore store, EntitlementGate gate)
    {
        _fetcher = fetcher;
        _store = store;
        _gate = gate;
    }

    /// <summary>The live catalogue, narrowed to what the entitlement may see.</summary>
    public async Task<IReadOnlyList<CatalogueProduct>> ProductsAsync(CancellationToken ct)
    {
        // A null result from the fetcher means the catalogue could not be fetched, and the
        // built-in list is used. A body that fails to parse falls back inside Parse.
        var bytes = await _fetcher.FetchAsync($"{OriginRoot}/fwProducts.json", ct).ConfigureAwait(false);
        var all = bytes is null
            ? FirmwareCatalogue.BuiltIn
            : FirmwareCatalogue.Parse(System.Text.Encoding.UTF8.GetString(bytes));

        var visible = new List<CatalogueProduct>();
        // Filtering follows the fallback, so the built-in list is narrowed by the entitlement in
        // exactly the same way.
        visible.AddRange(all.Where(p => _gate.ProductVisible(p.Folder)));
        return visible;
    }

    /// <summary>
    /// A product's V3 manifest for one channel and partition layout.
    /// Returns null when the origin has no such manifest.
    /// </summary>
    public async Task<Manifest?> ManifestAsync(
        CatalogueProduct product,
        string channel,
        PartitionLayoutKind layout,
        CancellationToken ct)
    {
        var bytes = await _fetcher.FetchAsync(
            $"{OriginRoot}/{product.ManifestKey(channel, layout)}",
            ct).ConfigureAwait(false);

        return bytes is null ? null : Manifest.Parse(System.Text.Encoding.UTF8.GetString(bytes));
    }

    /// <summary>
    /// Fetches everything visible to this PC. The current stable release always; early access
    /// only for a licence that includes it and covers the product.
    /// </summary>
    public async Task<SyncReport> SyncAsync(
        IProgress<string> progress,
        CancellationToken ct,
        string? onlyFolder = null,
        bool stableOnly = false)
    {
        var report = new SyncReport();
        var products = await ProductsAsync(ct).ConfigureAwait(false);

        foreach (var product in products)
        {
            // The folder match ignores case. Products skipped here are not counted in
            // ProductsChecked.
            if (onlyFolder is not null && !string.Equals(product.Folder, onlyFolder, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            report.ProductsChecked++;

            // Every key this product ships - twin layouts included, not just the shared one.
            foreach (var (channel, layout, key) in product.AllManifestKeys())
            {
                var manifest = await ManifestAsync(product, channel, layout, ct).ConfigureAwait(false);
                // No manifest for this key means nothing to fetch for it. This is not recorded as
                // a problem.
                if (manifest is null)
                {
                    continue;
                }

                var wanted = new List<ManifestRelease>();
                // Beta releases are taken only on the beta channel, only when stableOnly is off
                // and the gate allows it. Every channel adds its current stable release when it
                // has one.
                if (channel == "beta")
                {
                    if (!stableOnly && _gate.BetaVisible(product.Folder))
                    {
                        wanted.AddRange(manifest.Releases.Where(r => r.Beta));
                    }

                    // The early-access manifest's current stable release is held as well.
                    var currentStable = manifest.CurrentStable();
                    if (currentStable is not null)
                    {
                        wanted.Add(currentStable);
                    }
                }
                else
                {
                    var current = manifest.CurrentStable();
                    if (current is not null)
                    {
                        wanted.Add(current);
                    }
                }

                foreach (var release in wanted)
                {
                    // Releases are fetched one after another. Failures land in report.Problems
                    // rather than being thrown, so one bad artefact does not end the run.
                    await FetchReleaseAsync(product, release, report, progress, ct).ConfigureAwait(false);
                }
            }
        }

        progress.Report(report.Summary());
        return report;
    }

    /// <summary>
    /// Fetches one release's artefacts into the depot. Artefacts with no name are skipped as
    /// nothing to hold.
    /// </summary>
    public async Task<SyncReport> FetchReleaseAsync(
        CatalogueProduct product,
        ManifestRelease release,
        IProgress<string> progress,
        CancellationToken ct)
    {
        // Counted as one product so that this report's summary reads as a one-product run.
        var report = new SyncReport { ProductsChecked = 1 };
        await FetchReleaseAsync(product, release, report, progress, ct).ConfigureAwait(false);
        return report;
    }

    private async Task FetchReleaseAsync(
        CatalogueProduct product,
        ManifestRelease release,
        SyncReport report,
        IProgress<string> progress,
        CancellationToken ct)
    {
        foreach (var (kind, name) in ArtefactsOf(release))
        {
            // Skipped silently; an unnamed artefact is counted neither as held nor as a problem.
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // A held artefact is neither fetched again nor hashed again.
            if (_store.Holds(product.Folder, name))
            {
                report.AlreadyHeld++;
                continue;
            }

            var bytes = await _fetcher.FetchAsync(
                $"{OriginRoot}/{product.Folder}/{name}",
                ct).ConfigureAwait(false);

            if (bytes is null)
            {
                report.Problems.Add($"{product.Folder}/{name}: listed in the manifest but not at the origin.");
                continue;
            }

            // Hash-check before storing - an artefact that does not match its own manifest
            // never enters the store.
            if (release.Sha256 is { } hashes
                && hashes.TryGetValue(kind, out var expected)
                && !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), expected, StringComparison.OrdinalIgnoreCase))
            {
                // Reached only when the manifest lists a hash for this kind. With no Sha256 map,
                // or no entry for the kind, the bytes go on without a hash comparison. Case in the
                // listed hash does not matter.
                report.Problems.Add($"{product.Folder}/{name}: SHA-256 does not match the manifest. Not stored.");
                continue;
            }

            // Application images are signature-checked too - the depot only holds firmware
            // we signed.
            var signature = SecureBootV2.Verify(bytes);
            // The signature is computed for every kind, but only firmware has to be VerifiedOurs.
            // A filesystem image is stored whatever its state, and that state is passed to Ingest.
            if (kind == "firmware" && signature != ImageSignatureState.VerifiedOurs)
            {
                report.Problems.Add($"{product.Folder}/{name}: application image signature is {signature}. Not stored - the depot only holds what we signed.");
                continue;
            }

            _store.Ingest(product.Folder, name, bytes, signature);
            // Added only after Ingest returns, so Fetched lists just what actually entered the
            // store.
            report.Fetched.Add($"{product.Folder}/{name} v{release.Tag}");
            progress.Report($"  fetched {product.Folder}/{name} ({bytes.Length:N0} bytes, {signature})");
        }
    }

    /// <summary>
    /// The kind strings are the keys looked up in release.Sha256. The order is fixed: firmware
    /// first, then spiffs.
    /// </summary>
    private static IEnumerable<(string Kind, string? Name)> ArtefactsOf(ManifestRelease release)
    {
        yield return ("firmware", release.Firmware);
        yield return ("spiffs", release.Spiffs);
    }
}
