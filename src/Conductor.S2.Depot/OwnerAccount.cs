namespace Conductor.S2.Depot;

/// <summary>Outcome of registering a board.</summary>
public sealed record RegisterResult(bool Ok, bool Unreachable, string Message);

/// <summary>
/// Outcome of refreshing owner keys: the <see cref="Outcome"/>, a message, and the verified key
/// where there is one.
/// </summary>
public sealed record KeyRefresh(KeyRefreshOutcome Outcome, string Message, Conductor.Entitlement.VerifiedOwnerKey? Key);

/// <summary>
/// Outcome of offering an update to the fleet bus, with the count of frames sent.
/// </summary>
public sealed record ReportResult(bool Ok, int Sent, string Message);
