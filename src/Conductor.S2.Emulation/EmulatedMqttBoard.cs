using Conductor.S2.Mqtt;

namespace Conductor.S2.Emulation;

/// <summary>
/// Drives an MQTT client through an <see cref="IMqttConnection"/> to play
/// the board-side MQTT dance: connect, subscribe to MPC/who + MPC/announce, answer
/// every "who" query that did not come from this board with its own announce, and
/// publish vPort states back.
/// </summary>
public sealed class EmulatedMqttBoard : IAsyncDisposable
{
    private readonly IMqttConnection _connection;
    private readonly string _hostname;
    private readonly string _ip;
    private readonly int _productId;
    private readonly int _swVer;
    private readonly string _location;

    public EmulatedMqttBoard(
        IMqttConnection connection,
        string hostname,
        string ip,
        int productId,
        int swVer,
        string location)
    {
        _connection = connection;
        _hostname = hostname;
        _ip = ip;
        _productId = productId;
        _swVer = swVer;
        _location = location;

        // The handler is attached here, before StartAsync subscribes, so a who query delivered
        // right after subscribing is still answered.
        _connection.MessageReceived += OnMessage;
    }

    public int AnnouncesSent { get; private set; }


    /// <summary>
    /// Connects to the broker, subscribes to who + announce, and sends its first
    /// announcement.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _connection.ConnectAsync("broker.local", 1883, _hostname, cancellationToken)
            .ConfigureAwait(false);

        await _connection.SubscribeAsync("MPC/who", cancellationToken).ConfigureAwait(false);
        await _connection.SubscribeAsync("MPC/announce", cancellationToken).ConfigureAwait(false);

        await AnnounceAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Publishes the current state of a vPort via MQTT.</summary>
    public Task PublishVPortAsync(int vPort, int state, CancellationToken cancellationToken = default)
        => _connection.PublishAsync("MPC/vPort/" + vPort.ToString(), state.ToString(), cancellationToken);

    private async Task AnnounceAsync(CancellationToken cancellationToken)
    {
        // A 40-character location is sent as its first 31 characters; _location must not be null.
        var safeLocation = _location.Length > 31
            ? _location[..31]
            : _location;
        var payload = $"{_hostname},{_ip},{_productId},{_swVer},{safeLocation}";
        await _connection.PublishAsync("MPC/announce", payload, cancellationToken)
            .ConfigureAwait(false);
        // Counts only announces whose publish completed without throwing.
        AnnouncesSent++;
    }

    private void OnMessage(MqttDelivery delivery)
    {
        // Only who queries are answered, and one whose payload equals this board's hostname is
        // skipped so the board never answers its own query.
        if (string.Equals(delivery.Topic, "MPC/who", StringComparison.Ordinal)
            && !string.Equals(delivery.Payload, _hostname, StringComparison.Ordinal))
        {
            // The handler is synchronous, so the announce runs without being awaited.
            _ = AnnounceAsync(CancellationToken.None);
        }
    }

    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}
