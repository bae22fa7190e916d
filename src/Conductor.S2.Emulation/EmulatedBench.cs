using Conductor.S2.Link;
using Conductor.S2.Protocol;

namespace Conductor.S2.Emulation;

/// <summary>One emulated S2 board: what it announces, and what else it puts on the bus.</summary>
public sealed record EmulatedBoardConfig
{
    public int CanId { get; init; }
    public int ProductId { get; init; }
    /// <summary>The board's Wi-Fi address; none announces 0.0.0.0 (CAN only).</summary>
    public string? Ip { get; init; }
    public int FirmwareMajor { get; init; }
    public int BetaBuild { get; init; }
    public string? Hostname { get; init; }
    public string? Location { get; init; }
    /// <summary>A signal board re-asserting its aspects: every PeriodMs, one write per each of its Heads, from vPort CanId up.</summary>
    public (int PeriodMs, int Heads)? AspectReassert { get; init; }
    /// <summary>vPorts whose states the board dumps after each announce.</summary>
    public int[] StateDumpVPorts { get; init; } = [];
}

/// <summary>
/// Emulated S2 boards on a <see cref="VirtualBus"/>. Each boots after a seeded delay and announces
/// itself, answers the host's presence probe (8/1) with its announce after a seeded jitter, dumps its
/// state vPorts after each announce and re-asserts its aspects as its config says. Every delay is
/// divided by the time compression.
/// </summary>
public sealed class EmulatedBench : IAsyncDisposable
{
    private readonly VirtualBus _bus;
    private readonly Random _seeds;
    private readonly int _timeCompression;
    private readonly List<EmulatedBoardConfig> _configs = [];
    private readonly List<Board> _boards = [];
    private readonly List<Task> _running = [];
    private readonly CancellationTokenSource _stop = new();

    public EmulatedBench(VirtualBus bus, int seed, int timeCompression)
    {
        _bus = bus;
        // One seed drives every board's randomness, so the same seed with boards added in the same
        // order replays the same timings.
        _seeds = new Random(seed);
        _timeCompression = timeCompression;
    }

    public void AddBoard(EmulatedBoardConfig config) => _configs.Add(config);

    /// <summary>Powers the boards up: they join the bus now and announce once booted.</summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        foreach (var config in _configs)
        {
            // Each board's Random comes from the next bench draw. Adding or reordering boards
            // therefore shifts the timings of every later board.
            var board = new Board(this, config, new Random(_seeds.Next()));
            _boards.Add(board);
            // The board is attached before its boot delay starts, so a probe heard while it is
            // still booting already gets an announce.
            _bus.Attach(board, board.Hear);
            _running.Add(board.RunAsync(_stop.Token));
        }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the pending delays before the boards are detached and awaited.
        await _stop.CancelAsync().ConfigureAwait(false);
        foreach (var board in _boards)
        {
            _bus.Detach(board);
        }
        try
        {
            // Boards without AspectReassert finish after their announce. The others end only by
            // cancelling, and TaskCanceledException is an OperationCanceledException.
            await Task.WhenAll(_running).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Powered down.
        }
        _stop.Dispose();
    }

    private sealed class Board(EmulatedBench bench, EmulatedBoardConfig config, Random random)
    {
        /// <summary>
        /// There is one random 0 or 1 per dump vPort, fixed for the board's life, so every announce
        /// dumps the same states.
        /// </summary>
        private readonly byte[] _states = [.. config.StateDumpVPorts.Select(_ => (byte)random.Next(2))];

        public async Task RunAsync(CancellationToken stop)
        {
            await Task.Delay(Scaled(200, 1200), stop).ConfigureAwait(false);
            Announce();
            if (config.AspectReassert is not { } reassert)
            {
                return;
            }
            while (true)
            {
                // The period is compressed like every other delay: 1000 ms at compression 10 waits
                // 100 ms.
                await Task.Delay(TimeSpan.FromMilliseconds(reassert.PeriodMs / (double)bench._timeCompression), stop)
                    .ConfigureAwait(false);
                for (var head = 0; head < reassert.Heads; head++)
                {
                    // Heads are consecutive vPorts: CanId 40 with 3 heads writes 40, 41 and 42.
                    Send(VPortWrite(config.CanId + head, (byte)S2VPortValue.InMotion, 255));
                }
            }
        }

        public void Hear(TimestampedFrame received)
        {
            if (S2Decoder.Decode(received.Frame) is PresenceProbe)
            {
                // Probe answers run on the thread pool, alongside RunAsync, which is why Scaled
                // locks the board's Random.
                _ = Task.Delay(Scaled(2, 40), bench._stop.Token)
                    .ContinueWith(t => { if (!t.IsCanceled) Announce(); }, TaskScheduler.Default);
            }
        }

        private void Announce()
        {
            // With no Ip, four zero bytes announce 0.0.0.0.
            var ip = config.Ip is null ? new byte[4] : System.Net.IPAddress.Parse(config.Ip).GetAddressBytes();
            Send(CanFrame.Create((uint)config.CanId,
                [(byte)S2MessageType.Announce, (byte)config.ProductId, ip[0], ip[1], ip[2], ip[3], (byte)config.FirmwareMajor, 0]));
            for (var i = 0; i < _states.Length; i++)
            {
                Send(VPortWrite(config.StateDumpVPorts[i], _states[i], 0));
            }
        }

        private CanFrame VPortWrite(int vPort, byte state, byte red) => CanFrame.Create((uint)config.CanId,
            [(byte)S2MessageType.VPort, (byte)(vPort >> 8), (byte)vPort, state, red, 0, 0, 0]);

        private void Send(CanFrame frame) => bench._bus.Transmit(this, frame);

        private TimeSpan Scaled(int minMs, int maxMs)
        {
            int ms;
            lock (random)
            {
                // The upper bound is exclusive, so Scaled(2, 40) picks 2 to 39 ms before
                // compression.
                ms = random.Next(minMs, maxMs);
            }
            return TimeSpan.FromMilliseconds(ms / (double)bench._timeCompression);
        }
    }
}
