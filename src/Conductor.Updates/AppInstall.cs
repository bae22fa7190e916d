using System.Diagnostics;
using System.IO;

namespace Conductor.Updates;

/// <summary>
/// Where a running shell's <i>installed copy</i> lives, and how to refresh it.
///
/// Downloads stage in the profile; the staged copy writes its new contents over the
/// installed one and restarts from THERE, so the profile copy becomes a discard. A run
/// from the installed copy records its location for later updates and sweeps parked
/// leftovers of earlier refreshes.
/// </summary>
public static class AppInstall
{
    /// <summary>The pointer file name in the volume's home directory.</summary>
    public const string PointerFile = "install-path.txt";

    /// <summary>The shell's executable name - the marker for What "installed" means.</summary>
    public const string ExecutableName = "Conductor.Ui.Shell.exe";

    /// <summary>
    /// The directory this process runs from. <see cref="AppContext.BaseDirectory"/>, minus
    /// its trailing separator.
    /// </summary>
    public static string CurrentDirectory =>
        AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>Is <paramref name="directory"/> under <c>&lt;home&gt;\app</c> - the profile staging area?</summary>
    public static bool RunningFromStaging(string home, string directory)
    {
        // Both sides go through GetFullPath and lose any trailing separator, so relative segments
        // or a trailing slash in home still compare in one form.
        string staging = Path.GetFullPath(Path.Combine(home, "app")).TrimEnd(Path.DirectorySeparatorChar);
        string d = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        // The appended separator keeps a sibling such as home\apps\x from matching home\app. Only
        // folders beneath the staging root count, e.g. home\app\0.9.81, not the root itself.
        return d.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Does <paramref name="directory"/> look like an installed (or staged) copy? Marker present, and not somebody's build output.</summary>
    public static bool LooksInstalled(string directory)
    {
        // Without the executable a folder is never treated as an installed copy, whatever else it
        // holds.
        if (!File.Exists(Path.Combine(directory, ExecutableName))) return false;
        string full = Path.GetFullPath(directory);
        // Separators on both sides match whole bin or obj segments only, so a folder named
        // binaries still passes.
        return !full.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !full.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Remember an installed copy for later updates. Best-effort: a write that fails
    /// changes nothing about this run.
    /// </summary>
    public static void RememberInstallLocation(string home, string directory)
    {
        // A build output, or a folder without the executable, never becomes the pointer.
        if (!LooksInstalled(directory)) return;
        try
        {
            // The home directory may not exist yet on a first run.
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(home, PointerFile), directory);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Where the pointer says the installed copy lives - <c>null</c> if nothing remembered
    /// checks out (pointer stale or missing) and the per-user Programs default holds no
    /// installed copy either.
    /// </summary>
    public static string? LocateInstall(string home)
    {
        string pointer = Path.Combine(home, PointerFile);
        if (File.Exists(pointer))
        {
            try
            {
                // Trim drops a trailing newline or spaces from a hand-edited pointer.
                string remembered = File.ReadAllText(pointer).Trim();
                // A stale pointer whose folder has lost the executable is not returned; the lookup
                // falls through to the per-user Programs default.
                if (remembered.Length > 0 && LooksInstalled(remembered)) return remembered;
            }
            catch (IOException)
            {
            }
        }
        // This fallback is reached only when the pointer is missing, empty, unreadable or stale.
        string programFiles = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "MegaConsole");
        return LooksInstalled(programFiles) ? programFiles : null;
    }

    /// <summary>
    /// The staged-copy hand-over: from a profile-staged run, write the new contents over
    /// the installed copy and run THAT copy instead.
    /// Returns <c>false</c> when this process is not running out of staging, when there is
    /// no recorded installed copy, when the write-over fails, or when the installed copy
    /// fails to start; the caller then keeps the staged run.
    /// </summary>
    public static bool AdoptInstalledCopy(string home, out string explanation)
    {
        explanation = string.Empty;
        string current = CurrentDirectory;
        // Only runs strictly under home\app take the hand-over path; every other run is treated as
        // the installed copy.
        if (!RunningFromStaging(home, current))
        {
            // A run from the installed copy: make sure the pointer agrees, for a later run
            // from the profile to find, and clear parked leftovers of earlier refreshes.
            RememberInstallLocation(home, current);
            SweepParkedFiles(current);
            return false;
        }

        string? target = LocateInstall(home);
        // Full paths are compared ignoring case, so a pointer that names this very staging folder
        // never copies the folder onto itself.
        if (target is null || string.Equals(Path.GetFullPath(target), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase))
        {
            explanation = "No installed copy to refresh - running from the downloaded copy.";
            return false;
        }

        // Refresh, then start THE INSTALLED COPY. Either half failing leaves the staged
        // run going.
        if (!CopyOver(current, target, out explanation)) return false;
        string shell = Path.Combine(target, ExecutableName);
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = shell,
                WorkingDirectory = target,
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            // The files are already replaced at this point, so the installed copy holds the new
            // version even though the staged run carries on.
            explanation = "The update was applied but the installed copy did not start: " + ex.Message;
            return false;
        }

        explanation = "Updated the installed MegaConsole at " + target + ".";
        return true;
    }

    /// <summary>
    /// Overwrite <paramref name="target"/> with <paramref name="source"/>'s contents - every
    /// file, straight over (<c>File.Copy</c> with overwrite). A FILE THAT CANNOT BE
    /// OVERWRITTEN (typically one locked by a still-running process) is first RETRIED for
    /// <paramref name="patience"/> and then PARKED: renamed aside and the new file dropped
    /// in. The parked old image stays on disk until a later run from the installed copy
    /// sweeps it (<see cref="SweepParkedFiles"/>). Returns <c>false</c> with a plain
    /// explanation when the pass failed - the installed copy may then be PARTIALLY refreshed.
    /// </summary>
    /// <param name="patience">How long to RETRY a busy file before parking it; <c>null</c> = the ordinary 15s.</param>
    public static bool CopyOver(string source, string target, out string explanation, TimeSpan? patience = null)
    {
        explanation = string.Empty;
        try
        {
            // All files go in one pass. A failure partway stops the rest and leaves the earlier
            // files already replaced.
            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                // The relative path keeps the subfolder layout. Only a top-level .verified matches
                // the skip; a nested file of that name is copied.
                string relative = Path.GetRelativePath(source, file);
                // .verified is download-side bookkeeping - it does not belong in the installed copy.
                if (string.Equals(relative, ".verified", StringComparison.OrdinalIgnoreCase)) continue;

                string destination = Path.Combine(target, relative);
                // New subfolders in the package need their parent created under target first.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // With the default, a busy file is retried for 15 s before it is parked.
                CopyOneFile(file, destination, patience ?? TimeSpan.FromSeconds(15));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            explanation = "Could not refresh the installed copy (" + ex.Message
                + "). MegaConsole is running the new version from your profile instead.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Delete <c>*.mp-old</c> leftovers under a directory - images parked aside by
    /// <see cref="CopyOver"/>. Failures are swallowed and that file is left for the
    /// next sweep.
    /// </summary>
    public static void SweepParkedFiles(string directory)
    {
        try
        {
            // The pattern also matches the GUID-named parks, since they end in .mp-old too.
            foreach (string file in Directory.EnumerateFiles(directory, "*.mp-old", SearchOption.AllDirectories))
            {
                // A park that is still locked stays for the next sweep and does not stop the rest.
                try { File.Delete(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    /// <summary>One file, over whatever is there: retried while busy (<paramref name="patience"/>), then parked aside and replaced.</summary>
    private static void CopyOneFile(string source, string destination, TimeSpan patience)
    {
        // The deadline uses UTC, so local clock changes do not stretch or cut the retry window.
        DateTime deadline = DateTime.UtcNow + patience;
        for (;;)
        {
            try
            {
                File.Copy(source, destination, overwrite: true);
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && DateTime.UtcNow < deadline)
            {
                // At 250 ms per try, the 15 s default allows about 60 attempts.
                System.Threading.Thread.Sleep(250);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still busy after patience, or a permission wall: park the old image aside
                // and put the new file at the original name. Parked <name>.mp-old leftovers
                // are swept by SweepParkedFiles.
                string parked = destination + ".mp-old";
                // File.Move does not overwrite, so an earlier parked file is removed first. If
                // that file is itself still locked, the delete fails quietly.
                try { File.Delete(parked); }
                catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { }
                // In that case an 8-character GUID fragment gives a fresh name. It still ends in
                // .mp-old, so the sweep finds it.
                if (File.Exists(parked))
                    parked = destination + "." + Guid.NewGuid().ToString("N")[..8] + ".mp-old";

                // Failures of this move, or of the copy after it, are not caught here. They reach
                // CopyOver, which reports the pass as failed.
                File.Move(destination, parked);
                File.Copy(source, destination, overwrite: true);
                return;
            }
        }
    }
}
