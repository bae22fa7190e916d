using Conductor.S2.Link;

namespace Conductor.App;

/// <summary>
/// Plays a <see cref="CanTrace"/> back as if it were a bus: every recorded frame with its recorded
/// time, then the end of the channel. It transmits nothing.
/// </summary>
public sealed class ReplayAdaptor(string path) : AdaptorBase
{
    public override string Name => $"replay of {path}";

    protected override ValueTask OnOpenAsync(CanBusMode mode, CancellationToken cancellationToken)
    {
        // Fed as the reader drains, so a trace longer than the receive channel still plays whole.
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var frame in CanTrace.Read(path))
                {
                    await DeliverAsync(frame).ConfigureAwait(false);
                }
                CompleteReceive();
            }
            catch (Exception ex)
            {
                // A read failure ends the channel with the exception, so the reader sees the error
                // rather than a clean end.
                CompleteReceive(ex);
            }
        }, CancellationToken.None);
        return ValueTask.CompletedTask;
    }

    protected override ValueTask OnWriteAsync(CanFrame frame, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("A replay has no bus to transmit on.");
}
