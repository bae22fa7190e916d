using System.IO;

namespace Conductor.S2.Flash;

/// <summary>How to invoke the flashing engine: an executable plus any arguments that precede ours.</summary>
public sealed record EsptoolInvocation(
    string Executable,
    IReadOnlyList<string> LeadingArguments,
    string Source);

/// <summary>
/// Finds the flashing engine. An explicit override wins; otherwise the pinned copy that ships with the host
/// is used, and PlatformIO's copy is a fallback.
/// </summary>
public static class EsptoolLocator
{
    /// <summary>The esptool version the host pins.</summary>
    public const string PinnedVersion = "4.11.0";

    public static EsptoolInvocation? Locate(out string whyNot)
    {
        var overridePath = Environment.GetEnvironmentVariable("CONDUCTOR_ESPTOOL");
        // A set override is final. If its file is missing, lookup fails rather than falling back
        // to the bundled or PlatformIO copy. A blank or whitespace value counts as unset.
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            if (File.Exists(overridePath))
            {
                whyNot = string.Empty;
                return new EsptoolInvocation(overridePath, Array.Empty<string>(), "CONDUCTOR_ESPTOOL");
            }

            whyNot = "CONDUCTOR_ESPTOOL points at " + overridePath + ", which does not exist.";
            return null;
        }

        // Resolved from the application's base directory, not the working directory, so it is
        // found wherever the host is launched from.
        var bundled = Path.Combine(AppContext.BaseDirectory, "tools", "esptool", "esptool.exe");
        if (File.Exists(bundled))
        {
            whyNot = string.Empty;
            return new EsptoolInvocation(bundled, Array.Empty<string>(), "bundled");
        }

        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var platformio = Path.Combine([user, ".platformio", "penv", "Scripts", "python.exe"]);
        var esptoolPy = Path.Combine([
            user, ".platformio", "packages", "tool-esptoolpy", "esptool.py"
        ]);
        // Both the interpreter and the script must exist. The script goes ahead of our arguments.
        if (File.Exists(platformio) && File.Exists(esptoolPy))
        {
            whyNot = string.Empty;
            return new EsptoolInvocation(platformio, new[] { esptoolPy }, "platformio");
        }

        whyNot = "No flashing engine found: no bundled esptool, no CONDUCTOR_ESPTOOL override, " +
                 "and no PlatformIO tool-esptoolpy package.";
        return null;
    }
}
