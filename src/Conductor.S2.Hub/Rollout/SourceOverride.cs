namespace Conductor.S2.Hub;

/// <summary>
/// The address a board fetches its images from in place of the firmware origin: this console's
/// depot server, under the board's own <c>/b/{wireId}</c> route. The board appends
/// <c>/{folder}/{file}</c> as it does to the origin's root.
/// </summary>
public static class SourceOverride
{
    public static string Format(string hostIp, int port, uint wireId) =>
        FormattableString.Invariant($"http://{hostIp}:{port}/b/{wireId}");

    /// <summary>An absolute http address that can go into the trigger's JSON as it is.</summary>
    public static bool IsValid(string source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttp
        && !source.EndsWith('/')
        && !source.Any(c => c is '"' or '\\' || char.IsWhiteSpace(c) || char.IsControl(c));
}
