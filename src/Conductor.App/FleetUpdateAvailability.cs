using System.Net.Http;
using Conductor.S2.Depot;
using Conductor.S2.Hub;
using Conductor.S2.Flash;

namespace Conductor.App;

/// <summary>
/// Which boards have a newer firmware release to flash, checked in the background against the
/// depot's manifests. An answer that cannot be fetched or parsed says nothing: such a board is
/// reported exactly like one that is up to date.
/// </summary>
public sealed class FleetUpdateAvailability
{
    /// <summary>How long an answer is good for, so that a release published while the program
    /// runs is still noticed without a restart.</summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(10);

    private readonly IHttpFetcher _fetcher;
    private readonly IReadOnlyList<CatalogueProduct> _products;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// One entry per manifest key, with the moment it stops counting. A fetch that came back empty
    /// or unparsable is stored here as an empty list, so it is not asked again until it expires.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset Expires, IReadOnlyList<ManifestRelease> Releases)> _cache = new();

    public FleetUpdateAvailability(IHttpFetcher fetcher, IReadOnlyList<CatalogueProduct>? products = null,
        Func<DateTimeOffset>? now = null)
    {
        _fetcher = fetcher;
        _products = products ?? FirmwareCatalogue.BuiltIn;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// What each board has available, keyed by the board's key. The <paramref name="betaUnlocked"/>
    /// predicate is asked only when <paramref name="includeBeta"/> is set; a product whose beta is
    /// not unlocked is checked against the stable channel.
    /// </summary>
    public async Task<IReadOnlyDictionary<uint, BoardUpdate>> CheckAsync(
        IEnumerable<UpdateCandidate> candidates, bool includeBeta, Func<string, bool> betaUnlocked,
        CancellationToken ct)
    {
        var found = new Dictionary<uint, BoardUpdate>();
        foreach (var candidate in candidates)
        {
            var product = FirmwareCatalogue.ById(_products, candidate.ProductId);
            // An unknown product or a board with no firmware major gets no entry, the same as a
            // board that is up to date.
            if (product == null || candidate.FirmwareMajor == null) continue;
            var layout = LayoutInference.Infer(product.Folder, candidate.FirmwareMajor, candidate.StatusLayout).Layout;

            // The && means betaUnlocked is never called when includeBeta is false.
            var beta = includeBeta && betaUnlocked(product.Folder);
            var releases = await ReleasesAsync(product, beta ? "beta" : "stable", layout, ct).ConfigureAwait(false);
            if (releases.Count == 0) continue;

            var release = BoardUpdates.NewestBeyond(releases, candidate.FirmwareMajor, candidate.BetaBuild, beta);
            if (release != null)
                found[candidate.Key] = new BoardUpdate { Tag = release.Tag, Wording = BoardUpdates.Wording(release), Beta = release.Beta, Summary = release.Summary };
        }
        return found;
    }

    private async Task<IReadOnlyList<ManifestRelease>> ReleasesAsync(CatalogueProduct product, string channel,
        Conductor.S2.Flash.PartitionLayoutKind layout, CancellationToken ct)
    {
        var key = product.ManifestKey(channel, layout);
        // An answer is used only while its expiry is strictly later than now; at the exact expiry
        // moment it is fetched again.
        if (_cache.TryGetValue(key, out var held) && held.Expires > _now()) return held.Releases;

        // Stays empty when the fetcher returns null or the manifest does not parse, and that empty
        // answer is cached below.
        IReadOnlyList<ManifestRelease> releases = Array.Empty<ManifestRelease>();
        try
        {
            var bytes = await _fetcher.FetchAsync(FirmwareCatalogue.BaseUrl + "/" + key, ct).ConfigureAwait(false);
            var manifest = bytes == null ? null : Manifest.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            if (manifest != null) releases = manifest.Releases;
        }
        // Having no network is a normal state: a failed fetch reports no update and is not cached.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Array.Empty<ManifestRelease>(); }

        // The clock is read again after the fetch, so the ten minutes run from when the answer
        // arrived.
        _cache[key] = (_now() + CacheFor, releases);
        return releases;
    }
}
