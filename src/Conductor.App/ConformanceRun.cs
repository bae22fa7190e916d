/*
 * Runs the protocol conformance suite against boards found by a census and turns the outcome into
 * an exit code, 0 only when the suite is clean. RunAsync opens the adaptor when a port is named
 * and wraps it as the bus witness. CensusAsync then builds the board list from bus announces,
 * hand-named addresses and each board's STATUS reply. That list, the witness and the HTTP API go
 * into a context whose operator is interactive only when attended and an input reader is given.
 * The adaptor is disposed in the finally block on every exit, including an empty census.
 */
namespace Conductor.App;

using Conductor.App.Conformance;
using Conductor.S2.Fleet;
using Conductor.S2.Link;
using Conductor.S2.Protocol;

/// <summary>
/// Suite A - protocol conformance against the real fleet. It takes a census
/// first. Without an adaptor the bus rows report as not run and the board
/// rows still run.
/// </summary>
public static class ConformanceRun
{
	public static async Task<int> RunAsync(
		string? port, bool attended, TextWriter console, TextReader? input = null,
		string? ips = null, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(console);

		await console.WriteLineAsync(port is null
			? "Suite A: no adaptor named - the bus rows will report as not run."
			: $"Suite A: opening {port} and taking a census first.").ConfigureAwait(false);

		UsbCanASerialAdaptor? adaptor = null;
		IBusWitness? witness = null;
		// Stays 1, a failure code, unless the suite completes and reports clean.
		var result = 1;
		try
		{
			if (port is not null)
			{
				adaptor = new UsbCanASerialAdaptor(port);
				await adaptor.OpenAsync(CanBusMode.Normal, cancellationToken).ConfigureAwait(false);
				witness = new LiveBusWitness(adaptor);
			}

			using var api = new HttpBoardApi();
			var boards = await CensusAsync(witness, api, ips, console, cancellationToken).ConfigureAwait(false);
			if (boards.Count == 0)
			{
				await console.WriteLineAsync(
					"No boards found. With no adaptor, name the boards' addresses first; with one, " +
					"check the bus wiring and that at least one board is powered.").ConfigureAwait(false);
				return 1;
			}

			await console.WriteLineAsync($"Census: {boards.Count} board(s).").ConfigureAwait(false);
			await console.WriteLineAsync().ConfigureAwait(false);

			var context = new ConformanceContext
			{
				Bus = witness, Api = api, Boards = boards,
				Operator = attended && input is not null
					? new ConsoleBenchOperator(console, input)
					: new UnattendedOperator(),
			};

			var suite = await ConformanceRunner.RunAsync(context, cancellationToken: cancellationToken).ConfigureAwait(false);
			await console.WriteAsync(ConformanceRunner.Format(suite)).ConfigureAwait(false);
			result = suite.Clean ? 0 : 1;
		}
		finally
		{
			if (adaptor is not null)
			{
				await adaptor.DisposeAsync().ConfigureAwait(false);
			}
		}

		return result;
	}

	/// <summary>
	/// Every announce seen on the bus is applied to the fleet first. Fetching
	/// STATUS afterwards adds the depth the bus frame does not carry.
	/// Boards named by address (<paramref name="ips"/>) join as hand entries.
	/// </summary>
	private static async Task<IReadOnlyList<FleetBoard>> CensusAsync(
		IBusWitness? witness, IBoardApi api, string? ips, TextWriter console, CancellationToken cancellationToken)
	{
		var fleet = new FleetModel();

		// The bus is probed only when the witness can transmit; otherwise the census rests on the
		// hand-named addresses alone.
		if (witness is not null && witness.CanTransmit)
		{
			var announces = await witness.ProbeAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
			foreach (var frame in announces)
			{
				// Frames that do not decode to an Announce are ignored.
				if (S2Decoder.Decode(frame.Frame) is Announce announce)
				{
					fleet.ApplyAnnounce(frame.Frame.Id, announce, TimeSpan.Zero);
				}
			}
		}

		// A list such as "a, ,b" yields two entries, since blank pieces are dropped and the rest
		// are trimmed.
		foreach (var ip in (ips ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			fleet.ApplyManualSighting(ip, ip, TimeSpan.Zero);
		}

		// Snapshot the boards, because ApplyStatus updates the fleet inside this loop.
		foreach (var board in fleet.Boards.ToList())
		{
			// Boards with no address, known only from the bus, cannot be asked for STATUS.
			if (board.Ip is not { Length: > 0 } ip)
			{
				continue;
			}

			var json = await api.GetAsync(ip, "/api/status", cancellationToken).ConfigureAwait(false);
			// No reply leaves the board as the census already had it.
			if (json is null)
			{
				continue;
			}

			try
			{
				fleet.ApplyStatus(board.Key, json, TimeSpan.Zero);
			}
			catch (FormatException)
			{
				await console.WriteLineAsync($"  {ip}: status unreadable, keeping what the bus said.").ConfigureAwait(false);
			}
		}

		return fleet.Boards.ToList();
	}
}
