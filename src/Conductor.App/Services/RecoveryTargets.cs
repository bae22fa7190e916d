using Conductor.S2.Depot;
using Conductor.S2.Flash;

namespace Conductor.App;

/// <summary>
/// Which manifest releases the recovery recipe is offered, and what installing one means.
///
/// Recovery is installing: resolve the product folder's manifest, take current stable or the tag
/// asked for, and hand the release to RecoveryBundleAssembler. Migrator releases are never offered.
/// The storage layout written is the release's own, falling back to the manifest tree it was found in.
/// </summary>
public static class RecoveryTargets
{
    /// <summary>
    /// A null release or null firmware name is not a migrator. The match is a case-insensitive
    /// substring.
    /// </summary>
    public static bool IsMigrator(ManifestRelease? release) =>
        release?.Firmware?.Contains("migrator", StringComparison.OrdinalIgnoreCase) is true;

    /// <summary>
    /// Read the product folder's manifest and decide what would be installed. The firmware copy
    /// itself is fetched by <see cref="StageAsync"/>.
    /// </summary>
    public static async Task<ResolvedTarget> ResolveAsync(CatalogueProduct product,
        string? versionTag, PartitionLayoutKind detectedLayout, DepotSync sync,
        EntitlementGate gate, CancellationToken ct)
    {
        // What the board's storage is on now, coarsely: anything but repartitioned counts as legacy.
        PartitionLayoutKind coarseTarget =
            detectedLayout == PartitionLayoutKind.Repart1536 ? PartitionLayoutKind.Repart1536 : PartitionLayoutKind.Legacy1280;
        PartitionLayoutKind twin =
            coarseTarget == PartitionLayoutKind.Repart1536 ? PartitionLayoutKind.Legacy1280 : PartitionLayoutKind.Repart1536;

        // Stable with layout twins tries repartitioned first, whatever the board is on now. A
        // named tag tries the board's own layout first, and a product without twins reads only
        // that layout.
        var layouts = product.HasLayoutTwins
            ? versionTag is null
                // Stable: the repartitioned manifest first, the legacy one as the fallback.
                ? new[] { PartitionLayoutKind.Repart1536, PartitionLayoutKind.Legacy1280 }
                : new[] { coarseTarget, twin }
            : new[] { coarseTarget };

        Manifest? wanted = null;
        Manifest? other = null;
        PartitionLayoutKind wantedKind = coarseTarget;
        ManifestRelease? resolved = null;
        bool offline = false;
        bool namedMigrator = false;
        try
        {
            // Whether a beta is the band in reach; only the wanted line decides it.
            bool beta = versionTag?.Contains('b', StringComparison.OrdinalIgnoreCase) is true;
            foreach (var layout in layouts)
            {
                Manifest? m = await sync.ManifestAsync(product, beta ? "beta" : "stable", layout, ct).ConfigureAwait(false);
                // other holds the manifest for the board's current layout, even when the release
                // resolves in the twin. It supplies current stable for the rollback check.
                if (layout == coarseTarget) other = m;
                // Migrator releases are never offered.
                Manifest? visible = m is null ? null : m with
                {
                    Releases = new List<ManifestRelease>(m.Releases.Where(r => !IsMigrator(r))),
                };
                ManifestRelease? hit = versionTag is null
                    ? visible?.CurrentStable()
                    : visible?.ByTag(versionTag);
                // The first layout with a hit wins. The loop still reads the rest, so other and
                // namedMigrator are filled in.
                if (hit is not null && resolved is null)
                {
                    wanted = m;      // settle what the measurements below consult
                    resolved = hit;
                    wantedKind = layout;
                }

                // This is checked on the unfiltered manifest, because the filtered copy no longer
                // holds the migrator.
                if (versionTag is not null && m?.ByTag(versionTag) is { } named && IsMigrator(named))
                {
                    // Remembered so the refusal below can say why the tag is not offered.
                    namedMigrator = true;
                }
            }
        }
        catch (HttpRequestException)
        {
            // A network failure ends the loop. A release resolved before it is still used, with
            // Offline set.
            offline = true;
        }

        if (resolved is null)
        {
            // Message priority is offline first, then a tag naming a migrator, then not
            // catalogued.
            return new ResolvedTarget
            {
                Offline = offline,
                Problems = new[]
                {
                    offline
                        ? "Offline, and the depot has no manifest cached for this product. Sync once online first."
                        : namedMigrator && versionTag is not null
                            ? $"V{versionTag} is the one-time storage upgrade, not a version to write down the lead. It does its work over your network, using the WiFi details the board already holds. The lead writes the storage arrangement itself, so choose the version you want the board to end up running."
                            // Every installable version is in the catalogue - there is no browse-for-a-file
                            // fallback. Say what IS available instead.
                            : versionTag is null
                                ? $"No stable release is catalogued for {product.Folder}."
                                : $"V{versionTag} is not in the {product.Folder} catalogue. Every installable version is catalogued - there is no browse-for-a-file.",
                },
            };
        }

        // The canary refusal, at resolution - nothing reaches the depot.
        if (resolved.Beta)
        {
            // Only beta releases go through the gate. A refusal returns before StageAsync can
            // fetch anything.
            GateDecision decision = gate.Decide(product.Folder, resolved);
            if (!decision.Allowed)
                return new ResolvedTarget { Offline = offline, Problems = new[] { decision.Reason } };
        }
        string? rollback = null;
        ManifestRelease? current = other?.CurrentStable() ?? wanted?.CurrentStable();
        // Only an explicitly requested tag older than current stable is flagged. Resolving stable
        // itself never is.
        if (versionTag is not null && current is not null && resolved.Version < current.Version)
            rollback = $"Installing V{resolved.Tag}, which is OLDER than current stable V{current.Tag} - a deliberate rollback.";

        // The release's own layout first, the resolved tree's as the fallback.
        FlashLayout targetLayout = FlashLayout.FromManifestId(resolved.Layout)
            ?? (wantedKind == PartitionLayoutKind.Repart1536 ? FlashLayout.Repart1536 : FlashLayout.Legacy1280);

        string? layoutNotice = null;
        // coarseTarget counts every non-repartitioned detection as legacy, so any other detected
        // layout is compared here as legacy.
        if (targetLayout.Kind != coarseTarget)
        {
            // The user's version is what gets written here, with the storage change in the same pass.
            layoutNotice = targetLayout.Kind == PartitionLayoutKind.Repart1536
                ? $"This board is on {StorageNames.Of(coarseTarget)}. V{resolved.Tag} moves it to {StorageNames.Of(PartitionLayoutKind.Repart1536)} at the same time - the lead rewrites the board in one pass, so this is one operation rather than a separate upgrade afterwards, and your settings are kept."
                : $"This board is on {StorageNames.Of(coarseTarget)}. V{resolved.Tag} moves it back to {StorageNames.Of(PartitionLayoutKind.Legacy1280)} - the lead rewrites the board in one pass, and your settings are kept.";
        }

        return new ResolvedTarget
        {
            Release = resolved,
            TargetLayout = targetLayout,
            Offline = offline,
            RollbackNotice = rollback,
            LayoutNotice = layoutNotice,
        };
    }

    /// <summary>
    /// Make the bundle real: fetch the target release's firmware copy into the depot when it is not
    /// there and the depot is online, then assemble.
    /// </summary>
    public static async Task<RecoveryBundle> StageAsync(CatalogueProduct product,
        ResolvedTarget target, DepotStore store, DepotSync sync, string homeDirectory,
        IProgress<string> progress, CancellationToken ct)
    {
        // A target carrying only Problems has no Release and cannot be staged.
        ManifestRelease release = target.Release
            ?? throw new InvalidOperationException("Nothing resolved to stage.");
        // When offline, or when the firmware is already held, the depot's copy is used as it is.
        if (!target.Offline && release.Firmware is { } firmware && !store.Holds(product.Folder, firmware))
        {
            progress.Report($"Fetching V{release.Tag} into the depot...");
            SyncReport report = await sync.FetchReleaseAsync(product, release, progress, ct)
                .ConfigureAwait(false);
            // Fetch problems are reported rather than thrown, and assembly still runs.
            foreach (string problem in report.Problems) progress.Report($"PROBLEM {problem}");
        }
        return new RecoveryBundleAssembler(store, homeDirectory).Assemble(product, release,
            target.TargetLayout);
    }
}
