/*
 * Tests the firmware depot: DepotSync fetching a catalogue, manifests and images; DepotStore
 * keeping content-addressed blobs and quarantining any that change on disk; the SecureBootV2
 * signature check; and the update centre, update offers and catalogue warm-up built on manifests.
 * Fetches go through ScriptedFetcher, which returns null for any URL it was not given. The
 * constructor points CONDUCTOR_FIRMWARE_ORIGIN at a loopback port for the app tests, and Dispose
 * restores the previous value.
 */
namespace Conductor.Tests;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Conductor.App;
using Conductor.Entitlement;
using Conductor.S2.Depot;

/// <summary>A firmware origin that answers the URLs it was given and nothing else.</summary>
internal sealed class ScriptedFetcher(Dictionary<string, byte[]> answers) : IHttpFetcher
{
	public Task<byte[]?> FetchAsync(string url, CancellationToken ct) => Task.FromResult(answers.GetValueOrDefault(url));
}

public sealed class DepotSyncTests : TempHome
{
	/// <summary>
	/// Captured before the constructor body changes the variable.
	/// </summary>
	private readonly string? _savedOrigin = Environment.GetEnvironmentVariable("CONDUCTOR_FIRMWARE_ORIGIN");

	public DepotSyncTests() =>
		Environment.SetEnvironmentVariable("CONDUCTOR_FIRMWARE_ORIGIN", $"http://127.0.0.1:{LoopbackBoards.FreePort()}");

	public override void Dispose()
	{
		Environment.SetEnvironmentVariable("CONDUCTOR_FIRMWARE_ORIGIN", _savedOrigin);
		base.Dispose();
	}

	[Theory]
	[InlineData(1, "Offline or origin unreachable", "--depot-sync")]
	[InlineData(0, "(offline - catalogue versions unavailable", "--depot-status")]
	public void AnUnreachableOriginIsReportedOffline(int expected, string wording, string command)
	{
		var (code, output) = Run(command);

		Assert.Equal(expected, code);
		Assert.Contains(wording, output);
	}

	/// <summary>
	/// Lower-case hex SHA-256, the form used here for both manifest hashes and quarantine file
	/// names.
	/// </summary>
	private static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

	[Theory]
	[InlineData(true, "serv8/serv8-37.bin: application image signature is Unsigned")]
	[InlineData(false, "serv8/serv8spiffs-37.bin: SHA-256 does not match the manifest")]
	public async Task ASyncStoresOnlyWhatMatchesItsManifestAndIsSigned(bool spiffsHashRight, string problem)
	{
		byte[] firmware = Encoding.ASCII.GetBytes("unsigned application"), spiffs = Encoding.ASCII.GetBytes("filesystem");
		// Three dollar signs make {{{ }}} the interpolation holes, so the JSON's own braces stay
		// literal. When spiffsHashRight is false, the spiffs entry carries the firmware's hash,
		// which does not match.
		var manifest = $$$"""
			{"releases":[{"version":37,"firmware":"serv8-37.bin","spiffs":"serv8spiffs-37.bin",
			  "sha256":{"firmware":"{{{Sha(firmware)}}}","spiffs":"{{{(spiffsHashRight ? Sha(spiffs) : Sha(firmware))}}}"}}]}
			""";
		var origin = FirmwareCatalogue.BaseUrl;
		var store = new DepotStore(Home);
		var sync = new DepotSync(new ScriptedFetcher(new()
		{
			[origin + "/fwProducts.json"] = Encoding.UTF8.GetBytes("""[{"id":5,"name":"Servo-8","folder":"serv8","prefix":"serv8"}]"""),
			[origin + "/serv8/serv8version.json"] = Encoding.UTF8.GetBytes(manifest),
			[origin + "/serv8/serv8-37.bin"] = firmware,
			[origin + "/serv8/serv8spiffs-37.bin"] = spiffs,
		}), store, new EntitlementGate(null));

		var report = await sync.SyncAsync(new Progress<string>(), CancellationToken.None);

		// The firmware's hash matches but it has no signature, so it is refused in both cases. The
		// filesystem image is kept whenever its hash matches.
		Assert.Contains(report.Problems, p => p.StartsWith(problem, StringComparison.Ordinal));
		Assert.False(store.Holds("serv8", "serv8-37.bin"));
		Assert.Equal(spiffsHashRight, store.Holds("serv8", "serv8spiffs-37.bin"));
	}

	[Fact]
	public void TheStoreQuarantinesABlobThatChangedOnDisk()
	{
		var store = new DepotStore(Home);
		// Ingest returns the entry whose Sha256 names the blob file.
		var entry = store.Ingest("serv8", "serv8spiffs-37.bin", [1, 2, 3], ImageSignatureState.Unsigned);
		Assert.True(File.Exists(store.OpenVerified("serv8", "serv8spiffs-37.bin")));

		// Blobs live under objects/, in a folder named by the first two hex digits of their hash.
		var blob = Path.Combine(store.Root, "objects", entry.Sha256[..2], entry.Sha256);
		File.WriteAllBytes(blob, [9, 9, 9]);

		// Rewriting the blob makes its bytes disagree with the recorded hash. OpenVerified then
		// throws and moves the blob into quarantine under the hash of what it now holds.
		Assert.Throws<InvalidDataException>(() => store.OpenVerified("serv8", "serv8spiffs-37.bin"));
		Assert.False(File.Exists(blob));
		Assert.True(File.Exists(Path.Combine(store.Root, "quarantine", Sha([9, 9, 9]))));
	}

	/// <summary>An image padded to 4 KiB with a Secure Boot v2 signature sector made with <paramref name="key"/>.</summary>
	private static byte[] Signed(byte[] content, RSA key)
	{
		// Content is padded up to the next 4 KiB boundary, plus one more 4 KiB sector for the
		// signature. 11 bytes of content give 4096 + 4096 = 8192 bytes, with the sector at 4096;
		// exactly 4096 bytes also give 8192.
		var image = new byte[(content.Length + 4095) / 4096 * 4096 + 4096];
		// Padding, and the part of the last sector after the 1216-byte block, stay 0xFF.
		image.AsSpan().Fill(0xFF);
		content.CopyTo(image, 0);
		var at = image.Length - 4096;
		// The signature block is the first 1216 bytes of the last sector.
		var block = image.AsSpan(at, 1216);
		var parameters = key.ExportParameters(false);
		block[0] = 0xE7;
		block[1] = 2;
		block[2..4].Clear();
		// Bytes 4 to 35 hold the SHA-256 of everything before the sector, which is also the hash
		// that gets signed.
		SHA256.HashData(image.AsSpan(0, at)).CopyTo(block[4..]);
		// Bytes 36 to 419 hold the modulus reversed into little-endian order; a 3072-bit key's 384
		// bytes fill them exactly.
		parameters.Modulus!.Reverse().ToArray().CopyTo(block[36..]);
		// The exponent bytes are big-endian. A leading zero pads a three-byte exponent to four so
		// it reads as a uint32, which is stored little-endian at 420.
		BinaryPrimitives.WriteUInt32LittleEndian(block[420..], BinaryPrimitives.ReadUInt32BigEndian([0, .. parameters.Exponent!]));
		block[424..812].Clear();
		// The RSA-PSS signature over that hash is reversed to little-endian and stored at 812,
		// filling the 384 bytes up to 1196.
		key.SignHash(block.Slice(4, 32).ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pss).Reverse().ToArray().CopyTo(block[812..]);
		// Reflected CRC-32 with polynomial 0xEDB88320 over bytes 0 to 1195; its complement goes at
		// 1196.
		uint crc = 0xFFFF_FFFF;
		foreach (var b in block[..1196])
		{
			crc ^= b;
			for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB8_8320 : crc >> 1;
		}
		BinaryPrimitives.WriteUInt32LittleEndian(block[1196..], ~crc);
		return image;
	}

	[Fact]
	public void TheSignatureCheckTellsOurKeyFromAnotherAndFromTampering()
	{
		using RSA ours = RSA.Create(3072);
		var key = ours.ExportParameters(false);
		// Uses the same leading-zero widening as Signed, giving the exponent as an int for Verify.
		var exponent = (int)BinaryPrimitives.ReadUInt32BigEndian([0, .. key.Exponent!]);
		var image = Signed(Encoding.ASCII.GetBytes("application"), ours);

		Assert.Equal(ImageSignatureState.VerifiedOurs, SecureBootV2.Verify(image, key.Modulus!, exponent));
		// Without a key argument, Verify does not accept this key and reports WrongKey.
		Assert.Equal(ImageSignatureState.WrongKey, SecureBootV2.Verify(image));
		// Flipping a bit in the content changes its hash, so the signature no longer matches and
		// the result is Invalid.
		image[3] ^= 1;
		Assert.Equal(ImageSignatureState.Invalid, SecureBootV2.Verify(image, key.Modulus!, exponent));
		// Bare content with no signature sector is Unsigned.
		Assert.Equal(ImageSignatureState.Unsigned, SecureBootV2.Verify(Encoding.ASCII.GetBytes("application")));
	}

	/// <summary>
	/// A stable manifest with releases 36 and 37, reused for more than one product.
	/// </summary>
	private static readonly byte[] Stable = Encoding.UTF8.GetBytes("""{"releases":[{"version":36,"firmware":"a-36.bin"},{"version":37,"firmware":"a-37.bin"}]}""");

	[Fact]
	public async Task TheUpdateCentreShowsEachProductsNewestStableTagWhetherItIsHeldAndNoKeylessBeta()
	{
		var origin = FirmwareCatalogue.BaseUrl;
		var store = new DepotStore(Home);
		// Only serv8's release 37 image is held, so serv8 shows True and sim, served the same
		// manifest, shows False.
		store.Ingest("serv8", "a-37.bin", [1], ImageSignatureState.Unsigned);
		var fetcher = new ScriptedFetcher(new()
		{
			[origin + "/serv8/serv8version.json"] = Stable,
			[origin + "/serv8/serv8early.json"] = Encoding.UTF8.GetBytes("""{"releases":[{"version":38,"beta":true,"betaBuild":2,"firmware":"a-38.bin"}]}"""),
			[origin + "/sim/simversion.json"] = Stable,
		});

		var state = await new UpdateCentreModel(Home, store, fetcher).LoadAsync(default);

		// serv8's early manifest offers beta 38, yet BetaTag stays empty because no key is held.
		Assert.Equal(["serv8 37 True ", "sim 37 False "],
			state.Rows.Where(r => r.StableTag != null).Select(r => $"{r.Folder} {r.StableTag} {r.StableCached} {r.BetaTag}"));
	}

	[Fact]
	public async Task OnlyABoardBehindTheNewestReleaseIsOfferedAnUpdate()
	{
		var fetcher = new ScriptedFetcher(new() { [FirmwareCatalogue.BaseUrl + "/serv8/serv8version.json"] = Stable });

		// Board 1 at 36 is behind the newest release, 37; board 2 is current; no manifest is
		// served for board 3's product, so it gets nothing.
		var found = await new FleetUpdateAvailability(fetcher).CheckAsync(
			[new() { Key = 1, ProductId = 5, FirmwareMajor = 36 }, new() { Key = 2, ProductId = 5, FirmwareMajor = 37 },
			 new() { Key = 3, ProductId = 21, FirmwareMajor = 1 }], false, _ => false, default);

		Assert.Equal([(1u, "V37")], found.Select(f => (f.Key, f.Value.Wording)));
	}

	[Fact]
	public async Task TheWarmUpSavesEachManifestThatComesBackAndSkipsTheRest()
	{
		var fetcher = new ScriptedFetcher(new() { [FirmwareCatalogue.BaseUrl + "/sim/simversion.json"] = Stable });

		// Only sim's manifest answers, so one file is saved and the count is 1; the unanswered
		// ones are skipped without error.
		Assert.Equal(1, await CatalogueWarmUp.RunAsync(fetcher, new ManifestCache(Home)));
		Assert.Equal(Stable, new ManifestCache(Home).Load("sim/simversion.json"));
		Assert.Single(Directory.GetFiles(Path.Combine(Home, "catalogues")));
	}
}
