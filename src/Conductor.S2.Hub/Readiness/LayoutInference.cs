using Conductor.S2.Depot;
using Conductor.S2.Flash;

namespace Conductor.S2.Hub;

/// <summary>
/// Reads which partition layout a board is on: the original one for a product that has only
/// that one, else the layout its status names, else the original one for a board whose firmware
/// predates reporting it; a board that reported nothing reads Unknown.
/// </summary>
public static class LayoutInference
{
    /// <summary>The reading for one board.</summary>
    public sealed record Identity(PartitionLayoutKind Layout);

    /// <summary>
    /// Order matters. A product without layout twins, or a folder the catalogue lacks, is
    /// Legacy1280 whatever its status says. Only a board that reported neither layout nor firmware
    /// major reads Unknown.
    /// </summary>
    public static Identity Infer(string folder, int? firmwareMajor, string? statusLayout)
    {
        if (FirmwareCatalogue.ByFolder(FirmwareCatalogue.BuiltIn, folder) is not { HasLayoutTwins: true })
            return new(PartitionLayoutKind.Legacy1280);
        if (FlashLayout.FromManifestId(statusLayout) is { } reported)
            return new(reported.Kind);
        return new(firmwareMajor is null ? PartitionLayoutKind.Unknown : PartitionLayoutKind.Legacy1280);
    }
}
