namespace Conductor.S2.Config;

/// <summary>
/// One S2 board a backup run targets (config-plan.md §8.1):
/// <c>conductor-s2 --backup-config --all</c> discovers these and iterates every
/// board found. Identity per §8.1's "board targeting" — DHCP-collision-safe
/// Hostnames make IP the likely identity (with CAN ID as a backup axis), so the
/// file naming strategy keys on whichever is set.
/// </summary>
public sealed record BackupTarget
{
    /// <summary>This board's current (ephemeral) DHCP IP. Required because
    /// discovery always yields it (the responding source address) and restore-
    /// time matching prefers Hostname ↔ IP.</summary>
    public required string Ip { get; init; }

    /// <summary>The board's current CAN ID, when the discovery survey recorded
    /// it — backup-time restore keys on it as a fallback when Hostname isn't
    /// accepted (config-plan.md §8.1 identity rules). Null when the source
    /// address wasn't authoritative at survey time.</summary>
    public uint? CanId { get; init; }

    /// <summary>The board's advertised hostname (fleet-DNS-derived ASCII label,
    /// config-plan.md §7.2), when known — the primary identity axis. Null for
    /// boards not yet renamed (still S26, hostname fallback per §7.8).</summary>
    public string? Hostname { get; init; }

    /// <summary>The board's S26 label (/NAME, config-plan.md §7.3). Display
    /// only — never the identity basis; a null here (the /NAME read coming
    /// back empty) is fine and doesn't gate discovery (D1).</summary>
    public string? Name { get; init; }

    /// <summary>Firmware major version (D26.3 confirmed: "the read byte,
    /// against the board's firmware-major policy"). Null when firmware isn't
    /// 26-branch — the plan doesn't support it, matching §8.1's
    /// "unsupported-firmware" backup status.</summary>
    public int? FirmwareMajor { get; init; }

    /// <summary>The board's MAC address as read from s2meta (RO); used in
    /// backup file naming and survey display, not in the Hello matching
    /// path (MAC is unverifiable per D26.5).</summary>
    public string? Mac { get; init; }
}
