using Conductor.S2.Depot;
using Conductor.S2.Flash;

namespace Conductor.App;

/// <summary>
/// What a recovery resolves to: the release, the layout it lands on, and the notices and problems met on the way.
/// </summary>
public sealed record ResolvedTarget
{
    public ManifestRelease? Release { get; init; }

    public FlashLayout? TargetLayout { get; init; }

    public bool Offline { get; init; }

    /// <summary>
    /// Empty when not set; Array.Empty returns one shared instance, so no list is allocated per
    /// target.
    /// </summary>
    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();

    public string? RollbackNotice { get; init; }

    public string? LayoutNotice { get; init; }
}
