using System.Threading.Channels;

namespace Conductor.S2.Link;

/// <summary>
/// What every adaptor shares: the receive channel and the counters.
/// Subclasses supply the opening and the wire.
/// </summary>
public abstract class AdaptorBase : ICanAdaptor
{
    /// <summary>Frames held for a slow reader before further ones are counted as overflows.</summary>
    private const int ReceiveCapacity = 65_536;

    /// <summary>
    /// With FullMode Wait, TryWrite returns false on a full channel instead of dropping frames.
    /// That lets Deliver count overflows, while DeliverAsync waits.
    /// </summary>
    private readonly Channel<TimestampedFrame> _frames = Channel.CreateBounded<TimestampedFrame>(
        new BoundedChannelOptions(ReceiveCapacity) { FullMode = BoundedChannelFullMode.Wait });

    /// <summary>
    /// Touched only through Interlocked, so the receive path can count while Statistics is read
    /// from another thread.
    /// </summary>
    private long _transmitted, _received, _framingErrors, _driverErrors, _overflows;

    public abstract string Name { get; }

    public CanBusMode Mode { get; private set; }

    /// <summary>
    /// Each counter is read atomically, but not all at one instant, so the five can be slightly out
    /// of step.
    /// </summary>
    public AdaptorStatistics Statistics => new(Interlocked.Read(ref _transmitted), Interlocked.Read(ref _received),
        Interlocked.Read(ref _framingErrors), Interlocked.Read(ref _driverErrors), Interlocked.Read(ref _overflows));

    public ChannelReader<TimestampedFrame> Frames => _frames.Reader;

    public async ValueTask OpenAsync(CanBusMode mode, CancellationToken cancellationToken = default)
    {
        // Recorded before opening, so Mode shows the requested mode even if OnOpenAsync throws.
        Mode = mode;
        await OnOpenAsync(mode, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask WriteAsync(CanFrame frame, CancellationToken cancellationToken = default)
    {
        await OnWriteAsync(frame, cancellationToken).ConfigureAwait(false);
        // Counted only after the wire write completes. A failed or cancelled write is not counted.
        Interlocked.Increment(ref _transmitted);
    }

    public async ValueTask DisposeAsync()
    {
        // Subclass teardown runs first. The channel is then completed, so readers see the end
        // instead of waiting forever.
        await DisposeAsyncCore().ConfigureAwait(false);
        // TryComplete leaves an earlier completion, with its error, in place.
        CompleteReceive();
        GC.SuppressFinalize(this);
    }

    protected abstract ValueTask OnOpenAsync(CanBusMode mode, CancellationToken cancellationToken);

    protected abstract ValueTask OnWriteAsync(CanFrame frame, CancellationToken cancellationToken);

    protected virtual ValueTask DisposeAsyncCore() => ValueTask.CompletedTask;

    /// <summary>Hands a received frame to the reader, or counts it lost when the reader is that far behind.</summary>
    protected void Deliver(TimestampedFrame frame)
    {
        if (_frames.Writer.TryWrite(frame))
        {
            Interlocked.Increment(ref _received);
        }
        else
        {
            Interlocked.Increment(ref _overflows);
        }
    }

    /// <summary>Hands a frame to the reader, waiting while the reader is that far behind.</summary>
    protected async ValueTask DeliverAsync(TimestampedFrame frame)
    {
        await _frames.Writer.WriteAsync(frame).ConfigureAwait(false);
        Interlocked.Increment(ref _received);
    }

    protected void CountFramingError() => Interlocked.Increment(ref _framingErrors);

    protected void CountDriverError() => Interlocked.Increment(ref _driverErrors);

    /// <summary>No more frames will arrive: the reader sees the channel end, or the error that ended it.</summary>
    protected void CompleteReceive(Exception? error = null) => _frames.Writer.TryComplete(error);
}
