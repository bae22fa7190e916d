namespace Conductor.App;

/// <summary>
/// Which networks are board hotspots the app could join: the guided join's candidate list.
///
/// A board's hotspot is named after a catalogue folder's prefix followed by a dash and six lowercase hex digits.
/// Only a name of that shape qualifies.
/// </summary>
public static class BoardHotspots
{
    /// <summary>
    /// Is this SSID one the app will put before a person as a network to join and configure?
    /// </summary>
    /// <param name="ssid">The network's name, as the scan read it.</param>
    /// <param name="catalogueFolders">
    /// The prefixes whose hotspots qualify.
    /// </param>
    public static bool IsBoardHotspot(string? ssid, IEnumerable<string> catalogueFolders)
    {
        ArgumentNullException.ThrowIfNull(catalogueFolders);

        if (string.IsNullOrWhiteSpace(ssid))
        {
            return false;
        }

        // The name is "<prefix>-<6-hex>" and nothing else.
        int cut = ssid.LastIndexOf('-');
        // A name with no dash gives -1, and a leading dash gives 0. Both fail, so the prefix is
        // never empty. The suffix after the last dash must be six characters: "abc-1a2b3c" has its
        // cut at 3, and 10 - 3 - 1 = 6.
        if (cut <= 0 || ssid.Length - cut - 1 != 6)
        {
            return false;
        }

        for (int i = cut + 1; i < ssid.Length; i++)
        {
            char c = ssid[i];
            // Only lowercase hex digits count, so "abc-1A2B3C" is rejected.
            bool isHex = c is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!isHex)
            {
                return false;
            }
        }

        // The cut is at the last dash, so a prefix may contain dashes of its own.
        string game = ssid[..cut];

        // Compared exactly rather than as prefixes.
        foreach (string folder in catalogueFolders)
        {
            // The suffix must be lowercase, but the prefix matches a folder in any case.
            if (string.Equals(game, folder, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A scan's board hotspots, in the order the scan read them.
    /// </summary>
    public static IReadOnlyList<SeenNetwork> Among(
        IEnumerable<SeenNetwork> scan,
        IEnumerable<string> catalogueFolders)
    {
        ArgumentNullException.ThrowIfNull(scan);
        // The folders are gathered into a list once, so they are not enumerated again for every
        // network in the scan.
        IReadOnlyList<string> folders = catalogueFolders as IReadOnlyList<string> ?? [.. catalogueFolders];

        var joinable = new List<SeenNetwork>();
        foreach (SeenNetwork network in scan)
        {
            if (IsBoardHotspot(network.Ssid, folders))
            {
                joinable.Add(network);
            }
        }

        return joinable;
    }
}
