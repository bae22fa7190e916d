/*
 * Checks that an update is refused before staging when its manifest hash matches the package but
 * its signature is random bytes. The TempHome base redirects HOME to a temporary folder for the
 * test.
 */
namespace Conductor.Tests;

using System.Security.Cryptography;
using System.Text;
using Conductor.Updates;

public sealed class UpdatesTests : TempHome
{
	[Fact]
	public async Task APackageWhoseSignatureDoesNotVerifyIsNotStaged()
	{
		byte[] package = [0x50, 0x4B, 0x05, 0x06, .. new byte[18]];
		// The hash covers the exact package bytes, so the checksum passes and only the signature
		// can fail.
		var manifest = $$"""
			{"version":"9.9.9","file":"conductor-9.9.9.zip","sha256":"{{Convert.ToHexStringLower(SHA256.HashData(package))}}",
			 "sig":"{{Convert.ToBase64String(RandomNumberGenerator.GetBytes(384))}}"}
			""";
		// Serves fixed bytes per URL, so no network is used.
		var fetcher = new ScriptedFetcher(new()
		{
			["https://downloads.example/conductor/conductorversion.json"] = Encoding.UTF8.GetBytes(manifest),
			["https://downloads.example/conductor/conductor-9.9.9.zip"] = package,
		});

		var outcome = await new AppUpdater(fetcher, Home).CheckAsync(null, CancellationToken.None);

		Assert.Equal("The downloaded package is not signed by RenlaVex - not staged.", outcome.Message);
		Assert.Null(outcome.StagedDirectory);
		// No version folder may be left under the temporary home.
		Assert.False(Directory.Exists(Path.Combine(Home, "app", "9.9.9")));
	}
}
