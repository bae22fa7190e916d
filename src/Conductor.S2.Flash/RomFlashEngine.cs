/*
 * Reads, erases and writes a classic ESP32's flash over a serial link by talking to its ROM loader
 * directly. Each public operation creates a fresh link from the factory and disposes it when done.
 * Probe, execute and read all connect the same way: enter the loader, confirm the chip by reading
 * one register, then try the faster baud. They then attach SPI flash at a fixed 4 MB before any
 * flash access. Erases are buffers of 0xFF sent through the normal write path. ResetAsync skips
 * all of that: it tries a loader reboot and then pulses RTS in every case that returns normally.
 */
using System.Globalization;

namespace Conductor.S2.Flash;

/// <summary>
/// The station's own flasher: classic ESP32 at 4 MB, no external tool.
///
/// The loader is entered at 115200 baud and then raised to the fast baud; if
/// the lead cannot hold it, the engine drops back to 115200 and enters the
/// loader again.
/// </summary>
public sealed class RomFlashEngine : IFlashEngine
{
    /// <summary>
    /// Called once per public operation with the port name; the default builds a SystemSerialLink.
    /// </summary>
    private readonly Func<string, ISerialLink> _linkFactory;
    private readonly int _fastBaud;
    /// <summary>
    /// How long to wait for the loader after the wire-driven reset before asking for the buttons;
    /// the default is 3 seconds.
    /// </summary>
    private readonly TimeSpan _wiredEntrySync;
    /// <summary>
    /// How long to wait once the user has been asked to press the buttons; the default is 20
    /// seconds.
    /// </summary>
    private readonly TimeSpan _buttonSync;

    /// <summary>
    /// The upload baud the loader is raised to after the handshake.
    /// </summary>
    public const int UploadBaud = 921600;

    private const int LoaderBaud = 115200;
    /// <summary>
    /// Address of the register read to identify the chip; the value read must equal
    /// ExpectedChipMagic.
    /// </summary>
    private const uint ClassicEsp32Magic = 0x40001000;
    private const uint ExpectedChipMagic = 0x00F01D83;

    public RomFlashEngine(
        Func<string, ISerialLink>? linkFactory = null,
        int fastBaud = UploadBaud,
        TimeSpan? wiredEntrySync = null,
        TimeSpan? buttonSync = null)
    {
        _linkFactory = linkFactory ?? (port => new SystemSerialLink(port));
        _fastBaud = fastBaud;
        _wiredEntrySync = wiredEntrySync ?? TimeSpan.FromSeconds(3);
        _buttonSync = buttonSync ?? TimeSpan.FromSeconds(20);
    }

    /// <inheritdoc />
    public async Task<FlashProbe> ProbeAsync(
        string port, IProgress<string> progress, CancellationToken ct)
    {
        using ISerialLink link = _linkFactory(port);
        RomProtocol rom = await ConnectAsync(link, progress, ct).ConfigureAwait(false);
        byte[] mac = await rom.ReadMacAsync(ct).ConfigureAwait(false);
        progress.Report("  MAC " + string.Join(
            ":", mac.Select(b => b.ToString("x2", CultureInfo.InvariantCulture))));

        // The flash must be attached and sized before the partition sector can be read.
        await PrepareFlashAsync(rom, ct).ConfigureAwait(false);
        progress.Report("  Reading the partition table at 0x8000...");
        byte[] sector = await rom.ReadFlashAsync(
            0x8000u, PartitionTable.SectorSize, progress, ct)
            .ConfigureAwait(false);

        // Holds both the raw sector and the layout PartitionTable.Identify derived from it, so a
        // caller can look at the bytes itself.
        return new FlashProbe
        {
            Mac = mac,
            Chip = "ESP32 (native loader)",
            PartitionSector = sector,
            Layout = PartitionTable.Identify(sector),
        };
    }

    /// <inheritdoc />
    public async Task ExecuteAsync(
        string port, RecoveryPlan plan, IProgress<string> progress, CancellationToken ct)
    {
        using ISerialLink link = _linkFactory(port);
        RomProtocol rom = await ConnectAsync(link, progress, ct).ConfigureAwait(false);
        await PrepareFlashAsync(rom, ct).ConfigureAwait(false);

        // Actions run in plan order, and an exception from any step stops the ones after it. A
        // kind not listed below passes through the switch without effect.
        foreach (FlashAction action in plan.Actions)
        {
            switch (action.Kind)
            {
                case FlashActionKind.EraseAll:
                    progress.Report("Erasing the entire flash (writing 0xFF)...");
                    // 4 * 1024 * 1024 = 4,194,304 bytes of 0xFF, matching the flash size set in
                    // PrepareFlashAsync.
                    await WriteErasedAsync(rom, 0, 4 * 1024 * 1024, progress, ct)
                        .ConfigureAwait(false);
                    break;

                case FlashActionKind.EraseRegion:
                    progress.Report(string.Format(
                        CultureInfo.InvariantCulture, "Erasing 0x{0:X} length 0x{1:X}...",
                        action.Offset, action.Length));
                    await WriteErasedAsync(rom, action.Offset, (int)action.Length,
                        progress, ct).ConfigureAwait(false);
                    break;

                case FlashActionKind.WriteArtefact:
                    // The null-forgiving operator relies on every WriteArtefact action carrying an
                    // artefact.
                    RecoveryArtefact artefact = action.Artefact!;
                    progress.Report($"Writing {artefact.Name} at 0x{action.Offset:X} ({artefact.Length:N0} bytes)...");
                    // The whole artefact is read into memory before it is sent.
                    byte[] bytes = await File.ReadAllBytesAsync(artefact.Path, ct)
                        .ConfigureAwait(false);
                    await rom.WriteFlashAsync(action.Offset, bytes, progress, ct)
                        .ConfigureAwait(false);
                    progress.Report("  verified by the chip's MD5.");
                    break;
            }
        }
    }

    /// <inheritdoc />
    public async Task<byte[]> ReadRegionAsync(
        string port, uint offset, int length, IProgress<string> progress, CancellationToken ct)
    {
        using ISerialLink link = _linkFactory(port);
        RomProtocol rom = await ConnectAsync(link, progress, ct).ConfigureAwait(false);
        await PrepareFlashAsync(rom, ct).ConfigureAwait(false);
        progress.Report(string.Format(
            CultureInfo.InvariantCulture, "  Reading 0x{0:X} length 0x{1:X}...",
            offset, length));
        return await rom.ReadFlashAsync(offset, length, progress, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task ResetAsync(string port, CancellationToken ct)
    {
        using ISerialLink link = _linkFactory(port);
        try
        {
            // Only the loader baud is used here, because no baud change is negotiated before the
            // reboot.
            link.Open(LoaderBaud);
            RomProtocol rom = new(link);
            await rom.SyncAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            await rom.RebootAsync(ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // No loader answered; the reset line below still restarts the board.
        }

        // Runs whether or not the loader answered, so a board already running its firmware is also
        // restarted. Exceptions other than TimeoutException skip this pulse.
        link.SetRts(true);
        await Task.Delay(120, ct).ConfigureAwait(false);
        link.SetRts(false);
    }

    private async Task<RomProtocol> ConnectAsync(
        ISerialLink link, IProgress<string> progress, CancellationToken ct)
    {
        // Always opens at 115200, because the handshake is done at that rate before any change.
        link.Open(LoaderBaud);
        RomProtocol rom = new(link);

        await EnterLoaderAsync(link, rom, progress, ct).ConfigureAwait(false);

        // A chip of the wrong family would otherwise fail halfway
        // through the plan rather than at the start.
        uint magic = await rom.ReadRegisterAsync(ClassicEsp32Magic, ct).ConfigureAwait(false);
        // Checking here stops a wrong chip before anything is written.
        if (magic != ExpectedChipMagic)
        {
            throw new InvalidOperationException(
                $"The chip on this lead is not a classic ESP32 (magic 0x{magic:X8}). " +
                "Every System 2 board is - check what the lead is plugged into.");
        }

        // With _fastBaud at or below 115200 the raise is skipped entirely. With the default 921600
        // a failed raise falls back: the host side returns to the loader baud first, because
        // EnterLoaderAsync syncs at whatever rate the link is open at.
        if (_fastBaud > LoaderBaud && !await TryRaiseBaudAsync(rom, progress, ct).ConfigureAwait(false))
        {
            // Back onto the loader baud, then start the loader again.
            link.ChangeBaud(LoaderBaud);
            await EnterLoaderAsync(link, rom, progress, ct).ConfigureAwait(false);
        }

        return rom;
    }

    /// <summary>
    /// Put the chip into its loader - the lead's own wires if they turn out to
    /// work, buttons if they do not.
    /// </summary>
    private async Task EnterLoaderAsync(
        ISerialLink link, RomProtocol rom, IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("  Trying the lead's own reset wires first...");
        // Drives the control lines in a fixed order: RTS high with DTR low for 100 ms, then DTR
        // high and RTS low for 50 ms, then DTR low.
        link.SetDtr(false);
        link.SetRts(true);
        await Task.Delay(100, ct).ConfigureAwait(false);
        link.SetDtr(true);
        link.SetRts(false);
        await Task.Delay(50, ct).ConfigureAwait(false);
        link.SetDtr(false);

        try
        {
            // A TimeoutException here only changes the route. If the button attempt also times
            // out, its TimeoutException reaches the caller.
            await rom.SyncAsync(_wiredEntrySync, ct).ConfigureAwait(false);
            progress.Report("  The board reset itself into the loader - no buttons needed.");
        }
        catch (TimeoutException)
        {
            progress.Report("  Connecting to the loader (hold BOOT, tap RESET, release BOOT)...");
            await rom.SyncAsync(_buttonSync, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns false when the lead cannot hold the fast baud rate.
    /// </summary>
    private async Task<bool> TryRaiseBaudAsync(
        RomProtocol rom, IProgress<string> progress, CancellationToken ct)
    {
        try
        {
            await rom.ChangeBaudAsync(_fastBaud, ct).ConfigureAwait(false);
            // Reading the identifying register again proves that data survives at the new rate. A
            // wrong value is turned into InvalidDataException so the filter below handles it like
            // a timeout.
            uint magic = await rom.ReadRegisterAsync(ClassicEsp32Magic, ct).ConfigureAwait(false);
            if (magic != ExpectedChipMagic)
            {
                throw new InvalidDataException(
                    $"Garbled answer at {_fastBaud} baud (magic 0x{magic:X8}).");
            }

            progress.Report($"  Loader answering at {_fastBaud:N0} baud.");
            return true;
        }
        catch (Exception ex) when (
            ex is TimeoutException ||
            ex is InvalidOperationException ||
            ex is InvalidDataException)
        {
            progress.Report(
                $"  This lead would not hold {_fastBaud:N0} baud - dropping back to {LoaderBaud:N0}. " +
                "It will be slower, and nothing else changes.");
            return false;
        }
    }

    private static async Task PrepareFlashAsync(RomProtocol rom, CancellationToken ct)
    {
        await rom.AttachSpiAsync(ct).ConfigureAwait(false);
        // This 4 MB size is fixed for every board this engine handles.
        await rom.SetFlashParametersAsync(4u * 1024 * 1024, ct).ConfigureAwait(false);
    }

    private static async Task WriteErasedAsync(
        RomProtocol rom, uint offset, int length, IProgress<string>? progress, CancellationToken ct)
    {
        // A region Length is cast to int before it reaches this allocation, so each erase
        // allocates its full length in memory at once.
        byte[] erased = new byte[length];
        erased.AsSpan().Fill(0xFF);
        await rom.WriteFlashAsync(offset, erased, progress, ct).ConfigureAwait(false);
    }
}
