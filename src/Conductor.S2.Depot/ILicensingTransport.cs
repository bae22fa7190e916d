namespace Conductor.S2.Depot;

/// <summary>
/// The seam between the licensing feature and its transport.
/// </summary>
public interface ILicensingTransport {
    /// <summary>POSTs a JSON document and returns the parsed response.</summary>
    Task<LicensingResponse> PostJsonAsync(string path, string json, CancellationToken ct);
}
