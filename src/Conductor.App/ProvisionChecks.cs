/*
 * Runs a fixed series of WiFi onboarding checks against emulated portal boards on real sockets. It
 * prints one OK or FAIL line per check and a closing verdict, and returns 0 or 1. The local Check
 * helper folds each verdict into the shared pass flag. The checks depend on their order: the
 * restart-order, network-return, adoption and wording checks read the board, wlan and joined
 * values filled in by the whole-flow check.
 */
using Conductor.S2.Emulation;
using Conductor.S2.Fleet;

namespace Conductor.App;

/// <summary>
///     <c>conductor-app provision-check</c> - WiFi provisioning over HTTP, proven end to end against
///     emulated boards on real sockets: the hotspot found, the join proven before the restart, the
///     PC taken back to its own network, a wrong password told honestly, and the joined board
///     adopted. Exit code 0 when every line held, 1 when one did not.
/// </summary>
public static class ProvisionChecks
{
    public static async Task<int> RunAsync(TextWriter console, CancellationToken cancellationToken = default)
    {
        var pass = true;
        await console.WriteLineAsync("WiFi provisioning over HTTP, end to end - the plaintext CAN broadcast never touched:")
            .ConfigureAwait(false);
        // Short delays and few attempts keep the run quick while still allowing a retry or two.
        var pacing = new OnboardingPacing
        {
            DialAttempts = 3,
            DialDelay = TimeSpan.FromMilliseconds(100),
            JoinTimeout = TimeSpan.FromSeconds(3),
            AdoptAttempts = 3,
            AdoptDelay = TimeSpan.FromMilliseconds(100),
        };
        var network = new WifiNetwork { Ssid = "HomeNet", Password = "correct-horse" };
        // The hotspot check expects "serv8-4a1b2c" to be picked out, and HomeNet and
        // NextDoorRouter-5g not, with these folder names passed in.
        string[] folders = ["serv8", "panel", "mini", "dcc"];

        await Check("a board hotspot is recognised among the PC's networks", () =>
        {
            var found = BoardHotspots.Among(
                [
                    new SeenNetwork("HomeNet", false), new SeenNetwork("serv8-4a1b2c", true),
                    new SeenNetwork("NextDoorRouter-5g", false),
                ],
                folders);
            // Passes only when exactly one network comes back and it is the open serv8 hotspot.
            return Task.FromResult(found is { Count: 1 } && found[0] is { Ssid: "serv8-4a1b2c", Open: true });
        }).ConfigureAwait(false);

        // Disposed when RunAsync ends, so it stays alive for every later check that reads
        // board.Received or board.Rebooted.
        await using var board = new EmulatedPortalBoard(["HomeNet", "NextDoorRouter-5g"], network.Password,
            "192.168.0.212", PortalReportStyle.WebSocketOnly);
        var wlan = new ScriptedWlanConsole("HomeNet", [new SeenNetwork("serv8-4a1b2c", true)]);
        var sentences = new List<string>();
        // Set inside the whole-flow check and read later by the adoption check; if that check
        // throws first, this keeps its default value.
        var joined = default(OnboardingResult);

        await Check("the whole flow runs against the board's own setup wire (real sockets)", async () =>
        {
            joined = await BoardOnboarding.RunAsync(wlan, new WebSocketPortalDialer(), "serv8-4a1b2c", network,
                sentences.Add, board.Host, pacing, cancellationToken).ConfigureAwait(false);
            return joined.Joined && joined.BoardIp == "192.168.0.212";
        }).ConfigureAwait(false);

        await Check("the board was asked to restart only after it proved the join", () =>
        {
            var received = board.Received.ToList();
            // IndexOf gives -1 when the message was never sent, so selected >= 0 demands the
            // selection, and reboot > selected demands "reBoot" after it; a missing reboot (-1)
            // fails too.
            var selected = received.IndexOf("netSel:" + network.Ssid);
            var reboot = received.IndexOf("reBoot");
            return Task.FromResult(board.Rebooted && selected >= 0 && reboot > selected);
        }).ConfigureAwait(false);

        await Check("this PC went back to its own network, hotspot profile forgotten", () =>
            Task.FromResult(wlan.Profile == "HomeNet" && wlan.Moves.Contains("restore:HomeNet") &&
                            wlan.Moves.Contains("forget:serv8-4a1b2c"))).ConfigureAwait(false);

        await Check("a board that reports only on its event stream is joined just the same", async () =>
        {
            await using var older = new EmulatedPortalBoard(["HomeNet"], network.Password, "192.168.0.102",
                PortalReportStyle.EventsOnly);
            var wlanOld = new ScriptedWlanConsole("HomeNet", []);
            // The with-expression gives this run a 5-second join timeout without changing the
            // shared pacing.
            var result = await BoardOnboarding.RunAsync(wlanOld, new WebSocketPortalDialer(), "serv8-32de8c", network,
                    _ => { }, older.Host, pacing with { JoinTimeout = TimeSpan.FromSeconds(5) }, cancellationToken)
                .ConfigureAwait(false);
            return result.Joined && result.BoardIp == "192.168.0.102" && older.Rebooted &&
                   wlanOld.Profile == "HomeNet";
        }).ConfigureAwait(false);

        await Check("a wrong password is told honestly, nothing reboots, the PC still goes home", async () =>
        {
            await using var strict = new EmulatedPortalBoard(["HomeNet"], "the-real-password", "192.168.0.213",
                PortalReportStyle.WebSocketOnly);
            var wlan2 = new ScriptedWlanConsole("HomeNet", []);
            var result = await BoardOnboarding.RunAsync(wlan2, new WebSocketPortalDialer(), "panel-64ee04",
                    new WifiNetwork { Ssid = "HomeNet", Password = "wrong" }, _ => { }, strict.Host, pacing,
                    cancellationToken)
                .ConfigureAwait(false);
            // Holds only if the join failed, the board never rebooted, the sentence mentions
            // "password" in any case, and the PC profile is back on HomeNet.
            return !result.Joined && !strict.Rebooted &&
                   result.Sentence.Contains("password", StringComparison.OrdinalIgnoreCase) &&
                   wlan2.Profile == "HomeNet";
        }).ConfigureAwait(false);

        await Check("the freshly joined board is adopted into Your boards", async () =>
        {
            var api = new EmulatedWifiFleetApi([
                new EmulatedWifiBoard
                {
                    Ip = "192.168.0.212", Hostname = "serv8-4a1b2c", Product = "Servo-8", Location = "New board",
                    SwVersion = 36,
                },
            ]);
            var fleet = new FleetModel();
            // Adopts by the IP the earlier flow reported, which must match the emulated fleet
            // board's 192.168.0.212.
            var added = await BoardOnboarding.AdoptAsync(fleet, api, joined.BoardIp, () => TimeSpan.Zero, _ => { },
                pacing, cancellationToken).ConfigureAwait(false);
            return added.Added && fleet.BoardByHostname("serv8-4a1b2c") is not null;
        }).ConfigureAwait(false);

        await Check("the lane spoke only the setup page's own words", () =>
        {
            // A message passes if it equals one of these words or starts with one, e.g.
            // "netSel:HomeNet" through "netSel:"; any other message fails the check.
            string[] allowed = ["scanNetFn", "netSel:", "netPass:", "reBoot", "ping"];
            return Task.FromResult(!board.Received.Any(message =>
                !allowed.Any(word => message == word || message.StartsWith(word, StringComparison.Ordinal))));
        }).ConfigureAwait(false);

        await console.WriteLineAsync(pass
                ? "PASS - the sequence, the refusal manners and the adoption all held."
                : "FAIL - a line above did not hold.")
            .ConfigureAwait(false);
        return pass ? 0 : 1;

        // Runs one verdict and prints its line. A thrown exception counts as a failure, with its
        // message shown.
        async Task Check(string what, Func<Task<bool>> verdict)
        {
            bool ok;
            try
            {
                ok = await verdict().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                await console.WriteLineAsync($"  [FAIL] {what}: {ex.Message}").ConfigureAwait(false);
                pass = false;
                return;
            }

            await console.WriteLineAsync($"  [{(ok ? " OK " : "FAIL")}] {what}").ConfigureAwait(false);
            // AND-ing means a single false verdict keeps the final result at FAIL.
            pass &= ok;
        }
    }
}
