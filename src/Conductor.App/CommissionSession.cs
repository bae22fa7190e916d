using Conductor.Drivers.S2;
using Conductor.Model;
using Conductor.Movement;
using Conductor.Persistence;
using Conductor.S2.Depot;
using System.Globalization;

namespace Conductor.App;

/// <summary>
/// Turns what CONDUCTOR believes into what the bench does.
///
/// This is the commissioning link in one piece (Bench Decision 2). When the live model
/// throws a point, that point's output goes to the board it is bound to. When a track
/// circuit changes, [S2 0x1D] goes from the middle of the yard, twice a second, and the
/// model can be told to act on it.
///
/// Binding is by name, never by position (Bench Decision 1). A point is bound to a board
/// and an accessory channel; a circuit is bound to a serial port. Ports move. The boards
/// do not, and the pair - board and channel - is how a throw finds the right wire on the
/// first try.
///
/// Writing is deliberately not wired in anywhere by default. A throw goes to the layout
/// only if the caller has passed a gate that says the [S2 0x11] link is open. The switch
/// screen passes one that is always no. Nobody flips a yard back off anything by accident.
/// </summary>
public sealed class CommissionSession : IAsyncDisposable
{
    public CommissionSession(CommissionOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // The driver gets the same Boards delegate, so both read the current board list on every
        // call.
        Driver = new S2Driver(new S2DriverOptions { Boards = options.Boards, Connect = options.Connect });
    }

    /// <summary>The hand behind the bindings. It carries the board and port names too.</summary>
    public S2Driver Driver { get; }

    /// <summary>Every board CONDUCTOR knows, whether or not it has been heard from.</summary>
    public IReadOnlyList<CommissionBoard> Boards { get { return _options.Boards(); } }

    private readonly CommissionOptions _options;
    private const string ThrowKind = "throw";
    private const string DetectKind = "detect";

    /// <summary>
    /// Guards the binding dictionaries, _watches, _lit and the _sends chain. Events are raised
    /// after it is released.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();
    private readonly Dictionary<PieceId, PointBinding> _points = new();
    private readonly Dictionary<PieceId, DetectorBinding> _detectors = new();
    private readonly Dictionary<PieceId, TurnoutWatch> _watches = new();
    private readonly HashSet<PieceId> _lit = new();
    private readonly CancellationTokenSource _stop = new();
    private Task _sends = Task.CompletedTask;

    /// <summary>Something changed on screen: a binding, a port, a board, a name. Ask again.</summary>
    public event Action? Changed;

    /// <summary>The set of lit detectors changed. The layout window lights its blocks.</summary>
    public event Action? OccupancyChanged;

    /// <summary>One detector changed. Happens once, when it changes.</summary>
    public event Action<PieceId, bool>? DetectionChanged;

    /// <summary>A throw went to a board and was accepted. (Shown on the bench.)</summary>
    public event Action<PieceId, string>? Sent;

    /// <summary>A throw stopped at the gate and went nowhere.</summary>
    public event Action<PieceId, string>? ThrowRefused;

    /// <summary>Something that should be heard, in words on the bench.</summary>
    public event Action<string>? Trouble;

    /// <summary>Every point that currently has a throw bound.</summary>
    public IReadOnlyList<PointBinding> Points { get { lock (_gate) return [.. _points.Values]; } }

    /// <summary>Every circuit that currently has a board bound.</summary>
    public IReadOnlyList<DetectorBinding> Detectors { get { lock (_gate) return [.. _detectors.Values]; } }

    /// <summary>The detectors that are lit at this moment.</summary>
    public IReadOnlyCollection<PieceId> LitPieces { get { lock (_gate) return [.. _lit]; } }

    /// <summary>
    /// Every port that has been heard from, with what the bench last said and which
    /// board it came from.
    /// </summary>
    public IReadOnlyList<WitnessedVPort> Witnessed
    {
        get
        {
            List<WitnessedVPort> list = new();
            list.AddRange((from s in Driver.Sensors
                           select new WitnessedVPort(s.VPort, s.LastSender, s.RawState)).OrderBy(static w => w.VPort));
            return [.. list];
        }
    }

    public void BindPoint(PieceId piece, uint wireId, int channel)
    {
        List<(PieceId, bool)>? deltas;
        lock (_gate)
        {
            // A piece is either a point or a detector, so binding one removes the other. Dropping
            // the watch makes the next Observe a first sighting, which sends nothing.
            _points[piece] = new PointBinding(piece, wireId & 2047u, channel);
            _detectors.Remove(piece);
            _watches.Remove(piece);
            deltas = RelightLocked();
        }
        // Raised once the lock is released, so handlers never run while _gate is held.
        Changed?.Invoke();
        RaiseDetection(deltas);
    }

    public void BindDetector(PieceId piece, int vport)
    {
        List<(PieceId, bool)>? deltas;
        lock (_gate)
        {
            _detectors[piece] = new DetectorBinding(piece, vport);
            _points.Remove(piece);
            _watches.Remove(piece);
            deltas = RelightLocked();
        }
        Changed?.Invoke();
        RaiseDetection(deltas);
    }

    public void Unbind(PieceId piece)
    {
        bool removed;
        List<(PieceId, bool)>? deltas;
        lock (_gate)
        {
            // The non-short-circuit | removes the piece from both maps.
            removed = _points.Remove(piece) | _detectors.Remove(piece);
            _watches.Remove(piece);
            deltas = RelightLocked();
        }
        // Changed is raised only when something was unbound. Detection is recomputed either way.
        if (removed) Changed?.Invoke();
        RaiseDetection(deltas);
    }

    // ---- the live model writing out ----

    /// <summary>
    /// Sends any throw that the model has changed since the last look. This is the
    /// whole of the layout-to-HAL link: route a train, the point turns on the bench.
    /// Call it when the layout ticks.
    /// </summary>
    /// <remarks>
    /// The first sighting of a turnout is taken as truth (the layout window draws its
    /// diverging pose, and bench and screen start out agreeing). After that, only a
    /// change settled by a council decision goes out. A transit changes the plate
    /// twice more before it finishes - milliseconds apart - and those do not reach the
    /// bench.
    /// </remarks>
    public void Observe(RailwaySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        List<(PointBinding Binding, int Road)>? toSend = null;

        lock (_gate)
        {
            for (int i = 0; i < snapshot.TurnoutCount; i++)
            {
                TurnoutView tv = snapshot.Turnouts[i];
                if (!_points.TryGetValue(tv.Piece, out PointBinding b)) continue;

                if (!_watches.TryGetValue(tv.Piece, out TurnoutWatch w))
                {
                    // First sighting: settled and sent are both set to the current road, and
                    // nothing goes out. Seen mid-transit, SettledRoad is -1, and the transit
                    // branch below sends nothing.
                    _watches[tv.Piece] = new TurnoutWatch { SettledRoad = tv.Road, SentRoad = tv.Road };
                    continue;
                }
                if (tv.Road < 0)
                {
                    if (w.SettledRoad >= 0)
                    {
                        // Example: settled 0 sends 1 as soon as the transit starts. Setting
                        // SettledRoad to -1 keeps the rest of the same transit from sending again.
                        int to = 1 - w.SettledRoad;
                        w.SettledRoad = -1;
                        if (w.SentRoad != to)
                        {
                            w.SentRoad = to;
                            (toSend ??= new()).Add((b, to));
                        }
                    }
                    // A transit already mid-flight when CONDUCTOR came up: the bench is
                    // not brought to a guess, and what it was shown stands.
                }
                else if (w.SettledRoad != tv.Road)
                {
                    // When a transit ends on the road already sent, nothing more goes out. A
                    // change of road without any transit is sent here.
                    w.SettledRoad = tv.Road;
                    if (w.SentRoad != tv.Road)
                    {
                        w.SentRoad = tv.Road;
                        (toSend ??= new()).Add((b, tv.Road));
                    }
                }
                // TurnoutWatch is a struct, so w is a copy. Without this write-back every change
                // above would be lost.
                _watches[tv.Piece] = w;
            }
        }

        if (toSend is not null)
        {
            // Throws are queued in turnout order after the loop.
            foreach ((PointBinding b, int road) in toSend) QueueThrow(b, road);
        }
    }

    // ---- S2 writes in ----

    /// <summary>
    /// One C7 at a time, never two at once (Bench Decision 6). A connection shared by
    /// every board: a second write issued here would put two frames in flight on one
    /// TCP stream, and the answers arrive in order, so the second one's confirmation
    /// would be the first one's. So the calls are queued and they run in turn; a throw
    /// settled while one is out runs straight after it.
    /// </summary>
    private void QueueThrow(PointBinding binding, int road)
    {
        lock (_gate)
        {
            // Each send starts only after the previous one finishes, whether or not it faulted.
            // Unwrap makes _sends complete when the async send itself completes, not when it
            // starts.
            _sends = _sends.ContinueWith(_ => SendThrowAsync(binding, road), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
    }

    private async Task SendThrowAsync(PointBinding binding, int road)
    {
        // Once disposal has begun, sends still in the queue do nothing.
        if (_stop.IsCancellationRequested) return;

        // The gate is asked at send time rather than when the throw was queued, so a gate that
        // closes meanwhile still stops it.
        GateDecision decision = _options.Gate("throwing a point on the bench");
        if (!decision.Allowed)
        {
            ThrowRefused?.Invoke(binding.Piece, decision.Reason);
            return;
        }

        // The board and the accessory are looked up at send time, so a board first heard after
        // binding is still found.
        CommissionBoard? board = Driver.BoardFor(binding.WireId);
        if (board is null)
        {
            Trouble?.Invoke(string.Create(CultureInfo.InvariantCulture,
                $"Point not thrown on the layout: the board it is bound to (id {binding.WireId}) has not been heard yet."));
            return;
        }
        S2Accessory? accessory = Driver.AccessoryFor(binding.WireId, binding.Channel);
        if (board.Ip is null || accessory is null)
        {
            Trouble?.Invoke(string.Create(CultureInfo.InvariantCulture,
                $"Point not thrown on the layout: {board.Name} has no way to move a point."));
            return;
        }

        try
        {
            // Road 0 maps to Normal; any other road maps to Reverse.
            await accessory.SetPositionAsync(road == 0 ? Conductor.Hal.AccessoryPosition.Normal
                : Conductor.Hal.AccessoryPosition.Reverse, _stop.Token).ConfigureAwait(false);
            Sent?.Invoke(binding.Piece, string.Create(CultureInfo.InvariantCulture,
                $"{accessory.LastCommand} -> {board.Name}"));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trouble?.Invoke(string.Create(CultureInfo.InvariantCulture,
                $"Point not thrown on the bench: {board.Ip} did not take the command ({ex.Message.TrimEnd('.')})."));
        }
    }

    private struct TurnoutWatch
    {
        public int SettledRoad;
        public int SentRoad;
    }

    // ---- C8 in ----

    public void OnVPort(uint sender, int vport, byte state)
    {
        // The driver is updated first, so the relight reads the new state.
        Driver.OnVPort(sender, vport, state);
        List<(PieceId, bool)>? deltas;
        lock (_gate) deltas = RelightLocked();
        RaiseDetection(deltas);
    }

    /// <summary>The throws queued so far, as one task that finishes when they have all run.</summary>
    public Task DrainAsync()
    {
        // The returned task covers only throws queued so far; later throws extend the chain after
        // it.
        lock (_gate) return _sends;
    }

    /// <summary>
    /// Recomputes which detectors are lit and returns what changed, or null when
    /// nothing did.
    /// </summary>
    private List<(PieceId, bool)>? RelightLocked()
    {
        HashSet<PieceId> now = new();
        foreach (DetectorBinding d in _detectors.Values)
        {
            S2Sensor? s = Driver.SensorFor(d.VPort);
            if (s is not null && s.IsActive) now.Add(d.Piece);
        }

        // A null return tells RaiseDetection there is nothing to raise.
        if (now.SetEquals(_lit)) return null;

        List<(PieceId, bool)> deltas = new();
        // Example: lit {A, B} now {B, C} gives (C, true) and (A, false).
        foreach (PieceId p in now) if (!_lit.Contains(p)) deltas.Add((p, true));
        foreach (PieceId p in _lit) if (!now.Contains(p)) deltas.Add((p, false));

        _lit.Clear();
        _lit.UnionWith(now);

        return deltas;
    }

    private void RaiseDetection(List<(PieceId, bool)>? deltas)
    {
        if (deltas is null) return;
        // OccupancyChanged fires once per batch, before the per-piece events.
        OccupancyChanged?.Invoke();
        foreach ((PieceId piece, bool lit) in deltas) DetectionChanged?.Invoke(piece, lit);
    }

    // ---- save and load ----

    public IReadOnlyList<SavedBinding> ToSaved()
    {
        lock (_gate)
        {
            List<SavedBinding> list = new(_points.Count + _detectors.Count);
            foreach (PointBinding p in _points.Values)
                list.Add(new SavedBinding(p.Piece, ThrowKind, string.Create(CultureInfo.InvariantCulture, $"{p.WireId}:{p.Channel}")));
            foreach (DetectorBinding d in _detectors.Values)
                list.Add(new SavedBinding(d.Piece, DetectKind, d.VPort.ToString(CultureInfo.InvariantCulture)));
            return list;
        }
    }

    public void LoadSaved(IEnumerable<SavedBinding> bindings)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        List<(PieceId, bool)>? deltas;
        lock (_gate)
        {
            // Loading replaces every binding. Clearing the watches makes the first Observe after a
            // load a first sighting, which sends nothing.
            _points.Clear();
            _detectors.Clear();
            _watches.Clear();
            foreach (SavedBinding e in bindings)
            {
                if (e.Kind == ThrowKind)
                {
                    string[] parts = e.Address.Split(':');
                    // NumberStyles.None accepts digits only, with no sign or whitespace. Malformed
                    // entries and unknown kinds are skipped without a word.
                    if (parts.Length == 2 && uint.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out uint wid)
                        && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int ch))
                    {
                        _points[e.Piece] = new PointBinding(e.Piece, wid & 2047u, ch);
                    }
                }
                else if (e.Kind == DetectKind && int.TryParse(e.Address, NumberStyles.None, CultureInfo.InvariantCulture, out int vp))
                {
                    _detectors[e.Piece] = new DetectorBinding(e.Piece, vp);
                }
            }
            deltas = RelightLocked();
        }
        Changed?.Invoke();
        RaiseDetection(deltas);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels first, so queued sends return early. Then it waits for the chain, and only then
        // disposes the driver those sends use.
        await _stop.CancelAsync().ConfigureAwait(false);
        try { await _sends.ConfigureAwait(false); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        await Driver.DisposeAsync().ConfigureAwait(false);
        _stop.Dispose();
    }
}
