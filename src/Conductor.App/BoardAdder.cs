using System.Text.Json;
using Conductor.S2.Fleet;

namespace Conductor.App;

/// <summary>
/// Brings a board into the fleet by the address the user typed, for when discovery does not find it. The board
/// is asked for its status, which names it and gives the address it is reached at. It is then asked for the
/// boards it knows about, which join the fleet as well.
/// </summary>
public static class BoardAdder
{
    public static async Task<AddBoardResult> AddAsync(
        FleetModel fleet,
        IBoardApi api,
        string typedAddress,
        TimeSpan at,
        CancellationToken cancellationToken = default)
    {
        // Both arguments are used without further checks below, so a null is refused before
        // anything is sent to the board.
        ArgumentNullException.ThrowIfNull(fleet);
        ArgumentNullException.ThrowIfNull(api);

        // A pasted address keeps its scheme and its trailing slash; both come off before the board's route is joined.
        string address = (typedAddress ?? "").Trim().TrimEnd('/');
        address = address.Replace("http://", "", StringComparison.OrdinalIgnoreCase)
                         .Replace("https://", "", StringComparison.OrdinalIgnoreCase);
        // A null or blank entry arrives here as empty. A space inside the text means it is not a
        // single address.
        if (address.Length == 0 || address.Contains(' '))
        {
            return new AddBoardResult(false, "Type the board's address first - like 192.168.0.81 or "
                + "serv8-a1c604.local.");
        }

        // Status first: the board says who it is, whatever address it was reached at.
        string? status = await api.GetAsync(address, "/api/status", cancellationToken).ConfigureAwait(false);
        if (status is null)
        {
            return new AddBoardResult(false, $"Nothing answered at {address}. Check the address, and that this PC is "
                + "on the same network as the board.");
        }

        string? hostname;
        string? replied;
        try
        {
            using JsonDocument document = JsonDocument.Parse(status);
            // GetString throws InvalidOperationException when the property holds something other
            // than a string, e.g. "hostname": 5. That case is caught below together with malformed
            // JSON.
            hostname = document.RootElement.TryGetProperty("hostname", out JsonElement h) ? h.GetString() : null;
            replied = document.RootElement.TryGetProperty("ip", out JsonElement ip) ? ip.GetString() : null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return new AddBoardResult(false, $"Something answered at {address}, but it does not talk like a RenlaVex board.");
        }

        if (string.IsNullOrWhiteSpace(hostname))
        {
            return new AddBoardResult(false, $"The board at {address} answered but did not name itself - its "
                + "software may be very old.");
        }

        // The answer's "ip" is the board's own address; when it gives none, the one the user typed just worked, so keep that.
        string reachedAt = !string.IsNullOrWhiteSpace(replied) && replied != "0.0.0.0" ? replied! : address;
        // The key returned here is what ApplyStatus and the lookup at the end use to find this
        // board again.
        uint key = fleet.ApplyManualSighting(hostname!, reachedAt, at);

        try
        {
            // The status is applied after the sighting because it needs the key the sighting
            // produced.
            fleet.ApplyStatus(key, status, at);
        }
        catch (FormatException)
        {
            // A status the fleet cannot read leaves the sighting as it is.
        }

        // The boards list is asked of the address the board reported, which is the address
        // recorded for it, rather than the text the user typed.
        string? boardsReport = await api.GetAsync(reachedAt, "/api/boards", cancellationToken).ConfigureAwait(false);
        var known = 0;
        if (boardsReport is not null)
        {
            int before = fleet.Boards.Count;
            try
            {
                fleet.ApplyBoardsReport(boardsReport, at);
                // This counts growth of the fleet, not entries in the report: 5 boards before and
                // 7 after reports 2 more. Boards the fleet already knew add nothing.
                known = fleet.Boards.Count - before;
            }
            catch (FormatException)
            {
                // A report the fleet cannot read introduces no boards.
            }
        }

        // The hostname lookup is a second way to find the board. When neither lookup finds it, the
        // name comes from the status reply.
        FleetBoard? board = fleet.BoardByKey(key) ?? fleet.BoardByHostname(hostname!);
        var name = board?.Location ?? board?.Hostname ?? hostname!;
        bool boardFound = true;
        string findings = known > 0
            ? $"Found {name} - and it introduced {known} more board{(known == 1 ? "" : "s")} it knows about."
            : $"Found {name}.";
        return new AddBoardResult(boardFound, findings);
    }
}
