namespace Conductor.App;

using System.Collections.Immutable;
using System.Globalization;

using Conductor.Model;

/// <summary>How much of the layout is reachable from a selection.</summary>
public readonly record struct ConnectivityView(ImmutableHashSet<PieceId> Reached, int OutOfReach, string Summary);

/// <summary>
/// Which pieces can be reached from a set of pieces, measured over the
/// plan's joints. Every joint links the two pieces it joins in both
/// directions. Breadth-first.
/// </summary>
public static class Connectivity
{
	public static ImmutableHashSet<PieceId> ReachableFrom(LayoutPlan plan, IEnumerable<PieceId> from)
	{
		ArgumentNullException.ThrowIfNull(plan);
		ArgumentNullException.ThrowIfNull(from);

		// Ids the plan cannot find are dropped, so a selection of only unknown ids returns the
		// empty set.
		var queue = new Queue<PieceId>(from.Where(id => plan.Find(id) is not null));
		if (queue.Count == 0)
		{
			return ImmutableHashSet<PieceId>.Empty;
		}

		var neighbours = new Dictionary<PieceId, List<PieceId>>();
		foreach (var joint in plan.Joints)
		{
			if (!neighbours.TryGetValue(joint.A.Piece, out var a))
			{
				neighbours[joint.A.Piece] = a = new List<PieceId>();
			}

			if (!neighbours.TryGetValue(joint.B.Piece, out var b))
			{
				neighbours[joint.B.Piece] = b = new List<PieceId>();
			}

			a.Add(joint.B.Piece);
			b.Add(joint.A.Piece);
		}

		// Seeds are marked seen before the walk, so a duplicated selection enqueues once and a
		// seed with no joints still counts as reached.
		var seen = new HashSet<PieceId>(queue);
		while (queue.Count > 0)
		{
			if (neighbours.TryGetValue(queue.Dequeue(), out var onward))
			{
				foreach (var next in onward)
				{
					if (seen.Add(next))
					{
						queue.Enqueue(next);
					}
				}
			}
		}

		return ImmutableHashSet.Create(seen.ToArray());
	}

	/// <summary>The reachability summary for a selection.</summary>
	public static ConnectivityView Of(LayoutPlan plan, IEnumerable<PieceId> from)
	{
		ArgumentNullException.ThrowIfNull(plan);

		var reached = ReachableFrom(plan, from);
		// Example: a plan of 10 pieces with 7 reached gives 3 out of reach.
		var outOfReach = plan.Count - reached.Count;
		// An empty result means nothing valid was selected, since any found seed always reaches
		// itself.
		var summary = reached.Count == 0
			? "select a piece to see what it reaches"
			: outOfReach == 0
				? string.Create(CultureInfo.InvariantCulture, $"all {reached.Count} pieces are one connected railway")
				: string.Create(CultureInfo.InvariantCulture, $"{reached.Count} reachable, {outOfReach} not joined to it");

		return new ConnectivityView(reached, outOfReach, summary);
	}
}
