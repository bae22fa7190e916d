using Conductor.Entitlement;
using Conductor.S2.Depot;
using Conductor.S2.Flash;

namespace Conductor.App;

/// <summary>
/// The Update Centre's two plain actions. The picture depot and the firmware both
/// live in here: one pull, one place to look.
/// </summary>
public static class UpdateCentreFlow
{
    /// <summary>
    /// Pulls the whole live estate. <paramref name="onlyFolder"/> restricts it to one
    /// product.
    /// </summary>
    public static async Task<int> SyncAsync(TextWriter console, string? onlyFolder, CancellationToken ct)
    {
        string home = ConductorHome.Resolve();
        DepotStore store = new(home);
        // With no verified key the gate is built with null. Stable and recovery still sync, and
        // beta visibility goes through this gate.
        EntitlementGate gate = new(LoadKey(home));
        console.WriteLine("RenlaVex Conductor - depot sync");
        console.WriteLine("  origin " + FirmwareCatalogue.BaseUrl);
        console.WriteLine("  depot  " + store.Root);
        if (gate.Key is { } key)
        {
            console.WriteLine($"  key    {key.Claims.KeyId} ({key.Claims.Customer})");
        }
        using HttpFetcher fetcher = new();
        DepotSync sync = new(fetcher, store, gate);
        // Progress<T> calls the handler through the context captured here, or the thread pool when
        // there is none. Progress lines can therefore land after lines written later.
        IProgress<string> progress = new Progress<string>(console.WriteLine);
        try
        {
            SyncReport report =
                await sync.SyncAsync(progress, ct, onlyFolder).ConfigureAwait(false);
            foreach (string problem in report.Problems)
            {
                console.WriteLine("  PROBLEM " + problem);
            }
            // The exit code is 0 only when the sync reported no problems at all.
            return report.Problems.Count == 0 ? 0 : 1;
        }
        catch (HttpRequestException exc)
        {
            // Only HttpRequestException is turned into an offline message. Cancellation and other
            // failures propagate.
            console.WriteLine("  Offline or origin unreachable: " + exc.Message);
            console.WriteLine(
                "  The depot keeps serving what it already holds - recovery works from the cache.");
            return 1;
        }
    }

    /// <summary>Read-only state: depot, catalogues, remembered boards. No writes at all.</summary>
    public static async Task<int> StatusAsync(TextWriter console, CancellationToken ct)
    {
        string home = ConductorHome.Resolve();
        DepotStore store = new(home);
        EntitlementGate gate = new(LoadKey(home));
        FleetMemory fleet = new(home);
        console.WriteLine("RenlaVex Conductor - update centre");
        console.WriteLine("  depot " + store.Root);
        console.WriteLine(
            gate.Key is { } key
                ? $"  licence {key.Claims.KeyId}: {string.Join(", ", key.Claims.Products)} "
                    + $"({string.Join("+", key.Claims.Channels)})"
                : "  licence: none held. Stable and recovery are fully available; "
                    + "early access needs one.");
        console.WriteLine();
        using HttpFetcher fetcher = new();
        DepotSync sync = new(fetcher, store, gate);
        bool offline = false;
        IReadOnlyList<CatalogueProduct> products;
        try
        {
            products = await sync.ProductsAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            offline = true;
            // Offline, the built-in catalogue still lists the products, so depot counts can be
            // shown for each.
            products = FirmwareCatalogue.BuiltIn;
        }
        console.WriteLine($"  {"product",-22} {"stable",8} {"depot",10} {"notes"}");
        foreach (CatalogueProduct product in products)
        {
            string stable = "-";
            List<string> notes = [];
            if (!offline)
            {
                // Only the Legacy1280 stable manifest is read here. Unlike the catalogue read, a
                // failure here is not caught and ends the method.
                Manifest? manifest = await sync
                    .ManifestAsync(product, "stable",
                        PartitionLayoutKind.Legacy1280, ct)
                    .ConfigureAwait(false);
                ManifestRelease? release = manifest?.CurrentStable();
                if (release is not null)
                {
                    stable = "V" + release.Tag;
                    // Cached requires the release to name a firmware image and the depot to hold
                    // it.
                    if (release.Firmware is { } image
                        && store.Holds(product.Folder, image))
                    {
                        notes.Add("cached");
                    }
                }
                if (gate.BetaVisible(product.Folder))
                {
                    Manifest? beta = await sync
                        .ManifestAsync(product, "beta",
                            PartitionLayoutKind.Legacy1280, ct)
                        .ConfigureAwait(false);
                    // The newest beta is chosen by Version alone. Ties keep the manifest's order.
                    ManifestRelease? newest = beta?.Releases
                        .Where(r => r.Beta)
                        .OrderByDescending(r => r.Version)
                        .FirstOrDefault();
                    if (newest is not null)
                    {
                        notes.Add("beta V" + newest.Tag);
                    }
                }
            }
            // The depot count is local and is read even when offline.
            int pictures = store.Entries(product.Folder).Count;
            console.WriteLine(
                $"  {product.Name,-22} {stable,8} "
                    + $"{(pictures == 0 ? "-" : pictures + " files"),10} "
                    + string.Join(", ", notes));
        }
        if (offline)
        {
            console.WriteLine("  (offline - catalogue versions unavailable; the depot list is local truth)");
        }
        int boards = fleet.Boards.Count;
        console.WriteLine();
        console.WriteLine(
            boards == 0
                ? "  No boards remembered yet - open the fleet window with the CAN adaptor in "
                    + "and the estate fills in."
                : $"  {boards} boards remembered from fleet sessions; "
                    + "recovery will greet them by name.");
        // Always 0, whether offline or not. Status reports problems but never fails.
        return 0;
    }

    private static VerifiedOwnerKey? LoadKey(string home)
    {
        KeyStore store = new(home, new DpapiProtector());
        // The fault is discarded. Any failure to load simply means no key.
        return store.Load(DateOnly.FromDateTime(DateTime.UtcNow), out _);
    }
}

/// <summary>One catalogued product as the Update Centre's tray shows it.</summary>
public sealed record UpdateCentreRow
{
    /// <summary>The depot folder - its identity; names the board too.</summary>
    public required string Folder { get; init; }

    /// <summary>The owner-facing name.</summary>
    public required string Name { get; init; }

    /// <summary>The published stable tag, or null when nothing is published for it.</summary>
    public string? StableTag { get; init; }

    /// <summary>Whether the stable firmware image is already in the depot.</summary>
    public bool StableCached { get; init; }

    /// <summary>The newest beta tag this product holds a key for, or null when none does.</summary>
    public string? BetaTag { get; init; }

    /// <summary>Files the depot holds for this product.</summary>
    public int DepotFiles { get; init; }
}

/// <summary>
/// The Update Centre's whole picture in one value, so the GUI shell hands the panel a
/// plain snapshot.
/// </summary>
public sealed record UpdateCentreState
{
    /// <summary>One row per catalogued product.</summary>
    public required IReadOnlyList<UpdateCentreRow> Rows { get; init; }

    /// <summary>The licence in effect, or null when none is.</summary>
    public VerifiedOwnerKey? Key { get; init; }

    /// <summary>Whether the origin was unreachable (and the built-in catalogue shown).</summary>
    public bool Offline { get; init; }

    /// <summary>How many boards the fleet memory is remembering.</summary>
    public int RememberedBoards { get; init; }
}
