using System.Text.Json;
using System.Text.Json.Serialization;

namespace Conductor.S2.Depot;

/// <summary>
/// One tagged release the product site offers the S2 - a firmware binary and, where
/// relevant, the web-interface image it was built alongside, each with its own digest.
/// <para>
/// Deliberately additive: a manifest this client does not recognise a field in still parses,
/// because the site may grow fields ahead of this client doing so.</para></summary>
public sealed record ManifestRelease
{
	/// <summary>Sequential product version number.</summary>
	[JsonPropertyName("version")]
	public int Version { get; init; }

	/// <summary>When the firmware was built, <c>YYYY-MM-DD</c>.</summary>
	[JsonPropertyName("date")]
	public string Date { get; init; }

	/// <summary>One-line description.</summary>
	[JsonPropertyName("summary")]
	public string Summary { get; init; }

	/// <summary>The firmware binary URL.</summary>
	[JsonPropertyName("firmware")]
	public string Firmware { get; init; }

	/// <summary>The web-interface image URL, or empty when this release builds no web interface.</summary>
	[JsonPropertyName("spiffs")]
	public string Spiffs { get; init; }

	/// <summary>Human-readable notes for the history view - additive, may be empty.</summary>
	[JsonPropertyName("notes")]
	public string Notes { get; init; }

	/// <summary>Whether this release is limited production test firmware. Always <c>false</c> on the stable line.</summary>
	[JsonPropertyName("beta")]
	public bool Beta { get; init; }

	/// <summary>The beta build counter (<c>b1</c>..), when <see cref="Beta"/>.</summary>
	[JsonPropertyName("betaBuild")]
	public int? BetaBuild { get; init; }

	/// <summary>Hex SHA-256 digests, keyed by asset name (<c>firmware</c>/<c>spiffs</c>).</summary>
	[JsonPropertyName("sha256")]
	public Dictionary<string, string> Sha256 { get; init; }

	/// <summary>
	/// The platform this build is intended for, when the service knows it.
	/// </summary>
	[JsonPropertyName("layout")]
	public string Layout { get; init; }

	/// <summary>Whether the manifest declares its images non-destructive to the device's settings, provisioning and balance.</summary>
	[JsonPropertyName("safety")]
	public bool Safety { get; init; }

	/// <summary>
	/// Human reference string - <c>"27"</c> for stable release 27, <c>"28b3"</c> for beta build
	/// 3 of release 28.
	/// </summary>
	public string Tag => BetaBuild is { } build and > 0 ? $"{Version}b{build}" : $"{Version}";
}

/// <summary>The product-site manifest: the complete tagged release history for one product line.</summary>
public sealed record Manifest
{
	/// <summary>An empty result for "no releases on this line".</summary>
	public Manifest() => Releases = [];

	/// <summary>The <c>product</c> slug.</summary>
	[JsonPropertyName("product")]
	public string Product { get; init; } = string.Empty;

	/// <summary>Every published release, in the order the site lists them.</summary>
	[JsonPropertyName("releases")]
	public IReadOnlyList<ManifestRelease> Releases { get; init; } = [];

	/// <summary>
	/// Parses the site's JSON. Returns <see langword="null"/> for a malformed body rather than
	/// throwing, so a caller that also has a cached copy can fall back to it cleanly.
	/// </summary>
	/// <remarks>
	/// Unknown fields are ignored. A manifest that parses but holds no releases is treated as
	/// malformed.
	/// </remarks>
	public static Manifest? Parse(string json)
	{
		// Only JSON syntax errors are caught. A null json argument is not a JsonException, so it
		// still throws to the caller.
		try
		{
			// Unknown fields are skipped by the serializer's defaults, and property names match
			// case-sensitively against the JsonPropertyName values.
			Manifest? manifest = JsonSerializer.Deserialize<Manifest>(json);
			// A body of the literal null yields a null manifest, and "releases": null leaves
			// Releases null. The property pattern fails for both, as it does for an empty list, so
			// each returns null just like malformed text.
			return manifest is { Releases.Count: > 0 } ? manifest : null;
		}
		catch (JsonException)
		{
			// Null is the single failure signal, so callers can take one path to the cached copy.
			return null;
		}
	}

	/// <summary>
	/// The current stable release - the highest version on the production line. Beta builds
	/// are excluded absolutely: the stable line never depends on a beta existing.
	/// </summary>
	public ManifestRelease? CurrentStable() =>
		Releases.Where(r => !r.Beta).OrderByDescending(r => r.Version).FirstOrDefault();

	/// <summary>The release a given tag names (<c>28</c>, <c>28b3</c>), or <see langword="null"/>.</summary>
	public ManifestRelease? ByTag(string tag) =>
		Releases.FirstOrDefault(r => string.Equals(r.Tag, tag, StringComparison.OrdinalIgnoreCase));
}
