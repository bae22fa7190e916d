using System.Diagnostics;
using System.Globalization;
using Conductor.Movement;
using Conductor.Runtime;
using Conductor.Geometry;
using Conductor.Topology;

namespace Conductor.App;

/// <summary>The adversarial load the run is measured under.</summary>
public enum SpikeLoad
{
    /// <summary>No added load: how the kernel behaves on a quiet machine.</summary>
    Off,

    /// <summary>
    /// The production garbage shape: a large object heap fragmenting turnover on a background
    /// thread, the exact workload section 11.1 names as the Server GC train.
    /// </summary>
    Gc,

    /// <summary>
    /// GC load, busy threads on about half the cores, and a file-I/O churn thread contending
    /// for the disk: the run on a machine shared with other work.
    /// </summary>
    Cpu,

    /// <summary>CPU load with the garbage maker allocating harder and never pausing.</summary>
    Extreme,
}

/// <summary>What one run of <see cref="JitterSpike"/> measures.</summary>
/// <param name="Trains">Real trains driven through the topology by the simulated railway.</param>
/// <param name="IntervalMs">The kernel's tick interval, in milliseconds.</param>
/// <param name="Duration">How long to run; section 11.1 asks for about an hour.</param>
/// <param name="Load">The adversarial background load to measure under.</param>
public sealed record JitterSpikeOptions(int Trains, double IntervalMs, TimeSpan Duration, SpikeLoad Load);

/// <summary>
/// The section 11.1 jitter spike: a many-train railway ticked from the S8 kernel's
/// dedicated thread, measured for how late the ticks run. Every number comes from the same
/// <see cref="KernelLoop"/> and <see cref="SimulatedRailway"/> the rest of the codebase ships,
/// so the reported platform-decision evidence is the real kernel doing real movement, not a
/// toy loop.
/// </summary>
public static class JitterSpike
{
    /// <summary>
    /// Runs the spike: builds a <paramref name="options"/>.Trains railway on the constructive
    /// layout, ticks it for the duration under the chosen load, and reports the overrun
    /// distribution.
    /// </summary>
    public static JitterReport Run(JitterSpikeOptions options, Action<string>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        var library = TrackLibrary.SetrackOO;
        var sample = SampleLayouts.Circles(library, options.Trains);
        var graph = TopologyBuilder.Build(sample.Plan, library);
        progress?.Invoke(string.Format(CultureInfo.InvariantCulture,
            "layout: {0:N0} pieces, {1:N0} edges, {2:N0} nodes", sample.Plan.Count, graph.Edges.Length, graph.Nodes.Length));

        var railway = new SimulatedRailway(new RailwayOptions { MaxTrains = options.Trains + 4 });
        railway.Configure(graph);

        // Spread trains across the layout edges, one to each, so the station-window and
        // block machinery all run under load instead of one loop dominating.
        int placed = 0;
        // Placement stops at the last edge, so fewer trains than requested run when the layout has
        // fewer edges.
        for (int e = 0; placed < options.Trains && e < graph.Edges.Length; e++)
        {
            var edge = graph.Edges[e];
            // Offsets cycle through sevenths of the edge: with placed at 2, a 700 mm edge starts
            // the train at 200 mm. A refused add leaves the cycle where it is.
            long index = railway.AddTrain(edge.Id, edge.LengthMm * (placed % 7) / 7.0);
            // A negative index means the train was refused; that edge is not retried.
            if (index >= 0)
            {
                placed++;
            }
        }

        railway.SetRunning(true);

        using var kernel = new KernelLoop(railway, new KernelOptions { IntervalMs = options.IntervalMs });
        using var load = new AdversarialLoad(options.Load);

        // Baselines are taken after the load threads start, so the collection deltas count garbage
        // from the load as well as from the kernel.
        int gen0 = GC.CollectionCount(0), gen1 = GC.CollectionCount(1), gen2 = GC.CollectionCount(2);
        var clock = Stopwatch.StartNew();
        kernel.Start();
        var nextReport = TimeSpan.Zero;
        // Ends early if the kernel stops itself; the 500 ms sleep can carry the run that far past
        // Duration.
        while (clock.Elapsed < options.Duration && kernel.IsRunning)
        {
            Thread.Sleep(500);
            if (progress is not null && clock.Elapsed - nextReport >= TimeSpan.FromMinutes(1))
            {
                nextReport = clock.Elapsed;
                progress(string.Format(CultureInfo.InvariantCulture, "{0:hh\\:mm\\:ss}  {1}", clock.Elapsed, kernel.Statistics));
            }
        }

        // The kernel stops first so the load lasts to the final tick; the clock stops last, so
        // Elapsed also covers the load joins of up to 2 s each.
        kernel.Stop();
        load.Stop();
        clock.Stop();

        var stats = kernel.Statistics;
        var snapshot = railway.Snapshot;
        // Distance assumes the end-of-run speeds held throughout: mm/s summed, times seconds, over
        // 1000 gives metres. 100 trains at 200 mm/s for 3,600 s give 72,000 m.
        double speeds = 0;
        for (int i = 0; i < snapshot.TrainCount; i++)
        {
            speeds += snapshot.Trains[i].SpeedMmPerSec;
        }

        return new JitterReport
        {
            Options = options,
            Elapsed = clock.Elapsed,
            Ticks = stats.Ticks,
            Missed = stats.Missed,
            OverrunP50Ms = stats.OverrunPercentileMs(0.50),
            OverrunP99Ms = stats.OverrunPercentileMs(0.99),
            OverrunP999Ms = stats.OverrunPercentileMs(0.999),
            OverrunMaxMs = stats.WorstOverrunMs,
            WorkP50Ms = stats.WorkPercentileMs(0.50),
            WorkP999Ms = stats.WorkPercentileMs(0.999),
            WorkMaxMs = stats.WorstWorkMs,
            Gen0 = GC.CollectionCount(0) - gen0,
            Gen1 = GC.CollectionCount(1) - gen1,
            Gen2 = GC.CollectionCount(2) - gen2,
            TrainMetres = speeds * clock.Elapsed.TotalSeconds / 1000.0,
        };
    }

    /// <summary>Starts and stops the background load the run is measured under.</summary>
    private sealed class AdversarialLoad : IDisposable
    {
        private readonly CancellationTokenSource? _stop;
        private readonly List<Thread> _threads = [];
        private double _sink;

        internal AdversarialLoad(SpikeLoad kind)
        {
            if (kind == SpikeLoad.Off)
            {
                return;
            }

            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            bool extreme = kind == SpikeLoad.Extreme;

            // The garbage maker: a large-object-heap working set with steady turnover. This is
            // the production allocation pattern the Server GC train is bet against.
            _threads.Add(Start(() =>
            {
                var live = new List<byte[]>(64);
                var random = new Random(7);
                while (!token.IsCancellationRequested)
                {
                    // Sizes run from 64,000 to 399,999 bytes, so most arrays land on the large
                    // object heap (85,000 bytes and up).
                    live.Add(new byte[random.Next(64_000, 400_000)]);
                    // Capping the set at 48 and evicting a random member leaves holes across the
                    // large object heap; live data stays near 19 MB at most.
                    if (live.Count > 48)
                    {
                        live.RemoveAt(random.Next(live.Count));
                    }

                    for (int i = 0; i < (extreme ? 200 : 64); i++)
                    {
                        _ = new byte[4096];
                    }

                    if (!extreme)
                    {
                        Thread.Sleep(1);
                    }
                }
            }));

            if (kind is not (SpikeLoad.Cpu or SpikeLoad.Extreme))
            {
                return;
            }

            // About half the cores, less one: 16 cores give 7 busy threads, and 2 cores still give
            // 1.
            int cores = Math.Max(1, Environment.ProcessorCount / 2 - 1);
            for (int i = 0; i < cores; i++)
            {
                _threads.Add(Start(() =>
                {
                    double acc = 1;
                    while (!token.IsCancellationRequested)
                    {
                        for (int k = 0; k < 200_000; k++)
                        {
                            acc = Math.Sqrt(acc + k);
                        }
                    }

                    _sink = acc;
                }));
            }

            _threads.Add(Start(() =>
            {
                // A fixed name in the temp folder: two runs at once share the file, and the
                // IOException that follows ends the churn.
                string path = Path.Combine(Path.GetTempPath(), "conductor-spike-load.tmp");
                byte[] buffer = new byte[1 << 20];
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        File.WriteAllBytes(path, buffer);
                        File.ReadAllBytes(path);
                    }
                }
                catch (IOException)
                {
                    // A clash on the scratch file ends the disk churn.
                }
                finally
                {
                    try { File.Delete(path); } catch (IOException) { } // best-effort scratch cleanup
                }
            }));
        }

        internal void Stop()
        {
            // Background threads still unjoined after 2 s do not keep the process alive.
            _stop?.Cancel();
            foreach (var thread in _threads)
            {
                thread.Join(TimeSpan.FromSeconds(2));
            }
            // Emptied so the second Stop from Dispose joins nothing.
            _threads.Clear();
        }

        public void Dispose()
        {
            Stop();
            _stop?.Dispose();
        }

        private static Thread Start(Action body)
        {
            var thread = new Thread(() => body()) { IsBackground = true, Name = "conductor-spike-load" };
            thread.Start();
            return thread;
        }
    }
}
