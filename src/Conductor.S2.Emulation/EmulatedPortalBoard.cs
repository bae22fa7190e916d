/*
 * Emulates a board's setup portal on a loopback socket, answering raw HTTP by hand. Each accepted
 * connection has its request head read, then is routed by path: `/ws` gets a WebSocket handshake
 * and a loop that records each word and replies through `Answer`, `/events` is held open as an
 * event stream, and any other path gets a 404. A `netSel:` word stores the chosen network, which
 * the following `netPass:` checks, so the two must arrive in that order. `Publish` keeps the last
 * event so event clients that connect later are sent it on arrival.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Conductor.S2.Emulation;

/// <summary>
/// A new board's setup portal on a real local socket: the WebSocket at <c>/ws</c> that takes the portal's
/// words (<c>scanNetFn</c>, <c>netSel:</c>, <c>netPass:</c>, <c>ping</c>, <c>reBoot</c>) and the event stream at
/// <c>/events</c>. It joins only a network it can see, with the right password, and tells the outcome
/// (<c>joined:&lt;address&gt;</c> or <c>joinFailed:&lt;ssid&gt;</c>) where its <see cref="PortalReportStyle"/> says.
/// </summary>
public sealed class EmulatedPortalBoard : IAsyncDisposable
{
    private readonly string[] _visible;
    private readonly string _password;
    private readonly string _joinIp;
    private readonly PortalReportStyle _style;
    /// <summary>
    /// Port 0 gives an ephemeral port; the constructor starts the listener so that `Host` can
    /// report the assigned port immediately.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<string> _received = new();
    private readonly List<Stream> _eventClients = [];
    private readonly Task _serving;
    private string? _selected;
    private string? _lastEvent;
    private volatile bool _rebooted;

    public EmulatedPortalBoard(string[] visibleNetworks, string password, string joinIp, PortalReportStyle style)
    {
        _visible = visibleNetworks;
        _password = password;
        _joinIp = joinIp;
        _style = style;
        _listener.Start();
        Host = "127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Accepting begins in the constructor; `DisposeAsync` awaits this task.
        _serving = ServeAsync();
    }

    /// <summary>Where the portal answers, as host:port.</summary>
    public string Host { get; }

    /// <summary>Every word the portal was sent, in order.</summary>
    public IEnumerable<string> Received => _received;

    /// <summary>Whether the board was told to restart.</summary>
    public bool Rebooted => _rebooted;

    private async Task ServeAsync()
    {
        var clients = new List<Task>();
        try
        {
            // The loop ends only when `_stop` cancels the pending accept; after that, every client
            // task is awaited so disposal waits for open connections to finish.
            while (true)
                clients.Add(ServeClientAsync(await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false)));
        }
        catch (OperationCanceledException) { }
        await Task.WhenAll(clients).ConfigureAwait(false);
    }

    private async Task ServeClientAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            // The request head, read a byte at a time so nothing after it is taken.
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                // A read of zero bytes means the peer closed before sending a complete head.
                if (await stream.ReadAsync(one, _stop.Token).ConfigureAwait(false) == 0) return;
                head.Append((char)one[0]);
            }
            var lines = head.ToString().Split("\r\n");
            // The path is the request line's second token, so "GET /ws HTTP/1.1" gives "/ws".
            var path = lines[0].Split(' ')[1];
            if (path == "/ws")
            {
                // The slice `[18..]` skips "Sec-WebSocket-Key:", which is 18 characters long.
                var key = lines.First(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
                // This is the WebSocket accept value: the Base64 of SHA-1 over the key followed by
                // the protocol's fixed GUID.
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await WriteAsync(stream, $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n").ConfigureAwait(false);
                // `IsServer` makes the socket expect masked frames from the client and send its
                // own frames unmasked.
                using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
                await TalkAsync(socket).ConfigureAwait(false);
            }
            else if (path == "/events")
            {
                await WriteAsync(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n").ConfigureAwait(false);
                // Holding the same lock as `Publish` makes the replay and the registration one
                // step, so a new client neither misses an event nor receives it twice.
                lock (_eventClients)
                {
                    // A client that comes late still hears where the board stands.
                    if (_lastEvent is not null) stream.Write(Encoding.UTF8.GetBytes(_lastEvent));
                    _eventClients.Add(stream);
                }
                // The connection stays open until the portal stops; events reach it through
                // `Publish`, called from the WebSocket handlers.
                await Task.Delay(Timeout.Infinite, _stop.Token).ConfigureAwait(false);
            }
            else
            {
                await WriteAsync(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n").ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is IOException or WebSocketException or OperationCanceledException) { }
    }

    private async Task TalkAsync(WebSocket socket)
    {
        var buffer = new byte[4096];
        while (true)
        {
            // Each receive is taken as one whole word: the first `got.Count` bytes of the buffer
            // decoded as UTF-8.
            var got = await socket.ReceiveAsync(buffer, _stop.Token).ConfigureAwait(false);
            if (got.MessageType == WebSocketMessageType.Close)
            {
                // Answering the client's close with a close of our own completes the closing
                // handshake before this handler ends.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, _stop.Token).ConfigureAwait(false);
                return;
            }
            var word = Encoding.UTF8.GetString(buffer, 0, got.Count);
            // Every word is recorded before it is answered, including unknown ones.
            _received.Enqueue(word);
            var reply = Answer(word);
            if (reply is not null)
                await socket.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, _stop.Token).ConfigureAwait(false);
        }
    }

    /// <summary>What the portal does with one word, and its reply on the WebSocket, if any.</summary>
    private string? Answer(string word)
    {
        // For visible networks ["A","B"], the reply is netList:["A","B"].
        if (word == "scanNetFn") return "netList:" + JsonSerializer.Serialize(_visible);
        if (word == "ping") return "pong";
        // `reBoot` and `netSel:` send no reply and fall through to return null.
        if (word == "reBoot") _rebooted = true;
        else if (word.StartsWith("netSel:", StringComparison.Ordinal)) _selected = word["netSel:".Length..];
        else if (word.StartsWith("netPass:", StringComparison.Ordinal))
        {
            // For example, with visible networks ["A"] and password "pw": `netSel:A` then
            // `netPass:pw` gives joined:<joinIp>; `netSel:B` gives joinFailed:B; and with no
            // `netSel:` at all, the result is joinFailed: with empty data.
            var joined = _selected is not null && _visible.Contains(_selected) && word["netPass:".Length..] == _password;
            var (name, data) = joined ? ("joined", _joinIp) : ("joinFailed", _selected ?? "");
            // `WebSocketOnly` skips the event and `EventsOnly` skips the WebSocket reply; any
            // other style does both.
            if (_style != PortalReportStyle.WebSocketOnly) Publish(name, data);
            return _style != PortalReportStyle.EventsOnly ? $"{name}:{data}" : null;
        }
        return null;
    }

    private void Publish(string name, string data)
    {
        lock (_eventClients)
        {
            // This follows the event-stream format: an event line and a data line, ended by a
            // blank line. It is kept so late clients can be sent it.
            _lastEvent = $"event: {name}\ndata: {data}\n\n";
            foreach (var client in _eventClients)
            {
                try { client.Write(Encoding.UTF8.GetBytes(_lastEvent)); }
                catch (IOException) { /* that listener has gone */ }
            }
        }
    }

    private static Task WriteAsync(Stream stream, string text)
        => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the pending accept and every client's wait; awaiting `_serving`
        // then also waits for all client tasks before the listener is stopped.
        await _stop.CancelAsync().ConfigureAwait(false);
        await _serving.ConfigureAwait(false);
        _listener.Stop();
        _stop.Dispose();
    }
}
