/*
 * Runs fleet sessions against emulated boards and an in-memory custody API. It covers adding a
 * board by a typed address, and custody sweeps across boards as the wanted capabilities change. It
 * also checks that a live CAN session stays consistent after the bus refuses a write.
 */
namespace Conductor.Tests;

using Conductor.App;
using Conductor.S2.Emulation;
using Conductor.S2.Fleet;
using Conductor.S2.Link;

public sealed class FleetSessionTests
{
	[Fact]
	public async Task ATypedAddressIsTrimmedAndTheBoardsItIntroducedAreCounted()
	{
		var api = new EmulatedWifiFleetApi([
			new EmulatedWifiBoard { Ip = "192.168.0.81", Hostname = "serv8-a1c604", Product = "Servo-8", Location = "Rear" },
			new EmulatedWifiBoard { Ip = "192.168.0.61", Hostname = "panel-a1ffac", Product = "Panel Controller" },
			new EmulatedWifiBoard { Ip = "192.168.0.71", Hostname = "asig-719a88", Product = "AutoSignal" },
		]);
		var fleet = new FleetModel();

		// The spaces, scheme and trailing slash are stripped before the board is looked up. The
		// other two emulated boards count as the ones it introduced.
		var result = await BoardAdder.AddAsync(fleet, api, " http://192.168.0.81/ ", TimeSpan.Zero);

		Assert.Equal("Found Rear - and it introduced 2 more boards it knows about.", result.Sentence);
	}

	[Fact]
	public async Task CustodianClaimsWhatIsGrantedStopsAskingWhereUnsupportedAndReleasesOnNothing()
	{
		var fleet = new FleetModel();
		var held = fleet.ApplyManualSighting("serv8", "10.0.0.1", TimeSpan.Zero);
		var old = fleet.ApplyManualSighting("panel", "10.0.0.2", TimeSpan.Zero);
		var api = new CustodyApi();
		var wanted = CustodyCapability.Telemetry | CustodyCapability.Registration;
		var custodian = new BoardCustodian(fleet, api, () => wanted, () => "console", () => "install", () => TimeSpan.FromSeconds(1));

		Assert.Equal(new CustodySweep(1, 1, 0), await custodian.SweepAsync());
		Assert.Equal((CustodyState.Held, CustodyCapability.Telemetry), (custodian.For(held)!.State, custodian.For(held)!.Capabilities));
		Assert.Equal(CustodyState.NotSupported, custodian.For(old)!.State);
		// The claim asks for both wanted capabilities, even though only telemetry is granted back.
		Assert.Contains("\"capabilities\":[\"telemetry\",\"registration\"]", api.Claims[0].Body);

		await custodian.SweepAsync();
		Assert.Equal(["10.0.0.1", "10.0.0.2", "10.0.0.1"], api.Claims.Select(c => c.Ip));

		wanted = CustodyCapability.None;
		// When nothing is wanted, the sweep claims nothing and the held board lapses rather than
		// being claimed again, so the claim count stays at 3.
		Assert.Equal(CustodySweep.Nothing, await custodian.SweepAsync());
		Assert.Equal(CustodyState.Lapsing, custodian.For(held)!.State);
		Assert.False(custodian.HoldsTelemetry(held));
		Assert.Equal(3, api.Claims.Count);
	}

	/// <summary>10.0.0.1 grants telemetry only; 10.0.0.2 has no custody door.</summary>
	[Fact]
	public async Task AWriteTheBusRefusesLeavesNoLiveAdaptorBehind()
	{
		var bus = new VirtualBus();
		await using var session = new FleetSession(new FleetSessionOptions
		{
			AdaptorFactory = (_, _) => bus.CreateAdaptor(),
			PortLocator = () => "virtual",
			ListenQuiet = TimeSpan.FromMilliseconds(20),
			TickInterval = TimeSpan.FromMilliseconds(10),
		});
		session.Start();
		Assert.True(await MqttLaneChecks.WaitUntilAsync(() => session.State == FleetSessionState.Live));

		// A board's own id is refused on the wire, which ends the live pass.
		Assert.False(await session.SendManagementAsync([CanFrame.Create(5, new byte[8])], TimeSpan.Zero));
		Assert.True(await MqttLaneChecks.WaitUntilAsync(() => session.State == FleetSessionState.Searching));

		// After the refusal no adaptor is live. So there are no statistics, and a later send
		// returns false rather than running past the five-second guard.
		Assert.Null(session.Statistics);
		Assert.False(await session.SendManagementAsync([CanFrame.Create(2047, new byte[8])], TimeSpan.Zero).WaitAsync(TimeSpan.FromSeconds(5)));
	}

	private sealed class CustodyApi : IBoardApi
	{
		public List<(string Ip, string Body)> Claims { get; } = [];

		public Task<string?> GetAsync(string ip, string path, CancellationToken cancellationToken = default) =>
			Task.FromResult<string?>(null);

		public Task<BoardPostResult> PostDetailedAsync(string ip, string path, string body, CancellationToken cancellationToken = default)
		{
			Claims.Add((ip, body));
			return Task.FromResult(ip == "10.0.0.1"
				? new BoardPostResult(true, 201, """{"capabilities":["telemetry"]}""")
				: new BoardPostResult(true, 404, null));
		}
	}
}
