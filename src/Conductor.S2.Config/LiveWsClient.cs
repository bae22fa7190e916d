// LiveWsClient - a WebSocket that delivers one message at a time, async.
//
// Reads match by reply PREFIX, a reply that nobody is waiting for is latched
// for a reader that shows up a moment later, and a miss returns null rather
// than throwing.
//
// Writes are *throttled* per key, because a colour picker drags at event rate.

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Conductor.S2.Fleet;

namespace Conductor.S2.Config;

public sealed class LiveWsClient : IWsConfigSession
{
    /// <summary>
    /// Shortest gap between two immediate sends for the same throttle key. A deferred send waits
    /// this long plus 5 ms.
    /// </summary>
    static readonly TimeSpan ThrottleInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Guards _throttles, _waiters, _latched and every ThrottleState. No send is awaited while it
    /// is held.
    /// </summary>
    readonly Lock _gate = new();
    readonly Dictionary<string, ThrottleState> _throttles = new();
    readonly ClientWebSocket? _socket;
    readonly Task? _drain;
    readonly Func<string, ValueTask> _sender;
    /// <summary>
    /// Lets one socket send run at a time, including the fire-and-forget sends that throttling
    /// starts.
    /// </summary>
    readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>
    /// Pending RequestAsync calls in registration order. Deliver scans them from first to last.
    /// </summary>
    readonly List<Waiter> _waiters = new();
    /// <summary>
    /// Last delivered message that matched no waiter. Only one is kept, so a newer unmatched
    /// message replaces it.
    /// </summary>
    string? _latched;
    long _sent;
    readonly CancellationTokenSource _stop = new();

    // Test seam: when set, it replaces the WebSocket connect entirely.
    public static Func<string, LiveWsClient>? Bench { get; set; }
    /// <summary>
    /// Builds a client with no socket whose sends are handed to onSend together with the client, so
    /// a test can answer by calling Deliver. The lambda only runs when something is sent, and by
    /// then client has been assigned.
    /// </summary>
    public static LiveWsClient Loopback(Action<LiveWsClient, string> onSend)
    {
        ArgumentNullException.ThrowIfNull(onSend);
        LiveWsClient? client = null;
        client = new LiveWsClient(text => { onSend(client!, text); return ValueTask.CompletedTask; });
        return client;
    }

    // Both paths wrap it the same way, so every client counts what it sends.
    internal LiveWsClient(Func<string, ValueTask> sender) => _sender = Wrap(sender);

    /// <summary>
    /// Socket-backed client: sends queue on _sendLock, and a background drain task passes each
    /// complete text message to Deliver.
    /// </summary>
    LiveWsClient(ClientWebSocket socket)
    {
        _socket = socket;
        _sender = Wrap(async text =>
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            // One send at a time: the socket does not allow overlapping sends.
            await _sendLock.WaitAsync(_stop.Token).ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _stop.Token).ConfigureAwait(false); }
            finally { _sendLock.Release(); }
        });
        _drain = Task.Run(async () =>
        {
            // Fragments are gathered in message until EndOfMessage, so a reply longer than the
            // 2048-byte buffer is still delivered as one piece.
            var buffer = new byte[2048];
            var message = new StringBuilder();
            try
            {
                while (!_stop.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    var outcome = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _stop.Token).ConfigureAwait(false);
                    // A close frame ends the loop, and binary frames are skipped.
                    if (outcome.MessageType == WebSocketMessageType.Close) break;
                    if (outcome.MessageType != WebSocketMessageType.Text) continue;
                    message.Append(Encoding.UTF8.GetString(buffer, 0, outcome.Count));
                    if (!outcome.EndOfMessage) continue;
                    Deliver(message.ToString());
                    message.Clear();
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException) { }
        });
    }

    /// <summary>
    /// Read atomically because Wrap increments the count from any thread.
    /// </summary>
    public long Sent => Interlocked.Read(ref _sent);

    public static async Task<LiveWsClient> ConnectAsync(string ip, CancellationToken cancellationToken = default)
    {
        // When Bench returns a client, that client is returned and no socket is opened.
        if (Bench?.Invoke(ip) is { } fake) return fake;
        var socket = new ClientWebSocket();
        try { await socket.ConnectAsync(new Uri("ws://" + ip + "/ws"), cancellationToken).ConfigureAwait(false); }
        catch { socket.Dispose(); throw; }
        return new LiveWsClient(socket);
    }

    /// <summary>
    /// Skips throttling but is still counted in Sent.
    /// </summary>
    public ValueTask SendNowAsync(string command) => _sender(command);

    /// <summary>
    /// Waits for the first delivered message that starts with replyPrefix. A timeout returns null,
    /// while cancellation throws.
    /// </summary>
    public async Task<string?> RequestAsync(string command, string replyPrefix, TimeSpan timeout,
                                            CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // A matching latched message is always consumed here. Only a read (empty command)
            // returns it; a real command still sends and waits for a fresh reply.
            if (_latched is { } echo && echo.StartsWith(replyPrefix, StringComparison.Ordinal))
            {
                _latched = null;
                if (command.Length == 0) return echo;
            }
        }

        // The waiter is registered before sending, so a fast reply cannot arrive with nobody to
        // match it.
        var waiter = new Waiter(replyPrefix);
        lock (_gate) _waiters.Add(waiter);
        try
        {
            // An empty command is a READ: just register to catch what arrives.
            if (command.Length > 0) await _sender(command).ConfigureAwait(false);
            return await waiter.Reply.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException) { return null; }
        finally { lock (_gate) _waiters.Remove(waiter); }
    }

    /// <summary>
    /// Public so a loopback test can inject replies. For example, if waiters "fx" and "fxData"
    /// registered in that order, the message "fxData:…" completes the "fx" waiter.
    /// </summary>
    public void Deliver(string text)
    {
        Waiter? match = null;
        lock (_gate)
        {
            // A reply goes to the first waiter whose prefix it matches.
            var index = _waiters.FindIndex(waiter => text.StartsWith(waiter.Prefix, StringComparison.Ordinal));
            if (index >= 0)
            {
                match = _waiters[index];
                _waiters.RemoveAt(index);
            }
            // latched for any reader that shows up a moment later
            else _latched = text;
        }
        // The waiter is completed outside the lock. Its RunContinuationsAsynchronously option
        // keeps the requester's code from running inline here.
        match?.Reply.TrySetResult(text);
    }

    /// <summary>
    /// Per key, a command that comes after a quiet gap goes out at once. Commands inside the gap
    /// overwrite Pending, and only the newest is sent later. For example, calls at 0, 20 and 30 ms
    /// send the first at once and the 30 ms one at about 75 ms.
    /// </summary>
    public void SendThrottled(string key, string command)
    {
        lock (_gate)
        {
            if (!_throttles.TryGetValue(key, out var state))
                _throttles.Add(key, state = new ThrottleState());

            var now = Environment.TickCount64;
            if (now - state.LastSent >= ThrottleInterval.TotalMilliseconds)
            {
                state.LastSent = now;
                state.Pending = null;
                _ = _sender(command);
                return;
            }

            // Only a call that finds Pending empty starts a deferred task, so repeated calls
            // within one gap share it.
            var starter = state.Pending is null;
            state.Pending = command;
            if (starter) _ = Task.Run(() => DeferSendAsync(state));
        }
    }

    /// <summary>
    /// Sends whatever Pending holds after the delay, or nothing if FlushAsync took it first.
    /// LastSent is reset either way, which starts a new gap.
    /// </summary>
    async Task DeferSendAsync(ThrottleState state)
    {
        await Task.Delay(ThrottleInterval + TimeSpan.FromMilliseconds(5)).ConfigureAwait(false);

        string? toSend;
        lock (_gate)
        {
            toSend = state.Pending;
            state.Pending = null;
            state.LastSent = Environment.TickCount64;
        }
        if (toSend is not null)
            await _sender(toSend).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a key's pending command now instead of waiting for the deferred task. An unknown key
    /// or an empty Pending sends nothing.
    /// </summary>
    public async ValueTask FlushAsync(string key)
    {
        string? toSend;
        lock (_gate)
        {
            if (!_throttles.TryGetValue(key, out var state)) return;
            toSend = state.Pending;
            state.Pending = null;
            state.LastSent = Environment.TickCount64;
        }
        if (toSend is not null) await _sender(toSend).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels _stop first so the drain loop and any send waiting on _sendLock stop. It then closes
    /// the socket if it is still open and waits for the drain task before disposing the socket.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_socket is not null)
        {
            try
            {
                // Bounded, so a device that stopped answering cannot hang the close.
                if (_socket.State == WebSocketState.Open)
                {
                    using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", closeTimeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
            if (_drain is not null) await _drain.ConfigureAwait(false);
            _socket.Dispose();
        }
        _stop.Dispose();
    }

    /// <summary>
    /// A send is counted only after inner completes, so a send that throws is not counted.
    /// </summary>
    Func<string, ValueTask> Wrap(Func<string, ValueTask> inner) => async text =>
    {
        await inner(text).ConfigureAwait(false);
        Interlocked.Increment(ref _sent);
    };

    sealed class ThrottleState
    {
        public string? Pending;
        /// <summary>
        /// Starts far in the past so the first command for a key always goes out at once. Using
        /// half of MinValue keeps now - LastSent from overflowing.
        /// </summary>
        public long LastSent = long.MinValue / 2;
    }

    sealed class Waiter(string prefix)
    {
        public string Prefix { get; } = prefix;
        public TaskCompletionSource<string> Reply { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
