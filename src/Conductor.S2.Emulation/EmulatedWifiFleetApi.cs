using System.Text.Json.Nodes;
using Conductor.S2.Fleet;

namespace Conductor.S2.Emulation;

/// <summary>
/// The HTTP side of a layout of Wi-Fi boards, in process: each <see cref="EmulatedWifiBoard"/> answers
/// at its own address <c>GET /api/status</c> (with the broker health fields), <c>GET /api/boards</c>
/// (every board of the layout, named by hostname) and <c>GET /api/settings/export</c>. Anything else,
/// or an address no board holds, gets no answer.
/// </summary>
public sealed class EmulatedWifiFleetApi : IBoardApi
{
    /// <summary>The broker every emulated board is set to and connected to.</summary>
    private const string BrokerHost = "192.168.0.2";

    private readonly IReadOnlyList<EmulatedWifiBoard> _boards;

    /// <summary>
    /// Copied once: boards added to the source sequence later are never served.
    /// </summary>
    public EmulatedWifiFleetApi(IEnumerable<EmulatedWifiBoard> boards) => _boards = boards.ToList();

    /// <inheritdoc />
    public Task<string?> GetAsync(string ip, string path, CancellationToken cancellationToken = default)
    {
        // The address match ignores case; the first board holding it answers.
        var board = _boards.FirstOrDefault(b => string.Equals(b.Ip, ip, StringComparison.OrdinalIgnoreCase));
        // An unknown address gets null for every path, /api/boards included.
        string? body = board is null ? null : path switch
        {
            "/api/status" => new JsonObject
            {
                ["hostname"] = board.Hostname,
                ["ip"] = board.Ip,
                ["swVersion"] = board.SwVersion,
                ["location"] = board.Location,
                ["protocol"] = "MQTT",
                ["mqttConnected"] = true,
                ["mqttServer"] = BrokerHost,
                ["mqttPort"] = "1883",
            }.ToJsonString(),
            // A board on Wi-Fi has no running CAN id: each row is named by hostname instead.
            "/api/boards" => new JsonArray(_boards.Select(b => (JsonNode)new JsonObject
            {
                // Every board of the layout is listed, the asking one included, each with canId 0.
                ["canId"] = 0,
                ["name"] = b.Hostname,
                ["ip"] = b.Ip,
                ["type"] = b.Product,
                ["swVer"] = b.SwVersion,
                ["location"] = b.Location,
            }).ToArray()).ToJsonString(),
            "/api/settings/export" => new JsonObject
            {
                ["product"] = board.ExportProduct ?? board.Product,
                ["swVersion"] = board.SwVersion,
                ["hostname"] = board.Hostname,
                ["location"] = board.Location,
                ["settings"] = new JsonObject { ["canId"] = board.StoredCanId },
            }.ToJsonString(),
            _ => null,
        };
        // Never faults: a null body is how "no answer" is returned.
        return Task.FromResult(body);
    }
}
