namespace Conductor.S2.Depot;

/// <summary>This console's details as reports, enrolment and backups carry them.</summary>
/// <param name="InstallId">This installation's id.</param>
/// <param name="Fingerprint">This PC's fingerprint.</param>
/// <param name="AppVersion">The running application's version.</param>
/// <param name="ConsoleName">The console's unique name.</param>
/// <param name="CustomerEmail">The registered customer's e-mail, if registered.</param>
/// <param name="CustomerName">The registered customer's name, if registered.</param>
public sealed record ReportingConsole(
    string InstallId,
    string Fingerprint,
    string AppVersion,
    string ConsoleName,
    string? CustomerEmail,
    string? CustomerName);
