namespace Conductor.S2.Flash;

using System.Globalization;
using System.Text;

public sealed record FlashAction
{
    public required FlashActionKind Kind { get; init; }

    /// <summary>The flash offset this action writes or erases from. Zero for an erase-all.</summary>
    public uint Offset { get; init; }

    /// <summary>The erased length, for an erase region.</summary>
    public uint Length { get; init; }

    /// <summary>The artefact behind a write; null for an erase.</summary>
    public RecoveryArtefact? Artefact { get; init; }

    /// <summary>
    /// WriteArtefact needs an Artefact whose Sha256 has at least 12 characters. Every other kind,
    /// EraseAll included, prints as erasing the entire flash.
    /// </summary>
    public string Describe() => Kind switch
    {
        FlashActionKind.WriteArtefact =>
            string.Create(CultureInfo.InvariantCulture,
                $"write  0x{Offset:X6}  {Artefact!.Name,-18} {Artefact.Length,9:N0} bytes  sha256 {Artefact.Sha256[..12]}..."),
        FlashActionKind.EraseRegion =>
            string.Create(CultureInfo.InvariantCulture,
                $"erase  0x{Offset:X6}  length 0x{Length:X}"),
        _ => "erase  entire flash",
    };
}

/// <summary>
/// A fully-resolved recovery operation. Building one is pure: it reads the
/// requested operation, the detected layout and the bundle, and nothing else.
/// </summary>
public sealed record RecoveryPlan
{
    public required RecoveryOperation Operation { get; init; }

    /// <summary>The bundle being installed. Null for the two erase operations.</summary>
    public RecoveryBundle? Bundle { get; init; }

    /// <summary>What was found on the board.</summary>
    public required PartitionLayoutKind DetectedLayout { get; init; }

    /// <summary>The layout the plan writes to, resolved from the bundle or, for an erase, from the board.</summary>
    public required FlashLayout TargetLayout { get; init; }

    /// <summary>True when the target layout is not the one found on the board.</summary>
    public bool CrossesLayout { get; init; }

    public required IReadOnlyList<FlashAction> Actions { get; init; }

    /// <summary>
    /// Whether a completed plan leaves device settings readable. False for
    /// every path that erases flash.
    /// </summary>
    public bool PreservesSettings { get; init; }

    /// <summary>
    /// Whether a completed plan leaves the board needing a firmware install
    /// before it boots. True only for a plain erase of the entire flash, which
    /// writes nothing afterwards.
    /// </summary>
    public bool LeavesBoardBlank { get; init; }

    /// <summary>The sentence the operator must type, or null when no confirmation is required.</summary>
    public string? ConfirmationSentence { get; init; }

    public string Describe()
    {
        var builder = new StringBuilder();
        foreach (FlashAction action in Actions)
        {
            builder.Append("  ").AppendLine(action.Describe());
        }
        return builder.ToString();
    }
}

/// <summary>
/// Turns an operation, the board's detected layout and an optional bundle into
/// a <see cref="RecoveryPlan"/>. Stateless, so it is tested without a board.
/// </summary>
public static class RecoveryPlanner
{
    public static RecoveryPlan Build(RecoveryOperation operation, PartitionLayoutKind detected,
        RecoveryBundle? bundle)
    {
        // The three install operations differ only in whether the whole flash is erased first.
        // Required throws before anything is built when the bundle is null.
        return operation switch
        {
            RecoveryOperation.WipeStorage => BuildWipe(detected),
            RecoveryOperation.EraseEverything => BuildEraseEverything(detected),
            RecoveryOperation.FactoryReset => BuildInstall(operation, detected, Required(bundle), eraseAllFirst: true),
            RecoveryOperation.Recover => BuildInstall(operation, detected, Required(bundle), eraseAllFirst: false),
            RecoveryOperation.InstallVersion => BuildInstall(operation, detected, Required(bundle), eraseAllFirst: false),
            _ => throw new ArgumentOutOfRangeException(nameof(operation)),
        };
    }

    /// <summary>True for the two operations that take no bundle.</summary>
    public static bool ErasesOnly(RecoveryOperation operation)
        => operation is RecoveryOperation.WipeStorage or RecoveryOperation.EraseEverything;

    private static RecoveryBundle Required(RecoveryBundle? bundle)
        => bundle ?? throw new ArgumentNullException(nameof(bundle),
            "This operation installs firmware and needs a bundle.");

    /// <summary>
    /// Erase NVS and SPIFFS only.
    ///
    /// Needs the partition table, because it must not touch the firmware in
    /// the slot either side of the filesystem and must know where those are.
    /// </summary>
    private static RecoveryPlan BuildWipe(PartitionLayoutKind detected)
    {
        // Missing and Unknown both throw here. No layout is guessed, because erasing at the wrong
        // offsets would hit firmware.
        FlashLayout layout = LayoutFor(detected)
            ?? throw new InvalidOperationException(
                "Wipe storage needs a readable partition table. Use Recover: it writes a fresh table "
                + "and a fresh filesystem, and settings are already gone.");

        // NVS is erased first, then the filesystem. The bootloader, table, otadata and app slots
        // are left untouched.
        var actions = new List<FlashAction>
        {
            new()
            {
                Kind = FlashActionKind.EraseRegion,
                Offset = layout.NvsOffset,
                Length = layout.NvsLength,
            },
            new()
            {
                Kind = FlashActionKind.EraseRegion,
                Offset = layout.FilesystemOffset,
                Length = layout.FilesystemLength,
            },
        };

        return new RecoveryPlan
        {
            Operation = RecoveryOperation.WipeStorage,
            DetectedLayout = detected,
            TargetLayout = layout,
            Actions = actions,
            PreservesSettings = false,
            ConfirmationSentence = "wipe all stored settings on this board",
        };
    }

    /// <summary>
    /// Erase the entire flash and write nothing. Settings are erased along with
    /// everything else, and the board needs a firmware install afterwards
    /// (see <see cref="RecoveryPlan.LeavesBoardBlank"/>).
    /// </summary>
    private static RecoveryPlan BuildEraseEverything(PartitionLayoutKind detected)
    {
        // An unreadable table falls back to Legacy1280. EraseAll uses no offsets, so this layout
        // only shows up in the plan.
        FlashLayout layout = LayoutFor(detected) ?? FlashLayout.Legacy1280;
        return new RecoveryPlan
        {
            Operation = RecoveryOperation.EraseEverything,
            DetectedLayout = detected,
            TargetLayout = layout,
            Actions = new[] { new FlashAction { Kind = FlashActionKind.EraseAll } },
            PreservesSettings = false,
            LeavesBoardBlank = true,
            ConfirmationSentence = "erase the entire flash on this board",
        };
    }

    private static RecoveryPlan BuildInstall(RecoveryOperation operation, PartitionLayoutKind detected,
        RecoveryBundle bundle, bool eraseAllFirst)
    {
        FlashLayout target = bundle.Layout;
        // The plan crosses layouts only when a layout was recognised and it differs. A Missing or
        // Unknown board never counts as crossing.
        bool crosses = LayoutFor(detected) is { } found && found.Kind != target.Kind;
        var actions = new List<FlashAction>();

        // The five artefacts at the offsets the bundle recorded. Nothing here
        // is invented: a layout with nothing in it between these offsets is
        // exactly what the bundle says.
        void Write(ArtefactKind kind, uint offset)
        {
            if (!bundle.Artefacts.TryGetValue(kind, out RecoveryArtefact? artefact))
            {
                throw new InvalidOperationException(
                    $"The bundle for {bundle.ProductFolder} v{bundle.Version} is missing its {kind} artefact.");
            }
            actions.Add(new FlashAction { Kind = FlashActionKind.WriteArtefact, Offset = offset, Artefact = artefact });
        }

        // The erase-all goes first so that every write after it lands on erased flash.
        if (eraseAllFirst)
        {
            actions.Add(new FlashAction { Kind = FlashActionKind.EraseAll });
        }

        Write(ArtefactKind.Bootloader, target.BootloaderOffset);
        Write(ArtefactKind.PartitionTable, target.PartitionTableOffset);
        // The BootSlot artefact goes to the otadata offset, 0xE000 in both layouts.
        Write(ArtefactKind.BootSlot, target.OtaDataOffset);
        Write(ArtefactKind.Application, target.App0Offset);
        Write(ArtefactKind.Filesystem, target.FilesystemOffset);

        // A redundant check on top of the bundle's own bounds validation: no
        // composed write may land inside the NVS partition, which would throw
        // settings away on a path that otherwise promises to keep them.
        foreach (FlashAction action in actions.Where(a => a.Kind == FlashActionKind.WriteArtefact))
        {
            uint start = action.Offset;
            // The end is exclusive, and NVS spans 0x9000..0xE000. A 0x1000-byte table at 0x8000
            // ends at exactly 0x9000, so it passes. A bootloader at 0x1000 longer than 0x8000
            // bytes would be refused.
            uint end = start + (uint)action.Artefact!.Length;
            if (start < target.NvsOffset + target.NvsLength && end > target.NvsOffset)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Refusing a plan that writes into NVS: {0} at 0x{1:X} runs to 0x{2:X}.",
                    action.Artefact!.Name, start, end));
            }
        }

        // Naming in the confirmation is a refusal gate on the path that throws
        // settings away. The other install paths keep settings, so they need
        // no confirmation.
        string? confirmation = eraseAllFirst ? $"factory reset this {bundle.ProductName}" : null;

        return new RecoveryPlan
        {
            Operation = operation,
            Bundle = bundle,
            DetectedLayout = detected,
            TargetLayout = target,
            CrossesLayout = crosses,
            Actions = actions,
            PreservesSettings = !eraseAllFirst,
            ConfirmationSentence = confirmation,
        };
    }

    private static FlashLayout? LayoutFor(PartitionLayoutKind kind) => kind switch
    {
        PartitionLayoutKind.Legacy1280 => FlashLayout.Legacy1280,
        PartitionLayoutKind.Repart1536 => FlashLayout.Repart1536,
        _ => null,
    };
}
