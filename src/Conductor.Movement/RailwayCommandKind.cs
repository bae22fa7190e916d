namespace Conductor.Movement;

/// <summary>
/// The kinds of command queued for the simulation.
/// </summary>
public enum RailwayCommandKind
{
    /// <summary>
    /// Listed first, so it is the zero value and a default-initialised command kind reads None.
    /// </summary>
    None,
    Run,
    Pause,
    ThrowTurnout,
    ToggleMarker,
    Release,
    AddTrain,
    RemoveTrain,
    EmergencyStop,
    SetLineSpeed,
    Reverse,
    SetDetection,
}
