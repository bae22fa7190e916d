using System.IO;

namespace Conductor.S2.Depot;

/// <summary>
/// Remembers the last catalogue successfully fetched, so the app's history view still works
/// when the product site is unreachable.
/// <para>
/// Plain files under <c>catalogues</c>.
/// </para></summary>
public sealed class ManifestCache
{
	private readonly string _directory;

	/// <param name="home">The app's home directory.</param>
	public ManifestCache(string home) =>
		_directory = Path.Combine(home, "catalogues");

	/// <summary>Stores <paramref name="bytes"/> as this key's cached copy, replacing any previous one. Best-effort.</summary>
	public void Save(string key, byte[] bytes)
	{
		// This is checked outside the try, so a null argument surfaces as an error instead of
		// being swallowed as a lost cache write.
		ArgumentNullException.ThrowIfNull(bytes);
		try
		{
			Directory.CreateDirectory(_directory);
			// This replaces any earlier copy for the key whole, without merging.
			File.WriteAllBytes(PathFor(key), bytes);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// An unsaved cache copy is an affordance lost, never a failure
		}
	}

	/// <summary>The cached copy for a key, or <see langword="null"/> when there is none or it cannot be read - read failures are treated as "no cache" rather than a fault.</summary>
	public byte[]? Load(string key)
	{
		try
		{
			string path = PathFor(key);
			// If the file vanishes between the check and the read, FileNotFoundException is an
			// IOException and also yields null.
			return File.Exists(path) ? File.ReadAllBytes(path) : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>
	/// The cache file for a key. Every character a path cannot safely carry is rewritten rather
	/// than encoded.
	/// </summary>
	private string PathFor(string key)
	{
		// Each invalid character becomes '_', so keys differing only in such characters, like
		// "a/b" and "a_b", share one file.
		string safe = new(key.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
		return Path.Combine(_directory, safe);
	}
}
