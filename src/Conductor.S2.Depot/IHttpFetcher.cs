namespace Conductor.S2.Depot;

/// <summary>
/// The one seam between the depot update feature and the network, so the feature can be
/// exercised with no server.
/// </summary>
public interface IHttpFetcher {
    /// <summary>
    /// GETs a URL and returns its body. Failure is reported by throwing.
    /// </summary>
    Task<byte[]> FetchAsync(string url, CancellationToken ct);
}
