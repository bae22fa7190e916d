namespace Conductor.S2.Depot;

/// <summary>One console report: the envelope exactly as it will be sent, with what the spool
/// keeps beside it.</summary>
public sealed class ConsoleReport {
    /// <summary>The envelope's JSON text.</summary>
    public string Json { get; init; } = string.Empty;

    /// <summary>When the report was collected (ISO 8601, UTC).</summary>
    public string CollectedAt { get; init; } = string.Empty;

    /// <summary>How many boards the report covers.</summary>
    public int Boards { get; init; }

    /// <summary>Whether every board of the fleet was collected.</summary>
    public bool FleetComplete { get; init; }
}
