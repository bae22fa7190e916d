using System.Text.Json;
using System.Text.Json.Serialization;

namespace Conductor.S2.Depot;

/// <summary>
/// What this client has seen on the fleet bus, kept across sessions.
///
/// Boards are kept by CAN id where they give one, otherwise by host name.
/// </summary>
public sealed record RememberedBoard
{
    /// <summary>0 for a device addressed by its host name alone.</summary>
    [JsonPropertyName("canId")]
    public required uint CanId { get; init; }
    [JsonPropertyName("productId")]
    public required int ProductId { get; init; }
    [JsonPropertyName("hostname")]
    public string? Hostname { get; init; }
    [JsonPropertyName("location")]
    public string? Location { get; init; }
    [JsonPropertyName("version")]
    public int Version { get; init; }
    [JsonPropertyName("lastSeen")]
    public required string LastSeen { get; init; }

    /// <summary>
    /// The six hex digits after the last hyphen of the host name, lowercase.
    /// <see langword="null"/> where the name carries no such tail.
    /// </summary>
    public string? MacTail()
    {
        if (string.IsNullOrWhiteSpace(Hostname)) return null;
        var dash = Hostname.LastIndexOf('-');
        if (dash < 0 || dash == Hostname.Length - 1) return null;
        // For example, "depot-A1B2C3" gives "a1b2c3", while "depot-a1b2" gives null.
        var tail = Hostname[(dash + 1)..].Trim().ToLowerInvariant();
        return tail.Length == 6 && tail.All(Uri.IsHexDigit) ? tail : null;
    }
}

public sealed class FleetMemory
{
    private readonly string _path;
    private readonly Dictionary<string, RememberedBoard> _boards;

    /// <summary><paramref name="homeDirectory"/> is the client's own data directory.</summary>
    public FleetMemory(string homeDirectory)
    {
        _path = Path.Combine(homeDirectory, "fleet-memory.json");
        _boards = Load();
    }

    public IReadOnlyCollection<RememberedBoard> Boards => _boards.Values;

    /// <summary>Remembers what was observed, replacing what was remembered.</summary>
    public void Record(RememberedBoard board)
    {
        var key = KeyOf(board);
        // A board with no key is dropped without being saved.
        if (key is null) return;
        _boards[key] = board;
        Save();
    }

    /// <summary>The remembered board whose host name carries this NIC tail.</summary>
    public RememberedBoard? ByMacTail(string macTail) =>
        _boards.Values.FirstOrDefault(b => string.Equals(b.MacTail(), macTail, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A nonzero CAN id wins over the host name. Host names are lowercased, so "Rig-A" and "rig-a"
    /// share one entry. A board with neither gets no key.
    /// </summary>
    private static string? KeyOf(RememberedBoard board) =>
        board.CanId != 0 ? "can:" + board.CanId
            : string.IsNullOrWhiteSpace(board.Hostname) ? null
            : "host:" + board.Hostname.ToLowerInvariant();

    private Dictionary<string, RememberedBoard> Load()
    {
        if (!File.Exists(_path)) return [];
        try
        {
            // Malformed JSON yields an empty memory, and the next Record overwrites the file with
            // that.
            var listed = JsonSerializer.Deserialize<List<RememberedBoard>>(File.ReadAllText(_path)) ?? [];
            var boards = new Dictionary<string, RememberedBoard>();
            // A record without a key is skipped.
            foreach (var board in listed)
            {
                var key = KeyOf(board);
                // If two records share a key, the later one in the file wins.
                if (key is not null) boards[key] = board;
            }
            return boards;
        }
        catch (JsonException) { return []; }
    }

    private void Save()
    {
        // Sorting by CAN id, then host name ignoring case, keeps the file order stable from save
        // to save, with host-name-only boards (CanId 0) first.
        var listed = _boards.Values.OrderBy(b => b.CanId).ThenBy(b => b.Hostname, StringComparer.OrdinalIgnoreCase).ToList();
        var json = JsonSerializer.Serialize(listed, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_path, json);
    }
}
