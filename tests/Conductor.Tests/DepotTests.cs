/*
 * Tests LicensingClient against Service, a transport that returns one fixed status and body and
 * records each path it is sent. The tests cover confirming a code, refreshing the key (foreign,
 * revoked, not found) and sending usage reports. Each builds fresh Registration, KeyStore and
 * TelemetrySpool instances over Home, so results are read back from disk through new instances.
 */
namespace Conductor.Tests;

using Conductor.Entitlement;
using Conductor.S2.Depot;

public sealed class DepotTests : TempHome
{
	/// <summary>A licensing service that gives one answer to every request.</summary>
	private sealed class Service(int status, string body) : ILicensingTransport
	{
		public List<string> Paths { get; } = [];

		public Task<LicensingResponse> PostJsonAsync(string path, string json, CancellationToken ct)
		{
			Paths.Add(path);
			return Task.FromResult(new LicensingResponse(status, body));
		}
	}

	private string KeyFile => Path.Combine(Home, "keys", "owner.key");

	private LicensingClient Client(ILicensingTransport service) =>
		new(service, new KeyStore(Home, new DpapiProtector(), () => "pc-1"), new TelemetrySpool(Home),
			new DeviceIdentity(Home), new Registration(Home), "0.9.80");

	[Fact]
	public async Task AVerifiedCodeRecordsTheRegistration()
	{
		// The code arrives with spaces around it; a 200 reply records the registration, and with
		// no key in the reply the outcome is NoKeyYet.
		var result = await Client(new Service(200, "{}")).VerifyAsync("me@example.org", " 123456 ", default);

		Assert.Equal(KeyRefreshOutcome.NoKeyYet, result.Outcome);
		Assert.Equal("me@example.org", new Registration(Home).Email);
	}

	[Fact]
	public async Task AServedKeyNotSignedByTheEmbeddedKeysIsRejectedAndNotStored()
	{
		var body = System.Text.Json.JsonSerializer.Serialize(new { key = EntitlementTests.ForeignKey() });

		// The served key is signed by a key the client does not embed, so it is rejected and no
		// owner.key is written.
		var result = await Client(new Service(200, body)).RefreshKeyAsync(default);

		Assert.Equal(KeyRefreshOutcome.Rejected, result.Outcome);
		Assert.False(File.Exists(KeyFile));
	}

	[Fact]
	public async Task RevokedClearsTheHeldKey()
	{
		var client = Client(new Service(200, """{"revoked":true}"""));
		// A held key is written first so the test can see the revocation delete it.
		File.WriteAllText(KeyFile, EntitlementTests.ForeignKey());

		var result = await client.RefreshKeyAsync(default);

		Assert.Equal(KeyRefreshOutcome.Revoked, result.Outcome);
		Assert.False(File.Exists(KeyFile));
	}

	[Fact]
	public async Task NotFoundOnKeyMeansNotRegistered()
	{
		var service = new Service(404, "");

		var result = await Client(service).RefreshKeyAsync(default);

		// Only the key path is requested, and a 404 there means not registered.
		Assert.Equal(["key"], service.Paths);
		Assert.Equal(KeyRefreshOutcome.NotRegistered, result.Outcome);
	}

	[Fact]
	public async Task ASentReportClearsTheSpool()
	{
		new TelemetrySpool(Home).Record("consent", "analytics-on");
		var service = new Service(200, "");

		var result = await Client(service).ReportAsync(default);

		// The one spooled record is sent under the telemetry path, and the spool is emptied once
		// the send succeeds.
		Assert.Equal((true, 1), (result.Ok, result.Sent));
		Assert.Equal(["telemetry"], service.Paths);
		Assert.Equal(0, new TelemetrySpool(Home).Count());
	}
}
