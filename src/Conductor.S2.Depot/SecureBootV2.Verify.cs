using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Conductor.S2.Depot;

/// <summary>
/// The checking half: the signature sector is the image's last 4 KiB, its first block laid out as ESP-IDF
/// writes it - magic E7, version 02, the image's SHA-256 at 4, the RSA-3072 modulus (little-endian) at 36,
/// the exponent at 420, the RSA-PSS/SHA-256 signature (little-endian) at 812 and a CRC-32 of the 1196
/// bytes before it at 1196.
/// </summary>
public static partial class SecureBootV2 {
    private const int KeyBytes = 384;

    /// <summary>Verifies an image's signature block against the key given by its modulus and exponent.</summary>
    public static ImageSignatureState Verify(ReadOnlySpan<byte> image, byte[] modulus, int exponent) {
        // An image shorter than two sectors, or not a whole number of sectors, cannot hold a
        // trailing signature sector, so it counts as unsigned rather than invalid.
        if (image.Length < 2 * SectorSize || image.Length % SectorSize != 0)
            return ImageSignatureState.Unsigned;
        int at = image.Length - SectorSize;
        ReadOnlySpan<byte> block = image.Slice(at, BlockSize);
        if (block[0] != BlockMagic || block[1] != VersionRsa)
            return ImageSignatureState.Unsigned;
        // The CRC guards the block's own first 1196 bytes. The SHA-256 covers everything before
        // the signature sector, so any change to the image body gives Invalid.
        if (BinaryPrimitives.ReadUInt32LittleEndian(block[1196..]) != Crc32(block[..1196])
            || !SHA256.HashData(image[..at]).AsSpan().SequenceEqual(block.Slice(4, 32)))
            return ImageSignatureState.Invalid;

        byte[] blockModulus = block.Slice(36, KeyBytes).ToArray();
        // RSAParameters wants the modulus big-endian, and the block stores it little-endian.
        Array.Reverse(blockModulus);
        byte[] blockExponent = MinimalBigEndian(BinaryPrimitives.ReadUInt32LittleEndian(block[420..]));
        byte[] signature = block.Slice(812, KeyBytes).ToArray();
        // The signature is reversed for the same reason.
        Array.Reverse(signature);
        using RSA rsa = RSA.Create(new RSAParameters { Modulus = blockModulus, Exponent = blockExponent });
        if (!rsa.VerifyHash(block.Slice(4, 32), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            return ImageSignatureState.Invalid;
        // The key is compared only after the signature verifies, so WrongKey always means a good
        // signature from another key. Both exponents compare in minimal form.
        return blockModulus.AsSpan().SequenceEqual(modulus) && blockExponent.AsSpan().SequenceEqual(MinimalBigEndian((uint)exponent))
            ? ImageSignatureState.VerifiedOurs
            : ImageSignatureState.WrongKey;
    }
}
