using System.Diagnostics;
using Conductor.S2.Link;

namespace Conductor.S2.Emulation;

/// <summary>
/// An in-memory CAN bus: every frame one node puts on it is heard by every other node, stamped
/// with the bus's own clock, in the order it went out.
/// </summary>
public sealed class VirtualBus
{
    /// <summary>
    /// One clock for the whole bus, so stamps from different senders compare directly.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Lock _gate = new();
    private readonly List<(object Node, Action<TimestampedFrame> Hear)> _nodes = [];

    /// <summary>Bus time since the bus was made: the clock every frame on it is stamped with.</summary>
    public TimeSpan Now => _clock.Elapsed;

    /// <summary>A host adaptor on this bus; it joins the bus when opened.</summary>
    public ICanAdaptor CreateAdaptor() => new VirtualAdaptor(this);

    internal void Attach(object node, Action<TimestampedFrame> hear)
    {
        using var _ = _gate.EnterScope();
        _nodes.Add((node, hear));
    }

    internal void Detach(object node)
    {
        using var _ = _gate.EnterScope();
        _nodes.RemoveAll(n => n.Node == node);
    }

    /// <summary>Puts a frame on the bus; the sender does not hear its own frame.</summary>
    internal void Transmit(object sender, CanFrame frame)
    {
        // Stamping and delivery happen under the lock. Every node hears frames in one order with
        // non-decreasing stamps, and no node joins or leaves mid-delivery.
        using var _ = _gate.EnterScope();
        var stamped = new TimestampedFrame(frame, Now);
        foreach (var (node, hear) in _nodes)
        {
            // Compared by reference: only the sending adaptor instance is skipped.
            if (node != sender)
            {
                hear(stamped);
            }
        }
    }

    private sealed class VirtualAdaptor(VirtualBus bus) : AdaptorBase
    {
        public override string Name => "virtual bus";

        /// <summary>
        /// The bus mode is ignored. The adaptor hears nothing until opened.
        /// </summary>
        protected override ValueTask OnOpenAsync(CanBusMode mode, CancellationToken cancellationToken)
        {
            bus.Attach(this, Deliver);
            return ValueTask.CompletedTask;
        }

        protected override ValueTask OnWriteAsync(CanFrame frame, CancellationToken cancellationToken)
        {
            bus.Transmit(this, frame);
            return ValueTask.CompletedTask;
        }

        protected override ValueTask DisposeAsyncCore()
        {
            // Removes every registration of this adaptor.
            bus.Detach(this);
            return ValueTask.CompletedTask;
        }
    }
}
