using System.Text;

namespace Conductor.Entitlement;

/// <summary>
/// Holds this PC's owner key - the one file Conductor decides everything from.
/// </summary>
/// <remarks>
/// A missing or unverifiable key is not an error, and nothing here ever throws because of one.
/// Returning "no key" is what turns the application into its stable release, and it is the whole
/// point: on a PC that cannot prove it holds a key, the application behaves exactly as the released
/// one. It therefore fails closed on the side the rest of Conductor is wired for - a damaged or
/// foreign file means trial and released features, never a free beta. There is no flag or
/// environment variable to turn either on.
/// 
/// Obligation on the caller: a code path that calls <see cref="Import"/> or <see cref="Clear"/> must
/// re-read this on the dispatch thread and raise <c>ChannelChanged</c> after the call, always -
/// including on a failed import. A successful import that forgets the notify leaves the open
/// application on the trial tier until it is restarted, despite the key on disk being valid.
/// </remarks>
public sealed class KeyStore
{
    private readonly string _path;
    private readonly IAtRestProtector _protector;
    /// <summary>
    /// Called on every Import and Load rather than read once, so a changed install id takes effect
    /// without building a new store.
    /// </summary>
    private readonly Func<string?> _installId;

    /// <summary>
    /// Binds to the profile's key file, identifying this PC by its recorded installation id.
    /// </summary>
    /// <param name="homeDirectory">Conductor's folder under the user's profile.</param>
    /// <param name="protector">At-rest protection; <see cref="DpapiProtector"/> in production.</param>
    public KeyStore(string homeDirectory, IAtRestProtector protector)
        : this(homeDirectory, protector, new DeviceIdentity(homeDirectory).InstallIdOrNull)
    {
    }

    /// <summary>
    /// Seam entry point - injects what identifies "this PC", so the key's PC-binding rule can be
    /// exercised without a device.json on the machine running the tests.
    /// </summary>
    public KeyStore(
        string homeDirectory, IAtRestProtector protector, Func<string?> installId)
    {
        // The folder is created here so the write in Import cannot fail for want of a directory.
        // CreateDirectory does nothing when the folder already exists.
        string keys = System.IO.Path.Combine(homeDirectory, "keys");
        Directory.CreateDirectory(keys);
        _path = System.IO.Path.Combine(keys, "owner.key");
        _protector = protector;
        _installId = installId;
    }

    /// <summary>
    /// Verifies <paramref name="armoured"/> and - only if it is genuine - stores it at rest.
    /// </summary>
    /// <remarks>
    /// The PC-binding rule is enforced here, not left to the banner and not to the trial maths:
    /// a key for another PC overwrites nothing, returns <see cref="OwnerKeyFault.WrongPc"/>, and
    /// leaves whatever key was already here in place.
    /// </remarks>
    /// <param name="armoured">The pasted key text, exactly as handed to the student.</param>
    /// <param name="today">Today, expressed from our side of the world.</param>
    /// <param name="key">The verified key, when the result is <see cref="OwnerKeyFault.None"/>.</param>
    public OwnerKeyFault Import(string armoured, DateOnly today, out VerifiedOwnerKey key)
    {
        // Fresh verifiers on each call. The finally block disposes them on every path, including
        // an early return or an exception from the decode or the write.
        System.Collections.Generic.IReadOnlyList<System.Security.Cryptography.RSA> verifiers =
            LicensingKeys.CreateTrustedVerifiers();
        try
        {
            OwnerKeyFault fault = OwnerKeyCodec.TryDecodeAny(armoured, verifiers, today, out key);
            if (fault != OwnerKeyFault.None)
            {
                return fault;
            }

            // The PC check comes after a successful decode, so the install id is compared only
            // against claims whose signature already verified.
            if (!key.Claims.IsFor(_installId()))
            {
                // The out parameter must be assigned. Null here means a key refused for this PC
                // never reaches the caller as if it were usable.
                key = null!;
                return OwnerKeyFault.WrongPc;
            }

            // Only this line writes the file, and only after both checks pass. WriteAllBytes
            // replaces any earlier key whole, while every refusal above leaves it untouched.
            File.WriteAllBytes(_path, _protector.Protect(System.Text.Encoding.UTF8.GetBytes(key.Armoured)));
            return OwnerKeyFault.None;
        }
        finally
        {
            foreach (System.Security.Cryptography.RSA verifier in verifiers)
            {
                verifier.Dispose();
            }
        }
    }

    /// <summary>
    /// The key in force, or <c>null</c> when this PC holds none that still verifies.
    /// </summary>
    /// <remarks>
    /// Re-verified on every read rather than trusted from the file: the file could have been
    /// edited, the clock could have moved, or the key could have been revoked since it was
    /// imported. <paramref name="fault"/> says why; on a damaged store it is what makes the UI say
    /// more than a silent "no key".
    /// </remarks>
    public VerifiedOwnerKey? Load(DateOnly today, out OwnerKeyFault fault)
    {
        // Set first so a missing file returns null with no fault. Having no key is the ordinary
        // state, not a damaged one.
        fault = OwnerKeyFault.None;

        if (!File.Exists(_path))
        {
            return null;
        }

        string armoured;
        try
        {
            armoured = System.Text.Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(_path)));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            fault = OwnerKeyFault.Damaged;
            return null;
        }

        System.Collections.Generic.IReadOnlyList<System.Security.Cryptography.RSA> verifiers =
            LicensingKeys.CreateTrustedVerifiers();
        try
        {
            // The decoder's own reason is passed out unchanged, so the UI can tell an expired key
            // from a forged one.
            fault = OwnerKeyCodec.TryDecodeAny(armoured, verifiers, today, out VerifiedOwnerKey verified);
            if (fault != OwnerKeyFault.None)
            {
                return null;
            }

            if (!verified.Claims.IsFor(_installId()))
            {
                // Defence in depth: Import refuses this, so only a file placed by hand or a changed install id reaches here
                fault = OwnerKeyFault.WrongPc;
                return null;
            }

            return verified;
        }
        finally
        {
            foreach (System.Security.Cryptography.RSA verifier in verifiers)
            {
                verifier.Dispose();
            }
        }
    }

    /// <summary>Removes the stored key. A missing file is already the desired state.</summary>
    public void Clear()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }
}
