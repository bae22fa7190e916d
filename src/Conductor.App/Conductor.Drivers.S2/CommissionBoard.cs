using System.Globalization;
using Conductor.S2.Config;

namespace Conductor.Drivers.S2;

/// <summary>
/// One S2 board as commissioning knows it: its wire id, product, names, address, and how a point is
/// thrown on it (how many channels take a throw, and the command for each road with <c>{ch}</c> for
/// the channel). A board with no address or no throw commands can be bound but moves nothing.
/// </summary>
public sealed record CommissionBoard(
    uint WireId,
    string Product,
    string Name,
    string Location,
    string? Ip,
    int ThrowChannels,
    string? Normal,
    string? Reverse,
    string? Hostname = null);

/// <summary>What the S2 product schemas say about throwing a point on a board.</summary>
public static class S2Boards
{
    /// <summary>
    /// The throw of a product: its channel count (the schema's repeated group) and the move
    /// commands to the ends the schema names <c>rangeLow</c> (normal) and <c>rangeHigh</c> (reverse).
    /// A schema without them gives no channels and no commands.
    /// </summary>
    public static (int ThrowChannels, string? Normal, string? Reverse) ThrowWireOf(ConfigSchema schema)
    {
        // The first group with a repeat is taken as the channel group; a schema with several
        // repeated groups uses only the first.
        var channels = schema.Groups.FirstOrDefault(g => g.Repeat is not null);
        // The doubled braces leave a literal "{ch}" in the command, such as "MV{ch}:" followed by
        // the end's move value. The point fills it in per channel when it throws.
        string? Move(string setting, int end) =>
            channels?.Fields.Any(f => f.Key == setting) == true
                ? string.Create(CultureInfo.InvariantCulture, $"MV{{ch}}:{end}")
                : null;
        var normal = Move("rangeLow", Servo8Wire.MoveLow);
        var reverse = Move("rangeHigh", Servo8Wire.MoveHigh);
        // Both ends must be present, or the board gets 0 channels. A schema naming only rangeLow
        // still reports its Normal command but throws nothing.
        return (normal is null || reverse is null ? 0 : channels!.Repeat!.Count, normal, reverse);
    }
}
