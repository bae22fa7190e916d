namespace Conductor.S2.Depot;

/// <summary>
/// The seam between the analytics feature and its network path.
/// </summary>
public interface IAnalyticsTransport {
    /// <summary>POSTs a JSON document and returns the parsed response.</summary>
    Task<AnalyticsResponse> PostJsonAsync(string path, string json, CancellationToken ct);
}
