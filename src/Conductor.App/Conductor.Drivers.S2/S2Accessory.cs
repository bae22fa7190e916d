using System.Globalization;
using Conductor.Hal;
using Conductor.Model;

namespace Conductor.Drivers.S2;

/// <summary>A point on one channel of an S2 board: a throw is the board's command for that road, sent over its config session.</summary>
public sealed class S2Accessory : IAccessory
{
    private readonly S2Driver _driver;

    internal S2Accessory(S2Driver driver, CommissionBoard board, int channel)
    {
        _driver = driver;
        Board = board;
        Channel = channel;
        // Only the low 11 bits of the wire id go into the id, matching how the driver keys boards.
        // Wire ids 1 and 2049 give the same "s2:point:1.{channel}".
        Id = new DeviceId(string.Create(CultureInfo.InvariantCulture, $"s2:point:{board.WireId & 2047u}.{channel}"));
        DisplayName = string.Create(CultureInfo.InvariantCulture, $"{board.Name} ch {channel}");
    }

    internal CommissionBoard Board { get; }

    internal int Channel { get; }

    public DeviceId Id { get; }

    public string DisplayName { get; }

    public DeviceCapabilities Capabilities => DeviceCapabilities.Accessory | DeviceCapabilities.SlowActionFeedback;

    public DeviceState State => DeviceState.Online;

    /// <summary>The road last sent; the board reports the movement itself on its feedback vPort.</summary>
    public AccessoryPosition Position { get; private set; }

    /// <summary>
    /// Movement is reported by the board on its feedback vPort, not tracked here.
    /// </summary>
    public bool IsMoving => false;

    /// <summary>The command last sent to the board, or null before the first throw.</summary>
    public string? LastCommand { get; private set; }

    public async ValueTask SetPositionAsync(AccessoryPosition position, CancellationToken cancellationToken = default)
    {
        var fragment = position switch
        {
            AccessoryPosition.Normal => Board.Normal,
            AccessoryPosition.Reverse => Board.Reverse,
            _ => throw new ArgumentOutOfRangeException(nameof(position), position, "A point is thrown to Normal or Reverse."),
        };
        // AccessoryFor creates points only on boards with both commands, so the fragment is set
        // for the driver's own points.
        var command = fragment!.Replace("{ch}", Channel.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
        // With no address, nothing is sent and nothing is thrown. Position and LastCommand keep
        // their earlier values.
        if (Board.Ip is null)
        {
            return;
        }

        var session = await _driver.SessionForAsync(Board.Ip, cancellationToken).ConfigureAwait(false);
        await session.SendNowAsync(command).ConfigureAwait(false);
        // Both are set only after the send completes. A failed send leaves the last road and
        // command as they were.
        LastCommand = command;
        Position = position;
    }
}
