namespace Conductor.S2.Flash;

/// <summary>
/// Picks the engine the Flash-mode buttons run.
///
/// The built-in ROM-loader protocol is the default. Set CONDUCTOR_ESPTOOL to
/// the path of an esptool executable and every read, erase and write goes
/// through it instead.
///
/// The two sit behind the same <see cref="IFlashEngine"/> so nothing above the
/// engine knows which one is doing the work.
/// </summary>
public static class FlashEngines
{
    public static IFlashEngine CreateDefault(out string description)
    {
        // The override only applies when the variable names a file that exists. A blank value or a
        // wrong path falls back to the built-in engine without any warning.
        string? escapeHatch = Environment.GetEnvironmentVariable("CONDUCTOR_ESPTOOL");
        if (!string.IsNullOrWhiteSpace(escapeHatch) && File.Exists(escapeHatch))
        {
            description = "esptool override (" + escapeHatch + ")";
            // esptool is run at the same upload baud the built-in engine raises the loader to.
            return new EsptoolEngine(
                new EsptoolInvocation(escapeHatch, Array.Empty<string>(), "override"),
                new SystemProcessRunner(),
                RomFlashEngine.UploadBaud);
        }

        description = "built-in loader engine (self-contained)";
        return new RomFlashEngine();
    }
}
