using System.Collections.Immutable;
using Conductor.Model;
using Conductor.Runtime;
using Conductor.Topology;

namespace Conductor.Movement;

/// <summary>
/// The simulated-layout backend. Trains run over a <see cref="TrackGraph"/>. They stop at markers,
/// behind other trains, before pieces reported occupied and where the road ends.
/// </summary>
/// <remarks>
/// Topology replacements and commands are taken at the top of a tick, on the tick thread. The UI
/// thread reads only the published <see cref="Snapshot"/>.
/// </remarks>
public sealed class SimulatedRailway : ITickTarget, ITurnoutSelection
{
    /// <summary>
    /// This caps how many edges any one walk visits, so a loop in the graph cannot keep a walk
    /// going within one tick.
    /// </summary>
    private const int MaxWalk = 24;
    private const double LookAheadMarginMm = 250;
    private const double BodySampleMm = 30;
    private const int MaxBodyPoints = 40;

    /// <summary>
    /// The UI thread fills this and DrainCommands empties it at the top of each tick. TryEnqueue
    /// refuses an item when all 512 slots are taken.
    /// </summary>
    private readonly CommandRing<RailwayCommand> _commands = new(512);
    private readonly FlightRecorder _recorder = new(4096);

    private readonly Train[] _trains;
    private readonly Marker[] _markers;

    // Frames rotate through a small pool. The UI thread only ever copies the published reference.
    private readonly RailwaySnapshot[] _pool = new RailwaySnapshot[3];
    private RailwaySnapshot _published;
    private int _next;

    // Every TrackGraph is immutable and thread-neutral, so the UI thread prepares one and parks
    // it here for the tick thread to take between ticks. Parking a reference is the entire
    // synchronization: the tick thread never reads a heap the UI thread is writing.
    private TrackGraph? _pending;
    private Turnout[] _turnouts = [];
    private Dictionary<PieceId, int> _turnoutOf = new();
    private Dictionary<EdgeId, int> _edgeIndex = new();
    /// This body's own numbering of the pieces its roads run over, rebuilt with the topology.
    private Dictionary<PieceId, int> _pieceIndex = new();
    /// Per edge, the piece number each road span sits on.
    private int[][] _spanPiece = [];
    /// <summary>
    /// At least one element, so the arrays are never empty, even for a graph with no roads.
    /// </summary>
    private bool[] _occupied = new bool[1];
    private bool[] _reported = new bool[1];

    private int _nextTrainId = 1;
    private int _nextMarkerId = 1;

    /// <param name="options">The options to run with. Defaults are used when it is null.</param>
    public SimulatedRailway(RailwayOptions? options = null)
    {
        Options = options ?? new RailwayOptions();
        _trains = new Train[Options.MaxTrains];
        _markers = new Marker[Options.MaxMarkers];
        // Configure also builds the frame pool and publishes the first frame, so Snapshot has a
        // frame before any tick runs.
        Configure(TrackGraph.Empty);
    }

    public RailwayOptions Options { get; }

    /// <summary>The latest published frame. The UI thread copies this reference.</summary>
    public RailwaySnapshot Snapshot => Volatile.Read(ref _published) ?? _pool[0];

    public CommandRing<RailwayCommand> Commands => _commands;
    public FlightRecorder Recorder => _recorder;
    public TrackGraph Graph { get; private set; } = TrackGraph.Empty;

    public bool IsRunning => Volatile.Read(ref _running) == 1;
    private int _running;

    public int TrainCount
    {
        get
        {
            int n = 0;
            for (int i = 0; i < _trains.Length; i++) if (_trains[i].Active) n++;
            return n;
        }
    }

    /// <summary>
    /// The UI thread publishes a replacement topology here. Checking for and taking one at the
    /// top of a tick is the whole synchronisation: the tick thread never reads a heap the UI
    /// thread is writing, and nothing is locked.
    /// </summary>
    public void RequestConfigure(TrackGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        // A second request made before the next tick replaces the first, so only the latest graph
        // is applied.
        Volatile.Write(ref _pending, graph);
    }

    /// <summary>Whether a replacement is still waiting to be taken at the next tick.</summary>
    public bool ConfigurePending => Volatile.Read(ref _pending) is not null;

    /// <summary>
    /// Replaces the topology and clears every train and marker. Call from the tick thread or
    /// before it starts.
    /// </summary>
    public void Configure(TrackGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        Graph = graph;

        _edgeIndex = new Dictionary<EdgeId, int>(graph.Edges.Length);
        for (int i = 0; i < graph.Edges.Length; i++) _edgeIndex[graph.Edges[i].Id] = i;

        // Every piece any road runs over, and for each edge the piece under each of its spans:
        // the two questions the body asks of occupancy, answered from the graph it drives on.
        _pieceIndex = new Dictionary<PieceId, int>();
        foreach (GraphEdge edge in graph.Edges)
            foreach (RoadSpan span in edge.Spans)
                if (!_pieceIndex.ContainsKey(span.Road.Piece))
                    _pieceIndex[span.Road.Piece] = _pieceIndex.Count;

        _spanPiece = new int[graph.Edges.Length][];
        for (int i = 0; i < graph.Edges.Length; i++)
        {
            ImmutableArray<RoadSpan> spans = graph.Edges[i].Spans;
            _spanPiece[i] = new int[spans.Length];
            for (int s = 0; s < spans.Length; s++)
                _spanPiece[i][s] = _pieceIndex[spans[s].Road.Piece];
        }

        var turnouts = new List<Turnout>();
        for (int n = 0; n < graph.Nodes.Length; n++)
            foreach (PieceId piece in graph.Nodes[n].Turnouts)
                turnouts.Add(new Turnout
                {
                    Piece = piece,
                    NodeIndex = n,
                    Position = graph.Nodes[n].Position,
                    Road = 0,
                    Requested = 0,
                });
        // A turnout's index in this array is what ThrowTurnout commands and frame views name it
        // by. The order follows node order, then each node's turnout order.
        _turnouts = [.. turnouts];
        _turnoutOf = new Dictionary<PieceId, int>(_turnouts.Length);
        for (int i = 0; i < _turnouts.Length; i++) _turnoutOf[_turnouts[i].Piece] = i;

        // Trains and markers hold edge indices into the old graph, so none of them may survive a
        // replacement.
        Array.Clear(_trains);
        Array.Clear(_markers);
        _nextTrainId = 1;
        _nextMarkerId = 1;

        // Detection reports start cleared with the new graph. Reports for the old graph are
        // dropped.
        _occupied = new bool[Math.Max(1, _pieceIndex.Count)];
        _reported = new bool[_occupied.Length];

        var pieces = new PieceId[_occupied.Length];
        foreach (var pair in _pieceIndex) pieces[pair.Value] = pair.Key;
        // Each train gets MaxBodyPoints slots of the shared body list, and CoverBody keeps each
        // body within its share.
        int bodyCapacity = Options.MaxTrains * MaxBodyPoints;
        for (int i = 0; i < _pool.Length; i++)
            _pool[i] = new RailwaySnapshot(Options.MaxTrains, _turnouts.Length, Options.MaxMarkers,
                                           _occupied.Length, bodyCapacity)
            {
                PieceIndex = _pieceIndex,
                Pieces = pieces,
            };
        // The pool restarts at frame 0 and a frame is published at once, so the published frame is
        // sized for the new graph straight away.
        _next = 0;
        Publish(0, 0);
    }

    public int TurnoutCount => _turnouts.Length;

    public int SelectedRoad(PieceId turnout)
    {
        if (!_turnoutOf.TryGetValue(turnout, out int index)) return 0;
        // The road reads -1 while a move is in flight, neither the old road nor the new one. An
        // unknown piece reads as road 0.
        return _turnouts[index].TransitRemaining > 0 ? -1 : _turnouts[index].Road;
    }

    /// <summary>Puts a train on an edge. Returns its id, or -1 when there is no room.</summary>
    public int AddTrain(EdgeId edge, double distanceMm, bool forward = true)
    {
        if (!_edgeIndex.TryGetValue(edge, out int edgeIndex)) return -1;
        for (int i = 0; i < _trains.Length; i++)
        {
            if (_trains[i].Active) continue;
            _trains[i] = new Train
            {
                Id = _nextTrainId++,
                EdgeIndex = edgeIndex,
                Forward = forward,
                DistanceMm = Math.Clamp(distanceMm, 0, Graph.Edges[edgeIndex].LengthMm),
                LengthMm = Options.TrainLengthMm,
                MaxSpeedMmPerSec = Options.LineSpeedMmPerSec,
                Mode = TrainMode.Stopped,
                ReleasedMarker = -1,
                RearmAtMm = double.MaxValue,
                Active = true,
            };
            return _trains[i].Id;
        }
        return -1;
    }

    /// <summary>Puts a train at a signed <see cref="TrackPosition"/>, of the options' length unless told otherwise.</summary>
    public int AddTrain(TrackPosition where, double? lengthMm = null)
    {
        if (Graph.Locate(where) is not var (edge, distance, forward)) return -1;
        int id = AddTrain(edge.Id, distance, forward);
        for (int i = 0; i < _trains.Length; i++)
            if (_trains[i].Active && _trains[i].Id == id) _trains[i].LengthMm = lengthMm ?? Options.TrainLengthMm;
        return id;
    }

    /// <summary>Adds a stop marker, armed unless told otherwise. Returns its id, or -1 when there is no room.</summary>
    public int AddMarker(TrackPosition where, bool armed = true)
    {
        if (Graph.Locate(where) is not var (edge, distance, _)) return -1;
        // With zero tolerance, a marker already at exactly this distance is removed instead. The
        // negated id returned then matches no marker below, and nothing is re-armed.
        int id = ToggleMarker(edge.Id, distance, 0);
        for (int i = 0; i < _markers.Length; i++)
            if (_markers[i].Active && _markers[i].Id == id) _markers[i].Armed = armed;
        return id;
    }

    public void SetTurnout(PieceId turnout, int road)
    {
        if (!_turnoutOf.TryGetValue(turnout, out int index)) return;
        // Any road above 1 becomes 1. Setting a road directly skips the transit time and ends any
        // move already in flight.
        _turnouts[index].Road = Math.Clamp(road, 0, 1);
        _turnouts[index].Requested = _turnouts[index].Road;
        _turnouts[index].TransitRemaining = 0;
    }

    /// <summary>
    /// Adds a stop marker beside the line, or removes one within tolerance. Returns the new id,
    /// the negated id of a removed marker, or -1 when there is no room.
    /// </summary>
    public int ToggleMarker(EdgeId edge, double distanceMm, double toleranceMm = 120)
    {
        if (!_edgeIndex.TryGetValue(edge, out int edgeIndex)) return -1;
        for (int i = 0; i < _markers.Length; i++)
        {
            // Only the first active marker on this edge within tolerance is removed per call.
            if (!(_markers[i].Active && _markers[i].EdgeIndex == edgeIndex &&
                  Math.Abs(_markers[i].DistanceMm - distanceMm) <= toleranceMm)) continue;
            int removed = _markers[i].Id;
            int holding = _markers[i].HoldingTrain;
            _markers[i] = default;
            // Trains held by the removed marker are woken, so none stays held at a marker that no
            // longer exists.
            ReleaseHeldBy(removed, holding);
            return -removed;
        }
        for (int i = 0; i < _markers.Length; i++)
        {
            if (_markers[i].Active) continue;
            _markers[i] = new Marker
            {
                Id = _nextMarkerId++,
                EdgeIndex = edgeIndex,
                DistanceMm = Math.Clamp(distanceMm, 0, Graph.Edges[edgeIndex].LengthMm),
                Armed = true,
                HoldingTrain = -1,
                Active = true,
            };
            return _markers[i].Id;
        }
        return -1;
    }

    public void SetRunning(bool running) => Volatile.Write(ref _running, running ? 1 : 0);

    /// <summary>
    /// Takes a pending replacement of the topology, then applies commands, moves turnouts and
    /// trains, and publishes a frame. Runs on the tick thread.
    /// </summary>
    public void Tick(in TickContext context)
    {
        TrackGraph? pending = Volatile.Read(ref _pending);
        if (pending is not null)
        {
            // The pending graph is taken before commands, so this tick's commands act on the new
            // graph.
            Volatile.Write(ref _pending, null);
            Configure(pending);
        }

        // Commands come before movement, so a Pause or EmergencyStop drained this tick stops
        // trains before they move.
        DrainCommands(context.Tick);
        StepTurnouts(context.DeltaSeconds);
        // Turnouts keep moving while paused; only trains wait.
        if (IsRunning) StepTrains(context.Tick, context.DeltaSeconds);
        Publish(context.Tick, context.ElapsedSeconds);
    }

    void ITickTarget.Tick(in TickContext context) => Tick(in context);

    private void DrainCommands(long tick)
    {
        while (_commands.TryDequeue(out RailwayCommand cmd))
        {
            // Every command is logged before it is applied, including those that then do nothing.
            _recorder.Record(tick, FlightEventKind.Command, (int)cmd.Kind, cmd.A, cmd.Value);
            switch (cmd.Kind)
            {
                case RailwayCommandKind.Run: SetRunning(true); break;
                case RailwayCommandKind.Pause: SetRunning(false); break;
                case RailwayCommandKind.EmergencyStop:
                    for (int i = 0; i < _trains.Length; i++)
                    {
                        if (!_trains[i].Active) continue;
                        // Speed drops to zero at once, without braking.
                        _trains[i].SpeedMmPerSec = 0;
                        _trains[i].Mode = TrainMode.Stopped;
                    }
                    SetRunning(false);
                    break;
                case RailwayCommandKind.ThrowTurnout: RequestTurnout(tick, cmd.A); break;
                case RailwayCommandKind.ToggleMarker: ToggleMarker(new EdgeId(cmd.A), cmd.Value); break;
                case RailwayCommandKind.Release: Release(tick, cmd.A); break;
                case RailwayCommandKind.Reverse: ReverseTrains(tick, cmd.A); break;
                case RailwayCommandKind.AddTrain: AddTrain(new EdgeId(cmd.A), cmd.Value); break;
                case RailwayCommandKind.RemoveTrain:
                    for (int i = 0; i < _trains.Length; i++)
                        if (_trains[i].Active && (cmd.A < 0 || _trains[i].Id == cmd.A))
                        {
                            // Markers must let go of the train and re-arm any it had run past, or
                            // they would stay held or disarmed with no train left to free them.
                            for (int m = 0; m < _markers.Length; m++)
                                if (_markers[m].Active && _markers[m].HoldingTrain == _trains[i].Id)
                                    _markers[m].HoldingTrain = -1;
                                else if (_markers[m].Active && _markers[m].Id == _trains[i].ReleasedMarker)
                                    _markers[m].Armed = true;
                            _trains[i] = default;
                        }
                    break;
                case RailwayCommandKind.SetLineSpeed:
                    // This applies to every slot, active or not. A train added later still starts
                    // at the options' line speed.
                    for (int i = 0; i < _trains.Length; i++) _trains[i].MaxSpeedMmPerSec = cmd.Value;
                    break;
                case RailwayCommandKind.SetDetection:
                    // Detection for a piece that no road runs over is ignored.
                    if (_pieceIndex.TryGetValue(new PieceId(cmd.A), out int piece))
                        _reported[piece] = cmd.B != 0;
                    break;
            }
        }
    }

    private void RequestTurnout(long tick, int index)
    {
        // The argument is the turnout's array index, not its piece id.
        if (index < 0 || index >= _turnouts.Length) return;
        // Occupancy here is from the last published frame, since Publish rebuilds _occupied only
        // at the end of a tick.
        if (IsOccupied(_turnouts[index].Piece))
        {
            _recorder.Record(tick, FlightEventKind.Refused, 3, index, 1);
            return;
        }
        ref Turnout t = ref _turnouts[index];
        // A move already in flight is left to finish.
        if (t.TransitRemaining > 0) return;
        // The move always toggles from the current road, so a command flips the turnout rather
        // than choosing a road.
        int requested = t.Road == 0 ? 1 : 0;
        t.Requested = requested;
        t.TransitRemaining = Options.TurnoutTransitSeconds;
        _recorder.Record(tick, FlightEventKind.Transition, 3, index, requested);
    }

    private void Release(long tick, int train)
    {
        for (int i = 0; i < _markers.Length; i++)
        {
            if (!_markers[i].Active || _markers[i].HoldingTrain < 0) continue;
            // A negative train id releases every held train.
            if (train >= 0 && _markers[i].HoldingTrain != train) continue;
            int id = _markers[i].HoldingTrain;
            // Take the marker out of effect and let the train run over it. It is re-armed once
            // the whole train is clear of it.
            _markers[i].Armed = false;
            _markers[i].HoldingTrain = -1;
            for (int t = 0; t < _trains.Length; t++)
            {
                if (!_trains[t].Active || _trains[t].Id != id) continue;
                _trains[t].Mode = TrainMode.Accelerating;
                _trains[t].ReleasedMarker = _markers[i].Id;
                // The marker re-arms once the train has run its own length plus the margin. A 600
                // mm train released at odometer 1000 mm re-arms at 1850 mm.
                _trains[t].RearmAtMm = _trains[t].OdometerMm + _trains[t].LengthMm + LookAheadMarginMm;
            }
            _recorder.Record(tick, FlightEventKind.Transition, 5, id);
        }
    }

    /// <summary>Turns a train round, or every train when <paramref name="train"/> is negative.</summary>
    private void ReverseTrains(long tick, int train)
    {
        for (int i = 0; i < _trains.Length; i++)
        {
            if (!_trains[i].Active || (train >= 0 && _trains[i].Id != train)) continue;
            _trains[i].Forward = !_trains[i].Forward;
            _trains[i].SpeedMmPerSec = 0;
            _trains[i].Mode = TrainMode.Stopped;
            // A hold placed on the old end no longer binds, and what it held is free to go: the
            // train is about to look for its constraint the other way round.
            for (int m = 0; m < _markers.Length; m++)
                if (_markers[m].Active && _markers[m].HoldingTrain == _trains[i].Id)
                    _markers[m].HoldingTrain = -1;
            for (int m = 0; m < _markers.Length; m++)
                if (_markers[m].Active && _markers[m].Id == _trains[i].ReleasedMarker)
                    _markers[m].Armed = true;
            _trains[i].ReleasedMarker = -1;
            _trains[i].RearmAtMm = double.MaxValue;
            _recorder.Record(tick, FlightEventKind.Transition, 10, _trains[i].Id);
        }
    }

    private void ReleaseHeldBy(int markerId, int holdingTrain)
    {
        // A held train wakes if this marker was holding it, or if it had released this marker
        // earlier.
        for (int t = 0; t < _trains.Length; t++)
            if (_trains[t].Active && _trains[t].Mode == TrainMode.Held &&
                (_trains[t].ReleasedMarker == markerId || _trains[t].Id == holdingTrain))
                _trains[t].Mode = TrainMode.Accelerating;
    }

    // ---- stepping --------------------------------------------------------------------------

    private void StepTurnouts(double dt)
    {
        for (int i = 0; i < _turnouts.Length; i++)
        {
            if (_turnouts[i].TransitRemaining <= 0) continue;
            _turnouts[i].TransitRemaining -= dt;
            if (_turnouts[i].TransitRemaining <= 0)
            {
                _turnouts[i].TransitRemaining = 0;
                // The road changes only when the transit completes. Until then SelectedRoad and
                // the frame report -1.
                _turnouts[i].Road = _turnouts[i].Requested;
            }
        }
    }

    private void StepTrains(long tick, double dt)
    {
        for (int i = 0; i < _trains.Length; i++)
        {
            if (!_trains[i].Active) continue;
            StepTrain(tick, ref _trains[i], dt);
        }
    }

    private void StepTrain(long tick, ref Train train, double dt)
    {
        // Trains earlier in the array have already moved this tick, so this scan sees them at
        // their new positions and later trains at their old ones.
        Constraint limit = LookAhead(ref train);
        train.ToConstraintMm = limit.DistanceMm;

        // The overspeed line is the dynamic curve: brake so the train could stop from here.
        double curve = train.Mode == TrainMode.Held ? 0 :
            Math.Min(train.MaxSpeedMmPerSec, TrainPhysics.ApproachSpeed(limit.DistanceMm,
                Options.BrakeMmPerSec2, Options.StopMarginMm));

        double previous = train.SpeedMmPerSec;
        double accel = Options.AccelerateMmPerSec2;
        double brake = Options.BrakeMmPerSec2;
        train.SpeedMmPerSec = TrainPhysics.Approach(previous, curve, accel, brake, dt);
        // Below 0.05 mm/s the speed snaps to zero, so a train creeping up to its limit settles and
        // counts as stopped.
        if (train.SpeedMmPerSec < 0.05) train.SpeedMmPerSec = 0;

        double distance = train.SpeedMmPerSec * dt;
        if (distance > 0)
        {
            Advance(ref train, distance, limit.DistanceMm);
            train.OdometerMm += distance;
        }

        // Once the whole train is beyond what the marker was armed against, allow it to re-arm.
        if (train.ReleasedMarker > 0 && train.OdometerMm >= train.RearmAtMm)
        {
            for (int i = 0; i < _markers.Length; i++)
                if (_markers[i].Active && _markers[i].Id == train.ReleasedMarker)
                    _markers[i].Armed = true;
            train.ReleasedMarker = -1;
            train.RearmAtMm = double.MaxValue;
        }

        if (train.SpeedMmPerSec <= 0)
        {
            // Speed never goes negative: a train that is out of road simply stays put.
            if (limit.Kind == ConstraintKind.Marker && limit.DistanceMm <= Options.StopMarginMm + 2)
            {
                if (train.Mode != TrainMode.Held)
                {
                    train.Mode = TrainMode.Held;
                    // A train tracks one released marker at a time, so any marker it had run past
                    // is re-armed before it takes the new hold.
                    for (int m = 0; m < _markers.Length; m++)
                        if (_markers[m].Active && _markers[m].Id == train.ReleasedMarker)
                            _markers[m].Armed = true;
                    train.ReleasedMarker = -1;
                    Hold(limit.Marker, train.Id);
                    _recorder.Record(tick, FlightEventKind.Transition, 4,
                                     train.Id, limit.DistanceMm);
                }
            }
            else if (limit.Kind is ConstraintKind.NoRoad or ConstraintKind.EndOfLine or ConstraintKind.Detection
                     && limit.DistanceMm <= Options.StopMarginMm + 2)
            {
                if (train.Mode != TrainMode.Blocked)
                {
                    train.Mode = TrainMode.Blocked;
                    _recorder.Record(tick, FlightEventKind.Transition, 5, train.Id,
                                     limit.DistanceMm);
                }
            }
            else if (train.Mode != TrainMode.Held)
            {
                // A held train stays held until it is released, even when it reads as stopped.
                train.Mode = TrainMode.Stopped;
            }
        }
        else if (train.SpeedMmPerSec < previous)
        {
            train.Mode = TrainMode.Braking;
        }
        else if (train.SpeedMmPerSec < train.MaxSpeedMmPerSec - 0.5)
        {
            train.Mode = TrainMode.Accelerating;
        }
        else
        {
            train.Mode = TrainMode.Running;
        }
    }

    private void Hold(int markerId, int train)
    {
        for (int i = 0; i < _markers.Length; i++)
            if (_markers[i].Active && _markers[i].Id == markerId) _markers[i].HoldingTrain = train;
    }

    /// <summary>Carries a train forward along its graph path, moving it onto connecting edges.</summary>
    private void Advance(ref Train train, double distanceMm, double allowedMm)
    {
        // Never cross the limit on one step: the settled speed caps at what the limit allows.
        double travel = Math.Min(distanceMm, Math.Max(0, allowedMm - Options.StopMarginMm) + 0.001);
        int guard = 0;
        while (travel > 0 && guard++ < MaxWalk)
        {
            GraphEdge edge = Graph.Edges[train.EdgeIndex];
            // The part of this edge still ahead in the direction of travel.
            double run = train.Forward ? edge.LengthMm - train.DistanceMm : train.DistanceMm;
            if (travel < run)
            {
                train.DistanceMm += train.Forward ? travel : -travel;
                return;
            }

            // The train is parked at the edge end before the next edge is looked up, so a train
            // that finds no road stops exactly at the end.
            train.DistanceMm = train.Forward ? edge.LengthMm : 0;
            travel -= run;
            (NodeId node, int face) = Graph.Exit(edge, train.Forward);
            GraphNode at = Graph.Node(node);
            int onward = Graph.Onward(at, face, this);
            // With no onward road the train stops dead, not braked, and any leftover travel is
            // dropped.
            if (onward < 0) { train.SpeedMmPerSec = 0; return; }

            NodeFace next = at.Faces[onward];
            if (next.Edge == EdgeId.None || !_edgeIndex.TryGetValue(next.Edge, out int nextEdge))
            {
                train.SpeedMmPerSec = 0;
                return;
            }
            GraphEdge target = Graph.Edges[nextEdge];
            // A train entering at the target's From face runs it forward from 0. One entering at
            // its other end runs it backward from its length.
            bool comingIn = target.From == node && target.FromFace == onward;
            train.EdgeIndex = nextEdge;
            train.Forward = comingIn;
            train.DistanceMm = comingIn ? 0 : target.LengthMm;
        }
    }

    /// <summary>
    /// The length of the span a run ends on at <paramref name="node"/> when that span is one of
    /// the node's turnouts, otherwise zero.
    /// </summary>
    private static double ClearanceMm(GraphEdge edge, bool forward, GraphNode node)
    {
        // A default or empty array gives no clearance.
        if (node.Turnouts.IsDefaultOrEmpty || edge.Spans.IsDefaultOrEmpty) return 0;
        RoadSpan approachedFrom = forward ? edge.Spans[^1] : edge.Spans[0];
        return node.Turnouts.Contains(approachedFrom.Road.Piece) ? approachedFrom.LengthMm : 0;
    }

    /// <summary>
    /// Where another train's body ends on <paramref name="edge"/>, walked back from its front along
    /// its path as the body is drawn. False when the body does not lie on that edge.
    /// </summary>
    private bool TailOn(in Train other, int edge, out double tail)
    {
        double cover = other.LengthMm;
        int edgeIndex = other.EdgeIndex;
        bool forward = other.Forward;
        double at = other.DistanceMm;
        bool found = false;
        tail = 0;
        int guard = 0;
        while (cover > 0 && guard++ < MaxWalk)
        {
            GraphEdge e = Graph.Edges[edgeIndex];
            // The body trails behind the front, so a forward train covers from at back toward 0
            // and a backward one toward the edge's length.
            double run = Math.Min(forward ? at : e.LengthMm - at, cover);
            if (edgeIndex == edge)
            {
                // If the body crosses this edge more than once, the last pass sets the tail.
                tail = forward ? at - run : at + run;
                found = true;
            }
            cover -= run;
            if (cover <= 0.001) break;
            (NodeId node, int face) = forward ? (e.From, e.FromFace) : (e.To, e.ToFace);
            GraphNode n = Graph.Node(node);
            int onward = Graph.Onward(n, face, this);
            if (onward < 0) break;
            NodeFace step = n.Faces[onward];
            if (step.Edge == EdgeId.None || !_edgeIndex.TryGetValue(step.Edge, out int nextEdge)) break;
            GraphEdge target = Graph.Edges[nextEdge];
            // The body leaves each edge by the end the train came in at, so it enters the next
            // edge at its To end when that face matches.
            bool comingIn = target.To == node && target.ToFace == onward;
            edgeIndex = nextEdge;
            forward = comingIn;
            at = comingIn ? target.LengthMm : 0;
        }
        return found;
    }

    /// <summary>Scans ahead along the train's path for the nearest reason to slow down or stop.</summary>
    private Constraint LookAhead(ref Train train)
    {
        // The scan goes only as far as the train needs to stop from line speed, plus 250 mm.
        // Anything farther away cannot lower the speed target.
        double needed = TrainPhysics.StoppingDistance(train.MaxSpeedMmPerSec, Options.BrakeMmPerSec2)
                        + LookAheadMarginMm;
        double ahead = 0;

        int edge = train.EdgeIndex;
        bool forward = train.Forward;
        double at = train.DistanceMm;
        int guard = 0;

        while (ahead < needed && guard++ < MaxWalk)
        {
            GraphEdge e = Graph.Edges[edge];
            Constraint nearest = new(double.PositiveInfinity, ConstraintKind.None, -1);

            // Markers first, at their real positions within the edge.
            for (int i = 0; i < _markers.Length; i++)
            {
                ref Marker marker = ref _markers[i];
                if (!marker.Active || marker.EdgeIndex != edge || !marker.Armed) continue;
                // A marker holding another train is skipped, so a follower is stopped by that
                // train's tail instead of the marker.
                if (marker.HoldingTrain >= 0 && marker.HoldingTrain != train.Id) continue;
                double from = forward ? marker.DistanceMm - at : at - marker.DistanceMm;
                // A marker up to 0.5 mm behind still counts, at distance 0, so a train halted at
                // its marker keeps seeing it.
                if (from < -0.5) continue;
                if (ahead + from >= needed) continue;
                if (ahead + Math.Max(0, from) < nearest.DistanceMm)
                    nearest = new Constraint(ahead + Math.Max(0, from), ConstraintKind.Marker, marker.Id);
            }

            // Other trains on this edge.
            for (int i = 0; i < _trains.Length; i++)
            {
                ref Train other = ref _trains[i];
                if (!other.Active || other.Id == train.Id) continue;
                // Its tail is where its body, a train length behind its position, ends on this edge.
                if (!TailOn(in other, edge, out double tail)) continue;
                // Only tails ahead of the front count.
                double from = forward ? tail - at : at - tail;
                if (from < 0 || ahead + from >= needed) continue;
                if (ahead + from < nearest.DistanceMm)
                    nearest = new Constraint(ahead + from, ConstraintKind.Train, -1);
            }

            // Pieces the detection feedback reports occupied.
            ImmutableArray<RoadSpan> spans = e.Spans;
            if (!spans.IsDefaultOrEmpty)
            {
                int[] bodyPieces = _spanPiece[edge];
                for (int s = 0; s < spans.Length; s++)
                {
                    // Spans are taken in the direction of travel.
                    int at2 = forward ? s : spans.Length - 1 - s;
                    if (!_reported[bodyPieces[at2]]) continue;
                    // The distance is to the span's near end: its start going forward, its end
                    // going backward. A reported span the train has already entered gives a
                    // negative distance and is ignored.
                    double from = forward ? spans[at2].StartMm - at
                                          : at - (spans[at2].StartMm + spans[at2].LengthMm);
                    if (from < 0 || ahead + from >= needed) continue;
                    if (ahead + from < nearest.DistanceMm)
                        nearest = new Constraint(ahead + from, ConstraintKind.Detection, -1);
                }
            }
            // Anything found on this edge is nearer than anything on a later edge, so the scan
            // stops here.
            if (nearest.Kind != ConstraintKind.None) return nearest;

            // The rest of this edge is clear; move on to whatever it connects to.
            double toEnd = forward ? e.LengthMm - at : at;
            ahead += toEnd;
            if (ahead >= needed) break;

            (NodeId node, int face) = Graph.Exit(e, forward);
            GraphNode n = Graph.Node(node);
            int onward = Graph.Onward(n, face, this);
            if (onward < 0)
            {
                // No onward road: a single-faced node is the end of the line, otherwise a point
                // set against the train.
                return new Constraint(Math.Max(0, ahead - ClearanceMm(e, forward, n)),
                                      n.Faces.Length <= 1 ? ConstraintKind.EndOfLine : ConstraintKind.NoRoad,
                                      -1);
            }
            NodeFace step = n.Faces[onward];
            // A face with no edge, or an edge not in this graph, is the end of the line at the
            // node itself, with no clearance.
            if (step.Edge == EdgeId.None || !_edgeIndex.TryGetValue(step.Edge, out int nextEdge))
                return new Constraint(ahead, ConstraintKind.EndOfLine, -1);

            GraphEdge target = Graph.Edges[nextEdge];
            // Entering at the edge's start runs it forward; entering at its end runs it backward.
            bool comingIn = target.From == node && target.FromFace == onward;
            edge = nextEdge;
            forward = comingIn;
            at = comingIn ? 0 : target.LengthMm;
        }

        // Nothing lies within stopping distance. This is stored as infinity, which Publish shows
        // as -1.
        return new Constraint(double.PositiveInfinity, ConstraintKind.None, -1);
    }

    // ---- occupancy and scanning helpers ----------------------------------------------------

    /// <summary>Whether any train, or the detection feedback, has a piece occupied or reserved.</summary>
    private bool IsOccupied(PieceId piece)
    {
        return _pieceIndex.TryGetValue(piece, out int index) && index < _occupied.Length &&
               (_occupied[index] || _reported[index]);
    }

    /// <summary>Fills the next frame of the pool and publishes it.</summary>
    private void Publish(long tick, double seconds)
    {
        RailwaySnapshot frame = _pool[_next];
        // With three frames, a frame is refilled three publishes after it was filled. A reader
        // holding a reference longer than that sees it change.
        _next = (_next + 1) % _pool.Length;
        // Occupancy is rebuilt only here, from the bodies drawn below. Between publishes,
        // IsOccupied reads the last frame's occupancy plus current detection.
        Array.Clear(_occupied);
        int count = 0, bodyCount = 0;

        ImmutableArray<GraphEdge> graphEdges = Graph.Edges;
        for (int i = 0; i < _trains.Length; i++)
        {
            ref Train t = ref _trains[i];
            if (!t.Active) continue;
            GraphEdge edge = graphEdges[t.EdgeIndex];
            (Point2 point, double heading) = Graph.PointAt(edge, t.DistanceMm);
            int start = bodyCount;
            // CoverBody writes the body points and also marks the pieces under the body occupied,
            // which the turnout locks below read.
            CoverBody(ref t, frame.BodyPoints, ref bodyCount);
            frame.Trains[count++] = new TrainView
            {
                Id = t.Id,
                Front = point,
                HeadingRadians = t.Forward ? heading : heading + Math.PI,
                SpeedMmPerSec = t.SpeedMmPerSec,
                ScaleMph = TrainPhysics.ToScaleMph(t.SpeedMmPerSec),
                Mode = t.Mode,
                Where = Graph.Describe(edge, t.DistanceMm, t.Forward),
                ToConstraintMm = double.IsInfinity(t.ToConstraintMm) ? -1 : t.ToConstraintMm,
                BodyStart = start,
                BodyCount = bodyCount - start,
            };
        }

        // Turnouts read their locks from the same occupancy the trains just drew.
        int occupiedCount = 0;
        for (int i = 0; i < _occupied.Length; i++)
        {
            frame.Occupied[i] = (_occupied[i] || _reported[i]);
            if (frame.Occupied[i]) occupiedCount++;
        }

        for (int i = 0; i < _turnouts.Length; i++)
            frame.Turnouts[i] = new TurnoutView
            {
                Piece = _turnouts[i].Piece,
                Position = _turnouts[i].Position,
                Road = _turnouts[i].TransitRemaining > 0 ? -1 : _turnouts[i].Road,
                IsMoving = _turnouts[i].TransitRemaining > 0,
                IsLocked = IsOccupied(_turnouts[i].Piece),
            };

        int markerCount = 0;
        for (int i = 0; i < _markers.Length; i++)
        {
            if (!_markers[i].Active) continue;
            GraphEdge edge = graphEdges[_markers[i].EdgeIndex];
            (Point2 point, double heading) = Graph.PointAt(edge, _markers[i].DistanceMm);
            frame.Markers[markerCount++] = new MarkerView
            {
                Id = _markers[i].Id,
                Position = point,
                HeadingRadians = heading,
                Where = Graph.Describe(edge, _markers[i].DistanceMm, true),
                Armed = _markers[i].Armed,
                HoldingTrain = _markers[i].HoldingTrain,
            };
        }

        frame.Tick = tick;
        frame.TimeSeconds = seconds;
        frame.Running = IsRunning;
        frame.TrainCount = count;
        frame.TurnoutCount = _turnouts.Length;
        frame.MarkerCount = markerCount;
        frame.OccupiedCount = occupiedCount;
        // The frame is published only after every field is written, so a reader that copies the
        // reference sees a complete frame.
        Volatile.Write(ref _published, frame);
    }

    /// <summary>
    /// Samples body points along a train's footprint, from the train's own position back along
    /// its path a whole train length, and marks the pieces under it occupied.
    /// </summary>
    private void CoverBody(ref Train train, Point2[] body, ref int cursor)
    {
        double cover = train.LengthMm;
        int edgeIndex = train.EdgeIndex;
        bool forward = train.Forward;
        double at = train.DistanceMm;
        int guard = 0;
        int written = 0;
        // Never past this body's share of the shared point list, so a body never overwrites
        // another body's points.
        int end = cursor + MaxBodyPoints;

        while (cover > 0 && guard++ < MaxWalk)
        {
            GraphEdge edge = Graph.Edges[edgeIndex];
            double run = Math.Min(forward ? at : edge.LengthMm - at, cover);
            double far = forward ? at - run : at + run;
            MarkOccupied(edgeIndex, Math.Min(at, far), Math.Max(at, far));

            // Enough steps that a curve is followed rather than cut across.
            int steps = Math.Max(1, (int)Math.Ceiling(run / BodySampleMm));
            // Samples stop at this train's share and at the end of the list. The rest of the body
            // still marks occupancy.
            for (int s = 0; s <= steps && cursor < end && cursor < body.Length; s++)
            {
                // The first sample on a later edge repeats the last one on the edge before.
                if (written > 0 && s == 0) continue;
                double distance = at + (far - at) * s / steps;
                body[cursor++] = Graph.PointAt(edge, distance).Point;
                written++;
            }

            cover -= run;
            if (cover <= 0.001) return;

            // The body trails behind, so it leaves each edge by the end the train came in at.
            (NodeId node, int face) = forward ? (edge.From, edge.FromFace) : (edge.To, edge.ToFace);
            GraphNode n = Graph.Node(node);
            int onward = Graph.Onward(n, face, this);
            if (onward < 0) return;
            NodeFace step = n.Faces[onward];
            if (step.Edge == EdgeId.None || !_edgeIndex.TryGetValue(step.Edge, out int nextEdge)) return;

            GraphEdge target = Graph.Edges[nextEdge];
            bool comingIn = target.To == node && target.ToFace == onward;
            edgeIndex = nextEdge;
            forward = comingIn;
            at = comingIn ? target.LengthMm : 0;
        }
    }

    /// <summary>Reserves every piece the spans between two measures on one edge lie under.</summary>
    private void MarkOccupied(int edgeIndex, double fromMm, double toMm)
    {
        ImmutableArray<RoadSpan> spans = Graph.Edges[edgeIndex].Spans;
        int[] bodyPieces = _spanPiece[edgeIndex];
        for (int s = 0; s < spans.Length; s++)
        {
            double start = spans[s].StartMm;
            // Spans that touch either end count, so a body ending exactly on a span boundary
            // reserves both pieces.
            if (start + spans[s].LengthMm < fromMm || start > toMm) continue;
            _occupied[bodyPieces[s]] = true;
        }
    }

    /// <summary>The nearest thing ahead to slow or stop for.</summary>
    private readonly record struct Constraint(double DistanceMm, ConstraintKind Kind, int Marker);

    /// <summary>
    /// Constraint.Marker is -1 unless the kind is Marker.
    /// </summary>
    private enum ConstraintKind { None, Marker, NoRoad, EndOfLine, Train, Detection }

    // A train in motion: where the body stands on its path, what it is doing and why.
    private struct Train
    {
        public int Id;
        public int EdgeIndex;
        public bool Forward;
        public double DistanceMm;
        public double LengthMm;
        public double SpeedMmPerSec;
        public double MaxSpeedMmPerSec;
        public TrainMode Mode;
        public double OdometerMm;
        /// <summary>The marker a stop was released from, so it can be re-armed once clear of it.</summary>
        public int ReleasedMarker;
        /// <summary>The odometer past which that marker may be re-armed.</summary>
        public double RearmAtMm;
        /// <summary>
        /// Infinity when nothing lies within stopping distance.
        /// </summary>
        public double ToConstraintMm;
        public bool Active;
    }

    // A point in the railway; its position in the array is what commands and frames name it by.
    private struct Turnout
    {
        public PieceId Piece;
        public int NodeIndex;
        public Point2 Position;
        public int Road;
        public int Requested;
        /// <summary>
        /// Seconds left in a move. Above zero means the turnout is in transit.
        /// </summary>
        public double TransitRemaining;
    }

    // An invisible stop: halts within a few millimetres, under the train's own brake.
    private struct Marker
    {
        public int Id;
        public int EdgeIndex;
        public double DistanceMm;
        /// <summary>An In Effect marker stops a train; a Not In Effect one is there to be seen past.</summary>
        public bool Armed;
        /// <summary>
        /// The id of the train stopped at this marker, or -1 when none.
        /// </summary>
        public int HoldingTrain;
        public bool Active;
    }
}
