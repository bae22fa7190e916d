using System.Linq;

namespace Conductor.S2.Flash;

/// <summary>
/// Drives the flash pipeline end to end with no hardware: reads return synthetic content, erases leave a
/// blank sector, writes are recorded, and resets succeed instantly. Plans carry the same artefacts the
/// hardware path uses, so exercising the emulator exercises the real shape of the plan.
/// </summary>
public sealed class EmulatedFlashEngine : IFlashEngine
{
    private readonly byte[] _mac;

    /// <summary>Plans executed, in order, so the test can prove what would have been written.</summary>
    public List<RecoveryPlan> Executed { get; } = new();

    public EmulatedFlashEngine(PartitionLayoutKind layout, byte[]? mac = null)
    {
        Layout = layout;
        // A fixed default keeps probes repeatable when no MAC is given.
        _mac = mac ?? new byte[] { 0x24, 0x6F, 0x28, 0xA1, 0xC6, 0x04 };
    }

    /// <summary>The layout the emulated board is currently presenting; writes and erases change it.</summary>
    public PartitionLayoutKind Layout { get; private set; }

    public Task<FlashProbe> ProbeAsync(string port, IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("  Connecting (emulated board)...");
        // Unknown presents a table that fails integrity. Missing and any other kind present an
        // erased sector.
        var sector = Layout switch
        {
            PartitionLayoutKind.Legacy1280 => PartitionTable.Build(FlashLayout.Legacy1280),
            PartitionLayoutKind.Repart1536 => PartitionTable.Build(FlashLayout.Repart1536),
            PartitionLayoutKind.Unknown => Corrupted(),
            _ => Blank()
        };
        return Task.FromResult(new FlashProbe
        {
            Mac = _mac,
            Chip = "ESP32-D0WD-V3 (emulated)",
            PartitionSector = sector,
            Layout = PartitionTable.Identify(sector)
        });
    }

    public Task ExecuteAsync(string port, RecoveryPlan plan, IProgress<string> progress, CancellationToken ct)
    {
        Executed.Add(plan);
        foreach (var action in plan.Actions)
        {
            progress.Report($"  [emulated] {action.Describe()}");
        }

        // A plan that writes an artefact moves the board to its target layout even if it also
        // erases. Only a plan that leaves the board blank makes it Missing. Any other plan leaves
        // the layout unchanged.
        if (plan.Actions.Any(a => a.Kind == FlashActionKind.WriteArtefact))
        {
            Layout = plan.TargetLayout.Kind;
        }
        else if (plan.LeavesBoardBlank)
        {
            Layout = PartitionLayoutKind.Missing;
        }

        return Task.CompletedTask;
    }

    public Task<byte[]> ReadRegionAsync(
        string port, uint offset, int length, IProgress<string> progress, CancellationToken ct)
    {
        progress.Report($"  [emulated] reading 0x{offset:X} length 0x{length:X}");
        var data = new byte[length];
        if (Layout == PartitionLayoutKind.Missing)
        {
            data.AsSpan().Fill(0xFF);
        }
        else
        {
            // Each byte is the low byte of its own address, so a read's content is predictable
            // from its offset. For example, offset 0x1000 with i = 3 gives 0x03.
            for (var i = 0; i < data.Length; i++) data[i] = (byte)((offset + i) & 0xFF);
        }

        return Task.FromResult(data);
    }

    public Task ResetAsync(string port, CancellationToken ct) => Task.CompletedTask;

    /// <summary>Erased flash reads as 0xFF throughout.</summary>
    private static byte[] Blank()
    {
        var sector = new byte[4096];
        sector.AsSpan().Fill(0xFF);
        return sector;
    }

    /// <summary>A record that fails integrity identifies as Unknown, never as a layout.</summary>
    private static byte[] Corrupted()
    {
        var sector = PartitionTable.Build(FlashLayout.Legacy1280);
        // Flipping one bit of a valid table is enough to make the record fail integrity.
        sector[8] ^= 0x10;
        return sector;
    }
}
