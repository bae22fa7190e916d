using Conductor.S2.Depot;
using Conductor.S2.Flash;
using Conductor.S2.Hub;

namespace Conductor.App;

/// <summary>
/// One board a fleet update may reach (DESIGN play 35) — a fleet member whose
/// running firmware the catalogue recognises, carrying the model folder, the
/// facility's reading of its slot layout, and whether it is within reach.
/// </summary>
public sealed record FleetUpdateBoard {
    /// <summary>
    /// The position literal already issued over Conductor.S2.Protocol.Hello.WireId.
    /// </summary>
    public required uint WireId { get; init; }

    /// <summary>
    /// The board's reported name, when its StatusMessage carried one.
    /// </summary>
    public string? Hostname { get; init; }

    /// <summary>
    /// The board's current transport contact.
    /// </summary>
    public required string Ip { get; init; }

    /// <summary>
    /// The board's catalogue model folder (clr-c040, clr-c080, msr-c040, msr-c800).
    /// </summary>
    public required string Folder { get; init; }

    /// <summary>
    /// The firmware major the board reports running, the confirmation signal a slot-bound update needs.
    /// </summary>
    public int? FirmwareMajor { get; init; }

    /// <summary>
    /// The running beta build the board reports, when it reports one.
    /// </summary>
    public int? BetaBuild { get; init; }

    /// <summary>
    /// The layout a StatusMessage self-declared, when the parser recognised it; corroborates the model clue.
    /// </summary>
    public string? StatusLayout { get; init; }

    /// <summary>
    /// The pretty display name the Hello handshake carried.
    /// </summary>
    public required string Name { get; init; }
}

/// <summary>
/// One update the flow would offer: a catalogued product, the layout the
/// selection reads it to be on, the release that would be installed, and the
/// boards that update would reach (DESIGN play 35). Boards whose folder is not
/// in the catalogue are offered nowhere; ProposeAsync therefore never returns a
/// proposal without a product.
/// </summary>
public sealed record FleetUpdateProposal {
    /// <summary>
    /// The catalogued product the update would install.
    /// </summary>
    public required CatalogueProduct Product { get; init; }

    /// <summary>
    /// The slot layout the selected boards are read to be on (Conductor.S2.Hub.LayoutInference).
    /// </summary>
    public required PartitionLayoutKind Layout { get; init; }

    /// <summary>
    /// The release that would be installed: the manifest's currentStable, or — when an
    /// Updates tag is carried — the release that tag selects.
    /// </summary>
    public required ManifestRelease Release { get; init; }

    /// <summary>
    /// Whether the target image is a migrator firmware (its firmware blob name says so).
    /// </summary>
    public required bool TargetIsMigrator { get; init; }

    /// <summary>
    /// Every release this product's manifest carries with firmware and SPIFFS binaries,
    /// in the manifest's own order. The update dialog's catalogue picker selects among
    /// these the release the eventual planned update targets.
    /// </summary>
    public required IReadOnlyList<ManifestRelease> Releases { get; init; }

    /// <summary>
    /// The boards the flow would reach: Hub-ready (HubReadiness.HubReady).
    /// </summary>
    public required IReadOnlyList<FleetUpdateBoard> Boards { get; init; }

    /// <summary>
    /// The boards in the selection the flow runs but does not reach: not Hub-ready.
    /// </summary>
    public required IReadOnlyList<FleetUpdateBoard> NotReady { get; init; }
}

/// <summary>
/// Plays 34 and 35: the board-to-manifest flow the firmware-volume view drives and
/// tests. The selection's boards group by catalogue folder and read layout; each
/// group reads its product's manifest (over the injected IHttpFetcher) and proposes
/// the release to install plus the boards HubReadiness reaches. No transport, no
/// UI — the console renders the proposal and, once the operator applies, hands the
/// UpdatePlan to Conductor.S2.Hub.UpdatePipeline.
/// </summary>
public sealed class FleetUpdateFlow {
    private readonly IHttpFetcher _fetcher;
    private readonly HubReadiness _readiness;
    private readonly Func<string, bool>? _betaVisible;
    private readonly ManifestCache? _cache;

    /// <summary>Whether a ProposeAsync served at least one manifest from the cache.</summary>
    public bool UsedCachedCatalogue {
        get;
        private set;
    }

    /// <param name="fetcher">Conductor.S2.Depot.IHttpFetcher the manifests arrive through.</param>
    /// <param name="readiness">The HubReadiness the proposal's board lists are computed from.</param>
    /// <param name="betaVisible">
    /// Whether a product's beta lane is visible, by model folder — the dock's
    /// presentation state, supplied by its owner. Null means every product is
    /// stable-lane.
    /// </param>
    /// <param name="cache">
    /// The persistent manifest cache, when the console keeps one. Null means a
    /// failed fetch throws.
    /// </param>
    public FleetUpdateFlow(IHttpFetcher fetcher, HubReadiness readiness, Func<string, bool>? betaVisible = null, ManifestCache? cache = null) {
        _fetcher = fetcher;
        _readiness = readiness;
        _betaVisible = betaVisible;
        _cache = cache;
    }

    /// <summary>
    /// One proposal per (folder, layout) group among the selection's boards the
    /// catalogue knows, in the selection's first-seen order. A tag that names no
    /// release in a product's manifest falls back to currentStable: the proposal
    /// proposes, the operator applies.
    /// </summary>
    /// <param name="selection">The boards the update would reach.</param>
    /// <param name="tag">The Updates tag the operator named for the selection, when one was carried.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>One Conductor.App.FleetUpdateProposal per proposable group.</returns>
    public async Task<IReadOnlyList<FleetUpdateProposal>> ProposeAsync(IEnumerable<FleetUpdateBoard> selection, string? tag, CancellationToken ct) {
        var proposals = new List<FleetUpdateProposal>();
        // The key is folder plus inferred layout, so one folder on two layouts gives two
        // proposals, each with its own manifest. GroupBy keeps first-seen order.
        var groups = selection
            .Select(board => (Board: board, Identity: LayoutInference.Infer(board.Folder, board.FirmwareMajor, board.StatusLayout)))
            .GroupBy(entry => (entry.Board.Folder, entry.Identity.Layout));
        foreach (var group in groups) {
            var (folder, layout) = group.Key;
            var product = FirmwareCatalogue.ByFolder(FirmwareCatalogue.BuiltIn, folder);
            // Boards of an uncatalogued folder appear in no proposal, neither in Boards nor in
            // NotReady.
            if (product is null) {
                continue;
            }

            var manifest = await ManifestForAsync(product, layout, ct).ConfigureAwait(false);
            // Without currentStable, the highest Version wins, then the highest BetaBuild, with
            // none read as 0. A 2.1 beta 3 beats a 2.1 with no build, and both beat 2.0.
            var stable = manifest?.CurrentStable()
                ?? manifest?.Releases.OrderByDescending(r => r.Version).ThenByDescending(r => r.BetaBuild ?? 0).FirstOrDefault();
            // A tag matching nothing falls back to stable. A null manifest leaves the release
            // null, and the group is skipped.
            var release = (tag is null ? null : manifest?.ByTag(tag)) ?? stable;
            // A release lacking either blob drops the whole group, which is what lets PlanOf take
            // both as non-null.
            if (release?.Firmware is null || release.Spiffs is null) {
                continue;
            }

            // manifest is non-null here because a non-null release came from it.
            var candidates = manifest!.Releases.Where(r => r.Firmware is not null && r.Spiffs is not null).ToList();
            // Migrator status is read from the firmware blob name alone, ignoring case.
            var targetIsMigrator = release.Firmware.Contains("migrator", StringComparison.OrdinalIgnoreCase);
            var reachable = new List<FleetUpdateBoard>();
            var unreachable = new List<FleetUpdateBoard>();
            foreach (var (board, _) in group) {
                (_readiness.HubReady(board.Folder, board.FirmwareMajor, board.BetaBuild) ? reachable : unreachable).Add(board);
            }

            proposals.Add(new FleetUpdateProposal { Product = product, Layout = layout, Release = release, TargetIsMigrator = targetIsMigrator, Releases = candidates, Boards = reachable, NotReady = unreachable });
        }

        return proposals;
    }

    /// <summary>Fetch a product's layout manifest document, or null when the fetcher returned none.</summary>
    private async Task<Manifest?> ManifestForAsync(CatalogueProduct product, PartitionLayoutKind layout, CancellationToken ct) {
        // The lane is chosen per product folder; without a delegate every product reads the stable
        // manifest.
        var beta = _betaVisible?.Invoke(product.Folder) is true ? "beta" : "stable";
        var key = product.ManifestKey(beta, layout);
        byte[]? body;
        try {
            body = await _fetcher.FetchAsync(FirmwareCatalogue.BaseUrl + "/" + key, ct).ConfigureAwait(false);
            if (body is not null) {
                // Only a fetched, non-null body is cached. A null body yields a null manifest
                // without consulting the cache.
                _cache?.Save(key, body);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) {
            body = _cache?.Load(key);
            if (body is null) {
                // With nothing cached, the original exception is rethrown with its stack.
                throw;
            }

            // Once set, this stays set for the life of the flow; no later call clears it.
            UsedCachedCatalogue = true;
        }

        // The body is read as UTF-8 text before parsing.
        return body is null ? null : Manifest.Parse(System.Text.Encoding.UTF8.GetString(body));
    }

    /// <summary>
    /// The console's hand to Conductor.S2.Hub.UpdatePipeline: the plan a proposal
    /// denotes, carrying each board's wire position, hostname and name beside the
    /// release's version, tag and blob names.
    /// </summary>
    public static UpdatePlan PlanOf(FleetUpdateProposal proposal) => new() {
        Targets = [.. proposal.Boards.Select(board => new HubTarget { WireId = board.WireId, Hostname = board.Hostname, Ip = board.Ip, Folder = proposal.Product.Folder, FirmwareMajor = board.FirmwareMajor, Name = board.Name })],
        Folder = proposal.Product.Folder,
        Version = proposal.Release.Version,
        BetaBuild = proposal.Release.Beta ? proposal.Release.BetaBuild : null,
        Tag = proposal.Release.Tag,
        Firmware = proposal.Release.Firmware!,
        Spiffs = proposal.Release.Spiffs!,
    };
}
