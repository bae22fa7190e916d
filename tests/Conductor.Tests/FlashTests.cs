/*
 * Tests the flash recovery parts, from the partition table down to the serial wire. It covers
 * telling damaged and blank tables apart, and the actions, confirmation sentence and settings flag
 * each recovery operation plans. It also covers SLIP framing, and a ROM exchange played against a
 * scripted loader that decodes each request and answers from a register table.
 */
namespace Conductor.Tests;

using System.Buffers.Binary;
using Conductor.S2.Flash;

public sealed class FlashTests
{
	[Fact]
	public void ADamagedTableIdentifiesAsUnknownAndABlankOneAsMissing()
	{
		var sector = PartitionTable.Build(FlashLayout.Legacy1280);
		// Flipping one bit of a freshly built table is enough for Identify to stop recognising the
		// layout.
		sector[8] ^= 0x10;

		Assert.Equal(PartitionLayoutKind.Unknown, PartitionTable.Identify(sector));
		Assert.Equal(PartitionLayoutKind.Missing, PartitionTable.Identify(Enumerable.Repeat((byte)0xFF, 4096).ToArray()));
	}

	/// <summary>
	/// Gives every ArtefactKind an artefact 0x1000 bytes long, except the bootloader, whose length
	/// the refusal test raises.
	/// </summary>
	private static RecoveryBundle Bundle(long bootloaderLength = 0x6000) => new()
	{
		ProductFolder = "serv8",
		ProductName = "Servo-8 Driver",
		Version = 37,
		Layout = FlashLayout.Repart1536,
		Artefacts = Enum.GetValues<ArtefactKind>().ToDictionary(k => k, k => new RecoveryArtefact
		{
			Kind = k, Name = k + ".bin", Path = k + ".bin", Sha256 = new string('0', 64),
			Length = k == ArtefactKind.Bootloader ? bootloaderLength : 0x1000,
		}),
	};

	[Theory]
	[InlineData(RecoveryOperation.WipeStorage, "EraseRegion@9000 EraseRegion@310000", "wipe all stored settings on this board")]
	[InlineData(RecoveryOperation.EraseEverything, "EraseAll@0", "erase the entire flash on this board")]
	[InlineData(RecoveryOperation.FactoryReset, "EraseAll@0 WriteArtefact@1000 WriteArtefact@8000 WriteArtefact@E000 WriteArtefact@10000 WriteArtefact@310000", "factory reset this Servo-8 Driver")]
	[InlineData(RecoveryOperation.InstallVersion, "WriteArtefact@1000 WriteArtefact@8000 WriteArtefact@E000 WriteArtefact@10000 WriteArtefact@310000", null)]
	public void ThePlannerPlansEachOperation(RecoveryOperation operation, string actions, string? sentence)
	{
		// Operations that only erase are planned without a bundle, so they get null here.
		var plan = RecoveryPlanner.Build(operation, PartitionLayoutKind.Repart1536, RecoveryPlanner.ErasesOnly(operation) ? null : Bundle());

		// Each action prints as its kind and hex offset, so the expected strings read as ordered
		// plans.
		Assert.Equal(actions, string.Join(' ', plan.Actions.Select(a => $"{a.Kind}@{a.Offset:X}")));
		Assert.Equal(sentence, plan.ConfirmationSentence);
		Assert.Equal(operation == RecoveryOperation.InstallVersion, plan.PreservesSettings);
	}

	[Fact]
	public void ThePlannerRefusesAWriteIntoNvsAndAWipeWithoutATable()
	{
		// A 0x9000-byte bootloader, in place of the default 0x6000, is long enough for the planner
		// to refuse the plan. Wiping storage on an unrecognised table is refused too.
		var overNvs = Assert.Throws<InvalidOperationException>(() =>
			RecoveryPlanner.Build(RecoveryOperation.Recover, PartitionLayoutKind.Repart1536, Bundle(bootloaderLength: 0x9000)));
		Assert.Contains("writes into NVS", overNvs.Message);
		Assert.Throws<InvalidOperationException>(() => RecoveryPlanner.Build(RecoveryOperation.WipeStorage, PartitionLayoutKind.Unknown, null));
	}

	[Fact]
	public void SlipEscapesTheDelimiterAndReassemblesSplitFrames()
	{
		byte[] packet = [1, 0xC0, 2, 0xDB, 3];
		var frame = Slip.Encode(packet);
		// 0xC0 becomes 0xDB 0xDC, 0xDB becomes 0xDB 0xDD, and a 0xC0 delimiter opens and closes
		// the frame.
		Assert.Equal(new byte[] { 0xC0, 1, 0xDB, 0xDC, 2, 0xDB, 0xDD, 3, 0xC0 }, frame);

		var reader = new Slip.Reader();
		// The first four bytes end in the middle of the frame, so the reader yields nothing until
		// the rest arrives.
		Assert.Empty(reader.Feed(frame[..4]));
		Assert.Equal(packet, Assert.Single(reader.Feed(frame[4..])));
	}

	/// <summary>A ROM loader on the far side of the lead: answers every command, reads registers from a table.</summary>
	private sealed class ScriptedLoader(Dictionary<uint, uint> registers) : ISerialLink
	{
		private readonly Slip.Reader _requests = new();
		private readonly List<byte> _replies = [];

		public List<byte> Commands { get; } = [];

		public void Write(byte[] bytes)
		{
			foreach (var request in _requests.Feed(bytes))
			{
				Commands.Add(request[1]);
				// Only command 0x0A reads a value, taking the register address from the
				// little-endian word at offset 8. Every other command is answered with zero.
				var value = request[1] == 0x0A ? registers[BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(8))] : 0;
				// The reply echoes the command in byte 1 and carries the value in bytes 4 to 7.
				var reply = new byte[10];
				reply[0] = 1;
				reply[1] = request[1];
				reply[2] = 2;
				BinaryPrimitives.WriteUInt32LittleEndian(reply.AsSpan(4), value);
				_replies.AddRange(Slip.Encode(reply));
			}
		}

		public byte[] ReadAvailable()
		{
			// Hands over every queued reply and clears the queue, so each byte is read once.
			byte[] all = [.. _replies];
			_replies.Clear();
			return all;
		}

		public void Open(int baud) { }
		public void ChangeBaud(int baud) { }
		public void SetDtr(bool on) { }
		public void SetRts(bool on) { }
		public void DiscardInput() { }
		public void Dispose() { }
	}

	[Fact]
	public async Task TheRomProtocolSyncsAndReadsTheMacFromTheEfuses()
	{
		var link = new ScriptedLoader(new() { [RomProtocol.EfuseBase + 4] = 0x28A1C604, [RomProtocol.EfuseBase + 8] = 0x246F });
		var rom = new RomProtocol(link);

		await rom.SyncAsync(TimeSpan.FromSeconds(2), CancellationToken.None);
		var mac = await rom.ReadMacAsync(CancellationToken.None);

		// One 0x08 exchange for the sync, then two 0x0A register reads for the MAC.
		Assert.Equal(new byte[] { 0x08, 0x0A, 0x0A }, link.Commands);
		// The MAC takes the low two bytes of the word at offset 8, 0x246F, then all four bytes of
		// the word at offset 4, 0x28A1C604.
		Assert.Equal("246F28A1C604", Convert.ToHexString(mac));
	}
}
