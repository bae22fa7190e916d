using Conductor.Model;
using Conductor.Topology;

namespace Conductor.Design;

/// <summary>
/// One thing a review noticed: which wording, where, how serious, and a stable key for dismissal.
/// </summary>
public sealed record DesignIssue(
    string Code,
    IssueClass Class,
    IssueSeverity Severity,
    string Message,
    Point2? Where,
    PieceId Piece,
    string Key)
{
    /// <summary>
    /// Separates a mistake from a judgement: <see cref="IssueSeverity.Error"/> without one makes the
    /// document incomplete, and no one without one turns the review into noise.
    /// </summary>
    public IssueClass Class { get; init; } = Class;

    /// <summary>
    /// Init-only, so a with expression yields a copy at another severity and leaves this issue
    /// unchanged.
    /// </summary>
    public IssueSeverity Severity { get; init; } = Severity;

    /// <summary>
    /// Free text for display only; it is not part of DismissalKey, so rewording a message never
    /// revives a dismissed issue.
    /// </summary>
    public string Message { get; init; } = Message;

    /// <summary>Where it is, where there is such a place; a count has none.</summary>
    public Point2? Where { get; init; } = Where;

    /// <summary>The piece it is about, or <see cref="PieceId.None"/> for a property or a network.</summary>
    public PieceId Piece { get; init; } = Piece;

    /// <summary>
    /// Distinguishes one finding from another finding with the same code.
    /// <para>
    /// The code says which wording and is fixed; the key says <i>what</i> is wrong, usually 
    /// <see cref="PieceId"/> text. Without it, acknowledging one broken turn would silence every other
    /// turn, including the ones added later.
    /// </para>
    /// </summary>
    public string Key { get; init; } = Key;

    /// <summary>
    /// The identity under which the author may choose to ignore this, which must be a pair of stable
    /// strings and nothing else; the session's <see cref="Dismissals"/> is a list of exactly these. 
    /// <para><b>WHY:</b> a <i>delete</i> or an <i>insert</i> shifts every later piece along the list, and 
    /// the key that was drawn beside one marking is no longer that marking, although the network is.</para>
    /// </summary>
    public string DismissalKey => $"{Code}:{Key}";

    /// <summary>
    /// Pads the upper-cased severity to 7 and the code to 14 characters, left-aligned, so messages
    /// line up in one column; "ERROR" becomes "ERROR  ". A longer value is not cut and pushes its
    /// message right.
    /// </summary>
    public override string ToString() => $"{Severity.ToString().ToUpperInvariant(),-7} {Code,-14} {Message}";
}
