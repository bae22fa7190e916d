using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Conductor.Entitlement;
using Conductor.S2.Depot;

namespace Conductor.Updates;

/// <summary>
/// Conductor's own updates over the project's channel - the desktop app ships as a signed
/// portable download announced by its own manifest.
/// </summary>
/// <remarks>
/// <para>
/// A small unauthenticated HTTP manifest, a download, the SHA-256 of the downloaded bytes
/// compared by value against that manifest, then an RSA-PSS check of the package's
/// signature against the owner key. Only what passes BOTH is staged (extracted to
/// <c>&lt;home&gt;\app\&lt;version&gt;</c>).
/// </para>
/// <para>
/// Deliberately shallow: nothing here touches the safety engine, the fire path, or any
/// trading policy - it stages a signed download and gets out of the way.
/// </para>
/// </remarks>
public sealed class AppUpdater
{
    /// <summary>Bucket-relative manifest key - lives under <c>conductor/</c>, beside the package it announces.</summary>
    public const string ManifestKey = "conductor/conductorversion.json";

    private readonly IHttpFetcher _fetcher;
    private readonly string _home;

    public AppUpdater(IHttpFetcher fetcher, string homeDirectory)
    {
        _fetcher = fetcher;
        _home = homeDirectory;
    }

    /// <summary>
    /// Fetch and verify the announced release, staging it if newer. Never downloads over the
    /// running version in place, never unpacks anything that failed verification.
    /// </summary>
    public async Task<UpdateOutcome> CheckAsync(IProgress<string>? progress, CancellationToken ct)
    {
        byte[]? manifestBytes;
        try
        {
            // Only HttpRequestException counts as offline; cancellation and other failures leave
            // this method as exceptions.
            manifestBytes = await _fetcher.FetchAsync("https://downloads.example/conductor/conductorversion.json", ct).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            return new UpdateOutcome { Message = "Offline - update check skipped; the application keeps working." };
        }

        // A null manifest response is reported as nothing published, not as an error.
        if (manifestBytes is null)
            return new UpdateOutcome { Message = "No application releases are published yet." };

        AppManifest? manifest = AppManifest.Parse(Encoding.UTF8.GetString(manifestBytes));
        if (manifest is null)
            return new UpdateOutcome { Message = "The release manifest did not parse - not updating from it." };

        if (AppVersion.Compare(manifest.Version, AppVersion.Current) <= 0)
            return new UpdateOutcome { Message = "Version " + AppVersion.Current + " - up to date." };

        // The version becomes a folder name below. It must resolve to exactly one folder under
        // home\app before any path is built from it.
        if (!IsStagingFolderName(manifest.Version))
            return new UpdateOutcome { Message = "The release manifest names an unusable version - not updating from it." };

        // Already staged from an earlier check (or a previous run that downloaded but was
        // not restarted)? Verified bytes are kept - never re-fetched.
        string staging = Path.Combine(_home, "app", manifest.Version);
        // The .verified marker is written only after extraction finishes. A folder without it
        // counts as incomplete and is downloaded again.
        if (Directory.Exists(staging) && File.Exists(Path.Combine(staging, ".verified")))
        {
            return new UpdateOutcome
            {
                Message = "Version " + manifest.Version + " is downloaded and verified - restart to update.",
                StagedDirectory = staging, StagedVersion = manifest.Version,
            };
        }

        progress?.Report("Downloading version " + manifest.Version + "...");
        byte[]? package = await _fetcher.FetchAsync("https://downloads.example/conductor/" + manifest.File, ct).ConfigureAwait(false);
        if (package is null)
            return new UpdateOutcome { Message = "Version " + manifest.Version + " is announced but its package is missing at the origin." };

        // Hash the downloaded bytes, compare by value against the manifest's sha256, then
        // check the owner signature over the package bytes. Neither gate trusts the
        // unauthenticated response.
        string actual = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
        if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            return new UpdateOutcome { Message = "The downloaded package failed its SHA-256 check - not staged." };

        // Both the hash and the owner signature must pass; a matching hash alone never stages a
        // package.
        if (!VerifySignature(package, manifest.Sig))
            return new UpdateOutcome { Message = "The downloaded package is not signed by RenlaVex - not staged." };

        progress?.Report("Verified. Unpacking...");
        // A leftover folder without the marker is cleared first, since ExtractToDirectory without
        // overwrite throws on files that already exist.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        // Extraction reads the already-verified bytes from memory, so nothing is fetched again
        // after the checks.
        using (var archive = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
            archive.ExtractToDirectory(staging);

        // Marker with the proof: version + exact hash + when.
        File.WriteAllText(Path.Combine(staging, ".verified"),
            $"{manifest.Version} sha256 {actual} verified {DateTime.UtcNow:yyyy-MM-dd'T'HH:mm:ss'Z'}");

        return new UpdateOutcome
        {
            Message = "Version " + manifest.Version + " is downloaded and verified - restart to update.",
            StagedDirectory = staging, StagedVersion = manifest.Version,
        };
    }

    /// <summary>
    /// Start the staged build and let the running one wind down - the desktop app's own
    /// answer to its "restart and update" entry.
    /// </summary>
    public static bool LaunchStaged(string stagedDirectory, out string explanation)
    {
        // The first top-level executable whose name carries "Conductor" is the staged build.
        string? executable = Directory.EnumerateFiles(stagedDirectory, "*.exe")
            .FirstOrDefault(e => Path.GetFileName(e).Contains("Conductor", StringComparison.OrdinalIgnoreCase));

        // Only top-level files are searched; an executable inside a subfolder is not found.
        if (executable is null)
        {
            explanation = "The staged package has no Conductor executable - it stays staged; nothing was changed.";
            return false;
        }

        // UseShellExecute: the staged build is a normal signed desktop application, so it
        // starts the way a double-click would.
        Process.Start(new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = stagedDirectory,
            UseShellExecute = true,
        });
        explanation = $"Started {Path.GetFileName(executable)} {Path.GetFileName(stagedDirectory)}.";
        return true;
    }

    /// <summary>Does <paramref name="version"/> name exactly one folder directly under <c>&lt;home&gt;\app</c>?</summary>
    private bool IsStagingFolderName(string version)
    {
        string root = Path.GetFullPath(Path.Combine(_home, "app")).TrimEnd(Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(root, version)).TrimEnd(Path.DirectorySeparatorChar);
        // Example: "0.9.81" resolves to home\app\0.9.81, whose parent is the root. "..\x" resolves
        // to home\x and "a\b" to home\app\a\b, so both are rejected.
        return string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Check a Base64 RSA-PSS/SHA-256 signature over the package bytes against the owner key; a malformed signature fails.</summary>
    private static bool VerifySignature(byte[] package, string signatureBase64)
    {
        byte[] signature;
        try
        {
            // A signature that is not valid Base64 is treated as a failed check, not an exception.
            signature = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        using RSA verifier = LicensingKeys.CreateOwnerKeyVerifier();
        // PSS padding and SHA-256 must match the signing side, or every genuine package fails. The
        // verifier is disposed after each check.
        return verifier.VerifyData(package, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }
}
