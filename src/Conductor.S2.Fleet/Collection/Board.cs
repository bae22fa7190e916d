using System.Text.Json.Nodes;

namespace Conductor.S2.Fleet;

/// <summary>What a panel reports, beyond the event stream (SPEC §7.3).</summary>
public sealed record BoardIdentity
{
	/// <summary>LAN MAC — the board's stable identity (SPEC §5.2); empty if unreported.</summary>
	public required string Mac { get; init; }

	public int ProductId { get; init; }

	public int Version { get; init; }

	public int BetaBuild { get; init; }

	/// <summary>
	/// Nullable, so an absent count stays distinct from a zero count.
	/// </summary>
	public long? BootCount { get; init; }

	public int? RegState { get; init; }

	public string SiteToken { get; init; }

	/// <summary>Epoch seconds (SPEC §7.3) — what the UI diffs for local time.</summary>
	public string LocalTime { get; init; }

	public string Hostname { get; init; }

	/// <summary>True once its cloud identity is established.</summary>
	public bool Associate { get; init; }
}

/// <summary>One board's slice of a collection pass (SPEC §7.3).</summary>
public sealed record BoardTelemetry
{
	/// <summary>Stable across passes: <see cref="Board" /> for a live board,
	/// <see cref="Stream.Key" /> for a feed, so a metric table mixes them safely (§7.2.4).</summary>
	public required uint Key { get; init; }

	public required BoardIdentity Identity { get; init; }

	/// <summary>Typed enough to read — health, polling, lane roles, per-device rows (§7.3).</summary>
	public JsonObject? Snapshot { get; init; }

	/// <summary>
	/// Defaults to an empty array, so a board with no events yields an empty list rather than null.
	/// </summary>
	public IReadOnlyList<JsonObject> Events { get; init; } = Array.Empty<JsonObject>();

	public required string LastSeenAt { get; init; }

	public bool Degraded { get; init; }
}

/// <summary>The fold of one pass's per-board results — the engine's tick payload,
/// the UI's row source, and the explorer's replay source (SPEC §7.3, §8).</summary>
public sealed record CollectionPass(
	IReadOnlyList<BoardTelemetry> Boards,
	int Events,
	int Degraded,
	int Silent)
{
	/// <summary>
	/// One shared empty pass: no boards and every count zero. Record equality compares Boards by
	/// reference, so a separately built empty pass does not equal this one.
	/// </summary>
	public static readonly CollectionPass Nothing = new([], 0, 0, 0);
}
