using System.Globalization;
using Conductor.S2.Fleet;

namespace Conductor.S2.Hub;

/// <summary>
/// Fires one board's fleet trigger via the board client transport
/// (IBoardApi): 2xx = accepted, 409 = busy, any other status = refused,
/// transport failure = unreachable.
/// </summary>
public sealed class HubTrigger
{
    private readonly IBoardApi _api;

    public HubTrigger(IBoardApi api)
    {
        _api = api;
    }

    /// <summary>
    /// POSTs the trigger body to the board after validating the source.
    /// </summary>
    public async Task<TriggerOutcome> TriggerAsync(
        HubTarget target,
        int version,
        string firmware,
        string spiffs,
        string source,
        CancellationToken ct)
    {
        // An invalid source returns before any request reaches the board.
        if (!SourceOverride.IsValid(source))
        {
            return TriggerOutcome.InvalidSource;
        }

        // Invariant culture keeps the JSON number's text independent of the host locale.
        string body = "{\"version\":"
            + version.ToString(CultureInfo.InvariantCulture)
            + ",\"firmware\":\"" + firmware + "\""
            + ",\"spiffs\":\"" + spiffs + "\""
            + ",\"source\":\"" + source + "\"}";

        BoardPostResult r = await _api
            .PostDetailedAsync(target.Ip, "/api/update/version", body, ct)
            .ConfigureAwait(false);

        // Unreachable means no response arrived; any response, even an error status, goes to the
        // status mapping.
        if (!r.Transported)
        {
            return TriggerOutcome.Unreachable;
        }

        // For example, 200 or 204 is Accepted, 409 is Busy, and 400 or 500 is Refused.
        return r.StatusCode switch
        {
            >= 200 and < 300 => TriggerOutcome.Accepted,
            409 => TriggerOutcome.Busy,
            _ => TriggerOutcome.Refused,
        };
    }
}
