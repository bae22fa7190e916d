namespace Conductor.Movement;

/// <summary>User intents entering the pure railway controller.</summary>
public readonly record struct RailwayCommand(
    RailwayCommandKind Kind,
    int A,
    int B,
    double Value)
{
    /// <summary>Create a run command.</summary>
    public static RailwayCommand Run() => new(RailwayCommandKind.Run, 0, 0, 0);

    /// <summary>Create a pause command.</summary>
    public static RailwayCommand Pause() => new(RailwayCommandKind.Pause, 0, 0, 0);

    /// <summary>Request throwing a turnout.</summary>
    public static RailwayCommand Throw(int turnout) => new(RailwayCommandKind.ThrowTurnout, turnout, 0, 0);

    /// <summary>Request a marker toggle on an edge.</summary>
    public static RailwayCommand Marker(int edgeId, double distanceMm) =>
        new(RailwayCommandKind.ToggleMarker, edgeId, 0, distanceMm);

    /// <summary>Request release for one train, or all trains for <c>-1</c>.</summary>
    public static RailwayCommand ReleaseTrain(int train = -1) =>
        new(RailwayCommandKind.Release, train, 0, 0);

    /// <summary>Add a train on an edge.</summary>
    public static RailwayCommand Train(int edgeId, double distanceMm) =>
        new(RailwayCommandKind.AddTrain, edgeId, 0, distanceMm);

    /// <summary>Request an emergency stop.</summary>
    public static RailwayCommand Emergency() => new(RailwayCommandKind.EmergencyStop, 0, 0, 0);

    /// <summary>Reverse one train, or all trains for <c>-1</c>.</summary>
    public static RailwayCommand Reverse(int train = -1) => new(RailwayCommandKind.Reverse, train, 0, 0);

    /// <summary>Set detection for a piece.</summary>
    public static RailwayCommand Detection(int piece, bool active) =>
        new(RailwayCommandKind.SetDetection, piece, active ? 1 : 0, 0);
}
