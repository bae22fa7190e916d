/*
 * Checks how the fleet model merges sightings of one board that arrive from CAN announces, MQTT
 * announces, status replies and manual entries. It also checks which change events the model
 * raises along the way, and that bodies of the wrong JSON shape are rejected.
 */
namespace Conductor.Tests;

using Conductor.S2.Fleet;
using Conductor.S2.Protocol;

public sealed class FleetTests
{
	[Fact]
	public void CanAnnounceMqttSightingAndStatusReplyMergeIntoOneBoard()
	{
		var fleet = new FleetModel();
		var changes = new List<FleetChange>();
		fleet.Changed += changes.Add;

		fleet.ApplyAnnounce(214, new Announce(5, 192, 168, 1, 40, 27, 0), TimeSpan.FromSeconds(1));
		fleet.ApplyMqttAnnounce("servos", "192.168.1.40", 5, 27, "platform end", TimeSpan.FromSeconds(2));
		// Until a status reply ties the hostname to a CAN id, the MQTT sighting stays a separate
		// board.
		Assert.Equal(2, fleet.Boards.Count);
		fleet.ApplyStatus(214, """{"hostname":"servos","mqttConnected":true,"betaBuild":2}""", TimeSpan.FromSeconds(3));

		var board = Assert.Single(fleet.Boards);
		Assert.Equal((214u, 214u, "servos", "platform end", "192.168.1.40", "Servo-8 Driver"),
			(board.Key, board.CanId, board.Hostname, board.Location, board.Ip, board.ProductName));
		Assert.Equal((BoardSource.CanAndMqtt, true, true, 2), (board.Source, board.HttpReachable, board.MqttConnected, board.BetaBuild));
		Assert.Same(board, fleet.BoardByHostname("servos"));
		Assert.Equal([FleetChangeKind.Discovered, FleetChangeKind.Discovered, FleetChangeKind.Merged, FleetChangeKind.Updated, FleetChangeKind.Updated],
			changes.Select(c => c.Kind));
		// The MQTT-only record held the first surrogate key, and that is the key the Merged event
		// reports.
		Assert.Equal(FleetBoard.SurrogateKeyBase, changes[2].Key);
	}

	[Fact]
	public void AStatusOnAHostnameOnlyRecordLandsOnTheCanBoardThatAbsorbsIt()
	{
		var fleet = new FleetModel();
		var changes = new List<FleetChange>();
		fleet.ApplyAnnounce(214, new Announce(5, 192, 168, 1, 40, 27, 0), TimeSpan.FromSeconds(1));
		fleet.ApplyStatus(214, """{"hostname":"servos"}""", TimeSpan.FromSeconds(2));
		var surrogate = fleet.ApplyManualSighting("192.168.1.40", "192.168.1.40", TimeSpan.FromSeconds(3));
		fleet.Changed += changes.Add;

		// The status arrives on the surrogate key, but its hostname matches CAN board 214. The
		// surrogate is absorbed, and the MAC and beta build land on board 214.
		fleet.ApplyStatus(surrogate, """{"hostname":"servos","mac":"AA:BB","betaBuild":2}""", TimeSpan.FromSeconds(4));

		var board = Assert.Single(fleet.Boards);
		Assert.Equal((214u, "AA:BB", 2), (board.Key, board.Mac, board.BetaBuild));
		Assert.DoesNotContain(changes, c => c.Key == surrogate && c.Kind == FleetChangeKind.Updated);
	}

	[Fact]
	public void ABodyOfTheWrongJsonShapeIsAFormatException()
	{
		var fleet = new FleetModel();
		fleet.ApplyAnnounce(214, new Announce(5, 192, 168, 1, 40, 27, 0), TimeSpan.FromSeconds(1));

		// An empty boards array and a top-level array both fail with a FormatException instead of
		// being ignored.
		Assert.Throws<FormatException>(() => fleet.ApplyBoardsReport("""{"boards":[]}""", TimeSpan.Zero));
		Assert.Throws<FormatException>(() => fleet.ApplyStatus(214, "[]", TimeSpan.FromSeconds(2)));
	}
}
