/*
 * Tests the System 2 CAN protocol layer. S2Describer gives one line of text per frame type,
 * covering frames that do not conform. HostCanClient refuses to send anything but an eight-byte
 * data frame with a standard identifier from the host ID, and sends a presence probe only after
 * three seconds have passed since the last. The client tests run over a VirtualBus adaptor and
 * count sent frames in both the client and the adaptor.
 */
namespace Conductor.Tests;

using Conductor.S2.Emulation;
using Conductor.S2.Link;
using Conductor.S2.Protocol;

public sealed class ProtocolTests
{
	/// <summary>
	/// Each row gives a payload in hex, the extended and remote flags, and the text expected after
	/// the time and identifier.
	/// </summary>
	[Theory]
	[InlineData("0905C0A801281B00", false, false, "announce     Servo-8 Driver v27 at 192.168.1.40")]
	[InlineData("0912000000000400", false, false, "announce     Network Monitor v4, no WiFi (CAN only)")]
	[InlineData("0101000100000000", false, false, "vPort 256    state 1 (on)")]
	[InlineData("01026303FF000000", false, false, "vPort 611    state 3 (in-motion/flash/aspect - receiver-defined, SYS-30)  rgb 255,0,0 bg 0")]
	[InlineData("0100073132333400", false, false, "vPort 7      RFID tag 1234")]
	[InlineData("0801000000000000", false, false, "probe        who is out there? (8/1)")]
	[InlineData("0802010000000000", false, false, "control 8/2  global OTA begin (broadcast)")]
	[InlineData("0802040000000000", false, false, "control 8/2  global OTA phase 2")]
	[InlineData("0803020000000000", false, false, "cred v3      chunk 2/8 (plaintext WiFi credentials)")]
	[InlineData("0804000000000000", false, false, "cred v4      header (XOR over the 100 payload bytes)")]
	[InlineData("0804070000000000", false, false, "cred v4      chunk 7/20 (plaintext WiFi credentials)")]
	[InlineData("0805030000000000", false, false, "site id      step 3 (8/5)")]
	[InlineData("0809000000000000", false, false, "control 8/?  subtype 9 - nothing in the estate transmits this")]
	[InlineData("0700000000000000", false, false, "type ?       top-level type 7 - not part of System 2")]
	[InlineData("0801", false, false, "nonconform   short DLC 2 - products pad to 8 unconditionally")]
	[InlineData("0801000000000000", true, false, "nonconform   extended identifier")]
	[InlineData("0801000000000000", false, true, "nonconform   remote frame")]
	public void EachMessageKindIsDecodedAndDescribed(string payload, bool extended, bool remote, string expected)
	{
		// Every row is sent from identifier 214.
		var frame = CanFrame.Create(214, Convert.FromHexString(payload), remote, extended);

		// The prefix is 17 characters: the 1.5 s timestamp to six decimals, then 214. Only that
		// prefix plus the expected text is compared, so anything the describer adds after it is
		// ignored.
		Assert.Equal("+1.500000   214  " + expected,
			S2Describer.Describe(new TimestampedFrame(frame, TimeSpan.FromSeconds(1.5)))[..(17 + expected.Length)]);
	}

	/// <summary>
	/// Each row breaks exactly one rule. The 214 row fails only on its identifier, while the 2047
	/// rows fail on other grounds, so 2047 is the host ID the policy requires.
	/// </summary>
	[Theory]
	[InlineData(2047u, "0801000000000000", true, false, "extended identifier")]
	[InlineData(2047u, "0801000000000000", false, true, "remote frame")]
	[InlineData(214u, "0801000000000000", false, false, "identifier 214 is not the reserved host ID")]
	[InlineData(2047u, "08010000000000", false, false, "DLC 7")]
	public async Task TxPolicyRefusesAnythingButAnEightByteDataFrameFromTheHostId(uint id, string payload, bool extended, bool remote, string why)
	{
		await using var adaptor = new VirtualBus().CreateAdaptor();
		await adaptor.OpenAsync(CanBusMode.Normal);
		var client = new HostCanClient(adaptor, () => TimeSpan.Zero);

		var refusal = await Assert.ThrowsAsync<InvalidOperationException>(
			() => client.WriteAsync(CanFrame.Create(id, Convert.FromHexString(payload), remote, extended)).AsTask());

		Assert.Contains(why, refusal.Message);
		// A refused frame is counted by neither the client nor the adaptor.
		Assert.Equal(0, client.Transmitted);
		Assert.Equal(0, adaptor.Statistics.FramesTransmitted);
	}

	[Fact]
	public async Task PresenceProbeGoesOutAtMostEveryThreeSeconds()
	{
		await using var adaptor = new VirtualBus().CreateAdaptor();
		await adaptor.OpenAsync(CanBusMode.Normal);
		var now = TimeSpan.Zero;
		var client = new HostCanClient(adaptor, () => now);

		var sent = new List<bool>();
		// Times 0, 1, 2.9 and 3 s. The probe goes at 0, is skipped at 1 and 2.9 because less than
		// 3 s have passed, and goes again at exactly 3 s, so the boundary counts as enough.
		foreach (var second in new[] { 0, 1, 2.9, 3 })
		{
			now = TimeSpan.FromSeconds(second);
			sent.Add(await client.TryProbeAsync());
		}

		Assert.Equal([true, false, false, true], sent);
		Assert.Equal(2, adaptor.Statistics.FramesTransmitted);
	}
}
