namespace Conductor.Updates;

/// <summary>
/// What a check concluded - phrased in the application's own voice (states facts).
/// </summary>
public sealed record UpdateOutcome
{
    /// <summary>Operator-facing outcome sentence - never a stack trace or a bare exception message.</summary>
    public required string Message { get; init; }

    /// <summary>Staging directory when a newer release has been staged and verified; the caller offers "restart and update" when this is non-null.</summary>
    public string? StagedDirectory { get; init; }

    /// <summary>Staged version the restart prompt names; null whenever nothing is staged.</summary>
    public string? StagedVersion { get; init; }
}
