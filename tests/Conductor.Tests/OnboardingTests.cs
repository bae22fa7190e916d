namespace Conductor.Tests;

using Conductor.App;
using Conductor.S2.Emulation;

public sealed class OnboardingTests : TempHome
{
	private static readonly OnboardingPacing Quick = new() { DialDelay = TimeSpan.FromMilliseconds(100), JoinTimeout = TimeSpan.FromSeconds(3) };

	[Fact]
	public void ProvisionCheckPasses()
	{
		var (code, output) = Run("provision-check");

		Assert.Equal(0, code);
		Assert.Equal(8, output.Split('\n').Count(l => l.Contains("[ OK ]")));
	}

	[Theory]
	[InlineData(PortalReportStyle.WebSocketOnly)]
	[InlineData(PortalReportStyle.EventsOnly)]
	public async Task BoardJoinsThenRestartsAndThePcGoesHomeForgettingTheHotspot(PortalReportStyle style)
	{
		await using var board = new EmulatedPortalBoard(["HomeNet"], "correct-horse", "192.168.0.212", style);
		var wlan = new ScriptedWlanConsole("HomeNet", []);

		var result = await BoardOnboarding.RunAsync(wlan, new WebSocketPortalDialer(), "serv8-4a1b2c",
			new WifiNetwork { Ssid = "HomeNet", Password = "correct-horse" }, _ => { }, board.Host, Quick);

		Assert.Equal((true, "192.168.0.212"), (result.Joined, result.BoardIp));
		Assert.True(board.Rebooted);
		var received = board.Received.ToList();
		Assert.True(received.IndexOf("reBoot") > received.IndexOf("netPass:correct-horse"));
		Assert.Equal(["join:serv8-4a1b2c", "forget:serv8-4a1b2c", "restore:HomeNet"], wlan.Moves);
		Assert.Equal("HomeNet", wlan.Profile);
	}

	[Fact]
	public async Task WrongPasswordJoinsNothingAndRebootsNothing()
	{
		await using var board = new EmulatedPortalBoard(["HomeNet"], "the-real-password", "192.168.0.213", PortalReportStyle.WebSocketOnly);
		var wlan = new ScriptedWlanConsole("HomeNet", []);

		var result = await BoardOnboarding.RunAsync(wlan, new WebSocketPortalDialer(), "panel-64ee04",
			new WifiNetwork { Ssid = "HomeNet", Password = "wrong" }, _ => { }, board.Host, Quick);

		Assert.False(result.Joined);
		Assert.Contains("password may be wrong", result.Sentence);
		Assert.False(board.Rebooted);
		Assert.DoesNotContain("reBoot", board.Received);
		Assert.Equal("HomeNet", wlan.Profile);
	}

	[Fact]
	public void BoardHotspotsAndHomeNetworksAreToldApart()
	{
		SeenNetwork[] scan =
		[
			new("Zed", false), new("serv8-4a1b2c", true), new("serv8-4A1B2C", true), new("panel-12345", true),
			new("cafe-4a1b2c", true), new(" ", false), new("attic", false), new("Zed", false),
		];
		string[] folders = ["serv8", "panel"];

		Assert.Equal(["serv8-4a1b2c"], BoardHotspots.Among(scan, folders).Select(n => n.Ssid));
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

		Assert.Equal([new SeenNetwork("HomeNet", false), new SeenNetwork("serv8-4a1b2c", true)], NetshWlanConsole.ParseNetworks(networks));
		Assert.Equal("HomeNet-profile", NetshWlanConsole.ParseCurrentProfile(string.Format(interfaces, "connected")));
		Assert.Null(NetshWlanConsole.ParseCurrentProfile(string.Format(interfaces, "disconnected")));
	}
}
