using System.IO;
using System.Net.Http.Headers;

namespace Conductor.S2.Hub;

/// <summary>
/// Stream-reads one board's GET /events until EOF or cancellation. Each
/// event carries an event: and a data: line and ends with a blank line.
/// Read errors inside the stream are swallowed — the caller's timeout
/// decides the outcome.
/// </summary>
public static class SseBoardEvents
{
    /// <summary>
    /// Streams until cancellation or EOF — callers compose this with their
    /// own waiter for the per-board timeout.
    /// </summary>
    public static async Task StreamAsync(
        string ip, Action<OtaEvent> onEvent, CancellationToken ct)
    {
        // Every caught failure makes the method return normally, so callers cannot tell it apart
        // from EOF.
        try
        {
            using HttpClient client = new HttpClient();
            // The default client timeout would cut off a long-lived stream, so only the token ends
            // it.
            client.Timeout = Timeout.InfiniteTimeSpan;
            using HttpRequestMessage request = new HttpRequestMessage(
                HttpMethod.Get, new Uri("http://" + ip + "/events"));
            request.Headers.Accept.Add(
                new MediaTypeWithQualityHeaderValue("text/event-stream"));

            using HttpResponseMessage response = await client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            // An error status ends the stream silently and leaves the result to the caller's
            // timeout.
            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            string? mediaType = response.Content.Headers.ContentType?.MediaType;
            // A response with no content type is still read; only an explicit different media type
            // stops it.
            if (mediaType != null
                && !mediaType.Equals(
                    "text/event-stream", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            using Stream stream = await response.Content
                .ReadAsStreamAsync(ct).ConfigureAwait(false);
            using StreamReader reader = new StreamReader(stream);

            // Event name and data build up across lines until a blank line dispatches them. A
            // block still open at EOF is dropped.
            string? name = null;
            string? data = null;
            while (!ct.IsCancellationRequested)
            {
                string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line == null)
                {
                    return; // EOF
                }

                if (line.Length == 0)
                {
                    // A block missing either its event or its data line is discarded, but the
                    // state resets in both cases.
                    if (name != null && data != null)
                    {
                        onEvent(new OtaEvent(name, data));
                    }
                    name = null;
                    data = null;
                    continue;
                }

                if (line.StartsWith("event:", StringComparison.Ordinal))
                {
                    // A later event: line in the same block overwrites an earlier one.
                    name = line["event:".Length..].Trim();
                }
                else if (line.StartsWith("data:", StringComparison.Ordinal))
                {
                    // Only leading whitespace is trimmed. "data: a" then "data: b" yields "a\nb".
                    string d = line["data:".Length..].TrimStart();
                    // Successive data: lines join with a newline.
                    data = data == null ? d : data + "\n" + d;
                }
                // Other lines are ignored.
            }
        }
        catch (HttpRequestException)
        {
            // connection refused / ip unknown mid-stream: caller times out
        }
        catch (TaskCanceledException)
        {
            // cancelled: caller times out
        }
        catch (OperationCanceledException)
        {
            // cancelled: caller times out
        }
        catch (IOException)
        {
            // stream torn down mid-read: caller times out
        }
    }
}
