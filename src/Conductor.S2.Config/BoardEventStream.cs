using System.Net.Http;

namespace Conductor.S2.Config;

/// <summary>
/// A controller's <c>GET /events</c> — Server-Sent Events — decoded into
/// <see cref="BoardEvent"/>s.
///
/// <para>
/// The configurator keeps this connection open while an existing controller is
/// open ( <see cref="ConfiguratorEditorService.ConnectAsync"/> ). Every other
/// consumer of the contract re-reads the document after the write it just made; the
/// configurator cannot, because the controller <i>loads</i> the document rather than
/// rewriting it — an SD card swap, the two-object update, or someone saving over
/// Wi-Fi. This stream is what notices, and what reports whether a save took.
/// </para>
///
/// <para>
/// Server-Sent Events are simple on the wire: blank-line-separated events of
/// <c>event:</c> and <c>data:</c> lines. The Arduino library's <c>controller()</c>
/// speaks the same framing as the demo (27) — the event type, then its payload as one
/// object, exactly what the matching <c>WS</c> push carries. So the framing is parsed
/// here, in plain C#, where it is testable; the transport is one line underneath.
/// </para>
/// </summary>
public static class BoardEventStream
{
    /// <summary>
    /// The HTTP transport — <c>(ip, onEvent, cancellationToken)</c> — the host registers
    /// so this runs on the shell's own HTTP client (the same one every controller call
    /// uses); unset, the stream opens its own.
    /// </summary>
    public static Func<string, Action<BoardEvent>, CancellationToken, Task>? Bench { get; set; }

    /// <summary>
    /// Decodes a stream of lines — an Server-Sent Events body — into the events it
    /// carries. Separate from the stream so the framing is testable without a device
    /// or a network.
    /// </summary>
    public static IEnumerable<BoardEvent> Parse(IEnumerable<string> lines)
    {
        string? type = null;
        string? data = null;

        // Only a blank line emits an event, so an event still open when the lines run out is never
        // yielded.
        foreach (string line in lines)
        {
            if (line.Length == 0)                          // the blank line ends an event
            {
                // An event is emitted only if it had both an event line and a data line. The state
                // is reset either way, so a partial event never leaks into the next one.
                if (type is not null && data is not null)
                    yield return new BoardEvent(type, data);
                (type, data) = (null, null);
                continue;
            }

            if (line.StartsWith("event:", StringComparison.Ordinal))
                type = line["event:".Length..].Trim();
            else if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                // TrimStart removes all leading whitespace after the colon, not just one space.
                string part = line["data:".Length..].TrimStart();
                // Several data lines in one event are joined with a newline, so "data: a" then
                // "data: b" gives "a\nb".
                data = data is null ? part : data + "\n" + part;
            }

            // `:` comment lines and unknown fields are skipped: the firmware sends
            // none, and nothing this configurator reads depends on them.
        }
    }

    /// <summary>
    /// Connects to the controller's events. Completes when the controller closes the
    /// stream or the token is cancelled; both are normal. A host with no characterized
    /// stream transport cancels it the same way, which leaves any open editor showing
    /// its document with no freshness indicator — the fallback the service documents.
    /// </summary>
    public static async Task StreamAsync(string ip, Action<BoardEvent> onEvent, CancellationToken cancellationToken)
    {
        if (Bench is { } bench)
        {
            // The registered transport replaces everything below, and when it completes the stream
            // is over.
            await bench(ip, onEvent, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The default HttpClient timeout of 100 seconds would end a long-lived event stream, so
        // the timeout is removed and only the token ends the request.
        using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://{ip}/events");
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/event-stream"));

        try
        {
            using HttpResponseMessage response = await http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode) return;
            string? type = response.Content.Headers.ContentType?.MediaType;
            // A missing content type is accepted. A different one ends the watch quietly, as does
            // a failed status above.
            if (type is not null && !type.Equals("text/event-stream", StringComparison.OrdinalIgnoreCase)) return;

            using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var reader = new StreamReader(stream);

            string? eventType = null;
            string? data = null;
            // The token is also passed to ReadLineAsync, so cancellation does not wait for the
            // next line.
            while (!cancellationToken.IsCancellationRequested)
            {
                string? line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (line is null) break;                   // the controller closed the stream

                if (line.Length == 0)
                {
                    // This applies the same emit and reset rule as Parse.
                    if (eventType is not null && data is not null)
                        onEvent(new BoardEvent(eventType, data));
                    (eventType, data) = (null, null);
                    continue;
                }

                if (line.StartsWith("event:", StringComparison.Ordinal))
                    eventType = line["event:".Length..].Trim();
                else if (line.StartsWith("data:", StringComparison.Ordinal))
                {
                    string part = line["data:".Length..].TrimStart();
                    data = data is null ? part : data + "\n" + part;
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        {
            // The controller stopped pushing — a restart, a dropped link, or our own
            // cancellation. Every one is the normal end of a watch; the configurator's
            // freshness indication says so, rather than throwing.
        }
    }
}
