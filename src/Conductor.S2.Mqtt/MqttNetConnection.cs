/*
 * Adapts an MQTTnet client to IMqttConnection: received application messages are re-raised as
 * MqttDelivery events with a string payload, and broker drops surface through ConnectionLost. The
 * _wasConnected flag is shared by ConnectAsync, the disconnect handler and DisposeAsync, so a drop
 * is reported only after a successful connect and never for disposal's own disconnect. Subscribes
 * and publishes both use QoS 0 (at most once).
 */
using MQTTnet;

namespace Conductor.S2.Mqtt;

/// <summary>
/// <b>The only file in the solution that references MQTTnet</b>.
/// Client options are built fresh for every attempt; a failed connect is never retried from inside
/// (no connect storming on an absent/restarting broker).
/// </summary>
public sealed class MqttNetConnection : IMqttConnection
{
    private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
    /// <summary>
    /// Set only after ConnectAsync succeeds, and cleared by the first reported drop or by
    /// DisposeAsync.
    /// </summary>
    private bool _wasConnected;

    public event Action<MqttDelivery>? MessageReceived;
    public event Action<string>? ConnectionLost;

    public MqttNetConnection()
    {
        _client.ApplicationMessageReceivedAsync += e =>
        {
            var msg = e.ApplicationMessage;
            // A null payload conversion becomes an empty string, and the message's retain flag is
            // passed through unchanged.
            MessageReceived?.Invoke(new MqttDelivery(msg.Topic, msg.ConvertPayloadToString() ?? string.Empty, msg.Retain));
            return Task.CompletedTask;
        };
        _client.DisconnectedAsync += e =>
        {
            // Unintended drops only (a broker restart), not our own teardown. Reported once per connection.
            if (_wasConnected && e.ClientWasConnected)
            {
                _wasConnected = false;
                // Uses the broker's reason string when present, otherwise the name of the
                // disconnect reason enum value.
                ConnectionLost?.Invoke(e.ReasonString ?? e.Reason.ToString());
            }
            return Task.CompletedTask;
        };
    }

    public async Task ConnectAsync(string host, int port, string clientId, CancellationToken cancellationToken = default)
    {
        var options = new MqttClientOptionsBuilder()
            .WithTcpServer(host, port)
            .WithClientId(clientId)
            .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V311)
            .WithCleanSession()
            .WithTimeout(TimeSpan.FromSeconds(10))
            .Build();
        // If this throws, _wasConnected stays false, so the resulting disconnect event raises no
        // ConnectionLost.
        await _client.ConnectAsync(options, cancellationToken).ConfigureAwait(false);
        _wasConnected = true;
    }

    public Task SubscribeAsync(string topicFilter, CancellationToken cancellationToken = default)
        => _client.SubscribeAsync(
            new MqttClientSubscribeOptionsBuilder()
                .WithTopicFilter(f => f.WithTopic(topicFilter).WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce))
                .Build(),
            cancellationToken);

    public Task PublishAsync(string topic, string payload, CancellationToken cancellationToken = default)
        => _client.PublishAsync(
            new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce)
                .Build(),
            cancellationToken);

    public async ValueTask DisposeAsync()
    {
        // Cleared before disconnecting so the DisconnectedAsync handler fired by our own teardown
        // stays silent.
        _wasConnected = false;
        try
        {
            if (_client.IsConnected)
            {
                await _client.DisconnectAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is MQTTnet.Exceptions.MqttCommunicationException
                                         or System.Net.Sockets.SocketException
                                         or IOException)
        {
            // Already gone; teardown is best-effort. Anything else propagates.
        }
        // Reached after a clean disconnect, a skipped one or a swallowed network error; any other
        // exception propagates before this.
        _client.Dispose();
    }
}
