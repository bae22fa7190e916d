namespace Conductor.App;

/// <summary>
/// Removing a licence from one computer - the customer's own end of a transfer.
///
/// <para>Changing computer has two honest ends. The one here is the old end: the
/// PC that is giving the licence up deletes what it holds, so viewing goes back to
/// "viewing only" and the same code may be registered on a new PC. The adding end
/// is simply registering the licence on the new PC - it downloads and unlocks by
/// itself, exactly as it arrived the first time, so there is nothing to remove on
/// it.</para>
///
/// <para>Deliberately NOT here, because no customer has a key for it: cancelling
/// the licence itself, a free seat swap, moving a licence whose deleting computer
/// cannot be erased (dead disk, sold or recycled PC). That needs EVIDENCE - a
/// licence date plus proof you bought it, the deletion proof the erasure ceremony
/// files, or enough days overrun to earn the once-a-year advance - checked by a
/// person, who then frees the old registration server-side so the new PC registers
/// straight away. Shipping that as self-service now would free a seat on a licence
/// with three still running. It waits for the admin tool (ROADMAP S2.9f) and a
/// business answer on free-of-charge versus cancel-first - never a guessed deposit.</para>
///
/// <para>The delete lives in the library, not the form, because the form cannot be
/// proven to do it (ANCHORS) - only these paths plus the property test can.</para>
/// </summary>
public static class LicenceRemoval
{
    public const string Title = "Remove this licence from this PC?";
    public const string Explanation =
        "MegaConsole goes back to viewing only on this PC. Your boards carry on exactly "
        + "as they are, and your backups, layouts and settings are all kept - this removes "
        + "the licence, not your work.\n\n"
        + "Nothing is cancelled. Your licence is yours, not this computer's, so you can "
        + "put it on another PC or bring it back to this one by registering again - the key "
        + "downloads and unlocks by itself, the same way it arrived.";
    public const string Confirm = "Remove the licence";
    public const string Cancel = "Keep it";
    public const string Removed =
        "Licence removed from this PC - viewing only. Register this PC again whenever you "
        + "want it back.";
    public const string NothingRemoved =
        "Nothing was removed - the licence files are in use. Close MegaConsole, open it "
        + "again and retry.";

    // The EXACT file set erasure removes, in the same home-relative names the erasure
    // log uses, the same as the commanded reloader's STRICTEST wipe. Deliberately NOT
    // here: the boards' backups, the layouts, the settings, the update cache, the
    // telemetry spools and the locked-board record - the buyer's to keep.
    public static IReadOnlyList<string> Files { get; } =
    [
        Path.Combine("keys", "owner.key"),
        Path.Combine("keys", "console.cred"),
        "licensing-registration.json",
        "device.json",
    ];

    // The files whose presence means this PC holds a licence to remove.
    public static IReadOnlyList<string> Held { get; } =
    [
        Path.Combine("keys", "owner.key"),
        "licensing-registration.json",
    ];

    /// <summary>
    /// Deletes whatever of <see cref="Files"/> is present under the given home, and
    /// reports exactly which it removed. Missing files are not an error - the set is
    /// "what is here now", so removing twice is safe.
    /// </summary>
    public static IReadOnlyList<string> Remove(string homeDirectory)
    {
        // Only null is rejected. An empty string combines to the home-relative names, so those are
        // resolved against the current directory.
        ArgumentNullException.ThrowIfNull(homeDirectory);
        var removed = new List<string>();
        // Each file is attempted on its own, so one locked file does not stop the rest. The result
        // can be a partial removal, e.g. "device.json" gone while "keys/owner.key" stays.
        foreach (var relative in Files)
        {
            var full = Path.Combine(homeDirectory, relative);
            try
            {
                // The existence check keeps the returned list to files that were really there. A
                // second call on an emptied home returns an empty list rather than repeating the
                // names.
                if (File.Exists(full))
                {
                    File.Delete(full);
                    // Recorded only after Delete returns, so a name never appears for a file that
                    // is still on disk.
                    removed.Add(relative);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Locked by something else. Leave it and report only what was actually
                // removed - the caller can retry.
            }
        }

        // An empty list means nothing was deleted, either because nothing was present or because
        // every present file was locked.
        return removed;
    }

    /// <summary>
    /// Checks only Held, not all of Files, so a home left with just "device.json" or
    /// "keys/console.cred" reports nothing to remove.
    /// </summary>
    public static bool AnythingToRemove(string homeDirectory)
    {
        ArgumentNullException.ThrowIfNull(homeDirectory);
        return Held.Any(f => File.Exists(Path.Combine(homeDirectory, f)));
    }
}
