/*
 * Covers the firmware hub: the fleet update command end to end, and the readiness gate by product
 * family and version. It also covers splitting a proposal into ready and not-ready boards, and
 * detecting a rollback after a full serve. Finally it checks that the depot HTTP server answers a
 * HEAD request and a missing image correctly.
 */
namespace Conductor.Tests;

using Conductor.App;
using Conductor.S2.Depot;
using Conductor.S2.Emulation;
using Conductor.S2.Fleet;
using Conductor.S2.Hub;

public sealed class HubTests : TempHome
{
	/// <summary>Boards that install and then report their old version again.</summary>
	private sealed class RollingBack(IBoardApi fleet) : IBoardApi
	{
		/// <summary>
		/// Rewrites version 37 to 36 in every GET reply, so a board that installed the update looks
		/// as if it went back.
		/// </summary>
		public async Task<string?> GetAsync(string ip, string path, CancellationToken ct = default) =>
			(await fleet.GetAsync(ip, path, ct))?.Replace("\"swVersion\":37", "\"swVersion\":36");

		public Task<BoardPostResult> PostDetailedAsync(string ip, string path, string body, CancellationToken ct = default) =>
			fleet.PostDetailedAsync(ip, path, body, ct);
	}

	private DepotStore Store()
	{
		var store = new DepotStore(Home);
		// A 5000-byte firmware image and a 3000-byte filesystem image, 8000 bytes together.
		store.Ingest("serv8", "serv8-37.bin", new byte[5000], ImageSignatureState.Skipped);
		store.Ingest("serv8", "serv8spiffs-37.bin", new byte[3000], ImageSignatureState.Skipped);
		return store;
	}

	[Fact]
	public void FleetUpdateTestUpdatesFourBoardsAndFailsTheOneThatDies()
	{
		var (code, output) = Run("fleet-update-test");
		Assert.Equal(0, code);
		Assert.Contains("done: 4/5   failed with the serial-lane sentence: 1", output);
	}

	/// <summary>
	/// For serv8, major 37 is ready whatever the beta. Major 36 is ready with beta 0 or 2, but not
	/// with beta 1 or none. The route and sim rows are both refused.
	/// </summary>
	[Theory]
	[InlineData("serv8", 37, null, true)]
	[InlineData("serv8", 36, 0, true)]
	[InlineData("serv8", 36, 1, false)]
	[InlineData("serv8", 36, 2, true)]
	[InlineData("serv8", 36, null, false)]
	[InlineData("route", 21, 4, false)]
	[InlineData("sim", 99, 0, false)]
	public void TheReadinessGateGoesByFamily(string folder, int major, int? beta, bool ready) =>
		Assert.Equal(ready, new HubReadiness().HubReady(folder, major, beta));

	[Fact]
	public async Task AProposalSplitsItsGroupIntoReadyAndNotReady()
	{
		FleetUpdateBoard Board(uint id, int major, string? layout) =>
			new() { WireId = id, Ip = "ip" + id, Folder = "serv8", FirmwareMajor = major, BetaBuild = 0, StatusLayout = layout, Name = "b" + id };
		// Only the 1536 manifest for serv8 is served, and it lists release 37.
		var flow = new FleetUpdateFlow(new ScriptedFetcher(new() { [FirmwareCatalogue.BaseUrl + "/serv8/serv8version-1536.json"] =
			System.Text.Encoding.UTF8.GetBytes("""{"releases":[{"version":37,"firmware":"serv8-37.bin","spiffs":"serv8spiffs-37.bin"}]}""") }), new HubReadiness());

		// The 1280 board's manifest is not served, so its group proposes nothing.
		var proposal = Assert.Single(await flow.ProposeAsync([Board(1, 36, "repart1536"), Board(2, 35, "repart1536"), Board(3, 36, null)], null, default));

		Assert.Equal(Conductor.S2.Flash.PartitionLayoutKind.Repart1536, proposal.Layout);
		// Board 1 at major 36 is offered the release, while board 2 at major 35 is held back as
		// not ready.
		Assert.Equal([1u], proposal.Boards.Select(b => b.WireId));
		Assert.Equal([2u], proposal.NotReady.Select(b => b.WireId));
	}

	[Fact]
	public async Task ABoardSeenAtItsOldVersionAfterAFullServeRolledBack()
	{
		var store = Store();
		using var server = new DepotHttpServer(store);
		server.Start(0);
		using var fleet = new EmulatedUpdatableFleet();
		var board = fleet.Add(9, "serv8", 36, "repart1536");
		var plan = new UpdatePlan
		{
			Targets = [new HubTarget { WireId = 9, Ip = board.Ip, Folder = "serv8", FirmwareMajor = 36, Name = "b9" }],
			Folder = "serv8", Version = 37, Tag = "37", Firmware = "serv8-37.bin", Spiffs = "serv8spiffs-37.bin",
		};
		var run = new UpdateRun(store, server, new RollingBack(fleet), plan,
			new UpdateRunOptions { PollInterval = TimeSpan.FromMilliseconds(20), BoardTimeout = TimeSpan.FromSeconds(5) });

		await run.RunAsync("127.0.0.1", default);

		// Both images were served in full, 5000 plus 3000 bytes, yet the board then reported
		// version 36, so it counts as rolled back.
		Assert.Equal((BoardPhase.RolledBack, 8000L), (run.Meters[0].Phase, run.Meters[0].ServedBytes));
		Assert.Contains("put V36 back", run.Meters[0].Sentence);
	}

	[Fact]
	public async Task TheServerAnswersAHeadWithoutServingAndAMissingImageWith404()
	{
		using var server = new DepotHttpServer(Store());
		server.Start(0);
		using var http = new HttpClient();
		var root = $"http://127.0.0.1:{server.Port}/b/";

		using var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, root + "8/serv8/serv8-37.bin"));
		using var missing = await http.GetAsync(root + "7/serv8/serv8-38.bin");

		Assert.Equal((System.Net.HttpStatusCode.OK, System.Net.HttpStatusCode.NotFound), (head.StatusCode, missing.StatusCode));
		// The HEAD request succeeds but serves nothing, so the counter for the path segment 8
		// stays at zero.
		Assert.Equal(0L, server.ServedBytes(8));
	}
}
