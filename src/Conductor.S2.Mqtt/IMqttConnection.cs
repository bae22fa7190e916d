namespace Conductor.S2.Mqtt;

public interface IMqttConnection : IAsyncDisposable
{
    /// <summary>Every inbound application message on any subscribed topic (payload as UTF-8 string).</summary>
    event Action<MqttDelivery> MessageReceived;

    /// <summary>The broker connection dropped.</summary>
    event Action<string> ConnectionLost;

    /// <summary>Throws (timeout / connection refused) when the broker cannot be reached.</summary>
    Task ConnectAsync(string host, int port, string clientId, CancellationToken cancellationToken = default);

    Task SubscribeAsync(string topicFilter, CancellationToken cancellationToken = default);

    /// <summary>
    /// The payload is a string, the same UTF-8 string form in which MessageReceived delivers
    /// payloads.
    /// </summary>
    Task PublishAsync(string topic, string payload, CancellationToken cancellationToken = default);
}
