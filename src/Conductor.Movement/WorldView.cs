using Conductor.Model;

namespace Conductor.Movement;

/// <summary>What movement reports about a train for this tick.</summary>
public struct TrainView
{
    public int Id;
    public Point2 Front;
    public double HeadingRadians;

    /// <summary>Millimetres per second — the unit the motion arithmetic is done in.</summary>
    public double SpeedMmPerSec;

    /// <summary>Scale miles per hour — what anything displaying a speed should use.</summary>
    public double ScaleMph;

    /// <summary>
    /// A default-constructed view reads Stopped, because Stopped is the enum's zero value.
    /// </summary>
    public TrainMode Mode;
    public double ToConstraintMm;
    public TrackPosition Where;

    /// <summary>The train's body, as a range into a flat body array.</summary>
    public int BodyStart;
    /// <summary>
    /// The body covers entries BodyStart through BodyStart + BodyCount − 1. A count of zero covers
    /// no entries.
    /// </summary>
    public int BodyCount;
}

/// <summary>
/// Why the train is doing what it is doing.
/// </summary>
public enum TrainMode
{
    /// <summary>Standing still.</summary>
    Stopped,

    /// <summary>Building speed.</summary>
    Accelerating,

    /// <summary>At the target speed.</summary>
    Running,

    /// <summary>Slowing down.</summary>
    Braking,

    /// <summary>Held and not yet released.</summary>
    Held,

    /// <summary>Not permitted to move.</summary>
    Blocked,
}

/// <summary>
/// These views are structs, so assigning one copies it, and changing the copy leaves the original
/// unchanged.
/// </summary>
public struct TurnoutView
{
    public PieceId Piece;
    public Point2 Position;

    /// <summary>
    /// The road the turnout is set to.
    /// </summary>
    public int Road;

    /// <summary>True while the blade is mid-throw.</summary>
    public bool IsMoving;

    /// <summary>True while the blade cannot currently be thrown.</summary>
    public bool IsLocked;
}

public struct MarkerView
{
    public int Id;
    public Point2 Position;
    public double HeadingRadians;
    public TrackPosition Where;

    /// <summary>Set while the marker is armed.</summary>
    public bool Armed;

    /// <summary>
    /// The train currently held at this marker.
    /// </summary>
    public int HoldingTrain;
}
