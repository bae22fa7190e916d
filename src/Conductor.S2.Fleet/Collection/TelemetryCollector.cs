using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Conductor.S2.Fleet;

/// <summary>
/// Files the readings of the boards whose telemetry custody this console holds: each held board with an
/// address is read once per collection interval (at once when it flags urgent telemetry) from its
/// <c>/api/status</c>, which gives the identity and the snapshot of its slice of the pass.
/// </summary>
public sealed class TelemetryCollector
{
	/// <summary>How often a held board is collected unless the caller says otherwise.</summary>
	public static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(5);

	private readonly FleetModel _fleet;
	private readonly IBoardApi _api;
	private readonly BoardCustodian _custodian;
	private readonly Func<TimeSpan> _clock;
	private readonly TimeSpan _collectionInterval;
	private readonly Dictionary<uint, TimeSpan> _collectedAt = new();

	public TelemetryCollector(FleetModel fleet, IBoardApi api, BoardCustodian custodian, Func<TimeSpan> clock,
		TimeSpan collectionInterval)
	{
		_fleet = fleet;
		_api = api;
		_custodian = custodian;
		_clock = clock;
		_collectionInterval = collectionInterval;
	}

	/// <summary>
	/// One pass: every held board that is due. A board that does not answer counts as silent and is
	/// tried again on the next pass; one that answers without its MAC is filed degraded.
	/// </summary>
	public async Task<CollectionPass> CollectAsync(CancellationToken cancellationToken = default)
	{
		var now = _clock();
		// A board never collected is due at once, and an urgent one skips the interval. With the
		// five-minute default, a board collected at clock 10:00 is next due at 10:05.
		var due = _fleet.Boards
			.Where(b => b.Ip is not null && _custodian.HoldsTelemetry(b.Key) &&
				(b.UrgentTelemetry || !_collectedAt.TryGetValue(b.Key, out var last) || now - last >= _collectionInterval))
			.ToList();

		var boards = new List<BoardTelemetry>();
		var silent = 0;
		foreach (var board in due)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var status = await _api.GetAsync(board.Ip!, "/api/status", cancellationToken).ConfigureAwait(false);
			JsonObject? snapshot;
			// An unparsable body or a non-object root counts as silence, the same as no answer.
			try { snapshot = status is null ? null : JsonNode.Parse(status) as JsonObject; }
			catch (JsonException) { snapshot = null; }
			if (snapshot is null)
			{
				silent++;
				continue;
			}

			// Snapshot values win, and the model's values fill the gaps. A board with no MAC from
			// either is filed with an empty one and marked degraded.
			var mac = Text(snapshot, "mac") ?? board.Mac ?? string.Empty;
			boards.Add(new BoardTelemetry
			{
				Key = board.Key,
				Identity = new BoardIdentity
				{
					Mac = mac,
					ProductId = (int?)Number(snapshot, "productId") ?? board.ProductId ?? 0,
					Version = (int?)Number(snapshot, "swVersion") ?? board.FirmwareMajor ?? 0,
					BetaBuild = (int?)Number(snapshot, "betaBuild") ?? board.BetaBuild ?? 0,
					BootCount = Number(snapshot, "bootCount"),
					RegState = (int?)Number(snapshot, "regState") ?? board.RegState,
					SiteToken = Text(snapshot, "siteToken") ?? string.Empty,
					LocalTime = Text(snapshot, "localTime") ?? string.Empty,
					Hostname = Text(snapshot, "hostname") ?? board.Hostname ?? string.Empty,
				},
				Snapshot = snapshot,
				LastSeenAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
				Degraded = mac.Length == 0,
			});
			// This is recorded only after a reading is filed, so a silent board stays due on the
			// next pass.
			_collectedAt[board.Key] = now;
			_fleet.ClearUrgentTelemetry(board.Key);
		}

		return boards.Count == 0 && silent == 0
			? CollectionPass.Nothing
			: new CollectionPass(boards, boards.Sum(b => b.Events.Count), boards.Count(b => b.Degraded), silent);
	}

	private static string? Text(JsonObject o, string name) =>
		o[name] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

	/// <summary>
	/// Accepts a JSON number or a numeric string; anything else reads as absent.
	/// </summary>
	private static long? Number(JsonObject o, string name) =>
		o[name] is JsonValue v && (v.TryGetValue<long>(out var n) ||
			v.TryGetValue<string>(out var s) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
			? n : null;
}
