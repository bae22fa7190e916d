using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Conductor.S2.Depot;

/// <summary>
/// The update server boards fetch their images from: plain HTTP on every interface, serving
/// <c>HEAD</c> and <c>GET /b/{wireId}/{folder}/{file}</c> from the verified depot and counting
/// the bytes served to each board.
/// </summary>
public sealed class DepotHttpServer : IDisposable
{
    private readonly DepotStore _store;
    /// <summary>
    /// Each connection runs on its own task and adds to these counters, so the map must be
    /// concurrent. Keys are wire ids parsed from the request path.
    /// </summary>
    private readonly ConcurrentDictionary<uint, long> _served = new();
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _listener;

    public DepotHttpServer(DepotStore store) => _store = store;

    /// <summary>The port listened on, once started.</summary>
    public int Port { get; private set; }

    /// <summary>Starts listening; port 0 takes an ephemeral one.</summary>
    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();
        // Read back from the bound endpoint so that a start on port 0 reports the ephemeral port
        // the system actually chose.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The accept loop runs unawaited. It ends by itself once Dispose cancels the token or
        // stops the listener.
        _ = AcceptAsync(_listener);
    }

    /// <summary>Image bytes served so far to the board at <paramref name="wireId"/>.</summary>
    public long ServedBytes(uint wireId) => _served.TryGetValue(wireId, out var n) ? n : 0;

    private async Task AcceptAsync(TcpListener listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation, a stopped listener or a socket error ends the loop for good. No
            // further boards are accepted after that.
            try { client = await listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            // Not awaited, so a slow board never holds up the next accept.
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var connection = client;
        try
        {
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            var request = (await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false))?.Split(' ');
            // Header lines are read and dropped up to the blank line; only the request line is
            // used. A board that closes early yields null, which also ends this loop.
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false))) { }
            // A request line with fewer than two fields gets no response at all, only the close.
            if (request is not [var method, var target, ..])
                return;
            var parts = target.Split('/');
            // The target must split into exactly five parts, the first empty because of the
            // leading slash. NumberStyles.None takes digits only, so "/b/07/x/y" gives wire id 7,
            // while a sign, spaces or a value above uint.MaxValue answers 404.
            if (method is not ("GET" or "HEAD") || parts is not ["", "b", var wire, var folder, var file] || !uint.TryParse(wire, NumberStyles.None, CultureInfo.InvariantCulture, out var wireId))
            {
                await HeadAsync(stream, "404 Not Found", 0).ConfigureAwait(false);
                return;
            }

            string path;
            // A missing file answers 404 and an InvalidDataException from the store answers 500.
            // Both send an empty body.
            try { path = _store.OpenVerified(Uri.UnescapeDataString(folder), Uri.UnescapeDataString(file)); }
            catch (FileNotFoundException) { await HeadAsync(stream, "404 Not Found", 0).ConfigureAwait(false); return; }
            catch (InvalidDataException) { await HeadAsync(stream, "500 Internal Server Error", 0).ConfigureAwait(false); return; }

            await using var image = File.OpenRead(path);
            // HEAD gets the same headers, with the image's full Content-Length, but no body.
            await HeadAsync(stream, "200 OK", image.Length).ConfigureAwait(false);
            if (method == "HEAD")
                return;
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await image.ReadAsync(buffer, _stop.Token).ConfigureAwait(false)) > 0)
            {
                // Counted as it is handed to the socket, so the count is whole by the time the
                // board has the last byte.
                _served.AddOrUpdate(wireId, read, (_, n) => n + read);
                await stream.WriteAsync(buffer.AsMemory(0, read), _stop.Token).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // The board hung up or the server is stopping.
        }
    }

    /// <summary>
    /// Every response says Connection: close. The client is disposed when ServeAsync returns, so
    /// each connection carries exactly one request.
    /// </summary>
    private static Task HeadAsync(Stream stream, string status, long length) =>
        stream.WriteAsync(Encoding.ASCII.GetBytes(FormattableString.Invariant(
            $"HTTP/1.1 {status}\r\nContent-Type: application/octet-stream\r\nContent-Length: {length}\r\nConnection: close\r\n\r\n"))).AsTask();

    public void Dispose()
    {
        // Cancel first so the accept loop and any transfer in flight see the token. Stop then
        // closes the listening socket, and the source is disposed last.
        _stop.Cancel();
        _listener?.Stop();
        _stop.Dispose();
    }
}
