/*
 * Tests the MQTT lane in two ways: the built-in mqtt-lane-check command, and a FleetSession
 * talking to a real MQTTnet broker on a loopback port. The broker is seeded with a retained
 * announce for a board that never connects. An emulated board then connects and announces itself.
 * The session is expected to list the live board, flag the retained announce as a ghost finding,
 * and not add the ghost as a board. ToBroker points the emulated board at the test broker whatever
 * host and port it is given.
 */
namespace Conductor.Tests;

using System.Net;
using Conductor.App;
using Conductor.S2.Emulation;
using Conductor.S2.Mqtt;
using MQTTnet;
using MQTTnet.Server;

public sealed class MqttLaneTests : TempHome
{
	[Fact]
	public void MqttLaneCheckPasses()
	{
		var (code, output) = Run("mqtt-lane-check");

		Assert.True(code == 0, output);
		// The check must print exactly 11 "[ OK ]" lines. The assert on the exit code shows the
		// whole output if it fails.
		Assert.Equal(11, output.Split('\n').Count(l => l.Contains("[ OK ]")));
	}

	[Fact]
	public async Task CensusOverMqttNetSightsABoardAndReportsTheRetainedAnnounceAsAGhost()
	{
		var port = LoopbackBoards.FreePort();
		using var broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
			.WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
		await broker.StartAsync();
		// Retained messages go to each later subscriber, so the session receives this announce on
		// subscribing even though no board publishes it.
		await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(new MqttApplicationMessageBuilder()
			.WithTopic(MqttTopics.Announce).WithPayload("out64-dead01,192.168.0.99,21,3,Shed").WithRetainFlag().Build()));

		await using var session = new FleetSession(new FleetSessionOptions
		{
			AdaptorFactory = (_, _) => throw new InvalidOperationException("no adaptor"),
			MqttConnectionFactory = () => new MqttNetConnection(),
			BrokerSettings = () => new BrokerSettings { Host = "127.0.0.1", Port = port },
			ConsoleName = "megaconsole-test",
			TickInterval = TimeSpan.FromMilliseconds(20),
		});
		session.Start();
		// WaitUntilAsync polls the condition and returns whether it came true, which the assert
		// then checks.
		Assert.True(await MqttLaneChecks.WaitUntilAsync(() => session.MqttState == MqttLaneState.Live));

		// The emulated board dials the broker by the name a layout gives it; here that is this test's broker.
		await using var board = new EmulatedMqttBoard(new ToBroker(port), "serv8-a1c604", "192.168.0.81", 5, 36, "Rear");
		await board.StartAsync();

		Assert.True(await MqttLaneChecks.WaitUntilAsync(() => session.Fleet.BoardByHostname("serv8-a1c604") is { Ip: "192.168.0.81", Location: "Rear" }));
		Assert.True(await MqttLaneChecks.WaitUntilAsync(() => session.Analysis.Findings.Any(f => f.Rule == "retained-ghost")));
		// The retained announce is reported as a finding, not turned into a fleet board.
		Assert.Null(session.Fleet.BoardByHostname("out64-dead01"));
	}

	private sealed class ToBroker(int port) : IMqttConnection
	{
		private readonly MqttNetConnection _connection = new();

		public event Action<MqttDelivery> MessageReceived { add => _connection.MessageReceived += value; remove => _connection.MessageReceived -= value; }

		public event Action<string> ConnectionLost { add => _connection.ConnectionLost += value; remove => _connection.ConnectionLost -= value; }

		public Task ConnectAsync(string host, int _, string clientId, CancellationToken cancellationToken = default) =>
			_connection.ConnectAsync("127.0.0.1", port, clientId, cancellationToken);

		public Task SubscribeAsync(string topicFilter, CancellationToken cancellationToken = default) =>
			_connection.SubscribeAsync(topicFilter, cancellationToken);

		public Task PublishAsync(string topic, string payload, CancellationToken cancellationToken = default) =>
			_connection.PublishAsync(topic, payload, cancellationToken);

		public ValueTask DisposeAsync() => _connection.DisposeAsync();
	}
}
