using Conductor.S2.Config;
using Conductor.S2.Depot;

namespace Conductor.App;

/// <summary>
/// Several backups of the same board seen together, carrying that board's name. Use
/// <see cref="BackupIndex.Group(IReadOnlyList{StoredBackup}, string?)"/> to get these.
/// </summary>
/// <remarks>
/// A board is recognised across backups by its hostname, failing that by its CAN id, and
/// failing both by its product alone (see <see cref="BackupIndex.KeyOf(StoredBoardSummary)"/>).
/// </remarks>
public sealed record BackupBoardHistory
{
    /// <summary>
    /// What makes this the same board across backups. This is the key a caller uses to match
    /// this history against something it has itself.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>
    /// The kind of board - the catalogue's name for it where the catalogue knows the product,
    /// otherwise what the backup reported.
    /// </summary>
    public required string ProductType { get; init; }

    /// <summary>
    /// The name this board goes by, which is what tells two boards of the same product type
    /// apart - and what a person recognises the board by.
    /// </summary>
    public required string BoardName { get; init; }

    /// <summary>Every time this board was captured, most recent first. Never empty.</summary>
    public required IReadOnlyList<BoardCapture> Captures { get; init; }

    /// <summary>The most recent capture - the one to restore from.</summary>
    public BoardCapture Newest => Captures[0];
}

/// <summary>One capture of a board.</summary>
/// <param name="Path">The backup record on disk.</param>
/// <param name="Taken">When that backup was taken.</param>
/// <param name="Label">What that backup was labelled, if anything.</param>
/// <param name="Board">The board as it was seen in that backup.</param>
public sealed record BoardCapture(string Path, DateTimeOffset Taken, string Label, StoredBoardSummary Board);

/// <summary>
/// The catalogue of backups the connect window offers to restore from.
/// </summary>
/// <remarks>
/// Groups the boards of every backup by board rather than leaving one list per backup, so
/// each board is listed once with all of its captures.
/// </remarks>
public static class BackupIndex
{
    /// <summary>Group these backups by board, each group's captures most recent first.</summary>
    /// <param name="stored">The stored backups to group.</param>
    /// <param name="search">
    /// Optional text to keep only the boards whose product type, name or backup label contains it.
    /// </param>
    public static IReadOnlyList<BackupBoardHistory> Group(IReadOnlyList<StoredBackup> stored, string? search = null)
    {
        // A capture keyed only by its CAN id joins the history of the hosted board that most
        // recently used that CAN id, whatever the capture's own date.
        ArgumentNullException.ThrowIfNull(stored);

        // A capture keyed only by its CAN id joins the history of the named board that most
        // recently used that CAN id.
        Dictionary<string, string> aliases = Aliases(stored);

        // Keys are compared ordinally. KeyOf already lower-cases hostnames, so a case difference
        // in a hostname never splits one board into two.
        Dictionary<string, List<BoardCapture>> captures = new(StringComparer.Ordinal);
        foreach (StoredBackup backup in stored)
        {
            foreach (StoredBoardSummary board in backup.Boards)
            {
                string key = KeyOf(board);
                // Only "can:" keys have aliases. A capture with its own hostname, or with neither
                // hostname nor CAN id, keeps the key KeyOf gave it.
                if (aliases.TryGetValue(key, out string? settled))
                {
                    key = settled;
                }

                // A group is created only when its first capture is added, which is what keeps
                // Captures non-empty and Newest safe to read.
                if (!captures.TryGetValue(key, out List<BoardCapture>? group))
                {
                    group = [];
                    captures[key] = group;
                }

                group.Add(new BoardCapture(backup.Path, backup.Taken, backup.Label, board));
            }
        }

        // Most recent first within each board.
        List<BackupBoardHistory> histories = [];
        foreach ((string key, List<BoardCapture> group) in captures)
        {
            // List.Sort is not stable, so captures with equal Taken times may come out in either
            // order.
            group.Sort((a, b) => b.Taken.CompareTo(a.Taken));

            // The newest capture that carries a name, else the newest one that carries a
            // hostname, else the newest capture.
            StoredBoardSummary newestBoard = group[0].Board;
            // The name is searched across every capture, so a name saved in an older backup
            // outlives newer captures that lack one. The product type still comes from the newest
            // capture.
            StoredBoardSummary namedBoard =
                group.Select(c => c.Board).FirstOrDefault(b => (b.Name?.Length ?? 0) > 0)
                ?? group.Select(c => c.Board).FirstOrDefault(b => (b.Hostname?.Length ?? 0) > 0)
                ?? newestBoard;
            histories.Add(new BackupBoardHistory
            {
                Key = key,
                ProductType = ProductTypeOf(newestBoard),
                BoardName = NameOf(namedBoard),
                Captures = group,
            });
        }

        // Without search text every board is shown.
        List<BackupBoardHistory> shown = string.IsNullOrWhiteSpace(search)
            ? histories
            : [.. histories.Where(h => Matches(h, search.Trim()))];

        // Sorted by product type, then by board name.
        return [.. Disambiguate(shown)
            .OrderBy(h => h.ProductType, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(h => h.BoardName, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Boards that share a product type and a name are told apart by their CAN id; a board
    /// without a CAN id keeps its name as it is.
    /// </summary>
    private static IEnumerable<BackupBoardHistory> Disambiguate(IReadOnlyList<BackupBoardHistory> histories)
    {
        // This uses the same current-culture, case-insensitive comparison as the final sort. Every
        // member of a clashing group is marked, not only the later ones.
        HashSet<BackupBoardHistory> superseded = histories
            .GroupBy(h => h.ProductType + "|" + h.BoardName, StringComparer.CurrentCultureIgnoreCase)
            .Where(g => g.Count() > 1)
            .SelectMany(g => g)
            .ToHashSet();
        foreach (BackupBoardHistory history in histories)
        {
            // A clashing board with no CAN id keeps its plain name, so it can still share that
            // name with another entry.
            if (!superseded.Contains(history) || history.Newest.Board.CanId == 0)
            {
                yield return history;
                continue;
            }

            // Only the low 11 bits are kept, the same mask KeyOf uses. For example, 0x1805 gives
            // 5.
            uint canId = history.Newest.Board.CanId & 2047;
            yield return history with
            {
                BoardName = history.BoardName + " (no name saved - number " + canId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")",
            };
        }
    }

    /// <summary>Does this board's history match a search - by product, name or backup label.</summary>
    public static bool Matches(BackupBoardHistory history, string search)
    {
        ArgumentNullException.ThrowIfNull(history);
        return Has(history.ProductType, search)
            || Has(history.BoardName, search)
            || history.Captures.Any(c => Has(c.Label, search));
    }

    /// <summary>
    /// A null haystack never matches. An empty needle matches every non-null haystack, so Matches
    /// given empty text keeps everything.
    /// </summary>
    private static bool Has(string? haystack, string needle)
        => haystack is not null && haystack.Contains(needle, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// What makes records of a board the same board: its hostname where it has one, otherwise
    /// its CAN id, otherwise its product alone.
    /// </summary>
    public static string KeyOf(StoredBoardSummary board)
    {
        ArgumentNullException.ThrowIfNull(board);

        // A board's hostname recognises it across connections.
        if ((board.Hostname?.Length ?? 0) > 0)
        {
            // Lower-cased invariantly so hostnames differing only in case give one key. NameOf
            // still shows the hostname as stored.
            return "host:" + board.Hostname!.ToLowerInvariant();
        }

        // A CAN id of 0 counts as no CAN id at all.
        if (board.CanId != 0)
        {
            // Ids that differ only above bit 10 share a key. A non-zero id such as 2048 keys as
            // "can:0".
            return "can:" + (board.CanId & 2047).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // A record without either is keyed by its product alone.
        return "product:" + (board.Product ?? "unknown");
    }

    /// <summary>
    /// For every CAN id used by a board that also has a hostname, the key of the newest such
    /// board - keyed by the CAN-id key a board without a hostname gets from <see cref="KeyOf(StoredBoardSummary)"/>.
    /// </summary>
    private static Dictionary<string, string> Aliases(IReadOnlyList<StoredBackup> stored)
    {
        // Only a board carrying both a hostname and a CAN id can tie that CAN id to its hostname.
        Dictionary<string, (DateTimeOffset Taken, string Key)> newest = new(StringComparer.Ordinal);
        foreach (StoredBackup backup in stored)
        {
            foreach (StoredBoardSummary board in backup.Boards)
            {
                if ((board.Hostname?.Length ?? 0) > 0 && board.CanId != 0)
                {
                    string name = "can:" + (board.CanId & 2047).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string key = KeyOf(board);
                    // Strictly newer wins. On equal Taken times, the first board met in stored
                    // order keeps the CAN id.
                    if (!newest.TryGetValue(name, out var best) || backup.Taken > best.Taken)
                    {
                        newest[name] = (backup.Taken, key);
                    }
                }
            }
        }
        return newest.ToDictionary(c => c.Key, c => c.Value.Key, StringComparer.Ordinal);
    }

    /// <summary>The board key for a stored record - what makes it the same board across backups.</summary>
    public static string KeyOf(BoardBackup board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // Only Hostname, CanId and Product affect the key. This returns the raw key without
        // Group's alias step, so a record without a hostname keys as "can:N" here even where Group
        // files it under a hostname.
        return KeyOf(new StoredBoardSummary(
            CanId: board.CanId,
            Product: board.Product,
            HasSettings: board.Export is not null,
            Hostname: board.Hostname,
            Name: board.Name,
            Mac: null));
    }

    /// <summary>
    /// A backup's display name for what was saved.
    /// </summary>
    public static string NameOf(StoredBoardSummary board)
    {
        ArgumentNullException.ThrowIfNull(board);

        // The board's own name, where the backup has one.
        if ((board.Name?.Length ?? 0) > 0)
        {
            return board.Name!;
        }

        // Without a name, the hostname the board is being reached by - which is still a name
        // a person recognises it as, unlike the product type that otherwise has to stand in
        // for it.
        if ((board.Hostname?.Length ?? 0) > 0)
        {
            return board.Hostname!;
        }

        // Otherwise the product type stands in for it.
        return ProductTypeOf(board);
    }

    /// <summary>
    /// What this board's kind is called, so a board given no name of its own is still labelled.
    /// </summary>
    public static string ProductTypeOf(StoredBoardSummary board)
    {
        ArgumentNullException.ThrowIfNull(board);

        string? product = board.Product;
        // A null or empty product both read as unknown, before any catalogue lookup.
        if (product is null || product.Length == 0)
        {
            return "Unknown board";
        }

        // The catalogue's name where the catalogue knows this product, or what the backup
        // called it where it does not.
        ConfigSchema? schema = ConfigSchema.ForExportProduct(product);
        // The catalogue name is used only when both lookups succeed. Otherwise the backup's own
        // product string is shown unchanged.
        if (schema is not null)
        {
            CatalogueProduct? catalogued = FirmwareCatalogue.ById(FirmwareCatalogue.BuiltIn, schema.ProductId);
            if (catalogued is not null)
            {
                return catalogued.Name;
            }
        }
        return product;
    }
}
