/*
 * Checks the licence commands when the licensing service cannot be reached. Each instance's
 * constructor points CONDUCTOR_LICENSING_URL at a loopback port taken from
 * LoopbackBoards.FreePort. Dispose puts back the value saved when the instance was built, so later
 * tests see the environment unchanged. The assertions fix the offline wording, the exit codes and
 * that nothing is recorded as registered.
 */
namespace Conductor.Tests;

using Conductor.Entitlement;

/// <summary>The licence commands against a licensing service nobody answers at.</summary>
public sealed class AppLicensingTests : TempHome
{
	/// <summary>
	/// Field initialisers run before the constructor body, so this captures the variable before it
	/// is overwritten.
	/// </summary>
	private readonly string? _savedUrl = Environment.GetEnvironmentVariable("CONDUCTOR_LICENSING_URL");

	public AppLicensingTests() =>
		Environment.SetEnvironmentVariable("CONDUCTOR_LICENSING_URL", $"http://127.0.0.1:{LoopbackBoards.FreePort()}/license");

	public override void Dispose()
	{
		Environment.SetEnvironmentVariable("CONDUCTOR_LICENSING_URL", _savedUrl);
		base.Dispose();
	}

	/// <summary>
	/// Register and verify fail with exit 1, while a key refresh exits 0 because the access already
	/// held stays as it was.
	/// </summary>
	[Theory]
	[InlineData(1, "Could not reach the registration service", "--register", "me@example.org")]
	[InlineData(1, "Could not reach the service to confirm the code", "--verify", "me@example.org", "123456")]
	[InlineData(0, "Offline - your current access is unchanged.", "--refresh-key")]
	public void UnreachableServiceGivesTheOfflineWording(int expected, string wording, params string[] args)
	{
		var (code, output) = Run(args);

		Assert.Equal(expected, code);
		Assert.Contains(wording, output);
		Assert.False(new Registration(Path.Combine(Home, ".s2conductor")).Registered);
	}

	[Fact]
	public void ReportKeepsTheRecordsWhenTheServiceIsUnreachable()
	{
		Assert.Contains("Usage reporting is switched off", Run("--report").Output);
		// Analytics consent must come first: before it, --report only says reporting is switched
		// off.
		Assert.Contains("usage reporting: on", Run("--consent", "--analytics").Output);

		var (code, output) = Run("--report");

		Assert.Equal(1, code);
		Assert.Contains("Offline - beta activity will be sent next time.", output);
		// The failed send leaves one record in the spool for a later report.
		Assert.Equal(1, new TelemetrySpool(Path.Combine(Home, ".s2conductor")).Count());
	}

	[Fact]
	public void LicenceStatusPrintsInstallRegistrationAndConsents()
	{
		var (code, output) = Run("--licence-status");

		Assert.Equal(0, code);
		var device = new DeviceIdentity(Path.Combine(Home, ".s2conductor")).Resolve("0.9.80");
		Assert.Contains($"install {device.InstallId}", output);
		Assert.Contains("not registered", output);
		Assert.Contains("consents not yet answered", output);
	}
}
