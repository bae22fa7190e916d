using Conductor.S2.Flash;

namespace Conductor.App;

/// <summary>
///     The command-line options of conductor-app flash-recover.
/// </summary>
public sealed record RecoveryFlowOptions
{
    public required string? ProductFolder { get; init; }

    public required RecoveryOperation Operation { get; init; }

    public required string? VersionTag { get; init; }

    public required string? Port { get; init; }

    public required bool DryRun { get; init; }

    public required string? FakeBoard { get; init; }

    public required string? Confirmation { get; init; }

    public required string? CanScopePort { get; init; }
}
