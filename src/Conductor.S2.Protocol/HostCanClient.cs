using Conductor.S2.Link;

namespace Conductor.S2.Protocol;

/// <summary>
/// Host-side transmitter: sends the presence probe at <see cref="ProbeInterval"/> pace.
/// Routed through HostTxPolicy on every frame regardless of caller - a board renumbers
/// itself when a frame carries its ID (SYS-12), so a stray non-host ID here would renumber
/// hardware in the field.
/// </summary>
public sealed class HostCanClient
{
    /// <summary>Re-broadcast cadence of the presence probe.</summary>
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(3);

    private readonly ICanAdaptor _adaptor;
    private readonly Func<TimeSpan> _clock;
    private TimeSpan? _lastProbe;

    /// <param name="adaptor">The CAN adaptor frames are written to.</param>
    /// <param name="clock">Monotonic elapsed-time source; injected so tests run probe pacing without sleeping.</param>
    public HostCanClient(ICanAdaptor adaptor, Func<TimeSpan> clock)
    {
        _adaptor = adaptor;
        _clock = clock;
    }

    /// <summary>Frames the client handed to the adaptor.</summary>
    public long Transmitted { get; private set; }

    /// <summary>
    /// Transmit the probe if the cadence has elapsed; the caller loops at its own tick.
    /// </summary>
    /// <returns><see langword="false"/> while the cadence has not elapsed.</returns>
    public async ValueTask<bool> TryProbeAsync(CancellationToken cancellationToken = default)
    {
        // The time is read before the write, so the cadence runs from when the attempt began.
        var now = _clock();
        // No probe recorded yet means the first call always sends; exactly ProbeInterval after the
        // last one also sends.
        if (_lastProbe is { } previous && now - previous < ProbeInterval)
        {
            return false;
        }
        await WriteAsync(S2Frames.PresenceProbe(), cancellationToken).ConfigureAwait(false);
        // Recorded only after the write returns: a refused, failed or cancelled write keeps the
        // old time, so the next call retries at once.
        _lastProbe = now;
        return true;
    }

    /// <summary>The single transmit chokepoint: every host frame is policy-checked here.</summary>
    public async ValueTask WriteAsync(CanFrame frame, CancellationToken cancellationToken = default)
    {
        HostTxPolicy.Validate(frame);
        await _adaptor.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        Transmitted++;
    }
}
