namespace Conductor.S2.Emulation;

/// <summary>
/// One emulated board on Wi-Fi, as <see cref="EmulatedWifiFleetApi"/> serves it: who it says it is
/// on <c>/api/status</c>, the row it gives in <c>/api/boards</c>, and the product and stored CAN id its
/// <c>/api/settings/export</c> carries.
/// </summary>
public sealed class EmulatedWifiBoard
{
    /// <summary>The address the board answers at.</summary>
    public required string Ip { get; init; }

    /// <summary>
    /// Names the board's row in /api/boards, where every canId is 0.
    /// </summary>
    public required string Hostname { get; init; }

    /// <summary>The product name the board reports in <c>/api/boards</c>.</summary>
    public required string Product { get; init; }

    /// <summary>The product its settings export names, where that differs from <see cref="Product"/>.</summary>
    public string? ExportProduct { get; init; }

    /// <summary>
    /// Empty unless set; reported as-is in status, boards and export.
    /// </summary>
    public string Location { get; init; } = "";

    public int SwVersion { get; init; }

    /// <summary>The CAN id held in the board's stored settings (not a running CAN id: the board is on Wi-Fi).</summary>
    public uint StoredCanId { get; init; }
}
