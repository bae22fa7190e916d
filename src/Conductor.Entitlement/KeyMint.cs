using System.Globalization;
using System.Security.Cryptography;

namespace Conductor.Entitlement;

/// <summary>
/// Turns claims into an owner key.
/// </summary>
/// <remarks>
/// This is the only place in the application that uses the private half. It works only where the
/// signing key file is present - the development desk, not the field.
/// </remarks>
public static class KeyMint
{
    /// <summary>
    /// Issues a key for the PC named inside <paramref name="claims"/>.
    /// </summary>
    /// <param name="privateKeyPemPath">Where the signing key lives on the desk this is run from.</param>
    /// <exception cref="FileNotFoundException">The signing key is not on this machine.</exception>
    public static string Issue(OwnerKeyClaims claims, string privateKeyPemPath)
    {
        // Checked before anything else, so a machine without the signing key fails with a
        // FileNotFoundException that names the missing path.
        if (!File.Exists(privateKeyPemPath))
        {
            throw new FileNotFoundException(
                "The owner-key signing key is not present on this machine. Keys are minted only where "
                + "S2-Conductor/licensing/mp-owner-signing-key.pem exists - the desk, not the field.",
                privateKeyPemPath);
        }

        // A blank or whitespace-only Issued is stamped with today's UTC date in invariant culture,
        // so the digits never depend on the desk's regional settings. A date already present is
        // kept. The with-expression gives a new record and leaves the caller's claims unchanged.
        OwnerKeyClaims stamped = string.IsNullOrWhiteSpace(claims.Issued)
            ? claims with { Issued = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
            : claims;

        using RSA key = RSA.Create();
        // The RSA is disposed at the end of the method by the using declaration.
        key.ImportFromPem(File.ReadAllText(privateKeyPemPath));
        return OwnerKeyCodec.Encode(stamped, key);
    }

    /// <summary>
    /// Builds a key identifier in the agreed format, <c>MPK-yyyymmdd-serial</c>.
    /// </summary>
    /// <remarks>
    /// Callers used to do this by hand with a format string. That is how a mis-typed digit becomes a
    /// key that can never be revoked, because revocation names a serial. Do not assemble these in
    /// more than one place.
    /// </remarks>
    public static string MakeKeyId(DateOnly issued, string serial) =>
        string.Create(CultureInfo.InvariantCulture, $"MPK-{issued:yyyyMMdd}-{serial}");
}
