/*
 * Covers owner keys signed outside this build, and loading consents from an older consent file in
 * the test's home folder.
 */
namespace Conductor.Tests;

using System.Security.Cryptography;
using Conductor.Entitlement;

public sealed class EntitlementTests : TempHome
{
	/// <summary>A well-formed owner key for install "pc-1", signed by a key this build does not trust.</summary>
	internal static string ForeignKey()
	{
		// A fresh 3072-bit key is made on each call, so the signature can match no key the build
		// trusts.
		using var rsa = RSA.Create(3072);
		return OwnerKeyCodec.Encode(new OwnerKeyClaims
		{
			KeyId = "MPK-20261210-1", Customer = "Someone", Email = "me@example.org",
			Products = ["*"], Channels = ["*"], Issued = "2026-12-10", Device = "pc-1",
		}, rsa);
	}

	[Fact]
	public void ConsentsLoadCarriesTheLegacyNoticeForwardUnacknowledged()
	{
		File.WriteAllText(Path.Combine(Home, "beta-consent.json"), """{"accepted":true,"at":"2025-01-01T00:00:00Z"}""");

		// The older file holds only an accepted flag, so Load turns analytics on but leaves the
		// notice waiting to be acknowledged.
		var consents = new Consents(Home).Load();

		Assert.True(consents.CarriedForward);
		Assert.True(consents.Analytics);
		Assert.False(consents.Acknowledged);
	}
}
