/*
 * Holds a baked-in RSA public key as PEM and exposes its modulus and public exponent as plain
 * values. Each property initializer calls Extract, which parses the PEM into RSA parameters.
 * Exponent then folds the exponent bytes into an int with ExponentOf.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Conductor.S2.Depot;

/// <summary>The public key RenlaVex images are signed with, baked into the tool.</summary>
public static class RenlaVexFirmwareKey {
    /// <summary>The key as PEM.</summary>
    public const string PublicPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAqmeuPRtlhqAkRrwlma0C\r\n" +
        "FLouWPXUmBb8Ntttz8siUf1Qf9+eXR27lpzEtLtY+JyK8HUBIX+VLaN1rUwfqzO0\r\n" +
        "0p3iEnKVIQHHJov096U8clBIwGR2FO4RoDd/n15cPAAgo1FHWukeX5ckjTxv3ZVV\r\n" +
        "sb7D6YYUX9ntkRLVPkEyUrmpv3VX+5Wybjzu1wpB1ppBcqMt1yIhHAnZjyLVFxdn\r\n" +
        "iO4Y42gz0t9u86bMkzPpO/Qj8DH3MfrzYydXtLXIgEXZNXYRKPmv5HLZFEqK4ZO5\r\n" +
        "Tx1bmi8b9XTdtckApUQzQ7m8Dlw71ZMgwmGjgL43PpJBWwESkifocemb9ARVKtyK\r\n" +
        "wKTWIkYEeZppvvgnZMp5mU8FhIuUG+a+7+4TdD04aogxg6EXUqf5K3NaadTz/Sch\r\n" +
        "DghdNNiCIZ4WQ6YrvUu1XDvQ8yjVMz8vxW/1ndyGuNDDYBmz2OIw7NwDmTXKmTxU\r\n" +
        "BDpLvCBlMTUfGFLNM/Fuy7iGMYBwkAhP5ZCKtICl9RtLAgMBAAE=\r\n" +
        "-----END PUBLIC KEY-----";

    private static RSAParameters Extract() {
        using RSA rsa = RSA.Create();
        // Extract runs once per property initializer, so the PEM is parsed twice when the type
        // initialises.
        rsa.ImportFromPem(PublicPem);
        // Passing false exports only the public parameters.
        return rsa.ExportParameters(false);
    }

    private static int ExponentOf(byte[] bigEndian) {
        int value = 0;
        // Shifts each byte in from the right, for example {0x01, 0x02} gives 0x0102 = 258. An int
        // holds at most four bytes.
        foreach (byte b in bigEndian) value = (value << 8) | b;
        return value;
    }

    /// <summary>The modulus, as big-endian bytes.</summary>
    public static byte[] Modulus { get; } = Extract().Modulus!;

    /// <summary>The public exponent (<c>65537</c>).</summary>
    public static int Exponent { get; } = ExponentOf(Extract().Exponent!);
}
