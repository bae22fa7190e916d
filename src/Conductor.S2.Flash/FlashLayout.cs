using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Conductor.S2.Flash;

/// <summary>What a board's partition table turned out to be.</summary>
public enum PartitionLayoutKind
{
    /// <summary>A table is there but fails its integrity check or matches no layout.</summary>
    Unknown,

    /// <summary>No table at all: the sector reads erased (0xFF).</summary>
    Missing,

    /// <summary>The original layout: two 1280 KB app slots.</summary>
    Legacy1280,

    /// <summary>The repartitioned layout: two 1536 KB app slots.</summary>
    Repart1536,
}

/// <summary>One of the two 4 MB flash layouts S2 boards run: where each region starts and how long it is.</summary>
public sealed record FlashLayout
{
    public required PartitionLayoutKind Kind { get; init; }

    /// <summary>The layout's id in manifests and depot names ("legacy1280", "repart1536").</summary>
    public required string ManifestId { get; init; }

    /// <summary>
    /// These fixed offsets are shared by both layouts; only the app slots and the filesystem
    /// differ. For Legacy1280, app1 starts at 0x10000 + 0x140000 = 0x150000 and ends at 0x290000,
    /// where the filesystem begins; 0x290000 + 0x170000 = 0x400000, which is 4 MB. For Repart1536,
    /// 0x10000 + 2 × 0x180000 = 0x310000, and 0x310000 + 0xF0000 = 0x400000.
    /// </summary>
    public uint BootloaderOffset { get; init; } = 0x1000;
    public uint PartitionTableOffset { get; init; } = 0x8000;
    public uint NvsOffset { get; init; } = 0x9000;
    public uint NvsLength { get; init; } = 0x5000;
    public uint OtaDataOffset { get; init; } = 0xE000;
    public uint App0Offset { get; init; } = 0x10000;
    /// <summary>
    /// Identify tells the layouts apart only by this value, so the two layouts must keep different
    /// slot lengths.
    /// </summary>
    public required uint AppSlotLength { get; init; }
    public required uint FilesystemOffset { get; init; }
    public required uint FilesystemLength { get; init; }

    public static FlashLayout Legacy1280 { get; } = new()
    {
        Kind = PartitionLayoutKind.Legacy1280, ManifestId = "legacy1280",
        AppSlotLength = 0x140000, FilesystemOffset = 0x290000, FilesystemLength = 0x170000,
    };

    public static FlashLayout Repart1536 { get; } = new()
    {
        Kind = PartitionLayoutKind.Repart1536, ManifestId = "repart1536",
        AppSlotLength = 0x180000, FilesystemOffset = 0x310000, FilesystemLength = 0xF0000,
    };

    /// <summary>The layout a manifest names, or null for none or an unknown id.</summary>
    public static FlashLayout? FromManifestId(string? manifestId) =>
        new[] { Legacy1280, Repart1536 }.FirstOrDefault(l => string.Equals(l.ManifestId, manifestId, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The ESP32 partition table sector at 0x8000: 32-byte entries (magic AA 50, type, subtype, offset, size,
/// label, flags), then an MD5 entry (EB EB, 14 x FF, MD5 of the entries), the rest erased.
/// </summary>
public static class PartitionTable
{
    public const int SectorSize = 0x1000;
    private const int EntrySize = 32;

    /// <summary>The table sector of a layout.</summary>
    public static byte[] Build(FlashLayout layout)
    {
        var sector = new byte[SectorSize];
        // The sector is pre-filled with 0xFF so that everything after the MD5 entry reads as
        // erased, and so that bytes 2..15 of the MD5 entry are already 0xFF.
        sector.AsSpan().Fill(0xFF);
        (byte Type, byte Subtype, uint Offset, uint Size, string Label)[] entries =
        [
            (1, 0x02, layout.NvsOffset, layout.NvsLength, "nvs"),
            (1, 0x00, layout.OtaDataOffset, 0x2000, "otadata"),
            (0, 0x10, layout.App0Offset, layout.AppSlotLength, "app0"),
            (0, 0x11, layout.App0Offset + layout.AppSlotLength, layout.AppSlotLength, "app1"),
            (1, 0x82, layout.FilesystemOffset, layout.FilesystemLength, "spiffs"),
        ];
        for (var i = 0; i < entries.Length; i++)
        {
            var e = sector.AsSpan(i * EntrySize, EntrySize);
            e[0] = 0xAA; e[1] = 0x50; e[2] = entries[i].Type; e[3] = entries[i].Subtype;
            BinaryPrimitives.WriteUInt32LittleEndian(e[4..], entries[i].Offset);
            BinaryPrimitives.WriteUInt32LittleEndian(e[8..], entries[i].Size);
            // Bytes 12..31 hold the 16-byte label and the 4 flag bytes, so all of them are zeroed
            // first. A label must stay within 16 bytes to leave the flags at zero.
            e.Slice(12, 20).Clear();
            Encoding.ASCII.GetBytes(entries[i].Label).CopyTo(e[12..]);
        }
        // The MD5 entry follows the last partition entry directly. With five entries it sits at
        // 0xA0, and its hash covers bytes 0x00..0x9F.
        var md5 = sector.AsSpan(entries.Length * EntrySize, EntrySize);
        md5[0] = 0xEB; md5[1] = 0xEB;
        MD5.HashData(sector.AsSpan(0, entries.Length * EntrySize)).CopyTo(md5[16..]);
        return sector;
    }

    /// <summary>Which layout a table sector holds: Missing when erased, Unknown when it fails its MD5 or matches no layout.</summary>
    public static PartitionLayoutKind Identify(ReadOnlySpan<byte> sector)
    {
        // An all-0xFF sector is a blank board, which is reported differently from a damaged table.
        if (sector.IndexOfAnyExcept((byte)0xFF) < 0)
        {
            return PartitionLayoutKind.Missing;
        }
        uint? app0 = null;
        // Entries are walked until the first record without the AA 50 magic. That record must be
        // the MD5 entry, and its hash must cover every byte before it.
        for (var at = 0; at + EntrySize <= sector.Length; at += EntrySize)
        {
            var e = sector.Slice(at, EntrySize);
            if (e[0] == 0xAA && e[1] == 0x50)
            {
                // Only app0's size decides the layout. The offsets and the other entries are never
                // compared.
                if (e[2] == 0 && e[3] == 0x10) app0 = BinaryPrimitives.ReadUInt32LittleEndian(e[8..]);
                continue;
            }
            var intact = e[0] == 0xEB && e[1] == 0xEB && MD5.HashData(sector[..at]).AsSpan().SequenceEqual(e[16..]);
            return intact && FlashLayout.Legacy1280.AppSlotLength == app0 ? PartitionLayoutKind.Legacy1280
                : intact && FlashLayout.Repart1536.AppSlotLength == app0 ? PartitionLayoutKind.Repart1536
                : PartitionLayoutKind.Unknown;
        }
        // A sector made entirely of entries, with no record after them, is reported as Unknown.
        return PartitionLayoutKind.Unknown;
    }
}

/// <summary>The names people are shown for the storage layouts.</summary>
public static class StorageNames
{
    public static string Of(PartitionLayoutKind kind) => kind switch
    {
        PartitionLayoutKind.Legacy1280 => "the original storage arrangement (1280 KB program space)",
        PartitionLayoutKind.Repart1536 => "the enlarged storage arrangement (1536 KB program space)",
        PartitionLayoutKind.Missing => "no storage arrangement (blank)",
        _ => "an unreadable storage arrangement",
    };
}
