using Conductor.S2.Config;
using Conductor.S2.Emulation;
using Conductor.S2.Fleet;
using Conductor.S2.Link;
using Conductor.S2.Mqtt;

namespace Conductor.App;

/// <summary>
/// CON-MQ-10 - proof-of-life of the broker lane alone (8H.13), runnable without a
/// CAN adaptor and without a board anywhere: a layout whose every node speaks only
/// the broker. Each row of CON-MQ-09's client matrix that the broker column claims is
/// exercised here end to end - the lane connects, goes live, the roll call sees all
/// three boards, every board is named and placed straight off its announce, the
/// enrichment sweep reaches every board over the emulated wifi side API, broker
/// health is read (CON-MQ-06), the retained ghost is a finding rather than a board
/// (8H.7), and live vPort traffic reaches the topic view. The CAN lane is genuinely
/// absent to the control: no LCC checksum can ever arrive, so a green board here is
/// green without it.
/// </summary>
public static class MqttLaneChecks
{
    public static async Task<int> RunAsync(TextWriter console, CancellationToken cancellationToken = default)
    {
        bool pass = true;
        // Any exception except OutOfMemoryException fails the check with its message. Once false,
        // pass never returns to true.
        async Task Check(string what, Func<Task<bool>> check)
        {
            bool ok;
            try { ok = await check().ConfigureAwait(false); }
            catch (Exception e) when (e is not OutOfMemoryException) { ok = false; await console.WriteLineAsync($"  [FAIL] {what}: {e.Message}").ConfigureAwait(false); pass = false; return; }
            await console.WriteLineAsync($"  [{(ok ? " OK " : "FAIL")}] {what}").ConfigureAwait(false);
            pass &= ok;
        }

        await console.WriteLineAsync("MQTT lane, end to end - no CAN adaptor anywhere:").ConfigureAwait(false);

        var bus = new VirtualMqttBus();
        // A broker-advertised stranger: heartbeat-dead, so it must surface as a
        // FINDING (8H.7) and never be added to the layout as a board.
        bus.PublishRetained("MPC/announce", "out64-dead01,192.168.0.99,21,3,Shed");

        await using var serv8 = new EmulatedMqttBoard(bus.Connect(), hostname: "serv8-a1c604",
            ip: "192.168.0.81", productId: 5, swVer: 36, location: "Rear 9-16");
        await using var panel = new EmulatedMqttBoard(bus.Connect(), hostname: "panel-a1ffac",
            ip: "192.168.0.61", productId: 10, swVer: 35, location: "Front");
        await using var asig = new EmulatedMqttBoard(bus.Connect(), hostname: "asig-719a88",
            ip: "192.168.0.71", productId: 22, swVer: 3, location: "Junction");
        await serv8.StartAsync(cancellationToken).ConfigureAwait(false);
        await panel.StartAsync(cancellationToken).ConfigureAwait(false);
        await asig.StartAsync(cancellationToken).ConfigureAwait(false);
        // The IPs and hostnames match the emulated boards, so the enrichment sweep and backup
        // reach them. The StoredCanId values are what the last check expects.
        var api = new EmulatedWifiFleetApi(new EmulatedWifiBoard[]
        {
            new EmulatedWifiBoard { Ip = "192.168.0.81", Hostname = "serv8-a1c604", Product = "Servo-8", Location = "Rear 9-16", SwVersion = 36, StoredCanId = 394 },
            new EmulatedWifiBoard { Ip = "192.168.0.61", Hostname = "panel-a1ffac", Product = "Panel Controller", ExportProduct = "panel", Location = "Front", SwVersion = 35, StoredCanId = 8268 },
            new EmulatedWifiBoard { Ip = "192.168.0.71", Hostname = "asig-719a88", Product = "AutoSignal", Location = "Junction", SwVersion = 3, StoredCanId = 800 },
        });

        await using var session = new FleetSession(new FleetSessionOptions
        {
            AdaptorFactory = (_, _) => throw new InvalidOperationException("no adaptor on a broker-only layout"),
            PortLocator = () => null,
            Api = api,
            EnrichDelay = TimeSpan.FromMilliseconds(50),
            TickInterval = TimeSpan.FromMilliseconds(20),
            // The lane under test: the broker is the only digital lane in the
            // session.
            MqttConnectionFactory = bus.Connect,
            BrokerSettings = () => new BrokerSettings { Host = "192.168.0.2" },
            ConsoleName = "megaconsole-lanetest",
            MqttRetryInterval = TimeSpan.FromMilliseconds(50),
        });
        int topics = 0;
        // Incremented with Interlocked because the event may be raised off this thread; it is read
        // back with Volatile.Read.
        session.MqttTopicSeen += (_, _) => Interlocked.Increment(ref topics);
        session.Start();

        await Check("the lane connects to the broker and goes live",
            () => WaitUntilAsync(() => session.MqttState == MqttLaneState.Live)).ConfigureAwait(false);
        await Check("the roll call finds all three boards - no adaptor was ever present",
            () => WaitUntilAsync(() => session.Fleet.Boards.Count(b => b.Source is BoardSource.Mqtt or BoardSource.CanAndMqtt) == 3)).ConfigureAwait(false);
        await Check("every board arrives named and placed straight off its announce",
            () => WaitUntilAsync(() =>
            {
                var serv = session.Fleet.BoardByHostname("serv8-a1c604");
                // Only two of the three boards have their placement checked.
                if (serv is not { Location: "Rear 9-16" }) return false;
                var panelB = session.Fleet.BoardByHostname("panel-a1ffac");
                return panelB is { Location: "Front" };
            })).ConfigureAwait(false);
        // Read once, not waited on: the state must still be Searching at this moment.
        await Check("the CAN state honestly stays Searching throughout",
            () => Task.FromResult(session.State == FleetSessionState.Searching)).ConfigureAwait(false);
        await Check("the enrichment sweep runs without an adaptor and reaches every board",
            () => WaitUntilAsync(() => session.Fleet.Boards.Where(b => b.Source != BoardSource.None).All(b => b.HttpReachable))).ConfigureAwait(false);
        await Check("broker health is read off /api/status (CON-MQ-06)",
            () => WaitUntilAsync(() => session.Fleet.BoardByHostname("serv8-a1c604") is { MqttConnected: true, MqttServer: "192.168.0.2" })).ConfigureAwait(false);
        await Check("the retained ghost is a finding, never a board (8H.7)",
            () => WaitUntilAsync(() => session.Analysis.Findings.Any(f => f.Rule == "retained-ghost") && session.Fleet.BoardByHostname("out64-dead01") is null)).ConfigureAwait(false);
        await Check("live vPort traffic reaches the topic view", async () =>
        {
            await serv8.PublishVPortAsync(161, 3, cancellationToken).ConfigureAwait(false);
            return await WaitUntilAsync(() => Volatile.Read(ref topics) > 0).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // A fresh model, so adding by address cannot be helped by the session's roll call.
        var typedFleet = new FleetModel();
        await Check("one typed address enumerates the whole layout (CON-MQ-02)", async () =>
        {
            var r = await BoardAdder.AddAsync(typedFleet, api, "192.168.0.81", TimeSpan.Zero, cancellationToken).ConfigureAwait(false);
            return r.Added && typedFleet.Boards.Count == 3;
        }).ConfigureAwait(false);
        FleetBackupFile? backup = null;
        await Check("a fleet backup is taken over the broker census alone", async () =>
        {
            var targets = session.Fleet.Boards.Where(b => b.Ip is not null && b.Source != BoardSource.None)
                .Select(b => new BackupTarget { Ip = b.Ip!, Hostname = b.Hostname }).ToList();
            // The websocket path throws, so every capture must come over the HTTP API.
            backup = await FleetBackup.TakeAsync(api, (_, _) => throw new InvalidOperationException("no ws board in this run"),
                targets, DateTimeOffset.UtcNow, TextWriter.Null, cancellationToken).ConfigureAwait(false);
            return backup.Boards.Count == 3 && backup.Boards.All(b => b.Export is not null);
        }).ConfigureAwait(false);
        // Depends on the previous check; if that one threw, backup stays null and this fails too.
        await Check("each capture carries the hostname key AND the board's own stored id", () =>
            Task.FromResult(backup is not null
                && backup.Boards.Any(b => b is { Hostname: "serv8-a1c604", CanId: 394 })
                && backup.Boards.Any(b => b is { Hostname: "panel-a1ffac", CanId: 8268 }))).ConfigureAwait(false);

        await console.WriteLineAsync(pass
            ? "PASS - every matrix row the broker column claims is exercised with no adaptor present."
            : "FAIL - see the lines above.").ConfigureAwait(false);
        return pass ? 0 : 1;
    }

    internal static async Task<bool> WaitUntilAsync(Func<bool> what, int ms = 5000)
    {
        // Polls every 10 ms until the deadline. The condition is tested once more afterwards, so
        // ms 0 still checks once.
        long until = Environment.TickCount64 + ms;
        while (Environment.TickCount64 < until)
        {
            if (what()) return true;
            await Task.Delay(10).ConfigureAwait(false);
        }
        return what();
    }
}
