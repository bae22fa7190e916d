using System.Collections.Generic;
using System.Linq;

namespace Conductor.S2.Config;

/// <summary>
/// The Route page's autonomous signal-mast settings. The pixel hardware has four
/// masts with six routes each; the LED driver board has two masts with three
/// routes each. A hardware change is stored on the board and takes effect after
/// the next reboot, and until then it is reported as <c>(reboot needed)</c>.
/// </summary>
public static class AutoSignalMasts
{
    public const int MaxMasts = 4;
    /// <summary>
    /// Six routes fit the low six bits of the feather mask, so a mask runs from 0 to 63.
    /// </summary>
    public const int MaxRoutes = 6;
    public const int DriverBoardRoutes = 3;
    public const int DriverBoardMasts = 2;

    /// <summary>
    /// Here and on the next line, any value other than 1, unknown ones included, is treated as the
    /// pixel hardware.
    /// </summary>
    public static int RoutesOn(int hardware) => hardware == 1 ? DriverBoardRoutes : MaxRoutes;
    public static int MastsOn(int hardware) => hardware == 1 ? DriverBoardMasts : MaxMasts;

    /// <summary>
    /// Only types 0 and 1 give a command; any other value gives null.
    /// </summary>
    public static string? SetHardware(int hardware) => hardware switch
    {
        0 => "ASIGHW:0",
        1 => "ASIGHW:1",
        _ => null,
    };

    /// <summary>
    /// The confirmation shown before the hardware type is changed.
    /// </summary>
    public static string HardwareWarning(int hardware)
    {
        // A value not listed in Hardware is labelled "unknown" rather than failing.
        var label = Hardware.FirstOrDefault(h => h.Value == hardware)?.Label ?? "unknown";
        return $"Change the hardware type to \"{label}\"?\n\n" +
               "This is stored on the board immediately and takes effect after the next reboot. " +
               "A wrong setting leaves the signal LEDs dark and the button not working until it is set back.";
    }

    /// <summary>
    /// True when the stored hardware differs from the running one — the Config page's
    /// "(reboot needed)".
    /// </summary>
    public static bool RebootPending(int running, int stored) => running != stored;

    /// <summary>Aspect types 2, 3 and 4, smallest first.</summary>
    public static readonly IReadOnlyList<SchemaChoice> AspectTypes =
    [
        new SchemaChoice(2, "2-aspect"),
        new SchemaChoice(3, "3-aspect"),
        new SchemaChoice(4, "4-aspect"),
    ];

    /// <summary>The control-mode list, in the firmware's numbering.</summary>
    public static readonly IReadOnlyList<SchemaChoice> ControlModes =
    [
        new SchemaChoice(0, "MAF"),    new SchemaChoice(1, "MAR"),    new SchemaChoice(2, "MAY-FA"),
        new SchemaChoice(3, "MAY-YY"), new SchemaChoice(4, "MAF-SD"),
    ];

    /// <summary>LED and incandescent signals.</summary>
    public static readonly IReadOnlyList<SchemaChoice> LampTypes =
    [
        new SchemaChoice(0, "LED"),
        new SchemaChoice(1, "Incandescent"),
    ];

    /// <summary>
    /// Discrete lamps against a compact RGB module.
    /// </summary>
    public static readonly IReadOnlyList<SchemaChoice> LampLayouts =
    [
        new SchemaChoice(0, "Discrete"),
        new SchemaChoice(1, "Compact RGB"),
    ];

    /// <summary>The two hardware types, named for what is on them rather than their numbers.</summary>
    public static readonly IReadOnlyList<SchemaChoice> Hardware =
    [
        new SchemaChoice(0, "WS2812B pixels (4 masts)"),
        new SchemaChoice(1, "LED driver board (2 masts)"),
    ];

    /// <summary>
    /// Whether a route's feather bit is set in the mask. Routes outside 1 to
    /// <see cref="MaxRoutes"/> have none.
    /// </summary>
    public static bool FeatherOn(int mask, int route) => route is >= 1 and <= MaxRoutes && (mask & (1 << (route - 1))) != 0;

    /// <summary>
    /// The mask with a route's feather bit set or cleared. A route outside 1 to
    /// <see cref="MaxRoutes"/> leaves the mask as it is.
    /// </summary>
    public static int WithFeather(int mask, int route, bool fitted)
    {
        // Routes are numbered from 1, so route 1 is bit 0.
        if (route is < 1 or > MaxRoutes) return mask;
        var bit = 1 << (route - 1);
        // Only the low MaxRoutes bits are kept, so bits above route 6 in the incoming mask are
        // dropped. Mask 65 with route 2 fitted gives 67, which is masked to 3.
        return (fitted ? mask | bit : mask & ~bit) & ((1 << MaxRoutes) - 1);
    }

    /// <summary>
    /// How many routes have anything configured at all — a feather, a held or clear
    /// source, or an indication.
    /// </summary>
    public static int RoutesConfigured(int mask, IReadOnlyList<(int held, int clear1, int clear2, int indication)> routes)
    {
        // A null list throws rather than counting as no routes configured.
        ArgumentNullException.ThrowIfNull(routes);
        var n = 0;
        // Entries past MaxRoutes are not counted. Entry i is route i + 1, and a feather bit counts
        // only for a route that has an entry.
        for (var i = 0; i < routes.Count && i < MaxRoutes; i++)
        {
            var (held, c1, c2, ind) = routes[i];
            if (FeatherOn(mask, i + 1) || held != 0 || c1 != 0 || c2 != 0 || ind != 0) n++;
        }
        return n;
    }

    /// <summary>
    /// Why a mast's phantom is not in use, or null if it is. A mast with a straight-next
    /// vPort set mirrors the signal ahead, so the phantom cascade is not used.
    /// </summary>
    public static string? PhantomIsIdle(int straightNextVPort) => straightNextVPort != 0
        ? "Disabled: this mast has a signal ahead wired (Straight next vPort is set), so it mirrors that real " +
          "signal and the phantom cascade is not used. Set Straight next vPort to 0 to make this a terminal mast " +
          "and enable the phantom."
        : null;
}
