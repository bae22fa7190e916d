using Conductor.Design;
using Conductor.Geometry;
using Conductor.Model;
using Conductor.Movement;
using Conductor.Topology;

namespace Conductor.App;

/// <summary>
/// One open design: the plan, the track graph built from it, the simulated railway running on
/// that graph, the review's dismissals, and the history of plan commands. Every
/// command lands on the history so it can be undone; a new command after an undo forks, dropping
/// the steps that were undone.
/// </summary>
public sealed class PlanSession : IDisposable
{
    private readonly TrackLibrary _library;
    /// <summary>
    /// Index 0 is always the open design, and index _depth is the plan on show. Entries above
    /// _depth are the undone steps that can be redone.
    /// </summary>
    private readonly List<(LayoutPlan Plan, HistoryEntry Entry)> _versions = [];
    private int _depth;
    /// <summary>
    /// Counts every command ever applied and is never wound back by undo. After apply, apply, undo,
    /// apply, the new depth-2 entry carries 3, not 2.
    /// </summary>
    private long _sequence;

    public PlanSession(TrackLibrary library, LayoutPlan plan, RailwayOptions? options = null)
    {
        _library = library;
        Plan = plan;
        Graph = TopologyBuilder.Build(plan, library);
        Railway = new SimulatedRailway(options);
        Railway.Configure(Graph);
        // The open design sits at depth 0 with sequence 0.
        _versions.Add((plan, new HistoryEntry(0, "Open", plan.Count, 0)));
    }

    public LayoutPlan Plan { get; private set; }
    public TrackGraph Graph { get; private set; }
    public SimulatedRailway Railway { get; }
    public RailwaySnapshot Snapshot => Railway.Snapshot;
    public IssueDismissals Dismissals { get; set; } = IssueDismissals.Empty;

    /// <summary>The history, oldest first: the open design, then each step, including any undone steps still to redo.</summary>
    public IReadOnlyList<HistoryEntry> History => _versions.ConvertAll(v => v.Entry);

    /// <summary>How many steps of <see cref="History"/> are applied.</summary>
    public int Depth => _depth;

    /// <summary>Posts a command to the railway; the tick thread takes it at its next tick.</summary>
    public void Send(RailwayCommand command)
    {
        // A full ring refuses the command rather than dropping it.
        if (!Railway.Commands.TryEnqueue(command))
            throw new InvalidOperationException("The railway's command ring is full.");
    }

    /// <summary>Runs a plan command and puts it on the history. Returns the new plan.</summary>
    public LayoutPlan Apply(IPlanCommand command)
    {
        var plan = command.Apply(Plan);
        // Forks the history by dropping the undone steps above _depth. With 5 versions at depth 2,
        // this removes indices 3 and 4. With nothing undone, it removes none.
        _versions.RemoveRange(_depth + 1, _versions.Count - _depth - 1);
        _depth++;
        _versions.Add((plan, new HistoryEntry(_depth, command.Name, plan.Count, ++_sequence)));
        Show(plan);
        return plan;
    }

    /// <summary>Steps back one command; false when at the open design.</summary>
    public bool Undo()
    {
        if (_depth == 0) return false;
        // Pre-decrement: the version shown is the one below.
        Show(_versions[--_depth].Plan);
        return true;
    }

    /// <summary>Steps forward again over an undone command; false when there is none.</summary>
    public bool Redo()
    {
        // Nothing above _depth means there is nothing to redo.
        if (_depth + 1 >= _versions.Count) return false;
        Show(_versions[++_depth].Plan);
        return true;
    }

    /// <summary>
    /// Stops the railway running. The session has nothing else to release.
    /// </summary>
    public void Dispose() => Railway.SetRunning(false);

    private void Show(LayoutPlan plan)
    {
        Plan = plan;
        Graph = TopologyBuilder.Build(plan, _library);
        // Plan and Graph change at once, and the railway is handed the new graph by request.
        Railway.RequestConfigure(Graph);
    }
}
