/*
 * Runs the fleet update flow against an emulated fleet, with nothing outside the machine involved,
 * and returns 0 on a pass or 1 on a failure. It seeds a temporary depot with two seeded random
 * images and serves them over a local HTTP server. A scripted fetcher supplies a one-release
 * manifest, which gives five boards at major 36 a single proposal, and that proposal becomes an
 * UpdateRun whose Changed event prints each phase change. The pass needs all of these: a complete
 * run, four boards done, one failure carrying the programming-lead sentence, the backup taken
 * before any trigger, exact per-board served byte counts, and survivor images identical to the
 * depot's. The temporary folder is removed in the finally block whatever the outcome.
 */
using System.Collections.Immutable;
using System.Globalization;
using Conductor.S2.Depot;
using Conductor.S2.Emulation;
using Conductor.S2.Flash;
using Conductor.S2.Hub;

namespace Conductor.App;

// The network lane's proof: the fleet update flow driven end to end against an emulated fleet,
// served from a local depot.
public static class HubFlowChecks
{
	/// <summary>
	/// Stands in for the network. It answers only a request that matches the one scripted URL
	/// exactly (ordinal comparison), returning the body's UTF-8 bytes. Any other URL gets null.
	/// </summary>
	private sealed class ScriptedFetcher : IHttpFetcher
	{
		private readonly string url;
		private readonly string body;

		public ScriptedFetcher(string url, string body)
		{
			this.url = url;
			this.body = body;
		}

		public Task<byte[]?> FetchAsync(string requested, CancellationToken ct) =>
			Task.FromResult(string.Equals(requested, url, StringComparison.Ordinal)
				? System.Text.Encoding.UTF8.GetBytes(body)
				: null);
	}

	public static async Task<int> RunAsync(TextWriter console)
	{
		console.WriteLine("fleet-update-test: the network lane, emulated end to end");

		// The GUID subfolder keeps concurrent runs from sharing a depot.
		var dir = Path.Combine(Path.GetTempPath(), "conductor-hubflow-proof", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		try
		{
			// Seed the console with V37's bytes, signature checks skipped.
			var store = new DepotStore(dir);
			var firmware = new byte[307_200];
			var spiffs = new byte[122_880];
			// Fixed, different seeds make each image reproducible and unlike the other, so a board
			// given the wrong image fails the byte comparison at the end.
			new Random(21).NextBytes(firmware);
			new Random(22).NextBytes(spiffs);
			store.Ingest("serv8", "serv8-37.bin", firmware, ImageSignatureState.Skipped);
			store.Ingest("serv8", "serv8spiffs-37.bin", spiffs, ImageSignatureState.Skipped);

			using var server = new DepotHttpServer(store);
			// Port 0 lets the operating system pick a free port, and server.Port reports the one
			// it chose.
			server.Start(port: 0);
			console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"  depot server up on 127.0.0.1:{server.Port} (ephemeral; customers get 8477)"));

			using var fleet = new EmulatedUpdatableFleet();
			var members = new List<FleetUpdateBoard>();
			for (uint i = 0; i < 5; i++)
			{
				var board = fleet.Add(700 + i, "serv8", 36, "repart1536");
				// With i == 4 this is the fifth board, wire id 704, and it is the only one
				// expected to end Failed.
				if (i == 4) board.DiesAfterDownload = true;  // one board fails after its download

				members.Add(new FleetUpdateBoard
				{
					WireId = 700 + i,
					Name = "Servo-8 " + (700 + i).ToString(CultureInfo.InvariantCulture),
					Ip = board.Ip,
					Folder = "serv8",
					FirmwareMajor = 36,
					BetaBuild = 0,
					StatusLayout = "repart1536",
				});
			}

			// The V37 manifest, fetched by the console, not the board.
			var minimaUrl = FirmwareCatalogue.BaseUrl + "/serv8/serv8version-1536.json";
			const string minima = """
				{"releases":[{"version":37,"date":"2026-08-05","firmware":"serv8-37.bin","spiffs":"serv8spiffs-37.bin"}]}
				""";
			var flow = new FleetUpdateFlow(
				new ScriptedFetcher(minimaUrl, minima),
				new HubReadiness(),
				null,
				null);
			var proposals = await flow.ProposeAsync(members, tag: null, CancellationToken.None);
			// All five boards share folder serv8 and layout repart1536, so they form one
			// product+layout group and anything other than one proposal is a failure.
			if (proposals.Count != 1)
			{
				console.WriteLine("  FAIL   expected one proposal for one product+layout group");
				return 1;
			}

			var proposal = proposals[0];
			console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"  proposal: {proposal.Product.Name} x{proposal.Boards.Count}, layout {proposal.Layout}, " +
				$"default V{proposal.Release.Tag} (the twin's current stable)"));

			// The screen's own safety action: back up the fleet before the first trigger. The
			// witness is that no board had been triggered when the backup ran.
			bool backupWitness = false;
			var plan = FleetUpdateFlow.PlanOf(proposal);
			var run = new UpdateRun(store, server, fleet, plan, new UpdateRunOptions
			{
				PollInterval = TimeSpan.FromMilliseconds(50),
				BoardTimeout = TimeSpan.FromSeconds(8),
				Backup = _ =>
				{
					// This is true only if the fleet had seen zero triggers at the moment the
					// backup ran.
					backupWitness = fleet.TriggersSeen == 0;
					return Task.FromResult(true);
				},
			});

			// Print each board's phase as it changes.
			var lastPhases = new Dictionary<uint, BoardPhase>();
			run.Changed += () =>
			{
				foreach (var board in run.Meters)
				{
					// A board is skipped only when its recorded phase is unchanged, so its first
					// appearance is always printed.
					if (lastPhases.TryGetValue(board.Target.WireId, out var previous) && previous == board.Phase)
					{
						continue;
					}

					lastPhases[board.Target.WireId] = board.Phase;
					var sentence = board.Sentence is null ? "" : $"  ({board.Sentence})";
					console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"    {board.Target.Name,-14} -> {board.Phase}{sentence}"));
				}
			};

			var clock = System.Diagnostics.Stopwatch.StartNew();
			await run.RunAsync("127.0.0.1", CancellationToken.None);
			clock.Stop();
			console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"  run {run.State} in {clock.Elapsed.TotalSeconds:0.0}s"));

			var done = run.Meters.Count(m => m.Phase == BoardPhase.Done);
			var refused = run.Meters.Where(m => m.Phase == BoardPhase.Failed).ToList();
			// Each board should be served 307,200 + 122,880 = 430,080 bytes. This includes the
			// board that dies, because it dies after its download.
			var expectedBytes = firmware.Length + spiffs.Length;
			bool bytesExact = true;
			foreach (var meter in run.Meters)
			{
				var served = server.ServedBytes(meter.Target.WireId);
				var note = meter.Sentence is null ? "" : $"  {meter.Sentence}";
				console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"  {meter.Target.Name,-14} {meter.Phase,-10} served {served,7} bytes{note}"));
				if (served != expectedBytes)
				{
					bytesExact = false;
				}
			}

			// The board that died failed with the programming-lead sentence, and the four survivors
			// fetched exactly the bytes the console serves.
			bool refusalIsTheLanesSentence = refused.Count == 1
				&& (refused[0].Sentence?.Contains("programming lead", StringComparison.Ordinal) ?? false);
			// The dying board is excluded. Each survivor must have fetched both images, with
			// neither null, and each must match byte for byte.
			bool survivorImages = fleet.Boards.Values.Where(b => !b.DiesAfterDownload).All(b =>
				b.FetchedFirmware is { } f && f.AsSpan().SequenceEqual(firmware)
				&& b.FetchedSpiffs is { } p && p.AsSpan().SequenceEqual(spiffs));

			bool pass = run.State == RunState.Complete
				&& done == 4
				&& refused.Count == 1
				&& refusalIsTheLanesSentence
				&& backupWitness
				&& bytesExact
				&& survivorImages;

			console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"  done: {done}/5   failed with the serial-lane sentence: {refused.Count}   " +
				$"backup before first trigger: {(backupWitness ? "YES" : "NO")}   " +
				$"attribution exact: {(bytesExact ? "YES" : "NO")}   images byte-identical: {(survivorImages ? "YES" : "NO")}"));
			console.WriteLine(pass
				? "  PASS   the console served its own verified bytes to an emulated fleet, canary-then-waves, and told the truth about the board that died"
				: "  FAIL   see transitions above");
			return pass ? 0 : 1;
		}
		finally
		{
			// Only IO and access errors during cleanup are swallowed, so a leftover folder does
			// not change the returned result.
			try { Directory.Delete(dir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
	}
}
