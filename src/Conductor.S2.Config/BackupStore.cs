using System.Globalization;
using System.Text.Json;

namespace Conductor.S2.Config;

/// <summary>The on-disk library that backups are taken from and written to.</summary>
/// <remarks>
/// Every backup the application takes, and every restore it applies, goes through this
/// store rather than through a path somebody typed.
///
/// The store lives under the Conductor home. See
/// <see cref="Conductor.S2.Fleet.ConductorHome" />.
/// </remarks>
public static class BackupStore
{
    /// <summary>
    /// The folder the library lives in - <b>without</b> creating it.
    ///
    /// This is the read-only counterpart of <see cref="Save" />. Anything that only has
    /// to answer "what has this board been backed up as?" must use this one, not a path
    /// spelled out by hand.
    /// </summary>
    /// <param name="home">The Conductor home, from <see cref="Conductor.S2.Fleet.ConductorHome" />.</param>
    public static string DirectoryFor(string home)
    {
        ArgumentNullException.ThrowIfNull(home);
        return Path.Combine(home, "backups");
    }

    /// <summary>
    /// Write a backup into the library and return the path it landed at.
    ///
    /// The filename carries when, and a label, so a folder of them sorts and
    /// reads sensibly without being opened:
    /// <c>backup-20260720-091532Z-worlds.json</c>. A name that is already taken gets a
    /// numeric suffix.
    /// </summary>
    public static string Save(string home, FleetBackupFile file)
    {
        ArgumentNullException.ThrowIfNull(file);

        var directory = DirectoryFor(home);
        // This is a no-op when the folder already exists.
        Directory.CreateDirectory(directory);

        // A Taken value that does not parse falls back to the current time. Any offset is
        // converted to UTC, so names written in different zones still sort together.
        var stamp = (ParseTaken(file.Taken) ?? DateTimeOffset.UtcNow)
            .UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var slug = Slug(file.Label);
        // A label made only of punctuation or whitespace slugs to empty, so the name carries no
        // label part.
        var name = string.IsNullOrEmpty(slug) ? $"backup-{stamp}Z" : $"backup-{stamp}Z-{slug}";

        var path = Path.Combine(directory, name + ".json");
        // The first clash gets "-2", and the loop keeps counting until a free name turns up.
        for (var clash = 2; File.Exists(path); clash++)
        {
            path = Path.Combine(directory, $"{name}-{clash}.json");
        }

        File.WriteAllText(path, file.ToJson());
        return path;
    }

    /// <summary>Every backup in the library, most recent first. Unreadable files are skipped.</summary>
    public static IReadOnlyList<StoredBackup> List(string home)
    {
        var directory = DirectoryFor(home);
        if (!Directory.Exists(directory))
        {
            return [];
        }

        var found = new List<StoredBackup>();
        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            try
            {
                var backup = FleetBackupFile.Parse(File.ReadAllText(path));
                found.Add(new StoredBackup
                {
                    Path = path,
                    Taken = ParseTaken(backup.Taken) ?? File.GetLastWriteTimeUtc(path),
                    Label = string.IsNullOrWhiteSpace(backup.Label) ? null : backup.Label.Trim(),
                    Boards = [.. backup.Boards.Select(b => new StoredBoardSummary(
                        b.CanId, b.Product, b.Export is not null, b.Hostname, b.Name, b.Mac))],
                });
            }
            catch (Exception ex) when (ex is FormatException or IOException)
            {
                // One unreadable file must not blank the whole list.
            }
        }

        return [.. found.OrderByDescending(s => s.Taken)];
    }

    /// <summary>
    /// Every settings image the library holds, most recent first.
    ///
    /// Matches the stem <c>settings-image-{mac}-{yyyyMMdd-HHmmss}Z.bin</c>, so a restore can
    /// find an image for a board that was never in a backup. Size is read from the file; the
    /// MAC part and the time are pulled from the stem.
    /// </summary>
    public static IReadOnlyList<StoredSettingsImage> ListImages(string home)
    {
        var directory = DirectoryFor(home);
        if (!Directory.Exists(directory))
        {
            return [];
        }

        var found = new List<StoredSettingsImage>();
        foreach (var path in Directory.EnumerateFiles(directory, "settings-image-*.bin"))
        {
            var parts = Path.GetFileNameWithoutExtension(path).Split('-');
            // A stem splits on '-' into at least five pieces: "settings", "image", the MAC part,
            // the date and the time. The date and time are read from the last two pieces, and only
            // the third piece becomes MacTail.
            if (parts.Length < 5 ||
                !DateTime.TryParseExact($"{parts[^2]}-{parts[^1].TrimEnd('Z')}",
                    "yyyyMMdd-HHmmss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var stamp))
            {
                // Files that do not follow the stem pattern are left out without error.
                continue;
            }

            found.Add(new StoredSettingsImage
            {
                Path = path,
                MacTail = parts[2],
                Taken = new DateTimeOffset(stamp, TimeSpan.Zero),
                Length = new FileInfo(path).Length,
            });
        }

        return [.. found.OrderByDescending(i => i.Taken)];
    }

    /// <summary>Parse a backup file. The sanctioned reader - no other path should deserialise one.</summary>
    public static FleetBackupFile Load(string path) => FleetBackupFile.Parse(File.ReadAllText(path));

    /// <summary>
    /// When a board was last carried into a backup, by its wire id.
    /// <c>null</c> is the honest answer while nothing has been taken.
    ///
    /// Only boards whose backup holds settings count. The match is on the low eleven bits of
    /// the wire id; a wire id of zero is matched by hostname instead, ignoring case. The
    /// library is listed newest first, so what comes back is the newest time.
    /// </summary>
    public static DateTimeOffset? LastFor(string home, uint wireId, string? hostname = null)
    {
        // Mask to what the board carries, not all 32 bits - a backup file can hold 0xFFFFFFFF
        // in this field and an unmasked comparison would quietly never match it.
        var masked = wireId & 0x7FFu;
        return List(home)
            .Where(s => s.Boards.Any(b => b.HasSettings && (wireId == 0
                ? b.Hostname is not null && hostname is not null && string.Equals(b.Hostname, hostname, StringComparison.OrdinalIgnoreCase)
                : (b.CanId & 0x7FFu) == masked)))
            .Select(s => (DateTimeOffset?)s.Taken)
            .FirstOrDefault();
    }

    /// <summary>
    /// Remove a backup that is no longer wanted. Refuses anything outside the library, so
    /// asking it to delete a path the user typed cannot happen.
    /// </summary>
    public static void Delete(string home, string path)
    {
        var library = Path.GetFullPath(DirectoryFor(home));
        var target = Path.GetFullPath(path);
        // The separator is appended so that a sibling folder such as "backups-old" does not pass
        // as inside the library, and the library folder itself is never a target.
        if (!target.StartsWith(library + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("not a stored backup - nothing outside the backups folder is deleted", nameof(path));
        }

        File.Delete(target);
    }

    private static DateTimeOffset? ParseTaken(string taken) =>
        DateTimeOffset.TryParse(taken, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t
            : null;

    /// <summary>The label in filename form - what survives of a nickname in a path.</summary>
    private static string Slug(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return string.Empty;
        }

        var slug = new string(label.Trim().Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray());
        // Replacement leaves runs of dashes, which are collapsed here. For example, "My  Worlds!"
        // becomes "my--worlds-", then "my-worlds-", and after trimming "my-worlds".
        while (slug.Contains("--", StringComparison.Ordinal))
        {
            slug = slug.Replace("--", "-", StringComparison.Ordinal);
        }

        var trimmed = slug.Trim('-');
        return trimmed.Length <= 40 ? trimmed : trimmed[..40];
    }
}
