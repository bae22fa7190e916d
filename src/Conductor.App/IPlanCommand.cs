using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// One named change to the plan. A command is a pure transform of the immutable plan; the
/// session keeps the plan versions, so undo needs nothing from the command.
/// </summary>
public interface IPlanCommand
{
    /// <summary>What the step is called on the history.</summary>
    string Name { get; }

    /// <summary>Hands back the plan with the change made.</summary>
    LayoutPlan Apply(LayoutPlan plan);
}

/// <summary>What is selected on the plan: one joint, or some pieces and signals.</summary>
public sealed record PlanSelection(
    IReadOnlyCollection<PieceId> Pieces, IReadOnlyCollection<SignalId> Signals, Joint? Joint = null);

/// <summary>The four ways points can be laid over a straight, in the order the key walks them.</summary>
public enum PointsArrangement { FacingRight, FacingLeft, TrailingRight, TrailingLeft }

/// <summary>The ways a run can be divided into blocks.</summary>
public enum BlockMethod { Evenly, Spaced, Clicked, Dragged }

/// <summary>The shapes the shape tool lays, in the order it steps them: oval, circle, oblong.</summary>
public enum TrackShape { Ellipse, Circle, Oblong }
