using Conductor.S2.Depot;

namespace Conductor.App;

/// <summary>
/// Fills the manifest cache from the firmware catalogue. It fetches each product's manifest keys
/// from the image bucket and saves every manifest that comes back. A manifest is then already on
/// disk when it is first needed, so it does not have to be fetched at that point.
/// </summary>
public static class CatalogueWarmUp
{
    /// <summary>
    /// Save and count: how many manifests came back. An unreachable bucket is skipped rather than
    /// thrown, and stopping early returns the count so far.
    /// </summary>
    public static async Task<int> RunAsync(
        IHttpFetcher fetcher, ManifestCache cache, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fetcher);
        ArgumentNullException.ThrowIfNull(cache);

        int saved = 0;
        foreach (var product in FirmwareCatalogue.BuiltIn)
        {
            foreach (var (_, _, key) in product.AllManifestKeys())
            {
                // Cancellation is checked before each fetch, so stopping returns the count saved
                // so far.
                if (ct.IsCancellationRequested) { return saved; }
                // TaskCanceledException covers both timeouts and cancellation. After a cancel, the
                // check at the next key returns the count.
                try
                {
                    // A null result is neither saved nor counted.
                    if (await fetcher.FetchAsync(FirmwareCatalogue.BaseUrl + "/" + key, ct).ConfigureAwait(false)
                        is { } raw)
                    {
                        cache.Save(key, raw);
                        saved++;
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    // The cache is a convenience; a manifest that cannot be fetched is skipped.
                }
            }
        }
        return saved;
    }
}
