namespace Conductor.S2.Mqtt;

/// <summary>
/// The census loop's injectable surface - a who interval, a retry
/// interval, a settings poll and a clock - and the census' own seams:
/// the connection behind a factory, the settings behind a callback,
/// the console hostname the who question carries.
/// </summary>
public sealed record MqttCensusOptions
{
	/// <summary>
	/// Build a connection for one broker session - the transport seam.
	/// </summary>
	public required Func<IMqttConnection> ConnectionFactory
	{
		// Called once per broker session; the census disposes each connection when its session
		// ends.
		get;
		init;
	}

	/// <summary>
	/// The current broker settings, or null when the preferences still
	/// hold no configured broker - the census never reaches out empty.
	/// </summary>
	public required Func<BrokerSettings?> Settings
	{
		// Read every SettingsPollInterval while live. A value unequal to the session's settings,
		// or null, drops the session.
		get;
		init;
	}

	/// <summary>
	/// The console's own announced hostname, the MPC/who subject.
	/// </summary>
	public required string ConsoleName
	{
		// Passed to ConnectAsync and also sent as every MPC/who payload.
		get;
		init;
	}

	/// <summary>
	/// How often the census re-asks the field who is out there.
	/// </summary>
	public TimeSpan WhoInterval { get; init; } = TimeSpan.FromSeconds(60);

	/// <summary>
	/// The pause before reconnecting a dead broker session.
	/// </summary>
	public TimeSpan RetryInterval { get; init; } = TimeSpan.FromSeconds(5);

	/// <summary>
	/// How often the run loop re-reads the preferences.
	/// </summary>
	public TimeSpan SettingsPollInterval { get; init; } = TimeSpan.FromSeconds(1);

	/// <summary>
	/// A clock the census owns for its logic; null means the
	/// <see cref="System.Diagnostics.Stopwatch"/> since construction.
	/// </summary>
	public Func<TimeSpan>? Clock { get; init; }
}
