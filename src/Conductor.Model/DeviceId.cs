namespace Conductor.Model;

/// <summary>Identity of a hardware device, written <c>driver:kind:number</c> (<c>sim:turnout:1</c>).</summary>
public readonly record struct DeviceId(string Value)
{
    /// <summary>
    /// The text is kept as given; nothing checks the driver:kind:number form.
    /// </summary>
    public static DeviceId Parse(string text) => new(text);

    public override string ToString() => Value;
}
