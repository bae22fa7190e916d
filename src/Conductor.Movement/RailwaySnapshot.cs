using System.Collections.Generic;
using Conductor.Model;

namespace Conductor.Movement;

/// <summary>Allocation-free state captured after a controller tick.</summary>
public sealed class RailwaySnapshot
{
    /// <summary>Runtime identity-to-array-index table.</summary>
    public IReadOnlyDictionary<PieceId, int> PieceIndex { get; internal set; } =
        new Dictionary<PieceId, int>();

    /// <summary>Runtime identity order shared by occupancy arrays.</summary>
    public PieceId[] Pieces { get; internal set; } = [];

    /// <summary>
    /// Every array is allocated once here and exposed without a setter, so its capacity is fixed
    /// for the snapshot's lifetime; the count properties report how many slots a tick filled.
    /// </summary>
    internal RailwaySnapshot(int trains, int turnouts, int markers, int pieces, int bodyPoints)
    {
        Trains = new TrainView[trains];
        Turnouts = new TurnoutView[turnouts];
        Markers = new MarkerView[markers];
        // Indexed in the same order as Pieces, which PieceIndex maps to.
        Occupied = new bool[pieces];
        // One shared buffer holding every active train's body points back to back.
        BodyPoints = new Point2[bodyPoints];
    }

    /// <summary>Controller tick.</summary>
    public long Tick { get; internal set; }

    /// <summary>Controller time.</summary>
    public double TimeSeconds { get; internal set; }

    /// <summary>True when routing is running.</summary>
    public bool Running { get; internal set; }

    /// <summary>Number of train slots.</summary>
    public int TrainCount { get; internal set; }

    /// <summary>Train slots.</summary>
    public TrainView[] Trains { get; }

    /// <summary>Number of turnout slots.</summary>
    public int TurnoutCount { get; internal set; }

    /// <summary>Turnout slots.</summary>
    public TurnoutView[] Turnouts { get; }

    /// <summary>Number of marker slots.</summary>
    public int MarkerCount { get; internal set; }

    /// <summary>Marker slots.</summary>
    public MarkerView[] Markers { get; }

    /// <summary>Occupancy used by the step.</summary>
    public bool[] Occupied { get; }

    /// <summary>Number of occupied entries.</summary>
    public int OccupiedCount { get; internal set; }

    /// <summary>Concatenated body points for every active train.</summary>
    public Point2[] BodyPoints { get; }
}
