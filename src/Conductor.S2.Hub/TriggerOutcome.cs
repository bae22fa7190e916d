namespace Conductor.S2.Hub;

/// <summary>How a board answered the request to update itself.</summary>
public enum TriggerOutcome
{
    Accepted,
    Busy,
    Refused,
    /// <summary>
    /// RunBoardAsync has no case for this; its default branch handles it, along with any value not
    /// listed there.
    /// </summary>
    Unreachable,
    InvalidSource,
}
