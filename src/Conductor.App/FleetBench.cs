using Conductor.S2.Emulation;

namespace Conductor.App;

/// <summary>
/// A default emulated bench for when no real boards answer. It puts a fixed roster of boards on a
/// virtual bus. Every feature built on the roster then has something to draw, instead of showing
/// empty board cards and looking broken.
/// </summary>
public static class FleetBench
{
    /// <summary>
    /// Builds the seeded demo bench on the given bus with up to boardCount boards. timeCompression
    /// is handed to the bench unchanged.
    /// </summary>
    public static EmulatedBench BuildDefault(VirtualBus bus, int boardCount, int timeCompression)
    {
        // Seeded rather than clock-seeded: two runs of the same command reach the same demo.
        var bench = new EmulatedBench(bus, seed: 2026, timeCompression: timeCompression);

        // Order matters: smaller board counts keep only the leading entries. Moving an entry
        // changes which boards a short bench shows.
        EmulatedBoardConfig[] boards =
        {
            new() { CanId = 0x0D6, ProductId = 5, Ip = "192.168.1.40", FirmwareMajor = 27, Hostname = "servos", Location = "platform end" },
            new() { CanId = 0x195, ProductId = 10, Ip = "192.168.1.60", FirmwareMajor = 31, BetaBuild = 2, Hostname = "panel", Location = "control desk" },
            new() { CanId = 0x262, ProductId = 22, Ip = "192.168.1.61", FirmwareMajor = 12, Hostname = "signals", AspectReassert = (900, 3) },
            // One board that reports its state as a dump of these virtual ports.
            new() { CanId = 0x12C, ProductId = 3, Ip = "192.168.1.70", FirmwareMajor = 8, Hostname = "kato", StateDumpVPorts = new[] { 256, 257, 258 } },
            new() { CanId = 0x26C, ProductId = 20, Ip = "192.168.1.62", FirmwareMajor = 9, Hostname = "leds" },
            new() { CanId = 0x3B6, ProductId = 18, Ip = "192.168.1.90", FirmwareMajor = 4, Hostname = "netmon" },
            new() { CanId = 0x1F6, ProductId = 17, Ip = "192.168.1.42", FirmwareMajor = 28, Hostname = "solenoid", Location = "yard throat" },
            new() { CanId = 0x32A, ProductId = 8, Ip = "192.168.1.43", FirmwareMajor = 31, Hostname = "relays", Location = "shed lighting" },
            new() { CanId = 0x32F, ProductId = 16, Ip = "192.168.1.45", FirmwareMajor = 34, Hostname = "mini", Location = "signal box" },
            new() { CanId = 0x334, ProductId = 1, Ip = "192.168.1.46", FirmwareMajor = 32, Hostname = "inputs", Location = "detection bus" },
            new() { CanId = 0x33E, ProductId = 2, Ip = "192.168.1.47", FirmwareMajor = 32, Hostname = "outputs", Location = "lamp bus" },
            new() { CanId = 0x348, ProductId = 11, Ip = "192.168.1.48", FirmwareMajor = 25, Hostname = "dcc", Location = "command station" },
            new() { CanId = 0x352, ProductId = 14, Ip = "192.168.1.49", FirmwareMajor = 20, Hostname = "routes", Location = "halfway halt" },
            new() { CanId = 0x35C, ProductId = 23, Ip = "192.168.1.50", FirmwareMajor = 12, Hostname = "bridge", Location = "under the baseboard" },
            new() { CanId = 0x25E, ProductId = 6, Ip = "192.168.1.51", FirmwareMajor = 43, Hostname = "rfidreader", Location = "goods loop" },
            new() { CanId = 0x2C3, ProductId = 7, Ip = "192.168.1.52", FirmwareMajor = 16, Hostname = "rfiddisplay", Location = "platform 3" }
        };

        // Boards go on in array order, so a count of 3 gives servos, panel and signals. A count
        // above the sixteen listed gives all sixteen. Zero or a negative count gives a bench with
        // no boards, because Take yields nothing for those.
        foreach (var board in boards.Take(Math.Min(boardCount, boards.Length)))
            bench.AddBoard(board);

        return bench;
    }
}
