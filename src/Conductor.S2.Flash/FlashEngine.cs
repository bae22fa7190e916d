namespace Conductor.S2.Flash;

/// <summary>Reads, erases and writes a board's flash over its programming lead.</summary>
public interface IFlashEngine
{
    Task<FlashProbe> ProbeAsync(string port, IProgress<string> progress, CancellationToken ct);

    Task ExecuteAsync(string port, RecoveryPlan plan, IProgress<string> progress, CancellationToken ct);

    Task<byte[]> ReadRegionAsync(string port, uint offset, int length, IProgress<string> progress, CancellationToken ct);

    Task ResetAsync(string port, CancellationToken ct);
}

/// <summary>What a probe found on the lead: the chip, its MAC and its partition table.</summary>
public sealed record FlashProbe
{
    public required byte[] Mac { get; init; }
    public required string Chip { get; init; }
    public required byte[] PartitionSector { get; init; }
    public required PartitionLayoutKind Layout { get; init; }

    /// <summary>The last three MAC bytes in lower-case hex, as board hostnames end ("serv8-a1c604").</summary>
    public string MacTail => Convert.ToHexStringLower(Mac[^3..]);
}

/// <summary>
/// EsptoolEngine runs actions grouped by kind, EraseAll first, then EraseRegion, then
/// WriteArtefact, whatever order the plan lists them in.
/// </summary>
public enum FlashActionKind
{
    EraseAll,
    EraseRegion,
    WriteArtefact,
}

/// <summary>The role of one file in a recovery bundle.</summary>
public enum ArtefactKind
{
    Bootloader,
    PartitionTable,

    /// <summary>boot_app0.bin, written over the OTA data so the board boots app slot 0.</summary>
    BootSlot,

    /// <summary>The firmware image.</summary>
    Application,
    Filesystem,
}

public enum RecoveryOperation
{
    WipeStorage,
    EraseEverything,
    FactoryReset,
    Recover,
    InstallVersion,
}

/// <summary>One file a recovery writes, with the hash it was checked against.</summary>
public sealed record RecoveryArtefact
{
    public required ArtefactKind Kind { get; init; }
    public required string Name { get; init; }
    public required string Path { get; init; }
    public required string Sha256 { get; init; }
    public required long Length { get; init; }
}
