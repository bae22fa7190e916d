namespace Conductor.Entitlement;

/// <summary>
/// The public keys - the only licensing material that ever ships.
/// </summary>
/// <remarks>
/// Written out in full rather than loaded from a file, deliberately: a file could be dropped or
/// edited, and a compiled-in constant cannot be. Neither value is a secret - they are the public
/// halves of our signing keys, and a public key which cannot sign is useless to anyone.
/// </remarks>
public static class LicensingKeys
{
    /// <summary>
    /// The offline owner-key verifier, from <c>S2-Conductor/licensing/mp-owner-signing-key.pem</c> - the SAME pair the board firmware has always
    /// trusted. One issuer serves both boards: a student needs one licence, not one per board.
    /// Rotating the pair means updating this string AND the firmware constant together and shipping both.
    /// </summary>
    public const string OwnerKeyPublicPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEApz67dViWjXYo+Xl8WpdS\r\n" +
        "PWt9bafpmfnCdWcLLlioGKhcOxKEhKLqR3PMOWXdRwI5TF+vXjl4ARjFuSa/Tl4t\r\n" +
        "V8yFUMfpPW7gH1/yYawRIfzg00oeSuWCuf4r6X7He2dDoHWDOd3mc6zLcyf5uGU3\r\n" +
        "2eG79p+YQ7DZzJ/mUjNyGrulPQ2+dMMIuJ+wxV/duvGkYPPt/0bQrjIA4N4dwDdd\r\n" +
        "NbUiwai/QDyQsz3VOI2lIriMe9Yom64lK/zoLV14lzvBDqeOt3cM2i/sTyUjo5k5\r\n" +
        "qvrNKunFHxeSCsJNmYf4C4gzSiTgxfNwzl9HvTZZP9mY3J0uDpGecevzNb7UzJFj\r\n" +
        "63rGXj4Gozj1fc0FMgGUCmhNMhqp4fp5lrZExGM7Jz4/OHRZy3K7hWepdbsaajV9\r\n" +
        "NNgtfqlNqNr70Q/fW+hG40qu92Pa4kBijm9clM7LBH9z/f1eWWYUiUEXc8btptSF\r\n" +
        "Rb2OD9PkER2LrUAmdwwLMrSEnVde9UK/wcRHrdww//MPAgMBAAE=\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// The online-issued-certificate verifier ("the second key").
    /// The public half below is unused until the server-side issuing path exists.
    /// </summary>
    public const string OnlineIssuerPublicPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA2D+ytha84MFyL5bCnhXY\r\n" +
        "2CkdCq6jMzh3FzvK7n3feCmKTdscDbm0hDKfmJGZceY8qbRT3eiKlKAGSMDRiUdQ\r\n" +
        "ks1OrCht78OtgHQpy8NU6YBISJQNB71l3GADEncvxrb5ZtT6ItbfqNUsSAuUeEEU\r\n" +
        "tlZOxXp5hDQ8OUc2CFuoL1bBq4HFpi57foQ9o6oieE/Tu9hrQ0U6Reg6a6oDV/HY\r\n" +
        "vA78Dq3PjC7xHRIJoGKKLZ/AjmN8NbU6knIXj7ROqqsrzIoLGUz2KmG+QRqoC/yZ\r\n" +
        "vAKNwFbj+xs+TL/uWO6RoeakA1cq+FtIVGBQzKFSH3r8R/Uc9n2XOUBf4BaXptdG\r\n" +
        "/111OtoHFoJCSfT+nBP4vJfHONZ2eQSWUchqbHZivDm1+kMm7h35cE5xPZVo5VsV\r\n" +
        "nPvNQ/g+GuauBidHWSc8e0EuNDvZ55sbIwZmHKXlgXGvMrKNKPoA5SO9AXrui2SK\r\n" +
        "BWRWb4cFXMaE+Rd1CfVsICizr/ZgY7gSbpNAx1piwHT1AgMBAAE=\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>Imports <see cref="OwnerKeyPublicPem"/> as an RSA verifier.</summary>
    /// <remarks>
    /// The caller owns the returned key and must dispose it - the codec imports it and does not
    /// keep a reference, so the caller is free to use whichever verifier it pleases and discard it
    /// at once.
    /// </remarks>
    public static System.Security.Cryptography.RSA CreateOwnerKeyVerifier()
    {
        // ImportFromPem reads the "BEGIN PUBLIC KEY" block from the constant. If an edit damages
        // that constant, this throws on every call, and so does every Import and Load in KeyStore;
        // no key is ever accepted without a verifier.
        System.Security.Cryptography.RSA verifier = System.Security.Cryptography.RSA.Create();
        verifier.ImportFromPem(OwnerKeyPublicPem);
        // Returned undisposed, and ownership passes to the caller. KeyStore disposes both
        // verifiers in its finally blocks.
        return verifier;
    }

    /// <summary>Imports <see cref="OnlineIssuerPublicPem"/>, for the (currently unissued) token form.</summary>
    public static System.Security.Cryptography.RSA CreateOnlineIssuerVerifier()
    {
        // Built the same way as the owner verifier and listed second in CreateTrustedVerifiers,
        // after the owner key.
        System.Security.Cryptography.RSA verifier = System.Security.Cryptography.RSA.Create();
        verifier.ImportFromPem(OnlineIssuerPublicPem);
        // Even though nothing yet carries this form, the verifier is created and disposed on every
        // Import and Load.
        return verifier;
    }

    /// <summary>Both verifiers, in priority order: the owner key first - its generation ships today.</summary>
    public static IReadOnlyList<System.Security.Cryptography.RSA> CreateTrustedVerifiers() =>
        [CreateOwnerKeyVerifier(), CreateOnlineIssuerVerifier()];
}
