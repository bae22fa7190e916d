using Conductor.S2.Mqtt;

namespace Conductor.S2.Emulation;

/// <summary>
/// An in-memory MQTT broker. Each <see cref="Connect"/> gives one client connection; a publication
/// reaches every connected client with a matching subscription (<c>+</c> and <c>#</c> as
/// <see cref="MqttTopics.Matches"/>), the publisher included, as a live delivery. Retained messages
/// are kept per topic and handed to each new matching subscription, marked retained.
/// </summary>
public sealed class VirtualMqttBus
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, string> _retained = new(StringComparer.Ordinal);
    private readonly List<Client> _clients = [];

    /// <summary>A new client connection to this bus; it joins once connected.</summary>
    public IMqttConnection Connect() => new Client(this);

    /// <summary>Keeps <paramref name="payload"/> as the topic's retained message
    /// and delivers it live to the subscribers already there.</summary>
    public void PublishRetained(string topic, string payload)
    {
        lock (_gate) _retained[topic] = payload;
        Deliver(topic, payload);
    }

    private void Deliver(string topic, string payload)
    {
        Client[] targets;
        // Targets are taken under the lock and handlers run outside it. A handler may publish or
        // subscribe without changing the list being walked.
        lock (_gate) targets = _clients.Where(c => c.Wants(topic)).ToArray();
        // Live deliveries are never marked retained, even when they come from PublishRetained.
        foreach (var client in targets) client.Receive(new MqttDelivery(topic, payload, false));
    }

    private sealed class Client(VirtualMqttBus bus) : IMqttConnection
    {
        private readonly List<string> _filters = [];

        public event Action<MqttDelivery>? MessageReceived;

        /// <summary>The bus never drops a connection.</summary>
        public event Action<string>? ConnectionLost { add { } remove { } }

        /// <summary>
        /// Host, port and client id are ignored. Connecting twice lists the client twice, so it
        /// hears each publication twice.
        /// </summary>
        public Task ConnectAsync(string host, int port, string clientId, CancellationToken cancellationToken = default)
        {
            lock (bus._gate) bus._clients.Add(this);
            return Task.CompletedTask;
        }

        public Task SubscribeAsync(string topicFilter, CancellationToken cancellationToken = default)
        {
            KeyValuePair<string, string>[] retained;
            lock (bus._gate)
            {
                // Filters only accumulate. A repeated filter does not duplicate live deliveries
                // but replays the retained messages again.
                _filters.Add(topicFilter);
                retained = bus._retained.Where(r => MqttTopics.Matches(topicFilter, r.Key)).ToArray();
            }
            // Replayed only to this client, after the lock is released.
            foreach (var (topic, payload) in retained) Receive(new MqttDelivery(topic, payload, true));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing published here is retained. The publisher hears its own message if one of its
        /// filters matches.
        /// </summary>
        public Task PublishAsync(string topic, string payload, CancellationToken cancellationToken = default)
        {
            bus.Deliver(topic, payload);
            return Task.CompletedTask;
        }

        /// <summary>Called under the bus's lock.</summary>
        public bool Wants(string topic) => _filters.Any(f => MqttTopics.Matches(f, topic));

        public void Receive(MqttDelivery delivery) => MessageReceived?.Invoke(delivery);

        public ValueTask DisposeAsync()
        {
            // Filters are kept, but a removed client is never offered deliveries again.
            lock (bus._gate) bus._clients.Remove(this);
            return ValueTask.CompletedTask;
        }
    }
}
