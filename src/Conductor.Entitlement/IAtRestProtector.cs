namespace Conductor.Entitlement;

/// <summary>
/// Protects a file's bytes at rest. An implementation that cannot protect on
/// this operating system returns the value unchanged.
/// </summary>
public interface IAtRestProtector
{
    /// <summary>
    /// May return its input unchanged where this operating system offers no protection.
    /// </summary>
    byte[] Protect(byte[] plain);

    byte[] Unprotect(byte[] stored);
}
