using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Conductor.S2.Depot;

/// <summary>What a RenlaVex image turned out to be.</summary>
public enum ImageSignatureState {
    /// <summary>No verifiable signature on it.</summary>
    Unsigned,

    /// <summary>The trailing block is there but the signature does not verify.</summary>
    Invalid,

    /// <summary>Verifies, but against a different key than the one baked in here.</summary>
    WrongKey,

    /// <summary>Signed with the RenlaVex key this tool carries.</summary>
    VerifiedOurs,

    /// <summary>Stored without a signature check; served as it is.</summary>
    Skipped,
}

/// <summary>
/// Recognises (and verifies) an ESP-IDF image with an RSA secure-boot v2 signature
/// block appended.
/// </summary>
public static partial class SecureBootV2 {
    private const int SectorSize = 0x1000;
    /// <summary>
    /// The CRC field ends at 1200, inside this 1216-byte slice.
    /// </summary>
    private const int BlockSize = 1216;
    private const byte BlockMagic = 0xE7;
    private const byte VersionRsa = 2;

    /// <summary>Verifies an image against the key in <see cref="RenlaVexFirmwareKey"/>.</summary>
    public static ImageSignatureState Verify(ReadOnlySpan<byte> image) => Verify(
        image, RenlaVexFirmwareKey.Modulus, RenlaVexFirmwareKey.Exponent);

    /// <summary>Minimal big-endian bytes of a value.</summary>
    private static byte[] MinimalBigEndian(uint value) {
        Span<byte> four = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(four, value);
        int skip = 0;
        while (skip < 3 && four[skip] == 0) skip++;
        return four[skip..].ToArray();
    }

    /// <summary>CRC-32 (reflected, 0xEDB88320).</summary>
    private static uint Crc32(ReadOnlySpan<byte> data) {
        // The all-ones start and the final inversion make this the common CRC-32. Dropping either
        // would reject every block.
        uint crc = 0xFFFF_FFFF;
        foreach (byte b in data) {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB8_8320 : crc >> 1;
        }
        return ~crc;
    }
}
