namespace Conductor.S2.Config;

/// <summary>Why a custody snapshot was or was not written (<see cref="CustodyCapture.Reason"/>).</summary>
public enum CustodyCaptureReason
{
    /// <summary>Not due: the scheduler's own sentinel, never returned.</summary>
    None,
    /// <summary>
    /// Members take their values from position, so inserting one renumbers every later member.
    /// None, first, is the default 0.
    /// </summary>
    NoPriorCapture,
    SettingsChanged,
    Scheduled,
    NotDue,
    NothingCaptured,
    /// <summary>The owner has not given consent to custody backups.</summary>
    Absent,
    NoTargets,
}
