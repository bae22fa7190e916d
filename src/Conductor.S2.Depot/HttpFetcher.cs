using System.Net;

namespace Conductor.S2.Depot;

/// <summary>
/// Fetches objects from the origin over HTTP. An object the origin reports as forbidden
/// or not found comes back as null.
/// </summary>
public sealed class HttpFetcher : IHttpFetcher, IDisposable
{
    private readonly HttpClient _client;

    public HttpFetcher(TimeSpan? timeout = null)
    {
        // The timeout covers the whole request. GetAsync buffers the body by default, so a slow
        // download can also time out.
        _client = new HttpClient
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(60),
        };
    }

    public async Task<byte[]?> FetchAsync(string url, CancellationToken ct)
    {
        using var response = await _client.GetAsync(url, ct).ConfigureAwait(false);
        // Only 403 and 404 become null. Any other failure status throws from
        // EnsureSuccessStatusCode.
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public void Dispose() => _client.Dispose();
}
