/*
 * Holds the parsed flash-recover options as an immutable record: Operation and DryRun must be set
 * when it is created, while every other option may stay null.
 */
using Conductor.S2.Flash;

namespace Conductor.App;

/// <summary>
///     The command-line options of conductor-app flash-recover.
/// </summary>
public sealed record RecoveryFlowOptions
{
    public string? ProductFolder { get; init; }

    public required RecoveryOperation Operation { get; init; }

    public string? VersionTag { get; init; }

    public string? Port { get; init; }

    public required bool DryRun { get; init; }

    public string? FakeBoard { get; init; }

    public string? Confirmation { get; init; }

    public string? CanScopePort { get; init; }
}
