/*
 * Runs three app commands and checks their printed wording and exit codes: the jitter-spike layout
 * report, the owner-key status with no licence held, and key minting, which must refuse and leave
 * no output file when the signing key file is absent.
 */
namespace Conductor.Tests;

public sealed class AppLayoutTests : TempHome
{
	[Fact]
	public void JitterSpikePrintsTheReport()
	{
		var (_, output) = Run("jitter-spike", "--trains", "3", "--duration", "0.3", "--load", "off");

		Assert.Contains("layout: 48 pieces, 3 edges", output);
		Assert.Contains("trains                       3", output);
		// Requires a ticks line whose count starts with a non-zero digit, so at least one tick ran
		// in the 0.3-second run.
		Assert.Matches(@"\n\s+ticks\s+[1-9]", output);
		Assert.Contains("RESULT: ", output);
	}

	[Fact]
	public void OwnerKeySaysNoLicenceIsHeld()
	{
		var (code, output) = Run("--owner-key");

		Assert.Equal(0, code);
		Assert.Contains("No licence held on this PC yet", output);
	}

	[Fact]
	public void MintKeyWithoutTheSigningKeyRefusesAndWritesNothing()
	{
		string key = Path.Combine(Home, "owner.key");
		var (code, output) = Run("--mint-key", "--customer", "Ann", "--email", "ann@example.com", "--products", "s2-hub",
			"--channels", "stable", "--serial", "7", "--key-file", Path.Combine(Home, "missing.pem"), "--out", key);

		Assert.Equal(1, code);
		Assert.Contains("signing key is not present", output);
		Assert.False(File.Exists(key));
	}
}
