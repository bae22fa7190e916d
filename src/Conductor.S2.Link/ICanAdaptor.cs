/*
 * Defines the contract for a CAN adaptor: open it in a bus mode, write frames, read timestamped
 * received frames from a channel, and report statistics.
 */
using System.Threading.Channels;

namespace Conductor.S2.Link;

public interface ICanAdaptor : IAsyncDisposable
{
    string Name { get; }

    CanBusMode Mode { get; }

    AdaptorStatistics Statistics { get; }

    ValueTask OpenAsync(CanBusMode mode, CancellationToken cancellationToken = default);

    ValueTask WriteAsync(CanFrame frame, CancellationToken cancellationToken = default);

    ChannelReader<TimestampedFrame> Frames { get; }
}

public enum CanBusMode
{
    ListenOnly = 0,
    Normal = 1,
}
