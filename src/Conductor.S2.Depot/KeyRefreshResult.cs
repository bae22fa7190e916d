namespace Conductor.S2.Depot;

/// <summary>How a key refresh attempt turned out.</summary>
public enum KeyRefreshOutcome {
    /// <summary>The service could not be reached, or answered with something that
    /// cannot be verified.</summary>
    Offline,

    /// <summary>The service does not know this device.</summary>
    NotRegistered,

    /// <summary>No key served yet, and none held.</summary>
    NoKeyYet,

    /// <summary>A verified key was adopted (first pull or a rotation).</summary>
    Updated,

    /// <summary>A verified key, already held. Nothing stored.</summary>
    Unchanged,

    /// <summary>The service announced one of our keys revoked. Not installed or used.</summary>
    Revoked,

    /// <summary>The served key is not one this build accepts. Not installed or used.</summary>
    Rejected,
}
