/*
 * Tests board onboarding over Wi-Fi. This covers the built-in provision-check command, sorting a
 * scan into board hotspots and home networks, and parsing netsh wlan text. It also checks that
 * cancelling onboarding midway still removes the hotspot profile and reconnects to the home
 * network. NetshWlanConsole is driven by a runner delegate, so the last test records the netsh
 * argument strings instead of running netsh.
 */
namespace Conductor.Tests;

using Conductor.App;

public sealed class OnboardingTests : TempHome
{
	[Fact]
	public void ProvisionCheckPasses()
	{
		var (code, output) = Run("provision-check");

		Assert.Equal(0, code);
		// The check must print exactly 8 "[ OK ]" lines.
		Assert.Equal(8, output.Split('\n').Count(l => l.Contains("[ OK ]")));
	}

	[Fact]
	public void BoardHotspotsAndHomeNetworksAreToldApart()
	{
		// The scan mixes a repeated name, an upper-case copy of a hotspot name, a name from a
		// second folder, an unknown prefix, a blank SSID and ordinary networks. The second value
		// is true for open networks.
		SeenNetwork[] scan =
		[
			new("Zed", false), new("serv8-4a1b2c", true), new("serv8-4A1B2C", true), new("panel-12345", true),
			new("cafe-4a1b2c", true), new(" ", false), new("attic", false), new("Zed", false),
		];
		string[] folders = ["serv8", "panel"];

		// Only the lower-case serv8 name counts as a board hotspot. The upper-case copy, the panel
		// name and the unknown prefix are all rejected.
		Assert.Equal(["serv8-4a1b2c"], BoardHotspots.Among(scan, folders).Select(n => n.Ssid));
		// Home networks are every other name. The blank SSID is dropped, the repeated Zed is kept
		// once, and the hotspot names rejected above are included.
		Assert.Equal(["Zed", "attic", "cafe-4a1b2c", "panel-12345", "serv8-4A1B2C"], HomeNetworks.Among(scan, folders, "Zed"));
	}

	[Fact]
	public void NetshTextIsReadIntoNetworksAndTheCurrentProfile()
	{
		const string networks = "Interface name : Wi-Fi\r\nThere are 3 networks currently visible.\r\n\r\n" +
			"SSID 1 : HomeNet\r\n    Network type            : Infrastructure\r\n    Authentication          : WPA2-Personal\r\n" +
			"    BSSID 1                 : aa:bb:cc:dd:ee:ff\r\n" +
			"SSID 2 : serv8-4a1b2c\r\n    Authentication          : Open\r\n    Encryption              : None\r\n" +
			"SSID 3 : \r\n    Authentication          : WPA2-Personal\r\n";
		const string interfaces = "    Name                   : Wi-Fi\r\n    State                  : {0}\r\n" +
			"    SSID                   : HomeNet\r\n    Profile                : HomeNet-profile\r\n";

		// The third network has an empty SSID and is skipped. The flag is true for the network
		// whose authentication is Open.
		Assert.Equal([new SeenNetwork("HomeNet", false), new SeenNetwork("serv8-4a1b2c", true)], NetshWlanConsole.ParseNetworks(networks));
		Assert.Equal("HomeNet-profile", NetshWlanConsole.ParseCurrentProfile(string.Format(interfaces, "connected")));
		// A disconnected interface gives null even though a Profile line is present.
		Assert.Null(NetshWlanConsole.ParseCurrentProfile(string.Format(interfaces, "disconnected")));
	}

	[Fact]
	public async Task CancellingOnboardingStillForgetsTheHotspotAndGoesHome()
	{
		using var cancel = new CancellationTokenSource();
		var commands = new List<string>();
		// The runner records each argument string and always answers connected. It throws once the
		// token it is given is cancelled. So the cleanup commands asserted below can only be
		// recorded if they run under a token other than the cancelled one.
		var wlan = new NetshWlanConsole((arguments, token) =>
		{
			token.ThrowIfCancellationRequested();
			commands.Add(arguments);
			return Task.FromResult("State : connected\r\nSSID : serv8-4a1b2c\r\nProfile : HomeNet\r\n");
		});

		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => BoardOnboarding.RunAsync(wlan, new CancellingDialer(cancel), "serv8-4a1b2c",
			new WifiNetwork { Ssid = "HomeNet", Password = "secret" }, _ => { }, cancellationToken: cancel.Token));

		// Even though onboarding was cancelled, the hotspot's profile is deleted and the home
		// network reconnected.
		Assert.Contains("wlan delete profile name=\"serv8-4a1b2c\"", commands);
		Assert.Contains("wlan connect name=\"HomeNet\"", commands);
	}

	/// <summary>
	/// Cancels the shared source and then returns a cancelled task, so cancellation arrives in the
	/// middle of the dial step.
	/// </summary>
	private sealed class CancellingDialer(CancellationTokenSource cancel) : IPortalDialer
	{
		public Task<IPortalSocket?> DialAsync(string host, CancellationToken cancellationToken)
		{
			cancel.Cancel();
			return Task.FromCanceled<IPortalSocket?>(cancellationToken);
		}
	}
}
