namespace Conductor.Design;

/// <summary>The expert class a finding belongs to.</summary>
public enum IssueClass
{
    /// <summary>A number on the canvas disagrees with another.</summary>
    Geometric,

    /// <summary>The relationships themselves do not hold together.</summary>
    Topological,

    /// <summary>The operating point or the cable's electrical limits are in question.</summary>
    Electrical,

    /// <summary>The run is legal on paper and impractical to build.</summary>
    Operational,
}

/// <summary>How much a finding blocks the run from being built.</summary>
public enum IssueSeverity
{
    /// <summary>Worth knowing; never a reason to stop.</summary>
    Note,

    /// <summary>The run builds, but a safety margin is gone.</summary>
    Warning,

    /// <summary>The run cannot be built as drawn.</summary>
    Error,
}
