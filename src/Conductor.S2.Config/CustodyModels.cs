using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Conductor.S2.Config;

/// <summary>
/// Outcome of a connection-time custody snapshot.
/// </summary>
/// <param name="Path">Archive path written; null when nothing was written.</param>
/// <param name="File">Archive file contents; null when no path.</param>
/// <param name="ChangedBoards">Boards whose backups changed.</param>
/// <param name="Skipped">Module names excluded from the snapshot.</param>
/// <param name="Pruned">Number of older archive files deleted.</param>
public sealed record CustodyCapture(
    CustodyCaptureReason Reason,
    string? Path,
    FleetBackupFile? File,
    IReadOnlyList<BoardBackup> ChangedBoards,
    IReadOnlyList<string> Skipped,
    int Pruned)
{
    /// <summary>
    /// Result for a reason with nothing written: null Path makes Captured false, and the lists are
    /// empty and Pruned zero so callers need no null checks.
    /// </summary>
    public static CustodyCapture None(CustodyCaptureReason reason) =>
        new(reason, null, null, [], [], 0);

    /// <summary>True when an archive file was written.</summary>
    public bool Captured => Path is not null;
}
