using System.Collections.Immutable;

namespace Conductor.Design;

/// <summary>
/// The marks a designer has placed on findings they have looked at and decided to
/// accept, each carrying the reason.
///
/// <para>
/// A dismissal is keyed by <see cref="DesignIssue.DismissalKey"/> and not by occurrence,
/// so it survives every recheck that produces an issue with the same key. A stale key is
/// simply inert, because it names nothing in the result to hide.
/// </para>
/// </summary>
public sealed record IssueDismissals
{
    /// <summary>
    /// Keys compare ordinally: Empty sets the comparer and SetItem and Remove keep it, so keys
    /// differing only in case are separate dismissals.
    /// </summary>
    private readonly ImmutableDictionary<string, string> _reasons;

    /// <summary>Nothing has been dismissed.</summary>
    public static IssueDismissals Empty { get; } =
        new(ImmutableDictionary<string, string>.Empty
            .WithComparers(StringComparer.Ordinal));

    // One field because a dismissal is a key and its reason, and they have to change
    // together or not at all.
    private IssueDismissals(ImmutableDictionary<string, string> reasons)
    {
        _reasons = reasons;
    }

    /// <summary>How many findings are dismissed.</summary>
    public int Count => _reasons.Count;

    /// <summary>Every dismissal, ordered by key for stable output.</summary>
    public ImmutableArray<Dismissal> All =>
        [.. _reasons
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new Dismissal(pair.Key, pair.Value))];

    /// <summary>Whether <paramref name="issue"/> has been dismissed.</summary>
    public bool IsDismissed(DesignIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        // The match is by key alone, so any later issue that produces the same key counts as
        // dismissed.
        return _reasons.ContainsKey(issue.DismissalKey);
    }

    /// <summary>
    /// The reason a dismissal was made, or <c>null</c> when <paramref name="issue"/> was
    /// not dismissed.
    /// </summary>
    public string? ReasonFor(DesignIssue issue)
    {
        ArgumentNullException.ThrowIfNull(issue);
        return _reasons.TryGetValue(issue.DismissalKey, out var reason) ? reason : null;
    }

    /// <summary>
    /// Dismisses <paramref name="issue"/>, replacing any earlier answer for the same key.
    /// </summary>
    public IssueDismissals Dismiss(DesignIssue issue, string? reason)
    {
        ArgumentNullException.ThrowIfNull(issue);
        // SetItem overwrites an existing key, so dismissing twice keeps only the newest reason.
        return new IssueDismissals(
            _reasons.SetItem(
                issue.DismissalKey,
                string.IsNullOrWhiteSpace(reason) ? "No reason given" : reason.Trim()));
    }

    /// <summary>
    /// Dismisses the finding with <paramref name="key"/>. The key form exists so a
    /// dismissal can be applied without the issue it came from.
    /// </summary>
    public IssueDismissals Dismiss(string key, string? reason)
    {
        // A null or blank key leaves the set unchanged and returns this same instance.
        return string.IsNullOrWhiteSpace(key)
            ? this
            : new IssueDismissals(
                _reasons.SetItem(
                    key,
                    string.IsNullOrWhiteSpace(reason) ? "No reason given" : reason.Trim()));
    }

    /// <summary>Removes the dismissal for <paramref name="key"/>, if there is one.</summary>
    public IssueDismissals Restore(string key)
    {
        // When the key is absent the same instance comes back, so callers can detect "no change"
        // by reference.
        return _reasons.ContainsKey(key)
            ? new IssueDismissals(_reasons.Remove(key))
            : this;
    }
}
