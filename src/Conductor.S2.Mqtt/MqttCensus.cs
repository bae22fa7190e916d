using System.Diagnostics;
using System.Net.Sockets;
using MQTTnet.Exceptions;

namespace Conductor.S2.Mqtt;

/// <summary>
/// The census: one long-lived task that lives a broker session per
/// NAMED broker - connect, subscribe the MPC topics and the track
/// fan, publish MPC/who and re-ask it periodically, and keep the
/// newest announces as the officer's census. Retained sightings are
/// the quiet truth ("was here once - gone dark"); live ones are the
/// boards here now.
/// </summary>
public sealed class MqttCensus : IAsyncDisposable
{
	private readonly MqttCensusOptions _options;
	private readonly Func<TimeSpan> _clock;
	private readonly CancellationTokenSource _stop = new();
	/// <summary>
	/// Hostnames match ignoring case. Deliveries arrive on the connection's thread, so every access
	/// goes through _gate.
	/// </summary>
	private readonly HashSet<string> _ghosts =
		new(StringComparer.OrdinalIgnoreCase);
	private readonly Lock _gate = new();
	private Task? _run;
	private long _messagesSeen;

	/// <summary>
	/// Build a census around its injectable options.
	/// </summary>
	/// <param name="options">The census' injectable surface.</param>
	public MqttCensus(MqttCensusOptions options)
	{
		_options = options;
		Stopwatch clock = Stopwatch.StartNew();
		// Read off the injectable seam at construct time: timing-
		// sensitive tests drive the logic clock by hand, never by the
		// wall.
		_clock = options.Clock ?? (() => clock.Elapsed);
	}

	/// <summary>
	/// Raised whenever the broker state changes - the rail badge's
	/// one-line mirror and the preferences sheet's status line.
	/// </summary>
	public event Action<MqttLaneState, string>? StateChanged;

	/// <summary>
	/// Raised for a live (non-retained) announce - a board here now.
	/// </summary>
	public event Action<MqttSighting>? BoardSighted;

	/// <summary>
	/// Raised for a retained announce - the broker still holds the
	/// board's last announce but the master is gone quiet.
	/// </summary>
	public event Action<MqttSighting>? GhostSighted;

	/// <summary>
	/// Raised when a board's live announce replaces its ghost.
	/// </summary>
	public event Action<string>? GhostCleared;

	/// <summary>
	/// Raised for every delivery, announces or not.
	/// </summary>
	public event Action<MqttDelivery, TimeSpan>? TopicSeen;

	/// <summary>
	/// Gets the census' named state, one event clean: not configured,
	/// connecting, live or lost.
	/// </summary>
	public MqttLaneState State
	{
		get;
		private set;
	}

	/// <summary>
	/// Gets the one-line status mirror the surfaces show, never blank.
	/// </summary>
	public string StatusLine
	{
		get;
		private set;
	} = "not set up yet";

	/// <summary>
	/// Gets how many deliveries the census has seen this session -
	/// the officer's proof that discovery is real.
	/// </summary>
	public long MessagesSeen => Interlocked.Read(ref _messagesSeen);

	/// <summary>
	/// Begin the loop's life: one long-lived task; idempotent.
	/// </summary>
	public void Start()
	{
		// A second call keeps the first task and does not start another loop.
		_run ??= Task.Run(() => this.RunAsync(_stop.Token));
	}

	/// <summary>
	/// End the loop and the broker session; idempotent.
	/// </summary>
	/// <returns>A task that completes once the loop has stopped.</returns>
	public async ValueTask DisposeAsync()
	{
		// Cancel first so the loop leaves its current delay; awaiting it before cancelling would
		// hang.
		await _stop.CancelAsync().ConfigureAwait(false);

		Task? run = _run;
		if (run is not null)
		{
			try
			{
				// The loop rethrows cancellation, so awaiting it ends in
				// OperationCanceledException. Other exceptions surface from here.
				await run.ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				// The stop token cancelled the loop's wait - expected.
			}
		}

		// Disposed only after the loop has finished with the token.
		_stop.Dispose();
	}

	private async Task RunAsync(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			BrokerSettings? settings = this._options.Settings();
			if (settings is null)
			{
				this.SetState(
					MqttLaneState.NotConfigured,
					"not set up - name your broker and boards on WiFi appear on their own");

				await Task.Delay(
					this._options.SettingsPollInterval,
					cancellationToken).ConfigureAwait(false);
				continue;
			}

			try
			{
				await this.RunConnectionAsync(settings, cancellationToken)
					.ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				// Cancellation ends the census; it is never reported as a broker fault.
				throw;
			}
			catch (Exception cause) when (
				cause is SocketException or IOException
				or InvalidOperationException or TimeoutException
				or MqttCommunicationException)
			{
				// The broker or the network refused - the session is
				// dead. Stay Lost until the fault clears.
				this.SetState(
					MqttLaneState.Lost,
					$"could not reach the broker at {settings.Host} ({Plain(cause.Message)}) - trying again");

				// Settings are re-read after this pause, so a corrected host applies on the next
				// attempt.
				await Task.Delay(
					this._options.RetryInterval,
					cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private async Task RunConnectionAsync(
		BrokerSettings settings,
		CancellationToken cancellationToken)
	{
		this.SetState(
			MqttLaneState.Connecting,
			"connecting to your broker at " + settings.Host + "...");

		// The connection may raise its lost event from inside its own
		// machinery, so the death is only recorded here and handled by
		// the session loop below.
		TaskCompletionSource<string> lost = new(
			TaskCreationOptions.RunContinuationsAsynchronously);

		// A fresh connection for every session, disposed in the finally below.
		IMqttConnection connection = this._options.ConnectionFactory();
		try
		{
			// Handlers attach before connecting and subscribing, so retained announces the broker
			// sends on subscribe are not missed.
			connection.MessageReceived += this.OnDelivery;
			// TrySetResult makes a second lost event harmless.
			connection.ConnectionLost += reason => lost.TrySetResult(reason);

			await connection.ConnectAsync(
				settings.Host,
				settings.Port,
				this._options.ConsoleName,
				cancellationToken).ConfigureAwait(false);

			// The announce and who topics, the virtual ports and the
			// track fan.
			foreach (string filter in new[] { "MPC/announce", "MPC/who", "MPC/vPort/#", "track/#" })
			{
				await connection.SubscribeAsync(filter, cancellationToken)
					.ConfigureAwait(false);
			}

			this.SetState(
				MqttLaneState.Live,
				"connected to your broker at " + settings.Host + " - boards appear as they answer");

			// Ask the field who is out there, carrying the console's
			// own name.
			await connection.PublishAsync(
				"MPC/who",
				this._options.ConsoleName,
				cancellationToken).ConfigureAwait(false);
			TimeSpan lastWho = this._clock();

			while (!cancellationToken.IsCancellationRequested)
			{
				// Polled once per pass, so a loss is noticed within SettingsPollInterval (1 s by
				// default).
				if (lost.Task.IsCompleted)
				{
					string host = settings.Host;
					string reason = await lost.Task.ConfigureAwait(false);
					this.SetState(
						MqttLaneState.Lost,
						"lost the broker at " + host + " (" + Plain(reason) + ") - trying again");

					// This is the only retry pause after a loss. Breaking returns normally, and
					// the outer loop reconnects immediately.
					await Task.Delay(
						this._options.RetryInterval,
						cancellationToken).ConfigureAwait(false);
					break;
				}

				BrokerSettings? current = this._options.Settings();
				if (current is null || current != settings)
				{
					// Host or port changed (or the preference was just
					// removed): drop this session; the outer loop
					// restarts on the new settings.
					break;
				}

				TimeSpan now = this._clock();
				// With WhoInterval at 60 s and a 1 s poll, a re-ask goes out between 60 and 61 s
				// after the last one.
				if (now - lastWho >= this._options.WhoInterval)
				{
					lastWho = now;
					await connection.PublishAsync(
						"MPC/who",
						this._options.ConsoleName,
						cancellationToken).ConfigureAwait(false);
				}

				await Task.Delay(
					this._options.SettingsPollInterval,
					cancellationToken).ConfigureAwait(false);
			}
		}
		finally
		{
			// Detach the session on every exit - normal, cancel,
			// faulted.
			if (connection is not null)
			{
				await connection.DisposeAsync();
			}
		}
	}

	private void OnDelivery(MqttDelivery delivery)
	{
		// Every topic is counted, not only announces.
		Interlocked.Increment(ref this._messagesSeen);

		// One timestamp serves both TopicSeen and the sighting.
		TimeSpan at = this._clock();
		this.TopicSeen?.Invoke(delivery, at);

		if (!string.Equals(delivery.Topic, "MPC/announce", StringComparison.Ordinal))
		{
			return;
		}

		MqttAnnounce? announce = MqttAnnounce.TryParse(delivery.Payload);
		if (announce is null)
		{
			return;
		}

		MqttSighting sighting = new(announce, delivery.Retained, at);

		if (delivery.Retained)
		{
			// A ghost: the broker's stored last announce of a board
			// gone dark - reported, never asserted; the census never
			// erases the stored message.
			using (this._gate.EnterScope())
			{
				this._ghosts.Add(announce.Hostname);
			}

			this.GhostSighted?.Invoke(sighting);
			return;
		}

		bool cleared;
		using (this._gate.EnterScope())
		{
			// Remove is true only when a ghost existed, so GhostCleared fires once per ghost and
			// after BoardSighted.
			cleared = this._ghosts.Remove(announce.Hostname);
		}

		this.BoardSighted?.Invoke(sighting);

		if (cleared)
		{
			this.GhostCleared?.Invoke(announce.Hostname);
		}
	}

	/// <summary>
	/// State and StatusLine are set before raising, so handlers read matching values.
	/// </summary>
	private void SetState(MqttLaneState state, string line)
	{
		this.State = state;
		this.StatusLine = line;
		this.StateChanged?.Invoke(state, line);
	}

	private static string Plain(string message)
	{
		// For example, "Connection refused.\r\n" becomes "Connection refused". Longer text is cut
		// to 120 characters.
		string plain = message.ReplaceLineEndings(" ").Trim().TrimEnd('.');
		return plain.Length <= 120 ? plain : plain[..120];
	}
}
