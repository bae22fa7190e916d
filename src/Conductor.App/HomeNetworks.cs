namespace Conductor.App;

/// <summary>
/// The pure part of the Home screen's network list: given what the radio just saw and which board
/// products the catalogue knows, the entries worth offering. A board's own hotspot is not a network
/// to join, so it is left out.
///
/// It is static and takes no services, so it can be exercised without a radio.
/// </summary>
public static class HomeNetworks
{
	/// <summary>
	/// The sightings to offer, in the order to offer them: the current network first, then the rest,
	/// in case-insensitive name order. Blank names, board hotspots and repeats are dropped.
	///
	/// <paramref name="currentProfile"/> is the network in use. The comparison is on the exact name,
	/// so "my" and "My" are two different networks.
	/// </summary>
	public static IReadOnlyList<string> Among(
		IEnumerable<SeenNetwork> scan,
		IEnumerable<string> catalogueFolders,
		string? currentProfile = null)
	{
		ArgumentNullException.ThrowIfNull(scan);
		// Materialised once because the hotspot check runs for every sighting and would otherwise
		// enumerate the catalogue again each time.
		var board = catalogueFolders as IReadOnlyList<string> ?? [.. catalogueFolders];

		var seen = new HashSet<string>(StringComparer.Ordinal);
		var kept = new List<string>();
		foreach (var sighting in scan)
		{
			var ssid = sighting.Ssid?.Trim() ?? string.Empty;
			// The trimmed name is what gets compared, so " Home" and "Home" become one entry.
			if (ssid.Length == 0 || BoardHotspots.IsBoardHotspot(ssid, board) || !seen.Add(ssid))
			{
				continue;
			}
			kept.Add(ssid);
		}

		kept.Sort((a, b) =>
		{
			// The network in use, whatever its name would sort it to: a customer who has joined it
			// finds it at the top rather than having to find it again.
			var ca = Current(a);
			var cb = Current(b);
			if (ca != cb)
			{
				return ca ? -1 : 1;
			}

			var by = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
			// Names that differ only by case compare equal here, so the ordinal tie-break fixes
			// their order, for example "Cafe" before "cafe".
			return by != 0 ? by : string.CompareOrdinal(a, b);

			bool Current(string ssid) =>
				currentProfile is { Length: > 0 } profile && string.Equals(ssid, profile, StringComparison.Ordinal);
		});
		return kept;
	}
}
