using System.Diagnostics.CodeAnalysis;
using Conductor.S2.Protocol;

namespace Conductor.S2.Analysis;

/// <summary>
/// Thresholds for the analyser.
/// </summary>
/// <remarks>
/// Defaults are for a CAN network with nothing else wrong with it. Tune down when bringing
/// a network up so the badge moves during commissioning rather than after it.
/// </remarks>
public sealed class BusAnalyserOptions
{
    /// <summary>
    /// How long to keep counting frames when asking what the network is doing now. Too
    /// short and a bus with two idle stations reads as empty; too long and a confirmed
    /// commissioning has to be waited out.
    /// </summary>
    public TimeSpan LoadWindow { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long a bus may carry traffic with nothing listening.
    /// </summary>
    public TimeSpan Grace { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long after startup to hold off the orphan rule, so a page opened a second into a
    /// session does not ask about stations still paging their advertisements.
    /// </summary>
    public TimeSpan OrphanGrace { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Minimum gap between repeats of one rule, per station.
    /// </summary>
    public TimeSpan Cooldown { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Bus-off counted within this window raises the rule.
    /// </summary>
    public TimeSpan BusOffWindow { get; set; } = TimeSpan.FromMinutes(10);
}

/// <summary>
/// Watches the traffic a gateway hears and raises operator-actionable warnings - for example a
/// vPort that has two publishers, or one that is subscribed but never published.
/// </summary>
/// <remarks>
/// The analyser only observes; it never writes to the bus, so enabling it cannot change
/// network behaviour.
/// </remarks>
public sealed class BusAnalyser
{
    private readonly BusAnalyserOptions _options;

    private readonly Lock _gate = new();
    private readonly Dictionary<int, SortedSet<uint>> _publishers = new();
    private readonly Dictionary<int, SortedSet<uint>> _subscribers = new();
    private readonly HashSet<int> _mqttPublished = new();
    private readonly Dictionary<uint, List<(TimeSpan At, long Count)>> _busOff = new();
    private readonly Dictionary<string, Finding> _findings = new();
    /// <summary>
    /// Station names match case-insensitively, so a report under different casing replaces the
    /// earlier one instead of adding a second station.
    /// </summary>
    private readonly Dictionary<string, (bool? Connected, string? Server, string? Port)> _brokerHealth
        = new(StringComparer.OrdinalIgnoreCase);

    private readonly Queue<(TimeSpan At, int Bits)> _frames = new();
    private TimeSpan _sessionStart = TimeSpan.MinValue;

    public BusAnalyser(BusAnalyserOptions? options = null)
    {
        _options = options ?? new BusAnalyserOptions();
    }

    /// <summary>
    /// Every finding the analyser is holding, oldest first. Copied - the analyser keeps
    /// its list and a caller reading <c>.Values</c> under its own enumeration would walk
    /// one that is being changed underneath it.
    /// </summary>
    public IReadOnlyList<Finding> Findings
    {
        // Sorted by At, which File refreshes on every refiling, so a finding that is filed again
        // moves to the end.
        get { using (_gate.EnterScope()) { return [.. _findings.Values.OrderBy(f => f.At)]; } }
    }

    /// <summary>
    /// How busy the network is right now, recomputed on each read from the frames held in
    /// the window.
    /// </summary>
    public BusLoad Load
    {
        get
        {
            using var _ = _gate.EnterScope();
            if (_frames.Count == 0) { return new BusLoad(0, 0); }
            var seconds = _options.LoadWindow.TotalSeconds;
            var bits = _frames.Sum(f => f.Bits);
            // Frames and bits are divided by the whole window length, not by the time the frames
            // actually span, so the first seconds of a session read low. Occupancy is bits per
            // second against 125000. For example, 500 frames of 127 bits in a 5 s window give 100
            // frames/s and 10.16%.
            return new BusLoad(_frames.Count / seconds, bits / seconds / 125000d * 100);
        }
    }

    /// <summary>
    /// Raised when a finding is new or its wording has changed.
    /// </summary>
    public event Action<Finding>? Raised;

    /// <summary>
    /// Feed one received CAN frame with its decoded message.
    /// </summary>
    public void OnFrame(uint canId, S2Message message, int dlc, TimeSpan at)
    {
        using var _ = _gate.EnterScope();
        // The first frame or sweep fixes the session start; MinValue means "not started".
        _sessionStart = _sessionStart == TimeSpan.MinValue ? at : _sessionStart;

        // Each data byte adds 8 bits, so a DLC of 8 gives 47 + 64 + 16 = 127 bits.
        _frames.Enqueue((at, 47 + 8 * dlc + 16));
        // Pruning pops from the front, so it relies on frames arriving with non-decreasing times.
        PruneFrames(at);

        // Only these two message kinds count as publishing a vPort. Any other message still feeds
        // the load figure and then stops here.
        var vPort = message is VPortWrite { VPort: var v } ? v : message is RfidTagRead { VPort: var r } ? r : (int?)null;
        if (vPort is not { } link) { return; }

        var publishers = _publishers.TryGetValue(link, out var seen) ? seen : (_publishers[link] = []);
        // Add returns true only for a station not yet seen on this vPort. The finding is therefore
        // refiled once per new publisher, with the ids listed in ascending order.
        if (publishers.Add(canId) && publishers.Count >= 2)
        {
            File(new Finding
            {
                Key = $"dup:{link}",
                Rule = "duplicate-publisher",
                Message = $"vPort {link} is published by {publishers.Count} boards: " +
                          $"{string.Join(", ", publishers)} - two writers on one vPort fight each other invisibly (SYS-09)",
                At = at,
            });
        }
    }

    /// <summary>
    /// Declare that a board has been configured to listen on a vPort, so the analyser can say
    /// who is waiting for a vPort that nothing has ever written.
    /// </summary>
    /// <remarks>
    /// Declared rather than inferred because the board will not say it on the wire: it
    /// never answers a write with an error and never advertises "I am listening" any more
    /// than it advertises "I am publishing", so the only record of a subscription is the
    /// config file the installer wrote.
    /// </remarks>
    public void DeclareSubscription(int vPort, uint canId)
    {
        using (_gate.EnterScope())
        {
            var subscribers = _subscribers.TryGetValue(vPort, out var s) ? s : (_subscribers[vPort] = []);
            subscribers.Add(canId);
        }
    }

    /// <summary>
    /// Feed a station's reported bus-off count from its health frame.
    /// </summary>
    /// <param name="key">
    /// Stable per station, so its history survives an id change.
    /// </param>
    public void OnHealth(uint key, string name, long? busOffCount, TimeSpan at)
    {
        // A health frame without a count is ignored and leaves the history untouched.
        if (busOffCount is not { } count) { return; }
        using var _ = _gate.EnterScope();

        var history = _busOff.TryGetValue(key, out var h) ? h : (_busOff[key] = []);
        history.Add((at, count));
        // The sample just added is never older than the window, so history[0] always exists.
        history.RemoveAll(s => at - s.At > _options.BusOffWindow);

        // The rise is measured against the oldest count still in the window: counts 3 then 5 give
        // 2. A count that fell, as after a reset, clears the finding.
        var rose = count - history[0].Count;
        if (rose > 0)
        {
            // Rounded to whole minutes and never shown as 0.
            var minutes = Math.Max(1, (int)Math.Round(_options.BusOffWindow.TotalMinutes));
            File(new Finding
            {
                Key = $"busoff:{key}",
                Rule = "bus-off",
                Message = $"{name} has gone bus-off {rose} time{(rose == 1 ? "" : "s")} " +
                          $"in the last {minutes} min - check termination and stub lengths",
                At = at,
            });
        }
        else { _findings.Remove($"busoff:{key}"); }
    }

    /// <summary>
    /// Note that a vPort is published over MQTT - so the orphan rule does not describe an
    /// MQTT-fed control as one that nothing writes.
    /// </summary>
    public void OnMqttVPort(int vPort, TimeSpan at)
    {
        using (_gate.EnterScope()) { _mqttPublished.Add(vPort); }
    }

    /// <summary>
    /// A note about <paramref name="hostname"/> was left pinned on the broker but nothing
    /// answered a roll call.
    /// </summary>
    public void OnRetainedGhost(string hostname, TimeSpan at)
    {
        using (_gate.EnterScope())
        {
            File(new Finding
            {
                Key = "ghost:" + hostname.ToLowerInvariant(),
                Rule = "retained-ghost",
                Message = $"a note about '{hostname}' was left pinned on the broker, but the board has not " +
                          "answered a roll call - it may be switched off. If it is running, it will answer " +
                          "within a minute and this note will clear",
                At = at,
            });
        }
    }

    /// <summary>
    /// The board that left the note answered - retract it.
    /// </summary>
    public void ClearRetainedGhost(string hostname)
    {
        // Lower-cased the same way as the key OnRetainedGhost files, so any casing of the hostname
        // clears it.
        using (_gate.EnterScope()) { _findings.Remove("ghost:" + hostname.ToLowerInvariant()); }
    }

    /// <summary>
    /// Feed a station's broker report: whether it reached its broker and where it thinks
    /// the broker is.
    /// </summary>
    public void OnBrokerHealth(string name, bool? connected, string? server, string? port, TimeSpan at)
    {
        using var _ = _gate.EnterScope();
        // A blank or whitespace-only server or port becomes null, and a station with no server is
        // left out of the broker comparison.
        _brokerHealth[name] = (connected, NullIfBlank(server), NullIfBlank(port));
    }

    /// <summary>
    /// Re-evaluates the rules that depend on the passage of time rather than arriving bytes -
    /// a vPort can become an orphan without anything being heard from it again. The host calls
    /// this on a slow timer while the service is running.
    /// </summary>
    public void Sweep(TimeSpan now)
    {
        using var _ = _gate.EnterScope();
        PruneFrames(now);
        _sessionStart = _sessionStart == TimeSpan.MinValue ? now : _sessionStart;

        // The orphan rule holds off for OrphanGrace after the session starts, so stations
        // still paging their advertisements are not reported.
        if (now - _sessionStart < _options.OrphanGrace) { return; }

        // Subscriptions come only from DeclareSubscription. A vPort heard on CAN or noted from
        // MQTT counts as published and clears its orphan finding.
        foreach (var (link, subscribers) in _subscribers)
        {
            if (!_publishers.ContainsKey(link) && !_mqttPublished.Contains(link))
            {
                File(new Finding
                {
                    Key = $"orphan:{link}",
                    Rule = "orphan-vport",
                    Message = $"vPort {link} is subscribed by {subscribers.Count} board{(subscribers.Count == 1 ? "" : "s")} " +
                              $"({string.Join(", ", subscribers)}) and published by none heard this session",
                    At = now,
                });
            }
            else
            {
                _findings.Remove($"orphan:{link}");
            }
        }

        SweepBrokerAgreement(now);
    }

    /// <summary>The brokers the boards named should be one broker, and a board that cannot
    /// reach it while others can is worth a look.</summary>
    /// <remarks>
    /// A disagreement needs at least three stations naming a broker, and a majority on one,
    /// before it complains.
    /// </remarks>
    private void SweepBrokerAgreement(TimeSpan now)
    {
        var known = _brokerHealth.Where(b => b.Value.Server is not null).ToList();

        // Whitespace around the server or port does not make a different broker.
        var broker = known
            .GroupBy(b => (b.Value.Server!.Trim(), b.Value.Port?.Trim() ?? ""), StringTupleComparer.Ordinal)
            .OrderByDescending(g => g.Count()).FirstOrDefault();
        foreach (var (name, (_, server, port)) in known)
        {
            var key = $"broker-odd:{name.ToLowerInvariant()}";
            // This needs at least three stations with a known server, and more than half of them
            // on one broker. With 2 of 3 agreeing, the odd one is reported; with 2 against 2,
            // nobody is and earlier findings are removed. A missing port matches an empty one.
            if (broker is not null && broker.Count() > known.Count / 2 && known.Count >= 3
                && !StringTupleComparer.Ordinal.Equals((server!.Trim(), port?.Trim() ?? ""), broker.Key))
            {
                File(new Finding
                {
                    Key = key,
                    Rule = "broker-disagreement",
                    Message = $"'{name}' is set to talk to a different broker ({server}) " +
                              $"than the rest of your boards ({broker.Key.Item1}) - it may have the wrong address saved",
                    At = now,
                });
            }
            else { _findings.Remove(key); }
        }

        // "Not connected" by itself proves nothing - the broker may simply be down. A board that
        // cannot reach the broker while others can points at that board's own settings.
        var reporting = _brokerHealth.Where(b => b.Value.Connected is not null).ToList();
        var connected = reporting.Count(b => b.Value.Connected is true);
        foreach (var (name, (isConnected, _, _)) in reporting)
        {
            var key = $"broker-off:{name.ToLowerInvariant()}";
            // A disconnected station is never in the connected count, so a finding needs some
            // other station reporting true. When none is connected, every broker-off finding is
            // removed.
            if (isConnected is false && connected >= 1)
            {
                File(new Finding
                {
                    Key = key,
                    Rule = "broker-disagreement",
                    Message = $"'{name}' says it is not talking to the broker while {connected} other board" +
                              $"{(connected == 1 ? " is" : "s are")} - open that board's own page and check its network settings",
                    At = now,
                });
            }
            else { _findings.Remove(key); }
        }
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>Compares string pairs case-insensitively.</summary>
    private sealed class StringTupleComparer : IEqualityComparer<(string, string)>
    {
        public static readonly StringTupleComparer Ordinal = new();

        public bool Equals((string, string) x, (string, string) y) =>
            string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hashing upper-cased copies keeps pairs that Equals treats as equal in the same bucket.
        /// </summary>
        public int GetHashCode([DisallowNull] (string, string) obj) =>
            HashCode.Combine(obj.Item1.ToUpperInvariant(), obj.Item2.ToUpperInvariant());
    }

    private void PruneFrames(TimeSpan now)
    {
        // A frame exactly LoadWindow old is kept; only older ones are dropped.
        while (_frames.Count > 0 && now - _frames.Peek().At > _options.LoadWindow) { _frames.Dequeue(); }
    }

    private void File(Finding finding)
    {
        // Raise on new or changed wording only - re-raising every message would flood the log.
        var changed = !_findings.TryGetValue(finding.Key, out var existing) || existing.Message != finding.Message;
        // Stored even when the wording is unchanged, so the finding carries the latest At.
        _findings[finding.Key] = finding;
        if (changed) { Raised?.Invoke(finding); }
    }
}
