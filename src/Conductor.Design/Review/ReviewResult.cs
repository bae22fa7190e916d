using System.Collections.Immutable;
using System.Globalization;

namespace Conductor.Design;

/// <summary>
/// What one review produced after the designer's dismissals were applied.
///
/// <para>
/// The split is between findings that still require a decision and findings the designer
/// has decided against. Both lists are kept, rather than deleting the dismissed ones.
/// </para>
/// </summary>
public readonly record struct ReviewResult(
    ImmutableArray<DesignIssue> Active,
    ImmutableArray<DesignIssue> Dismissed
)
{
    /// <summary>Findings still requiring a decision.</summary>
    public int ActiveCount => Active.Length;

    /// <summary>Active findings at <see cref="IssueSeverity.Error"/>.</summary>
    public int ErrorCount => Count(IssueSeverity.Error);

    /// <summary>Active findings at <see cref="IssueSeverity.Warning"/>.</summary>
    public int WarningCount => Count(IssueSeverity.Warning);

    /// <summary>Active findings at <see cref="IssueSeverity.Note"/>.</summary>
    public int NoteCount => Count(IssueSeverity.Note);

    /// <summary>
    /// A one-line summary: the active findings by severity, or, when none are active,
    /// how many have been dismissed. Dismissed findings are not folded into the active
    /// counts.
    /// </summary>
    public override string ToString() => ActiveCount == 0
        ? Dismissed.Length == 0
            ? "no findings"
            : $"no findings  ({Dismissed.Length} dismissed)"
        : string.Create(
            CultureInfo.InvariantCulture,
            $"{ErrorCount} errors  {WarningCount} warnings  {NoteCount} notes");

    /// <summary>
    /// Only Active is counted, so a dismissed Error never adds to ErrorCount or to the summary
    /// line.
    /// </summary>
    private int Count(IssueSeverity severity)
    {
        var count = 0;
        // An empty Active gives zero for every severity, and ToString then reports the dismissed
        // count instead.
        foreach (var issue in Active)
        {
            if (issue.Severity == severity)
            {
                count++;
            }
        }

        return count;
    }
}
