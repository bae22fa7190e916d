using System.Net.Http.Headers;
using System.Text;

namespace Conductor.S2.Depot;

/// <summary>The outcome of one request to the licensing backend.</summary>
/// <param name="Status">The HTTP status code, or <c>0</c> when no response arrived at all.</param>
/// <param name="Body">The response body, or empty.</param>
public readonly record struct LicensingResponse(int Status, string Body)
{
	/// <summary>Whether the backend accepted the request (any <c>2xx</c>).</summary>
	public bool Ok => Status is >= 200 and < 300;

	/// <summary>Whether the request could not be sent at all - a network-level failure.</summary>
	public bool Unreachable => Status == 0;

	/// <summary>"No connection" - the shape a transport reports when nothing got through.</summary>
	public static LicensingResponse Offline { get; } = new(0, string.Empty);
}

/// <summary>
/// Sends POST requests to the licensing backend. The one seam the rest of
/// <see cref="LicensingClient"/> stands on, so registration, key refresh and telemetry never
/// touch the network in a test.
/// </summary>
public interface ILicensingTransport
{
	/// <summary>POSTs a JSON body to <paramref name="path"/> and reports what came back.</summary>
	/// <remarks>A transport must not throw for a network failure - it reports
	/// <see cref="LicensingResponse.Unreachable"/> instead, so a flaky connection degrades to a
	/// message rather than a crash.</remarks>
	Task<LicensingResponse> PostJsonAsync(string path, string json, CancellationToken ct);
}

/// <summary>
/// <see cref="HttpClient"/>-backed licensing transport. All URL construction lives inside
/// this type, without disturbing <see cref="LicensingClient"/>.
/// </summary>
public sealed class HttpLicensingTransport : ILicensingTransport, IDisposable
{
	/// <summary>The licensing REST namespace on the product site.</summary>
	public const string DefaultBaseUrl = "https://licensing.example/wp-json/mp/v1/license";

	/// <summary>
	/// Trailing slashes are trimmed here and leading slashes in UrlFor, so "key" and "/key" both
	/// become base + "/key".
	/// </summary>
	private readonly string _baseUrl;
	/// <summary>
	/// When the 20-second timeout expires, HttpClient throws TaskCanceledException, which
	/// PostJsonAsync reports as Offline.
	/// </summary>
	private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(20) };

	/// <summary>The final URL for an endpoint path under the licensing namespace.</summary>
	/// <remarks>Public so the path contract can be asserted in a test without opening a connection - and because every URL the app ever contacts is built here.</remarks>
	public string UrlFor(string path) => _baseUrl + "/" + path.TrimStart('/');

	/// <summary>The service at <see cref="DefaultBaseUrl"/>, unless the setting CONDUCTOR_LICENSING_URL names another base URL.</summary>
	public HttpLicensingTransport()
		: this(Environment.GetEnvironmentVariable("CONDUCTOR_LICENSING_URL") is { Length: > 0 } url ? url : DefaultBaseUrl)
	{
	}

	/// <param name="baseUrl">The licensing namespace URL.</param>
	public HttpLicensingTransport(string baseUrl) =>
		_baseUrl = baseUrl.TrimEnd('/');

	/// <inheritdoc />
	public async Task<LicensingResponse> PostJsonAsync(string path, string json, CancellationToken ct)
	{
		using var content = new StringContent(json, Encoding.UTF8);
		// Replaces the content type StringContent set by default with a bare application/json,
		// without a charset parameter. The body is still encoded as UTF-8.
		content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

		HttpResponseMessage response;
		try
		{
			// Network failures, timeouts and caller cancellation all become Offline. Any other
			// exception propagates.
			response = await _client.PostAsync(UrlFor(path), content, ct)
				.ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			return LicensingResponse.Offline;
		}

		using (response)
		{
			string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
			// Every status, 4xx and 5xx included, is returned with its body; no success check is
			// made here. A real response never yields Status 0.
			return new LicensingResponse((int)response.StatusCode, body);
		}
	}

	/// <summary>Releases the underlying <see cref="HttpClient"/>.</summary>
	public void Dispose() => _client.Dispose();
}
