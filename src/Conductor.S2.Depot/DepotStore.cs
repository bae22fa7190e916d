/*
 * Stores firmware bytes once each, under a path derived from their lower-case hex SHA-256, and
 * keeps a JSON index that maps each product folder and artefact name to an entry recording that
 * hash. The constructor loads the index once into memory. Ingest writes the blob if it is absent,
 * updates the in-memory index, then rewrites the whole index file. OpenVerified and Holds both
 * resolve a name through that same index. On the way out, OpenVerified re-hashes the bytes and
 * re-checks their signature, and moves any failing blob into a quarantine folder.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Conductor.S2.Depot;

/// <summary>
/// The content-addressed store under <c>.s2conductor/depot</c>.
/// Objects are immutable and named by their SHA-256, so a corrupt store is caught on the
/// next read, and two products sharing an image keep one copy.
/// </summary>
public sealed class DepotStore
{
    private readonly string _root;
    private readonly string _objects;
    private readonly string _indexPath;
    /// <summary>
    /// Outer keys are normalised product folders compared case-insensitively; inner dictionaries
    /// use the default comparer, so artefact names are matched case-sensitively.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, DepotEntry>> _index;

    public DepotStore(string homeDirectory)
    {
        _root = Path.Combine(homeDirectory, "depot");
        _objects = Path.Combine(_root, "objects");
        _indexPath = Path.Combine(_root, "index.json");
        // Creating the objects folder also creates the depot root, so SaveIndex can later write
        // index.json there.
        Directory.CreateDirectory(_objects);
        _index = LoadIndex();
    }

    public string Root => _root;

    public IReadOnlyCollection<string> Products => _index.Keys;

    public IReadOnlyDictionary<string, DepotEntry> Entries(string productFolder) =>
        _index.TryGetValue(Normalise(productFolder), out var entries)
            ? entries
            : new Dictionary<string, DepotEntry>();

    /// <summary>
    /// Stores bytes that have already been hash-checked against their manifest.
    /// </summary>
    public DepotEntry Ingest(string productFolder, string name, byte[] bytes, ImageSignatureState signature)
    {
        // Lower-case hex keeps this value identical to the stored Sha256 used by the ordinal
        // comparison in OpenVerified.
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var blob = BlobPath(sha);
        Directory.CreateDirectory(Path.GetDirectoryName(blob)!);
        // An existing blob is left untouched, so two products ingesting the same bytes share one
        // file.
        if (!File.Exists(blob))
        {
            File.WriteAllBytes(blob, bytes);
        }

        var entry = new DepotEntry
        {
            Name = name,
            Sha256 = sha,
            Length = bytes.Length,
            Signature = signature.ToString(),
            Fetched = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
        };

        var folder = Normalise(productFolder);
        if (!_index.TryGetValue(folder, out var products))
        {
            products = new Dictionary<string, DepotEntry>();
            _index[folder] = products;
        }

        // Re-ingesting a name replaces its entry; a blob the old entry pointed to stays in
        // objects.
        products[name] = entry;
        SaveIndex();
        return entry;
    }

    /// <summary>
    /// Returns the path of a stored object after re-checking its hash. A mismatch means the
    /// store is corrupt and the bytes are quarantined rather than handed to the flasher.
    /// </summary>
    public string OpenVerified(string productFolder, string name)
    {
        if (!Entries(productFolder).TryGetValue(name, out var entry))
        {
            throw new FileNotFoundException($"{name} is not in the depot for {productFolder}. Run a depot sync.");
        }

        var path = BlobPath(entry.Sha256);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"The depot object for {name} is missing. Run a depot sync.", path);
        }

        var bytes = File.ReadAllBytes(path);
        var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Both sides are lower-case hex, so an ordinal comparison is exact.
        if (!string.Equals(actual, entry.Sha256, StringComparison.Ordinal))
        {
            Quarantine(path, actual);
            throw new InvalidDataException($"{name} failed its integrity check on the way out of the depot and was quarantined. Run a depot sync to fetch a clean copy.");
        }

        // The Secure Boot signature is re-checked too for an image that was stored as verified.
        if (Enum.TryParse<ImageSignatureState>(entry.Signature, out var previously)
            && previously == ImageSignatureState.VerifiedOurs)
        {
            // This check only runs when the stored state parses as VerifiedOurs; entries with
            // other states skip it.
            var now = SecureBootV2.Verify(bytes);
            if (now != ImageSignatureState.VerifiedOurs)
            {
                Quarantine(path, actual);
                throw new InvalidDataException($"{name} no longer verifies against the RenlaVex signing key and was quarantined.");
            }
        }

        return path;
    }

    public bool Holds(string productFolder, string name) =>
        Entries(productFolder).TryGetValue(name, out var entry) && File.Exists(BlobPath(entry.Sha256));

    /// <summary>
    /// For example, a hash starting "ab" maps to objects/ab/&lt;full hash&gt;, spreading blobs over
    /// at most 256 subfolders.
    /// </summary>
    private string BlobPath(string sha) => Path.Combine(_objects, sha[..2], sha);

    private void Quarantine(string path, string actualSha)
    {
        var quarantine = Path.Combine(_root, "quarantine");
        Directory.CreateDirectory(quarantine);
        // The quarantined copy is named by its actual hash, and overwrite lets the same corrupt
        // content be quarantined twice.
        var name = Path.Combine(quarantine, actualSha);
        try
        {
            // An IOException from the move is swallowed so the caller still throws its
            // InvalidDataException; in that case the blob stays in place and the next read fails
            // again.
            File.Move(path, name, overwrite: true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Only malformed JSON is treated as an empty index; I/O errors while reading propagate out of
    /// the constructor.
    /// </summary>
    private Dictionary<string, Dictionary<string, DepotEntry>> LoadIndex()
    {
        if (!File.Exists(_indexPath))
        {
            return new Dictionary<string, Dictionary<string, DepotEntry>>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var text = File.ReadAllText(_indexPath);
            // The deserialised dictionary is copied so that outer lookups become case-insensitive,
            // matching the index built when the file is absent.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, DepotEntry>>>(text);
            return parsed is null
                ? new Dictionary<string, Dictionary<string, DepotEntry>>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, Dictionary<string, DepotEntry>>(parsed, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            // A damaged index is rebuilt by the next sync; the objects themselves are self-naming.
            return new Dictionary<string, Dictionary<string, DepotEntry>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void SaveIndex()
    {
        var json = JsonSerializer.Serialize(_index, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_indexPath, json);
    }

    /// <summary>
    /// For example, " Serv8 " becomes "serv8" before any index lookup or insert.
    /// </summary>
    private static string Normalise(string folder) => folder.Trim().ToLowerInvariant();
}
