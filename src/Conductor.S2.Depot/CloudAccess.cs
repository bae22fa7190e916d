namespace Conductor.S2.Depot;

/// <summary>
/// Where and with what to reach the cloud licence register.
/// </summary>
/// <param name="BaseUrl">The platform API's base address.</param>
/// <param name="Key">The customer's portal key.</param>
public sealed record CloudAccess(string BaseUrl, string Key);
