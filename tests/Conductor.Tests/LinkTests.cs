/*
 * Tests the serial CAN adaptor against an in-memory stream. One test checks the bytes it writes
 * when opened and when a presence probe goes out. The other feeds it noise, a settings echo, a bad
 * frame and two good frames, then checks what comes out of its Frames channel and what it counts
 * as errors. Wire returns at most five bytes per Read, so every frame spans several reads and the
 * adaptor must carry partial frames between them.
 */
namespace Conductor.Tests;

using Conductor.S2.Link;
using Conductor.S2.Protocol;

public sealed class LinkTests
{
	/// <summary>The adaptor's serial line: reads the given bytes a few at a time, keeps what is written.</summary>
	private sealed class Wire(params byte[] incoming) : Stream
	{
		private readonly MemoryStream _in = new(incoming);
		public MemoryStream Out { get; } = new();
		/// <summary>
		/// Capping each read at five bytes makes frames cross read boundaries. Once _in is used up,
		/// Read returns 0, the end of stream. The second test relies on Frames completing after
		/// that, or its await foreach would never finish.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count) => _in.Read(buffer, offset, Math.Min(count, 5));
		public override void Write(byte[] buffer, int offset, int count) => Out.Write(buffer, offset, count);
		public override void Flush() { }
		public override bool CanRead => true;
		public override bool CanWrite => true;
		public override bool CanSeek => false;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
	}

	[Fact]
	public async Task AdaptorSendsTheSettingsPacketThenFramesAProbe()
	{
		var wire = new Wire();
		await using var adaptor = new UsbCanASerialAdaptor(wire);

		await adaptor.OpenAsync(CanBusMode.Normal);
		// The clock is fixed at zero, and a probe at time zero is sent (see
		// PresenceProbeGoesOutAtMostEveryThreeSeconds), so exactly one frame follows the settings
		// packet.
		await new HostCanClient(adaptor, () => TimeSpan.Zero).TryProbeAsync();

		// The written bytes are the settings packet from OpenAsync and then one framed probe. The
		// probe's eight payload bytes are the same ones ProtocolTests describes as the 8/1 probe.
		Assert.Equal("AA5512070100000000000000000001000000001B" + "AAC8FF07" + "0801000000000000" + "55",
			Convert.ToHexString(wire.Out.ToArray()));
		Assert.Equal(1, adaptor.Statistics.FramesTransmitted);
	}

	[Fact]
	public async Task AdaptorParsesFramesAcrossReadsAndSkipsWhatIsNotAFrame()
	{
		var wire = new Wire(Convert.FromHexString(
			"13" + "AAC8D6000905C0A801281B0055"      // noise, then an announce from 214
			+ "AA5512070100000000000000000001000000001B"   // the adaptor echoing its settings
			+ "AAC1010007" + "00"                     // a frame with a bad end byte
			+ "AAE278563412" + "0A0B55"));          // an extended frame, two bytes
		await using var adaptor = new UsbCanASerialAdaptor(wire);
		await adaptor.OpenAsync(CanBusMode.ListenOnly);

		var frames = new List<CanFrame>();
		await foreach (var stamped in adaptor.Frames.ReadAllAsync())
		{
			frames.Add(stamped.Frame);
		}

		// Only the announce and the extended frame come out. The leading stray byte, the adaptor's
		// settings echo and the frame with the bad end byte are not reported as frames.
		Assert.Equal(2, frames.Count);
		Assert.Equal(214u, frames[0].Id);
		Assert.Equal("192.168.1.40", ((Announce)S2Decoder.Decode(frames[0])).IpText);
		Assert.True(frames[1].Extended);
		Assert.Equal(0x1234_5678u, frames[1].Id);
		Assert.Equal(2, frames[1].Dlc);
		Assert.Equal(0x0B, frames[1][1]);
		Assert.Equal(2, adaptor.Statistics.FramingErrors);
		// The settings packet here differs from the one in the first test, and the only change in
		// how OpenAsync is called is ListenOnly instead of Normal.
		Assert.Equal("AA5512070100000000000000000201000000001D", Convert.ToHexString(wire.Out.ToArray()));
	}
}
