namespace Conductor.S2.Hub;

/// <summary>
/// The readiness gate: the first build of each board family that implements
/// the fleet trigger and event-stream contract. Each early return decides
/// one property of the gate (unknown family, unknown build, major version).
/// </summary>
public sealed class HubReadiness
{
    // Keyed by the board's family id; built-in seed used when no published
    // snapshot is injected.
    private static readonly Dictionary<string, HubMinimum> Published =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["serv8"] = new(36, 2),
            ["stka"] = new(38, 3),
            ["panel"] = new(35, 4),
            ["mini"] = new(31, 3),
            ["in32"] = new(32, 2),
            ["out32"] = new(32, 3),
            ["out64"] = new(18, 0),
            ["dcc"] = new(26, 3),
            ["relay8"] = new(31, 2),
            ["sold"] = new(28, 3),
            ["rfidd"] = new(13, 2),
            ["rfidr"] = new(40, 2),
            ["asig"] = new(3, 2),
            ["route"] = new(21, 0),
        };

    /// <summary>
    /// An injected snapshot replaces the seed entirely, and its own comparer decides whether family
    /// lookups ignore case.
    /// </summary>
    private readonly IReadOnlyDictionary<string, HubMinimum> _published;

    /// <summary>
    /// The gate. Defaults to the built-in seed; callers may inject a
    /// published snapshot instead.
    /// </summary>
    public HubReadiness(IReadOnlyDictionary<string, HubMinimum>? published = null)
    {
        _published = published ?? Published;
    }

    /// <summary>The published first-build entry for a family, or null when absent.</summary>
    public HubMinimum? MinFor(string folder) =>
        _published.TryGetValue(folder, out HubMinimum? m) ? m : null;

    /// <summary>
    /// Is this actual (FirmwareMajor, BetaBuild) at or after the published
    /// first-build entry for the family. Compare on the PAIR — never treat
    /// BetaBuild as a bool. Unknown family or unknown build => not ready.
    /// </summary>
    public bool HubReady(string folder, int? firmwareMajor, int? betaBuild = null)
    {
        // A missing major version or an unknown family is never ready.
        if (firmwareMajor is not int major || MinFor(folder) is not HubMinimum min)
        {
            return false;
        }

        if (major != min.Version)
        {
            // A different major decides alone: with a published Version 36, major 37 is ready and
            // 35 is not, whatever the build.
            return major > min.Version;
        }

        // Same major: a non-beta build (beta 0) of that version is ready;
        // a beta build is only ready once it reaches the published beta
        // number, and never when the published entry has no beta number.
        if (betaBuild is not int beta)
        {
            // Same major but no build number means an unknown build, so not ready.
            return false;
        }

        // With Version 36 and BetaBuild 2: beta 0 is ready, beta 1 is not, and betas 2 or 3 are.
        // With BetaBuild 0, only beta 0 is ready.
        return beta == 0 || (min.BetaBuild > 0 && beta >= min.BetaBuild);
    }
}
