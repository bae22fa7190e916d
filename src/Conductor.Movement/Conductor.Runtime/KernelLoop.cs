using System.Diagnostics;
using System.Globalization;

namespace Conductor.Runtime;

/// <summary>How the kernel ticks.</summary>
public sealed record KernelOptions
{
    /// <summary>The tick interval, in milliseconds.</summary>
    public double IntervalMs { get; init; } = 25;
}

/// <summary>
/// The S8 kernel: ticks one <see cref="ITickTarget"/> every <see cref="KernelOptions.IntervalMs"/>
/// from a dedicated thread, and measures how late each tick started (its overrun) and how long it
/// worked. A tick that falls a whole interval behind is counted missed and not made up.
/// </summary>
public sealed class KernelLoop : IDisposable
{
    private readonly ITickTarget _target;
    private readonly double _intervalMs;
    private Thread? _thread;
    private volatile bool _stop;
    private long _tick;
    private double _elapsedSeconds;

    public KernelLoop(ITickTarget target, KernelOptions options)
    {
        _target = target;
        _intervalMs = options.IntervalMs;
    }

    public KernelStatistics Statistics { get; } = new();

    /// <summary>
    /// This goes false as soon as Stop sets the flag, even while the last tick is still finishing.
    /// </summary>
    public bool IsRunning => _thread is { IsAlive: true } && !_stop;

    /// <summary>Starts the tick thread.</summary>
    public void Start()
    {
        _stop = false;
        // A background thread does not keep the process alive. Highest priority helps each tick
        // start close to its due time.
        _thread = new Thread(Run) { IsBackground = true, Name = "conductor-kernel", Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    /// <summary>Stops the tick thread and waits for it to finish its tick.</summary>
    public void Stop()
    {
        _stop = true;
        // Join returns only after the thread sees _stop, which it checks between ticks, so Stop
        // never cuts a tick short.
        _thread?.Join();
        _thread = null;
    }

    /// <summary>Ticks <paramref name="ticks"/> times on the caller's thread as fast as it can, each tick one interval of railway time.</summary>
    public void RunFlatOut(int ticks)
    {
        for (int i = 0; i < ticks; i++)
        {
            _elapsedSeconds += _intervalMs / 1000.0;
            long started = Stopwatch.GetTimestamp();
            _target.Tick(new TickContext(_tick++, _intervalMs / 1000.0, _elapsedSeconds));
            // Flat-out ticks have no schedule, so overrun and missed are recorded as zero and only
            // work time is measured.
            Statistics.Add(0, Stopwatch.GetElapsedTime(started).TotalMilliseconds, 0);
        }
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        double due = 0, last = 0;
        while (!_stop)
        {
            double wait = due - clock.Elapsed.TotalMilliseconds;
            // Sleeping can overshoot, so the thread sleeps to about a millisecond before due and
            // yields for the rest.
            if (wait > 1.5) Thread.Sleep((int)(wait - 1));
            else if (wait > 0) Thread.Yield();
            else
            {
                double now = clock.Elapsed.TotalMilliseconds;
                double overrun = now - due;
                // Whole intervals fallen behind: a 60 ms overrun at 25 ms is 2 missed ticks.
                long missed = (long)(overrun / _intervalMs);
                // Delta is real time since the previous tick, so it exceeds the interval whenever
                // ticks run late or are missed.
                _elapsedSeconds += (now - last) / 1000.0;
                _target.Tick(new TickContext(_tick++, (now - last) / 1000.0, _elapsedSeconds));
                Statistics.Add(overrun, clock.Elapsed.TotalMilliseconds - now, missed);
                last = now;
                // Missed slots are skipped, not run back to back. With 2 missed, due moves three
                // intervals on, back onto the original grid.
                due += (missed + 1) * _intervalMs;
            }
        }
    }

    public void Dispose() => Stop();
}

/// <summary>What a <see cref="KernelLoop"/> has measured: ticks, missed ticks, and the overrun and work distributions.</summary>
public sealed class KernelStatistics
{
    private const double BucketMs = 0.01;
    private readonly Lock _gate = new();
    private readonly long[] _overrun = new long[100_000];
    private readonly long[] _work = new long[100_000];

    public long Ticks { get; private set; }
    public long Missed { get; private set; }
    public double WorstOverrunMs { get; private set; }
    public double WorstWorkMs { get; private set; }

    internal void Add(double overrunMs, double workMs, long missed)
    {
        lock (_gate)
        {
            Ticks++;
            Missed += missed;
            WorstOverrunMs = Math.Max(WorstOverrunMs, overrunMs);
            WorstWorkMs = Math.Max(WorstWorkMs, workMs);
            _overrun[Bucket(overrunMs)]++;
            _work[Bucket(workMs)]++;
        }
    }

    /// <summary>The overrun below which fraction <paramref name="q"/> of ticks started, in ms.</summary>
    public double OverrunPercentileMs(double q) => Percentile(_overrun, q, WorstOverrunMs);

    /// <summary>The work time within which fraction <paramref name="q"/> of ticks finished, in ms.</summary>
    public double WorkPercentileMs(double q) => Percentile(_work, q, WorstWorkMs);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture,
        "ticks {0:N0}  missed {1:N0}  overrun p50 {2:0.000} ms  p99 {3:0.000} ms  p99.9 {4:0.000} ms  max {5:0.000} ms",
        Ticks, Missed, OverrunPercentileMs(0.50), OverrunPercentileMs(0.99), OverrunPercentileMs(0.999), WorstOverrunMs);

    /// <summary>
    /// Buckets are 0.01 ms wide. Negative times land in bucket 0, and anything from 999.99 ms up
    /// lands in the last bucket.
    /// </summary>
    private static int Bucket(double ms) => (int)Math.Clamp(ms / BucketMs, 0, 99_999);

    private double Percentile(long[] histogram, double q, double worst)
    {
        lock (_gate)
        {
            long wanted = (long)Math.Ceiling(q * Ticks), seen = 0;
            for (int i = 0; i < histogram.Length; i++)
            {
                seen += histogram[i];
                // The bucket's upper edge is capped at the measured worst. The seen > 0 test stops
                // a q of 0 from answering from an empty leading bucket.
                if (seen >= wanted && seen > 0) return Math.Min((i + 1) * BucketMs, worst);
            }
            // Reached only when no tick has been recorded.
            return 0;
        }
    }
}
