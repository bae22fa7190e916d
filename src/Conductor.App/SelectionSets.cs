using System.Collections.Immutable;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// The console's remembered piece-selections - "keep a selection", the same thing a CAD
/// program calls a named selection set.
/// </summary>
/// <remarks>
/// <para>
/// None of these operations ever touches a plan: every method here returns a new
/// <see cref="SelectionSets"/> and leaves the original exactly as it was.
/// </para>
/// <para>
/// Saving a name that already exists overwrites that one set and nothing else. Names are
/// matched exactly, case included.
/// </para>
/// </remarks>
public sealed record SelectionSets
{
    private readonly ImmutableDictionary<string, ImmutableHashSet<PieceId>> _sets;

    private SelectionSets(ImmutableDictionary<string, ImmutableHashSet<PieceId>> sets)
    {
        _sets = sets;
    }

    /// <summary>The empty set of sets - nothing remembered yet.</summary>
    public static SelectionSets Empty { get; } = new(
        ImmutableDictionary<string, ImmutableHashSet<PieceId>>.Empty);

    /// <summary>
    /// The names of the sets that currently exist, in the order a caller should show them - a
    /// stable, case-insensitive order so listing doesn't flicker between redraws.
    /// </summary>
    public IReadOnlyList<string> Names => [.. _sets.Keys
        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)];

    /// <summary>How many sets are remembered.</summary>
    public int Count => _sets.Count;

    /// <summary>
    /// Remembers <paramref name="pieces"/> under <paramref name="name"/> (trimmed), overwriting
    /// whatever a set of that name already held. An empty/whitespace <paramref name="name"/>, or
    /// an empty <paramref name="pieces"/>, forgets nothing and remembers nothing.
    /// </summary>
    public SelectionSets Save(string name, IEnumerable<PieceId> pieces)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        // A null name is allowed and is treated like a blank one.
        var trimmed = name?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return this;
        }

        // Duplicate identities collapse here, so a set holds each piece once.
        ImmutableHashSet<PieceId> set = pieces.ToImmutableHashSet();
        if (set.IsEmpty)
        {
            return this;
        }

        // The set is stored under the trimmed name, and SetItem replaces any set already under it.
        return new(_sets.SetItem(trimmed, set));
    }

    /// <summary>
    /// Forgets the set named <paramref name="name"/>, or does nothing at all if no such set
    /// exists.
    /// </summary>
    public SelectionSets Forget(string name)
    {
        // The name is not trimmed here, so it must match the stored, already trimmed key exactly.
        if (name is not null && _sets.ContainsKey(name))
        {
            return new(_sets.Remove(name));
        }

        return this;
    }

    /// <summary>
    /// The identities held under <paramref name="name"/> - empty when no such set is remembered,
    /// never null, so a caller can union/union-minus/intersect the result without checking.
    /// </summary>
    public IReadOnlyCollection<PieceId> Recall(string name)
    {
        // Like Forget, this looks up the name untrimmed and case-sensitively.
        if (name is not null && _sets.TryGetValue(name, out ImmutableHashSet<PieceId>? set))
        {
            return set;
        }

        return ImmutableHashSet<PieceId>.Empty;
    }

    /// <summary>
    /// Against the plan the selection currently belongs to, returns a <see cref="SelectionSets"/>
    /// whose every set has dropped every identity no longer in <paramref name="plan"/>, and
    /// dropped whole any set left empty by that. When nothing changes the same instance is
    /// returned; the original is never altered.
    /// </summary>
    public SelectionSets Retained(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // A hash set gives each membership test below a constant-time lookup.
        var live = new HashSet<PieceId>();
        foreach (PlacedPiece piece in plan.Pieces)
        {
            live.Add(piece.Id);
        }

        // This starts from the current dictionary and replaces it only on a change, so the
        // ReferenceEquals check below shows whether anything was dropped.
        ImmutableDictionary<string, ImmutableHashSet<PieceId>> sets = _sets;
        // Enumerating _sets while sets is rebuilt is fine, because every change yields a new
        // dictionary and _sets itself never changes.
        foreach ((string name, ImmutableHashSet<PieceId> members) in _sets)
        {
            ImmutableHashSet<PieceId> kept = members.Where(live.Contains).ToImmutableHashSet();
            if (kept.IsEmpty)
            {
                sets = sets.Remove(name);
            }
            else if (kept.Count != members.Count)
            {
                // A set that kept all its members is left as the same instance.
                sets = sets.SetItem(name, kept);
            }
        }

        return ReferenceEquals(sets, _sets) ? this : new(sets);
    }
}
