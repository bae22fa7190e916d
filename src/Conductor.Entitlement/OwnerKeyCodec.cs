using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Conductor.Entitlement;

/// <summary>
/// Writes and reads the text form of an owner key: a JSON claim set, a signature over exactly those
/// bytes, the two glued with a dot and wrapped in armour so it survives being pasted into a mail client.
/// </summary>
/// <remarks>
/// The verify step uses public keys only; the private key is needed only to encode.
/// </remarks>
public static class OwnerKeyCodec
{
    /// <summary>
    /// Encode writes these lines and the decoder finds them by ordinal search. Changing either
    /// string means keys already issued no longer read as keys.
    /// </summary>
    private const string Header = "-----BEGIN RENLAVEX OWNER KEY-----";
    private const string Footer = "-----END RENLAVEX OWNER KEY-----";

    /// <summary>Signs and armours. The signature goes over the exact bytes of the claim set.</summary>
    public static string Encode(OwnerKeyClaims claims, RSA signingKey)
    {
        // Only these exact bytes are signed. The decoder verifies the bytes carried in the key,
        // never a re-serialisation, so changing the record's serialisation cannot break keys
        // already issued.
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims);
        var signature = signingKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        var body = Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signature);

        var text = new StringBuilder();
        text.AppendLine(Header);
        // Wraps the body at 64 characters: a 150-character body gives lines of 64, 64 and 22. The
        // decoder strips CR, LF and spaces, so the wrap width is not part of the format.
        for (int i = 0; i < body.Length; i += 64)
            text.AppendLine(body.Substring(i, Math.Min(64, body.Length - i)));
        text.AppendLine(Footer);
        return text.ToString();
    }

    /// <summary>Verifies and decodes. Never throws on a bad file - that is what the Fault is for.</summary>
    public static OwnerKeyFault TryDecode(string? armoured, RSA publicKey, DateOnly today, out VerifiedOwnerKey? key)
        => TryDecodeAny(armoured, new[] { publicKey }, today, out key);

    /// <summary>Verifies against every trusted key and decodes. A signature may come from any of them.</summary>
    public static OwnerKeyFault TryDecodeAny(
        string? armoured,
        IReadOnlyList<RSA> publicKeys,
        DateOnly today,
        out VerifiedOwnerKey? key)
    {
        key = null;
        if (string.IsNullOrWhiteSpace(armoured)) return OwnerKeyFault.NotAKey;

        // Only the first header and the first footer count. Text around the armour, such as a mail
        // quote, is ignored, and a footer before the header is NotAKey.
        var start = armoured.IndexOf(Header, StringComparison.Ordinal);
        var end = armoured.IndexOf(Footer, StringComparison.Ordinal);
        if (start < 0 || end < 0 || end <= start) return OwnerKeyFault.NotAKey;

        // Line wraps and stray spaces from mail clients are tolerated.
        var bodyStart = start + Header.Length;
        var body = armoured.Substring(bodyStart, end - bodyStart)
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal);

        var dot = body.IndexOf('.', StringComparison.Ordinal);
        // A dot at position 0 leaves an empty payload, and a dot at the end leaves an empty
        // signature; both are Damaged. Base64 has no '.', so any second dot fails to decode below.
        if (dot <= 0 || dot == body.Length - 1) return OwnerKeyFault.Damaged;

        byte[] payload, signature;
        try
        {
            payload = Convert.FromBase64String(body.Substring(0, dot));
            signature = Convert.FromBase64String(body.Substring(dot + 1));
        }
        catch (FormatException) { return OwnerKeyFault.Damaged; }

        // The signature is checked before the JSON is parsed, so claims are only read from signed
        // bytes. One matching key is enough; an empty key list always gives BadSignature.
        bool verified = false;
        foreach (var pub in publicKeys)
            if (pub.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            { verified = true; break; }

        if (!verified) return OwnerKeyFault.BadSignature;

        OwnerKeyClaims? claims;
        try { claims = JsonSerializer.Deserialize<OwnerKeyClaims>(payload); }
        catch (JsonException) { return OwnerKeyFault.BadPayload; }

        // Deserialize returns null for a bare JSON null. A missing required property throws
        // JsonException instead. Both are BadPayload, as is an empty product list, which would
        // cover nothing.
        if (claims is null || string.IsNullOrWhiteSpace(claims.KeyId) || claims.Products.Count == 0)
            return OwnerKeyFault.BadPayload;

        // Expiry comes after the signature check, so only a genuine key can report Expired. Device
        // binding is not checked here.
        if (claims.Expired(today)) return OwnerKeyFault.Expired;

        key = new VerifiedOwnerKey(claims, armoured);
        return OwnerKeyFault.None;
    }

    /// <summary>Why a key did not verify, as a line the owner can act on.</summary>
    public static string Explain(OwnerKeyFault fault) => fault switch
    {
        OwnerKeyFault.None         => "The key is valid.",
        OwnerKeyFault.NotAKey      => "That file is not a RenlaVex owner key.",
        OwnerKeyFault.Damaged      => "The key text is damaged - usually a truncated copy-paste. "
                                    + "Re-save the original attachment and import that file.",
        OwnerKeyFault.BadSignature => "The key's signature does not verify. It was not issued by "
                                    + "RenlaVex, or it was altered after issue.",
        OwnerKeyFault.BadPayload   => "The key verified but this version of the application does not "
                                    + "understand it. Update the application.",
        OwnerKeyFault.Expired      => "The key has expired. Contact RenlaVex for a fresh one - "
                                    + "your boards keep working regardless.",
        OwnerKeyFault.WrongPc      => "That key was issued to a different PC. Register this one to the "
                                    + "same email address and its own licence arrives by itself - "
                                    + "your boards keep working regardless.",
        _ => "Unknown fault.",
    };
}
