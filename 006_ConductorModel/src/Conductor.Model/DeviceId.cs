namespace Conductor.Model;

/// <summary>Identity of a hardware device, written <c>driver:kind:number</c> (<c>sim:turnout:1</c>).</summary>
public readonly record struct DeviceId(string Value)
{
    /// <summary>Reads an id; every colon-separated part must be present.</summary>
    public static DeviceId Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var parts = text.Trim().Split(':');
        if (parts.Length < 2 || parts.Any(string.IsNullOrWhiteSpace))
            throw new FormatException($"'{text}' is not a device id (driver:kind:number).");
        return new DeviceId(text.Trim());
    }

    public override string ToString() => Value;
}
