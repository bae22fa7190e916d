using System.Globalization;

namespace Conductor.Updates;

/// <summary>
/// One published release notice in the operator-facing feed: presentation only, never
/// updater authority.
/// </summary>
public readonly record struct Release(string Version, string Date, string Summary)
{
    /// <summary>
    /// Formats the date-only feed value for the shell. Invalid or non-ISO metadata is shown
    /// verbatim rather than turning a stale notes feed into a parse exception or a lie.
    /// </summary>
    public string When => DateTime.TryParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
        DateTimeStyles.None, out DateTime d)
            ? d.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
            : Date;
}
