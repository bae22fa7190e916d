using System.Collections.Generic;
using System.Linq;

namespace Conductor.S2.Config;

// Records for the fleet restore command (config-plan.md §8.2): the per-board
// outcome of `conductor-s2 --restore-dir`. Mirrors BackupReport's shape —
// serialized to a JSON file for scripting by the restore command handler.

/// <summary>What restore did for one backup after pre-flight matching (§8.2):
/// <c>restored</c> (mode 3, "effective on reboot"), <c>already-exact</c>
/// (board already matches — nothing sent), <c>missing</c> (admission failure —
/// no traffic sent), or <c>skipped</c> (admission success with
/// set_effective_settings refused by the board — config-plan.md §8.2).</summary>
public sealed record BoardRestoreResult
{
    /// <summary>
    /// Required here, although BackupTarget.CanId may be null.
    /// </summary>
    public required uint CanId { get; init; }

    /// <summary>The §8.2 vocabulary: restored / already-exact / missing /
    /// skipped. Success for the run's exit-code roll-up is "restored" or
    /// "already-exact"; "missing" counts as a failure, while "skipped"
    /// boards are left out of the roll-up.</summary>
    public required string Outcome { get; init; }
    /// <summary>
    /// The match is exact and case-sensitive, so "skipped", "missing" or any other string counts as
    /// not succeeded.
    /// </summary>
    public bool Succeeded => Outcome is "restored" or "already-exact";

    /// <summary>Per-step notes, oldest-first. Empty when the outcome is fully
    /// described by <see cref="Outcome"/> (restored / already-exact) — populated
    /// for the non-success outcomes (sub-phase 3.9's pre-flight issues land
    /// here, matching §8.2).</summary>
    public IReadOnlyList<string> Detail { get; init; } = System.Array.Empty<string>();
}

/// <summary>Fleet-restore run outcome (config-plan.md §8.2): the per-board
/// results of <see cref="BackupRestore.RestoreBoardAsync"/>, in the order the
/// files were consumed (sorted-path order — see
/// <see cref="BackupReader.ListBackupPathsSorted"/>). Exit-code roll-up:
/// 0 iff every board that wasn't skipped restored or was
/// already-exact.</summary>
public sealed record RestoreReport
{
    public required IReadOnlyList<BoardRestoreResult> Boards { get; init; }
    /// <summary>
    /// Skipped boards are filtered out before the check, so an empty list or an all-skipped run
    /// reports true. For example, restored + skipped + already-exact gives true, while restored +
    /// missing gives false.
    /// </summary>
    public bool AllSucceeded => Boards.Where(b => b.Outcome != "skipped").All(b => b.Succeeded);
}
