namespace Conductor.S2.Flash;

using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// A product recovery bundle: the five flash files a board needs to stop being
/// unrecoverable, and the manifest that says how they fit together.
///
/// The manifest is the sole authority on both partition layout and artefact
/// integrity. Nothing here accepts "the latest version": a bundle is always a
/// specific <see cref="Version"/>, taken at face value, and there is no
/// network, cache or index layer between the names on disk and the bytes
/// written.
/// </summary>
public sealed record RecoveryBundle
{
    /// <summary>The product's folder. Not a serial prefix.</summary>
    public required string ProductFolder { get; init; }

    /// <summary>The product's display name, used only to phrase the factory-reset sentence.</summary>
    public required string ProductName { get; init; }

    /// <summary>The exact firmware version this bundle is for. A string would invite "latest".</summary>
    public required int Version { get; init; }

    /// <summary>Carried through for diagnostics only; recovery never reads it.</summary>
    public bool Beta { get; init; }

    /// <summary>The flash layout every artefact offset was taken from.</summary>
    public required FlashLayout Layout { get; init; }

    /// <summary>The five artefacts, keyed by role.</summary>
    public required IReadOnlyDictionary<ArtefactKind, RecoveryArtefact> Artefacts { get; init; }

    /// <summary>Any free-text note the manifest carries. Never acted on.</summary>
    public string? Notes { get; init; }
}
