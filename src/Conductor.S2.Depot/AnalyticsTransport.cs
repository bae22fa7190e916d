using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Conductor.S2.Depot;

/// <summary>The outcome of one request to the analytics service.</summary>
/// <param name="Status">The HTTP status code; <c>0</c> when no response arrived, <c>-1</c> when no
/// board has said where the service is.</param>
/// <param name="Body">The response body, or empty.</param>
public readonly record struct AnalyticsResponse(int Status, string Body)
{
    /// <summary>Whether the service accepted the request (any <c>2xx</c>).</summary>
    public bool Ok => Status is >= 200 and < 300;

    /// <summary>Whether the request could not be sent at all.</summary>
    public bool Unreachable => Status == 0;

    /// <summary>The service says this PC may no longer report (<c>{"revoked":true}</c>).</summary>
    public bool Revoked { get; init; }

    /// <summary>The service refused the signature of this PC's credential, which must be enrolled afresh.</summary>
    public bool CredentialRejected { get; init; }
}

/// <summary>
/// <see cref="HttpClient"/>-backed analytics transport, the twin of <see cref="HttpLicensingTransport"/>:
/// POSTs to the cloud a board named (its <c>/api/cloud/config</c>) with the portal key, and signs each
/// request with this PC's credential when it holds a usable one. Never throws for a network failure.
/// </summary>
public sealed class HttpAnalyticsTransport : IAnalyticsTransport, IDisposable
{
    private readonly Func<CloudAccess?> _access;
    private readonly Func<ConsoleCredential?> _credential;
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// One client serves every request. Its 20-second timeout surfaces as TaskCanceledException and
    /// becomes status 0.
    /// </summary>
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(20) };

    public HttpAnalyticsTransport(Func<CloudAccess?> access, Func<ConsoleCredential?> credential, Func<DateTime> clock)
    {
        _access = access;
        _credential = credential;
        _clock = clock;
    }

    /// <inheritdoc />
    public async Task<AnalyticsResponse> PostJsonAsync(string path, string json, CancellationToken ct)
    {
        // With no known service, nothing is sent, and -1 keeps this case apart from an unreachable
        // service (0).
        if (_access() is not { } access) return new AnalyticsResponse(-1, string.Empty);

        // Trimming both sides joins the base and the path with exactly one slash, whichever side
        // carries it.
        using var request = new HttpRequestMessage(HttpMethod.Post, access.BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/'));
        request.Content = new StringContent(json, Encoding.UTF8);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Add("X-Portal-Key", access.Key);
        var credential = _credential();
        if (credential is { Usable: true })
        {
            // The signed text is timestamp, path and body joined by newlines. The path is used as
            // passed, untrimmed, so the service must hash the same text. The signature is sent as
            // lowercase hex.
            var timestamp = ConsoleReport.Iso(_clock());
            var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(credential.Secret),
                Encoding.UTF8.GetBytes(timestamp + "\n" + path + "\n" + json));
            request.Headers.Add("X-Console-Credential", credential.CredentialId);
            request.Headers.Add("X-Console-Timestamp", timestamp);
            request.Headers.Add("X-Console-Signature", Convert.ToHexStringLower(signature));
        }

        HttpResponseMessage response;
        try
        {
            response = await _client.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Cancellation by the caller's token also lands here, so it returns status 0 instead
            // of throwing.
            return new AnalyticsResponse(0, string.Empty);
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return new AnalyticsResponse(status, body)
            {
                Revoked = status is 401 or 403 && SaysRevoked(body),
                CredentialRejected = status == 401 && credential is { Usable: true },
            };
        }
    }

    private static bool SaysRevoked(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("revoked", out var revoked) &&
                   revoked.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Releases the underlying <see cref="HttpClient"/>.</summary>
    public void Dispose() => _client.Dispose();
}
