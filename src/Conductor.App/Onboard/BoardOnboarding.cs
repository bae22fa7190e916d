using Conductor.S2.Analysis;
using Conductor.S2.Fleet;

namespace Conductor.App;

/// <summary>
/// Takes an AP board that has no credentials to the board's own WiFi, fills in the network
/// its portal asks for, and brings it home: the board powers up with no network remembered
/// and serves a portal at 4.3.2.1 for the first while, and that portal is what gets the
/// fleet address.
/// </summary>
public static class BoardOnboarding
{
    /// <summary>Where the board's setup portal answers.</summary>
    public const string PortalHost = "4.3.2.1";

    /// <summary>A password shorter than this is refused before anything is sent to the board.</summary>
    public const int MinPasswordLength = 3;

    /// <summary>
    /// Moves the board from its access point onto <paramref name="network"/>, and this PC
    /// home afterwards - in every outcome, because the hotspot copy of the PC's network
    /// profile would otherwise stay remembered.
    /// </summary>
    public static async Task<OnboardingResult> RunAsync(
        IWlanConsole wlan,
        IPortalDialer dialer,
        string hotspotSsid,
        WifiNetwork network,
        Action<string> say,
        string portalHost = PortalHost,
        OnboardingPacing? pacing = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(wlan);
        ArgumentNullException.ThrowIfNull(dialer);
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(say);
        pacing ??= new();
        // These refusals come before any WiFi change, so there is nothing to undo.
        if (string.IsNullOrWhiteSpace(hotspotSsid))
            return new(false, "Pick the board's hotspot first.", null);
        // A missing password counts as empty, so an open network is refused here.
        if ((network.Password ?? "").Length < MinPasswordLength)
            return new(false,
                $"The board's setup page needs a password of at least {MinPasswordLength} characters - a network without one cannot be handed over this way.", null);

        say("Remembering which network this PC is on...");
        // Captured before leaving for the hotspot. It may be null, and then going home only
        // forgets the hotspot.
        var home = await wlan.CurrentProfileAsync(cancellationToken).ConfigureAwait(false);
        say($"Joining the board's hotspot '{hotspotSsid}'...");
        // This failure is outside the try below, so it goes home itself.
        if (!await wlan.ConnectOpenAsync(hotspotSsid, cancellationToken).ConfigureAwait(false))
        {
            // The hotspot is forgotten and the PC goes home even though the join failed.
            await GoHomeAsync(wlan, home, hotspotSsid, say, cancellationToken).ConfigureAwait(false);
            return new(false,
                $"Could not join '{hotspotSsid}'. Power the board off and on - its hotspot runs for the first minutes - and keep it near this PC.", null);
        }
        // From here on, every return, including thrown exceptions, passes through the finally that
        // goes home.
        try
        {
            say("Talking to the board...");
            // The portal may take a few seconds to answer after the hotspot is joined, so the
            // host is dialled again, with a delay between attempts, until one connects.
            IPortalSocket? socket = null;
            // The delay falls only between dials: with the defaults, 4 dials and up to 9 s of
            // waiting.
            for (int attempt = 0; attempt < pacing.DialAttempts && socket is null; attempt++)
            {
                if (attempt > 0) await Task.Delay(pacing.DialDelay, cancellationToken).ConfigureAwait(false);
                socket = await dialer.DialAsync(portalHost, cancellationToken).ConfigureAwait(false);
            }
            if (socket is null)
                return new(false,
                    "Joined the hotspot, but the board's setup page did not answer. Power the board off and on, then try again.", null);
            // The socket is disposed before the finally switches networks.
            await using (socket.ConfigureAwait(false))
            {
                say($"Handing the board your network '{network.Ssid}'...");
                await PortalSession.PushAsync(socket, network.Ssid, network.Password ?? "", cancellationToken).ConfigureAwait(false);
                say("Waiting for the board to prove it can join...");
                var boardIp = await PortalSession.AwaitJoinAsync(socket, pacing.JoinTimeout, cancellationToken).ConfigureAwait(false);
                if (boardIp is null)
                    return new(false, $"The board could not join '{network.Ssid}'. The password may be wrong - check it on this page's list, then try again. Nothing was changed.", null);
                // Only now: rebooting before the join succeeded would strand the board on
                // a hotspot that no longer exists.
                say($"The board joined and got the address {boardIp}. Asking it to restart...");
                // Reached only after AwaitJoinAsync returned an address.
                await PortalSession.RebootAsync(socket, cancellationToken).ConfigureAwait(false);
                return new(true, $"Done - the board is joining '{network.Ssid}' as {boardIp}.", boardIp);
            }
        }
        finally
        {
            // Not cancellable: a cancelled run must still leave the hotspot and restore the PC's
            // network.
            await GoHomeAsync(wlan, home, hotspotSsid, say, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Confirms the board took its address and adds it - the last step of onboarding,
    /// after the board has proved it can join and restarted. The address went to the
    /// board, so this is verified, not assumed: until the board answers at it, nothing
    /// is added and the result says how to look for it by hand.
    /// </summary>
    public static async Task<AddBoardResult> AdoptAsync(
        FleetModel fleet, IBoardApi api, string boardIp, Func<TimeSpan> now, Action<string> say,
        OnboardingPacing? pacing = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fleet);
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(say);
        pacing ??= new();
        say("Watching for the board to arrive on your network...");
        var result = new AddBoardResult(false, $"Nothing answered at {boardIp} yet.");
        // With the defaults, 6 looks 5 s apart, about 25 s of waiting; the first success returns
        // at once. Zero attempts returns the "nothing answered" result.
        for (int attempt = 0; attempt < pacing.AdoptAttempts; attempt++)
        {
            if (attempt > 0) await Task.Delay(pacing.AdoptDelay, cancellationToken).ConfigureAwait(false);
            result = await BoardAdder.AddAsync(fleet, api, boardIp, now(), cancellationToken).ConfigureAwait(false);
            if (result.Added) return result;
        }
        // The last attempt's result is kept; only its sentence is replaced with the manual
        // add-by-address advice.
        return result with { Sentence = $"The board took '{boardIp}' but has not answered there yet - give it a minute, then use add-by-address on the MQTT page with that address." };
    }

    /// <summary>Forgets the hotspot and reclaims the PC's network.</summary>
    private static async Task<bool> GoHomeAsync(IWlanConsole wlan, string? home, string hotspotSsid, Action<string> say, CancellationToken cancellationToken)
    {
        // A failed forget is tolerated so that reconnecting to the home network is still
        // attempted.
        try { await wlan.ForgetAsync(hotspotSsid, cancellationToken).ConfigureAwait(false); }
        catch (Exception error) when (error is IOException or InvalidOperationException) { }
        if (home is null) return true;
        say($"Putting this PC back on '{home}'...");
        return await wlan.ConnectProfileAsync(home, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>How long (and how often) onboarding waits.</summary>
public sealed record OnboardingPacing
{
    /// <summary>How many dials the board's portal host gets before onboarding gives up.</summary>
    public int DialAttempts { get; init; } = 4;
    /// <summary>Waited between dials.</summary>
    public TimeSpan DialDelay { get; init; } = TimeSpan.FromSeconds(3);
    /// <summary>How long the board gets to confirm it joined.</summary>
    public TimeSpan JoinTimeout { get; init; } = TimeSpan.FromSeconds(45);
    /// <summary>How many times the freshly joined board is looked for.</summary>
    public int AdoptAttempts { get; init; } = 6;
    /// <summary>Waited between those looks.</summary>
    public TimeSpan AdoptDelay { get; init; } = TimeSpan.FromSeconds(5);
}
