using System.Diagnostics.CodeAnalysis;

namespace Conductor.S2.Analysis;

// Rule findings: the analyser's anomaly report carrier. Each record names a concrete observed
// thing, the rule that raised it, a readable message and the bus time of the observation.

/// <summary>
/// One anomaly observation, stamped by the analyser with the bus time of the observation.
/// </summary>
public sealed record Finding
{
    /// <summary>Names the anomalous thing (e.g. "class:0x25" or "source:3").</summary>
    public required string Key { get; init; }

    /// <summary>The id of the rule that raised the finding.</summary>
    public required string Rule { get; init; }

    /// <summary>Human-readable summary.</summary>
    public required string Message { get; init; }

    /// <summary>
    /// The bus time (frame timestamp) this finding was made at.
    /// </summary>
    public TimeSpan At { get; init; }
}
