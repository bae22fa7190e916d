namespace Conductor.App;

/// <summary>
/// Conductor's own folder under the user's profile (<c>~/.s2conductor</c>):
/// licence, consents, depot, backups and reports all live below it.
/// </summary>
public static class ConductorHome
{
    /// <summary>The folder, created when absent.</summary>
    public static string Resolve()
    {
        var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".s2conductor");
        // CreateDirectory does nothing when the folder already exists, so every call returns the
        // path.
        Directory.CreateDirectory(home);
        return home;
    }
}
