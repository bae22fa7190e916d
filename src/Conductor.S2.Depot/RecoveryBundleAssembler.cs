/*
 * Builds a recovery bundle of five artefacts for one product and one manifest row, each found
 * through a chain of fallbacks. Firmware and filesystem images come only from the depot store,
 * opened through its verified path. The partition table, bootloader and boot-slot image are looked
 * for in the depot under a layout-specific recovery path, then in a seed directory, and last are
 * built from the layout (the table) or read from assembly resources (the other two). Built and
 * embedded images are written to a scratch directory so that every artefact has a file path, a
 * SHA-256 and a length.
 */
using System.Reflection;
using System.Security.Cryptography;
using Conductor.S2.Flash;

namespace Conductor.S2.Depot;

/// <summary>Turns "to recovery" into a bundle the flasher can restore from: the chosen
/// manifest row's firmware and filesystem, plus the three start-up files - fetched from
/// the depot when it holds them, else taken from a seed directory, else generated or
/// taken from an image compiled into the tool.</summary>
public sealed class RecoveryBundleAssembler {
    private readonly DepotStore _store;
    /// <summary>
    /// When no seed directory is passed, it defaults to tools/recovery-seed beside the running
    /// executable.
    /// </summary>
    private readonly string _seedDirectory;
    private readonly string _scratchDirectory;

    public RecoveryBundleAssembler(DepotStore store, string homeDirectory, string? seedDirectory = null) {
        _store = store;
        _seedDirectory = seedDirectory ?? Path.Combine(AppContext.BaseDirectory, "tools", "recovery-seed");
        _scratchDirectory = Path.Combine(homeDirectory, "depot", "generated");
        // The scratch directory is created here, once, so that later file writes into it need no
        // checks.
        Directory.CreateDirectory(_scratchDirectory);
    }

    /// <summary>Builds the bundle for one product and one manifest row.</summary>
    /// <exception cref="InvalidOperationException">The row names no images, or a required start-up file is nowhere to be found.</exception>
    public RecoveryBundle Assemble(CatalogueProduct product, ManifestRelease release, FlashLayout layout) {
        // Both images are required, so this check runs before anything is read from the depot.
        if (release.Firmware is null || release.Spiffs is null)
            throw new InvalidOperationException(
                $"The manifest row for {product.Folder} v{release.Tag} names no firmware or filesystem image - it cannot be recovered to.");

        // The entries are built in order, and each ?? stage is tried only when the one before it
        // returns null. The partition table can never be missing because GeneratedTable always
        // returns an artefact. A throw from Missing aborts the build, but artefacts resolved
        // earlier may already be on disk.
        var artefacts = new Dictionary<ArtefactKind, RecoveryArtefact> {
            [ArtefactKind.Application] = FromDepot(product.Folder, release.Firmware, ArtefactKind.Application),
            [ArtefactKind.Filesystem] = FromDepot(product.Folder, release.Spiffs, ArtefactKind.Filesystem),
            [ArtefactKind.PartitionTable] = StaticTrio(product.Folder, layout, "partitions.bin", ArtefactKind.PartitionTable)
                ?? GeneratedTable(layout),
            [ArtefactKind.Bootloader] = StaticTrio(product.Folder, layout, "bootloader.bin", ArtefactKind.Bootloader)
                ?? EmbeddedSeed("bootloader.bin", ArtefactKind.Bootloader)
                ?? throw Missing("bootloader.bin", layout),
            [ArtefactKind.BootSlot] = StaticTrio(product.Folder, layout, "boot_app0.bin", ArtefactKind.BootSlot)
                ?? EmbeddedSeed("boot_app0.bin", ArtefactKind.BootSlot)
                ?? throw Missing("boot_app0.bin", layout),
        };

        return new RecoveryBundle {
            ProductFolder = product.Folder,
            ProductName = product.Name,
            Version = release.Version,
            Beta = release.Beta,
            Layout = layout,
            Artefacts = artefacts,
            Notes = release.Notes,
        };
    }

    private RecoveryArtefact FromDepot(string folder, string name, ArtefactKind kind) {
        // The hash and length are taken from the depot's own entry, not recomputed from the file.
        var path = _store.OpenVerified(folder, name);
        var entry = _store.Entries(folder)[name];
        return new RecoveryArtefact {
            Kind = kind,
            Path = path,
            Sha256 = entry.Sha256,
            Length = entry.Length,
            Name = name
        };
    }

    private RecoveryArtefact? StaticTrio(string folder, FlashLayout layout, string name, ArtefactKind kind) {
        // The depot's own copy, published under recovery/<layout>/.
        string depotName = $"recovery/{layout.ManifestId}/{name}";
        // Checking Holds first means a file absent from the depot falls through to the seed
        // directory instead of failing.
        if (_store.Holds(folder, depotName)) {
            string path = _store.OpenVerified(folder, depotName);
            DepotEntry entry = _store.Entries(folder)[depotName];
            return new RecoveryArtefact { Kind = kind, Path = path, Sha256 = entry.Sha256, Length = entry.Length, Name = depotName };
        }
        // Seed files are laid out per layout, for example <seed>/<ManifestId>/bootloader.bin. A
        // seed file has no depot entry, so its hash and length are computed from the bytes read
        // here.
        string seedFile = Path.Combine(_seedDirectory, layout.ManifestId, name);
        if (!File.Exists(seedFile)) return null;
        byte[] bytes = File.ReadAllBytes(seedFile);
        return new RecoveryArtefact {
            Kind = kind, Path = seedFile,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            Length = bytes.Length, Name = $"seed/{layout.ManifestId}/{name}"
        };
    }

    /// <summary>The image compiled into the tool as an assembly resource, written out to
    /// the scratch directory.</summary>
    private RecoveryArtefact? EmbeddedSeed(string name, ArtefactKind kind) {
        using Stream? stream = typeof(RecoveryBundleAssembler).Assembly.GetManifestResourceStream("Conductor.S2.Depot.Seeds." + name);
        // A missing resource returns null, which in Assemble leads to the Missing exception.
        if (stream is null) return null;
        byte[] bytes = new byte[stream.Length];
        // The buffer is sized from the stream's length and ReadExactly fills it completely.
        stream.ReadExactly(bytes);
        // The name is fixed per file, so each call overwrites the copy written before.
        string path = Path.Combine(_scratchDirectory, "seed-" + name);
        File.WriteAllBytes(path, bytes);
        return new RecoveryArtefact {
            Kind = kind, Path = path,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            Length = bytes.Length, Name = "embedded/" + name
        };
    }

    private RecoveryArtefact GeneratedTable(FlashLayout layout) {
        byte[] bytes = PartitionTable.Build(layout);
        // One file per layout id, overwritten on every call.
        string path = Path.Combine(_scratchDirectory, $"partitions-{layout.ManifestId}.bin");
        File.WriteAllBytes(path, bytes);
        return new RecoveryArtefact {
            Kind = ArtefactKind.PartitionTable, Path = path,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            Length = bytes.Length, Name = $"generated/partitions-{layout.ManifestId}.bin"
        };
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so it can end a ?? chain as a throw
    /// expression.
    /// </summary>
    private static InvalidOperationException Missing(string name, FlashLayout layout) =>
        new($"A start-up file this install needs ({name}, {layout.ManifestId} storage) is not available. " +
            "Check for new firmware on the Downloads page, or contact RenlaVex support.");
}
