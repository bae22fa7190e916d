using Conductor.S2.Analysis;
using Conductor.S2.Fleet;
using Conductor.S2.Link;
using Conductor.S2.Mqtt;

namespace Conductor.App;

/// <summary>
/// Settings for <see cref="FleetSession"/>. Every tunable value the session uses lives
/// on this configuration object, not as a scattered literal - so the caller decides how
/// the session finds its port, how fast it polls, and how it reaches the hub and broker.
/// </summary>
public sealed record FleetSessionOptions
{
    /// <summary>
    /// How to create and open a CAN adaptor for a port. Tests supply a fake.
    /// </summary>
    public required Func<CanBusMode, string, ICanAdaptor> AdaptorFactory { get; init; }

    /// <summary>The USB locator to connect to. <see langword="null"/> means
    /// probe those currently enumerated, in whatever order the operating system returns.</summary>
    public Func<string>? PortLocator { get; init; }

    /// <summary>
    /// A fresh list of currently enumerated USB locators. Every search enumerates the
    /// computer again, so a module which was plugged in after startup becomes a candidate too.
    /// </summary>
    public Func<IReadOnlyList<string>>? PortCandidates { get; init; }

    /// <summary>
    /// Called each time the session binds a USB port, with the bound locator, so a host can
    /// persist what the console saw.
    /// </summary>
    public Action<string>? PortBound { get; init; }

    /// <summary>
    /// How long a port in auto mode may stay silent after opening before the session tries
    /// another one.
    /// </summary>
    public TimeSpan SilentPortGrace { get; init; } = TimeSpan.FromSeconds(12);

    /// <summary>
    /// How long a port may stay quiet, with nothing heard since it opened, before the manager
    /// reports that it is not one.
    /// </summary>
    public TimeSpan ListenQuiet { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>How often the session searches while nothing is connected.</summary>
    public TimeSpan SearchInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>The period of the session's background tick.</summary>
    public TimeSpan TickInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>How often a lost adopted console is probed for again.</summary>
    public TimeSpan ReprobeInterval { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>How long after a live board change to wait before reading the product type.</summary>
    public TimeSpan EnrichDelay { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>How long a failed product-type read waits before it is tried again.</summary>
    public TimeSpan EnrichRetryInterval { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The HTTP client toward the bound console. <see langword="null"/> disables status
    /// polling.
    /// </summary>
    public IBoardApi? Api { get; init; }

    /// <summary>How often the adopted console's audience is polled while it is plugged in.</summary>
    public TimeSpan HealthPollInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The client for registration. Null disables registration.
    /// </summary>
    public IBoardApi? RegistrationApi { get; init; }

    /// <summary>
    /// Everything registration needs that is about THIS machine rather than the
    /// attached hardware, evaluated at send time.
    /// </summary>
    public Func<ConsoleRegistration>? ConsoleRegistration { get; init; }

    /// <summary>
    /// How often registration is retried while the console is adopted and the hub has not
    /// acknowledged it.
    /// </summary>
    public TimeSpan RegistrationInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// What telemetry this console can give, evaluated at send time so it reflects the
    /// driver as it is then rather than as it was at startup. <see langword="null"/>
    /// advertises nothing.
    /// </summary>
    public Func<CustodyCapability>? TelemetryCapabilities { get; init; }

    /// <summary>
    /// The computer's stable install id. <see langword="null"/> sends no install id.
    /// </summary>
    public Func<string>? ConsoleInstallId { get; init; }

    /// <summary>
    /// How often to collect reports from the modules.
    /// </summary>
    public TimeSpan CollectionInterval { get; init; } = TelemetryCollector.DefaultInterval;

    /// <summary>
    /// How often the session checks whether a collection is due.
    /// </summary>
    public TimeSpan CollectionScanInterval { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Called after a collection pass. Invoked off the session's work thread, so the
    /// handler must be safe to call from there.
    /// </summary>
    public Func<CollectionPass, CancellationToken, Task>? OnCollected { get; init; }

    /// <summary>The pass's analysis settings, forwarded to the collector unchanged.</summary>
    public BusAnalyserOptions Analyser { get; init; }

    /// <summary>The time source the session reads.</summary>
    public Func<TimeSpan>? Clock { get; init; }

    /// <summary>Creates the connection to the message broker.</summary>
    public Func<IMqttConnection>? MqttConnectionFactory { get; init; }

    /// <summary>The broker settings, evaluated when a connection is made.</summary>
    public Func<BrokerSettings>? BrokerSettings { get; init; }

    /// <summary>The console's display name.</summary>
    public string? ConsoleName { get; init; }

    /// <summary>How long to wait before trying the broker connection again.</summary>
    public TimeSpan MqttRetryInterval { get; init; } = TimeSpan.FromSeconds(5);
}
