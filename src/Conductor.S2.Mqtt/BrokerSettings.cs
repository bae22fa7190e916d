namespace Conductor.S2.Mqtt;

/// <summary>
/// The broker address the preferences name: host plus port, nothing
/// else.
/// </summary>
public sealed record BrokerSettings
{
	/// <summary>
	/// The broker host name, trimmed and non-empty.
	/// </summary>
	public required string Host { get; init; }

	/// <summary>
	/// The broker port; 1883 when the preference is absent.
	/// </summary>
	public int Port { get; init; } = 1883;

	/// <summary>
	/// Validate a blank-free host and a plausible port before the
	/// census trusts a configured broker; null when either is bad.
	/// </summary>
	/// <param name="host">The broker host name.</param>
	/// <param name="port">The broker port.</param>
	/// <returns>The settings, or null when host or port are bad.</returns>
	public static BrokerSettings? TryCreate(string? host, int port)
	{
		// Trim runs first, so "  broker " passes as "broker" but "my broker" fails. Port must lie
		// in 1..65535, so 0 is rejected.
		string? trimmed = host?.Trim();
		if (string.IsNullOrEmpty(trimmed) ||
			trimmed.Contains(' ', StringComparison.Ordinal) ||
			port is < 1 or > 65535)
		{
			return null;
		}

		// Record equality on Host and Port is what the census compares on each poll to decide
		// whether to drop a session.
		return new BrokerSettings()
		{
			Host = trimmed,
			Port = port,
		};
	}
}
