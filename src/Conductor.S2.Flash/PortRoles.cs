using System.IO.Ports;
using System.Text.Json;

namespace Conductor.S2.Flash;

/// <summary>What a serial port has proved to be on this PC.</summary>
public enum PortRole
{
    Unknown,

    /// <summary>A programming lead: a board's ROM loader answered on it.</summary>
    Programming,

    /// <summary>The USB-CAN adaptor: it was heard on the layout's bus.</summary>
    CanAdaptor,
}

/// <summary>The roles ports have earned, kept in <c>&lt;home&gt;/port-roles.json</c>.</summary>
public sealed class PortRoles(string homeDirectory)
{
    private readonly string _path = Path.Combine(homeDirectory, "port-roles.json");

    /// <summary>
    /// A port that was never recorded, or a file that is missing or unreadable, gives Unknown.
    /// </summary>
    public PortRole RoleOf(string port) => Load().GetValueOrDefault(port, PortRole.Unknown);

    /// <summary>Files the port under the role; throws IOException or UnauthorizedAccessException when the file cannot be written.</summary>
    public void Record(string port, PortRole role)
    {
        var roles = Load();
        roles[port] = role;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The whole file is rewritten with every role recorded so far, plus this one.
        File.WriteAllText(_path, JsonSerializer.Serialize(roles));
    }

    private Dictionary<string, PortRole> Load()
    {
        try
        {
            // The lookup is case-insensitive, so "COM3" and "com3" count as the same port. A file
            // holding JSON null gives an empty map.
            return new(JsonSerializer.Deserialize<Dictionary<string, PortRole>>(File.ReadAllText(_path)) ?? [],
                StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }
}

/// <summary>One USB-serial device: its port, its bridge chip, its USB id and its description.</summary>
public sealed record UsbSerialCandidate(string Port, string Bridge, string HardwareId, string Description);

/// <summary>A device with the role it holds and the label it is shown under.</summary>
public sealed record RoledCandidate(UsbSerialCandidate Candidate, PortRole Role, string Label);

/// <summary>The ports seen, why one was chosen (or none), and the one chosen.</summary>
public sealed record PortPick(IReadOnlyList<RoledCandidate> Candidates, string Explanation, UsbSerialCandidate? Chosen);

/// <summary>Chooses the programming lead among the attached USB-serial devices.</summary>
public static class PortPicker
{
    /// <summary>
    /// A port named on the command line is taken as given. Otherwise the lead is the one proved a
    /// programming lead, or the only lead attached; the CAN adaptor is never chosen.
    /// </summary>
    public static PortPick Pick(IReadOnlyList<UsbSerialCandidate> candidates, PortRoles? roles, string? canScopePort, string? port)
    {
        var attached = AttachedHardware.Classify(candidates, roles, canScopePort);
        IReadOnlyList<RoledCandidate> seen = [.. attached.Leads, .. attached.CanAdaptors];
        // A port named on the command line wins even when it is recorded as the CAN adaptor. If it
        // is not attached at all, a bare candidate with an empty bridge, id and description stands
        // in.
        if (port is not null)
        {
            return new PortPick(seen, $"port: {port} (named on the command line).",
                candidates.FirstOrDefault(c => string.Equals(c.Port, port, StringComparison.OrdinalIgnoreCase))
                    ?? new UsbSerialCandidate(port, "", "", ""));
        }
        if (!attached.HasLead)
        {
            return new PortPick(seen, AttachedHardware.LeadMissing, null);
        }
        // Only the first lead's role is checked. With several leads attached and the first one not
        // proven, no lead is chosen.
        var lead = attached.Leads[0];
        return lead.Role == PortRole.Programming || attached.Leads.Count == 1
            ? new PortPick(seen, $"port: {lead.Label}", lead.Candidate)
            : new PortPick(seen, $"{attached.Leads.Count} possible leads are attached and none has answered as one yet.", null);
    }
}

/// <summary>
/// Lists the USB-serial devices attached: on Linux from <c>/sys/class/tty</c> with their USB ids, elsewhere
/// the serial ports the system names.
/// </summary>
public sealed class WindowsUsbSerialEnumerator
{
    public IReadOnlyList<UsbSerialCandidate> Enumerate()
    {
        // When this directory is absent, every port the system names is listed in sorted order,
        // with no bridge or USB id.
        const string ttys = "/sys/class/tty";
        if (!Directory.Exists(ttys))
        {
            return [.. SerialPort.GetPortNames().Order().Select(p => new UsbSerialCandidate(p, "", "", ""))];
        }
        var found = new List<UsbSerialCandidate>();
        foreach (var tty in Directory.EnumerateDirectories(ttys).Order())
        {
            // The USB device directory, holding idVendor and idProduct, sits two levels above the tty's device.
            var usb = Path.Combine(tty, "device", "..", "..");
            // TTYs with no USB vendor and product files above them are skipped.
            if (Read(usb, "idVendor") is not { } vendor || Read(usb, "idProduct") is not { } product)
            {
                continue;
            }
            var bridge = vendor switch { "1a86" => "CH340", "10c4" => "CP210x", "0403" => "FTDI", _ => "USB serial" };
            found.Add(new UsbSerialCandidate("/dev/" + Path.GetFileName(tty), bridge,
                $"VID_{vendor.ToUpperInvariant()}&PID_{product.ToUpperInvariant()}", Read(usb, "product") ?? ""));
        }
        return found;
    }

    private static string? Read(string directory, string name)
    {
        var path = Path.Combine(directory, name);
        // Trim strips the trailing newline that sysfs values end with.
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }
}
