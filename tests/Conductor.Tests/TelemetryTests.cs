/*
 * Tests the telemetry lane that turns fleet collection passes into console reports. With reports
 * consent, a session's collection of one board leads the lane to enrol the console and then post a
 * report. Without that consent, nothing is spooled or sent. A board's site token goes into its
 * envelope only when it has 32 characters. HeldBoard stands in for the board HTTP API and
 * RecordingTransport for the analytics endpoint, which records each post and answers 200.
 */
namespace Conductor.Tests;

using System.Text.Json.Nodes;
using Conductor.App;
using Conductor.Entitlement;
using Conductor.S2.Depot;
using Conductor.S2.Fleet;

public sealed class TelemetryTests : TempHome
{
	private static readonly ConsoleRegistration Ann = new("ann@example.org", "Ann Example");

	[Fact]
	public async Task SessionCollectsAHeldBoardAndTheLaneSendsItsReportAfterEnrolling()
	{
		// Reports consent is on and analytics consent is off.
		new Consents(Home).Save(backup: true, analytics: false, reports: true, cloudBackup: true);
		var transport = new RecordingTransport();
		await using var lane = new TelemetryLane(Home, "0.9.80", "megaconsole-test", () => Ann, new HeldBoard(), transport);
		// The session is declared first so the OnCollected lambda can refer to it. It is assigned
		// in the same statement that creates it.
		FleetSession? session = null;
		await using var running = session = new FleetSession(new FleetSessionOptions
		{
			AdaptorFactory = (_, _) => throw new InvalidOperationException("no adaptor"),
			Api = new HeldBoard(),
			TelemetryCapabilities = lane.Capabilities,
			ConsoleName = "megaconsole-test",
			TickInterval = TimeSpan.FromMilliseconds(20),
			CollectionScanInterval = TimeSpan.FromMilliseconds(50),
			OnCollected = (pass, ct) => lane.OnCollectedAsync(session!, pass, ct),
		});
		// A manual sighting at the address HeldBoard answers on lets the collection scan query it
		// without CAN or MQTT.
		session.Fleet.ApplyManualSighting("serv8-a1c604", "10.0.0.5", TimeSpan.Zero);
		session.Start();

		Assert.True(await MqttLaneChecks.WaitUntilAsync(() => lane.LastUploaded is not null));
		// Enrolment is posted before the first report, and these are the only two posts.
		Assert.Equal(["console-enrol", "console-report"], transport.Posts.Select(p => p.Path));
		var report = JsonNode.Parse(transport.Posts[1].Json)!;
		var identity = report["boards"]![0]!["identity"]!;
		// The MAC comes from the board's status reply. Associate is true for this board, which
		// reports regState 0 and whose POST reply lists the registration capability.
		Assert.Equal(("AA:BB:CC:A1:C6:04", true), (identity["mac"]!.GetValue<string>(), identity["associate"]!.GetValue<bool>()));
		Assert.Equal("Ann Example", report["console"]!["customer"]!["name"]!.GetValue<string>());
		Assert.Equal(0, lane.ReportsWaiting);
		// The credentials returned by the enrol reply are stored under Home and load as usable.
		Assert.True(new ConsoleCredentialStore(Home, null).Load()!.Usable);
	}

	[Fact]
	public async Task WithoutReportsConsentNothingIsSpooledOrSent()
	{
		var transport = new RecordingTransport();
		await using var lane = new TelemetryLane(Home, "0.9.80", "megaconsole-test", () => Ann, new HeldBoard(), transport);
		// This test saves no consents in its Home, so reports consent is absent.
		await using var session = new FleetSession(new FleetSessionOptions { AdaptorFactory = (_, _) => throw new InvalidOperationException() });
		var board = new BoardTelemetry { Key = 5, Identity = new BoardIdentity { Mac = "AA:BB:CC:00:00:05" }, LastSeenAt = "2026-01-01T00:00:00Z" };

		await lane.OnCollectedAsync(session, new CollectionPass([board], 0, 0, 0), CancellationToken.None);
		var drain = await lane.DrainAsync(CancellationToken.None);

		// The collected board is neither spooled nor sent.
		Assert.Equal((0, 0), (lane.ReportsWaiting, drain.Sent));
		Assert.DoesNotContain(transport.Posts, p => p.Path == "console-report");
	}

	[Theory]
	[InlineData("0123456789abcdef0123456789abcdef", true)]
	[InlineData("0123456789abcdef0123456789abcde", false)]
	public void EnvelopeCarriesOnlyAThirtyTwoCharacterSiteToken(string token, bool carried)
	{
		var board = new BoardTelemetry
		{
			Key = 5,
			Identity = new BoardIdentity { Mac = "AA:BB:CC:00:00:05", SiteToken = token },
			LastSeenAt = "2026-01-01T00:00:00Z",
		};

		var identity = TelemetryFlow.ToEnvelope(board, associate: false)["identity"]!.AsObject();

		Assert.Equal(carried, identity.ContainsKey("siteToken"));
	}

	/// <summary>One board at 10.0.0.5 that grants custody and reports itself registrable (regState 0).</summary>
	private sealed class HeldBoard : IBoardApi
	{
		/// <summary>
		/// Any other address or path gives null, which stands for a missing endpoint.
		/// </summary>
		public Task<string?> GetAsync(string ip, string path, CancellationToken cancellationToken = default) =>
			Task.FromResult(ip == "10.0.0.5" && path == "/api/status"
				? """{"hostname":"serv8-a1c604","mac":"AA:BB:CC:A1:C6:04","swVersion":36,"regState":0}"""
				: null);

		/// <summary>
		/// Every POST succeeds with status 201 and a capabilities list.
		/// </summary>
		public Task<BoardPostResult> PostDetailedAsync(string ip, string path, string body, CancellationToken cancellationToken = default) =>
			Task.FromResult(new BoardPostResult(true, 201, """{"capabilities":["telemetry","registration"]}"""));
	}

	private sealed class RecordingTransport : IAnalyticsTransport
	{
		public List<(string Path, string Json)> Posts { get; } = [];

		public Task<AnalyticsResponse> PostJsonAsync(string path, string json, CancellationToken ct)
		{
			// The lock keeps the list whole when posts arrive from more than one task.
			lock (Posts) Posts.Add((path, json));
			// Only the enrol path returns credentials; every other path gets an empty object.
			return Task.FromResult(new AnalyticsResponse(200, path == "console-enrol"
				? """{"credentialId":"c1","secret":"s3cret","issuedAt":"2026-01-01T00:00:00Z"}"""
				: "{}"));
		}
	}
}
