using System.Globalization;
using Conductor.S2.Depot;

namespace Conductor.App;

/// <summary>
/// A board's firmware identity as the update comparison needs it - the product, and the
/// running release's firmware line, build and status layout.
/// </summary>
public sealed record UpdateCandidate
{
    public required uint Key { get; init; }
    public required int ProductId { get; init; }
    public int? FirmwareMajor { get; init; }
    /// <summary>
    /// Null or non-positive is treated as no beta build. Builds must stay below 999,999 to sort
    /// inside their version.
    /// </summary>
    public int? BetaBuild { get; init; }
    public string? StatusLayout { get; init; }
}

/// <summary>One board's answer to "is there something newer than what it is running".</summary>
public sealed record BoardUpdate
{
    /// <summary>The release tag the row carries (sort by <see cref="BoardUpdates.Rank"/>, not by this).</summary>
    public required string Tag { get; init; }
    /// <summary>What to tell the user.</summary>
    public required string Wording { get; init; }
    /// <summary>True when the availability is a beta build.</summary>
    public required bool Beta { get; init; }
    /// <summary>The release's short note, or null.</summary>
    public string? Summary { get; init; }
}

/// <summary>
/// The pure part of "update available": whether a published release is strictly newer than
/// a board's running firmware.
/// </summary>
/// <remarks>
/// Ranks are <c>Version*1,000,000 + (BetaBuild or 999,999)</c>: releases sort by their
/// marketing version, a beta by its build number within that version, and a version without
/// a beta build sorts above every beta of the same version.
/// </remarks>
public static class BoardUpdates
{
    /// <summary>Turns a release or a board's version/build into a comparable rank: the marketing version dominates, the build orders beta releases within it.</summary>
    public static long Rank(int version, int? betaBuild) =>
        (long)version * BuildsPerVersion + (betaBuild is > 0 ? betaBuild.Value : BuildsPerVersion - 1);

    /// <summary>The newest release whose rank is above the board's - by marketing version, and by build within a version. Null when the board isn't named or nothing published is newer.</summary>
    public static ManifestRelease? NewestBeyond(IEnumerable<ManifestRelease> releases, int? firmwareMajor, int? betaBuild, bool includeBeta)
    {
        if (firmwareMajor is not { } major) return null; // not named, nothing to compare to - say nothing

        // A board with no beta build ranks at the top of its version (for example 7 gives
        // 7,999,999), so only a later version can beat it, never a beta of the same one.
        var floor = Rank(major, betaBuild);
        // The comparison is strictly greater, so the release the board already runs is never
        // offered. Among equal ranks, the stable sort keeps the first in input order.
        return releases
            .Where(release => includeBeta || !release.Beta)
            .Where(release => release.Firmware is not null) // inert app-only entries: never an offer
            .Where(release => Rank(release.Version, release.BetaBuild) > floor)
            .OrderByDescending(release => Rank(release.Version, release.BetaBuild))
            .FirstOrDefault();
    }

    // One marketing-version step spans this many build numbers, so every beta build of a
    // version sorts inside it; the beta-less fallback sorts above every beta of the same version.
    private const int BuildsPerVersion = 1_000_000;

    /// <summary>The sentence the panel shows - "V" and the version, and for a beta " beta " and its build.</summary>
    public static string Wording(ManifestRelease release) => Wording(release.Version, release.BetaBuild);

    /// <summary>
    /// A null betaBuild makes the lifted comparison false, so null, zero and negative builds all
    /// print as "V7". Invariant culture keeps the digits free of group separators.
    /// </summary>
    public static string Wording(int version, int? betaBuild) => betaBuild > 0
        ? string.Create(CultureInfo.InvariantCulture, $"V{version} beta {betaBuild.Value}")
        : string.Create(CultureInfo.InvariantCulture, $"V{version}");
}
