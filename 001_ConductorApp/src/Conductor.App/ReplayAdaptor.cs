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
        foreach (var frame in CanTrace.Read(path))
        {
            Deliver(frame);
        }
        CompleteReceive();
        return ValueTask.CompletedTask;
    }

    protected override ValueTask OnWriteAsync(CanFrame frame, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("A replay has no bus to transmit on.");
}
