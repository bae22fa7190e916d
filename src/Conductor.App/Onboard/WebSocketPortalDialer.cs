using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Conductor.S2.Hub;

namespace Conductor.App;

/// <summary>
/// The real portal dialer: a WebSocket to the board's setup portal at <c>ws://host/ws</c>, with the
/// board's event stream (<c>GET /events</c>) read alongside it, both heard as one stream of messages.
/// </summary>
public sealed class WebSocketPortalDialer : IPortalDialer
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    public async Task<IPortalSocket?> DialAsync(string host, CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source ends the connect on whichever comes first, the caller's token or the
        // five-second limit.
        connect.CancelAfter(ConnectTimeout);
        try
        {
            await socket.ConnectAsync(new Uri($"ws://{host}/ws"), connect.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is WebSocketException or HttpRequestException
                                      || (error is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            socket.Dispose();
            return null;
        }
        return new Connection(socket, host);
    }

    /// <summary>One open portal connection.</summary>
    private sealed class Connection : IPortalSocket
    {
        /// <summary>How long the board gets to answer our close before the connection is dropped.</summary>
        private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(2);

        private readonly ClientWebSocket _socket;
        /// <summary>
        /// Unbounded, so TryWrite from either reader succeeds without waiting, and messages queue
        /// until ReceiveAsync takes them.
        /// </summary>
        private readonly Channel<string> _incoming = Channel.CreateUnbounded<string>();
        /// <summary>
        /// Cancelled only in DisposeAsync, and shared by both readers so one cancel stops them
        /// together.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _replies;
        private readonly Task _events;

        public Connection(ClientWebSocket socket, string host)
        {
            _socket = socket;
            _replies = ReadRepliesAsync();
            _events = SseBoardEvents.StreamAsync(host, e => _incoming.Writer.TryWrite($"{e.Name}:{e.Payload}"), _stop.Token);
        }

        public Task SendAsync(string message, CancellationToken cancellationToken)
            => _socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, cancellationToken);

        public async Task<string?> ReceiveAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Only this wait's source carries the timeout, which keeps it apart from the caller's
            // token in the filter below.
            wait.CancelAfter(timeout);
            try
            {
                return await _incoming.Reader.ReadAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return null;
            }
        }

        private async Task ReadRepliesAsync()
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    // Fragments of one WebSocket message accumulate in the stream until
                    // EndOfMessage, then go out as one string.
                    var got = await _socket.ReceiveAsync(buffer, _stop.Token).ConfigureAwait(false);
                    // A close frame from the board ends the loop, which lets DisposeAsync stop
                    // waiting early.
                    if (got.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, got.Count);
                    if (!got.EndOfMessage) continue;
                    // GetBuffer may be longer than the data, so only the first Length bytes are
                    // decoded.
                    _incoming.Writer.TryWrite(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    // Resets the stream so the next message starts empty, reusing its storage.
                    message.SetLength(0);
                }
            }
            catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
        }

        /// <summary>Closes politely, so the board has taken every word sent before the connection goes.</summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                if (_socket.State == WebSocketState.Open)
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                // Waits for the board's close, seen as the reply loop ending, or CloseWait,
                // whichever comes first.
                await Task.WhenAny(_replies, Task.Delay(CloseWait)).ConfigureAwait(false);
            }
            catch (WebSocketException) { }
            // Cancelling stops any reader still running, so the following WhenAll can complete.
            await _stop.CancelAsync().ConfigureAwait(false);
            await Task.WhenAll(_replies, _events).ConfigureAwait(false);
            _socket.Dispose();
            _stop.Dispose();
        }
    }
}
