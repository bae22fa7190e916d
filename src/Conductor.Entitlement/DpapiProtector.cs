using System.Security.Cryptography;

namespace Conductor.Entitlement;

/// <summary>
/// Protects the stored owner key (and every other data structure Conductor stashes in a file
/// within the user's profile) with the Windows Data Protection API: encryption
/// keys are derived from the logged-in user account to decrypt the data.
/// </summary>
/// <remarks>
/// On any other operating system the value is returned unchanged, per the
/// <see cref="IAtRestProtector"/> contract.
/// </remarks>
public sealed class DpapiProtector : IAtRestProtector
{
    /// <summary>
    /// Encrypts the content with DPAPI for the current user.
    /// Scope: Current user.
    /// Purpose: Encrypting local storage per-user.
    /// </summary>
    /// <param name="plain">The plaintext intended for encryption.</param>
    /// <returns>The protected bytes.</returns>
    public byte[] Protect(byte[] plain) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)
            : plain;

    /// <summary>
    /// Decrypts bytes produced by <see cref="Protect"/> for the current user.
    /// Scope: Current user.
    /// Purpose: Encrypting local storage per-user.
    /// A failed decryption surfaces as a <see cref="CryptographicException"/>.
    /// </summary>
    /// <param name="stored">The protected bytes as read from storage.</param>
    /// <returns>The plaintext bytes.</returns>
    public byte[] Unprotect(byte[] stored) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser)
            : stored;
}
