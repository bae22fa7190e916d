namespace Conductor.App;

/// <summary>Opens a connection to a board's setup portal.</summary>
public interface IPortalDialer
{
    /// <summary>A connection to the portal at <paramref name="host"/>, or null when nothing answered there.</summary>
    Task<IPortalSocket?> DialAsync(string host, CancellationToken cancellationToken);
}

/// <summary>One open connection to a board's setup portal: words to the board, its replies and events back.</summary>
public interface IPortalSocket : IAsyncDisposable
{
    /// <summary>
    /// Sends one word of the conversation, such as ping or netSel:&lt;ssid&gt;.
    /// </summary>
    Task SendAsync(string message, CancellationToken cancellationToken);

    /// <summary>The board's next message (a reply or an event, as "name:data"), or null when none came in time.</summary>
    Task<string?> ReceiveAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>
/// The setup portal's conversation in its own words: <c>scanNetFn</c>, <c>netSel:&lt;ssid&gt;</c>,
/// <c>netPass:&lt;password&gt;</c>, <c>ping</c> and <c>reBoot</c>. The board tells the outcome of a join as
/// <c>joined:&lt;address&gt;</c> or <c>joinFailed:&lt;ssid&gt;</c>, on its reply or on its event stream.
/// </summary>
public static class PortalSession
{
    /// <summary>
    /// The longest single wait. A board that stays quiet this long is sent a ping, so it hears from
    /// us about once a second.
    /// </summary>
    private static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(1);

    /// <summary>Has the board scan, select the network and try its password.</summary>
    public static async Task PushAsync(IPortalSocket socket, string ssid, string password, CancellationToken cancellationToken = default)
    {
        // The words go in the portal's order: the scan, then the network chosen from it, then that
        // network's password. No reply is awaited here; the outcome comes to AwaitJoinAsync.
        await socket.SendAsync("scanNetFn", cancellationToken).ConfigureAwait(false);
        await socket.SendAsync("netSel:" + ssid, cancellationToken).ConfigureAwait(false);
        await socket.SendAsync("netPass:" + password, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The address the board joined with, or null when it reported a failure or said nothing in time.</summary>
    public static async Task<string?> AwaitJoinAsync(IPortalSocket socket, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // The deadline is fixed once, so time spent on pings and on unrelated messages counts
        // against the timeout. A zero or negative timeout never enters the loop and returns null.
        var deadline = DateTime.UtcNow + timeout;
        for (var left = timeout; left > TimeSpan.Zero; left = deadline - DateTime.UtcNow)
        {
            // Each wait is the lesser of PingEvery and what is left. For example, a 3.5 s timeout
            // waits 1, 1, 1 and then 0.5 s.
            var message = await socket.ReceiveAsync(left < PingEvery ? left : PingEvery, cancellationToken).ConfigureAwait(false);
            // Any other message, such as a reply to the scan, is passed over and the wait goes on.
            if (message is null)
                // Quiet for a while: a word keeps the portal's connection open.
                await socket.SendAsync("ping", cancellationToken).ConfigureAwait(false);
            else if (message.StartsWith("joined:", StringComparison.Ordinal))
                return message["joined:".Length..];
            else if (message.StartsWith("joinFailed", StringComparison.Ordinal))
                return null;
        }
        // The deadline passed with neither outcome, which is answered the same as a failure.
        return null;
    }

    /// <summary>Asks the board to restart onto the network it joined.</summary>
    public static Task RebootAsync(IPortalSocket socket, CancellationToken cancellationToken = default)
        => socket.SendAsync("reBoot", cancellationToken);
}
